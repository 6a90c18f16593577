/*
 * Replays a list of timestamped engine actions into its own FightEngine, either step by step
 * through Advance or all at once into another engine through ApplyTo. The loop that applies events
 * relies on them being sorted by At, and Duration is taken from the last one. When every event has
 * been applied, the engine is ended exactly once with an Unknown reason. Each Advance returns the
 * engine's view, stamped with the anchor time plus the position, or with the Unix epoch when there
 * is no anchor.
 */
namespace BelleVio.Own;

public sealed class FightPlayback
{
    private const string MissingEnd = "Запись не содержит события завершения; бой закрыт по последнему записанному событию боя.";
    private readonly DateTimeOffset? _anchor;
    private readonly (TimeSpan At, Action<FightEngine> Apply)[] _events;
    private readonly bool _missingEnd;
    private int _next;

    public FightEngine Engine { get; } = new();
    public TimeSpan Duration { get; }
    public TimeSpan Position { get; private set; }
    public bool IsComplete { get; private set; }

    internal FightPlayback(DateTimeOffset? anchor,
        (TimeSpan At, Action<FightEngine> Apply)[] events, bool hasEnd)
    {
        _anchor = anchor;
        _events = events;
        // The missing-end note applies only to anchored recordings, so an unanchored recording
        // without an end event gets no note.
        _missingEnd = anchor is not null && !hasEnd;
        // Positions past Duration are clamped to it, and an empty list gives zero, so the
        // constructor's Advance(Zero) ends the engine at once.
        Duration = events.Length == 0 ? TimeSpan.Zero : events[^1].At;
        if (_missingEnd)
            Engine.MarkIncomplete(MissingEnd, problem: true);
        Advance(TimeSpan.Zero);
    }

    public CombatView Advance(TimeSpan position)
    {
        if (position < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(position));
        if (position < Position)
            throw new ArgumentException("Playback cannot move backward; load the recording again.",
                nameof(position));
        Position = position > Duration ? Duration : position;
        // An event whose time equals Position is applied. _next never rewinds, which is why the
        // method rejects a backward position.
        while (_next < _events.Length && _events[_next].At <= Position)
            _events[_next++].Apply(Engine);
        // IsComplete stops a later Advance at the end from calling End a second time.
        if (_next == _events.Length && !IsComplete)
        {
            Engine.End(EncounterEndReason.Unknown);
            IsComplete = true;
        }
        // For example, an anchor plus a position of 90 seconds yields a wall time 90 seconds after
        // the anchor.
        DateTimeOffset wall = _anchor is { } anchor ? anchor + Position : DateTimeOffset.UnixEpoch;
        return Engine.Read(wall, false);
    }

    /// <summary>
    /// ApplyTo ignores Position and _next: it replays every event into the given engine and always
    /// ends that engine.
    /// </summary>
    internal void ApplyTo(FightEngine engine)
    {
        if (_missingEnd) engine.MarkIncomplete(MissingEnd, problem: true);
        foreach (var (_, apply) in _events) apply(engine);
        engine.End(EncounterEndReason.Unknown);
    }
}
