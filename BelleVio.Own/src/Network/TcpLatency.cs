/*
 * Estimates round-trip time passively from observed TCP segments on a fixed set of outbound flows.
 * Accept maps each segment to the outbound key of its flow and times one unambiguous sent range in
 * the shared Observation for that key. When an acknowledgement covers that range, it folds the
 * elapsed time into a smoothed Rtt. Read then reports the recently measured flow with the most
 * bytes sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelleVio.Own.Network;

/// <summary>Результат оценки задержки. Отсутствие значения означает отсутствие уверенной оценки.</summary>
public sealed record LatencyReading(double Milliseconds, string Peer);

/// <summary>Пассивная оценка TCP RTT по локально наблюдаемому потоку.</summary>
public sealed class TcpLatency
{
    private const int MaximumOutbound = 256;
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(5);
    private readonly HashSet<FlowKey> _outbound;
    private readonly Dictionary<FlowKey, Observation> _observations = [];

    public TcpLatency(IEnumerable<FlowKey> outbound)
    {
        // Taking one element beyond the limit detects oversized input without enumerating all of
        // it.
        FlowKey[] candidates = outbound.Take(MaximumOutbound + 1).ToArray();
        if (candidates.Length > MaximumOutbound) throw new ArgumentException(
            "Слишком много TCP-соединений для измерения задержки.", nameof(outbound));
        var owned = candidates.ToHashSet();
        // A flow listed in both directions is dropped, because Accept could not tell its sent
        // pieces from its received ones.
        _outbound = owned.Where(flow => !owned.Contains(new(flow.Destination, flow.Source))).ToHashSet();
    }

    /// <summary>Сбрасывает данные о соединениях.</summary>
    public void Clear() => _observations.Clear();

    public void Accept(TcpPiece piece)
    {
        bool sent = _outbound.Contains(piece.Flow);
        // Received pieces are turned into the outbound key, so both directions of a connection
        // update the same Observation.
        FlowKey flow = sent ? piece.Flow : new(piece.Flow.Destination, piece.Flow.Source);
        if (!_outbound.Contains(flow)) return;
        // A SYN, FIN or RST discards any timing state for the connection.
        if (piece.Reset || piece.Syn || piece.Fin)
        {
            _observations.Remove(flow);
            return;
        }

        if (sent)
        {
            if (piece.Payload.Length == 0) return;
            uint end = piece.Sequence + (uint)piece.Payload.Length;
            // A new observation starts if none exists or the last send was more than 30 s ago, and
            // its first segment becomes the timed range.
            if (!_observations.TryGetValue(flow, out Observation? observation)
                || piece.Time - observation.LastSent > TimeSpan.FromSeconds(30))
                observation = _observations[flow] = new Observation
                { End = end, PendingEnd = end, PendingAt = piece.Time };
            else
            {
                // A segment that does not start at End is a resend or leaves a gap, so the pending
                // timing is cancelled and timing stays off.
                if (piece.Sequence != observation.End)
                {
                    observation.PendingAt = null;
                    observation.Ambiguous = true;
                }
                if (After(end, observation.End)) observation.End = end;
                // After a completed sample, the next in-order send starts a new timed range.
                if (!observation.Ambiguous && observation.PendingAt is null)
                {
                    observation.PendingAt = piece.Time;
                    observation.PendingEnd = end;
                }
            }
            observation.LastSent = piece.Time;
            // The clamp keeps the addition from overflowing, so Bytes stops at long.MaxValue.
            observation.Bytes = Math.Min(long.MaxValue - piece.Payload.Length, observation.Bytes) + piece.Payload.Length;
            return;
        }

        if (piece.Acknowledgement is not { } acknowledgement
            || !_observations.TryGetValue(flow, out Observation? sample)) return;
        // An acknowledgement beyond anything seen sent means tracking is out of step, so the
        // observation is dropped.
        if (After(acknowledgement, sample.End))
        {
            _observations.Remove(flow);
            return;
        }
        if (sample.Ambiguous)
        {
            // Timing resumes only once everything sent so far is acknowledged exactly, and that
            // acknowledgement gives no sample.
            if (acknowledgement == sample.End) sample.Ambiguous = false;
            return;
        }
        // The acknowledgement must reach PendingEnd: with PendingEnd 1500, an ack of 1000 keeps
        // waiting.
        if (sample.PendingAt is not { } sentAt || After(sample.PendingEnd, acknowledgement)) return;
        sample.PendingAt = null;
        double elapsed = (piece.Time - sentAt).TotalMilliseconds;
        // The pending range is already cleared, so an implausible sample is lost rather than
        // retried.
        if (elapsed <= 0 || elapsed > 10_000) return;
        // Smoothing uses a weight of 1/8: a previous 100 ms and a new 180 ms give 110 ms.
        sample.Rtt = sample.Rtt is { } previous ? previous * 0.875 + elapsed * 0.125 : elapsed;
        sample.MeasuredAt = piece.Time;
    }

    public LatencyReading? Read(DateTimeOffset now)
    {
        // Only flows measured in the last five seconds count, and among them the one with the most
        // bytes sent wins.
        var selected = _observations
            .Where(pair => pair.Value.Rtt is not null
                && now >= pair.Value.MeasuredAt && now - pair.Value.MeasuredAt <= FreshFor)
            .OrderByDescending(pair => pair.Value.Bytes)
            .FirstOrDefault();
        if (selected.Value?.Rtt is not { } ms) return null;
        // The destination of an outbound key is the remote end.
        Peer peer = selected.Key.Destination;
        return new(ms, $"{peer.Address}:{peer.Port}");
    }

    /// <summary>
    /// This is a wraparound-aware comparison: After(5, 0xFFFFFFF0) is true, because the difference
    /// of 21 is positive as an int.
    /// </summary>
    private static bool After(uint left, uint right) => unchecked((int)(left - right) > 0);

    /// <summary>
    /// End is the highest sequence end sent, and PendingEnd with PendingAt describe the range
    /// currently being timed.
    /// </summary>
    private sealed class Observation
    {
        public uint End, PendingEnd;
        public DateTimeOffset LastSent, MeasuredAt;
        public DateTimeOffset? PendingAt;
        public bool Ambiguous;
        public double? Rtt;
        public long Bytes;
    }
}
