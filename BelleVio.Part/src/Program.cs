/*
 * A command-line tool that dispatches on its first argument to live capture, offline decoding of a
 * pcap file, entity tracing, TCP stream statistics or export. Offline modes replay the file packet
 * by packet through TcpStreams, which reassembles TCP pieces and passes deliveries to a callback.
 * For decode and trace, that callback feeds a CombatDecoder, and optional printers are attached to
 * decoder events before replay begins. Results are printed as JSON. Exit codes are 0 for success
 * or cancellation, 1 for the expected I/O and format errors, and 2 for unrecognised arguments.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelleVio.Own;
using BelleVio.Own.Network;

class Program
{
    const string Usage = """
        Использование: BelleVio.Part live [адаптер] [запись.pcap]
                       BelleVio.Part decode файл.pcap [XXXX | all:XXXX | all:* | bad:XXXX | bad:*]
                       BelleVio.Part trace файл.pcap id [id ...]
                       BelleVio.Part streams файл.pcap
                       BelleVio.Part export файл.pcap новая-папка
        """;

    /// <summary>
    /// Report JSON is indented, leaves non-ASCII text such as the Cyrillic notices unescaped, and
    /// writes enums by name instead of number.
    /// </summary>
    static readonly JsonSerializerOptions ReportOptions = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() }
    };

    static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                // Live mode takes at most an adapter and a recording path, and ElementAtOrDefault
                // yields null for whichever is missing.
                case ["live", ..] when args.Length <= 3:
                    using (var cancellation = new CancellationTokenSource())
                    {
                        Console.CancelKeyPress += CancelOnInterrupt(cancellation);
                        // Main is synchronous, so it blocks on the pump until it finishes or
                        // Ctrl+C cancels the token.
                        CapturePump.RunAsync(args.ElementAtOrDefault(1), args.ElementAtOrDefault(2), WriteStatus, cancellation.Token)
                            .GetAwaiter().GetResult();
                    }
                    return 0;
                case ["decode", var path]:
                    return Decode(path, _ => { });
                // Case order matters here. A third argument of exactly four characters is treated
                // as a bare hex opcode. The prefixed forms below require at least five characters,
                // so they only match longer arguments.
                case ["decode", var path, { Length: 4 }]:
                    return Decode(path, decoder => decoder.MessageSeen += OpcodePayloadPrinter(args));
                // With "all:" every message the decoder sees is printed, while "bad:" hooks only
                // rejected messages.
                case ["decode", var path, ['a', 'l', 'l', ':', _, ..]]:
                    return Decode(path, decoder => decoder.MessageSeen += FilteredPayloadPrinter(args));
                case ["decode", var path, ['b', 'a', 'd', ':', _, ..]]:
                    return Decode(path, decoder => decoder.RejectedMessage += FilteredPayloadPrinter(args));
                // Trace needs at least one id, and every id must parse as ulong. Otherwise the
                // arguments fall through to the usage text.
                case ["trace", var path, .. var ids] when ids.Length > 0 && ids.All(id => ulong.TryParse(id, out _)):
                    return Decode(path, decoder => decoder.Decoded += TraceEntities([.. ids.Select(ulong.Parse)]));
                case ["streams", var path]:
                    var streams = new TcpStreams();
                    // Only stream statistics are gathered here: reassembled payloads and
                    // deliveries are discarded.
                    var packets = ReplayCapture(path, streams, piece => streams.Accept(piece, IgnorePayload), IgnoreDelivery);
                    Print(new { Packets = packets, streams.Count, streams.Gaps, streams.MidstreamStarts, streams.DeliveredBytes,
                        streams.PendingBytes, streams.UnresolvedStreams });
                    return 0;
                case ["export", var path, var folder]:
                    Print(PcapInspection.Export(path, folder));
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from live mode counts as a normal exit.
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or PlatformNotSupportedException or InvalidOperationException or NotSupportedException)
        {
            // Listed failure types print only their message and exit with 1. Any other exception
            // propagates out of Main.
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>Decodes every TCP stream of the file and prints the counters, actors, opcodes and last fight.</summary>
    static int Decode(string path, Action<CombatDecoder> attach)
    {
        var decoder = new CombatDecoder();
        // Handlers are attached before any packet is replayed, so they see every message from the
        // start.
        attach(decoder);
        var frameStreams = new TcpStreams();
        // The same delegate receives deliveries both while pieces are accepted and when streams
        // are polled or drained.
        var feed = FeedDecoder(decoder, frameStreams);
        var packets = ReplayCapture(path, frameStreams, piece => frameStreams.Accept(piece, feed), feed);
        // Finish is told whether any TCP stream remained unresolved after the whole file was read.
        var view = decoder.Finish(frameStreams.UnresolvedStreams > 0);
        // In the report, opcodes are sorted by rejected count and then by seen count, both
        // descending.
        Print(new
        {
            Packets = packets, decoder.Frames, decoder.Hits, decoder.RejectedHits, decoder.Heals, decoder.RejectedHeals,
            decoder.Metadata, decoder.RejectedMetadata, decoder.UnknownFrames, decoder.Bundles, decoder.BadBundles,
            decoder.Resyncs, frameStreams.Gaps, decoder.Encounters, decoder.MetadataFailures, view.Damage, view.Elapsed,
            view.Notice, view.Problems,
            Actors = decoder.KnownPlayers.Select(DescribeActor),
            Opcodes = decoder.OpcodeStats.OrderByDescending(RejectedCount).ThenByDescending(SeenCount).Select(DescribeOpcode),
            Participants = view.Participants.Select(DescribeParticipant),
        });
        return 0;
    }

    /// <summary>Hands every parsed TCP piece of the file to accept, then drains the streams.</summary>
    static long ReplayCapture(string path, TcpStreams streams, Action<TcpPiece> accept, Action<TcpDelivery> deliver)
    {
        long packets = 0;
        foreach (var packet in PcapFile.Read(path))
        {
            packets++;
            // Packets that do not parse as TCP are still counted, and they still trigger the poll
            // below.
            if (TcpPacket.TryParse(packet.Bytes, packet.LinkType, packet.Time, out var piece, out _)) accept(piece);
            // Each packet's capture timestamp drives polling, so stream handling follows capture
            // time rather than wall-clock time.
            streams.Poll(packet.Time, deliver);
        }
        // Finish hands over whatever the streams still hold after the last packet.
        streams.Finish(deliver);
        return packets;
    }

    static void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value, ReportOptions));

    /// <summary>
    /// Status lines use default serializer options, giving one compact JSON object per line.
    /// </summary>
    static void WriteStatus(TransportStatus status) =>
        Console.WriteLine(JsonSerializer.Serialize(status));

    static void IgnorePayload(FlowKey flow, ReadOnlyMemory<byte> payload)
    {
    }

    static void IgnoreDelivery(TcpDelivery delivery)
    {
    }

    static object DescribeActor(KnownActor actor) =>
        new { actor.Key, actor.Name, actor.Role, actor.IsOwn, actor.ServerId };

    static long RejectedCount(KeyValuePair<ushort, CombatDecoder.OpcodeStat> pair) =>
        pair.Value.Rejected;

    static long SeenCount(KeyValuePair<ushort, CombatDecoder.OpcodeStat> pair) =>
        pair.Value.Seen;

    /// <summary>
    /// The opcode is shown as four-digit uppercase hex, so 161 prints as "00A1".
    /// </summary>
    static object DescribeOpcode(KeyValuePair<ushort, CombatDecoder.OpcodeStat> pair) =>
        new
        {
            Opcode = pair.Key.ToString("X4"),
            pair.Value.Seen,
            pair.Value.Rejected,
            pair.Value.Unknown,
            pair.Value.Sample
        };

    static object DescribeParticipant(ParticipantTotals participant) =>
        new { participant.Key, participant.Name, participant.Identified, participant.Damage, participant.Hits };

    static Action<ushort, byte[]> FilteredPayloadPrinter(string[] args) =>
        (opcode, payload) =>
        {
            // The filter argument carries a four-character prefix before the opcode; a "*" after
            // it prints every opcode with its hex code.
            if (args[2].Substring(4) == "*")
            {
                Console.Error.WriteLine($"{opcode:X4} {Convert.ToHexString(payload)}");
                return;
            }
            // Opcodes are compared as four-digit uppercase hex, so the argument must be given
            // zero-padded, for example "00A1".
            if (opcode.ToString("X4") == args[2].Substring(4).ToUpperInvariant())
                Console.Error.WriteLine(Convert.ToHexString(payload));
        };

    static Action<ushort, byte[]> OpcodePayloadPrinter(string[] args) =>
        (opcode, payload) =>
        {
            // The argument is uppercased before comparison, so "00a1" matches opcode 0x00A1.
            if (opcode.ToString("X4") == args[2].ToUpperInvariant())
                Console.Error.WriteLine(Convert.ToHexString(payload));
        };

    static ConsoleCancelEventHandler CancelOnInterrupt(CancellationTokenSource cancellation) =>
        (sender, e) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C so the token can drive an
            // orderly shutdown.
            e.Cancel = true;
            cancellation.Cancel();
        };

    static Action<TcpDelivery> FeedDecoder(CombatDecoder decoder, TcpStreams frameStreams) =>
        delivery =>
        {
            // Continuity losses are passed in before each delivery so the decoder sees stream gaps
            // before decoding data that follows them.
            decoder.SynchronizeLoss(frameStreams.ContinuityLosses);
            decoder.Accept(delivery);
        };

    static Action<object> TraceEntities(HashSet<ulong> entities) =>
        decoded =>
        {
            // Hits are printed whenever the traced entity is either the source or the target; all
            // other hits and heals are dropped silently.
            if (decoded is Hit hit && (entities.Contains(hit.Source) || entities.Contains(hit.Target)))
            {
                // The time is printed to the millisecond, for example "12:03:07.250 5->9 1001
                // 340".
                Console.Error.WriteLine($"{hit.Time:HH:mm:ss.fff} {hit.Source}->{hit.Target} {hit.Ability} {hit.Amount}");
                return;
            }
            if (decoded is Hit || decoded is Heal)
                return;
            string? text = decoded.ToString();
            // Matches the record-style ToString text, where an id appears as "= id," mid-list or
            // "= id }" as the last member.
            if (text != null && entities.Any(id => text.Contains($"= {id},") || text.Contains($"= {id} }}")))
                Console.Error.WriteLine("meta " + text);
        };
}
