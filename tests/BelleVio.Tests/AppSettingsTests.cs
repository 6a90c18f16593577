using System.Globalization;
using System.Text.Json;
using BelleVio.Own;
using BelleVio.Own.App;

namespace BelleVio.Tests;

public class AppSettingsTests : TempFolder
{
    [Fact]
    public void SettingsLoadWithDefaultsAndTrimWhatTheSanitizersRefuse()
    {
        var path = Path.Combine(Folder, "settings.json");
        // A missing file yields the defaults and no notice.
        Assert.True(SettingsStore.LoadFrom(path, out var missing) is { Adapter: "", CaptureSetupVersion: 1 } && missing is null);

        // Every field here is one the sanitizers refuse: a 5000 overlay width, a NaN scale, a mark
        // with an empty key, a null boss reminder, and a draft with a string lead and null times.
        File.WriteAllText(path, "{\"adapter\": \"eth0\", \"overlayWidth\": 5000, \"overlayScale\": \"NaN\","
            + "\"calendarReminderMarks\": {\"\": {}, \"rift\": {}}, \"bossReminders\": [null],"
            + "\"calendarReminderDrafts\": {\"rift\": {\"enabled\": true, \"leadMinutes\": \"5\", \"utcTimes\": null}}}");
        // This file has no captureSetupVersion, and the adapter loads empty. The round-trip test
        // shows a saved file with version 1 keeping its adapter.
        var settings = SettingsStore.LoadFrom(path, out var notice);
        Assert.Equal(("", 1, 1200d), (settings.Adapter, settings.CaptureSetupVersion, settings.OverlayWidth));
        // Only the empty-key mark is dropped. The "rift" mark with an empty body survives.
        Assert.Equal(["rift"], settings.CalendarReminderMarks.Keys);
        Assert.Empty(settings.BossReminders);
        Assert.Empty(settings.CalendarReminderDrafts);
        Assert.NotNull(notice);

        // Unparsable JSON still loads the defaults (width 420) and reports why through the notice.
        File.WriteAllText(path, "{ broken");
        Assert.True(SettingsStore.LoadFrom(path, out var broken) is { OverlayWidth: 420 } && broken!.Contains("Настройки не прочитаны"));
    }

    [Fact]
    public void SavedSettingsLoadBackUnchanged()
    {
        var path = Path.Combine(Folder, "settings.json");
        var settings = new UserSettings { Adapter = "eth0", CaptureSetupVersion = 1, Metric = MeterMetric.Hps,
            OverlayColumns = OverlayColumns.Share | OverlayColumns.Deaths, Hotkeys = { ["Lock"] = "Ctrl+Alt+F9" } };
        SettingsStore.SaveTo(settings, path);

        var loaded = SettingsStore.LoadFrom(path, out var notice);
        Assert.Null(notice);
        // Comparing the serialized forms checks every persisted field, including the Hotkeys
        // dictionary, in one assertion.
        Assert.Equal(JsonSerializer.Serialize(settings, SettingsStore.Json), JsonSerializer.Serialize(loaded, SettingsStore.Json));
    }

    [Fact]
    public void NewSettingsFileFollowsTheSystemLanguageWhileAnOlderFileStaysRussian()
    {
        // XDG_DATA_HOME and the UI culture are process-wide. Both are restored in finally so they
        // cannot leak into other tests.
        var (data, culture) = (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), CultureInfo.CurrentUICulture);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            SettingsStore.Save(SettingsStore.Load(out _));
            Assert.Equal("en", Tr.Resolve(SettingsStore.LoadLanguage()));
            // A file written without a language field stands for an older one, and it resolves to
            // Russian whatever the system culture is.
            File.WriteAllText(Path.Combine(SettingsStore.DirectoryPath, "settings.json"), "{\"adapter\": \"\"}");
            Assert.Equal("ru", Tr.Resolve(SettingsStore.LoadLanguage()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void HotkeysNormaliseFallBackToDefaultsAndRefuseDuplicates()
    {
        // Case, spacing and modifier order are ignored, and the output always lists Ctrl, Alt,
        // Shift in that order. F12 parses to key code 0x7B.
        Assert.True(HotkeyText.TryParse(" shift + ALT+ctrl + f12 ", out var modifiers, out var key, out var normalized));
        Assert.Equal((HotkeyText.Control | HotkeyText.Alt | HotkeyText.Shift, 0x7Bu, "Ctrl+Alt+Shift+F12"), (modifiers, key, normalized));
        // Shift alone is not enough as a modifier, and a repeated modifier is refused.
        Assert.False(HotkeyText.TryParse("Shift+A", out _, out _, out _));
        Assert.False(HotkeyText.TryParse("Ctrl+Ctrl+A", out _, out _, out _));

        // The unparsable Hide binding falls back to its default, Ctrl+Alt+H. The resulting map
        // holds a duplicate, which Validate reports. The defaults alone have none.
        var map = HotkeyText.Effective(new Dictionary<string, string> { ["Reset"] = "alt+ctrl+l", ["Hide"] = "nonsense" });
        Assert.Equal(("Ctrl+Alt+L", "Ctrl+Alt+H"), (map[HotkeyAction.Reset], map[HotkeyAction.Hide]));
        Assert.Contains("назначена и на", HotkeyText.Validate(map));
        Assert.Null(HotkeyText.Validate(HotkeyText.Defaults));
    }

    [Fact]
    public void ShippedReleaseNotesAndScheduleLoad()
    {
        var notesPath = Path.Combine(AppContext.BaseDirectory, "data", "release-notes.json");
        Assert.Equal("1.0.0", LocalReleaseNotes.Read(notesPath).Version);
        var tampered = Path.Combine(Folder, "notes.json");
        // A single changed value in the shipped notes is enough for Read to throw.
        File.WriteAllText(tampered, File.ReadAllText(notesPath).Replace("\"preview\"", "\"nightly\""));
        Assert.Throws<InvalidDataException>(() => LocalReleaseNotes.Read(tampered));

        var schedule = JsonSerializer.Deserialize<ReminderDocument>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "reminders.json")), SettingsStore.Json)!;
        Assert.False(string.IsNullOrWhiteSpace(schedule.Source));
        // 600 minutes of the day is 10:00 UTC. Every rule is forced on at that time, so from 09:00
        // each next start falls one hour later on the same day.
        var rules = schedule.Rules.Select(rule => rule with { Enabled = true, UtcMinutesOfDay = [600] }).ToArray();
        var now = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        var upcoming = new ReminderClock(rules, schedule.Source).Upcoming(now);
        Assert.Equal(rules.Length, upcoming.Length);
        Assert.All(upcoming, entry => Assert.Equal(new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero), entry.StartsAt));
        // The EU boss calendar lists its shipped (template) time as it is.
        var eu = Assert.Single(new ReminderClock(schedule.Rules, schedule.Source).Upcoming(now));
        Assert.True(eu.Rule is { Key: "eu-boss", IsBoss: true } && eu.StartsAt > now);

        // A server id the game reports (1000–2999, as SetOwnCharacter takes it) resolves to exactly one catalogue server.
        var catalog = BossFeedCatalog.Load(Path.Combine(AppContext.BaseDirectory, "data", "boss-feed.json"));
        // Exactly one catalogue server may fall in 1000–2999.
        var server = Assert.Single(catalog.Servers, item => item.GameId is >= 1000 and <= 2999);
        Assert.Same(server, catalog.ResolveServerId(server.GameId));
    }
}
