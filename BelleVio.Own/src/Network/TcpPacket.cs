/*
 * Parses one captured frame down to its TCP segment. TryGetIp strips the link header chosen by the
 * pcap link type. TryParse then validates the IPv4 or IPv6 header and extension chain and builds a
 * TcpPiece with flags, sequence, acknowledgment and a payload copy. TryReadFlow walks the same
 * headers with looser checks and stops at the ports. A non-IP ethertype or non-TCP protocol
 * returns false with problem null, while malformed headers return false with a message, so callers
 * can tell skipped frames from damaged ones.
 */
using System.Buffers.Binary;
using System.Net;

namespace BelleVio.Own.Network;

/// <summary>Разбирает Ethernet (с VLAN), Linux SLL/SLL2 и loopback, затем IPv4/IPv6 и TCP.</summary>
public static class TcpPacket
{
    public static bool TryParse(ReadOnlySpan<byte> packet, int linkType, DateTimeOffset time,
        out TcpPiece piece, out string problem)
    {
        piece = null;
        problem = null;
        if (!TryGetIp(packet, linkType, out var ip, out var type, out problem))
            return false;
        int avail;
        int size;
        byte protocol;
        IPAddress source, destination;
        if ((ip[0] >> 4) == 4)
        {
            // A version nibble that contradicts the link type is an error; loopback and raw IP
            // leave type at 0, so there only the nibble decides.
            if (type == 0x86DD || ip.Length < 20)
                return Bad("Усечён IPv4.", out problem);
            var head = (ip[0] & 0xF) * 4;
            int total = U16(ip, 2);
            // A zero total length is taken as the captured length rather than rejected.
            if (total == 0)
                total = ip.Length;
            if (head < 20 || head > ip.Length || total < head || total > ip.Length)
                return Bad("Некорректная длина IPv4.", out problem);
            protocol = ip[9];
            if (protocol != 6)
                return false;
            // Mask 0x3FFF covers more-fragments and the offset but not don't-fragment: 0x4000
            // passes, while 0x2000 and 0x0005 (offset 40 bytes) are refused.
            if ((U16(ip, 6) & 0x3FFF) != 0)
                return Bad("Фрагмент IPv4 требует отдельной сборки.", out problem);
            source = new IPAddress(ip.Slice(12, 4));
            destination = new IPAddress(ip.Slice(16, 4));
            avail = total;
            size = head;
        }
        else if ((ip[0] >> 4) == 6)
        {
            if (type == 0x0800 || ip.Length < 40)
                return Bad("Усечён IPv6.", out problem);
            // Payload length excludes the fixed 40 bytes; zero, as in jumbograms, is refused.
            avail = 40 + U16(ip, 4);
            if (avail == 40)
                return Bad("Некорректная длина IPv6 или jumbo-пакет.", out problem);
            if (avail > ip.Length)
                return Bad("Некорректная длина IPv6 или jumbo-пакет.", out problem);
            source = new IPAddress(ip.Slice(8, 16));
            destination = new IPAddress(ip.Slice(24, 16));
            size = 40;
            protocol = ip[6];
            // At most 16 extension headers are walked; a seventeenth is an error.
            for (var depth = 0; depth <= 16; depth++)
            {
                if (protocol is not (0 or 43 or 44 or 51 or 60))
                    break;
                if (depth == 16 || size + 2 > avail)
                    return Bad("Некорректная цепочка IPv6.", out problem);
                // AH counts 4-byte units beyond two, others 8-byte units beyond one: an AH length
                // byte of 4 gives (4+2)*4 = 24 bytes.
                var length = protocol switch
                {
                    0 or 43 or 60 => (ip[size + 1] + 1) * 8,
                    44 => 8,
                    _ => (ip[size + 1] + 2) * 4
                };
                if (size + length > avail)
                    return Bad("Усечено расширение IPv6.", out problem);
                // 0xFFF9 keeps the offset and M flag, so only an atomic fragment header (offset 0,
                // M clear) is stepped over.
                if (protocol == 44 && (U16(ip, size + 2) & 0xFFF9) != 0)
                    return Bad("Фрагмент IPv6 требует отдельной сборки.", out problem);
                protocol = ip[size];
                size += length;
            }
            if (protocol != 6)
                return false;
        }
        else
        {
            return Bad("Неизвестная версия IP.", out problem);
        }
        if (size + 20 > avail)
            return Bad("Усечён TCP.", out problem);
        // The slice ends at avail, so bytes past the IP length, such as link padding, never reach
        // the payload.
        var tcp = ip[size..avail];
        var tcpHead = (tcp[12] >> 4) * 4;
        if (tcpHead < 20 || tcpHead > tcp.Length)
            return Bad("Некорректный TCP-заголовок.", out problem);
        var flags = tcp[13];
        var flow = new FlowKey(new Peer(source, U16(tcp, 0)), new Peer(destination, U16(tcp, 2)));
        // Bits 0x02, 0x01, 0x04 and 0x10 are SYN, FIN, RST and ACK; the acknowledgment is read
        // only under ACK, and ToArray copies the payload so the piece outlives the capture buffer.
        piece = new TcpPiece(time, flow, BinaryPrimitives.ReadUInt32BigEndian(tcp[4..]), (flags & 0x02) != 0,
            (flags & 0x01) != 0, (flags & 0x04) != 0, tcp[tcpHead..].ToArray(),
            (flags & 0x10) != 0 ? BinaryPrimitives.ReadUInt32BigEndian(tcp[8..]) : null);
        return true;
    }

    /// <summary>Читает адреса и порты TCP-сегмента без полной проверки пакета.</summary>
    public static bool TryReadFlow(ReadOnlySpan<byte> packet, int linkType, out FlowKey flow, out string problem)
    {
        // Bounds here use captured bytes, not IP length fields, and only four TCP bytes are
        // needed, so a snap-truncated segment still yields its flow.
        flow = default;
        if (!TryGetIp(packet, linkType, out var ip, out var type, out problem)) return false;
        IPAddress source, destination;
        int size;
        byte protocol;
        if ((ip[0] >> 4) == 4)
        {
            if (type == 0x86DD || ip.Length < 20) return Bad("Усечён IPv4.", out problem);
            size = (ip[0] & 0xF) * 4;
            protocol = ip[9];
            if (protocol != 6) return false;
            // Only a nonzero offset is refused (mask 0x1FFF), so a first fragment, which holds the
            // ports, is accepted.
            if (size < 20 || size > ip.Length || (U16(ip, 6) & 0x1FFF) != 0)
                return Bad("Невозможно определить TCP-соединение IPv4.", out problem);
            source = new IPAddress(ip.Slice(12, 4));
            destination = new IPAddress(ip.Slice(16, 4));
        }
        else if ((ip[0] >> 4) == 6)
        {
            if (type == 0x0800 || ip.Length < 40) return Bad("Усечён IPv6.", out problem);
            size = 40; protocol = ip[6];
            source = new IPAddress(ip.Slice(8, 16));
            destination = new IPAddress(ip.Slice(24, 16));
            for (var depth = 0; depth <= 16 && protocol is 0 or 43 or 51 or 60 or 44; depth++)
            {
                if (depth == 16 || size + 2 > ip.Length) return Bad("Некорректная цепочка IPv6.", out problem);
                var length = protocol switch { 0 or 43 or 60 => (ip[size + 1] + 1) * 8, 44 => 8, _ => (ip[size + 1] + 2) * 4 };
                if (size + length > ip.Length) return Bad("Усечено расширение IPv6.", out problem);
                // Mask 0xFFF8 ignores the M flag, likewise accepting an IPv6 first fragment.
                if (protocol == 44 && (U16(ip, size + 2) & 0xFFF8) != 0)
                    return Bad("Невозможно определить TCP-соединение фрагмента IPv6.", out problem);
                protocol = ip[size]; size += length;
            }
            if (protocol != 6) return false;
        }
        else return Bad("Неизвестная версия IP.", out problem);
        if (size + 4 > ip.Length) return Bad("Усечены TCP-порты.", out problem);
        flow = new FlowKey(new Peer(source, U16(ip, size)), new Peer(destination, U16(ip, size + 2)));
        return true;
    }

    private static bool TryGetIp(ReadOnlySpan<byte> packet, int linkType, out ReadOnlySpan<byte> ip, out int type, out string problem)
    {
        ip = default; problem = null;
        var offset = 0;
        type = 0;
        switch (linkType)
        {
            case 1:
                if (packet.Length < 14)
                    return Bad("Усечён Ethernet.", out problem);
                type = U16(packet, 12);
                offset = 14;
                // Each 802.1Q or 802.1ad tag adds 4 bytes with the inner ethertype in its last
                // two; one tag gives type at bytes 16-17 and offset 18, and a fifth tag is an
                // error.
                for (var count = 0; type is 0x8100 or 0x88A8; count++)
                {
                    if (count == 4 || packet.Length < offset + 4)
                        return Bad("Некорректный VLAN.", out problem);
                    type = U16(packet, offset + 2);
                    offset += 4;
                }
                if (type is not 0x0800 and not 0x86DD)
                    return false;
                break;
            case 0:
            case 108:
                // The 4-byte address-family header is not read; type stays 0.
                if (packet.Length < 5)
                    return Bad("Усечён loopback.", out problem);
                offset = 4;
                break;
            case 113:
                // SLL puts the protocol in the last two of 16 bytes; SLL2 below puts it first in
                // 20.
                if (packet.Length < 16)
                    return Bad("Усечён Linux SLL.", out problem);
                type = U16(packet, 14);
                offset = 16;
                if (type is not 0x0800 and not 0x86DD)
                    return false;
                break;
            case 276:
                if (packet.Length < 20)
                    return Bad("Усечён Linux SLL2.", out problem);
                type = U16(packet, 0);
                offset = 20;
                if (type is not 0x0800 and not 0x86DD)
                    return false;
                break;
            // Raw IP has no link header; the version nibble picks the branch, as for loopback.
            case 101:
                break;
            default:
                return Bad($"Тип канала {linkType} не поддержан.", out problem);
        }
        // Requiring a byte past the link header guarantees ip[0] exists for the callers' version
        // check.
        if (packet.Length <= offset) return Bad("Отсутствует IP-заголовок.", out problem);
        ip = packet[offset..];
        return true;
    }

    private static ushort U16(ReadOnlySpan<byte> value, int offset) => BinaryPrimitives.ReadUInt16BigEndian(value[offset..]);
    private static bool Bad(string message, out string problem) { problem = message; return false; }
}
