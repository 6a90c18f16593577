/*
 * Runs loot reads off the calling thread with at most one read in flight, and publishes only a
 * result that still matches the latest request. Request raises a generation when the request
 * changes. Start hands the read to the run delegate, and the result comes back through dispatch
 * into Complete, which applies it only if still current and then starts any queued work. The
 * fields are read and written without locking, so Request, Invalidate and Complete are meant to
 * share the thread that dispatch targets.
 */
namespace BelleVio.Own.App;

internal sealed record AutomaticLootRequest(
    LootCatalogReader Catalog,
    ulong TargetKey,
    int NpcId,
    int? Level);

/// <summary>Immutable automatic-loot result published by the single active worker.</summary>
internal sealed record AutomaticLootResult(
    LootProfile? Profile,
    IReadOnlyList<LootVariant> Variants,
    int VariantCount,
    string Notice,
    LootLoadState State = LootLoadState.Ready)
{
    /// <summary>
    /// A failure has no profile or variants, carries the Error state, and prefixes the exception
    /// message with a translated notice.
    /// </summary>
    internal static AutomaticLootResult Failure(string message)
        => new(null, Array.Empty<LootVariant>(), 0, Tr.T("Добыча не загружена: ") + message,
            LootLoadState.Error);
}

internal sealed class AutomaticLootLoader
{
    private sealed record Work(AutomaticLootRequest Request, long Generation);

    private readonly Func<AutomaticLootRequest, AutomaticLootResult> _read;
    private readonly Action<Action> _dispatch;
    private readonly Action<AutomaticLootRequest, AutomaticLootResult, DateTimeOffset> _apply;
    private readonly Action<Action> _run;
    private readonly Func<DateTimeOffset> _now;

    private AutomaticLootRequest? _requested;
    private Work? _active;
    private Work? _pending;
    private long _generation;

    internal AutomaticLootLoader(
        Func<AutomaticLootRequest, AutomaticLootResult> read,
        Action<Action> dispatch,
        Action<AutomaticLootRequest, AutomaticLootResult, DateTimeOffset> apply,
        Action<Action>? run = null,
        Func<DateTimeOffset>? now = null)
    {
        _read = read;
        _dispatch = dispatch;
        _apply = apply;
        // By default the read runs on the thread pool through Task.Run.
        _run = run ?? (action => Task.Run(action));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal void Invalidate()
    {
        // Raising the generation makes any in-flight result stale, and clearing _requested also
        // fails the request check in Complete, so nothing is applied until the next Request.
        _generation++;
        _requested = null;
        _pending = null;
    }

    internal void Request(AutomaticLootRequest request)
    {
        // Record equality compares all four fields, so repeating an identical request keeps the
        // generation and does not start new work.
        if (_requested != request)
        {
            _generation++;
            _requested = request;
            _pending = null;
        }

        var next = new Work(request, _generation);
        if (_active is null)
        {
            Start(next);
        }
        else if (_active != next)
        {
            // If the same Work is already running, nothing is queued; otherwise the newest request
            // replaces any earlier pending one, so only one follow-up read runs.
            _pending = next;
        }
    }

    private void Start(Work work)
    {
        _active = work;
        _run(() =>
        {
            AutomaticLootResult result;
            try
            {
                result = _read(work.Request);
            }
            catch (Exception ex)
            {
                result = AutomaticLootResult.Failure(ex.Message);
            }
            // The result goes through dispatch so that Complete touches the shared fields on the
            // dispatch thread.
            _dispatch(() => Complete(work, result));
        });
    }

    private void Complete(Work work, AutomaticLootResult result)
    {
        // Ignores a completion for work that is no longer the active one.
        if (_active != work) return;
        try
        {
            if (work.Generation == _generation && _requested == work.Request)
            {
                _apply(work.Request, result, _now());
            }
        }
        finally
        {
            // Clearing _active and starting pending work in finally keeps the queue moving even if
            // apply throws.
            _active = null;
            if (_pending is { } next)
            {
                _pending = null;
                Start(next);
            }
        }
    }
}
