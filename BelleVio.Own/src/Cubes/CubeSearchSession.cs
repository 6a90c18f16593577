using BelleVio.Own.Network;

namespace BelleVio.Own.Cubes;

/// <summary>A cube first seen by the tracker; Flow and Generation name the server session it belongs to.</summary>
public sealed record CubeDiscovery(long Sequence, DateTimeOffset At, CubePosition Position, ulong Id, string? Flow, long Generation);

/// <summary>Published state of the live cube search.</summary>
public sealed record CubeSearchSnapshot(long Messages, CubePosition? Player, DateTimeOffset? PlayerAt, bool PlayerDetected,
    IReadOnlyList<TrackedCube> Cubes, long TotalFound, IReadOnlyList<CubeDiscovery> Discoveries, string? Flow,
    long Generation, ulong? SelfId, string? Error = null)
{
    public static readonly CubeSearchSnapshot Empty = new(0, null, null, false, [], 0, [], null, 0, null);
}

/// <summary>
/// Feeds the inbound packets of the game's current connections to the cube decoder and keeps the
/// tracker of one server session; a new session starts the tracker over.
/// </summary>
public sealed class CubeSearchSession(HashSet<FlowKey> outbound)
{
    private const int MaximumDiscoveries = 16;
    private HashSet<FlowKey> _outbound = outbound;
    private CubeTrafficDecoder _decoder = new();
    private readonly CubeTracker _tracker = new();
    private readonly Queue<CubeDiscovery> _discoveries = [];
    private long _generation;
    private long _sequence;
    private string? _error;

    public long DiscoveryRevision => _sequence;

    public void UpdateConnections(HashSet<FlowKey> outbound) => _outbound = outbound;

    public void Accept(AttributedCapture capture)
    {
        if (_error is not null || capture.IsOutbound || capture.Piece is not { } piece
            || !_outbound.Contains(new FlowKey(piece.Flow.Destination, piece.Flow.Source))) return;
        try
        {
            foreach (var cube in _decoder.FeedFromServer(piece))
            {
                if (_decoder.SessionGeneration != _generation)
                {
                    _tracker.Reset();
                    _generation = _decoder.SessionGeneration;
                }
                if (!_tracker.Apply(cube)) continue;
                if (_discoveries.Count == MaximumDiscoveries) _discoveries.Dequeue();
                _discoveries.Enqueue(new(++_sequence, cube.At, cube.Position, cube.Id, _decoder.LastServer, _generation));
            }
        }
        catch (Exception error) when (error is InvalidDataException or OverflowException or ArgumentException)
        {
            // A decoder failure stops the cube search only; combat decoding goes on.
            _error = "Поиск кубов остановлен: " + error.Message;
        }
    }

    public CubeSearchSnapshot Read(DateTimeOffset now) => new(_decoder.MessageCount, _tracker.Player, _tracker.PlayerAt,
        _decoder.PlayerId is not null, _tracker.Snapshot(now), _tracker.TotalFound, [.. _discoveries], _decoder.LastServer,
        _generation, _decoder.PlayerId, _error);

    public void Reset()
    {
        _decoder = new();
        _tracker.Reset();
        _discoveries.Clear();
        _generation = 0;
        _error = null;
    }
}
