/*
 * Unpacks bundle payloads, each a 4-byte little-endian uncompressed size followed by an LZ4 block,
 * into a flat list of inner game frames. It recurses into frames that are themselves bundles. A
 * shared budget caps nesting depth, total decompressed bytes and frame count, and a completeness
 * flag records any part that was dropped or unreadable. The shorter overload returns true only
 * when decoding succeeded and nothing was lost.
 */
using System.Buffers.Binary;
using K4os.Compression.LZ4;

namespace BelleVio.Own.Network;

/// <summary>Вложенный файл боевого запуска: opcode 0xffff содержит LZ4-блок с обычными игровыми кадрами.</summary>
internal static class GameBundle
{
    public const ushort Opcode = 0xffff;
    public const int MaximumDepth = 4;
    public const int MaximumExpandedBytes = 4 * 1_048_576;
    public const int MaximumInnerFrames = 65_536;

    internal static bool Expand(ReadOnlySpan<byte> payload, out List<(ushort Opcode, ReadOnlyMemory<byte> Body)> frames, out int bundles)
        => Expand(payload, out frames, out bundles, out bool complete) && complete;

    internal static bool Expand(ReadOnlySpan<byte> payload, out List<(ushort Opcode, ReadOnlyMemory<byte> Body)> frames, out int bundles, out bool complete)
    {
        frames = []; bundles = 0; int expanded = 0; complete = true;
        return Read(payload, frames, 1, ref expanded, ref bundles, ref complete);
    }

    private static bool Read(ReadOnlySpan<byte> payload, List<(ushort, ReadOnlyMemory<byte>)> frames, int depth, ref int expanded, ref int bundles, ref bool complete)
    {
        // The limit counts both bundle boundaries and ordinary game frames.
        if (depth > MaximumDepth || payload.Length < 5) return false;
        uint raw = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        // Each block may expand to between 1 byte and 1 MiB, and the sum over all nested blocks
        // stays within 4 MiB. For example, four 1 MiB blocks use the whole budget and a fifth is
        // rejected.
        if (raw is > 1_048_576 or 0 || (long)raw > MaximumExpandedBytes - expanded) return false;
        expanded += (int)raw;
        byte[] buffer = new byte[(int)raw];
        int length = LZ4Codec.Decode(payload[4..], buffer);
        if (length <= 0) return false;
        bundles++;
        for (int position = 0; position < length;)
        {
            if (frames.Count + bundles >= MaximumInnerFrames) { complete = false; return true; }
            int size, bodyOffset; ushort innerOpcode;
            int result = CombatDecoder.Frame(buffer.AsSpan(position, length - position), out size, out bodyOffset, out innerOpcode);
            // Any framing result other than 1 stops the walk over this block and marks the result
            // incomplete, keeping the frames already read.
            if (result != 1) { complete = false; break; }
            // Bodies are slices of the shared decompression buffer, so frames point into it rather
            // than holding their own copies.
            Memory<byte> body = buffer.AsMemory(position + bodyOffset, size - bodyOffset);
            if (innerOpcode == Opcode)
            {
                // A failed nested bundle, including one past depth 4, marks the result incomplete,
                // but the outer walk continues with the next frame.
                if (!Read(body.Span, frames, depth + 1, ref expanded, ref bundles, ref complete)) complete = false;
            }
            else frames.Add((innerOpcode, body));
            position += size;
        }
        return true;
    }
}
