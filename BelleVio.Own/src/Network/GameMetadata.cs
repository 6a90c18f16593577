using System.Buffers.Binary;
using System.Text;

namespace BelleVio.Own.Network;

/// <summary>Validated game packets translated into bounded semantic facts. Unknown packets stay raw.</summary>
internal static class GameMetadata
{
    private static readonly UTF8Encoding Utf8 = new(false, true);
    internal static bool IsOpcode(ushort code) => code is 1165 or 8502 or 13110 or 16694 or 16950 or 17718;

    internal static bool IsStrongAnchor(ushort code, ReadOnlySpan<byte> bytes)
    {
        int offset = 0;
        if (!ReadCanonical(bytes, ref offset, out _))
            return false;
        if (code is 13110 or 17718)
        {
            if (bytes.Length - offset < 6)
                return false;
            byte nameLength = bytes[offset + 5];
            // The record is exactly six header bytes, the name, and a six-byte tail, so a name
            // length of 5 needs 17 bytes after the id; a longer or shorter body is treated as a
            // different packet.
            if (bytes.Length - offset != 12 + nameLength)
                return false;
            List<object> events = [];
            // Re-parsing confirms that the same bytes give exactly one actor whose role was
            // resolved, so a length match alone never counts as an anchor.
            return TryRead(code, bytes, events) && events.Count == 1
                && events[0] is KnownActor { ServerId: not null, Role: not CombatRole.Unknown };
        }
        if (code != 16694)
            return false;
        List<object> spawnEvents = [];
        if (!TryRead(code, bytes, spawnEvents) || spawnEvents.Count != 1
            || spawnEvents[0] is not WireSpawn { Summon: false, MaximumHealth: > 0 })
        {
            return false;
        }
        ReadOnlySpan<byte> body = bytes[offset..];
        // The prefix form puts the kind in two bytes and the marker/subtype at 7 and 8, so the
        // three floats start at 9; otherwise they start at 11. The flag byte sits 18 bytes after
        // them, past three floats and six further bytes.
        bool prefix = body.Length >= 9 && body[7] is 0 or 64 && body[8] == 2
            && BinaryPrimitives.ReadUInt16LittleEndian(body) is 8196 or 8197 or 8204 or 8205;
        int separator = prefix ? 9 : 11;
        int position = separator + 18;
        if (body.Length <= position || body[position] != 1)
            return false;
        for (int index = 0; index < 3; index++)
            if (!float.IsFinite(BinaryPrimitives.ReadSingleLittleEndian(body[(separator + index * 4)..])))
                return false;
        position++;
        // The anchor holds only if both trailing varints are canonical, the first is nonzero and
        // not above the second, and they end the body exactly; any leftover byte disqualifies the
        // packet.
        return ReadCanonical(body, ref position, out uint currentHealth) && ReadCanonical(body, ref position, out uint maximumHealth)
            && currentHealth > 0 && currentHealth <= maximumHealth && position == body.Length;
    }

    /// <summary>Canonical varints are the protocol here; spare continuation bytes describe another packet.</summary>
    private static bool ReadCanonical(ReadOnlySpan<byte> bytes, ref int at, out uint value)
    {
        int start = at;
        // A multi-byte varint whose final byte is zero encodes the same value in fewer bytes; such
        // non-minimal encodings are rejected so a stray continuation byte cannot pass as this
        // packet.
        return GameWire.ReadUInt(bytes, ref at, out value) && (at - start == 1 || bytes[at - 1] != 0);
    }

    internal static bool TryRead(ushort code, ReadOnlySpan<byte> bytes, List<object> events)
    {
        int offset = 0;
        if (code == 8502)
        {
            if (bytes.Length < 8)
                return false;
            // The zone is read at byte 4 before any varint, so this packet never carries a leading
            // player id.
            int zone = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
            if (zone is <= 0 or >= 10_000_000)
                return false;
            events.Add(new WireZone(zone));
            return true;
        }
        if (!GameWire.ReadUInt(bytes, ref offset, out uint playerId) || playerId is >= 10_000_000 or 0)
            return false;
        if (code is 13110 or 17718)
        {
            if (bytes.Length - offset < 6)
                return false;
            // Skips four bytes whose value is not used; the next byte must have its low bit set
            // for the record to be accepted.
            offset += 4;
            if ((bytes[offset++] & 1) == 0)
                return false;
            byte nameLength = bytes[offset++];
            if (!ReadName(bytes, ref offset, nameLength, out string name))
                return false;
            CombatRole role = CombatRole.Unknown;
            int? serverId = null;
            if (bytes.Length - offset >= 6)
            {
                ushort server = BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
                uint classCode = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(offset + 2)..]);
                // Only a tail in 1000..2999 is kept as the server id, and only then is the
                // following four-byte word mapped to a class.
                if (server is >= 1000 and <= 2999)
                {
                    serverId = server;
                    role = Role(classCode);
                }
                // For 17718 a failed class lookup falls back to reading the word at the tail
                // position itself, covering a record laid out without the two-byte tail.
                if (role == CombatRole.Unknown && code == 17718)
                    role = Role(BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]));
            }
            events.Add(new KnownActor(playerId, name, role, code == 13110, serverId));
            return true;
        }
        if (code == 1165)
        {
            if (bytes.Length - offset < 4)
                return false;
            uint structuralTarget = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
            offset += 4;
            if (!GameWire.ReadUInt(bytes, ref offset, out uint ownerId) || ownerId is 0 or >= 10_000_000)
                return false;
            // A two-byte value in 1000..2999 after the owner marks an ownership record with a
            // name; anything else falls through to the death reading below.
            int serverId = bytes.Length - offset >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]) : 0;
            if (serverId is >= 1000 and <= 2999)
            {
                offset += 2;
                if (!GameWire.ReadUInt(bytes, ref offset, out uint nameLength) || !ReadName(bytes, ref offset, nameLength, out string ownerName))
                    return false;
                events.Add(new WireOwner(playerId, ownerId, ownerName, serverId));
                return true;
            }
            // A death needs a nonzero target and an owner different from the entity; a self-owned
            // record is not reported as a death.
            if (structuralTarget == 0 || ownerId == playerId)
                return false;
            events.Add(new WireDeath(playerId, false));
            return true;
        }
        if (code == 16950)
        {
            if (!GameWire.ReadUInt(bytes, ref offset, out _) || bytes.Length == offset
                || bytes[offset] is not (1 or 3 or 7))
            {
                return false;
            }
            events.Add(new WireDeath(playerId, bytes[offset] == 1));
            return true;
        }
        // Spawn ids are capped at one million, below the ten-million limit used for other packets.
        if (code != 16694 || playerId > 1_000_000 || bytes.Length - offset < 4)
            return false;
        // Named records are tried first and compact ones second; only when both fail is the older
        // layout with a four-byte kind tried.
        if (TryNamedSpawn(playerId, bytes[offset..], events))
            return true;
        if (TryCompactSpawn(playerId, bytes[offset..], out WireSpawn? compact))
        {
            events.Add(compact!);
            return true;
        }
        uint kind = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
        if (kind is not (8196 or 8197 or 8204 or 8205 or 8221 or 8223))
            return false;
        bool summon = kind is 8221 or 8223;
        // A short summon record is still reported with template 0 and no health; a short
        // non-summon record is rejected.
        if (bytes.Length - offset < 11)
        {
            if (!summon)
                return false;
            events.Add(new WireSpawn(playerId, 0, null, true));
            return true;
        }
        offset += 5;
        byte marker = bytes[offset + 4], subtype = bytes[offset + 5];
        if (marker is not (0 or 64) || subtype != 2)
            return false;
        uint templateId = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
        offset += 6;
        if (templateId > 0xFFFFFF || (!summon && templateId == 0))
            return false;
        long? maximum = null, current = null;
        // Health follows only when the byte 18 positions on is 1; both values must be
        // canonicalless varints with 0 < current <= maximum, otherwise health stays null while the
        // spawn is still reported.
        if (bytes.Length - offset >= 19 && bytes[offset + 18] == 1)
        {
            offset += 19;
            if (GameWire.ReadUInt(bytes, ref offset, out uint rawCurrent)
                && GameWire.ReadUInt(bytes, ref offset, out uint rawMaximum)
                && rawCurrent > 0 && rawCurrent <= rawMaximum)
            {
                maximum = rawMaximum;
                current = rawCurrent;
            }
        }
        events.Add(new WireSpawn(playerId, (int)templateId, maximum, summon, CurrentHealth: current));
        return true;
    }

    /// <summary>Named spawn records carry a short name before the template and are read without passing the boundary.</summary>
    private static bool TryNamedSpawn(uint entity, ReadOnlySpan<byte> bytes, List<object> events)
    {
        if (bytes.Length < 8 || bytes[2] != 1)
            return false;
        ushort kind = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        bool summon = IsSummonKind(kind);
        if (kind is not (0x14 or 0x1C or 0x54 or 0x5F) && !summon)
            return false;
        int offset = 4;
        if (!ReadName(bytes, ref offset, bytes[3], out string name))
            return false;
        if (summon)
        {
            if (bytes.Length - offset < 6 || bytes[offset + 4] is not (0 or 64) || bytes[offset + 5] != 2)
                return false;
            uint template = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
            if (template > 0xFFFFFF || template == 0)
                return false;
            events.Add(new WireSpawn(entity, (int)template, null, true, null, false, name));
            return true;
        }
        if (kind != 0x5F)
        {
            if (bytes.Length - offset >= 6 && bytes[offset + 4] is 0 or 8 or 64
                && bytes[offset + 5] == 2)
            {
                uint template = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
                if (template is > 0 and <= 0xFFFFFF)
                    events.Add(new WireSpawn(entity, (int)template, null, false, name, false, null));
            }
            // A non-0x5F named record counts as consumed even when no template is found, so the
            // compact reader never sees it.
            return true;
        }
        if (bytes.Length - offset < 4)
            return false;
        uint selector = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
        if (selector > 0xFFFFFF || selector == 0)
            return false;
        events.Add(new WireSpawn(entity, (int)selector, null, false, name, false, null));
        return true;
    }

    /// <summary>Compact records carry the template and optional health without a name.</summary>
    private static bool TryCompactSpawn(uint entity, ReadOnlySpan<byte> bytes, out WireSpawn? spawn)
    {
        spawn = null;
        if (bytes.Length < 9)
            return false;
        ushort kind = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        // The kind list and the zero third byte are alternatives; a low byte of 0x5F is always
        // excluded because it belongs to the named layout.
        if (kind is not (8196 or 8197 or 8204 or 8205 or 8221 or 8223) && bytes[2] != 0 || (byte)kind == 0x5F
            || bytes[7] is not (0 or 8 or 64 or 72) || bytes[8] != 2)
        {
            return false;
        }
        uint templateId = BinaryPrimitives.ReadUInt32LittleEndian(bytes[3..]);
        if (templateId > 0xFFFFFF || templateId == 0)
            return false;
        long? current = null, maximum = null;
        if (bytes.Length >= 28 && bytes[27] == 1)
        {
            int offset = 28;
            if (GameWire.ReadUInt(bytes, ref offset, out uint rawCurrent)
                && GameWire.ReadUInt(bytes, ref offset, out uint rawMaximum)
                && rawCurrent > 0 && rawCurrent <= rawMaximum)
            {
                maximum = rawMaximum;
                current = rawCurrent;
            }
        }
        bool summon = IsSummonKind(kind);
        spawn = new WireSpawn(entity, (int)templateId, maximum, summon, null,
            summon && kind >> 8 != 0x20, null, current);
        return true;
    }

    private static bool IsSummonKind(ushort mask)
        => (byte)mask is 0x1D or 0x1F or 0x5D;
    internal static bool ReadName(ReadOnlySpan<byte> bytes, ref int at, uint length, out string name)
    {
        name = "";
        // A name is 1..36 bytes of strict UTF-8 decoding to 1..16 letters or digits with at least
        // one letter; the offset advances only on success.
        if (length is > 36 or 0 || bytes.Length - at < length)
            return false;
        try { name = Utf8.GetString(bytes.Slice(at, (int)length)); }
        catch (DecoderFallbackException) { return false; }
        if (name.Length is > 16 or 0 || !name.Any(char.IsLetter) || !name.All(char.IsLetterOrDigit))
            return false;
        at += (int)length;
        return true;
    }

    /// <summary>Known helper names are a bounded affiliation census, never damage ownership.</summary>
    internal static bool TryRoster(ReadOnlySpan<byte> bytes, List<object> events)
    {
        // Every fixed record tail must prevent a random substring from counting,
        // while the one-based slot avoids duplicate members.
        List<(string Name, CombatRole Role)> members = [];
        HashSet<byte> seenSlots = [];
        // The scan stops 16 bytes before the end and after 24 members, bounding both work and
        // roster size.
        for (int at = 0; at + 15 < bytes.Length && members.Count < 24; at++)
        {
            if (bytes[at] != 0x1E || bytes[at + 1] is > 24 or 0)
                continue;
            int nameAt = at + 11;
            // The name length sits at byte 10 and the name at 11; eight bytes must follow it for
            // the class and ordinal.
            if (!ReadName(bytes, ref nameAt, bytes[at + 10], out string name) || bytes.Length - nameAt < 8)
                continue;
            CombatRole role = Role(BinaryPrimitives.ReadUInt32LittleEndian(bytes[nameAt..]));
            uint ordinal = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(nameAt + 4)..]);
            // Each one-based slot 1..24 counts once, so a repeated record for the same slot is
            // dropped.
            if (role == CombatRole.Unknown || ordinal is > 100 or 0
                || !seenSlots.Add(bytes[at + 1]))
            {
                continue;
            }
            members.Add((name, role));
            // After a match, scanning resumes after the ordinal so bytes inside an accepted record
            // are not rescanned.
            at = nameAt + 7;
        }
        if (members.Count == 0)
            return false;
        events.Add(new WireRoster(members));
        return true;
    }

    /// <summary>
    /// Each class owns four consecutive raw values starting at 5; values outside 5..36 give
    /// Unknown.
    /// </summary>
    private static CombatRole Role(uint raw) => raw switch
    {
        5u or 6u or 7u or 8u => CombatRole.Gladiator,
        9u or 10u or 11u or 12u => CombatRole.Templar,
        13u or 14u or 15u or 16u => CombatRole.Ranger,
        17u or 18u or 19u or 20u => CombatRole.Assassin,
        21u or 22u or 23u or 24u => CombatRole.Spiritmaster,
        25u or 26u or 27u or 28u => CombatRole.Sorcerer,
        29u or 30u or 31u or 32u => CombatRole.Cleric,
        33u or 34u or 35u or 36u => CombatRole.Chanter,
        _ => CombatRole.Unknown,
    };
}
