/*
 * Loads a monster loot catalog from one directory of JSON and text files. The constructor reads
 * catalog.json once and rejects duplicate id/level pairs. It may also add the level-45 variant
 * profile and caches the source attribution text. Search and FindNpc answer from that in-memory
 * list, while Load reopens one exact profile and turns its reward paths into per-item minimum and
 * maximum percentages plus a note. Every catalog file path is built by SafePath, which together
 * with RejectLinks keeps reads inside the root, and ReadBytes and CheckSize cap file size.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BelleVio.Own;

/// <summary>Reads the offline source catalog; it never appends observed combat events.</summary>
public sealed class LootCatalogReader
{
	/// <summary>
	/// 16 * 1024 * 1024 = 16,777,216 bytes, which fits in an int, so the (int) cast in ReadBytes
	/// cannot overflow once this limit has been checked.
	/// </summary>
	const int MaximumFileBytes = 16 * 1024 * 1024;
	const int MaximumRecords = 20_000;
	readonly string _root;
	readonly LootMonster[] _monsters;
	readonly string _source;
	/// <summary>
	/// Whether the variant file existed when the reader was built; Load relies on this flag instead
	/// of checking the file again.
	/// </summary>
	readonly bool _hasSpider45;
	public LootCatalogReader(string rootDirectory)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
		_root = Path.GetFullPath(rootDirectory);
		// Checks the root and each of its ancestors for reparse points before testing whether the
		// directory exists.
		RejectLinks(_root);
		if (!Directory.Exists(_root))
			throw new DirectoryNotFoundException(_root);
		using var catalog = ReadJson("catalog.json");
		var monsters = RequireArray(catalog.RootElement, "monsters", MaximumRecords)
			.EnumerateArray().Select(ReadMonster).ToList();
		// Pairs are compared as (Id, Level) tuples: id 5 at level 10 twice throws, but id 5 at
		// levels 10 and 12 is allowed, which is why Load may need an exact level.
		if (monsters.Select(m => (m.Id, m.Level)).Distinct().Count() != monsters.Count)
			throw new InvalidDataException("Duplicate monster ID and level in catalog.");
		_hasSpider45 = File.Exists(SafePath("gaming-tools/spider-45.json"));
		if (_hasSpider45)
		{
			using var variantDoc = ReadJson("gaming-tools/spider-45.json");
			var variant = ReadMonster(variantDoc.RootElement);
			if (variant.Id != 2_400_939 || variant.Level != 45)
				throw new InvalidDataException("The spider-45 profile must be NPC 2400939 at level 45.");
			// When the catalog already lists 2400939 at level 45, the variant is not added again,
			// so the duplicate rule above still holds.
			if (!monsters.Any(m => m.Id == variant.Id && m.Level == variant.Level))
				monsters.Add(variant);
		}
		_source = ReadSource();
		_monsters = [.. monsters];
	}
	public IReadOnlyList<LootMonster> Search(string query, int limit = 100)
	{
		ArgumentNullException.ThrowIfNull(query);
		if (limit is < 1 or > 1000)
			throw new ArgumentOutOfRangeException(nameof(limit), "Limit must be 1–1000.");
		query = query.Trim();
		// A name matches case-insensitively, and an id matches as invariant digit text, so the
		// query "24" finds 2400939. A blank query matches everything, and the first limit entries
		// are returned in catalog order.
		return [.. _monsters.Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
			|| m.Id.ToString(CultureInfo.InvariantCulture).Contains(query, StringComparison.Ordinal))
			.Take(limit)];
	}
	public IReadOnlyList<LootMonster> FindNpc(int npcId)
	{
		if (npcId <= 0)
			throw new ArgumentOutOfRangeException(nameof(npcId));
		// Returns an empty list for an unknown id, and sorts levels ascending.
		return [.. _monsters.Where(monster => monster.Id == npcId).OrderBy(monster => monster.Level)];
	}
	public LootProfile Load(int npcId, int? exactLevel = null)
	{
		// A null exactLevel does not match the pattern, so it means "any level", while zero or a
		// negative level is rejected.
		if (npcId <= 0 || exactLevel is <= 0)
			throw new ArgumentOutOfRangeException(nameof(npcId));
		var candidates = _monsters.Where(m => m.Id == npcId && (exactLevel is null || m.Level == exactLevel)).ToArray();
		// Without a level, an NPC listed at exactly one level loads directly, but an NPC listed at
		// two levels throws.
		if (candidates.Length != 1)
			throw new InvalidDataException(candidates.Length == 0
				? "No profile for this exact NPC ID and level."
				: "Multiple levels are available; an exact target level is required.");
		// The variant file replaces monsters/{id}.json only for level 45 of that NPC. Other levels
		// of the same NPC still read their own file.
		var useSpider45 = _hasSpider45 && npcId == 2_400_939 && candidates[0].Level == 45;
		using var doc = ReadJson(useSpider45 ? "gaming-tools/spider-45.json" : $"monsters/{npcId}.json");
		var root = doc.RootElement;
		var monster = ReadMonster(root);
		if (monster.Id != npcId || monster.Level != candidates[0].Level)
			throw new InvalidDataException("Profile ID or level does not match the catalog and target.");
		var items = RequireArray(root, "items", MaximumRecords);
		var paths = RequireArray(root, "paths", 200_000);
		// Collects every path's percentage per item id, with null standing for an unknown rate.
		var rates = new Dictionary<int, List<decimal?>>();
		var pathEvidence = new List<string>();
		foreach (var path in paths.EnumerateArray())
		{
			var itemId = PositiveInt(path, "itemId");
			decimal? conditional = null;
			// An absent or JSON null value leaves the rate unknown. Any other value must be a
			// number from 0 to 100.
			if (path.TryGetProperty("conditionalPercent", out var value) && value.ValueKind != JsonValueKind.Null)
			{
				if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var decimalValue) || decimalValue is < 0 or > 100)
					throw new InvalidDataException("Conditional percentages must be numeric values from 0 to 100 or null.");
				conditional = decimalValue;
			}
			if (!rates.TryGetValue(itemId, out var pathRates))
				rates[itemId] = pathRates = [];
			pathRates.Add(conditional);
			pathEvidence.Add($"{itemId}: {path.GetRawText()}");
		}
		var drops = new List<LootDrop>();
		var seen = new HashSet<int>();
		foreach (var item in items.EnumerateArray())
		{
			var id = PositiveInt(item, "id");
			if (!seen.Add(id))
				throw new InvalidDataException("Duplicate item ID in profile.");
			// Rates are only reported when the item has at least one path and all of them are
			// numeric. Paths 5 and 12.5 give min 5 and max 12.5, but paths 5 and null, or no paths
			// at all, give both null.
			var exact = rates.TryGetValue(id, out var pathRates) && pathRates.Count > 0 && pathRates.All(v => v is not null);
			var icon = Text(item, "icon");
			// An icon path that escapes the root throws in SafePath, and a missing icon file is
			// dropped. An existing file larger than the limit throws.
			var iconPath = icon is null ? null : SafePath(icon);
			if (iconPath is not null && !File.Exists(iconPath))
				iconPath = null;
			if (iconPath is not null)
				CheckSize(iconPath);
			drops.Add(new LootDrop(id, Name(item), Text(item, "grade") ?? "Unknown",
				exact ? pathRates!.Min() : null, exact ? pathRates!.Max() : null, iconPath));
		}
		// Runs after all items are known, so a path naming an item that is not listed fails the
		// whole load.
		if (rates.Keys.Any(id => !seen.Contains(id)))
			throw new InvalidDataException("A reward path refers to an item absent from the profile.");
		var boundedFarming = useSpider45 ? " Only the level-45 Gaming.Tools table is used; the base level-33 table and special rewards are not mixed." : "";
		var note = "Local source snapshot, not observed server loot. Percentages are the minimum " +
			"and maximum of separate conditional reward paths, not their sum or a guaranteed chance " +
			$"per kill. Missing rates and unspecified conditions stay unknown.{boundedFarming}";
		// missingRewards is copied as raw JSON, whatever its kind.
		if (root.TryGetProperty("missingRewards", out var missingRewards))
			note += " Source missingRewards: " + missingRewards.GetRawText() + ".";
		if (pathEvidence.Count > 0)
			note += "\nSource reward paths (conditions unchanged):\n" + string.Join('\n', pathEvidence);
		var source = _source;
		// Keep the selected table’s source/date/license context out of the generic shared-table warning.
		if (useSpider45)
			source += "\n" + ReadOptionalText("gaming-tools/README.md");
		return new LootProfile(monster, source, note, drops.ToArray());
	}
	public string? GetClassIconPath(CombatRole role)
	{
		// Never search for unknowns or an arbitrary filename supplied in an event.
		if (role == CombatRole.Unknown || !Enum.IsDefined(role))
			return null;
		// The filename comes only from the defined enum name in lower case, never from event data.
		var path = SafePath("class-icons/" + role.ToString().ToLowerInvariant() + ".png");
		if (!File.Exists(path))
			return null;
		CheckSize(path);
		return path;
	}
	string ReadSource()
	{
		var source = ReadOptionalText("SOURCE.md");
		// When offline.json exists, its source and date lines are placed before the SOURCE.md
		// text, and missing fields become empty text.
		if (File.Exists(SafePath("offline.json")))
		{
			using var meta = ReadJson("offline.json");
			source = $"{Text(meta.RootElement, "source")}\nSnapshot date: {Text(meta.RootElement, "date")}\n{source}".Trim();
		}
		return string.IsNullOrWhiteSpace(source) ? "Local catalog; source attribution was not supplied." : source;
	}
	/// <summary>
	/// A missing file yields an empty string instead of an exception.
	/// </summary>
	string ReadOptionalText(string relative) => File.Exists(SafePath(relative)) ? System.Text.Encoding.UTF8.GetString(ReadBytes(relative)) : "";
	JsonDocument ReadJson(string relative)
	{
		var bytes = ReadBytes(relative);
		try
		{
			var doc = JsonDocument.Parse(bytes);
			// The document is disposed here because the caller's using statement never receives
			// it.
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
			{
				doc.Dispose();
				throw new InvalidDataException("A catalog JSON root must be an object.");
			}
			return doc;
		}
		catch (JsonException ex) { throw new InvalidDataException("Invalid catalog JSON: " + relative, ex); }
	}
	byte[] ReadBytes(string relative)
	{
		var path = SafePath(relative);
		using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		// The length is checked before the buffer is allocated.
		if (file.Length > MaximumFileBytes)
			throw new InvalidDataException("Catalog files must not exceed 16 MiB.");
		var bytes = new byte[(int)file.Length];
		file.ReadExactly(bytes);
		// Repeats the link check after reading, so bytes are returned only if the path still has
		// no reparse point at that moment.
		RejectLinks(path);
		return bytes;
	}
	string SafePath(string relative)
	{
		// Both separators are normalised to "/" before the path is split into segments.
		var parts = relative.Replace('\\', '/').Split('/');
		// Rejects blank, rooted and colon-bearing paths, as well as empty segments (for example
		// "a//b"), "." and "..". Segments with surrounding spaces, a trailing dot or invalid
		// filename characters are also rejected.
		if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':')
			|| parts.Any(part => part is "" or "." or ".." || part != part.Trim()
				|| part.EndsWith('.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
			throw new InvalidDataException("Catalog paths must be relative and remain inside the configured root.");
		var combined = Path.GetFullPath(Path.Combine(_root, Path.Combine(parts)));
		// The prefix includes a trailing separator, so a root of "data" does not accept "data2/x".
		// The comparison ignores case only on Windows.
		if (!combined.StartsWith(Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar,
			OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
			throw new InvalidDataException("Catalog paths must remain inside the configured root.");
		RejectLinks(combined);
		return combined;
	}
	static void RejectLinks(string path)
	{
		// Walks from the path up to the filesystem root. Missing components are skipped by the
		// catches, so a file that does not exist yet still passes.
		for (var current = path; current is not null; current = Path.GetDirectoryName(current))
			try
			{
				if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
					throw new InvalidDataException("Catalog paths must not contain symbolic links or reparse points.");
			}
			catch (FileNotFoundException) { }
			catch (DirectoryNotFoundException) { }
	}
	/// <summary>
	/// Only the file's size is checked here; its contents are not read.
	/// </summary>
	static void CheckSize(string path) { if (new FileInfo(path).Length > MaximumFileBytes) throw new InvalidDataException("Catalog files must not exceed 16 MiB."); }
	static JsonElement RequireArray(JsonElement value, string key, int limit)
	{
		// A missing key, a non-array value and an over-long array all throw the same error.
		if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var array)
			|| array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > limit)
			throw new InvalidDataException("Missing, invalid, or oversized " + key + " array.");
		return array;
	}
	static int PositiveInt(JsonElement value, string key)
	{
		// TryGetInt32 rejects fractions and values outside the int range, and zero or negative
		// values are refused as well.
		if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var item)
			|| item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var result) || result <= 0)
			throw new InvalidDataException("Invalid " + key + ".");
		return result;
	}
	static LootMonster ReadMonster(JsonElement value) => new(PositiveInt(value, "id"), PositiveInt(value, "level"), Name(value));
	static string? Text(JsonElement value, string key)
	{
		// A missing or null field returns null, while any other non-string kind throws.
		if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var item) || item.ValueKind == JsonValueKind.Null)
			return null;
		if (item.ValueKind != JsonValueKind.String)
			throw new InvalidDataException("Invalid text field " + key + ".");
		return item.GetString();
	}
	static string Name(JsonElement value)
	{
		if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("name", out var name))
			throw new InvalidDataException("A source name is required.");
		// A name may be a plain string or an object of translations.
		if (name.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(name.GetString()))
			return name.GetString()!;
		if (name.ValueKind == JsonValueKind.Object)
		{
			// Tries these keys in order and takes the first nonblank one. A listed key holding a
			// non-string, non-null value throws through Text instead of being skipped.
			foreach (var key in new[] { "ru", "en", "fr", "de", "ko", "zh" })
			{
				var translated = Text(name, key);
				if (translated is not null && !string.IsNullOrWhiteSpace(translated))
					return translated;
			}
			// Falls back to any other nonblank string property, in document order.
			foreach (var translation in name.EnumerateObject())
				if (translation.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(translation.Value.GetString()))
					return translation.Value.GetString()!;
		}
		throw new InvalidDataException("A nonempty source name is required.");
	}
}
