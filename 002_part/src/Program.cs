using System.Text.Json;
using BelleVio.Own;
using BelleVio.Own.Network;

class Program
{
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
        item =>
        {
            // Hits are printed whenever the traced entity is either the source or the target; all
            // other hits and heals are dropped silently.
            if (item is Hit hit && (entities.Contains(hit.Source) || entities.Contains(hit.Target)))
            {
                Console.Error.WriteLine($"{hit.Time:HH:mm:ss.fff} {hit.Source}->{hit.Target} {hit.Ability} {hit.Amount}");
                return;
            }
            if (item is Hit || item is Heal)
                return;
            string? text = item.ToString();
            // Matches the record-style ToString text, where an id appears as "= id," mid-list or
            // "= id }" as the last member.
            if (text != null && entities.Any(id => text.Contains($"= {id},") || text.Contains($"= {id} }}")))
                Console.Error.WriteLine("meta " + text);
        };
}
