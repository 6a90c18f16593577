/*
 * Immutable records summarizing a captured segment (endpoints, whether it began with SYN, byte and
 * chunk totals, sequence range, time span) and locating each chunk by offset and length within a
 * file.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace BelleVio.Own.Network;

public sealed record InspectionSegment(long SegmentId, string File, string SourceAddress, ushort SourcePort, string DestinationAddress, ushort DestinationPort, bool StartedWithSyn, long Bytes, long Chunks, uint FirstSequence, uint NextSequence, DateTimeOffset FirstPacketTime, DateTimeOffset LastPacketTime);

public sealed record InspectionChunk(long SegmentId, string File, long Offset, int Length, uint Sequence, DateTimeOffset Time, bool StartedWithSyn);
