/*
 * Holds the app's user preferences in one mutable object whose properties start at fixed defaults:
 * collections empty, most strings empty and most toggles on. Per-item data sits in string-keyed
 * dictionaries, with saved overlay profiles as OverlayProfile records, reminder choices as
 * ReminderPreference records and per-widget size, placement and screen as WidgetState objects.
 */
using System.Collections.Generic;

namespace BelleVio.Own.App;

/// <summary>
/// Immutable bundle of the five overlay values that UserSettings also keeps as separate top-level
/// properties (columns, scale, layout, width, height), stored per name in OverlayProfiles.
/// </summary>
public sealed record OverlayProfile(
    OverlayColumns Columns,
    double Scale,
    OverlayLayout Layout,
    double Width,
    double Height);

public sealed class UserSettings
{
    public string DataRoot { get; set; } = "";
    public string Adapter { get; set; } = "";
    public bool AutoUpdate { get; set; } = true;
    public bool AutoStartCapture { get; set; } = true;
    public bool NcProfiles { get; set; } = true;
    public bool BossCommentary { get; set; } = true;
    public CommentaryTone CommentaryTone { get; set; } = CommentaryTone.Banter;
    public bool CommentarySound { get; set; } = true;
    public CommentaryFrequency CommentaryFrequency { get; set; } = CommentaryFrequency.Normal;
    public bool CommentaryPauseReactions { get; set; } = true;
    public bool CommentaryLiveComparison { get; set; } = true;
    public string[] RecentCommentaryIds { get; set; } = [];
    public string[] RecentCommentaryArt { get; set; } = [];
    public string CaptureRegion { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public double BackgroundAlpha { get; set; } = 0.32;
    public double OverlayWidth { get; set; } = 420;
    public double OverlayHeight { get; set; } = 540;
    public double OverlayScale { get; set; } = 1.0;
    public double CubeGuideOffsetX { get; set; } = 0;
    public double CubeGuideOffsetY { get; set; } = -100;
    public double CubeCameraDegreesPerCount { get; set; } = 0;
    /// <summary>
    /// These are flags joined with bitwise OR, so both the Total and Share columns start selected.
    /// </summary>
    public OverlayColumns OverlayColumns { get; set; } = OverlayColumns.Total | OverlayColumns.Share;
    public bool HoverControls { get; set; } = true;
    public bool FadeOutOfCombat { get; set; } = true;
    public bool HideTimersInCombat { get; set; } = true;
    public string PanelTheme { get; set; } = "gold";
    /// <summary>
    /// With no initializer, the layout starts at the enum's default (zero) value, as
    /// CommentaryDutyPreference and Metric do below.
    /// </summary>
    public OverlayLayout OverlayLayout { get; set; }
    public string ActiveProfile { get; set; } = "";
    public Dictionary<string, double[]> OverlayPlacements { get; set; } = [];
    public string OverlayScreen { get; set; } = "";
    public double Volume { get; set; } = 0.5;
    public string BossFeedServer { get; set; } = "";
    public bool BossFeedAlerts { get; set; } = true;
    public Dictionary<string, ReminderPreference> Reminders { get; set; } = [];
    public Dictionary<string, ReminderPhaseMarks> CalendarReminderMarks { get; set; } = [];
    public BossFeedAlertState[] BossFeedAlertStates { get; set; } = [];
    public BossReminderRule[] BossReminders { get; set; } = [];
    public CommentaryDuty CommentaryDutyPreference { get; set; }
    public KnownActor LastOwnCharacter { get; set; }
    public Dictionary<string, CalendarReminderDraft> CalendarReminderDrafts { get; set; } = [];
    public bool FocusTarget { get; set; }
    public bool AutoProfile { get; set; }
    public Dictionary<string, int> BossTimeLimits { get; set; } = [];
    public BossReminderDraft? BossReminderDraft { get; set; }
    public Dictionary<string, string> Hotkeys { get; set; } = [];
    /// <summary>
    /// Nullable, so an unset value (null) can be told apart from an explicit false.
    /// </summary>
    public bool? WelcomeDone { get; set; }
    public Dictionary<string, OverlayProfile> OverlayProfiles { get; set; } = [];
    public string DiscordWebhook { get; set; } = "";
    public Dictionary<string, WidgetState> Widgets { get; set; } = [];
    public int CaptureSetupVersion { get; set; }
    public bool CompactRows { get; set; }
    public bool MeterCollapsed { get; set; }
    /// <summary>
    /// Unlike the other string settings, Language has no initializer and starts as null rather than
    /// a string value.
    /// </summary>
    public string Language { get; set; }
    public MeterMetric Metric { get; set; }
    public bool TimersExpanded { get; set; }
}

/// <summary>
/// UtcMinutesOfDay is null when a caller passes only the first two arguments, so code reading it
/// has to handle a missing array.
/// </summary>
public sealed record ReminderPreference(bool Enabled, int LeadMinutes, int[] UtcMinutesOfDay = null);

/// <summary>
/// Per-widget state kept in the Widgets dictionary, repeating the top-level overlay pattern of a
/// placement map and a screen name for each widget.
/// </summary>
public sealed class WidgetState
{
    public bool Enabled { get; set; }
    public double Width { get; set; }
    public Dictionary<string, double[]> Placements { get; set; } = new();
    public string Screen { get; set; } = "";
}
