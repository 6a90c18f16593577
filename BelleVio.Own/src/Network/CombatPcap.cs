/*
 * Decodes an offline PCAP file into combat statistics without tying the traffic to a game process.
 * Each captured packet is parsed as TCP and fed to TcpStreams, whose ordered deliveries reach the
 * decoder through the local Apply. Encounters that end are collected through the decoder's
 * EncounterEnded event. Every stored fight and the final overall view are marked incomplete, with
 * a notice that the server direction is unverified and that mirrored copies may double the result.
 */
namespace BelleVio.Own.Network;

/// <summary>Summary produced from a PCAP that has not been tied to one running game process.</summary>
public sealed record DecodedCapture(
    long Packets,
    long Frames,
    long Hits,
    long RejectedHits,
    long UnknownFrames,
    long Resyncs,
    long Gaps,
    CombatView Combat,
    long Bundles = 0,
    long BadBundles = 0,
    IReadOnlyList<CombatView>? Fights = null,
    long Metadata = 0,
    long RejectedMetadata = 0,
    long Heals = 0,
    long RejectedHeals = 0);

public static class CombatPcap
{
    /// <summary>
    /// Shared cap: both the packet count and the total events across stored fights must stay at or
    /// below one million.
    /// </summary>
    public const int MaximumStoredEvents = 1_000_000;

    /// <summary>Reads an offline capture. Every detected TCP stream in the file is decoded because the file itself cannot prove process identity.</summary>
    public static DecodedCapture Read(string path, CancellationToken cancellation = default)
    {
        if (new FileInfo(path).Length > PcapInspection.MaximumInputBytes) throw new InvalidDataException("PCAP превышает 512 МиБ.");
        TcpStreams streams = new();
        CombatDecoder decoder = new();
        long packets = 0;
        // Starts at 24 for the pcap global header, and each record then adds its data length plus
        // a 16-byte record header. The running total therefore bounds the data actually read, not
        // just the length the file reports.
        long captureBytes = 24;
        List<CombatView> fights = [];
        int storedHits = 0;
        decoder.EncounterEnded += fight =>
        {
            storedHits += fight.EventCount;
            // The count is checked before adding, so at most 1000 fights are kept. For example,
            // 999,990 stored events plus a 20-event fight gives 1,000,010, which throws.
            if (fights.Count >= 1000 || storedHits > MaximumStoredEvents) throw new InvalidDataException("Слишком много боёв или попаданий для одного результата PCAP.");
            fights.Add(fight with { Complete = false, Notice = "PCAP не подтверждает процесс игры и направление сервера: распознаны все потоки; зеркальные копии могут удвоить результат. " + fight.Notice });
        };
        void Apply(TcpDelivery delivery)
        {
            // The loss count is pushed before every delivery, so the decoder learns of a gap
            // before it sees bytes that follow it.
            decoder.SynchronizeLoss(streams.ContinuityLosses);
            decoder.Accept(delivery);
        }
        foreach (CapturedPacket captured in PcapFile.Read(path))
        {
            cancellation.ThrowIfCancellationRequested();
            if (++packets > MaximumStoredEvents) throw new InvalidDataException("PCAP содержит слишком много пакетов.");
            captureBytes += captured.Bytes.Length + 16;
            if (captureBytes > PcapInspection.MaximumInputBytes) throw new InvalidDataException("PCAP превышает 512 МиБ.");
            if (TcpPacket.TryParse(captured.Bytes, captured.LinkType, captured.Time, out TcpPiece piece, out _))
                streams.Accept(piece, Apply);
            // Polling is given the packet's capture time rather than the current clock.
            streams.Poll(captured.Time, Apply);
            decoder.SynchronizeLoss(streams.ContinuityLosses);
        }
        cancellation.ThrowIfCancellationRequested();
        // Flushes data still held by the stream tracker before the decoder finishes. The final
        // view is told whether any stream stayed unresolved.
        streams.Finish(Apply);
        decoder.SynchronizeLoss(streams.ContinuityLosses);
        CombatView view = decoder.Finish(streams.UnresolvedStreams > 0);
        view = view with
        {
            Complete = false,
            Notice = "PCAP не подтверждает процесс игры и направление сервера: распознаны все потоки; зеркальные копии могут удвоить результат. " + view.Notice
        };
        return new DecodedCapture(packets, decoder.Frames, decoder.Hits, decoder.RejectedHits, decoder.UnknownFrames, decoder.Resyncs, streams.Gaps, view, decoder.Bundles, decoder.BadBundles, fights.ToArray(), decoder.Metadata, decoder.RejectedMetadata, decoder.Heals, decoder.RejectedHeals);
    }
}
