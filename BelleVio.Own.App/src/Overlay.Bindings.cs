/*
 * Declares the nested records Overlay uses for participant rows and timers: identity records
 * compared by value, and a binding that pairs a row's WPF controls with the data assigned to it.
 */
using System.Net.Http;
using System.IO.Packaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseButton = System.Windows.Input.MouseButton;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    internal sealed partial record LootRow;
    /// <summary>
    /// Record equality covers both OriginalRole and Role, so a change of role alone makes two
    /// identities unequal.
    /// </summary>
    sealed record RowIdentity(ulong Key, string Name, CombatRole OriginalRole, CombatRole Role, bool Own, bool Identified);
    /// <summary>
    /// Fresh defaults to true and also counts toward equality.
    /// </summary>
    sealed record TimerIdentity(string Scope, string Key, DateTimeOffset? Due, bool Fresh = true);
    sealed record TimerBinding(TextBlock Text, DateTimeOffset Due, bool Boss, bool Estimated, TimeSpan ClockOffset);
    sealed record RowPresentation(RankedParticipant Row, HealerTotals Healer, CombatRole Role);

    sealed partial record ParticipantBinding(Button Button, System.Windows.Controls.Grid Layers, Border Fill, ContentControl Icon, TextBlock Rank, TextBlock Name, TextBlock[] Values)
    {
        /// <summary>
        /// AllowNull lets callers assign null to these properties under nullable analysis.
        /// </summary>
        [AllowNull]
        internal ParticipantTotals Player { get; set; }
        [AllowNull]
        internal HealerTotals Healer { get; set; }
        [AllowNull]
        internal CombatRole? Role { get; set; }
        [AllowNull]
        internal CombatRole? OriginalRole { get; set; }
        [AllowNull]
        internal ImageSource Image { get; set; }
        [AllowNull]
        internal bool? Own { get; set; }
    }
}
