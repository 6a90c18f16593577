/*
 * Fetches a JSON release catalog over HTTPS, validates it strictly, and downloads and verifies the
 * installer it names. CheckAsync reads at most 64 KiB of the feed, rejects repeated JSON fields,
 * deserializes the feed into AppRelease and runs Validate. DownloadAsync validates the release
 * again and streams the installer into a randomly named temporary file in the target directory. It
 * checks the length, SHA-256 and PE headers, and only then moves the file to its final name. Every
 * response must come from the feed's host and port over HTTPS, and the installer path must be
 * exactly /downloads/ plus a file name built from the version. ValidateDownloadedAsync runs the
 * same file checks on an installer already on disk.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleVio.Own.Updates;

/// <summary>
/// Проверяет каталог обновлений и загружает установщик
/// во временный файл с проверкой размера, SHA-256 и PE-структуры.
/// Установщик только скачивается и проверяется здесь.
/// </summary>
public sealed class ReleaseUpdater
{
    /// <summary>
    /// Size cap for the feed; CheckAsync reads one byte past it, so an oversized body is detected
    /// rather than silently truncated.
    /// </summary>
    public const int MaximumFeedBytes = 64 * 1024;
    /// <summary>
    /// Upper bound for Installer.Bytes accepted by Validate: 256 MiB, that is 268,435,456 bytes.
    /// </summary>
    public const long MaximumInstallerBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Shared deserialization options: camelCase names, at most 8 levels of nesting, and any JSON
    /// property with no matching member makes deserialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly HttpClient _client;
    private readonly Uri _feed;

    public ReleaseUpdater(HttpClient client, Uri? feed = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
        // A null feed falls back to ProductInfo.FeedUri; either way the constructor throws
        // InvalidDataException unless the URI passes ValidateFeed.
        _feed = feed ?? ProductInfo.FeedUri;
        ValidateFeed(_feed);
    }

    public async Task<AppRelease> CheckAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The linked source applies the client's Timeout as one deadline over both the request and
        // the body read that follows ResponseHeadersRead.
        using var deadline = Deadline(cancellation);
        var token = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Get, _feed);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        ValidateResponse(response);
        // A declared Content-Length over the cap is rejected early; when no length is declared,
        // the bounded read below enforces the limit.
        if (response.Content.Headers.ContentLength is > MaximumFeedBytes)
        {
            throw new InvalidDataException("Каталог обновления превышает 64 КиБ.");
        }
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // One extra byte of room: a feed of exactly 65,536 bytes leaves count at 65,536 and
        // passes, while a longer one reaches 65,537 and is rejected.
        var buffer = new byte[MaximumFeedBytes + 1];
        var count = 0;
        // ReadAsync may return fewer bytes than requested, so the loop keeps reading until end of
        // stream or until the buffer is full.
        while (count < buffer.Length)
        {
            var read = await source.ReadAsync(
                buffer.AsMemory(count), token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            count += read;
        }
        if (count > MaximumFeedBytes)
        {
            throw new InvalidDataException("Каталог обновления превышает 64 КиБ.");
        }
        AppRelease release;
        try
        {
            using var document = JsonDocument.Parse(
                buffer.AsMemory(0, count),
                new JsonDocumentOptions { MaxDepth = 8 });
            // Any object that repeats a property name, at any depth, is rejected before the
            // document is mapped onto AppRelease.
            RejectDuplicates(document.RootElement);
            release = document.RootElement.Deserialize<AppRelease>(Json)
                ?? throw new InvalidDataException("Пустой каталог обновления.");
        }
        catch (JsonException exception)
        {
            // Parse and mapping failures are rethrown as InvalidDataException, so callers get the
            // same exception type as for other malformed catalog content.
            throw new InvalidDataException("Некорректный JSON каталога обновления.", exception);
        }
        Validate(release, _feed);
        // Checked again after parsing and validation, so a deadline that expired meanwhile
        // surfaces as cancellation instead of a result.
        token.ThrowIfCancellationRequested();
        return release;
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule and returns normally only when the
    /// release is acceptable for the given feed.
    /// </summary>
    public static void Validate(AppRelease release, Uri feed)
    {
        ValidateFeed(feed);
        // The release date must lie between the Unix epoch and one day past the current UTC time.
        // Notes must be 1 to 32 non-blank entries, each at most 1024 characters with no NUL, and
        // at most 8192 characters in total.
        if (release is null
            || release.Schema != 1
            || release.Product != "bellevio-independent"
            || release.Channel is not ("preview" or "stable")
            || release.ReleasedAt < DateTimeOffset.UnixEpoch
            || release.ReleasedAt > DateTimeOffset.UtcNow.AddDays(1)
            || release.Notes is null
            || release.Notes.Length is < 1 or > 32
            || release.Notes.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 1024 || n.Contains('\0'))
            || release.Notes.Sum(n => n.Length) > 8192
            || release.Installer is null)
        {
            throw new InvalidDataException("Некорректные метаданные обновления.");
        }
        // Called only for its exceptions: the version must be canonical major.minor.patch before
        // it is used to build the installer file name.
        CanonicalVersion(release.Version);
        var installer = release.Installer;
        // The digest must be exactly 64 hex characters in either case; Convert.FromHexString later
        // turns it into 32 bytes.
        if (installer.Bytes < 1
            || installer.Bytes > MaximumInstallerBytes
            || installer.Sha256 is not { Length: 64 } digest
            || !digest.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))
        {
            throw new InvalidDataException("Некорректный размер или SHA-256 установщика.");
        }
        if (!Uri.TryCreate(installer.Url, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("Некорректный адрес установщика.");
        }
        ValidateInstallerUri(uri, release.Version, feed);
    }

    public static bool IsNewer(AppRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        // Compares by System.Version ordering, so 1.10.0 is newer than 1.9.0; a non-canonical
        // version throws rather than returning false.
        return CanonicalVersion(release.Version) > ProductInfo.Version;
    }

    /// <summary>
    /// Lets UpdateCache validate against this instance's feed without having access to the feed
    /// URI.
    /// </summary>
    internal void ValidateRelease(AppRelease release) => Validate(release, _feed);

    public Task<string> DownloadAsync(AppRelease release, string directory, CancellationToken cancellation)
        => DownloadAsync(release, directory, null, cancellation);

    public async Task<string> DownloadAsync(
        AppRelease release,
        string directory,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Validated here as well, because the caller may pass a release that did not come from
        // CheckAsync.
        Validate(release, _feed);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Нужен каталог загрузки.", nameof(directory));
        }
        var fileName = InstallerName(release.Version);
        var root = Path.GetFullPath(directory);
        var destination = Path.Combine(root, fileName);
        // Refuses to overwrite: any existing file, directory or link at the final name fails the
        // call before a request is sent.
        if (File.Exists(destination) || Directory.Exists(destination)
            || new FileInfo(destination).LinkTarget is not null)
        {
            throw new IOException("Файл установщика уже существует; он не будет перезаписан.");
        }
        using var deadline = Deadline(cancellation);
        var token = deadline.Token;
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(release.Installer.Url));
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        using var response = await _client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        ValidateResponse(response);
        // RequestMessage.RequestUri holds the URI of the final request, so a redirect to another
        // origin or another path is rejected.
        ValidateInstallerUri(response.RequestMessage!.RequestUri!, release.Version, _feed);
        // A missing Content-Length is allowed; the streaming loop still enforces the exact byte
        // count.
        if (response.Content.Headers.ContentLength is { } announced
            && announced != release.Installer.Bytes)
        {
            throw new InvalidDataException("Размер ответа не совпадает с каталогом обновления.");
        }
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The directory is created only after the response has passed its checks, so a rejected
        // response creates neither a directory nor a file.
        Directory.CreateDirectory(root);
        // A random name in the same directory as the destination, so the final File.Move stays on
        // one volume.
        var temporary = Path.Combine(root, $".{fileName}.{Guid.NewGuid():N}.download");
        // owned is true only while the temporary file exists and has not yet been moved; the
        // finally block deletes the file in that state, whatever exception occurs.
        var owned = false;
        var lastPercent = -1;
        var lastBytes = 0L;
        var lastReport = Stopwatch.GetTimestamp();
        // Forced reports bypass the throttle, so every phase change is delivered.
        Report(UpdateDownloadPhase.Downloading, 0, true);
        try
        {
            // CreateNew throws if the name already exists, and owned is set only after the open
            // succeeds, so a failed open never deletes another file.
            await using (var file = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 64 * 1024, useAsync: true))
            {
                owned = true;
                var buffer = new byte[64 * 1024];
                long written = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    // Fails as soon as the stream would pass the catalog size, before the excess
                    // bytes are written.
                    if (written + read > release.Installer.Bytes)
                    {
                        throw new InvalidDataException(
                            "Установщик превышает объявленный размер.");
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    written += read;
                    Report(UpdateDownloadPhase.Downloading, written);
                }
                // A short stream is rejected too: 1,000 received bytes against 1,024 declared
                // fails here.
                if (written != release.Installer.Bytes)
                {
                    throw new InvalidDataException("Установщик загружен не полностью.");
                }
                Report(UpdateDownloadPhase.Verifying, written, true);
                // Flushes the written bytes before the same stream is rewound and reread for the
                // hash and PE checks.
                await file.FlushAsync(token).ConfigureAwait(false);
                await ValidateInstallerFile(file, release.Installer, token).ConfigureAwait(false);
                // Flush(true) asks the OS to write the verified bytes to disk before the file is
                // renamed into place.
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // File.Move without overwrite throws if the destination appeared in the meantime;
            // owned is still true then, so the temporary file is deleted.
            File.Move(temporary, destination);
            owned = false;
            Report(UpdateDownloadPhase.Ready, release.Installer.Bytes, true);
            return destination;
        }
        finally
        {
            if (owned)
            {
                File.Delete(temporary);
            }
        }

        // Local throttle that uses lastPercent, lastBytes and lastReport captured from
        // DownloadAsync. An unforced report is dropped when the percentage is unchanged and either
        // fewer than 64 KiB arrived or less than 100 ms passed since the last report.
        void Report(UpdateDownloadPhase phase, long received, bool force = false)
        {
            if (progress is null)
            {
                return;
            }
            var next = new UpdateDownloadProgress(
                phase, received, release.Installer.Bytes);
            var now = Stopwatch.GetTimestamp();
            if (!force
                && next.Percent == lastPercent
                && (received - lastBytes < 64 * 1024
                    || Stopwatch.GetElapsedTime(lastReport, now)
                        < TimeSpan.FromMilliseconds(100)))
            {
                return;
            }
            progress.Report(next);
            lastPercent = next.Percent;
            lastBytes = received;
            lastReport = now;
        }
    }

    public async Task ValidateDownloadedAsync(
        AppRelease release,
        string path,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        Validate(release, _feed);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        // Both symbolic links and other reparse points at the path are refused before the file is
        // opened.
        if (info.LinkTarget is not null
            || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(
                "Сохранённый установщик не может быть символической ссылкой или reparse point.");
        }
        // FileShare.Read lets other readers open the file but blocks writers while it is being
        // checked.
        await using var file = new FileStream(
            full, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await ValidateInstallerFile(file, release.Installer, cancellation).ConfigureAwait(false);
    }

    private static async Task ValidateInstallerFile(
        FileStream file,
        ReleaseInstaller installer,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Early length check; the loop below also catches a file that grows or shrinks while it is
        // being hashed.
        if (file.Length != installer.Bytes)
        {
            throw new InvalidDataException(
                "Размер сохранённого установщика не совпадает с каталогом обновления.");
        }
        file.Position = 0;
        var buffer = new byte[64 * 1024];
        long readBytes = 0;
        using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        while (true)
        {
            // Requests at most one byte beyond the expected length, so growth is noticed without
            // hashing extra data; with 10 bytes expected and none read yet, wanted is 11.
            var wanted = (int)Math.Min(buffer.Length, installer.Bytes - readBytes + 1);
            var read = await file.ReadAsync(
                buffer.AsMemory(0, wanted), cancellation).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            readBytes += read;
            if (readBytes > installer.Bytes)
            {
                throw new InvalidDataException(
                    "Размер сохранённого установщика изменился во время проверки.");
            }
            digest.AppendData(buffer, 0, read);
        }
        // Catches a file that shrank: the stream ended before reaching the expected length, or the
        // length changed after reading.
        if (readBytes != installer.Bytes || file.Length != installer.Bytes)
        {
            throw new InvalidDataException(
                "Размер сохранённого установщика изменился во время проверки.");
        }
        var expected = Convert.FromHexString(installer.Sha256);
        // FixedTimeEquals compares the two 32-byte digests in full, without stopping at the first
        // difference.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            digest.GetHashAndReset(), expected))
        {
            throw new InvalidDataException(
                "SHA-256 установщика не совпадает с каталогом обновления.");
        }
        // Runs only after the hash matches; ValidatePe sets the stream position itself.
        await ValidatePe(file, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The caller owns and disposes the returned source; an infinite client timeout adds no
    /// deadline, leaving only the caller's token.
    /// </summary>
    private CancellationTokenSource Deadline(CancellationToken cancellation)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        if (_client.Timeout != Timeout.InfiniteTimeSpan)
        {
            source.CancelAfter(_client.Timeout);
        }
        return source;
    }

    /// <summary>
    /// Throws HttpRequestException on a non-success status. Throws InvalidDataException when the
    /// final request left the feed origin or the body is declared as HTML; a missing content type
    /// is accepted.
    /// </summary>
    private void ValidateResponse(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        var final = response.RequestMessage?.RequestUri;
        if (final is null || !SameOrigin(final, _feed))
        {
            throw new InvalidDataException("Ответ обновления пришёл с другого origin.");
        }
        var type = response.Content.Headers.ContentType?.MediaType;
        if (type is not null
            && (type.Equals("text/html", StringComparison.OrdinalIgnoreCase)
                || type.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Вместо обновления получена HTML-страница.");
        }
    }

    /// <summary>
    /// Requires an absolute HTTPS URI with no user info, query or fragment; a null feed is rejected
    /// here too.
    /// </summary>
    private static void ValidateFeed(Uri feed)
    {
        if (feed is null
            || !feed.IsAbsoluteUri
            || feed.Scheme != Uri.UriSchemeHttps
            || feed.UserInfo.Length != 0
            || feed.Query.Length != 0
            || feed.Fragment.Length != 0)
        {
            throw new InvalidDataException(
                "Каталог обновления должен иметь HTTPS-адрес без credentials, query или fragment.");
        }
    }

    /// <summary>
    /// Same origin means HTTPS, no user info, the same port and the same IDN host compared
    /// case-insensitively; the path is not compared.
    /// </summary>
    private static bool SameOrigin(Uri uri, Uri feed)
        => uri.IsAbsoluteUri
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.UserInfo.Length == 0
           && uri.Port == feed.Port
           && uri.IdnHost.Equals(feed.IdnHost, StringComparison.OrdinalIgnoreCase);

    private static void ValidateInstallerUri(Uri uri, string version, Uri feed)
    {
        // For version 1.2.3 the only accepted path is
        // /downloads/BelleVioIndependent-Setup-1.2.3.exe on the feed's host and port.
        if (!SameOrigin(uri, feed)
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.AbsolutePath != "/downloads/" + InstallerName(version))
        {
            throw new InvalidDataException(
                "Установщик должен иметь доверенный HTTPS-адрес и точное имя версии.");
        }
    }

    private static string InstallerName(string version)
        => "BelleVioIndependent-Setup-" + version + ".exe";

    /// <summary>
    /// The length range 5 to 17 spans 0.0.0 up to 65535.65535.65535. Leading zeros, signs and extra
    /// parts are rejected, so each version has exactly one spelling and one installer name.
    /// </summary>
    private static Version CanonicalVersion(string? text)
    {
        if (text is not { Length: >= 5 and <= 17 })
        {
            throw new InvalidDataException("Нужна каноническая версия major.minor.patch.");
        }
        var parts = text.Split('.');
        if (parts.Length != 3 || parts.Any(static p => p.Length is < 1 or > 5
            || p.Length > 1 && p[0] == '0' || !p.All(static c => c is >= '0' and <= '9')))
        {
            throw new InvalidDataException("Нужна каноническая версия major.minor.patch.");
        }
        var components = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None allows digits only; five digits can reach 99999, so values above
            // 65535 are rejected separately.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture,
                out components[i]) || components[i] > 65535)
            {
                throw new InvalidDataException("Компонент версии превышает 65535.");
            }
        }
        return new Version(components[0], components[1], components[2]);
    }

    /// <summary>
    /// Walks objects and arrays recursively and compares names ordinally, so names that differ only
    /// in case do not count as duplicates.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("Каталог обновления содержит повторные JSON-поля.");
                }
                RejectDuplicates(property.Value);
            }
            return;
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                RejectDuplicates(item);
            }
        }
    }

    /// <summary>
    /// Reads the DOS header, the PE signature with the COFF header, the optional header and each
    /// section header in order. It throws InvalidDataException at the first inconsistency; section
    /// contents are not read.
    /// </summary>
    private static async Task ValidatePe(FileStream file, CancellationToken cancellation)
    {
        if (file.Length < 64)
        {
            throw new InvalidDataException("Установщик не содержит заголовок MZ.");
        }
        file.Position = 0;
        var dos = new byte[64];
        await file.ReadExactlyAsync(dos, cancellation).ConfigureAwait(false);
        // The last four bytes of the DOS header hold the file offset of the PE signature, which
        // must lie past those 64 bytes with 24 more bytes available.
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(dos.AsSpan(60));
        if (dos[0] != 'M' || dos[1] != 'Z' || offset < 64UL || offset + 24UL > (ulong)file.Length)
        {
            throw new InvalidDataException("Некорректный заголовок MZ/PE установщика.");
        }
        file.Position = offset;
        var coff = new byte[24];
        await file.ReadExactlyAsync(coff, cancellation).ConfigureAwait(false);
        // The 24 bytes are the 4-byte PE signature followed by the 20-byte COFF header, hence the
        // fields at offsets 4, 6, 20 and 22.
        var machine = BinaryPrimitives.ReadUInt16LittleEndian(coff.AsSpan(4));
        var sections = BinaryPrimitives.ReadUInt16LittleEndian(coff.AsSpan(6));
        var optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(coff.AsSpan(20));
        var characteristics = BinaryPrimitives.ReadUInt16LittleEndian(coff.AsSpan(22));
        // The data-directory count ends at byte 96 of the optional header for PE32 (machine 0x14C)
        // and at byte 112 for PE32+; minimum - 4 reads that count.
        var minimum = machine == 0x14C ? 96 : 112;
        // End of all headers: signature and COFF header, then the optional header, then 40 bytes
        // per section header. Offset 128, optional size 240 and 5 sections give 592.
        var headerEnd = offset + 24UL + optionalSize + 40UL * sections;
        // Accepts only I386 and AMD64, 1 to 96 sections, the executable-image flag set and the DLL
        // flag clear.
        if (!coff.AsSpan(0, 4).SequenceEqual("PE\0\0"u8)
            || machine is not (0x14C or 0x8664)
            || sections is < 1 or > 96
            || (characteristics & 0x0002) == 0
            || (characteristics & 0x2000) != 0
            || optionalSize < minimum
            || headerEnd > (ulong)file.Length)
        {
            throw new InvalidDataException(
                "Установщик не является поддержанным PE EXE I386/AMD64.");
        }
        var optional = new byte[optionalSize];
        await file.ReadExactlyAsync(optional, cancellation).ConfigureAwait(false);
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(optional);
        var directories = BinaryPrimitives.ReadUInt32LittleEndian(
            optional.AsSpan(minimum - 4));
        // The magic must match the machine, 0x10B with I386 and 0x20B with AMD64, and the declared
        // directories, 8 bytes each, must fit in the optional header.
        if (magic != (machine == 0x14C ? 0x10B : 0x20B)
            || directories > (optionalSize - minimum) / 8)
        {
            throw new InvalidDataException("Некорректный optional PE header установщика.");
        }
        var section = new byte[40];
        // Section headers follow the optional header directly, so the stream is already positioned
        // on the first one.
        for (var index = 0; index < sections; index++)
        {
            await file.ReadExactlyAsync(section, cancellation).ConfigureAwait(false);
            var raw = BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(16));
            var pointer = BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(20));
            // Each section with raw data must start after the headers and end within the file; the
            // sums are computed in ulong, so they cannot overflow.
            if (raw > 0 && ((ulong)pointer < headerEnd || (ulong)pointer + raw > (ulong)file.Length))
            {
                throw new InvalidDataException("PE section выходит за пределы установщика.");
            }
        }
    }
}
