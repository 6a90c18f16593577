/*
 * Keeps verified installers in per-release subdirectories of a cache root and reuses them instead
 * of downloading again. GetOrDownloadAsync looks for a copy that still verifies, keyed by the
 * version plus the lowercase digest. Otherwise it downloads into a new subdirectory through
 * ReleaseUpdater, and in both cases it tries to leave a release.json receipt beside the installer.
 * PruneConfirmedAsync reads those receipts and deletes directories whose release is not newer than
 * the running version. Paths that pass through links or reparse points are refused throughout.
 */
using System.IO;
using System.Text.Json;

namespace BelleVio.Own.Updates;

/// <summary>
/// Кэш проверенных установщиков. Установщик только
/// загружается и проверяется.
/// </summary>
public static class UpdateCache
{
    /// <summary>
    /// Receipt name that PruneConfirmedAsync depends on; a directory without a receipt is never
    /// pruned.
    /// </summary>
    private const string ReceiptName = "release.json";

    public static async Task<string> GetOrDownloadAsync(
        ReleaseUpdater updater,
        AppRelease release,
        string directory,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        updater.ValidateRelease(release);
        var root = Path.GetFullPath(directory);
        // Checked both before and after creation, so a link at the root or at any ancestor is
        // caught either way.
        RejectLinks(root);
        Directory.CreateDirectory(root);
        RejectLinks(root);
        // The key ties a directory to one version and one digest, for example 1.2.3 followed by a
        // dash and 64 lowercase hex characters; lowercasing gives both digest spellings one
        // directory.
        var key = release.Version + "-" + release.Installer.Sha256.ToLowerInvariant();
        var name = "BelleVioIndependent-Setup-" + release.Version + ".exe";
        // The exact key directory sorts first because false orders before true, and at most 128
        // directories are scanned.
        foreach (var entry in Directory.EnumerateDirectories(root)
            .OrderBy(path => Path.GetFileName(path) != key).Take(128))
        {
            var leaf = Path.GetFileName(entry);
            // Candidates are the key itself, key names with a suffix created after a name clash,
            // and any 32-hex-digit name; other directories are skipped.
            if (leaf != key && !leaf.StartsWith(key + "-", StringComparison.Ordinal)
                && (leaf.Length != 32 || !leaf.All(Uri.IsHexDigit)))
            {
                continue;
            }
            var candidate = Path.Combine(entry, name);
            try
            {
                RejectLinks(entry);
                if (!File.Exists(candidate))
                {
                    continue;
                }
                // A cached copy is returned only after the full size, SHA-256 and PE checks; any
                // caught failure moves on to the next candidate.
                await updater.ValidateDownloadedAsync(release, candidate, cancellation)
                    .ConfigureAwait(false);
                // A receipt that cannot be written does not prevent reuse of the verified
                // installer.
                try { Remember(entry, release, name); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                progress?.Report(new UpdateDownloadProgress(
                    UpdateDownloadPhase.Ready, release.Installer.Bytes,
                    release.Installer.Bytes));
                return candidate;
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (UnauthorizedAccessException) { }
        }

        var target = Path.Combine(root, key);
        // If the key name is taken, for example by a copy that failed verification, a random
        // suffix gives a fresh directory that the scan above still matches by its key prefix.
        if (Path.Exists(target) || new DirectoryInfo(target).LinkTarget is not null)
        {
            target = target + "-" + Guid.NewGuid().ToString("N");
        }
        RejectLinks(target);
        Directory.CreateDirectory(target);
        RejectLinks(target);
        var result = await updater.DownloadAsync(
            release, target, progress, cancellation).ConfigureAwait(false);
        try { Remember(target, release, name); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return result;
    }

    public static async Task<int> PruneConfirmedAsync(
        ReleaseUpdater updater,
        string directory,
        Version runningVersion,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var root = Path.GetFullPath(directory);
        RejectLinks(root);
        if (!Directory.Exists(root))
        {
            return 0;
        }
        var removed = 0;
        // At most 128 directories are examined per call, and a caught failure in one directory
        // only skips that directory.
        foreach (var entry in Directory.EnumerateDirectories(root).Take(128))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                RejectLinks(entry);
                var receipt = Path.Combine(entry, ReceiptName);
                RejectLinks(receipt);
                // Receipts over 64 KiB are ignored.
                if (!File.Exists(receipt) || new FileInfo(receipt).Length > 64L * 1024)
                {
                    continue;
                }
                var json = await File.ReadAllTextAsync(receipt, cancellation)
                    .ConfigureAwait(false);
                var release = JsonSerializer.Deserialize<AppRelease>(json);
                // Only releases at or below the running version qualify; the receipt's version
                // must parse and the release must validate.
                if (release is null || !Version.TryParse(release.Version, out var version)
                    || version > runningVersion)
                {
                    continue;
                }
                updater.ValidateRelease(release);
                var name = "BelleVioIndependent-Setup-" + release.Version + ".exe";
                // A directory that holds anything besides the installer and its receipt is left
                // alone, so it is empty once both files are deleted.
                if (Directory.EnumerateFileSystemEntries(entry)
                    .Any(path => Path.GetFileName(path) != name && Path.GetFileName(path) != ReceiptName))
                {
                    continue;
                }
                var installer = Path.Combine(entry, name);
                // Prune is allowed only after full cryptographic retained proof.
                await updater.ValidateDownloadedAsync(release, installer, cancellation)
                    .ConfigureAwait(false);
                // Links are checked again just before anything is deleted.
                RejectLinks(entry);
                RejectLinks(installer);
                RejectLinks(receipt);
                File.Delete(installer);
                File.Delete(receipt);
                Directory.Delete(entry);
                removed++;
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
        }
        return removed;
    }

    /// <summary>
    /// Returns without writing if any entry other than the installer, including an existing
    /// receipt, is present. CreateNew still throws if a receipt appears in the meantime.
    /// </summary>
    private static void Remember(string directory, AppRelease release, string installerName)
    {
        if (Directory.EnumerateFileSystemEntries(directory)
            .Any(path => Path.GetFileName(path) != installerName))
        {
            return;
        }
        using var stream = new FileStream(
            Path.Combine(directory, ReceiptName), FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, release);
        stream.Flush(true);
    }

    /// <summary>
    /// Walks from the full path up to the filesystem root. A link or reparse point at any existing
    /// level throws IOException, while levels that do not exist pass.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if (info.LinkTarget is not null
                || (Path.Exists(current)
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0))
            {
                throw new IOException(
                    "Каталог обновлений не может проходить через ссылку или reparse point.");
            }
        }
    }
}
