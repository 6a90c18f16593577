namespace BelleVio.Own;

/// <summary>
/// Выбранная цель для комментариев и сравнения.
/// </summary>
public sealed record CommentaryTarget(FightSummary Fight, bool IsBoss);

/// <summary>
/// Picks the one fight the commentary should be about.
/// </summary>
public static class CommentaryTargets
{
    /// <summary>
    /// Босс с наибольшим уроном важнее любой другой цели. Без босса первыми идут
    /// надёжно завершённые бои, затем по урону, времени начала и ключу цели.
    /// </summary>
    public static CommentaryTarget? Select(IEnumerable<FightSummary> fights,
        IReadOnlySet<int> bossIds)
    {
        // Only fights with a known NPC, some damage and a non-negative duration are considered;
        // with none left the result is null.
        var candidates = fights
            .Where(f => f.NpcId > 0 && f.Damage > 0 && f.Elapsed >= TimeSpan.Zero)
            .ToArray();
        var boss = candidates.Where(f => bossIds.Contains(f.NpcId))
            .OrderByDescending(f => f.Damage)
            .FirstOrDefault();
        if (boss is not null) return new CommentaryTarget(boss, true);

        // Reliable unreused kills and defeats rank first; start time and target key break damage
        // ties so the pick is repeatable.
        var focused = candidates.OrderByDescending(f => f.Killed && f.Reliable && !f.ReusedIdentity || f.Defeated)
            .ThenByDescending(f => f.Damage).ThenBy(f => f.Started)
            .ThenBy(f => f.TargetKey).FirstOrDefault();
        return focused is null ? null : new CommentaryTarget(focused, false);
    }
}
