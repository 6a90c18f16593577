/*
 * Turns one JSON feed response into a BossFeedSnapshot for a server that the catalog knows. Read
 * first checks the envelope: a true ok flag, a server clock within five minutes of local time, and
 * at most 128 kill records. It then walks each record, keeping only bosses the catalog knows with
 * status dead or up, and checks their timestamps against the server clock. Time converts the
 * Unix-second fields. Bad timestamps and flags throw InvalidDataException, while unknown bosses
 * and statuses are skipped.
 */
using System.Linq;
using System.Text.Json;

namespace BelleVio.Own;

/// <summary>Reads the public Classic boss feed (Aion2Timers).</summary>
public static class BossFeedReader
{
    /// <summary>Human-facing provenance for the feed, shown verbatim on the boss screen.</summary>
    public const string Source = "Aion2Timers · сообщения сообщества, не локальное подтверждение спавна";

    /// <summary>The HTTPS feed endpoint.</summary>
    public const string Endpoint = "https://www.aion2timers.com/api/fieldboss.php";

    /// <summary>Parses one feed response. Only status <c>dead</c> publishes a next-spawn boundary; bosses missing from the catalog are skipped.</summary>
    /// <param name="fetchedAt">Local time the response arrived.</param>
    public static BossFeedSnapshot Read(ReadOnlySpan<byte> json, BossFeedCatalog catalog, string requestedServerKey, DateTimeOffset fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(requestedServerKey);
        // The key is only checked against the catalog and copied into the snapshot; nothing in the
        // response is matched against it.
        if (catalog.FindServer(requestedServerKey) is null) throw new ArgumentException("Select a known boss-feed server.", nameof(requestedServerKey));
        using var document = BossFeedJson.Document(json);
        var root = document.RootElement;
        BossFeedJson.Object(root);
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) throw new InvalidDataException("The boss-feed publisher did not return a successful response.");
        var now = Time(root, "now", optional: false) ?? throw new InvalidDataException("The boss-feed server clock is required.");
        // Subtraction already compares instants, so this only makes the snapshot carry a zero
        // offset.
        fetchedAt = fetchedAt.ToUniversalTime();
        // Duration makes the check symmetric: a server clock six minutes ahead or six minutes
        // behind both fail, while 4m59s passes.
        if ((now - fetchedAt).Duration() > TimeSpan.FromMinutes(5)) throw new InvalidDataException("The boss-feed server clock differs from the local clock by over five minutes.");
        if (!root.TryGetProperty("kills", out var kills)) throw new InvalidDataException("Missing boss-feed records.");
        BossFeedJson.Object(kills);
        // Take(129) stops counting after one past the limit, so a huge object is not fully
        // enumerated just to reject it.
        if (kills.EnumerateObject().Take(129).Count() > 128) throw new InvalidDataException("The boss-feed response exceeds 128 observations.");
        var observations = new List<BossFeedObservation>();
        foreach (var item in kills.EnumerateObject())
        {
            // Property names are catalog boss keys, and the lookup happens before the row is
            // checked, so a malformed row for an unknown boss never throws.
            var definition = catalog.FindBoss(item.Name);
            if (definition is null) continue;
            var row = item.Value;
            BossFeedJson.Object(row);
            var status = BossFeedJson.Text(row, "st");
            if (status is not ("dead" or "up")) continue;
            var observed = Time(row, "t");
            var reported = Time(row, "mu");
            var updated = Time(row, "us");
            // For status up, any ns value is ignored.
            var nextSpawn = status == "dead" ? Time(row, "ns") : null;
            foreach (var value in new[] { observed, reported, updated })
                if (value is { } time && time - now > TimeSpan.FromMinutes(2)) throw new InvalidDataException("A boss-feed observation timestamp is over two minutes in the future.");
            // A next spawn may already be past, but it may not be more than two days ahead or
            // before the observed time; without t, only the two-day cap applies.
            if (nextSpawn is { } spawn && (spawn - now > TimeSpan.FromDays(2) || observed is { } seen && spawn < seen)) throw new InvalidDataException("The boss-feed next-spawn timestamp is outside its valid range.");
            var estimated = false;
            if (row.TryGetProperty("est", out var est) && est.ValueKind != JsonValueKind.Null)
            {
                // The uint cast turns -1 into a huge value, so one comparison rejects both
                // negatives and anything above 1.
                if (est.ValueKind != JsonValueKind.Number || !est.TryGetInt32(out var flag) || (uint)flag > 1) throw new InvalidDataException("Invalid boss-feed estimate flag.");
                estimated = flag == 1;
            }
            observations.Add(new(definition.Key, definition.Name, definition.NpcIds, status, observed, nextSpawn, estimated, updated, reported));
        }
        return new(requestedServerKey, now, fetchedAt, Array.AsReadOnly(observations.ToArray()), Source);
    }
    private static DateTimeOffset? Time(JsonElement row, string name, bool optional = true)
    {
        if (!row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return optional ? null : throw new InvalidDataException("Missing boss-feed timestamp.");
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var seconds) || seconds < 0) throw new InvalidDataException("Invalid boss-feed Unix-second timestamp.");
        // Zero counts as absent, like a missing or null field; negatives were already rejected
        // above.
        if (seconds == 0) return optional ? null : throw new InvalidDataException("Missing boss-feed timestamp.");
        // Values past year 9999 make FromUnixTimeSeconds throw, which is rethrown as
        // InvalidDataException.
        try { return DateTimeOffset.FromUnixTimeSeconds(seconds); }
        catch (ArgumentOutOfRangeException ex) { throw new InvalidDataException("Boss-feed timestamp is out of range.", ex); }
    }
}
