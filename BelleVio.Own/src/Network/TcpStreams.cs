/*
 * Reassembles captured TCP segments into ordered per-flow byte streams and hands each contiguous
 * run of payload to a caller-supplied callback. Accept first records acknowledgements and expires
 * idle and recently closed flows. It then creates or replaces the stream, checks the FIN and runs
 * Add, DrainPending and RecoverGap; Poll and Finish rerun recovery over time and at end of input.
 * Out-of-order bytes wait in Pending until the hole fills, times out, overflows or is shown lost
 * by the peer's acknowledgement, and each skip starts a new segment id and counts a gap. Closed
 * flows are remembered for two minutes so that later retransmissions are ignored.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;

namespace BelleVio.Own.Network;

public sealed class TcpStreams
{
    /// <summary>
    /// Pending bytes older than this are given up on, and RecoverGap moves Next forward past the
    /// hole.
    /// </summary>
    public static readonly TimeSpan GapTimeout = TimeSpan.FromMilliseconds(1500);
    private sealed class StreamState
    {
        /// <summary>
        /// Sequence of the first payload byte, one past the SYN when there was one; kept in _closed
        /// to recognise retransmissions.
        /// </summary>
        public uint First;
        /// <summary>
        /// Next sequence expected; each delivered byte advances it with 32-bit wraparound.
        /// </summary>
        public uint Next;
        public uint? SynSequence;
        /// <summary>
        /// Sequence just past the FIN segment's last payload byte; delivery never goes beyond it.
        /// </summary>
        public uint? FinSequence;
        /// <summary>
        /// Identifies one contiguous run of delivered bytes; a fresh id is taken at creation and
        /// after each skipped hole.
        /// </summary>
        public long SegmentId;
        public bool StartedWithSyn;
        /// <summary>
        /// False until the current segment's first delivery, so that delivery is flagged as its
        /// start.
        /// </summary>
        public bool Delivered;
        public DateTimeOffset Seen;
        /// <summary>
        /// Highest acknowledgement seen from the reverse direction, and when it last advanced.
        /// </summary>
        public uint? AcknowledgedThrough;
        public DateTimeOffset? AcknowledgedAt;
        /// <summary>
        /// The Next value at which the peer was shown to have acknowledged past the hole, and the
        /// time that confirmation counts from.
        /// </summary>
        public uint? ConfirmedGapNext;
        public DateTimeOffset? ConfirmedGapAt;
        public readonly List<(uint Sequence, byte[] Bytes, DateTimeOffset Time)> Pending = [];
        public int Buffered;
        /// <summary>
        /// Set once Pending reaches 512 pieces or exceeds 2 MiB, which makes RecoverGap skip
        /// without waiting.
        /// </summary>
        public bool Overflow;
    }

    private readonly Dictionary<FlowKey, StreamState> _streams = [];
    /// <summary>
    /// Flows closed within the last two minutes, with their SYN sequence and delivered range,
    /// capped at 256 entries.
    /// </summary>
    private readonly Dictionary<FlowKey, (uint? SynSequence, uint First, uint Next, DateTimeOffset Seen)> _closed = [];
    private long _nextSegmentId;
    public int Count => _streams.Count;
    public long Gaps { get; private set; }
    public long MidstreamStarts { get; private set; }
    /// <summary>
    /// Gaps minus streams that began midstream, leaving only losses inside observed streams.
    /// </summary>
    public long ContinuityLosses => Gaps - MidstreamStarts;
    public long DeliveredBytes { get; private set; }
    public long PendingBytes => _streams.Values.Sum(s => (long)s.Buffered);
    /// <summary>
    /// A stream is unresolved while it holds out-of-order bytes or has not yet reached its FIN.
    /// </summary>
    public int UnresolvedStreams => _streams.Values.Count(s => s.Pending.Count > 0 || s.FinSequence is uint end && Distance(end, s.Next) > 0);
    public long AcknowledgedGapRecoveries { get; private set; }

    public void Accept(TcpPiece piece, Action<FlowKey, ReadOnlyMemory<byte>> deliver)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        Accept(piece, delivery => deliver(delivery.Flow, delivery.Payload));
    }

    public void Accept(TcpPiece piece, Action<TcpDelivery> deliver)
    {
        ArgumentNullException.ThrowIfNull(piece);
        ArgumentNullException.ThrowIfNull(deliver);
        // Acknowledgements are recorded first so this segment's ACK can confirm a hole in the
        // reverse stream before any recovery runs.
        ObserveAcknowledgement(piece);
        foreach (var flow in _closed.Where(p => piece.Time - p.Value.Seen > TimeSpan.FromMinutes(2)).Select(p => p.Key).ToArray())
            _closed.Remove(flow);
        if (_closed.TryGetValue(piece.Flow, out var closed))
        {
            var offset = piece.Sequence - closed.First;
            var length = closed.Next - closed.First;
            // A matching SYN, an empty segment, or payload wholly inside First..Next is a
            // retransmission and is dropped. For example, First 1000, Next 1500 and 100 bytes at
            // 1200 give offset 200, and 300 ≤ 500. The ulong cast keeps offset plus length from
            // wrapping, and anything else means a new connection reused the flow.
            if (piece.Syn ? piece.Sequence == closed.SynSequence : piece.Payload.Length == 0 || offset <= length && (ulong)offset + (uint)piece.Payload.Length <= length)
            {
                Poll(piece.Time, deliver);
                return;
            }
            _closed.Remove(piece.Flow);
        }
        foreach (var flow in _streams.Where(p => piece.Time - p.Value.Seen > TimeSpan.FromMinutes(2)).Select(p => p.Key).ToArray())
        {
            var idleStream = _streams[flow];
            // Idle streams get a last recovery pass; unless that reaches the FIN, leftover pending
            // bytes or an unreached FIN count as a gap before removal.
            RecoverGap(flow, idleStream, piece.Time, deliver, allowAcknowledged: true);
            if (idleStream.FinSequence is uint fin && Distance(fin, idleStream.Next) <= 0)
            {
                CloseStream(flow, idleStream, piece.Time);
                continue;
            }
            if (idleStream.Pending.Count > 0 || idleStream.FinSequence is not null) Gaps++;
            _streams.Remove(flow);
        }
        // A SYN whose sequence differs from the stored one replaces the stream as a new
        // connection.
        if (!_streams.TryGetValue(piece.Flow, out var state) || piece.Syn && state.SynSequence != piece.Sequence)
        {
            // A bare ACK or other empty non-SYN segment never opens a stream.
            if (!piece.Syn && piece.Payload.Length == 0)
            {
                Poll(piece.Time, deliver);
                return;
            }
            if (state?.Pending.Count > 0) Gaps++;
            // With 256 live streams a new flow evicts the least recently seen one, counted as a gap.
            if (state is null && _streams.Count >= 256)
            {
                _streams.Remove(_streams.MinBy(p => p.Value.Seen).Key);
                Gaps++;
            }
            // A SYN consumes one sequence number, so payload starts one past it.
            var first = unchecked(piece.Sequence + (uint)(piece.Syn ? 1 : 0));
            state = new StreamState { First = first, Next = first, SynSequence = piece.Syn ? piece.Sequence : null, SegmentId = ++_nextSegmentId, StartedWithSyn = piece.Syn };
            _streams[piece.Flow] = state;
            if (!piece.Syn)
            {
                // Midstream bytes can carry no TCP meaning until their handshake or frame boundary proves it.
                Gaps++;
                MidstreamStarts++;
            }
        }
        state!.Seen = piece.Time;
        var sequence = unchecked(piece.Sequence + (uint)(piece.Syn ? 1 : 0));
        if (piece.Fin)
        {
            var end = unchecked(sequence + (uint)piece.Payload.Length);
            // A FIN ending before Next is an old retransmission and is ignored together with its
            // payload.
            if (Distance(end, state.Next) < 0)
            {
                Poll(piece.Time, deliver);
                return;
            }
            // A FIN more than 2 MiB ahead, or one disagreeing with an earlier FIN, drops the
            // stream as a gap.
            if (Distance(end, state.Next) > 0x00200000 || state.FinSequence is uint known && known != end)
            {
                Gaps++;
                _streams.Remove(piece.Flow);
                Poll(piece.Time, deliver);
                return;
            }
            state.FinSequence = end;
        }
        Add(sequence, piece.Payload, piece.Time, piece.Flow, state, deliver);
        DrainPending(piece.Flow, state, deliver);
        RecoverGap(piece.Flow, state, piece.Time, deliver);
        // A reset, or drained bytes reaching the FIN, ends the stream; a gap is counted if data
        // was still outstanding.
        if (piece.Reset || state.FinSequence is uint close && Distance(close, state.Next) <= 0)
        {
            if (state.Pending.Count > 0 || state.FinSequence is uint retained && Distance(retained, state.Next) != 0) Gaps++;
            CloseStream(piece.Flow, state, piece.Time);
        }
        Poll(piece.Time, deliver);
    }

    public void Poll(DateTimeOffset now, Action<TcpDelivery> deliver)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        foreach (var (flow, state) in _streams.ToArray())
        {
            RecoverGap(flow, state, now, deliver, allowAcknowledged: true);
            if (state.FinSequence is uint fin && Distance(fin, state.Next) <= 0)
                CloseStream(flow, state, now);
        }
    }

    public void Finish(Action<TcpDelivery> deliver)
    {
        ArgumentNullException.ThrowIfNull(deliver);
        foreach (var (flow, state) in _streams.ToArray())
        {
            // At end of input every pending hole is skipped, using the stream's own last-seen time
            // as the clock.
            RecoverGap(flow, state, state.Seen, deliver, endOfInput: true);
            if (state.FinSequence is uint fin && Distance(fin, state.Next) <= 0)
                CloseStream(flow, state, state.Seen);
        }
    }

    private void CloseStream(FlowKey flow, StreamState state, DateTimeOffset now)
    {
        _streams.Remove(flow);
        // When 256 flows are already remembered, the least recently seen one is evicted.
        if (_closed.Count >= 256 && !_closed.ContainsKey(flow))
            _closed.Remove(_closed.MinBy(p => p.Value.Seen).Key);
        _closed[flow] = (state.SynSequence, state.First, state.Next, now);
    }

    public void ObserveAcknowledgement(TcpPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        // An acknowledgement describes the opposite direction, so it is applied to the flow with
        // source and destination swapped.
        if (piece.Syn || piece.Reset || piece.Acknowledgement is not uint acknowledgement ||
            !_streams.TryGetValue(new FlowKey(piece.Flow.Destination, piece.Flow.Source), out var state))
            return;
        var acknowledged = Distance(acknowledgement, state.Next);
        // Only values from Next up to 2 MiB ahead that do not move backwards are kept, and the
        // time is updated only when the value advances.
        if (acknowledged < 0 || acknowledged > 0x00200000 ||
            state.AcknowledgedThrough is uint current && Distance(acknowledgement, current) < 0)
            return;
        if (state.AcknowledgedThrough != acknowledgement)
        {
            state.AcknowledgedThrough = acknowledgement;
            state.AcknowledgedAt = piece.Time;
        }
        ConfirmGap(state);
    }

    private static void ConfirmGap(StreamState state)
    {
        if (state.Pending.Count == 0)
        {
            state.ConfirmedGapNext = null;
            state.ConfirmedGapAt = null;
            return;
        }
        // The earliest buffered piece after the hole is the one with the smallest forward distance
        // from Next.
        var first = state.Pending.MinBy(p => Distance(p.Sequence, state.Next));
        // The hole counts as confirmed only when the peer acknowledged at least through the end of
        // that piece, meaning it received bytes the capture lacks.
        if (state.AcknowledgedThrough is not { } acknowledged || state.AcknowledgedAt is not { } acknowledgedAt ||
            Distance(acknowledged, state.Next) is < 0 or > 0x00200000 ||
            Distance(acknowledged, first.Sequence + (uint)first.Bytes.Length) < 0)
        {
            state.ConfirmedGapNext = null;
            state.ConfirmedGapAt = null;
            return;
        }
        // An existing confirmation for the same Next keeps its earlier start time.
        if (state.ConfirmedGapNext == state.Next)
            return;
        state.ConfirmedGapNext = state.Next;
        // The confirmation clock starts at the later of the acknowledgement time and the piece's
        // arrival.
        state.ConfirmedGapAt = acknowledgedAt > first.Time ? acknowledgedAt : first.Time;
    }

    private void RecoverGap(FlowKey flow, StreamState state, DateTimeOffset now, Action<TcpDelivery> deliver, bool allowAcknowledged = false, bool endOfInput = false)
    {
        ConfirmGap(state);
        while (state.Pending.Count > 0)
        {
            // When allowed, a confirmed hole is skipped after 200 ms instead of waiting the full
            // GapTimeout.
            var acknowledged = allowAcknowledged && state.ConfirmedGapAt is { } at && now - at >= TimeSpan.FromMilliseconds(200);
            if (!endOfInput && !acknowledged && !state.Overflow && now - state.Pending.Min(p => p.Time) <= GapTimeout) break;
            // Skipping sets Next to the earliest buffered sequence, starts a new segment, counts
            // the gap and drains what now follows; the loop handles any further hole.
            state.Next = state.Pending.MinBy(p => Distance(p.Sequence, state.Next)).Sequence;
            state.SegmentId = ++_nextSegmentId;
            state.StartedWithSyn = false;
            state.Delivered = false;
            Gaps++;
            if (acknowledged) AcknowledgedGapRecoveries++;
            state.ConfirmedGapNext = null;
            state.ConfirmedGapAt = null;
            DrainPending(flow, state, deliver);
            // Overflow is recomputed after draining, so a stream that fell below the limits waits
            // normally again.
            state.Overflow = state.Pending.Count >= 512 || state.Buffered > 2 << 20;
            ConfirmGap(state);
        }
    }

    private void DrainPending(FlowKey flow, StreamState state, Action<TcpDelivery> deliver)
    {
        while (true)
        {
            // Any buffered piece starting at or before Next can now be applied, and Add trims what
            // overlaps.
            var index = state.Pending.FindIndex(p => Distance(p.Sequence, state.Next) <= 0);
            if (index < 0) break;
            var piece = state.Pending[index];
            state.Pending.RemoveAt(index);
            state.Buffered -= piece.Bytes.Length;
            Add(piece.Sequence, piece.Bytes, piece.Time, flow, state, deliver);
        }
    }

    private void Add(uint sequence, byte[] bytes, DateTimeOffset time, FlowKey flow, StreamState state, Action<TcpDelivery> deliver)
    {
        if (bytes.Length == 0) return;
        // The signed difference handles wraparound: a positive value means the bytes lie ahead of
        // Next and must wait.
        var unsigned = sequence - state.Next;
        var distance = unchecked((int)unsigned);
        if (distance > 0)
        {
            // An identical piece already buffered is not stored twice.
            if (state.Pending.Any(p => p.Sequence == sequence && p.Bytes.AsSpan().SequenceEqual(bytes))) return;
            // Data more than 2 MiB ahead drops the whole stream as a gap.
            if (unsigned > 0x00200000)
            {
                state.Pending.Clear();
                state.Buffered = 0;
                Gaps++;
                _streams.Remove(flow);
                return;
            }
            state.Pending.Add((sequence, bytes, time));
            state.Buffered += bytes.Length;
            if (state.Pending.Count >= 512 || state.Buffered > 2 << 20) state.Overflow = true;
            return;
        }
        // Bytes before Next were already delivered. For example, Next 1000 and a 30-byte piece at
        // 990 give offset 10, so 20 bytes are delivered from 1000 and Next becomes 1020.
        var offset = -(long)distance;
        if (offset >= bytes.Length) return;
        var payload = bytes.AsMemory((int)offset);
        // Bytes past a known FIN are cut off and counted as a gap.
        if (state.FinSequence is uint fin)
        {
            var remaining = Distance(fin, state.Next);
            if (remaining < 0)
            {
                Gaps++;
                return;
            }
            if (payload.Length > remaining)
            {
                payload = payload[..remaining];
                Gaps++;
            }
        }
        if (payload.Length == 0) return;
        // Each delivery carries the segment id, the stream position of its first byte, whether the
        // segment began at a SYN, and whether this delivery opens its segment.
        deliver(new(state.SegmentId, flow, state.Next, time, state.StartedWithSyn, payload, !state.Delivered));
        state.Delivered = true;
        unchecked
        {
            state.Next += (uint)payload.Length;
        }
        DeliveredBytes += payload.Length;
    }
    public void ReportLoss()
    {
        // Counts one gap and discards all open and recently closed state, so every flow restarts
        // as a new stream.
        Gaps++;
        _streams.Clear();
        _closed.Clear();
    }

    /// <summary>
    /// Drops streams whose flow is not in allowed and returns their segment ids; incomplete is set
    /// if any dropped stream had buffered bytes or an unreached FIN.
    /// </summary>
    public long[] RetainFlows(IReadOnlySet<FlowKey> allowed, out bool incomplete)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        incomplete = false;
        var removed = new List<long>();
        foreach (var flow in _streams.Keys.Where(flow => !allowed.Contains(flow)).ToArray())
        {
            var stream = _streams[flow];
            incomplete |= stream.Pending.Count > 0 || stream.FinSequence is uint fin && Distance(fin, stream.Next) > 0;
            removed.Add(stream.SegmentId);
            _streams.Remove(flow);
        }
        return [.. removed];
    }

    /// <summary>
    /// A signed 32-bit difference lets comparisons work across wraparound; Distance(5, 0xFFFFFFFB)
    /// is 10.
    /// </summary>
    private static int Distance(uint sequence, uint expected) => unchecked((int)(sequence - expected));
}
