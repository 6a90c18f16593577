/*
 * Records an update's from and to versions in a small JSON file before the installer runs, then
 * checks that record on the next start. Save validates the versions and writes through a temporary
 * file. Complete reads the record, validates it, deletes it and confirms that the running version
 * is the target.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelleVio.Own.App;

internal sealed record UpdateHandoff(string From, string To)
{
    internal void Save(string path)
    {
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        // Writing to a temporary file and moving it over the target avoids leaving a half-written
        // record at path.
        File.Move(temporary, path, overwrite: true);
    }

    internal static bool Complete(string path, Version runningVersion, bool installerSucceeded)
    {
        if (!File.Exists(path)) return false;
        // Files over 4096 bytes are rejected before they are read.
        if (new FileInfo(path).Length > 4096)
            throw new InvalidDataException(Tr.T("Некорректное подтверждение обновления."));
        UpdateHandoff handoff = JsonSerializer.Deserialize<UpdateHandoff>(File.ReadAllText(path))
            ?? throw new InvalidDataException(Tr.T("Пустое подтверждение обновления."));
        handoff.Validate();
        bool succeeded = installerSucceeded && Version.Parse(handoff.To) == runningVersion;
        // The record is deleted before the outcome is reported, so a failed update is not checked
        // again on the next start.
        File.Delete(path);
        if (!succeeded) throw new InvalidDataException(Tr.T("Установка не подтверждена. Повторите обновление."));
        return true;
    }

    private void Validate()
    {
        if (!Version.TryParse(From, out Version? from) || !Version.TryParse(To, out Version? to) ||
            from.Build < 0 || to.Build < 0 || from.Revision >= 0 || to.Revision >= 0 ||
            from.ToString(3) != From || to.ToString(3) != To || to <= from)
        {
            throw new InvalidDataException(Tr.T("Некорректные версии в подтверждении обновления."));
        }
    }

    internal static string InstallerArguments(string installDirectory)
    {
        if (!Path.IsPathFullyQualified(installDirectory) || installDirectory.IndexOfAny(['"', '\r', '\n']) >= 0)
            throw new ArgumentException(Tr.T("Некорректная папка установки."), nameof(installDirectory));
        // For example, "C:\Apps\BelleVio\" yields "/S /AUTOUPDATE /D=C:\Apps\BelleVio".
        return "/S /AUTOUPDATE /D=" + Path.TrimEndingDirectorySeparator(installDirectory);
    }
}
