/*
 * Rebuilds one server-to-client TCP byte stream from captured packets and decodes its
 * length-prefixed frames into cube and player events. Feed follows a single active flow. It resets
 * per-session state on a new flow, a new SYN, FIN/RST or long silence, and it remembers recently
 * closed flows so their late packets cannot revive them. Reassemble puts segments in sequence
 * order, holding out-of-order ones within limits. Deliver appends in-order bytes to a buffer that
 * ParseFrames drains, and bundle frames are LZ4-decompressed and parsed recursively under a depth
 * limit and a size budget. DecodeMessage updates the cube map and player id and appends events to
 * the list each Feed call returns.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Net;
using BelleVio.Own.Network;
using K4os.Compression.LZ4;

namespace BelleVio.Own.Cubes;

public sealed class CubeTrafficDecoder
{
    /// <summary>
    /// Cap on buffered unparsed stream bytes; once it would be exceeded, the partial data is
    /// discarded rather than grown further.
    /// </summary>
    private const int MaximumBufferBytes = 131_072;
    /// <summary>
    /// Limits on held out-of-order data; exceeding this or the segment count makes Reassemble drop
    /// everything pending and resynchronise on the newest segment.
    /// </summary>
    private const int MaximumPendingBytes = 262_144;
    private const int MaximumPendingSegments = 128;
    /// <summary>
    /// Once a count map is full, new templates or opcodes are not counted, while the cube map
    /// instead evicts an entry.
    /// </summary>
    private const int MaximumKnownCubes = 4_096;
    private const int MaximumTemplates = 256;
    private const int MaximumOpcodes = 1_024;
    private const int MaximumRetiredConnections = 32;
    /// <summary>
    /// Decompressed-byte budget for one Deliver call, shared by all nested bundles parsed in that
    /// call.
    /// </summary>
    private const int MaximumBundleBytes = 1_000_000;
    private const int MaximumBundleDepth = 3;
    /// <summary>
    /// How long a sequence hole may remain unfilled since bytes were last delivered before pending
    /// data is abandoned.
    /// </summary>
    private static readonly TimeSpan GapTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Silence on the active flow longer than this resets the session; it is also how long a
    /// retired flow stays ignored.
    /// </summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(2);
    private readonly int serverPort;
    private readonly uint cubeTemplate;
    private readonly Dictionary<uint, int> templates = [];
    private readonly Dictionary<ushort, int> opcodes = [];
    private readonly Dictionary<ulong, CubePosition> cubes = [];
    /// <summary>
    /// Flows that closed or were replaced, with the time; non-SYN packets from them are dropped
    /// while within SessionTimeout.
    /// </summary>
    private readonly Dictionary<FlowKey, DateTimeOffset> retired = [];
    private readonly List<Segment> pending = [];

    private FlowKey? active;
    private bool selfKnown;
    /// <summary>
    /// SYN sequence already handled, so a retransmitted SYN is ignored while a different one
    /// restarts the session.
    /// </summary>
    private uint? synSequence;
    /// <summary>
    /// Sequence number of the next stream byte expected; null until a SYN or the first payload
    /// fixes it.
    /// </summary>
    private uint? nextSequence;
    private DateTimeOffset lastPacket;
    private DateTimeOffset lastProgress;
    private int pendingBytes;
    private byte[] buffer = new byte[4096];
    private int bufferLength;

    /// <summary>
    /// A port of 0 turns off the source-port filter in FeedFromServer. The read-only wrappers are
    /// live views over the count maps, so they show later updates.
    /// </summary>
    public CubeTrafficDecoder(int port = 13328, uint cubeTemplate = 1301199u)
    {
        if (port is < IPEndPoint.MinPort or > IPEndPoint.MaxPort) throw new ArgumentOutOfRangeException(nameof(port));
        serverPort = port;
        this.cubeTemplate = cubeTemplate;
        TemplateCounts = new ReadOnlyDictionary<uint, int>(templates);
        OpcodeCounts = new ReadOnlyDictionary<ushort, int>(opcodes);
    }

    public long PacketCount { get; private set; }
    public long PayloadPackets { get; private set; }
    public long MessageCount { get; private set; }
    public long SpawnCount { get; private set; }
    public int KnownCubeCount => cubes.Count;
    public ulong? PlayerId { get; private set; }
    public string? LastServer { get; private set; }
    public long SessionGeneration { get; private set; }
    internal uint? ContiguousSequence => nextSequence;
    public IReadOnlyDictionary<uint, int> TemplateCounts { get; }
    public IReadOnlyDictionary<ushort, int> OpcodeCounts { get; }

    /// <summary>
    /// Leaves selfKnown untouched, so if an explicit player message was seen before, position-tail
    /// messages will not auto-detect a player again; only another such explicit message sets
    /// PlayerId.
    /// </summary>
    public void RedetectPlayer() => PlayerId = null;

    public IReadOnlyList<CubeEvent> FeedFrame(ReadOnlySpan<byte> frame, int linkType, DateTimeOffset at)
    {
        // Link types 12 and 228 are parsed as raw IP (101).
        if (!TcpPacket.TryParse(frame, linkType is 12 or 228 ? 101 : linkType, at, out var piece, out _) ||
            piece is null)
        {
            // Unparseable frames still count as packets, since Feed never runs for them.
            PacketCount++;
            return [];
        }
        return FeedFromServer(piece);
    }

    /// <summary>
    /// Takes an already parsed piece. Only pieces from the server port pass, and port 0 accepts
    /// any source.
    /// </summary>
    public IReadOnlyList<CubeEvent> FeedFromServer(TcpPiece piece)
    {
        if (serverPort != 0 && piece.Flow.Source.Port != serverPort)
        {
            // Counted here because the filtered piece never reaches Feed, which does its own
            // counting.
            PacketCount++;
            return [];
        }
        return Feed(piece);
    }

    /// <summary>
    /// Applies no port filter; any piece passed here can become the active flow.
    /// </summary>
    public IReadOnlyList<CubeEvent> Feed(TcpPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        PacketCount++;
        var connection = piece.Flow;
        var sequence = piece.Sequence;
        var at = piece.Time;
        ReadOnlySpan<byte> payload = piece.Payload;
        if (!payload.IsEmpty) PayloadPackets++;
        var starting = piece.Syn;

        // FIN or RST only closes the active flow; the same flags on any other flow are ignored.
        if (piece.Fin || piece.Reset)
        {
            if (active == connection)
            {
                Retire(connection, at);
                ResetSession(null, at);
            }
            return [];
        }

        // Bare acknowledgements carry nothing and do not touch session timing.
        if (payload.IsEmpty && !starting) return [];
        if (active != connection)
        {
            // Late traffic of a retired flow is dropped, but a SYN on it opens a fresh session.
            if (!starting && retired.TryGetValue(connection, out var retiredAt) && at - retiredAt < SessionTimeout)
                return [];
            if (active is { } previous) Retire(previous, at);
            retired.Remove(connection);
            ResetSession(connection, at);
        }
        else if ((starting && synSequence != sequence) ||
            at - lastPacket > SessionTimeout)
        {
            // The same flow restarts when a SYN with a new sequence arrives or the gap since its
            // last packet exceeds SessionTimeout.
            ResetSession(connection, at);
        }
        lastPacket = at;

        if (starting)
        {
            if (synSequence == sequence) return [];
            synSequence = sequence;
            // A SYN uses one sequence number, so data begins one past it: SYN 1000 means the first
            // payload byte is 1001.
            nextSequence = sequence + 1u;
            sequence++;
        }

        if (payload.IsEmpty) return [];
        var events = new List<CubeEvent>();
        Reassemble(sequence, payload, at, events);
        return events;
    }

    /// <summary>
    /// Clears all per-stream state, including known cubes and the player; cumulative counters and
    /// count maps persist. SessionGeneration lets callers notice that earlier state was dropped.
    /// </summary>
    private void ResetSession(FlowKey? connection, DateTimeOffset at)
    {
        active = connection;
        nextSequence = null;
        synSequence = null;
        pending.Clear();
        pendingBytes = 0;
        bufferLength = 0;
        cubes.Clear();
        PlayerId = null;
        selfKnown = false;
        lastPacket = lastProgress = at;
        LastServer = connection?.Source.Address.ToString();
        SessionGeneration++;
    }

    private void Retire(FlowKey connection, DateTimeOffset at)
    {
        // When the table is full, the entry retired longest ago is evicted to make room.
        if (retired.Count >= MaximumRetiredConnections && !retired.ContainsKey(connection))
            retired.Remove(retired.MinBy(entry => entry.Value).Key);
        retired[connection] = at;
    }

    private void Reassemble(uint sequence, ReadOnlySpan<byte> payload, DateTimeOffset at, List<CubeEvent> events)
    {
        // Without a SYN, the first payload seen defines the stream start.
        nextSequence ??= sequence;
        var relative = SequenceDifference(sequence, nextSequence.Value);
        if (relative > 0)
        {
            // Any limit breach gives up on the hole: pending data and the partial frame buffer are
            // discarded, and this segment becomes the new stream position.
            if (relative > MaximumPendingBytes || at - lastProgress >= GapTimeout ||
                pending.Count >= MaximumPendingSegments || pendingBytes + payload.Length > MaximumPendingBytes)
            {
                pending.Clear();
                pendingBytes = 0;
                bufferLength = 0;
                nextSequence = sequence;
                relative = 0;
            }
            else
            {
                // For a repeated sequence number the longer copy wins; a shorter or equal
                // retransmission is ignored.
                var duplicate = pending.FindIndex(segment => segment.Sequence == sequence);
                if (duplicate >= 0)
                {
                    if (pending[duplicate].Bytes.Length >= payload.Length) return;
                    pendingBytes -= pending[duplicate].Bytes.Length;
                    pending.RemoveAt(duplicate);
                }
                pending.Add(new Segment(sequence, payload.ToArray()));
                pendingBytes += payload.Length;
                return;
            }
        }
        // Negative relative means overlap with already delivered bytes. With nextSequence 1000 and
        // a 30-byte segment at 990, skip is 10, 20 bytes are delivered and nextSequence becomes
        // 1020.
        var skip = relative < 0 ? (long)-relative : 0;
        if (skip >= payload.Length) return;
        Deliver(payload[(int)skip..], at, events);
        // Each delivery advances nextSequence, so scanning restarts at index 0 in case a segment
        // passed over earlier has become contiguous; segments lying wholly behind are dropped.
        for (var index = 0; index < pending.Count;)
        {
            var segment = pending[index];
            relative = SequenceDifference(segment.Sequence, nextSequence.Value);
            if (relative > 0) index++;
            else
            {
                pending.RemoveAt(index);
                pendingBytes -= segment.Bytes.Length;
                skip = -(long)relative;
                if (skip < segment.Bytes.Length)
                {
                    Deliver(segment.Bytes.AsSpan((int)skip), at, events);
                    index = 0;
                }
            }
        }
    }

    /// <summary>
    /// Wrapping subtraction keeps order across sequence rollover: left 5 and right 0xFFFFFFFE give
    /// 7.
    /// </summary>
    private static int SequenceDifference(uint left, uint right) => unchecked((int)(left - right));

    private void Deliver(ReadOnlySpan<byte> bytes, DateTimeOffset at, List<CubeEvent> events)
    {
        // The sequence advances before any filtering, so bytes dropped below still count as
        // received.
        nextSequence = unchecked(nextSequence!.Value + (uint)bytes.Length);
        lastProgress = at;
        // This exact fixed six-byte chunk is skipped without reaching the frame parser.
        if (bytes.SequenceEqual(new byte[] { 0, 0, 0x20, 0x20, 0x20, 0x20 })) return;
        // Overflow discards the unparsed partial frame, and a chunk that alone exceeds the cap is
        // dropped as well.
        if (bufferLength + bytes.Length > MaximumBufferBytes) bufferLength = 0;
        if (bytes.Length > MaximumBufferBytes) return;
        // The overflow check above keeps bufferLength + bytes.Length within MaximumBufferBytes, so
        // capping growth there still leaves enough room.
        if (bufferLength + bytes.Length > buffer.Length) Array.Resize(ref buffer, Math.Min(MaximumBufferBytes, Math.Max(buffer.Length * 2, bufferLength + bytes.Length)));
        bytes.CopyTo(buffer.AsSpan(bufferLength));
        bufferLength += bytes.Length;
        var budget = MaximumBundleBytes;
        // A fresh budget is given for each delivered chunk.
        var consumed = ParseFrames(buffer.AsSpan(0, bufferLength), at, 0, events, ref budget);
        if (consumed == 0) return;
        // Moves the trailing incomplete frame to the front so the next chunk extends it.
        buffer.AsSpan(consumed, bufferLength - consumed).CopyTo(buffer);
        bufferLength -= consumed;
    }

    /// <summary>
    /// Returns the offset where an incomplete frame starts, or the span length when everything was
    /// consumed. Zero bytes between frames are skipped.
    /// </summary>
    private int ParseFrames(ReadOnlySpan<byte> bytes, DateTimeOffset at, int depth, List<CubeEvent> events, ref int budget)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            if (bytes[offset] == 0)
            {
                offset++;
                continue;
            }
            switch (ReadVarint(bytes[offset..], out var total, out var width))
            {
                case VarintState.Incomplete: return offset;
                // Five continuation bytes form no valid prefix; the parser skips them and tries to
                // resynchronise.
                case VarintState.Invalid: offset += Math.Max(1, width); continue;
            }
            // Implausible lengths are treated as noise; the prefix is skipped and parsing resumes
            // after it.
            if (total < (ulong)(width + 5) || total > 65_538)
            {
                offset += Math.Max(1, width);
                continue;
            }
            // declared is the frame size counted from its first prefix byte. With total 10 and a
            // one-byte prefix, declared is 7 and the payload is 6 bytes; a bundle gets one extra
            // byte.
            var declared = checked((int)total - 3);
            // Two bytes past the prefix are needed to test the bundle marker.
            if (bytes.Length - offset < width + 2) return offset;
            var bundle = bytes[offset + width] == 0xff && bytes[offset + width + 1] == 0xff;
            if (bundle) declared++;
            if (bytes.Length - offset < declared) return offset;
            var payload = bytes.Slice(offset + width, declared - width);
            if (bundle) DecodeBundle(payload, at, depth, events, ref budget);
            else DecodeMessage(payload, at, events);
            offset += declared;
        }
        return offset;
    }

    private void DecodeBundle(ReadOnlySpan<byte> bytes, DateTimeOffset at, int depth, List<CubeEvent> events, ref int budget)
    {
        // Layout: two marker bytes, a little-endian uncompressed length at offset 2, then an LZ4
        // block. The budget is charged before decompression, so failed bundles still use it.
        if (depth >= MaximumBundleDepth || bytes.Length < 6) return;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(bytes[2..]);
        // The cumulative budget bounds large expansion ratios.
        if (length == 0 || length > MaximumBundleBytes || length > budget) return;
        budget -= checked((int)length);
        if (!TryLz4(bytes[6..], checked((int)length), out var decoded)) return;
        // The nested return value is ignored, so an incomplete trailing frame inside decompressed
        // data is lost.
        ParseFrames(decoded, at, depth + 1, events, ref budget);
    }

    /// <summary>
    /// The length check in ParseFrames leaves at least two bytes, the little-endian opcode,
    /// followed by a varint id and a kind-specific body.
    /// </summary>
    private void DecodeMessage(ReadOnlySpan<byte> message, DateTimeOffset at, List<CubeEvent> events)
    {
        var kind = BinaryPrimitives.ReadUInt16LittleEndian(message);
        MessageCount++;
        Count(opcodes, kind, MaximumOpcodes);
        var body = message[2..];
        if (ReadVarint(body, out var id, out var idWidth) != VarintState.Complete) return;
        var rest = body[idWidth..];
        switch (kind)
        {
            case 13876:
                // The body has two skipped bytes, a 32-bit template at offset 2 and three floats
                // at offsets 6 to 17.
                if (rest.Length < 18) return;
                var template = BinaryPrimitives.ReadUInt32LittleEndian(rest[2..]);
                var position = ReadPosition(rest[6..]);
                if (!position.IsFinite) return;
                SpawnCount++;
                Count(templates, template, MaximumTemplates);
                // A spawn of a different template under a known id replaces that cube, reported as
                // removal.
                if (template != cubeTemplate)
                {
                    if (cubes.Remove(id, out var removedObject)) events.Add(new CubeEvent(CubeEventKind.Removed, id, removedObject, at));
                    return;
                }
                var existing = cubes.ContainsKey(id);
                // When full, whichever entry enumerates first is dropped to admit the new id.
                if (!existing && cubes.Count >= MaximumKnownCubes) cubes.Remove(cubes.First().Key);
                cubes[id] = position;
                // An id already known is reported as Visible with its updated position, otherwise
                // as Spawn.
                events.Add(new CubeEvent(existing ? CubeEventKind.Visible : CubeEventKind.Spawn, id, position, at, 0, 0, template));
                return;
            case 13880 or 13882:
                // Only cubes already known produce events; the varint after the id is reported as
                // damage.
                if (!cubes.TryGetValue(id, out var current) || ReadVarint(rest, out var damage, out var damageWidth) != VarintState.Complete) return;
                events.Add(new CubeEvent(kind == 13880 ? CubeEventKind.Opening : CubeEventKind.Opened, id, current, at, damage, 0, cubeTemplate));
                return;
            case 13877:
                if (rest.IsEmpty || !cubes.Remove(id, out var removed)) return;
                // The first body byte is passed through with the removal event.
                events.Add(new CubeEvent(CubeEventKind.Removed, id, removed, at, 0, rest[0], cubeTemplate));
                return;
            case 13875 or 13898:
                PlayerId = id;
                // selfKnown blocks the auto-detection that position-tail messages would otherwise
                // do.
                selfKnown = true;
                return;
            case 14378 or 14379:
                var marker = kind == 14378 ? 0 : 2;
                // Two tail layouts are accepted: the id repeated 14 bytes from the end, followed
                // by byte 1, the marker and a position; or, for the known player only, the id
                // repeated 18 bytes from the end with the marker at 13 from the end.
                var hasPositionTail = TailRepeats(body, id, idWidth, 14) && body[^14] == 1 && body[^13] == marker ||
                    PlayerId == id && TailRepeats(body, id, idWidth, 18) && body[^13] == marker;
                if (!hasPositionTail) return;
                var eventPosition = ReadPosition(body[^12..]);
                if (!eventPosition.IsFinite) return;
                // Without an explicit player message, the first id seen with a valid position tail
                // is taken as the player.
                if (PlayerId == null && !selfKnown)
                {
                    PlayerId = id;
                    events.Add(new CubeEvent(CubeEventKind.PlayerDetected, id, eventPosition, at));
                }
                if (PlayerId == id) events.Add(new CubeEvent(CubeEventKind.PlayerPosition, id, eventPosition, at));
                return;
            case 14106:
                // Only the current player's messages count; their position occupies rest bytes 2
                // to 13.
                if (PlayerId != id || rest.Length < 14) return;
                var playerPosition = ReadPosition(rest[2..]);
                if (playerPosition.IsFinite)
                    events.Add(new CubeEvent(CubeEventKind.PlayerPosition, id, playerPosition, at));
                return;
        }
    }

    private static void Count<T>(Dictionary<T, int> counts, T key, int limit) where T : notnull
    {
        // Counts saturate at int.MaxValue rather than wrapping.
        if (counts.TryGetValue(key, out var current)) counts[key] = current == int.MaxValue ? current : current + 1;
        else if (counts.Count < limit) counts[key] = 1;
    }

    private static bool TailRepeats(ReadOnlySpan<byte> data, ulong id, int width, int tail)
    {
        // offset >= width keeps the repeated id after the leading one. A 30-byte body with width 2
        // and tail 14 gives offset 14.
        var offset = data.Length - width - tail;
        return offset >= width && ReadVarint(data[offset..], out var value, out var repeated) == VarintState.Complete &&
            value == id && repeated == width;
    }

    private static CubePosition ReadPosition(ReadOnlySpan<byte> bytes) => new(
        BinaryPrimitives.ReadSingleLittleEndian(bytes),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(bytes[8..]));

    /// <summary>
    /// Little-endian base-128 groups of up to five bytes; width reports how many bytes were used.
    /// Bytes 0xAC 0x02 give 44 + 2×128 = 300 with width 2.
    /// </summary>
    private static VarintState ReadVarint(ReadOnlySpan<byte> bytes, out ulong value, out int width)
    {
        value = 0;
        width = 0;
        while (width < 5)
        {
            if (width == bytes.Length) return VarintState.Incomplete;
            var current = bytes[width];
            value |= (ulong)(current & 0x7f) << (width * 7);
            width++;
            if ((current & 0x80) == 0) return VarintState.Complete;
        }
        return VarintState.Invalid;
    }

    /// <summary>
    /// Decodes an LZ4 block into exactly expected bytes: the token's high nibble counts literals
    /// and the low nibble is the match length minus 4. The stream may end only after literals, and
    /// any overrun, a bad distance or a size mismatch fails.
    /// </summary>
    private static bool TryLz4(ReadOnlySpan<byte> source, int expected, out byte[] output)
    {
        output = new byte[expected];
        var offset = 0;
        var written = 0;
        while (offset < source.Length)
        {
            var first = source[offset++];
            if (!LzLength(source, ref offset, first >> 4, expected - written, out var literals) || source.Length - offset < literals) return false;
            source.Slice(offset, literals).CopyTo(output.AsSpan(written));
            offset += literals;
            written += literals;
            if (offset == source.Length) return written == expected;
            if (source.Length - offset < 2) return false;
            var distance = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
            offset += 2;
            // The match limit reserves the implicit 4 bytes, so the copy cannot pass the end of
            // output.
            if (distance == 0 || distance > written || !LzLength(source, ref offset, first & 0xf, expected - written - 4, out var extra)) return false;
            extra += 4;
            // Copying one byte at a time lets matches overlap their source; distance 1 repeats the
            // last byte.
            for (var index = 0; index < extra; index++) output[written + index] = output[written + index - distance];
            written += extra;
        }
        return written == expected;
    }

    /// <summary>
    /// A nibble of 15 is extended by following bytes until one is not 0xFF. Every step is checked
    /// against maximum, and input ending mid-extension fails.
    /// </summary>
    private static bool LzLength(ReadOnlySpan<byte> source, ref int position, int initial, int maximum, out int length)
    {
        length = initial;
        if (length > maximum) return false;
        if (initial != 15) return true;
        while (position < source.Length)
        {
            var extra = source[position++];
            if (extra > maximum - length) return false;
            length += extra;
            if (extra != 0xff) return true;
        }
        return false;
    }

    private enum VarintState { Complete, Incomplete, Invalid }
    private sealed record Segment(uint Sequence, byte[] Bytes);
}
