using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Drawing = System.Drawing;
using InputMouse = System.Windows.Input.Mouse;
using Media = System.Windows.Media;
using NativeCallingConvention = System.Runtime.InteropServices.CallingConvention;
using NativeCharSet = System.Runtime.InteropServices.CharSet;
using NativeDllImport = System.Runtime.InteropServices.DllImportAttribute;
using NativeFieldOffset = System.Runtime.InteropServices.FieldOffsetAttribute;
using NativeLayout = System.Runtime.InteropServices.LayoutKind;
using NativeMarshalAs = System.Runtime.InteropServices.MarshalAsAttribute;
using NativeStructLayout = System.Runtime.InteropServices.StructLayoutAttribute;
using NativeUnmanagedType = System.Runtime.InteropServices.UnmanagedType;
using Shapes = System.Windows.Shapes;
using UserControl = System.Windows.Controls.UserControl;
using WindowsApplication = System.Windows.Application;

namespace BelleVio.Own.App;

public static class ScheduleInput
{
    /// <summary>
    /// Пустой ввод — пустое расписание; иное — строгое
    /// «HH:mm, …»: мусор не превращается в полночь.
    /// </summary>
    public static bool TryParse(string? text, out int[] minutes)
    {
        minutes = [];
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // Overlong input is rejected before splitting.
        if (text.Length > 16384)
            return false;
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        var parsed = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            // Each item must be exact 24-hour "HH:mm". An empty item such as ",," fails, so one
            // bad entry rejects the whole schedule and the old value is kept.
            if (!TimeOnly.TryParseExact(parts[index], "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                return false;
            parsed[index] = time.Hour * 60 + time.Minute;
        }
        // Result is minutes past midnight, sorted with duplicates removed: "23:59, 00:00, 00:00"
        // gives 0 and 1439.
        minutes = parsed.Distinct().Order().ToArray();
        return true;
    }

    public static void SelfCheck()
    {
        // Checks dedup and order, blank input as an empty schedule, and that 24:00, an empty item
        // and words are all refused.
        if (!TryParse("23:59, 00:00, 00:00", out var ok)
            || !ok.SequenceEqual(new[] { 0, 23 * 60 + 59 })
            || !TryParse("", out var empty) || empty.Length != 0
            || TryParse("24:00", out _) || TryParse("09:00,,10:00", out _)
            || TryParse("nine", out _))
        {
            throw new InvalidOperationException(Tr.T("Проверка ввода расписания не пройдена."));
        }
    }
}
