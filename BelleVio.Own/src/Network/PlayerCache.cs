/*
 * Saves the decoder's known players for its current map to a JSON file and reads them back later.
 * Save writes the snapshot to a ".tmp" sibling and then moves it over the target, so the target is
 * replaced only after the whole snapshot has been written. Restore skips files above the size cap,
 * snapshots older than MaximumAge and players that fail Valid before passing the rest to the
 * decoder. I/O errors, and in Restore JSON errors as well, are swallowed, so a failed save or
 * restore simply has no effect.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BelleVio.Own.Network;

public static class PlayerCache
{
    private const int MaximumPlayers = 1024;
    private const int MaximumBytes = 256 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(10);

    public static void Save(string path, CombatDecoder decoder, DateTimeOffset now)
    {
        // With no map there is nothing to key the snapshot to, so any existing file is left as it
        // is.
        if (decoder.Map is not { } map) return;
        try
        {
            string temp = path + ".tmp";
            // Only the first 1024 known players are written, which matches the cap Restore
            // applies.
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(
                new Snapshot(map, now, [.. decoder.KnownPlayers.Take(MaximumPlayers)]), Json));
            File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Hands the decoder the players saved for its map, unless the file is older than MaximumAge;
    /// a missing, oversized or unreadable file restores nothing.
    /// </summary>
    public static void Restore(string path, CombatDecoder decoder, DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes) return;
            // A null result or a missing Players array restores nothing, and so does a snapshot
            // saved eleven minutes before now.
            if (JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(path), Json) is not { Players: { } players } snapshot
                || now - snapshot.Saved > MaximumAge) return;
            decoder.Restore(snapshot.Map, players.Where(Valid).Take(MaximumPlayers));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private sealed record Snapshot(int Map, DateTimeOffset Saved, KnownActor[] Players);

    /// <summary>
    /// A player is accepted only with Key from 1 to 9,999,999, a non-null Name of 1–16 characters,
    /// a defined Role, and a ServerId that is either absent or from 1000 to 2999.
    /// </summary>
    private static bool Valid(KnownActor p) => p is
    {
        Key: >= 1 and <= 9_999_999, Name.Length: >= 1 and <= 16
    }
    && Enum.IsDefined(p.Role)
    && p.ServerId is null or (>= 1_000 and <= 2_999);
}
