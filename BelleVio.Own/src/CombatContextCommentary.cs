/*
 * Filters catalogue lines to a fixed set of pause ids in the requested tone and picks one at
 * random, skipping lines used recently.
 */
namespace BelleVio.Own;

/// <summary>
/// Picks one fixed, tone-matched frustration joke for an observed pause in
/// personal actions, avoiding lines shown recently.
/// </summary>
public static class CombatContextCommentary
{
    static readonly IReadOnlySet<string> PauseIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "roast-support-14",
        "roast-banter-02",
        "roast-banter-16",
        "roast-unfiltered-05",
        "roast-unfiltered-06"
    };

    public static CommentaryLine NextPause(
        CommentaryTone tone,
        IEnumerable<string> recent,
        Random? random = null)
    {
        var pool = CommentaryCatalog.Lines
            .Where(l => l.Tone == tone && PauseIds.Contains(l.Id))
            .ToArray();
        if (pool.Length == 0) throw new InvalidDataException("Нет реплик для наблюдаемой паузы в действиях.");
        // Ids not in the pool are ignored, and at most pool.Length − 1 recent entries are
        // excluded. With one line per id, at least one choice remains.
        var previous = recent.Where(id => pool.Any(l => l.Id == id)).TakeLast(pool.Length - 1).ToHashSet(StringComparer.Ordinal);
        var choices = pool.Where(l => !previous.Contains(l.Id)).ToArray();
        return choices[(random ?? Random.Shared).Next(choices.Length)];
    }
}
