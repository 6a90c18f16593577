/*
 * Reads a fight log stored as one JSON object per line and turns each record into a deferred
 * action on a FightEngine. Each action runs once on a throwaway engine while loading, so bad or
 * rejected records fail before the caller's engine is touched. Actions are then stored with a time
 * offset measured from the earliest hit or heal. ApplyAsync loads the whole log first, then resets
 * the caller's engine and passes it to the playback. A second part lazily loads a validated
 * catalog of farm jokes from an embedded resource and picks lines by tone while skipping recently
 * used ids.
 */
using System.Text.Json;
using System.Text;

namespace BelleVio.Own;

public static class EventReplay
{
    /// <summary>
    /// 16 MiB (16,777,216) caps both the file size on disk and the running character count while
    /// reading.
    /// </summary>
    private const long MaximumBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Checked before each line is added, so a log can hold at most this many stored records.
    /// </summary>
    private const int MaximumRecords = 108_192;

    /// <summary>
    /// Loading finishes before Reset, so a log that throws while loading leaves the engine as it
    /// was.
    /// </summary>
    public static async Task ApplyAsync(string path, FightEngine engine, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(engine);
        FightPlayback playback = await LoadAsync(path, cancellation);
        cancellation.ThrowIfCancellationRequested();
        engine.Reset(true);
        playback.ApplyTo(engine);
    }

    public static async Task<FightPlayback> LoadAsync(string path, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The size is checked before the file is opened. If the file grows afterwards, the
        // per-line character count still enforces the cap.
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Запись превышает 16 МиБ.");
        List<(DateTimeOffset? Time, Action<FightEngine> Apply)> operations = [];
        // Running every operation here first brings out rejections from Accept or AcceptHealing,
        // such as a repeated identity, while still loading.
        var trial = new FightEngine();
        using var reader = new StreamReader(path);
        // Once an "end" record has been read, any later non-blank line throws. Trailing blank
        // lines are still allowed.
        bool ended = false;
        DateTimeOffset? anchor = null;
        long characters = 0;
        while (await reader.ReadLineAsync(cancellation) is { } line)
        {
            cancellation.ThrowIfCancellationRequested();
            // The added 1 counts the line break that ReadLineAsync strips.
            characters += line.Length + 1L;
            if (characters > MaximumBytes || line.Length > 65_536 || operations.Count >= MaximumRecords)
                throw new InvalidDataException("Слишком большая запись события.");
            // Blank lines are skipped only after the limit check, so they still count toward the
            // character total.
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (ended) throw new InvalidDataException("После конца боя не должно быть событий.");
            // Each helper copies its values into records or locals before returning, so the
            // closures stay valid after this document is disposed.
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 16 });
            JsonElement root = document.RootElement;
            string kind = root.GetProperty("kind").GetString() ?? "";
            // An absent or JSON-null time gives null. Any other time is converted to UTC before it
            // is compared or subtracted.
            DateTimeOffset? recordedTime = root.TryGetProperty("time", out var element) && element.ValueKind != JsonValueKind.Null
                ? element.GetDateTimeOffset().ToUniversalTime() : null;
            Action<FightEngine> operation = kind switch
            {
                "actor" => Actor(root),
                "target" => Target(root),
                "owner" => Owner(root),
                "hit" => Damage(root, recordedTime ?? throw new InvalidDataException("Для попадания нужно время источника.")),
                "heal" => Healing(root, recordedTime ?? throw new InvalidDataException("Для лечения нужно время источника.")),
                "notice" => Notice(root),
                "end" => engine => engine.End(EncounterEndReason.Unknown),
                _ => throw new InvalidDataException("Неизвестный тип собственного события.")
            };
            operation(trial);
            // The anchor is the earliest hit or heal time, not the time of the first record. Only
            // these two kinds always carry a time.
            if ((kind is "hit" or "heal") && (anchor is null || recordedTime < anchor)) anchor = recordedTime;
            operations.Add((recordedTime, operation));
            ended = kind == "end";
        }
        cancellation.ThrowIfCancellationRequested();
        // Offsets never go down. Example: anchor 10:00:00, then hits at :05 and :03, then an actor
        // record. All three get 5s. A record before any later time gets 0, and with no anchor
        // every offset is 0.
        var relative = TimeSpan.Zero;
        var timed = new (TimeSpan Time, Action<FightEngine> Apply)[operations.Count];
        for (int i = 0; i < operations.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (anchor is { } source && operations[i].Time is { } time && time - source > relative)
                relative = time - source;
            timed[i] = (relative, operations[i].Apply);
        }
        cancellation.ThrowIfCancellationRequested();
        // Passing ended tells the playback whether the last non-blank record was "end".
        var playback = new FightPlayback(anchor, timed, ended);
        cancellation.ThrowIfCancellationRequested();
        return playback;
    }

    private static Action<FightEngine> Actor(JsonElement json)
    {
        // Enum.TryParse also accepts numeric strings. IsDefined rejects numbers that match no
        // CombatRole member.
        if (!Enum.TryParse(json.GetProperty("role").GetString(), out CombatRole role) || !Enum.IsDefined(role))
            throw new InvalidDataException("Неизвестный класс.");
        // "own" counts as false when absent. "serverId" may be absent or null.
        var actor = new KnownActor(
            json.GetProperty("key").GetUInt64(),
            Text(json, "name", 128),
            role,
            json.TryGetProperty("own", out var own) && own.GetBoolean(),
            json.TryGetProperty("serverId", out var id) && id.ValueKind != JsonValueKind.Null ? id.GetInt32() : null);
        return engine => engine.Identify(actor);
    }

    private static Action<FightEngine> Target(JsonElement json)
    {
        // "key", "npcId" and "name" are required. Level and both health values may be absent or
        // null.
        var target = new KnownTarget(
            json.GetProperty("key").GetUInt64(),
            json.GetProperty("npcId").GetInt32(),
            json.TryGetProperty("level", out var level) && level.ValueKind != JsonValueKind.Null ? level.GetInt32() : null,
            Text(json, "name", 256),
            json.TryGetProperty("health", out var health) && health.ValueKind != JsonValueKind.Null ? health.GetInt64() : null,
            json.TryGetProperty("maximumHealth", out var maximum) && maximum.ValueKind != JsonValueKind.Null ? maximum.GetInt64() : null);
        return engine => engine.DescribeTarget(target);
    }

    private static Action<FightEngine> Owner(JsonElement json)
    {
        ulong summon = json.GetProperty("summon").GetUInt64();
        ulong owner = json.GetProperty("owner").GetUInt64();
        return engine => engine.BindSummon(summon, owner);
    }

    private static Action<FightEngine> Damage(JsonElement json, DateTimeOffset time)
    {
        var hit = new Hit(time, json.GetProperty("source").GetUInt64(), json.GetProperty("target").GetUInt64(), json.GetProperty("ability").GetUInt32(), json.GetProperty("amount").GetInt64(),
            json.TryGetProperty("critical", out var critical) && critical.GetBoolean(),
            json.TryGetProperty("identity", out var identity) && identity.ValueKind != JsonValueKind.Null ? Text(json, "identity", 128) : null,
            json.TryGetProperty("periodic", out var periodic) && periodic.GetBoolean());
        // Zero keys or a non-positive amount are rejected at parse time, before any engine sees
        // the hit.
        if (hit.Source == 0 || hit.Target == 0 || hit.Amount <= 0) throw new InvalidDataException("Некорректный урон.");
        return engine =>
        {
            // The same closure runs on the trial engine and later on the real one. Either
            // rejection stops the replay with an exception.
            if (!engine.Accept(hit)) throw new InvalidDataException("Попадание отклонено: повторная идентичность или лимит событий боя.");
        };
    }

    private static Action<FightEngine> Healing(JsonElement json, DateTimeOffset time)
    {
        var heal = new Heal(time, json.GetProperty("source").GetUInt64(), json.GetProperty("target").GetUInt64(), json.GetProperty("ability").GetUInt32(), json.GetProperty("amount").GetInt64(),
            json.TryGetProperty("identity", out var identity) && identity.ValueKind != JsonValueKind.Null ? Text(json, "identity", 128) : null,
            json.TryGetProperty("periodic", out var periodic) && periodic.GetBoolean());
        if (heal.Source == 0 || heal.Target == 0 || heal.Amount <= 0) throw new InvalidDataException("Некорректное лечение.");
        return engine =>
        {
            if (!engine.AcceptHealing(heal)) throw new InvalidDataException("Лечение отклонено: повторная идентичность или лимит событий боя.");
        };
    }

    private static Action<FightEngine> Notice(JsonElement json)
    {
        string message = Text(json, "message", 512);
        return engine => engine.MarkIncomplete(message, true);
    }

    /// <summary>
    /// A missing property throws from GetProperty. A null, whitespace-only or too-long value throws
    /// InvalidDataException.
    /// </summary>
    private static string Text(JsonElement json, string key, int limit)
    {
        string value = json.GetProperty(key).GetString() ?? "";
        if (string.IsNullOrWhiteSpace(value) || value.Length > limit) throw new InvalidDataException("Некорректный текст события.");
        return value;
    }
}

public sealed record FarmCommentaryLine(string Id, CommentaryTone Tone, string Text);

public static class FarmCommentary
{
    /// <summary>
    /// Load requires 60 entries with 20 for each defined tone. Together these only pass when
    /// CommentaryTone has three members.
    /// </summary>
    public const int TotalLines = 60;
    public const int LinesPerTone = 20;
    /// <summary>
    /// Load requires exactly this many distinct ids, and distinct texts ignoring case, across this
    /// catalog combined with CommentaryCatalog.Lines.
    /// </summary>
    public const int RecentLimit = 1140;
    /// <summary>
    /// Lazy defers reading the resource until Lines is first used. The validated list is then
    /// reused.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<FarmCommentaryLine>> Content = new(Load);

    public static IReadOnlyList<FarmCommentaryLine> Lines => Content.Value;

    /// <summary>
    /// Recent ids from other tones are ignored. At most pool.Length − 1 of the latest matching ids
    /// are excluded, so one candidate always remains. Example: a pool of 20 excludes at most 19. A
    /// pool of 1 excludes none.
    /// </summary>
    public static FarmCommentaryLine Next(CommentaryTone tone, IEnumerable<string> recent, Random? random = null)
    {
        var pool = Lines.Where(l => l.Tone == tone).ToArray();
        if (pool.Length == 0) throw new ArgumentException("Неизвестный характер комментатора.", nameof(tone));
        var used = recent.Where(id => pool.Any(l => l.Id == id)).TakeLast(pool.Length - 1).ToHashSet(StringComparer.Ordinal);
        var candidates = pool.Where(l => !used.Contains(l.Id)).ToArray();
        return candidates[(random ?? Random.Shared).Next(candidates.Length)];
    }

    public static BossVerdict Reaction(FightSummary fight, FarmStreakNote note)
    {
        // With an empty recent list, any Unfiltered line can be chosen.
        FarmCommentaryLine line = Next(CommentaryTone.Unfiltered, []);
        // Elapsed minutes are rounded to a whole number for display.
        string context = $"Фарм обычных мобов · {note.Elapsed.TotalMinutes:0} мин · побед с участием: {note.Kills}";
        var comparison = new BossComparison(
            fight, 0, null, null, null, null, context,
            "Наблюдения этого сеанса; перерывы до двух минут входят в отрезок. Это шутка о фарме, а не оценка DPS.");
        return new BossVerdict(
            VerdictMood.Roast,
            line.Text,
            $"{fight.Name} · ваш урон {fight.Damage:N0}\n{context}",
            comparison,
            line.Id,
            IsBoss: false,
            IsFarmComment: true);
    }

    private static IReadOnlyList<FarmCommentaryLine> Load()
    {
        using Stream stream = typeof(FarmCommentary).Assembly.GetManifestResourceStream("BelleVio.MobFarmCommentary.ru.json")
            ?? throw new InvalidDataException("Каталог реплик о фарме отсутствует.");
        // Web defaults give camelCase, case-insensitive property names. The converter lets tones
        // be written by name.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        Document? doc = JsonSerializer.Deserialize<Document>(stream, options);
        // One failed check rejects the whole catalog: schema 1, language "ru", the entry count,
        // per-tone counts, the id and text length limits, and uniqueness against the other
        // catalog.
        if (doc is null || doc.Schema != 1 || doc.Language != "ru" || doc.Entries is not { Length: TotalLines }
            || doc.Entries.Any(l => l is null || !Enum.IsDefined(l.Tone) || string.IsNullOrWhiteSpace(l.Id) || l.Id.Length > 80
                || string.IsNullOrWhiteSpace(l.Text) || l.Text.Length > 100)
            || Enum.GetValues<CommentaryTone>().Any(t => doc.Entries.Count(l => l.Tone == t) != LinesPerTone)
            || doc.Entries.Select(l => l.Id).Concat(CommentaryCatalog.Lines.Select(l => l.Id)).Distinct(StringComparer.Ordinal).Count() != RecentLimit
            || doc.Entries.Select(l => l.Text).Concat(CommentaryCatalog.Lines.Select(l => l.Text)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != RecentLimit)
            throw new InvalidDataException("Каталог реплик о фарме повреждён.");
        // Callers get a read-only wrapper over the deserialized array.
        return Array.AsReadOnly(doc.Entries);
    }

    private sealed record Document(int Schema, string Language, FarmCommentaryLine[] Entries);
}
