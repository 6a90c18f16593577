/*
 * Immutable record describing one delivered TCP payload, its flow, sequence number and time.
 */
namespace BelleVio.Own.Network;

public sealed record TcpDelivery(
    long SegmentId,
    FlowKey Flow,
    uint Sequence,
    DateTimeOffset Time,
    bool StartedWithSyn,
    ReadOnlyMemory<byte> Payload,
    bool IsFirstDelivery = false);
