/*
 * Writes and reads classic PCAP capture files. PcapWriter writes the 24-byte global header while
 * it is constructed, so the header always comes before any record that Write appends; Flush pushes
 * buffered records to disk. PcapFile.Read lazily parses a file back into CapturedPacket values. It
 * accepts either byte order and microsecond or nanosecond timestamps, and rejects malformed
 * headers with InvalidDataException.
 */
using System.Buffers.Binary;

namespace BelleVio.Own.Network;

public sealed record CapturedPacket(DateTimeOffset Time, int LinkType, uint OriginalLength, byte[] Bytes);

public sealed class PcapWriter(Stream stream, int linkType, uint snapshot, DateTimeOffset start) : IDisposable
{
    /// <summary>
    /// The field initializer both checks the stream type and writes the global header, so a
    /// non-FileStream fails before any bytes are written.
    /// </summary>
    private readonly System.IO.FileStream _stream = WriteHeader(stream as System.IO.FileStream ?? throw new InvalidOperationException("Поток рабочего PCAP недоступен."), linkType, snapshot);
    private readonly uint _snapshot = snapshot;

    /// <summary>Starts a new capture file; an existing file is never overwritten.</summary>
    public PcapWriter(string path, int linkType, uint snapshot)
        : this(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), linkType, snapshot, DateTimeOffset.UtcNow)
    {
    }

    /// <summary>Appends one record in microseconds; bytes beyond the snapshot length are cut off.</summary>
    public void Write(DateTimeOffset time, uint originalLength, byte[] bytes)
    {
        // Example: with snapshot 65535 and a 70000-byte packet, only 65535 bytes are stored, while
        // the original length still records the full size.
        var captured = (uint)Math.Min(bytes.Length, _snapshot);
        // Ticks since the Unix epoch; 15,000,000 ticks become 1 second plus 500,000 microseconds
        // in the two fields below.
        var ticks = time.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
        Span<byte> header = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(ticks / TimeSpan.TicksPerSecond));
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)(ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond));
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], captured);
        // Keeps original length at least the captured length, a condition PcapFile.Read enforces
        // when reading records back.
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], Math.Max(originalLength, captured));
        _stream.Write(header);
        _stream.Write(bytes, 0, (int)captured);
    }

    /// <summary>Writes the classic little-endian global header, version 2.4, that PcapFile.Read reads.</summary>
    private static FileStream WriteHeader(FileStream stream, int linkType, uint snapshot)
    {
        Span<byte> header = stackalloc byte[24];
        // Microsecond-resolution magic written little-endian, so Read detects little-endian,
        // non-nano timestamps. Bytes 8 to 15 (timezone and accuracy) stay zero from stackalloc.
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0xA1B2C3D4);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], 4);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], snapshot);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], (uint)linkType);
        stream.Write(header);
        return stream;
    }

    public void Flush() => _stream.Flush(flushToDisk: true);
    public void Dispose() => _stream.Dispose();
}

public static class PcapFile
{
    public static IEnumerable<CapturedPacket> Read(string path)
    {
        // As an iterator, the file is opened only when enumeration starts and is closed when it
        // ends or the enumerator is disposed.
        using var file = File.OpenRead(path);
        var globalHeader = new byte[24];
        file.ReadExactly(globalHeader);
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(globalHeader);
        if (magic is not (0xA1B2C3D4 or 0xD4C3B2A1 or 0xA1B23C4D or 0x4D3CB2A1)) throw new InvalidDataException("Поддержан классический PCAP; PCAPNG и другие форматы не поддержаны.");
        // The magic is read little-endian, so a file written big-endian shows the byte-swapped
        // value, and every later field is then read big-endian.
        var littleEndian = magic is 0xA1B2C3D4 or 0xA1B23C4D; var nano = magic is 0xA1B23C4D or 0x4D3CB2A1;
        if (U16(globalHeader, 4, littleEndian) is not 2 || U16(globalHeader, 6, littleEndian) is not 4) throw new InvalidDataException("Версия PCAP должна быть 2.4.");
        var snapLength = U32(globalHeader, 16, littleEndian); var link = U32(globalHeader, 20, littleEndian);
        // Snapshot lengths of zero or above 1 MiB are refused. This bound also caps the per-packet
        // allocation below.
        if (snapLength is 0 or > 1048576 || (link & 0x0BFF0000) != 0) throw new InvalidDataException("Некорректный заголовок PCAP.");
        var recordHeader = new byte[16];
        while (true)
        {
            // End of file is accepted only at a record boundary; a header or body cut short makes
            // ReadExactly throw instead of ending quietly.
            int first = file.ReadByte(); if (first < 0) yield break; recordHeader[0] = (byte)first; file.ReadExactly(recordHeader.AsSpan(1));
            var seconds = U32(recordHeader, 0, littleEndian); var fraction = U32(recordHeader, 4, littleEndian); var captured = U32(recordHeader, 8, littleEndian); var original = U32(recordHeader, 12, littleEndian);
            if (fraction >= (ulong)(nano ? 1000000000 : 1000000) || captured > snapLength || captured > original) throw new InvalidDataException("Некорректный заголовок пакета PCAP.");
            var data = new byte[(int)captured]; file.ReadExactly(data);
            // One tick is 100 ns, so nanoseconds are divided by 100 and microseconds multiplied by
            // 10; 250 µs gives 2500 ticks. Only the low 16 bits of the link value are kept.
            yield return new(DateTimeOffset.FromUnixTimeSeconds(seconds).AddTicks((long)(nano ? fraction / 100 : fraction * 10UL)), (int)link & 0xFFFF, original, data);
        }
    }
    /// <summary>
    /// Both helpers read at the given offset in the chosen byte order and need at least 4 or 2
    /// bytes from that offset.
    /// </summary>
    private static uint U32(byte[] b,int at,bool little)=>little?BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)):BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
    private static ushort U16(byte[] b,int at,bool little)=>little?BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)):BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
}
