/*
 * Builds byte-level test input for the network code: varints and little-endian integers,
 * length-prefixed frames with a two-byte opcode, messages for players, spawns, hits, heals and
 * deaths, and a scripted fight. Pcap wraps such payloads as server-to-client TCP segments after a
 * SYN and a SYN-ACK, with consecutive sequence numbers. It writes them through PcapWriter with
 * timestamps offset from Start.
 */
using System.Buffers.Binary;
using System.Net;
using BelleVio.Own.Network;

namespace BelleVio.Tests;

/// <summary>Builds game frames and classic PCAP files in the layout of ../shared/wire.md.</summary>
static class Wire
{
    public static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public const int Own = 101, Peer = 102, Npc = 300, NpcId = 210001;

    /// <summary>
    /// Seven bits per byte, lowest first, with the high bit set on every byte but the last; 300
    /// gives 0xAC, 0x02.
    /// </summary>
    public static byte[] Varint(uint value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }

    public static byte[] U32(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); return b; }

    /// <summary>
    /// The prefix is the payload length plus 6, and the opcode follows high byte first, so opcode
    /// 0x4236 with a 2-byte body gives 8, 0x42, 0x36.
    /// </summary>
    public static byte[] Frame(ushort opcode, params byte[][] body)
    {
        var payload = body.SelectMany(part => part).ToArray();
        return [.. Varint((uint)payload.Length + 6), (byte)(opcode >> 8), (byte)opcode, .. payload];
    }

    /// <summary>
    /// The name length is one byte holding name.Length, and the server number goes low byte first,
    /// so 1001 becomes 0xE9, 0x03.
    /// </summary>
    public static byte[] Player(uint id, string name, ushort server, uint classRaw) =>
        Frame(0x3336, Varint(id), [0, 0, 0, 0, 1, (byte)name.Length], System.Text.Encoding.UTF8.GetBytes(name),
            [(byte)server, (byte)(server >> 8)], U32(classRaw));

    public static byte[] Spawn(uint id, uint npcId, uint health) =>
        Frame(0x4136, Varint(id), [0x04, 0x20, 0], U32(npcId), [0, 2], U32(0x42C80000), U32(0x43480000), U32(0),
            new byte[6], [1], Varint(health), Varint(health));

    /// <summary>
    /// A bare record with no frame header; Hits concatenates several into one 0x0438 frame, and
    /// critical sets its flag byte to 3.
    /// </summary>
    public static byte[] HitRecord(uint target, uint source, uint ability, uint amount, bool critical = false) =>
        [.. Varint(target), 4, 0, .. Varint(source), .. U32(ability), 0, (byte)(critical ? 3 : 0), 0, 0, 0, 0, .. U32(1), 1,
            .. Varint(amount), 1, 0];

    public static byte[] Hits(params byte[][] records) => Frame(0x0438, records);

    public static byte[] Heal(uint target, uint source, uint ability, uint amount) =>
        Frame(0x0538, Varint(target), [1], Varint(source), [0], U32(ability), Varint(amount));

    public static byte[] Death(uint id) => Frame(0x4236, Varint(id), [0, 3]);

    /// <summary>The fight of wire.md §12: Alice and player 102 on NPC 300, a critical hit, a heal, the kill.</summary>
    public static (double At, byte[] Bytes)[] Fight() =>
    [
        (1, [.. Player(Own, "Alice", 1001, 5), .. Spawn(Npc, NpcId, 5400)]),
        (2, Hits(HitRecord(Npc, Own, 11_020_001, 1200))),
        (3, Hits(HitRecord(Npc, Peer, 17_010_001, 3400, true), HitRecord(Npc, Own, 11_020_001, 800))),
        (4, Heal(Own, Peer, 17_050_001, 900)),
        (5, Death(Npc)),
    ];

    /// <summary>Writes one server-to-client TCP connection over Ethernet (link 1) or raw IPv4 (link 101), with its handshake.</summary>
    public static string Pcap(string path, IEnumerable<(double At, byte[] Bytes)> segments, int link = 1)
    {
        using var writer = new PcapWriter(path, link, 65535);
        uint serverSeq = 0x6B3C0000, clientSeq = 0x2F1A0000;
        void Packet(double at, bool fromServer, uint seq, byte flags, byte[] payload)
        {
            byte[] server = [198, 51, 100, 7], client = [192, 0, 2, 20];
            var (source, target, sourcePort, targetPort) = fromServer ? (server, client, 13328, 50000) : (client, server, 50000, 13328);
            // 40 bytes cover a 20-byte IPv4 header and a 20-byte TCP header ahead of the payload.
            var ip = new byte[40 + payload.Length];
            // 0x45 is version 4 with a five-word header, 64 is the TTL and 6 is the TCP protocol
            // number.
            ip[0] = 0x45; BinaryPrimitives.WriteUInt16BigEndian(ip.AsSpan(2), (ushort)ip.Length); ip[8] = 64; ip[9] = 6;
            source.CopyTo(ip, 12); target.CopyTo(ip, 16);
            BinaryPrimitives.WriteUInt16BigEndian(ip.AsSpan(20), (ushort)sourcePort);
            BinaryPrimitives.WriteUInt16BigEndian(ip.AsSpan(22), (ushort)targetPort);
            BinaryPrimitives.WriteUInt32BigEndian(ip.AsSpan(24), seq);
            ip[32] = 0x50; ip[33] = flags;
            payload.CopyTo(ip, 40);
            // Link type 1 adds a 14-byte Ethernet header whose EtherType 0x0800 marks IPv4; any
            // other link value writes the IP packet bare.
            byte[] frame = link == 1 ? [2, 0, 0, 0, 0, 2, 2, 0, 0, 0, 0, 1, 8, 0, .. ip] : ip;
            writer.Write(Start.AddSeconds(at), (uint)frame.Length, frame);
        }
        Packet(0, false, clientSeq, 0x02, []);
        // The SYN-ACK uses up one sequence number, so the first payload starts right after it.
        Packet(0.01, true, serverSeq++, 0x12, []);
        foreach (var (at, bytes) in segments)
        {
            Packet(at, true, serverSeq, 0x18, bytes);
            // Advancing by the payload length keeps the segments contiguous.
            serverSeq += (uint)bytes.Length;
        }
        return path;
    }
}
