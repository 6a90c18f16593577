/*
 * Decodes world-status payloads: code 663 is passed to GameMetadata.TryRoster, and code 141
 * becomes a WireNpcHealth holding an entity id and its current health.
 */
using System.Buffers.Binary;

namespace BelleVio.Own.Network;

public sealed record WireNpcHealth(uint Entity, long CurrentHealth);

public static class GameWorldStatus
{
    public static bool IsOpcode(ushort code) => code is 141 or 663;

    public static bool TryRead(ushort code, ReadOnlySpan<byte> bytes, List<object> events)
    {
        if (code == 663)
        {
            return GameMetadata.TryRoster(bytes, events);
        }
        if (code != 141)
        {
            return false;
        }
        // Code 141 must be a varint entity followed by exactly 11 bytes: the value 2, two bytes
        // below 0x80, and a little-endian int64 health in 0..10,000,000,000. That health range
        // exceeds uint, so health is a long.
        var at = 0;
        if (!ReadEntity(bytes, ref at, out var entity) ||
            bytes.Length - at != 11 || bytes[at] != 2 ||
            bytes[at + 1] >= 0x80 || bytes[at + 2] >= 0x80)
        {
            return false;
        }
        var health = BinaryPrimitives.ReadInt64LittleEndian(bytes[(at + 3)..]);
        if (health is < 0 or > 10_000_000_000)
        {
            return false;
        }
        events.Add(new WireNpcHealth(entity, health));
        return true;
    }

    /// <summary>
    /// Stricter than GameWire.ReadUInt: it rejects a multi-byte encoding whose last byte adds
    /// nothing, such as 0x85 0x00, and accepts only ids 1..9,999,999.
    /// </summary>
    private static bool ReadEntity(ReadOnlySpan<byte> bytes, ref int at, out uint entity)
    {
        entity = 0;
        for (var shift = 0; shift <= 28; shift += 7)
        {
            if (at >= bytes.Length)
            {
                return false;
            }
            var b = bytes[at++];
            if (shift == 28 && (b & 0xF0) != 0)
            {
                return false;
            }
            entity |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                if (shift != 0 && (b & 0x7F) == 0)
                {
                    return false;
                }
                return entity is > 0 and < 10_000_000;
            }
        }
        return false;
    }
}
