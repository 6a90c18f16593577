/*
 * Looks up one public character by exact region, server and name through three JSON requests. A
 * server list must confirm the server in the chosen region, and for routes without a shard it also
 * supplies the race. A search must return one complete page with exactly one matching ID. A detail
 * request must then echo that same ID, name, server and region. The Route chosen by SelectRoute
 * sets the origin, prefixes, optional shard and search endpoint, and whether it has a shard
 * decides the query parameters. Ambiguous or absent matches yield null, while malformed responses
 * throw InvalidDataException.
 */
namespace BelleVio.Own;

using BelleVio.Own.Updates;
using System.Globalization;
using System.Text.Json;

/// <summary>A public character; item level is optional and never inferred from combat power.</summary>
public sealed record NcCharacterProfile(string Region, int ServerId, string Name, CombatRole Role, int Level, int CombatPower, string Guild, decimal? ItemLevel, Uri ProfileUrl);

/// <summary>Exact public NC character lookup over HTTPS websites and website result servers.</summary>
public sealed class NcCharacterClient
{
    /// <summary>
    /// ReadAsync checks Content-Length against this cap and also reads one byte past it, so an
    /// oversized body without a length header is still caught.
    /// </summary>
    private const int MaximumBytes = 1048576;
    private readonly HttpClient _client;

    /// <summary>
    /// The client is never disposed here, so the caller keeps ownership of its lifetime.
    /// </summary>
    public NcCharacterClient(HttpClient client) => this._client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// Returns null when the server is not listed for the region, the search is not a single
    /// complete page, no single ID matches, or the profile is missing or disagrees. Bad arguments
    /// or malformed responses throw instead.
    /// </summary>
    public async Task<NcCharacterProfile?> LookupAsync(string region, int serverId, string name, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Selecting the route first means an unknown region is reported before the server ID and
        // name are checked.
        var route = SelectRoute(region);
        if (serverId <= 0 || serverId > 65535) throw new ArgumentOutOfRangeException(nameof(serverId));
        // Names with surrounding whitespace or control characters are rejected because the search
        // rows and the profile are later compared to this exact string with ordinal equality.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name != name.Trim() || name.Any(char.IsControl)) throw new ArgumentException("An exact character name of 1–128 characters is required.", nameof(name));
        // Sharded routes read the server list under the en-us prefix and pass the shard as the
        // region parameter. Unsharded routes use their own prefix and send only the language.
        var shared = new List<(string, string)> { ("lang", route.Lang) }; if (route.Shard is not null) shared.Add(("region", route.Shard)); var serversPrefix = route.Shard is null ? route.Prefix : "/en-us";
        using var servers = await ReadAsync(Url(route.Origin + serversPrefix + "/api/gameinfo/servers", shared), cancellation).ConfigureAwait(false); RequireObject(servers.RootElement);
        int? race = null;
        foreach (var server in RequireArray(servers.RootElement, "serverList", 512).EnumerateArray())
        {
            RequireObject(server);
            if (Integer(server, "serverId", 1, 65535) != serverId || !MatchesRegion(server, route)) continue;
            // Only unsharded routes send the race to the search, so they must report a raceId of 1
            // or 2. Sharded routes record 0, which is never sent.
            int raceId = route.Shard is null ? Integer(server, "raceId", 1, 2) : 0;
            // Several matching entries are allowed only if they agree. For example, two entries
            // for server 12 with raceId 1 and 2 throw.
            if (race is not null && race.Value != raceId) throw new InvalidDataException("The server has conflicting race metadata.");
            race = raceId;
        }
        // A null race means no listed entry matched both the server ID and the region.
        if (race is null) return null;
        // A size of 200 equals the largest list accepted below, so a single page can hold every
        // result.
        var search = new List<(string, string)> { ("keyword", name), ("page", "1"), ("size", "200"), ("serverId", serverId.ToString(CultureInfo.InvariantCulture)) };
        if (route.Shard is not null) { search.Add(("region", route.Shard)); search.Add(("localeInfo", "en-US")); } else { search.Add(("race", race.Value.ToString(CultureInfo.InvariantCulture))); search.Add(("lang", "en")); }
        using var results = await ReadAsync(Url(route.Search, search), cancellation).ConfigureAwait(false); RequireObject(results.RootElement);
        var rows = RequireArray(results.RootElement, "list", 200);
        if (!results.RootElement.TryGetProperty("pagination", out var page)) throw new InvalidDataException("Search pagination is missing.");
        RequireObject(page);
        if (Integer(page, "page", 1, int.MaxValue) != 1) throw new InvalidDataException("Search returned a different page.");
        int pageSize = Integer(page, "size", 1, 200); int total = Integer(page, "total", 0, int.MaxValue); int endPage = Integer(page, "endPage", 0, int.MaxValue);
        if (rows.GetArrayLength() > pageSize || total < rows.GetArrayLength()) throw new InvalidDataException("Search pagination is inconsistent.");
        // When there is more than one page, or the total differs from the rows returned, the match
        // cannot be shown to be unique. For example, a total of 201 with 200 rows returns null.
        if (endPage > 1 || total != rows.GetArrayLength()) return null; // No partial-page exactness.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Search names may carry strong highlight tags, so those are stripped before comparing.
        // With requireGlobal set, a sharded route rejects any row that has no region. IDs are
        // collected after CharacterId unescapes them, so two encodings of one ID count once.
        foreach (var value in rows.EnumerateArray()) { RequireObject(value); if (Text(value, "name", 256).Replace("<strong>", "", StringComparison.Ordinal).Replace("</strong>", "", StringComparison.Ordinal) == name && Integer(value, "serverId", 1, 65535) == serverId && MatchesRegion(value, route, requireGlobal: true)) ids.Add(CharacterId(Text(value, "characterId", 1536))); }
        if (ids.Count != 1) return null;
        var expectedId = ids.Single();
        // Starts from the shared language and region parameters and adds the server and the
        // unescaped ID.
        var info = new List<(string, string)>(shared) { ("serverId", serverId.ToString(CultureInfo.InvariantCulture)), ("characterId", expectedId) };
        using var detail = await ReadAsync(Url(route.Origin + route.Prefix + "/api/character/info", info), cancellation).ConfigureAwait(false); RequireObject(detail.RootElement);
        if (!detail.RootElement.TryGetProperty("profile", out var profile)) throw new InvalidDataException("The character profile is missing.");
        // A null profile means not found, while an absent profile property is treated as
        // malformed.
        if (profile.ValueKind == JsonValueKind.Null) return null;
        RequireObject(profile);
        var actualId = Text(profile, "characterId", 1536);
        if (actualId.Length == 0) return null;
        // The profile must repeat the searched ID, exact name, server and region, or the lookup
        // returns null.
        if (CharacterId(actualId) != expectedId || Text(profile, "characterName", 128) != name || Integer(profile, "serverId", 1, 65535) != serverId || !MatchesRegion(profile, route)) return null;
        var role = ClassRole(Text(profile, "className", 64));
        int level = Integer(profile, "characterLevel", 1, 1000);
        int power = Integer(profile, "combatPower", 0, int.MaxValue);
        // The guild value is read from the regionName field.
        string guild = Text(profile, "regionName", 256);
        decimal? itemLevel = null;
        if (detail.RootElement.TryGetProperty("stat", out var stat) && stat.ValueKind != JsonValueKind.Null)
        {
            RequireObject(stat);
            // The statList is optional, but when it is present it is fully validated.
            if (stat.TryGetProperty("statList", out _))
                foreach (var value in RequireArray(stat, "statList", 256).EnumerateArray())
                {
                    RequireObject(value);
                    if (Text(value, "type", 128) == "ItemLevel")
                    {
                        // Only one ItemLevel entry is allowed, and its value must be a number from
                        // 0 to 1,000,000. A second entry throws.
                        if (itemLevel is not null || !value.TryGetProperty("value", out var number) || number.ValueKind != JsonValueKind.Number || !number.TryGetDecimal(out var decimalNumber) || decimalNumber < 0 || decimalNumber > 1_000_000) throw new InvalidDataException("Invalid or duplicate item-level statistic.");
                        itemLevel = decimalNumber;
                    }
                }
        }
        var pathPrefix = route.Shard is null ? route.Prefix : "/en-us";
        // The ID is escaped as a path segment because it may contain slash, plus or equals
        // characters.
        var relative = pathPrefix + "/characters/" + serverId.ToString(CultureInfo.InvariantCulture) + "/" + Uri.EscapeDataString(expectedId);
        // The profile link carries the region query only on sharded routes.
        return new NcCharacterProfile(route.Region, serverId, name, role, level, power, guild, itemLevel, Url(route.Origin + relative, route.Shard is null ? [] : [("region", route.Shard)]));
    }

    private async Task<JsonDocument> ReadAsync(Uri uri, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("BelleVio/" + ProductInfo.VersionText); request.Headers.Accept.Add(new("application/json"));
        // ResponseHeadersRead lets the redirect, status, media type and length checks run before
        // the body is downloaded.
        using var response = await this._client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // These endpoints do not use redirects. Accepting one would let a site
        // send this client to a different localhost or RFC1918 server.
        if (response.RequestMessage?.RequestUri != uri) throw new InvalidDataException("The NC API redirected or returned an unexpected request URI.");
        response.EnsureSuccessStatusCode();
        var media = response.Content.Headers.ContentType?.MediaType;
        if (media is null || (!media.Equals("application/json", StringComparison.OrdinalIgnoreCase) && !media.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The NC API response is not JSON.");
        // The declared length is only a quick reject, since the header may be absent; the read
        // loop below enforces the cap itself.
        if (response.Content.Headers.ContentLength is > MaximumBytes) throw new InvalidDataException("The NC API response exceeds 1 MiB.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // The buffer is one byte larger than the cap, so filling it completely proves the body is
        // oversized.
        var bytes = new byte[MaximumBytes + 1]; int count = 0;
        while (count < bytes.Length) { int read = await stream.ReadAsync(bytes.AsMemory(count), cancellation).ConfigureAwait(false); if (read == 0) break; count += read; }
        cancellation.ThrowIfCancellationRequested(); if (count > MaximumBytes) throw new InvalidDataException("The NC API response exceeds 1 MiB.");
        // Nesting is capped at 16 levels, and a parse failure is rethrown as InvalidDataException
        // so callers see a single error type.
        try { return JsonDocument.Parse(bytes.AsMemory(0, count), new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException e) { throw new InvalidDataException("The NC API response contains invalid JSON.", e); }
    }

    /// <summary>
    /// The region is matched without regard to case, and null falls to the error case. SA uses the
    /// shard la, and both ASIA and JP use the shard as.
    /// </summary>
    private static Route SelectRoute(string region) => (region ?? "").ToUpperInvariant() switch
    {
        "EU" => Global("EU", "eu"), "NAE" => Global("NAE", "nae"), "NAW" => Global("NAW", "naw"),
        "SA" => Global("SA", "la"), "ASIA" => Global("ASIA", "as"), "JP" => Global("JP", "as"),
        "KR" => new("KR", "https://aion2.plaync.com", "", null, "https://aion2.plaync.com/api/search/character"),
        "TW" => new("TW", "https://tw.ncsoft.com", "/aion2", null, "https://tw.ncsoft.com/aion2/api/search/character"),
        _ => throw new ArgumentException("Choose EU, NAE, NAW, SA, ASIA, JP, KR or TW.", nameof(region)),
    };

    /// <summary>
    /// Global routes share one origin, an empty prefix and one search endpoint, and differ only in
    /// region and shard.
    /// </summary>
    private static Route Global(string region, string shard) => new(region, "https://aion2.plaync.com", "", shard, "https://api-search.plaync.com/aion2global/search/v2/character");

    private static Uri Url(string path, IEnumerable<(string, string)> query)
    {
        // Each name and value is percent-escaped. An empty query produces the bare path with no
        // question mark.
        var queryText = string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Item1) + "=" + Uri.EscapeDataString(pair.Item2)));
        return new(path + (queryText.Length == 0 ? "" : "?" + queryText));
    }

    /// <summary>
    /// Checks that a JSON entry's region belongs to the chosen route.
    /// </summary>
    private static bool MatchesRegion(JsonElement value, Route route, bool requireGlobal = false)
    {
        // A missing or null region counts as a match, unless requireGlobal is set on a sharded
        // route.
        if (!value.TryGetProperty("region", out var region) || region.ValueKind == JsonValueKind.Null) return !requireGlobal || route.Shard is null;
        if (region.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid NC API region.");
        var text = region.GetString();
        // The region matches either the shard or the route name, ignoring case. For example, the
        // SA route accepts la or SA, and an unsharded route compares its region name on both
        // sides.
        return string.Equals(text, route.Shard ?? route.Region, StringComparison.OrdinalIgnoreCase) || string.Equals(text, route.Region, StringComparison.OrdinalIgnoreCase);
    }

    private static string CharacterId(string encoded)
    {
        // The ID is unescaped once, and this unescaped form is what gets compared, sent and
        // escaped again for the link.
        var id = Uri.UnescapeDataString(encoded);
        // Accept only Base64 or Base64url token characters and reject
        // control or path-like bytes.
        if (id.Length is 0 or > 512 || id.Any(character =>
            !char.IsAsciiLetterOrDigit(character) &&
            character is not ('-' or '_' or '+' or '=' or '/')))
            throw new InvalidDataException("Invalid opaque web character ID.");
        return id;
    }

    /// <summary>
    /// Unrecognised class names map to Unknown rather than throwing, and SPIRITMASTER and
    /// ELEMENTALIST both map to Spiritmaster.
    /// </summary>
    private static CombatRole ClassRole(string name) => name.ToUpperInvariant() switch
    {
        "GLADIATOR" => CombatRole.Gladiator, "TEMPLAR" => CombatRole.Templar, "ASSASSIN" => CombatRole.Assassin,
        "RANGER" => CombatRole.Ranger, "SORCERER" => CombatRole.Sorcerer, "SPIRITMASTER" or "ELEMENTALIST" => CombatRole.Spiritmaster,
        "CLERIC" => CombatRole.Cleric, "CHANTER" => CombatRole.Chanter, "BRAWLER" => CombatRole.Brawler, _ => CombatRole.Unknown
    };

    /// <summary>
    /// Also rejects duplicate property names, so a field read later cannot have two competing
    /// values.
    /// </summary>
    private static void RequireObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("An NC API object is required.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject()) if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate NC API field.");
    }

    private static JsonElement RequireArray(JsonElement value, string name, int maximum)
    {
        // A list that is missing, is not an array, or is longer than the maximum throws.
        if (!value.TryGetProperty(name, out var result) || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() > maximum) throw new InvalidDataException("Invalid or oversized NC API list.");
        return result;
    }

    private static string Text(JsonElement value, string name, int maximum)
    {
        // The field must be a string no longer than the maximum and free of control characters. An
        // empty string passes.
        if (!value.TryGetProperty(name, out var result) || result.ValueKind != JsonValueKind.String || result.GetString() is not { } text || text.Length > maximum || text.Any(char.IsControl)) throw new InvalidDataException("Invalid NC API text field.");
        return text;
    }

    private static int Integer(JsonElement value, string name, int minimum, int maximum)
    {
        // The number must fit in an Int32 and lie within the inclusive bounds, so fractional or
        // overflowing values throw.
        if (!value.TryGetProperty(name, out var result) || result.ValueKind != JsonValueKind.Number || !result.TryGetInt32(out var number) || number < minimum || number > maximum) throw new InvalidDataException("Invalid NC API integer field.");
        return number;
    }

    /// <summary>
    /// Sharded routes send en-US as the language, and unsharded routes send en.
    /// </summary>
    private sealed record Route(string Region, string Origin, string Prefix, string? Shard, string Search) { internal string Lang => this.Shard is null ? "en" : "en-US"; }
}
