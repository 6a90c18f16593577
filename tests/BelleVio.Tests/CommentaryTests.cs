using BelleVio.Own;

namespace BelleVio.Tests;

public class CommentaryTests
{
    [Fact]
    public void BundledCatalogsLoadAndCoverEveryContextualReasonForItsDuties()
    {
        Assert.Equal(1080, CommentaryCatalog.Lines.Count);
        Assert.Equal(60, FarmCommentary.Lines.Count);
        Assert.NotEmpty(BossNpcCatalog.Ids);
        Assert.StartsWith("roast-", CombatContextCommentary.NextPause(CommentaryTone.Banter, []).Id);
        Assert.Contains(BossVerdicts.Phrase(VerdictMood.Record), CommentaryCatalog.Lines.Select(line => line.Text));
        foreach (var entry in ContextualCommentary.NewLines)
            foreach (var duty in entry.Duties)
            {
                var verdict = new BossVerdict(VerdictMood.Progress, "", "", Reason: entry.Reason, Duty: duty);
                Assert.Equal(entry.Reason, ContextualCommentary.ResolveReason(verdict));
                Assert.NotNull(ContextualCommentary.Next(verdict, entry.Tone, []));
            }
    }
}
