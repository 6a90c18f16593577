/*
 * Builds a validated, read-only catalog of game servers and boss definitions from a JSON file or a
 * byte span. Load reads the file under a size cap and passes the bytes to Read. Read parses them
 * with the BossFeedJson helpers, maps each row to a record, and hands the records to the
 * constructor, which enforces counts, key formats, regions and uniqueness. Constructor failures
 * leave Read as InvalidDataException, so callers see one exception type for bad content. Boss
 * definitions are kept as private clones and handed out as fresh clones, so callers cannot alter
 * the NPC ID arrays the catalog holds.
 */
using System.Text.Json;

namespace BelleVio.Own;

public sealed class BossFeedCatalog
{
    private readonly BossFeedServer[] _servers;
    private readonly BossFeedDefinition[] _bosses;
    private readonly Dictionary<string,BossFeedServer> _byServer;
    private readonly Dictionary<string,BossFeedDefinition> _byBoss;

    public BossFeedCatalog(
        IEnumerable<BossFeedServer> servers,
        IEnumerable<BossFeedDefinition> bosses)
    {
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(bosses);
        // Taking one more than the limit detects an oversized sequence without enumerating all of
        // it: 600 servers yield 513 items, fail the >512 test and throw.
        _servers=servers.Take(513).ToArray();
        var definitions=bosses.Take(129).ToArray();
        if(_servers.Length is 0 or >512 || definitions.Length is 0 or >128)
            throw new ArgumentException(
                "A boss-feed catalog supports 1–512 servers and 1–128 bosses.");
        _byServer=new(StringComparer.Ordinal);
        _byBoss=new(StringComparer.Ordinal);
        var regions=new HashSet<(string Region,int GameId)>();
        // Each server needs a valid key and name and a region from the fixed list. Its key must
        // start with the lowercased region and a hyphen, so region NAE requires the prefix "nae-".
        // GameId must be 1 to 65535, the key must be unique, and the region and GameId pair must
        // be unique, so one GameId may recur across regions.
        foreach(var server in _servers)
            if(server is null||!BossFeedJson.IsValidKey(server.Key)
                ||!BossFeedJson.IsValidName(server.Name)
                ||server.Region is not ("EU" or "SA" or "JP" or "KR" or "TW" or "NAE" or "NAW")
                ||!server.Key.StartsWith(server.Region.ToLowerInvariant()+"-",StringComparison.Ordinal)
                ||server.GameId is <=0 or >ushort.MaxValue
                ||!_byServer.TryAdd(server.Key,server)||!regions.Add((server.Region,server.GameId)))
                throw new ArgumentException("Invalid or duplicate boss-feed server.");
        // This set is shared by all bosses, so an NPC ID may belong to only one boss in the whole
        // catalog.
        var npcIds=new HashSet<int>();
        _bosses=new BossFeedDefinition[definitions.Length];
        for(var index=0;index<definitions.Length;index++)
            if(definitions[index] is not{} entry||!BossFeedJson.IsValidKey(entry.Key)
                ||!BossFeedJson.IsValidName(entry.Name)
                ||entry.NpcIds is null||entry.NpcIds.Length is 0 or>16
                ||entry.NpcIds.Any(id=>id<=0||!npcIds.Add(id)))
                throw new ArgumentException("Invalid or duplicate boss-feed NPC mapping.");
            else if(!_byBoss.TryAdd(entry.Key,Clone(entry)))
                throw new ArgumentException("Duplicate boss-feed alias.");
            else _bosses[index]=_byBoss[entry.Key];
        Servers=Array.AsReadOnly(_servers);
    }

    public IReadOnlyList<BossFeedServer> Servers{get;}
    /// <summary>
    /// Builds new clones on every access, so each call allocates, and changes to the returned
    /// arrays do not reach the catalog.
    /// </summary>
    public IReadOnlyList<BossFeedDefinition> Bosses=>
        Array.AsReadOnly(_bosses.Select(Clone).ToArray());

    public BossFeedServer? FindServer(string? key)=>key is not null
        &&_byServer.TryGetValue(key,out var server)?server:null;

    /// <summary>
    /// Returns a server only when exactly one has this GameId, so an ID used in two regions gives
    /// null. Take(2) is enough to tell one match from several.
    /// </summary>
    public BossFeedServer? ResolveServerId(int id)
    {
        var matches=_servers.Where(server=>server.GameId==id).Take(2).ToArray();
        return matches.Length==1?matches[0]:null;
    }

    /// <summary>
    /// A null or unknown key gives null; a hit returns a clone rather than the stored definition.
    /// </summary>
    public BossFeedDefinition? FindBoss(string? key)=>key is not null
        &&_byBoss.TryGetValue(key,out var entry)?Clone(entry):null;

    public static BossFeedCatalog Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream=new FileStream(
            path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Checked before allocating so a large file never reaches the buffer.
        if(stream.Length>BossFeedJson.MaximumBytes)
            throw new InvalidDataException("The boss-feed catalog exceeds 1 MiB.");
        var bytes=new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        // A further byte after the expected length means the file grew after Length was read, so
        // the content is rejected.
        if(stream.ReadByte()!=-1)
            throw new InvalidDataException("The boss-feed catalog changed during reading.");
        return Read(bytes);
    }

    public static BossFeedCatalog Read(ReadOnlySpan<byte> json)
    {
        using var document=BossFeedJson.Document(json);
        var root=document.RootElement;
        // Object rejects a non-object root and duplicate property names, so each field read below
        // has a single source.
        BossFeedJson.Object(root);
        // The cap here matches the constructor's 512-server limit, so oversized arrays fail before
        // any row is mapped.
        var servers=BossFeedJson.Array(root,"servers",512).EnumerateArray()
            .Select(row=>
            {
                BossFeedJson.Object(row);
                return new BossFeedServer(
                    BossFeedJson.Text(row,"key"),
                    BossFeedJson.Text(row,"name"),
                    BossFeedJson.Text(row,"region"),
                    BossFeedJson.Int(row,"gameId"));
            })
            .ToArray();
        var bosses=BossFeedJson.Array(root,"bosses",128).EnumerateArray()
            .Select(row=>
            {
                BossFeedJson.Object(row);
                var ids=BossFeedJson.Array(row,"npcIds",16).EnumerateArray()
                    .Select(value=>
                    {
                        // Fractional values such as 1.5 and values beyond Int32 fail TryGetInt32,
                        // and zero and negatives are refused too.
                        if(value.ValueKind!=JsonValueKind.Number
                            ||!value.TryGetInt32(out var id)||id<=0)
                            throw new InvalidDataException("Invalid boss-feed NPC ID.");
                        return id;
                    }).ToArray();
                return new BossFeedDefinition(
                    BossFeedJson.Text(row,"key"),
                    BossFeedJson.Text(row,"name"),
                    ids);
            })
            .ToArray();
        // The constructor raises ArgumentException for rule violations; wrapping it keeps the
        // original as the inner exception.
        try{return new BossFeedCatalog(servers,bosses);}
        catch(ArgumentException exception)
        {
            throw new InvalidDataException(
                "Invalid boss-feed catalog.",exception);
        }
    }

    /// <summary>
    /// The with expression alone would share the array, so NpcIds is cloned to give the copy its
    /// own.
    /// </summary>
    private static BossFeedDefinition Clone(BossFeedDefinition value)=>
        value with{NpcIds=(int[])value.NpcIds.Clone()};
}

/// <summary>
/// Carries a boss's key, name and NPC IDs together with a state string; each timestamp field is
/// nullable and may be absent.
/// </summary>
public sealed record BossFeedObservation(
    string Key,
    string Name,
    int[] NpcIds,
    string State,
    DateTimeOffset? KilledAt,
    DateTimeOffset? ExpectedAt,
    bool Estimated,
    DateTimeOffset? LastSeenAlive,
    DateTimeOffset? ReportAt);

/// <summary>
/// Groups observations for one server with that server's clock and the fetch time; Source falls
/// back to a fixed attribution text when not supplied.
/// </summary>
public sealed record BossFeedSnapshot(
    string ServerKey,
    DateTimeOffset ServerNow,
    DateTimeOffset FetchedAt,
    IReadOnlyList<BossFeedObservation> Bosses,
    string Source=
        "Aion2Timers · сообщения сообщества, не локальное подтверждение спавна");

internal static class BossFeedJson
{
    /// <summary>
    /// 1 MiB, shared by Load's file-length check and Document's span check.
    /// </summary>
    internal const int MaximumBytes=1_048_576;
    internal static JsonDocument Document(ReadOnlySpan<byte> json)
    {
        if(json.Length is > MaximumBytes or 0)
            throw new InvalidDataException("Boss-feed JSON must be 1 byte–1 MiB.");
        // The span is copied to an array because the returned document must outlive this call.
        // MaxDepth 16 bounds nesting, and parse errors become InvalidDataException.
        try{return JsonDocument.Parse(
            json.ToArray(),new JsonDocumentOptions{MaxDepth=16});}
        catch(JsonException exception)
        {throw new InvalidDataException(
            "Invalid boss-feed JSON.",exception);}
    }
    internal static void Object(JsonElement value)
    {
        if(value.ValueKind!=JsonValueKind.Object)
            throw new InvalidDataException("A boss-feed object is required.");
        var names=new HashSet<string>(StringComparer.Ordinal);
        foreach(var property in value.EnumerateObject())
            if(!names.Add(property.Name))
                throw new InvalidDataException("Duplicate boss-feed JSON field or alias.");
    }
    internal static JsonElement Array(
        JsonElement value,string name,int maximum)
    {
        if(!value.TryGetProperty(name,out var result)
            ||result.ValueKind!=JsonValueKind.Array
            ||result.GetArrayLength()>maximum)
            throw new InvalidDataException("Invalid boss-feed array.");
        return result;
    }
    internal static string Text(JsonElement value,string name)
    {
        if(!value.TryGetProperty(name,out var result)
            ||result.ValueKind!=JsonValueKind.String)
            throw new InvalidDataException("Invalid boss-feed text field.");
        // GetString cannot return null here because the value kind was checked to be String.
        return result.GetString()!;
    }
    internal static int Int(JsonElement value,string name)
    {
        if(!value.TryGetProperty(name,out var result)
            ||result.ValueKind!=JsonValueKind.Number
            ||!result.TryGetInt32(out var number))
            throw new InvalidDataException("Invalid boss-feed integer.");
        return number;
    }
    /// <summary>
    /// Accepts 1 to 128 characters drawn only from lowercase ASCII letters, digits and hyphen; null
    /// fails the pattern.
    /// </summary>
    internal static bool IsValidKey(string? value)=>value is
        {Length:>0 and<=128}&&value.All(c=>
            c is >='a' and<='z'or>='0' and<='9'or'-');
    /// <summary>
    /// Requires at least one non-whitespace character, at most 256 characters, and no control
    /// characters such as newlines or tabs.
    /// </summary>
    internal static bool IsValidName(string? value)=>!string.IsNullOrWhiteSpace(value)
        &&value.Length<=256&&!value.Any(char.IsControl);
}
