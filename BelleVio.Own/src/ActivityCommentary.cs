namespace BelleVio.Own;

/// <summary>
/// Selects only from the fixed farm jokes and returns both its id and
/// render-time emotion. Callers cannot substitute a dynamic line by accident.
/// </summary>
public static class ActivityCommentary
{
    public static CommentaryLine Next(
        BossVerdict verdict,
        CommentaryTone tone,
        IEnumerable<string> recent,
        Random? random = null)
    {
        // Rejects anything but an activity roast with no comparison, so result-rating verdicts
        // cannot be rendered with a farm joke.
        if (!verdict.IsActivityComment || verdict.Comparison is not null || verdict.Mood != VerdictMood.Roast)
            throw new ArgumentException("Ожидалась шутка о продолжительном фарме без оценки результата.", nameof(verdict));
        var line = FarmCommentary.Next(tone, recent, random);
        return new(line.Id, VerdictMood.Roast, line.Tone, line.Text);
    }
}
