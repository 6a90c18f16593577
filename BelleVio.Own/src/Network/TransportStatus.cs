using BelleVio.Own.Cubes;

namespace BelleVio.Own.Network;

/// <summary>Accumulated transport statistics.</summary>
public sealed record TransportStatus(long Packets, long PayloadBytes, int Streams, long Gaps, string Message, string RecordingPath, LatencyReading? Latency = null, uint? ReportedDrops = null, CombatView? Combat = null, long Heals = 0, long RejectedHeals = 0, long Frames = 0, long Hits = 0, long RejectedDamage = 0, long Metadata = 0, long RejectedMetadata = 0, long InboundPayloadBytes = 0, long UnknownFrames = 0, long Bundles = 0, long BadBundles = 0, long Resyncs = 0, long BufferedBytes = 0, long MidstreamStarts = 0, IReadOnlyList<KnownActor>? Actors = null, long PendingTcpBytes = 0, long AcknowledgedGapRecoveries = 0, double? MaximumTcpDelayMilliseconds = null, double MaximumDecodeMilliseconds = 0, double MaximumSnapshotMilliseconds = 0, int PendingCapturePackets = 0, long UnattributedCaptureDrops = 0, long UnattributedMalformedPackets = 0, long RejectedTransportPackets = 0, CubeSearchSnapshot? Cubes = null);
