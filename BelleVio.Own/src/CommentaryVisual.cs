/*
 * Maps each VerdictMood to a display label, a fixed list of bundled image names and an accent
 * colour, so visuals are chosen only from these lists. CommentaryJournal's validation checks a
 * stored Artwork against Assets for that mood.
 */
namespace BelleVio.Own;

/// <summary>
/// Closed catalogue of shipped sidecar visuals. Commentary data may select a
/// mood, but it cannot name an arbitrary file or URL to load into the client.
/// </summary>
public static class CommentaryVisual
{
    /// <summary>Number of shipped artworks.</summary>
    public const int TotalArt = 27;

    /// <summary>
    /// Moods without their own arm fall to the victory label, worded for a boss or a mob; isBoss
    /// defaults to true.
    /// </summary>
    public static string Label(VerdictMood mood, bool isBoss = true) => mood switch
    {
        VerdictMood.Record => "Личный рекорд",
        VerdictMood.FirstKill => "Первая победа в статистике",
        VerdictMood.Progress => "Есть прогресс",
        VerdictMood.NearRecord => "Рекорд рядом",
        VerdictMood.Roast => "Можно мощнее",
        VerdictMood.Wipe => "Неудачная личная попытка",
        VerdictMood.Comeback => "Красивое возвращение",
        VerdictMood.Learning => "Запоминаю этот бой",
        _ => isBoss ? "Босс побеждён" : "Моб побеждён",
    };

    /// <summary>
    /// Each call builds a new read-only list of three names; moods without an arm, Learning
    /// included, get the learning set.
    /// </summary>
    public static IReadOnlyList<string> Assets(VerdictMood mood) => Array.AsReadOnly<string>(mood switch
    {
        VerdictMood.Record => ["record.png", "record-02.png", "record-03.png"],
        VerdictMood.FirstKill => ["firstkill.png", "firstkill-02.png", "firstkill-03.png"],
        VerdictMood.Progress => ["progress.png", "progress-02.png", "progress-03.png"],
        VerdictMood.Roast => ["roast.png", "roast-02.png", "roast-03.png"],
        VerdictMood.Wipe => ["wipe.png", "wipe-02.png", "wipe-03.png"],
        VerdictMood.Comeback => ["comeback.png", "comeback-02.png", "comeback-03.png"],
        VerdictMood.Praise => ["praise-01.png", "praise-02.png", "praise-03.png"],
        VerdictMood.NearRecord => ["nearrecord-01.png", "nearrecord-02.png", "nearrecord-03.png"],
        _ => ["learning-01.png", "learning-02.png", "learning-03.png"],
    });

    /// <summary>
    /// The first listed name, so Record gives "record.png".
    /// </summary>
    public static string Asset(VerdictMood mood) => Assets(mood)[0];

    /// <summary>The mood's voice colour.</summary>
    public static string Accent(VerdictMood mood) => mood switch
    {
        VerdictMood.Record or VerdictMood.FirstKill or VerdictMood.NearRecord => "#E0BE79",
        VerdictMood.Roast or VerdictMood.Wipe => "#F28C7C",
        _ => "#A4DBC7",
    };
}
