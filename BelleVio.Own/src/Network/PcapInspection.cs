/*
 * Exports the raw TCP payload bytes of a capture file into a newly created directory: one numbered
 * .bin file per TCP segment, a chunks.jsonl index line per written chunk, and a report.json
 * summary. Export hashes the source and claims the directory with an .incomplete marker. It then
 * streams packets into TcpStreams, whose deliveries come back through the local Write callback
 * that opens segment files and appends index lines. Size, packet, chunk and segment caps are
 * checked throughout. Finally the source is re-hashed, the report is published by rename, and the
 * marker is removed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelleVio.Own.Network;

/// <summary>
/// Gaps in this record is the tracker's gap count plus its unresolved streams, and
/// MissingSynSegments counts segments whose first delivery did not start with a SYN.
/// </summary>
public sealed record InspectionSummary(string SourcePath, long SourceBytes, string SourceSha256, long Packets,
    long TcpPackets, long NonTcpPackets, long TruncatedPackets, long UnsupportedPackets, long CapturedPayloadBytes,
    long ExportedPayloadBytes, long Chunks, long Gaps, int MissingSynSegments, int OpenStreams, int UnresolvedStreams,
    long PendingBytes, DateTimeOffset? FirstPacketTime, DateTimeOffset? LastPacketTime, string Notice,
    IReadOnlyList<InspectionSegment> Segments);

public static class PcapInspection {
    /// <summary>
    /// 512 * 1024 * 1024 = 536,870,912 fits in int, so the product is computed as int and widened
    /// to long without overflow.
    /// </summary>
    public const long MaximumInputBytes = 512 * 1024 * 1024;
    public const long MaximumOutputBytes = 512 * 1024 * 1024;
    public const int MaximumPackets = 1_000_000;
    public const int MaximumChunks = 1_000_000;
    public const int MaximumSegments = 4096;
    public const string ProtocolNotice =
        "Экспорт сырых TCP-байтов. Протокол AION 2 не подтверждён; игровой урон не декодируется. PCAP сам по себе не подтверждает процесс игры, полноту записи или отсутствие потерь.";

    /// <summary>
    /// The output directory must not exist yet. After any failure past ClaimDirectory it stays
    /// behind with its .incomplete marker and whatever partial files were written.
    /// </summary>
    public static InspectionSummary Export(string path, string outputDirectory,
        CancellationToken cancellation = default) {
        cancellation.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        path = Path.GetFullPath(path);
        outputDirectory = Path.GetFullPath(outputDirectory);
        // Checked before the source is opened so that a taken path fails without touching the
        // disk.
        RefuseExisting(outputDirectory);
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sourceBytes = source.Length;
        if (sourceBytes > MaximumInputBytes) throw new InvalidDataException("PCAP превышает 512 МиБ.");
        // Hashed before any output exists; the same hash is recomputed after the loop to detect a
        // source modified mid-export.
        var sourceSha256 = HashSource(source, cancellation);
        ClaimDirectory(outputDirectory);
        var incomplete = Path.Combine(outputDirectory, ".incomplete");
        var report = Path.Combine(outputDirectory, "report.json");
        var segments = new Dictionary<long, SegmentFile>();
        var streams = new TcpStreams();
        long packets = 0, tcpPackets = 0, nonTcp = 0, truncated = 0, unsupported = 0, capturedPayload = 0, chunks = 0;
        // Starts from the marker's size, so the marker counts against the 512 MiB output budget.
        var outputBytes = new FileInfo(incomplete).Length;
        // Mirrors the file length as 24 header bytes plus 16 bytes per record plus captured bytes,
        // e.g. packets of 60 and 100 bytes give 24+76+116 = 216, which must equal the file size at
        // the end.
        long pcapInputBytes = 24;
        DateTimeOffset? first = null;
        DateTimeOffset? last = null;
        var reportWritten = false;
        var completed = false;
        FileStream? index = null;
        try {
            using (index = NewFile(Path.Combine(outputDirectory, "chunks.jsonl"))) {
                foreach (var packet in PcapFile.Read(path)) {
                    cancellation.ThrowIfCancellationRequested();
                    if (++packets > MaximumPackets)
                        throw new InvalidDataException("PCAP содержит более миллиона пакетов.");
                    pcapInputBytes += 16 + packet.Bytes.Length;
                    if (pcapInputBytes > MaximumInputBytes) throw new InvalidDataException("PCAP превышает 512 МиБ.");
                    // Minimum and maximum rather than first and last seen, so out-of-order
                    // timestamps still give the true range.
                    if (first == null || packet.Time < first) first = packet.Time;
                    if (last == null || packet.Time > last) last = packet.Time;
                    // A packet captured shorter than its original length cannot yield complete
                    // payload, so it is skipped and reported to the tracker as loss.
                    if (packet.Bytes.Length < packet.OriginalLength) {
                        truncated++;
                        streams.ReportLoss();
                        continue;
                    }

                    if (!TcpPacket.TryParse(packet.Bytes, packet.LinkType, packet.Time, out var tcp, out var reason)) {
                        // A null reason means the packet simply is not TCP; a reason means TCP
                        // that could not be handled, which also counts as loss.
                        if (reason == null) nonTcp++;
                        else {
                            unsupported++;
                            streams.ReportLoss();
                        }

                        continue;
                    }

                    tcpPackets++;
                    capturedPayload += tcp.Payload.Length;
                    // Both calls may invoke Write synchronously, so segment files and index lines
                    // are written during the loop.
                    streams.Accept(tcp, Write);
                    streams.Poll(packet.Time, Write);
                }

                // Must run while the index and segment streams are still open, because any
                // remaining deliveries arrive through Write.
                streams.Finish(Write);
                foreach (var segment in segments.Values) {
                    cancellation.ThrowIfCancellationRequested();
                    segment.Stream.Flush(true);
                    segment.Stream.Dispose();
                }

                index.Flush(true);
            }

            // Catches a source that grew, shrank or changed content, or whose records do not
            // account for exactly its length.
            if (pcapInputBytes != sourceBytes || source.Length != sourceBytes ||
                HashSource(source, cancellation) != sourceSha256)
                throw new InvalidDataException("Исходный PCAP изменился во время экспорта.");
            var infos = segments.Values.Select(s => s.Info).ToArray();
            var summary = new InspectionSummary(path, sourceBytes, sourceSha256, packets, tcpPackets, nonTcp,
                truncated, unsupported, capturedPayload, streams.DeliveredBytes, chunks,
                streams.Gaps + streams.UnresolvedStreams, infos.Count(static s => !s.StartedWithSyn), streams.Count,
                streams.UnresolvedStreams, streams.PendingBytes, first, last, ProtocolNotice, infos);
            var json = JsonSerializer.SerializeToUtf8Bytes(summary, new JsonSerializerOptions { WriteIndented = true });
            // The report is counted against the same output budget before it is written.
            AddOutput(json.Length);
            var pending = Path.Combine(outputDirectory, ".report.pending");
            using (var stream = NewFile(pending)) {
                stream.Write(json);
                stream.Flush(true);
            }

            cancellation.ThrowIfCancellationRequested();
            // Writing to a pending name and moving without overwrite means report.json only ever
            // appears complete; the marker is deleted only after that.
            File.Move(pending, report, false);
            reportWritten = true;
            File.Delete(incomplete);
            completed = true;
            return summary;
        } finally {
            // Closes segment files on failure paths too; on success they were already disposed,
            // and disposing a FileStream again is harmless.
            foreach (var segment in segments.Values) segment.Stream.Dispose();

            // If the report was published but marker deletion failed, the report is removed so the
            // directory does not look finished while still marked incomplete.
            if (reportWritten && !completed) File.Delete(report);
        }

        void AddOutput(long bytes) {
            // Compares against the remaining budget instead of adding first, so the sum can never
            // overflow.
            if (bytes > MaximumOutputBytes - outputBytes) throw new InvalidDataException("Экспорт превышает 512 МиБ.");
            outputBytes += bytes;
        }

        void Write(TcpDelivery delivery) {
            cancellation.ThrowIfCancellationRequested();
            // Empty deliveries produce no chunk, no index line and no segment file.
            if (delivery.Payload.Length == 0) return;
            if (++chunks > MaximumChunks) throw new InvalidDataException("Экспорт содержит более миллиона блоков.");
            if (!segments.TryGetValue(delivery.SegmentId, out var output)) {
                // Files are numbered by first appearance, so the first segment written gets
                // 000001.bin.
                if (segments.Count == MaximumSegments)
                    throw new InvalidDataException("Экспорт содержит более 4096 TCP-сегментов.");
                var file = $"{segments.Count + 1:000000}.bin";
                var info = new InspectionSegment(delivery.SegmentId, file, delivery.Flow.Source.Address.ToString(),
                    delivery.Flow.Source.Port, delivery.Flow.Destination.Address.ToString(),
                    delivery.Flow.Destination.Port, delivery.StartedWithSyn, 0, 0, delivery.Sequence, delivery.Sequence,
                    delivery.Time, delivery.Time);
                output = new SegmentFile(NewFile(Path.Combine(outputDirectory, file)), info);
                segments.Add(delivery.SegmentId, output);
            }

            var line = JsonSerializer.SerializeToUtf8Bytes(
                new InspectionChunk(delivery.SegmentId, output.Info.File, output.Info.Bytes, delivery.Payload.Length,
                    delivery.Sequence, delivery.Time, delivery.StartedWithSyn));
            // The extra byte is the newline that ends each index line.
            AddOutput(delivery.Payload.Length + line.Length + 1);
            output.Stream.Write(delivery.Payload.Span);
            index!.Write(line);
            index.WriteByte((byte)'\n');
            // NextSequence is the sequence expected after this chunk, e.g. sequence 1000 with 200
            // bytes gives 1200.
            output.Info = output.Info with {
                Bytes = output.Info.Bytes + delivery.Payload.Length, Chunks = output.Info.Chunks + 1,
                NextSequence = delivery.Sequence + (uint)delivery.Payload.Length,
                FirstPacketTime = delivery.Time < output.Info.FirstPacketTime
                    ? delivery.Time
                    : output.Info.FirstPacketTime,
                LastPacketTime = delivery.Time > output.Info.LastPacketTime
                    ? delivery.Time
                    : output.Info.LastPacketTime
            };
        }
    }

    /// <summary>
    /// CreateNew throws if the file already exists, so no existing output file is ever overwritten.
    /// </summary>
    private static FileStream NewFile(string path) =>
        new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);

    /// <summary>
    /// Rewinds first, because the second call runs after the packet reader and the stream may be
    /// anywhere; the cap is rechecked since the file may have grown since its length was read.
    /// </summary>
    private static string HashSource(FileStream stream, CancellationToken cancellation) {
        stream.Position = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long total = 0;
        while (true) {
            cancellation.ThrowIfCancellationRequested();
            var read = stream.Read(buffer);
            if (read == 0) break;
            if ((total += read) > MaximumInputBytes) throw new InvalidDataException("PCAP превышает 512 МиБ.");
            hash.AppendData(buffer, 0, read);
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void RefuseExisting(string path) {
        // LinkTarget also rejects a link whose target is missing, which Path.Exists does not
        // report.
        if (Path.Exists(path) || new FileInfo(path).LinkTarget != null ||
            new DirectoryInfo(path).LinkTarget != null)
            throw new IOException("Выходной путь уже существует; выберите новую папку.");
    }

    /// <summary>
    /// The directory is built under a random name in the parent with its marker already flushed,
    /// then moved into place, so the target never exists without the marker. On a failed move the
    /// staging directory is removed.
    /// </summary>
    private static void ClaimDirectory(string path) {
        var parent = Path.GetDirectoryName(path) ??
                     throw new ArgumentException("Нужна новая дочерняя папка.", nameof(path));
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException(parent);
        var staging = Path.Combine(parent, ".pcap-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var marker = Path.Combine(staging, ".incomplete");
        using (var stream = NewFile(marker)) {
            stream.Write(Encoding.UTF8.GetBytes(
                "INCOMPLETE: partial raw TCP export. Do not treat this directory as a successful or complete capture analysis.\n"));
            stream.Flush(true);
        }
        try {
            Directory.Move(staging, path);
        } catch {
            File.Delete(marker);
            Directory.Delete(staging);
            throw;
        }
    }

    /// <summary>
    /// Info is a mutable field so Write can replace it with updated copies while the dictionary
    /// keeps the same SegmentFile reference.
    /// </summary>
    private sealed class SegmentFile {
        public SegmentFile(FileStream stream, InspectionSegment info) {
            Stream = stream;
            Info = info;
        }

        public FileStream Stream { get; }
        public InspectionSegment Info;
    }
}
