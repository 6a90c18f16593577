/*
 * Turns captured game payloads into combat events: spell casts, hits and heals. TryEvents is the
 * entry point; it decodes the two combat opcodes here and passes every other opcode to
 * GameMetadata. The periodic opcode holds one record, decoded by TryPeriodic. The damage opcode
 * holds a run of records that TryHits walks, using TryHit for each record's fixed head and TryTail
 * for the variable rest. Fields are read with ReadUInt, a base-128 varint reader, or as raw
 * little-endian uint32s, and entity ids must lie in 1..9,999,999.
 */
using System.Buffers.Binary;

namespace BelleVio.Own.Network;

public static class GameWire
{
    public const ushort DamageOpcode = 1080;
    public const ushort PeriodicOpcode = 1336;
    internal const ushort CastOpcode = 568;

    internal static bool IsDamageOpcode(ushort opcode) => opcode is DamageOpcode or PeriodicOpcode;

    internal static bool IsKnownOpcode(ushort opcode) => IsDamageOpcode(opcode) ||
        GameMetadata.IsOpcode(opcode);

    /// <summary>
    /// Appends to a shared list capped at 100,000 entries and returns false when the cap is reached
    /// or the payload does not parse. A periodic record adds at most one item, because kinds that
    /// are recognised but ignored succeed with a null item.
    /// </summary>
    internal static bool TryEvents(ushort opcode, ReadOnlySpan<byte> bytes, DateTimeOffset time, List<object> events)
    {
        if (events.Count >= 100000)
        {
            return false;
        }

        if (!IsDamageOpcode(opcode))
        {
            return GameMetadata.TryRead(opcode, bytes, events);
        }

        if (opcode == PeriodicOpcode)
        {
            if (!TryPeriodic(bytes, time, out var item))
            {
                return false;
            }
            if (item != null)
            {
                events.Add(item);
            }
            return true;
        }

        // Hits go into a scratch list first so the cap is checked against the whole batch; if the
        // batch would overflow, nothing is added. A partly parsed batch is still added, and
        // complete reports whether the whole payload parsed.
        var hits = new List<Hit>();
        var complete = TryHits(opcode, bytes, time, hits);
        if (events.Count + hits.Count > 100000)
        {
            return false;
        }
        foreach (var hit in hits)
        {
            // A direct hit whose source equals its target is stored as a non-periodic Heal with
            // the same time, ability and amount.
            events.Add(hit.Source == hit.Target
                ? new Heal(hit.Time, hit.Source, hit.Target, hit.Ability, hit.Amount, null, false)
                : hit);
        }

        return complete;
    }

    /// <summary>
    /// Accepts only a record that ends exactly at the buffer end: varint source, a zero byte,
    /// uint32 ability (1..299,999,999), one skipped byte, a reference byte of 0 or 2, a varint, a
    /// 16-byte block when the reference is 2 or 4 bytes otherwise, a varint, one skipped byte and a
    /// last varint.
    /// </summary>
    public static bool TryCast(ReadOnlySpan<byte> bytes, DateTimeOffset time, out SkillCast? cast)
    {
        cast = null;
        var at = 0;
        if (!ReadUInt(bytes, ref at, out var source) || source is >= 10_000_000 or 0 ||
            bytes.Length - at < 7 || bytes[at] != 0)
        {
            return false;
        }
        var ability = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(at + 1)..]);
        at += 6;
        var reference = bytes[at++];
        if (ability is >= 300_000_000 or 0 || reference is not (0 or 2) ||
            !ReadUInt(bytes, ref at, out _))
        {
            return false;
        }
        at += reference == 2 ? 16 : 4;
        // The fixed skip can run past the end, so the position is checked here; ReadUInt itself
        // only stops at the exact end.
        if (at > bytes.Length || !ReadUInt(bytes, ref at, out _))
        {
            return false;
        }
        at++;
        if (at > bytes.Length || !ReadUInt(bytes, ref at, out _) || at != bytes.Length)
        {
            return false;
        }
        cast = new SkillCast(time, source, ability);
        return true;
    }

    /// <summary>
    /// Peeks at the second varint of a periodic record; kinds 1, 9 and 11 are the ones TryPeriodic
    /// turns into a Heal.
    /// </summary>
    internal static bool IsHealingRecord(ushort opcode, ReadOnlySpan<byte> bytes)
    {
        var at = 0;
        return opcode == PeriodicOpcode && ReadUInt(bytes, ref at, out _) &&
            ReadUInt(bytes, ref at, out var kind) &&
            kind is 1 or 9 or 11;
    }

    /// <summary>
    /// Layout: target, kind, source, a skipped varint, a uint32 ability of at least 100, then an
    /// amount in 1..99,999,999; bytes after the amount are not checked. Kinds 2 and 10 become
    /// non-critical hits, and kinds 2 and 10 aimed at their own source produce no event.
    /// </summary>
    private static bool TryPeriodic(ReadOnlySpan<byte> bytes, DateTimeOffset time, out object? item)
    {
        item = null;
        var at = 0;
        if (!ReadUInt(bytes, ref at, out var target) ||
            target is >= 10_000_000 or 0 ||
            !ReadUInt(bytes, ref at, out var kind))
        {
            return false;
        }
        if (kind is 0 or 8)
        {
            return true;
        }
        if (kind is not (1 or 2 or 9 or 10 or 11) ||
            !ReadUInt(bytes, ref at, out var source) ||
            source is >= 10_000_000 or 0 ||
            !ReadUInt(bytes, ref at, out _) ||
            bytes.Length - at < 4)
        {
            return false;
        }
        var ability = BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
        at += 4;
        if (ability < 100 || !ReadUInt(bytes, ref at, out var amount) ||
            amount is >= 100_000_000 or 0)
        {
            return false;
        }
        if (kind is 2 or 10 && source == target)
        {
            return true;
        }
        item = kind is 1 or 9 or 11
            ? new Heal(time, source, target, ability, amount, null, true)
            : new Hit(time, source, target, ability, amount, false, null, true);
        return true;
    }

    /// <summary>
    /// Reads an unsigned base-128 varint, lowest 7-bit group first, and moves at past it. For
    /// example, bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) = 300 and advance at by two. A fifth byte
    /// above 0x0F would set bits beyond 32, so it is rejected. Truncated input is also rejected.
    /// The end check is at == Length, so at must not already be past the end.
    /// </summary>
    internal static bool ReadUInt(ReadOnlySpan<byte> bytes, ref int at, out uint value)
    {
        value = 0;
        for (var shift = 0; shift <= 28; shift += 7)
        {
            if (at == bytes.Length)
            {
                return false;
            }
            var current = bytes[at++];
            if (shift == 28 && current > 0x0F)
            {
                return false;
            }
            value |= (current & 0x7Fu) << shift;
            if (current < 0x80)
            {
                return true;
            }
        }
        return false;
    }

    public static bool TryHit(ReadOnlySpan<byte> bytes, DateTimeOffset time, out Hit? hit) =>
        TryHit(bytes, time, out hit, out _);

    internal static bool TryHit(ReadOnlySpan<byte> bytes, DateTimeOffset time, out Hit? hit, out int consumed) =>
        TryHit(bytes, time, out hit, out consumed, out _);

    /// <summary>
    /// Reads one damage record head: target, then a descriptor whose low nibble is 4..7, then flag
    /// and source. Next come a uint32 ability with one extra byte and a link varint, where 3 marks
    /// a critical. Three more bytes follow unless the nibble is 4, then eight bytes whose second
    /// uint32 is the record index, a lead varint (with one more varint when it is zero), and the
    /// amount.
    /// </summary>
    private static bool TryHit(ReadOnlySpan<byte> bytes, DateTimeOffset time, out Hit? hit, out int consumed,
        out RecordShape shape)
    {
        hit = null;
        consumed = 0;
        shape = default;
        var at = 0;
        if (!ReadUInt(bytes, ref at, out var target) || target is >= 10_000_000 or 0 ||
            !ReadUInt(bytes, ref at, out var descriptor) ||
            (descriptor & 0x0F) is < 4 or > 7 ||
            !ReadUInt(bytes, ref at, out var flag) ||
            !ReadUInt(bytes, ref at, out var source) || source is >= 10_000_000 or 0 ||
            bytes.Length - at < 5)
        {
            return false;
        }
        var ability = BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
        at += 5;
        if (ability is >= 300_000_000 or 0 || !ReadUInt(bytes, ref at, out var link))
        {
            return false;
        }
        if ((descriptor & 0x0F) != 4)
        {
            at += 3;
        }
        if (bytes.Length - at < 8)
        {
            return false;
        }
        var index = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(at + 4)..]);
        at += 8;
        if (!ReadUInt(bytes, ref at, out var lead) || (lead == 0 && !ReadUInt(bytes, ref at, out _)) ||
            !ReadUInt(bytes, ref at, out var amount) ||
            amount is >= 100_000_000 or 0)
        {
            return false;
        }
        var critical = link == 3;
        hit = new Hit(time, source, target, ability, amount, critical, null, false);
        shape = new RecordShape(descriptor, flag, index, at);
        // With descriptor bit 0x20 set, consumed covers the whole buffer, so TryHits treats the
        // payload as finished when the tail does not parse.
        consumed = (descriptor & 0x20) != 0 ? bytes.Length : at;
        return true;
    }

    /// <summary>
    /// Finds where the next record starts. It reads an extra varint when the nibble is 4 and bit
    /// 0x10 is set, and a counted list of 1..25 varints when bit 0x20 is set. A varint that repeats
    /// the head's index (1..1000) comes next, then a zero varint, then one more varint when flag
    /// bit 4 is set.
    /// </summary>
    private static bool TryTail(ReadOnlySpan<byte> bytes, RecordShape shape, out int end)
    {
        end = 0;
        var at = shape.End;
        if ((shape.Descriptor & 0x0F) == 4 && (shape.Descriptor & 0x10) != 0 &&
            !ReadUInt(bytes, ref at, out _))
        {
            return false;
        }
        if ((shape.Descriptor & 0x20) != 0)
        {
            if (!ReadUInt(bytes, ref at, out var count) || count is > 25 or 0)
            {
                return false;
            }
            for (var i = 0; i < count; i++)
            {
                if (!ReadUInt(bytes, ref at, out _))
                {
                    return false;
                }
            }
        }
        if (!ReadUInt(bytes, ref at, out var nextIndex) || nextIndex != shape.Index ||
            nextIndex is > 1_000 or 0 ||
            !ReadUInt(bytes, ref at, out var trailingZero) || trailingZero != 0)
        {
            return false;
        }
        if ((shape.Flag & 4) != 0 && !ReadUInt(bytes, ref at, out _))
        {
            return false;
        }
        end = at;
        return true;
    }

    private readonly record struct RecordShape(uint Descriptor, uint Flag, uint Index, int End);

    /// <summary>
    /// Collects only hits, so a periodic record that decodes to a Heal is accepted but dropped. For
    /// the damage opcode it loops over concatenated records, slicing bytes after each one, and hits
    /// added before a failure stay in the list.
    /// </summary>
    internal static bool TryHits(ushort opcode, ReadOnlySpan<byte> bytes, DateTimeOffset time, List<Hit> hits)
    {
        if (bytes.Length == 0)
        {
            return false;
        }
        if (opcode == PeriodicOpcode)
        {
            if (!TryPeriodic(bytes, time, out var obj))
            {
                return false;
            }
            if (obj is Hit plain)
            {
                if (hits.Count == 100000)
                {
                    return false;
                }
                hits.Add(plain);
            }
            return true;
        }

        if (opcode != DamageOpcode)
        {
            return false;
        }

        while (bytes.Length > 0)
        {
            var at = 0;
            // A record whose second varint has a zero low nibble marks the end of the run and
            // stops the loop with success.
            if (ReadUInt(bytes, ref at, out _) && ReadUInt(bytes, ref at, out var descriptor) &&
                (descriptor & 0x0F) == 0)
            {
                return true;
            }

            if (!TryHit(bytes, time, out var hit, out var consumed, out var shape) || hits.Count == 100000)
            {
                return false;
            }
            hits.Add(hit!);
            if (TryTail(bytes, shape, out var end))
            {
                if (end == bytes.Length)
                {
                    return true;
                }
                bytes = bytes[end..];
                continue;
            }
            if (consumed == bytes.Length)
            {
                return true;
            }

            // If the tail fails, two varints after the head decide what follows. A final pair with
            // terminator 0 and variant 1..1000 ends the payload. The pair 1, 0 continues straight
            // on. Anything else must be the triple variant 1..25, 1, 0; for example, bytes 05 01
            // 00 let parsing resume after them.
            if (!ReadUInt(bytes, ref consumed, out var variant) ||
                !ReadUInt(bytes, ref consumed, out var terminator))
            {
                return false;
            }
            if (terminator == 0 && consumed == bytes.Length && variant is >= 1 and <= 1000)
            {
                return true;
            }
            if (variant != 1 || terminator != 0)
            {
                if (variant is < 1 or > 25 || terminator != 1 ||
                    !ReadUInt(bytes, ref consumed, out var done) || done != 0)
                {
                    return false;
                }
            }
            bytes = bytes[consumed..];
        }

        return true;
    }
}
