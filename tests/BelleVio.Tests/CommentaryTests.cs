/*
 * Covers the commentary path for finished fights. BossVerdicts judges a FightSummary against
 * earlier attempts, and CommentaryAssurance checks the verdict against that history.
 * CommentaryRelevance decides whether and when the verdict is spoken, CommentaryQueue holds it
 * until the fight allows, and CommentaryJournal stores what was shown. Further tests cover the
 * bundled catalogues, farm streaks on ordinary mobs and the picture files shipped for each mood.
 */
using BelleVio.Own;

namespace BelleVio.Tests;

public class CommentaryTests
{
    [Fact]
    public void BundledCatalogsLoadAndCoverEveryContextualReasonForItsDuties()
    {
        // The bundled catalogues are pinned to exact line counts, so adding or removing a line
        // means updating these numbers.
        Assert.Equal(1080, CommentaryCatalog.Lines.Count);
        Assert.Equal(60, FarmCommentary.Lines.Count);
        Assert.NotEmpty(BossNpcCatalog.Ids);
        Assert.StartsWith("roast-", CombatContextCommentary.NextPause(CommentaryTone.Banter, []).Id);
        Assert.Contains(BossVerdicts.Phrase(VerdictMood.Record), CommentaryCatalog.Lines.Select(line => line.Text));
        // Every context line must round-trip. A verdict that carries its reason and any one of its
        // duties resolves back to that reason and yields a line in the entry's tone.
        foreach (var entry in ContextualCommentary.ContextLines)
            foreach (var duty in entry.Duties)
            {
                var verdict = new BossVerdict(VerdictMood.Progress, "", "", Reason: entry.Reason, Duty: duty);
                Assert.Equal(entry.Reason, ContextualCommentary.ResolveReason(verdict));
                Assert.NotNull(ContextualCommentary.Next(verdict, entry.Tone, []));
            }
    }
}

public class CommentaryRulesTests : TempFolder
{
    static readonly DateTimeOffset Start = new(2026, 12, 1, 20, 0, 0, TimeSpan.Zero);

    /// <summary>A one-minute attempt of Alice on one boss, comparable for damage.</summary>
    static FightSummary Attempt(int minute, decimal dps, bool killed = true, bool died = false) => new(
        900, "Страж", Start.AddMinutes(minute), TimeSpan.FromMinutes(1), dps, 0.5m, killed,
        "Alice", 1001, CombatRole.Gladiator, 7, 100_000, dps * 60, 0, "solo", Reliable: true, FullStart: true,
        OwnDeadAtEnd: died, EndReason: died ? EncounterEndReason.Inactivity : EncounterEndReason.TargetsDefeated,
        TargetKey: 50, Health: killed ? 0 : 5_000);

    /// <summary>The app's path for a finished attempt: judged, checked against the facts, then weighed for relevance.</summary>
    static (BossVerdict Verdict, bool Relevant) Judge(FightSummary fight, FightSummary[] history, CommentaryRelevance relevance)
    {
        // The fixed seed keeps the verdict's random choices the same on every run.
        var verdict = CommentaryAssurance.Select(BossVerdicts.Judge(fight, history, new Random(1)), history);
        return (verdict, relevance.Observe(verdict));
    }

    [Fact]
    public void AFinishedBossRecordReachesTheQueueTheToastLineAndTheJournal()
    {
        // Three comparable attempts near 1000 DPS. 1100 beats the best of them, 1010, so the new
        // attempt is a record.
        FightSummary[] history = [Attempt(0, 1000), Attempt(5, 1010), Attempt(10, 990)];
        var (verdict, relevant) = Judge(Attempt(15, 1100), history, new CommentaryRelevance());
        Assert.Equal(CommentaryReason.DpsRecord, verdict.Reason);
        Assert.Equal(CommentaryConfidenceLevel.High, verdict.Confidence!.Level);
        Assert.True(relevant);

        var queue = new CommentaryQueue();
        var now = Start.AddMinutes(17);
        Assert.True(queue.Enqueue(verdict, now));
        // A verdict already in the queue is refused a second time.
        Assert.False(queue.Enqueue(verdict, now));
        // A record may be shown during combat, unlike the wipe in the next test.
        Assert.Same(verdict, queue.Peek(now, inCombat: true));
        Assert.Equal(CommentaryDelivery.Speak, new CommentaryRelevance().Evaluate(verdict, now, CommentaryFrequency.Normal));
        var line = ContextualCommentary.Next(verdict, CommentaryTone.Unfiltered, []);
        Assert.Equal(VerdictMood.Record, line.Mood);
        var shown = verdict with { Phrase = line.Text, PhraseId = line.Id, Artwork = CommentaryVisual.Asset(line.Mood) };
        Assert.True(queue.MarkShown(verdict, now));
        queue.Clear();
        // A verdict marked shown is still refused after Clear empties the queue.
        Assert.False(queue.Enqueue(verdict, now));

        CommentaryJournal.Save(Folder, new CommentaryEntry(1, shown.Id!, now, shown));
        // Saving the same entry twice leaves only one file, as the checks below confirm.
        CommentaryJournal.Save(Folder, new CommentaryEntry(1, shown.Id!, now, shown));
        Assert.True(CommentaryJournal.Contains(Folder, shown.Id!));
        Assert.Single(Directory.GetFiles(Folder));
        // Preview verdicts and verdicts whose artwork has been swapped for another name are
        // refused with InvalidDataException, and no file is written.
        Assert.Throws<InvalidDataException>(() => CommentaryJournal.Save(Folder, new CommentaryEntry(1, "preview", now, shown with { IsPreview = true })));
        Assert.Throws<InvalidDataException>(() => CommentaryJournal.Save(Folder, new CommentaryEntry(1, "art", now, shown with { Artwork = "wipe.png" })));
        Assert.Single(Directory.GetFiles(Folder));
    }

    [Fact]
    public void AFirstKillAndAWipeAreImportantButAWipeWaitsForTheFightToEnd()
    {
        var (first, firstRelevant) = Judge(Attempt(0, 1000), [], new CommentaryRelevance());
        Assert.Equal((CommentaryReason.FirstVictory, VerdictMood.FirstKill, true), (first.Reason, first.Mood, firstRelevant));

        var (wipe, wipeRelevant) = Judge(Attempt(5, 800, killed: false, died: true), [Attempt(0, 1000)], new CommentaryRelevance());
        Assert.Equal((CommentaryReason.PersonalDefeat, VerdictMood.Wipe, true), (wipe.Reason, wipe.Mood, wipeRelevant));
        // The queue gives a personal wipe priority 4.
        Assert.Equal(4, CommentaryQueue.Priority(wipe));

        // A kill that follows a wipe in the history is judged a comeback.
        var (comeback, _) = Judge(Attempt(10, 1000), [Attempt(0, 1000), Attempt(5, 800, killed: false, died: true)], new CommentaryRelevance());
        Assert.Equal(CommentaryReason.Comeback, comeback.Reason);

        var queue = new CommentaryQueue();
        var now = Start.AddMinutes(7);
        Assert.True(queue.Enqueue(wipe, now));
        // A wipe is held back during combat and is handed out only once the fight is over.
        Assert.Null(queue.Peek(now, inCombat: true));
        Assert.Same(wipe, queue.Take(now, inCombat: false));
    }

    [Fact]
    public void AnOrdinaryResultIsSkippedAndRoutineRemarksKeepTheirGap()
    {
        FightSummary[] history = [Attempt(0, 1000), Attempt(5, 1010), Attempt(10, 990)];
        var relevance = new CommentaryRelevance();
        // 950 DPS is not above the earlier 990 to 1010, so the verdict is an ordinary win and
        // relevance drops it.
        var (ordinary, relevant) = Judge(Attempt(15, 950), history, relevance);
        Assert.Equal(CommentaryReason.OrdinaryVictory, ordinary.Reason);
        Assert.False(relevant);

        var (record, _) = Judge(Attempt(15, 1100), history, relevance);
        var now = Start.AddMinutes(17);
        relevance.MarkShown(record, now);
        // Once the record has been shown, the same verdict 30 seconds later is skipped.
        Assert.Equal(CommentaryDelivery.Skip, relevance.Evaluate(record, now.AddSeconds(30), CommentaryFrequency.Normal));
        var (first, _) = Judge(Attempt(0, 1000), [], relevance);
        // A first kill after the shown record has to wait: it is deferred at 10 seconds and spoken
        // at 20.
        Assert.Equal(CommentaryDelivery.Defer, relevance.Evaluate(first, now.AddSeconds(10), CommentaryFrequency.Normal));
        Assert.Equal(CommentaryDelivery.Speak, relevance.Evaluate(first, now.AddSeconds(20), CommentaryFrequency.Normal));
    }

    [Fact]
    public void ALongFarmBecomesAFarmRemarkTheJournalAccepts()
    {
        var streak = new MobFarmStreak();
        // Kills of NPC 77, which is not in the boss set {900}. Each kill is on its own target and
        // lasts 20 seconds.
        FightSummary Mob(int index) => Attempt(index, 500) with { NpcId = 77, TargetKey = (ulong)(100 + index), Elapsed = TimeSpan.FromSeconds(20) };
        // Fourteen kills are not yet a streak; the fifteenth returns a note that counts 15.
        Assert.Null(streak.Observe([.. Enumerable.Range(0, 14).Select(Mob)], new HashSet<int> { 900 }));
        var note = streak.Observe([Mob(14)], new HashSet<int> { 900 });
        Assert.Equal(15, note!.Kills);

        var farm = FarmCommentary.Reaction(Mob(14), note);
        Assert.True(farm is { IsFarmComment: true, IsBoss: false });
        // The app names the reason and the duty before it checks the remark.
        farm = farm with { Reason = ContextualCommentary.ResolveReason(farm), Duty = CommentaryDuties.Infer(Mob(14)) };
        Assert.Equal(CommentaryReason.LongFarm, farm.Reason);
        var checkedFarm = CommentaryAssurance.Select(farm, []);
        Assert.True(new CommentaryRelevance().Observe(checkedFarm));
        Assert.True(new CommentaryQueue().Enqueue(checkedFarm, Start));
        CommentaryJournal.Save(Folder, new CommentaryEntry(1, checkedFarm.Id!, Start, checkedFarm));
        // A farm comment is marked shown only once; a second mark for the same kill returns false.
        Assert.True(streak.MarkCommentShown(Mob(14), Start.AddMinutes(15)));
        Assert.False(streak.MarkCommentShown(Mob(14), Start.AddMinutes(15)));

        // Fights that ended long before a streak began start over rather than join it.
        var backfilled = new MobFarmStreak();
        Assert.Null(backfilled.Observe([.. Enumerable.Range(30, 14).Select(Mob)], new HashSet<int> { 900 }));
        // Mob(44) would be the fifteenth kill after minutes 30 to 43. Minutes 0 and 1 ended long
        // before those kills and restart the streak, so no note follows.
        Assert.Null(backfilled.Observe([Mob(44), Mob(0), Mob(1)], new HashSet<int> { 900 }));
    }

    [Fact]
    public void EveryMoodHasItsShippedPictures()
    {
        // Every asset named for every mood must exist under Commentary in the test output folder.
        foreach (var mood in Enum.GetValues<VerdictMood>())
            foreach (var asset in CommentaryVisual.Assets(mood))
                Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Commentary", asset)), asset);
    }
}
