/*
 * Feeds a FightEngine a scripted fight of six actors against target 100, paced by elapsed time.
 * The constructor registers actors 1–6, with only actor 6 flagged true, and then the target. Each
 * Advance call emits every hit-and-heal pair due since the start, one pair per 250 ms up to 120
 * pairs, and returns the engine's view at the given time.
 */
namespace BelleVio.Own.App;

public sealed class DemoBattle
{
    private const int IntervalMs = 250, Ticks = 120;

    private readonly DateTimeOffset _start;
    private int _hits;

    public FightEngine Engine { get; } = new();

    public DemoBattle(DateTimeOffset start)
    {
        _start = start;
        CombatRole[] roles =
        [
            CombatRole.Gladiator, CombatRole.Spiritmaster, CombatRole.Assassin,
            CombatRole.Cleric, CombatRole.Sorcerer, CombatRole.Chanter
        ];
        string[] names = ["Астер", "Нэри", "Тень", "Арден", "Ритм", "Вы"];
        for (int i = 0; i < names.Length; i++)
            Engine.Identify(new KnownActor((ulong)i + 1, names[i], roles[i], i == 5, null));
        Engine.DescribeTarget(new KnownTarget(100, 1, 1, "Учебная цель", null, null));
    }

    public CombatView Advance(DateTimeOffset now)
    {
        // E.g. 1,000 ms after the start gives 4 pairs, and times past 30 s cap at 120, so a late
        // call catches up in one loop.
        int wanted = (int)Math.Clamp((now - _start).TotalMilliseconds / IntervalMs, 0, Ticks);
        while (_hits < wanted)
        {
            int shooter = _hits % 6;
            int round = _hits / 6;
            int surge = shooter == 1 && round is >= 4 and <= 7 || shooter == 0 && round >= 17
                ? 4 : shooter == 2 && round is >= 9 and <= 13 ? 6 : 1;
            // Tick 25: shooter 1, round 4, surge 4, so 5 × 8,500 × 2 × 4 = 340,000.
            int amount = (6 - shooter) * 8500 * (1 + round % 3) * surge;
            // Events carry their scheduled time rather than now, so pairs emitted while catching
            // up stay 250 ms apart.
            var when = _start.AddMilliseconds((_hits + 1) * IntervalMs);
            Engine.Accept(new Hit(when, (ulong)shooter + 1, 100, 2001 + (uint)(_hits / 6 % 2),
                amount, _hits % 7 == 0, null, false));
            int medic = _hits % 6;
            int healRound = _hits / 6;
            int healSurge = medic == 4 && healRound is >= 4 and <= 7 || medic == 5 && healRound >= 17
                ? 4 : medic == 3 && healRound is >= 9 and <= 13 ? 6 : 1;
            ulong healer = (ulong)medic + 1;
            // The heal goes to the healer itself when (healRound + medic) is divisible by 3,
            // otherwise to the next actor, wrapping round from 6 to 1.
            ulong patient = (healRound + medic) % 3 == 0 ? healer : (ulong)(medic + 1) % 6 + 1;
            Engine.AcceptHealing(new Heal(when, healer, patient, 3001 + (uint)(healRound % 2),
                (medic + 1) * 1800L * (1 + healRound % 3) * healSurge, null, false));
            _hits++;
        }
        // Once all 120 pairs are out, the encounter is ended as Stopped.
        if (_hits == Ticks) Engine.End(EncounterEndReason.Stopped);
        return Engine.Read(now, false);
    }
}
