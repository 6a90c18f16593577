/*
 * Binds the Npcap capture library through P/Invoke. Load must succeed before any pcap_ call runs.
 * It loads wpcap.dll from the Npcap folder under the system directory and installs a DllImport
 * resolver so every "wpcap" import maps to that handle. The helpers below wrap filter setup, error
 * text and drop counters, turning native failure codes into IOException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BelleVio.Own.Network;

internal static class Npcap
{
    /// <summary>
    /// Nonzero once Load has finished. It is read and set under Gate so the resolver is installed
    /// only once, because an assembly accepts a single resolver.
    /// </summary>
    private static IntPtr _library;
    private static readonly object Gate = new();

    /// <summary>
    /// Mirrors libpcap's bpf_program: an instruction count and a pointer to native instructions
    /// that pcap_freecode releases.
    /// </summary>
    internal struct FilterCode
    {
        public uint Length;
        public IntPtr Instructions;
    }

    /// <summary>
    /// Mirrors libpcap's pcap_if list node, which is walked through Next after pcap_findalldevs and
    /// released with pcap_freealldevs.
    /// </summary>
    internal struct Device
    {
        public IntPtr Next;
        public IntPtr Name;
        public IntPtr Description;
        public IntPtr Addresses;
        public uint Flags;
    }

    /// <summary>
    /// Mirrors pcap_pkthdr on Windows, where the timeval fields are 32-bit; Captured is the stored
    /// length and Original is the length on the wire.
    /// </summary>
    internal struct Header
    {
        public int Seconds;
        public int Microseconds;
        public uint Captured;
        public uint Original;
    }

    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_findalldevs(out IntPtr devices, StringBuilder error);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pcap_freealldevs(IntPtr devices);
    [DllImport("wpcap", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr pcap_create(string device, StringBuilder error);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_set_snaplen(IntPtr handle, int length);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_set_promisc(IntPtr handle, int enabled);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_set_timeout(IntPtr handle, int milliseconds);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_set_immediate_mode(IntPtr handle, int enabled);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_set_buffer_size(IntPtr handle, int bytes);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_activate(IntPtr handle);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_setnonblock(IntPtr handle, int enabled, StringBuilder error);
    /// <summary>
    /// Returns 1 with header and packet pointers into libpcap's buffer, which stay valid only until
    /// the next call on the same handle.
    /// </summary>
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_next_ex(IntPtr handle, out IntPtr header, out IntPtr packet);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_datalink(IntPtr handle);
    [DllImport("wpcap", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_compile(IntPtr handle, out FilterCode program, string filter, int optimize, uint mask);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_setfilter(IntPtr handle, ref FilterCode program);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pcap_freecode(ref FilterCode program);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pcap_stats(IntPtr handle, IntPtr stats);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr pcap_geterr(IntPtr handle);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pcap_close(IntPtr handle);
    [DllImport("wpcap", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pcap_lib_version();

    internal static void Load()
    {
        // The platform check runs outside the lock, so unsupported systems throw on every call.
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
        {
            throw new PlatformNotSupportedException("Нужны Windows x64 и Npcap.");
        }
        lock (Gate)
        {
            if (_library != IntPtr.Zero)
            {
                return;
            }
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var directory = Path.Combine(system, "Npcap");
            if (!File.Exists(Path.Combine(directory, "wpcap.dll")))
            {
                throw new FileNotFoundException("Установите Npcap с официального сайта.");
            }
            // Packet.dll is loaded first so that wpcap.dll finds its dependency in the same folder
            // instead of relying on the default search path.
            NativeLibrary.Load(Path.Combine(directory, "Packet.dll"));
            var library = NativeLibrary.Load(Path.Combine(directory, "wpcap.dll"));
            // Names other than wpcap return IntPtr.Zero, which leaves them to the runtime's
            // default lookup.
            NativeLibrary.SetDllImportResolver(typeof(Npcap).Assembly, (name, _, _) =>
                name == "wpcap" ? library : IntPtr.Zero);
            _library = library;
        }
    }

    internal static string LibraryVersion()
    {
        // Load must run first because pcap_lib_version is itself an import that needs the
        // resolver.
        Load();
        var version = Marshal.PtrToStringAnsi(pcap_lib_version());
        if (string.IsNullOrEmpty(version))
        {
            throw new InvalidDataException("Npcap не вернул строку версии библиотеки.");
        }
        return version;
    }

    internal static string Error(IntPtr handle) =>
        Marshal.PtrToStringAnsi(pcap_geterr(handle)) ?? "Ошибка Npcap.";

    internal static void SetFilter(IntPtr handle, string expression)
    {
        // Optimisation is on, and the netmask is 0xFFFFFFFF, libpcap's value for an unknown
        // netmask. The compiled program is freed in finally whether or not setfilter succeeds.
        if (pcap_compile(handle, out var program, expression, 1, 0xFFFFFFFFu) != 0)
        {
            throw new IOException(Error(handle));
        }
        try
        {
            if (pcap_setfilter(handle, ref program) != 0)
            {
                throw new IOException(Error(handle));
            }
        }
        finally
        {
            pcap_freecode(ref program);
        }
    }

    internal static uint Drops(IntPtr handle)
    {
        // The buffer is larger than pcap_stat needs. Offsets 4 and 8 hold ps_drop and ps_ifdrop,
        // which follow ps_recv at offset 0.
        var stats = Marshal.AllocHGlobal(64);
        try
        {
            if (pcap_stats(handle, stats) != 0)
            {
                throw new IOException(Error(handle));
            }
            // The two drop counters are summed; for example, 3 buffer drops plus 2 interface drops
            // returns 5.
            return (uint)(Marshal.ReadInt32(stats, 4) + Marshal.ReadInt32(stats, 8));
        }
        finally
        {
            Marshal.FreeHGlobal(stats);
        }
    }
}
