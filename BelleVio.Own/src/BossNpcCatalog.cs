/*
 * Loads the embedded NPC ID list on the first read of Ids and keeps it as a frozen set. The
 * resource must declare schema 1 and hold 1 to 20000 distinct IDs, each from 1 to 0xFFFFFF.
 * Otherwise the read throws InvalidDataException, and Lazy caches that failure for every later
 * read.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace BelleVio.Own;

/// <summary>Bundled data-only catalog of world-boss NPC IDs.</summary>
public static class BossNpcCatalog
{
    private static readonly Lazy<IReadOnlySet<int>> Content = new(() =>
    {
        using var stream = typeof(BossNpcCatalog).Assembly.GetManifestResourceStream("BelleVio.BossCommentary.Npcs.json")
            ?? throw new InvalidDataException("Каталог NPC комментатора отсутствует.");
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.GetProperty("schema").GetInt32() != 1) throw new InvalidDataException("Версия каталога NPC не поддерживается.");
        var ids = document.RootElement.GetProperty("npcIds").EnumerateArray().Select(static n => n.GetInt32()).ToArray();
        // Distinct must keep the full length, so a single repeated ID fails the whole catalog.
        if (ids is not { Length: >= 1 and <= 20000 } || ids.Any(static id => id is < 1 or > 0xFF_FFFF) || ids.Distinct().Count() != ids.Length)
            throw new InvalidDataException("Каталог NPC комментатора повреждён.");
        return ids.ToFrozenSet();
    });
    /// <summary>Returns an immutable snapshot of the bundled boss NPC IDs.</summary>
    public static IReadOnlySet<int> Ids => Content.Value;
}
