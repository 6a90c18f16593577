/*
 * Attributes captured TCP packets to known connections, and separately throttles how often
 * counters are published. CaptureIngress keeps a table of confirmed connection flows that
 * UpdateConnections refreshes. Accept reads each packet's flow and, when either orientation is
 * confirmed, hands it to the caller's callback tagged outbound or inbound. Otherwise the packet
 * waits in a bounded FIFO for up to three seconds in case its connection is confirmed later, and
 * each UpdateConnections call retries every waiting packet once. Both entry points first expire
 * stale waiting packets and idle connections.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace BelleVio.Own.Network;

public sealed record AttributedCapture(
    CapturedPacket Packet,
    TcpPiece Piece,
    bool IsOutbound,
    string? Problem);

/// <summary>
/// The first call always publishes. After that, a call publishes only once 50 ms have passed if any
/// counter changed, or 250 ms if none did, counted from the last successful publish.
/// </summary>
public sealed class CapturePublicationCadence
{
    public static readonly TimeSpan CombatInterval = TimeSpan.FromMilliseconds(50);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(250);

    private TimeSpan? _publishedAt;
    private (long Hits, long Heals, long Metadata, long Losses, long CubeRevision) _published;

    public bool ShouldPublish(TimeSpan elapsed, long hits, long heals, long metadata,
        long losses, long cubeRevision = 0)
    {
        // Intervals are found by subtraction, so elapsed must be non-negative and must not fall
        // below the last publish time.
        if (elapsed < TimeSpan.Zero || (_publishedAt is { } previous && elapsed < previous))
            throw new ArgumentOutOfRangeException(nameof(elapsed));

        (long, long, long, long, long) signature =
            (hits, heals, metadata, losses, cubeRevision);
        // For example, after a publish at 100 ms, a changed signature at 140 ms is refused (40 <
        // 50) but passes at 160 ms, while an unchanged one is refused until 350 ms.
        if (_publishedAt is { } last
            && elapsed - last < (signature == _published ? HeartbeatInterval : CombatInterval))
            return false;
        // Only a successful publish moves the reference point, so refused calls never push the
        // next publish later.
        _publishedAt = elapsed;
        _published = signature;
        return true;
    }
}

public sealed class CaptureIngress
{
    /// <summary>
    /// Waiting packets are limited to three seconds, 2048 packets, 256 distinct flows and 4 MiB in
    /// total. Confirmed connections are capped at 512 and forgotten after two idle minutes.
    /// </summary>
    private static readonly TimeSpan AttributionWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ConfirmedIdle = TimeSpan.FromMinutes(2);
    private const int MaximumPackets = 2048;
    private const int MaximumFlows = 256;
    private const int MaximumBytes = 4 * 1024 * 1024;
    private const int MaximumConfirmedFlows = 512;

    private sealed record Pending(CapturedPacket Packet, FlowKey Flow, DateTimeOffset ObservedAt);

    private readonly Queue<Pending> _pending = [];
    private readonly Dictionary<FlowKey, int> _pendingFlows = [];
    /// <summary>
    /// Keyed by the flow in its outbound orientation, holding the last time it was confirmed or
    /// carried a packet; _retiredAt holds when a still-confirmed flow left the live list.
    /// </summary>
    private readonly Dictionary<FlowKey, DateTimeOffset> _confirmed = [];
    private readonly Dictionary<FlowKey, DateTimeOffset> _retiredAt = [];
    private DateTimeOffset _lastConfirmedExpiry = DateTimeOffset.MinValue;

    public int PendingPackets => _pending.Count;
    public int PendingBytes { get; private set; }
    public long UnattributedDrops { get; private set; }
    public long UnattributedMalformedPackets { get; private set; }
    public long RejectedTransportPackets { get; private set; }

    /// <summary>
    /// The queue starts empty, so the discarding callback never runs here.
    /// </summary>
    public CaptureIngress(IEnumerable<FlowKey> outbound, DateTimeOffset now)
        => UpdateConnections(outbound, now, _ => { });

    public void UpdateConnections(
        IEnumerable<FlowKey> outbound,
        DateTimeOffset now,
        Action<AttributedCapture> accept)
    {
        ArgumentNullException.ThrowIfNull(outbound);
        ArgumentNullException.ThrowIfNull(accept);
        Expire(now);
        HashSet<FlowKey> alive = [.. outbound];
        // TryAdd keeps the first retirement time, so a flow missing from several updates stays
        // retired from when it first vanished.
        foreach (FlowKey confirmed in _confirmed.Keys)
            if (!alive.Contains(confirmed)) _retiredAt.TryAdd(confirmed, now);
        foreach (FlowKey connection in alive)
        {
            // A connection may be SYN-confirmed and carrying bytes before its
            // source port is reused. Reconfirming it must not make that reused
            // endpoint unbounded: keep the most recently seen connections and
            // let idle expiry do the separate garbage-collection job.
            if (!_confirmed.ContainsKey(connection) && _confirmed.Count == MaximumConfirmedFlows)
            {
                // Evicts the least recently seen flow, so the table never grows past 512 entries.
                FlowKey oldest = _confirmed.MinBy(static entry => entry.Value).Key;
                _confirmed.Remove(oldest);
                _retiredAt.Remove(oldest);
            }
            _confirmed[connection] = now;
            _retiredAt.Remove(connection);
        }

        // Snapshotting the count means each waiting packet is examined exactly once, and
        // unresolved ones go back to the tail in their original relative order.
        int count = _pending.Count;
        for (int index = 0; index < count; index++)
        {
            Pending pending = RemovePending();
            if (TryResolve(pending.Packet, pending.Flow, out bool isOutbound))
                Deliver(pending.Packet, pending.Flow, isOutbound, now, accept);
            else
                AddPending(pending);
        }
    }

    public void Accept(CapturedPacket packet, DateTimeOffset now, Action<AttributedCapture> accept)
    {
        ArgumentNullException.ThrowIfNull(packet);
        ArgumentNullException.ThrowIfNull(accept);
        Expire(now);
        // Packets whose flow cannot be read are dropped, but only those with a reported problem
        // are counted.
        if (!TcpPacket.TryReadFlow(packet.Bytes, packet.LinkType, out FlowKey flow, out string? problem))
        {
            if (problem is not null) UnattributedMalformedPackets++;
            return;
        }
        if (TryResolve(packet, flow, out bool outbound))
        {
            Deliver(packet, flow, outbound, now, accept);
            return;
        }
        // A packet larger than the whole byte budget could never fit, so it is dropped instead of
        // emptying the queue for it.
        if (packet.Bytes.Length > MaximumBytes)
        {
            UnattributedDrops++;
            return;
        }
        // When the queue is full, a packet for a flow that already has packets waiting is dropped
        // rather than displacing other flows.
        if ((_pending.Count == MaximumPackets || PendingBytes + packet.Bytes.Length > MaximumBytes)
            && _pendingFlows.ContainsKey(flow))
        {
            UnattributedDrops++;
            return;
        }
        // Each pass evicts one packet and counts it as a drop, and the loop repeats until the new
        // packet fits within every limit.
        while (_pending.Count > 0
            && (_pending.Count == MaximumPackets
                || PendingBytes + packet.Bytes.Length > MaximumBytes
                || (!_pendingFlows.ContainsKey(flow) && _pendingFlows.Count == MaximumFlows)))
        {
            // New flows must first clear out an idle incomplete queue. Only
            // when every tracked flow has useful data queued do we sacrifice
            // the incoming packet and start tail-dropping the busiest flow.
            if (!_pendingFlows.ContainsKey(flow) && _pendingFlows.Count == MaximumFlows)
                RemovePending();
            else
                DropLargestFlowTail();
            UnattributedDrops++;
        }
        AddPending(new Pending(packet, flow, now));
    }

    private void Expire(DateTimeOffset now)
    {
        // Stops at the first entry still inside the three-second window.
        while (_pending.TryPeek(out Pending? pending) && now - pending.ObservedAt > AttributionWindow)
        {
            RemovePending();
            UnattributedDrops++;
        }

        // Connections arrive/retire at live-source boundaries, while each
        // captured packet can call this first. Check retirement at a modest
        // cadence rather than scanning the whole bounded arena on every packet.
        if (now - _lastConfirmedExpiry < TimeSpan.FromSeconds(1))
            return;
        _lastConfirmedExpiry = now;
        // ToArray collects the keys before removal, because the dictionary cannot change while it
        // is being enumerated.
        foreach (FlowKey flow in _confirmed.Where(entry => now - entry.Value > ConfirmedIdle)
            .Select(entry => entry.Key).ToArray())
        {
            _confirmed.Remove(flow);
            _retiredAt.Remove(flow);
        }
    }

    private bool TryResolve(CapturedPacket packet, FlowKey flow, out bool isOutbound)
    {
        // A flow is outbound if it is confirmed as-is, and inbound if its reversed endpoints are
        // confirmed.
        isOutbound = _confirmed.ContainsKey(flow);
        FlowKey confirmedFlow = isOutbound ? flow : new FlowKey(flow.Destination, flow.Source);
        if (!_confirmed.ContainsKey(confirmedFlow))
            return false;
        // A SYN seen after the connection left the live list means its endpoint is being reused.
        // The old confirmation is discarded, so the packet stays unresolved until a later
        // UpdateConnections confirms the new connection.
        if (_retiredAt.TryGetValue(confirmedFlow, out DateTimeOffset retiredAt)
            && packet.Time > retiredAt
            && TcpPacket.TryParse(packet.Bytes, packet.LinkType, packet.Time, out TcpPiece piece, out _)
            && piece.Syn)
        {
            _confirmed.Remove(confirmedFlow);
            _retiredAt.Remove(confirmedFlow);
            return false;
        }
        return true;
    }

    private void Deliver(CapturedPacket packet, FlowKey flow, bool isOutbound, DateTimeOffset now,
        Action<AttributedCapture> accept)
    {
        // Traffic refreshes the outbound-orientation timestamp, which keeps active connections
        // clear of idle expiry and capacity eviction.
        _confirmed[isOutbound ? flow : new FlowKey(flow.Destination, flow.Source)] = now;
        TcpPacket.TryParse(packet.Bytes, packet.LinkType, packet.Time, out TcpPiece piece, out string? problem);
        if (problem is not null) RejectedTransportPackets++;
        // Packets that fail transport parsing are still delivered, carrying the problem text.
        accept(new AttributedCapture(packet, piece, isOutbound, problem));
    }

    private void DropLargestFlowTail()
    {
        // Chooses the newest waiting packet of the flow with the most queued bytes, taking the
        // first such flow on a tie. It then rotates the queue once so every other packet keeps its
        // order. The caller guarantees the queue is non-empty.
        Pending dropped = _pending.GroupBy(static pending => pending.Flow)
            .MaxBy(static group => group.Sum(static pending => pending.Packet.Bytes.Length))!
            .Last();
        int rotations = _pending.Count;
        for (int index = 0; index < rotations; index++)
        {
            Pending pending = RemovePending();
            if (!ReferenceEquals(pending, dropped)) AddPending(pending);
        }
    }

    /// <summary>
    /// AddPending and RemovePending are the only methods that change the queue, so PendingBytes and
    /// the per-flow counts always match its contents.
    /// </summary>
    private void AddPending(Pending pending)
    {
        _pending.Enqueue(pending);
        PendingBytes += pending.Packet.Bytes.Length;
        _pendingFlows[pending.Flow] = _pendingFlows.GetValueOrDefault(pending.Flow) + 1;
    }

    private Pending RemovePending()
    {
        Pending pending = _pending.Dequeue();
        PendingBytes -= pending.Packet.Bytes.Length;
        // A flow's entry is removed when its last waiting packet leaves, so _pendingFlows.Count
        // equals the number of distinct waiting flows.
        if (_pendingFlows[pending.Flow] == 1) _pendingFlows.Remove(pending.Flow);
        else _pendingFlows[pending.Flow]--;
        return pending;
    }
}
