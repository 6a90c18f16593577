/*
 * Checks the overlay row rules on a small FightEngine fight. RowSelection ranks participants by
 * the chosen metric and builds the copied summary, the CSV export, the short figures and the time
 * estimates, while BarMotion animates bar values. In the fight, actor 1 deals 30 000 in one
 * critical hit and heals 1 000, and actor 2 deals 50 000 and heals 4 000. The fight is read at ten
 * seconds.
 */
using BelleVio.Own;
using BelleVio.Own.App;

namespace BelleVio.Tests;

public class OverlayRulesTests
{
    static CombatView Fight()
    {
        var engine = new FightEngine();
        engine.Identify(new KnownActor(1, "Астер", CombatRole.Gladiator, true, 1001));
        engine.Identify(new KnownActor(2, "Нэри", CombatRole.Cleric));
        engine.DescribeTarget(new KnownTarget(100, 7, 1, "Цель", 1_000_000, 2_000_000));
        var start = Wire.Start;
        engine.Accept(new Hit(start, 1, 100, 11_020_001, 30_000, true));
        engine.Accept(new Hit(start.AddSeconds(10), 2, 100, 17_010_001, 50_000));
        engine.AcceptHealing(new Heal(start.AddSeconds(5), 2, 1, 17_050_001, 4_000));
        engine.AcceptHealing(new Heal(start.AddSeconds(6), 1, 1, 11_050_001, 1_000));
        return engine.Read(start.AddSeconds(10));
    }

    [Fact]
    public void RowsRankByTheChosenMetricAndFeedTheSummaryAndCsv()
    {
        var view = Fight();

        // Actor 2 deals 50 000 in ten seconds, which is 5 000 DPS, so it ranks ahead of actor 1 at
        // 3 000.
        Assert.Equal([2ul, 1ul], RowSelection.Visible(RowSelection.Project(view, MeterMetric.Dps)).Select(row => row.Participant.Key));
        var healers = RowSelection.Visible(RowSelection.Project(view, MeterMetric.Hps));
        // Under healing, the rows carry healing in Damage: 4 000 and 1 000, with shares of 80 and
        // 20 percent.
        Assert.Equal([(1, 2ul, 4000m, 80m), (2, 1ul, 1000m, 20m)], healers.Select(row => (row.Rank, row.Participant.Key, row.Participant.Damage, row.Participant.Share)));
        // Group DPS is 80 000 over ten seconds, or 8 000, and 5 000 of that is 62.5 percent.
        // Non-breaking spaces are turned into plain ones before comparing.
        Assert.Equal("BelleVio · Цель · 00:10 · DPS группы 8 000\n1. Нэри — 5 000 DPS (62,5%)\n2. Астер — 3 000 DPS (37,5%)",
            RowSelection.Summary(view, MeterMetric.Dps, view.Target?.Name).Replace('\u00A0', ' '));
        // The CSV rows end with CRLF, so splitting leaves an empty last entry. Actor 1's only hit
        // was critical, hence 100.
        Assert.Equal(["Место;Игрок;Класс;DPS;Урон;Доля %;Криты %;Получено;Смерти", "1;Нэри;Cleric;5000;50000;62,5;0;0;0", "2;Астер;Gladiator;3000;30000;37,5;100;0;0", ""],
            RowSelection.Csv(view, MeterMetric.Dps, role => role.ToString()).Split("\r\n"));
    }

    [Fact]
    public void RowFiguresRoundAndEstimateAtTheirEdges()
    {
        var view = Fight();

        // 999 500 rounds up into millions and shows as 1 млн.
        Assert.Equal(("9 999", "12,3 тыс.", "1 млн", "1,23 млрд"), (Short(9_999m), Short(12_345m), Short(999_500m), Short(1_234_567_890m)));
        Assert.Equal(TimeSpan.FromSeconds(100), RowSelection.TimeToKill(view.Target, view));
        // A target with no health left has no time to kill.
        Assert.Null(RowSelection.TimeToKill(view.Target! with { Health = 0 }, view));
        // The limit for NPC 7 is 60 seconds and 10 have passed, which leaves 50.
        Assert.Equal(TimeSpan.FromSeconds(50), RowSelection.LimitLeft(view, new Dictionary<string, int> { ["7"] = 60 }));
        // "2,5" is read as minutes with a decimal comma, giving 150 seconds, and "3:30" gives 210.
        // "0:05" and "1:75" are refused.
        Assert.Equal((150, 210, null, null), (RowSelection.ParseLimit("2,5"), RowSelection.ParseLimit("3:30"), RowSelection.ParseLimit("0:05"), RowSelection.ParseLimit("1:75")));
        // The fraction is clamped to the range 0 to 1: 20 of 10 gives 1, and 2.5 of 10 gives 0.25.
        Assert.Equal((0d, 1d, 0.25d), (RowSelection.DamageFraction(0, 10), RowSelection.DamageFraction(20, 10), RowSelection.DamageFraction(2.5m, 10)));

        static string Short(decimal value) => RowSelection.Short(value).Replace('\u00A0', ' ');
    }

    [Fact]
    public void BarsSettleOnTheirTargetAndRefuseTargetsOutOfRange()
    {
        var motion = new BarMotion();
        Assert.Throws<ArgumentOutOfRangeException>(() => motion.SetTarget(1.5));
        motion.SetTarget(1);
        motion.Advance(0.1, true);
        // After 0.1 seconds, the animated bar sits between 0.2 and 0.3 on its way to 1.
        Assert.InRange(motion.Value, 0.2, 0.3);
        // Forty steps of 0.1 seconds are enough for the bar to settle, and it lands exactly on 1.
        for (var step = 0; step < 40 && !motion.IsSettled; step++) motion.Advance(0.1, true);
        Assert.True(motion.IsSettled);
        Assert.Equal(1, motion.Value);
        motion.SetTarget(0.25);
        // With animation off, advancing by zero jumps straight to the new target.
        motion.Advance(0, false);
        Assert.Equal(0.25, motion.Value);
    }
}
