using System.IO;
using System.Text.Json;
using BelleVio.Own.Updates;

namespace BelleVio.Own.App;

/// <summary>The bundled event schedule, data/reminders.json.</summary>
public sealed record ReminderDocument(string Source, ReminderRule[] Rules);

/// <summary>Release notes of the installed version, data/release-notes.json, in the update feed's shape.</summary>
public static class LocalReleaseNotes
{
    /// <summary>Reads and checks the notes as the feed is checked; a file over the feed's size limit is refused.</summary>
    public static AppRelease Read(string path)
    {
        if (new FileInfo(path).Length > ReleaseUpdater.MaximumFeedBytes)
            throw new InvalidDataException(Tr.T("Заметки выпуска слишком большие."));
        var release = JsonSerializer.Deserialize<AppRelease>(File.ReadAllText(path), SettingsStore.Json)
            ?? throw new InvalidDataException(Tr.T("Пустые заметки выпуска."));
        ReleaseUpdater.Validate(release, ProductInfo.FeedUri);
        return release;
    }
}
