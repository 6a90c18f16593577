/*
 * Finds established TCP connections of running AION2 processes by reading the Windows IPv4 and
 * IPv6 TCP tables with owning process IDs, and turns them into directional flow keys. ReadTable
 * handles the size probe and retry that GetExtendedTcpTable needs and marshals each row into Row4
 * or Row6. Find filters rows by state and process ID, and Add drops web ports. The remaining
 * helpers test membership, collect server endpoints and build a capture filter string.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace BelleVio.Own.Network;

/// <summary>Identifies live TCP connections opened by a running Aion 2 process on Windows.</summary>
public static class GameConnections
{
    /// <summary>Returns directional endpoint pairs owned by <c>AION2.exe</c>.</summary>
    public static HashSet<FlowKey> Find(bool bothDirections = true)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Захват игры доступен на Windows.");
        HashSet<uint> pids = [];
        // Each Process object is disposed right after its ID is taken, and IDs are stored unsigned
        // to match the table's owner field.
        foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("AION2")) using (process) pids.Add((uint)process.Id);
        HashSet<FlowKey> result = [];
        if (pids.Count == 0) return result;
        // Family 2 is AF_INET, and state 5 is an established connection. The address uint holds
        // its bytes in network order, so GetBytes on a little-endian machine yields the octets in
        // order.
        ReadTable(2, (Row4 row) =>
        {
            if (row.State == 5 && pids.Contains(row.Pid))
                Add(result, new Peer(new System.Net.IPAddress(BitConverter.GetBytes(row.LocalAddress)), Port(row.LocalPort)), new Peer(new System.Net.IPAddress(BitConverter.GetBytes(row.RemoteAddress)), Port(row.RemotePort)), bothDirections);
        });
        // Family 23 is AF_INET6 on Windows, and only rows whose local and remote scope IDs are
        // both zero are kept.
        ReadTable(23, (Row6 row) =>
        {
            if (row.State == 5 && pids.Contains(row.Pid) && row.LocalScope == 0 && row.RemoteScope == 0)
                Add(result, new Peer(new System.Net.IPAddress(row.LocalAddress), Port(row.LocalPort)), new Peer(new System.Net.IPAddress(row.RemoteAddress), Port(row.RemotePort)), bothDirections);
        });
        // With bothDirections each connection counts twice toward this 256-key cap.
        if (result.Count > 256) throw new InvalidOperationException("Слишком много TCP-соединений игры.");
        return result;
    }

    // True when the packet belongs to a connection that the operating system has
    // attributed to process AION2.exe.
    public static bool Matches(IReadOnlySet<FlowKey> allowed, FlowKey packet)
        => allowed.Contains(packet);

    /// <summary>Gets the remote server endpoints of live, process-owned outbound game connections.</summary>
    public static HashSet<Peer> Servers(IEnumerable<FlowKey> outbound)
        => outbound.Select(f => f.Destination).ToHashSet();

    /// <summary>Builds a tcpdump expression that keeps IPv4 and IPv6 traffic for the given link type.</summary>
    public static string Filter(IReadOnlySet<FlowKey> allowed, int linkType = 1)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        // Link type 1 is Ethernet, where the expression names the EtherTypes for IPv4, IPv6,
        // 802.1Q and 802.1ad. Any other link type gets plain ip or ip6.
        if (linkType != 1) return "ip or ip6";
        return "ether proto 0x0800 or ether proto 0x86dd or ether proto 0x8100 or ether proto 0x88a8";
    }

    private static void Add(HashSet<FlowKey> result, Peer local, Peer remote, bool bothDirections)
    {
        // Rows with no local port, or with a remote port of 0, 80 or 443, are skipped.
        if (local.Port == 0 || remote.Port is 0 or 80 or 443) return;
        result.Add(new FlowKey(local, remote));
        if (bothDirections) result.Add(new FlowKey(remote, local));
    }

    /// <summary>
    /// The table keeps the port in network byte order in the low 16 bits, so the two low bytes are
    /// swapped. For example, 0x5000 becomes 0x0050, which is port 80.
    /// </summary>
    private static ushort Port(uint native) => (ushort)(((native & 0xff) << 8) | ((native >> 8) & 0xff));

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);

    private static void ReadTable<T>(int family, Action<T> action) where T : struct
    {
        // Table class 5 asks for all connections with owning PIDs. This first call with a null
        // buffer only reports the needed size, returning 0 or 122 (ERROR_INSUFFICIENT_BUFFER).
        uint size = 0; uint result = GetExtendedTcpTable(0, ref size, false, family, 5, 0);
        if (result is not 0 and not 122) throw new Win32Exception((int)result);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (size is < 4 or > 16 * 1_048_576) throw new InvalidDataException("Некорректный размер таблицы TCP.");
            uint bytes = size;
            nint buffer = Marshal.AllocHGlobal((int)bytes);
            try
            {
                result = GetExtendedTcpTable(buffer, ref size, false, family, 5, 0);
                // If the table grew between calls, size now holds the new length. The finally
                // block frees the buffer and the loop retries, up to three attempts before the
                // IOException below.
                if (result == 122) continue;
                if (result != 0) throw new Win32Exception((int)result);
                uint count = (uint)Marshal.ReadInt32(buffer);
                // The buffer starts with a 4-byte row count. The count times the row size must fit
                // in the allocated bytes, so no row is read past the buffer.
                int rowSize = Marshal.SizeOf<T>(); if (count > 65_536 || 4L + rowSize * count > bytes) throw new InvalidDataException("Усечена таблица TCP.");
                for (int i = 0; i < count; i++) action(Marshal.PtrToStructure<T>(nint.Add(buffer, 4 + i * rowSize)));
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return;
        }
        throw new IOException("Таблица TCP меняется слишком быстро; повторите запуск.");
    }
    /// <summary>
    /// Field order and widths follow the native owner-PID rows that fill the table buffer.
    /// </summary>
    private struct Row4 { public uint State, LocalAddress, LocalPort, RemoteAddress, RemotePort, Pid; }
    private struct Row6 { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] LocalAddress;
        public uint LocalScope, LocalPort; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] RemoteAddress; public uint RemoteScope, RemotePort, State, Pid; }
}
