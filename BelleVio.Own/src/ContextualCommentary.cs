/*
 * Chooses one commentary line for a boss verdict, and loads and checks an embedded Russian catalog
 * of context-specific lines. ResolveReason turns the verdict into a reason: it reroutes
 * Unspecified and demotes to InsufficientEvidence any reason whose duty does not fit. Next then
 * takes candidates from the contextual catalog, the farm lines or the general catalog, depending
 * on that reason. It drops ids shown recently, picks one line at random and adapts its text to
 * whether the target is a boss. The contextual catalog loads once, on first access, and is
 * rejected whole if any check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleVio.Own;

public static class ContextualCommentary
{
    /// <summary>
    /// Load checks this count three times: the number of entries, the number of distinct ids and
    /// the number of distinct texts ignoring case.
    /// </summary>
    public const int TotalContextLines = 60;
    /// <summary>
    /// Lazy with a factory runs Load once, in a thread-safe way, on the first read of ContextLines.
    /// In this default mode a validation exception is cached, so every later access throws it
    /// again.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ContextualCommentaryEntry>> Content = new(Load);
    /// <summary>
    /// The keys choose which reasons take their lines from the contextual catalog. Each value is
    /// the exact set of fact tags that every entry of that reason must declare. Load compares them
    /// as sets, so order and duplicates in the entry do not matter.
    /// </summary>
    private static readonly IReadOnlyDictionary<CommentaryReason, string[]> Facts = new Dictionary<CommentaryReason, string[]>
    {
        [CommentaryReason.FasterVictory] = ["confirmed-victory", "comparable-history", "same-observed-cohort", "shorter-elapsed"],
        [CommentaryReason.SurvivalImproved] = ["confirmed-victory", "comparable-history", "fewer-personal-deaths"],
        [CommentaryReason.HealingRecord] = ["personal-healing", "comparable-healing-history", "new-healing-rate-record"],
        [CommentaryReason.HealingProgress] = ["personal-healing", "comparable-healing-history", "higher-healing-rate"],
        [CommentaryReason.HealingParticipation] = ["personal-healing"],
        [CommentaryReason.TankingSurvival] = ["confirmed-victory", "personal-incoming-damage", "alive-at-end"],
        [CommentaryReason.ActionPause] = ["witnessed-personal-action", "no-new-direct-action-30s", "same-living-target", "fresh-other-damage", "pause-cause-unknown"],
        [CommentaryReason.LivePaceGain] = ["personal-damage", "same-elapsed-segment", "three-comparable-histories", "sustained-gain-10s", "fresh-personal-activity", "no-final-outcome-claim"],
        [CommentaryReason.LiveHealingGain] = ["personal-scoped-healing", "same-elapsed-segment", "three-comparable-histories", "sustained-gain-10s", "fresh-personal-activity", "healing-volume-not-effectiveness"],
        [CommentaryReason.EpisodeRecovery] = ["shown-personal-dps-decline", "same-known-npc-next-attempt", "confirmed-victory", "returned-to-usual-pace", "gain-over-weak-attempt-20pct"]
    };
    /// <summary>
    /// Lists, per reason and tone, the number suffixes of the general catalog ids that are allowed.
    /// When a pair is absent, every catalog line with the matching mood and tone qualifies.
    /// </summary>
    private static readonly IReadOnlyDictionary<(CommentaryReason Reason, CommentaryTone Tone), int[]> Curated =
        new Dictionary<(CommentaryReason Reason, CommentaryTone Tone), int[]>
        {
            // DpsRecord has mood Record, so with Support the suffix 1 becomes the id
            // "record-support-01".
            [(CommentaryReason.DpsRecord, CommentaryTone.Support)] = [1, 3, 4, 6, 7, 10, 13, 14, 16, 17, 18, 19, 21, 22, 23, 25, 26, 27, 28, 29, 31, 32, 33, 34, 35, 36, 37, 38, 40],
            [(CommentaryReason.DpsRecord, CommentaryTone.Banter)] = [1, 2, 3, 4, 5, 6, 8, 9, 11, 14, 16, 18, 20, 21, 25, 26, 28, 29, 30, 32, 35, 36, 37, 39, 40],
            [(CommentaryReason.DpsRecord, CommentaryTone.Unfiltered)] = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 18, 19, 21, 22, 23, 24, 25, 26, 27, 28, 29, 32, 34, 35, 36, 37, 38, 39, 40],
            [(CommentaryReason.DpsProgress, CommentaryTone.Support)] = [1, 2, 3, 4, 5, 7, 8, 10, 12, 14, 15, 17, 18, 19, 20, 21, 23, 26, 27, 28, 29, 31, 32, 33, 34, 35, 36, 37, 38, 39],
            [(CommentaryReason.DpsProgress, CommentaryTone.Banter)] = [1, 2, 6, 7, 10, 11, 12, 13, 14, 16, 18, 19, 21, 22, 24, 25, 26, 27, 29, 31, 32, 37, 38, 39],
            [(CommentaryReason.DpsProgress, CommentaryTone.Unfiltered)] = [1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40],
            [(CommentaryReason.DpsDecline, CommentaryTone.Support)] = [1, 2, 3, 4, 5, 7, 8, 9, 10, 11, 12, 13, 15, 17, 18, 19, 21, 23, 25, 26, 27, 28, 29, 30, 31, 32, 33, 35, 36, 38, 39, 40],
            [(CommentaryReason.DpsDecline, CommentaryTone.Banter)] = [3, 4, 6, 7, 9, 10, 11, 12, 13, 14, 15, 17, 19, 20, 23, 24, 25, 27, 28, 29, 31, 32, 33, 34, 35, 36, 37, 38, 40],
            [(CommentaryReason.DpsDecline, CommentaryTone.Unfiltered)] = [1, 2, 3, 4, 7, 8, 9, 11, 13, 14, 15, 17, 19, 21, 22, 23, 24, 25, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 38, 39, 40],
            [(CommentaryReason.InsufficientEvidence, CommentaryTone.Support)] = [4, 6, 14, 17, 19, 21, 22, 26, 28, 30, 35, 40],
            [(CommentaryReason.InsufficientEvidence, CommentaryTone.Banter)] = [3, 4, 8, 10, 11, 12, 13, 14, 16],
            [(CommentaryReason.InsufficientEvidence, CommentaryTone.Unfiltered)] = [3, 4, 6, 8, 11, 19, 20, 22, 23, 26, 30, 32, 36, 37, 38],
            [(CommentaryReason.OrdinaryVictory, CommentaryTone.Support)] = [8, 9, 13],
            [(CommentaryReason.OrdinaryVictory, CommentaryTone.Banter)] = [1, 6, 7, 12],
            [(CommentaryReason.OrdinaryVictory, CommentaryTone.Unfiltered)] = [3, 9, 11, 16],
            [(CommentaryReason.FirstVictory, CommentaryTone.Support)] = [3, 11, 15, 18, 19, 21, 22, 24, 25, 27, 29, 30, 33, 35, 37, 40],
            [(CommentaryReason.FirstVictory, CommentaryTone.Banter)] = [2, 5, 6, 8, 9, 13, 16, 17, 18, 21, 25, 26, 29, 30, 34, 36, 37, 39, 40],
            [(CommentaryReason.FirstVictory, CommentaryTone.Unfiltered)] = [3, 4, 6, 7, 15, 17, 19, 20, 22, 23, 24, 28, 29, 30, 34, 36, 39, 40],
            [(CommentaryReason.Comeback, CommentaryTone.Support)] = [1, 2, 4, 5, 7, 8, 11, 12, 15, 16],
            [(CommentaryReason.Comeback, CommentaryTone.Banter)] = [3, 5, 7, 8, 11, 15, 20, 22, 27, 29, 30, 31, 32, 34, 35, 40],
            [(CommentaryReason.Comeback, CommentaryTone.Unfiltered)] = [3, 5, 8, 9, 10, 13, 14],
            [(CommentaryReason.PersonalDefeat, CommentaryTone.Support)] = [1, 4, 9, 10, 11, 17, 18, 24, 27, 31, 37, 38],
            [(CommentaryReason.PersonalDefeat, CommentaryTone.Banter)] = [3, 4, 6, 9, 11, 14],
            [(CommentaryReason.PersonalDefeat, CommentaryTone.Unfiltered)] = [2, 3, 6, 8, 9, 10, 12, 15, 16]
        };
    /// <summary>
    /// Reading this property triggers Load the first time, so an invalid catalog surfaces here as
    /// InvalidDataException.
    /// </summary>
    public static IReadOnlyList<ContextualCommentaryEntry> ContextLines => Content.Value;

    /// <summary>
    /// Builds a new array of texts in catalog order on every access and wraps it read-only.
    /// </summary>
    public static IReadOnlyList<string> RequiredTexts => Array.AsReadOnly(ContextLines.Select(l => l.Text).ToArray());

    /// <summary>Picks a line in the supportive tone.</summary>
    public static CommentaryLine Next(BossVerdict verdict, IEnumerable<string> recent, Random? random = null)
        => Next(verdict, CommentaryTone.Support, recent, random);

    /// <summary>
    /// Candidates come from one of three sources chosen by the resolved reason. Ids seen recently
    /// are excluded, and one of the rest is drawn uniformly with the supplied Random, or
    /// Random.Shared when none is given.
    /// </summary>
    public static CommentaryLine Next(BossVerdict verdict, CommentaryTone tone,
        IEnumerable<string> recent, Random? random = null)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        ArgumentNullException.ThrowIfNull(recent);
        // The generic Enum.IsDefined rejects tone values cast from integers that have no named
        // member.
        if (!Enum.IsDefined(tone)) throw new ArgumentOutOfRangeException(nameof(tone));
        var reason = ResolveReason(verdict);
        CommentaryLine[] candidates;
        // Contextual entries must also list the verdict's duty. Their mood comes from the reason,
        // not from the entry.
        if (Facts.ContainsKey(reason))
            candidates = ContextLines.Where(l => l.Reason == reason && l.Tone == tone && l.Duties.Contains(verdict.Duty))
                .Select(l => new CommentaryLine(l.Id, Mood(reason), tone, l.Text)).ToArray();
        else if (reason == CommentaryReason.LongFarm)
            candidates = FarmCommentary.Lines.Where(l => l.Tone == tone)
                .Select(l => new CommentaryLine(l.Id, VerdictMood.Roast, tone, l.Text)).ToArray();
        else {
            // Catalog lines are matched by the mood derived from the reason. So, for example,
            // InsufficientEvidence selects Learning lines.
            var mood = Mood(reason);
            // The reason and tone build the id prefix. FirstVictory with Banter gives
            // "first-kill-banter-", and the curated number 2 formatted as "00" then yields
            // "first-kill-banter-02".
            var prefix = $"{Prefix(reason)}-{tone.ToString().ToLowerInvariant()}-";
            // ids stays null when no curated list exists for the pair, and the filter below then
            // lets every id through.
            var ids = Curated.TryGetValue((reason, tone), out var numbers)
                ? numbers.Select(n => prefix + n.ToString("00")).ToHashSet(StringComparer.Ordinal) : null;
            candidates = CommentaryCatalog.Lines
                .Where(l => l.Mood == mood && l.Tone == tone && (ids is null || ids.Contains(l.Id))).ToArray();
        }
        // An empty pool happens, for instance, when no contextual entry of this reason and tone
        // lists the verdict's duty.
        if (candidates.Length == 0)
            throw new InvalidDataException("Нет подходящих реплик для подтверждённого повода и роли.");
        var candidateIds = candidates.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // Keeps only recent ids that belong to this pool, then at most Length − 1 of the latest
        // ones. With candidates a, b, c and recent [a, x, b, c, a], the filtered list [a, b, c, a]
        // keeps [c, a], so b is the only eligible line. With distinct ids, at least one line
        // always stays eligible.
        var previous = recent.Where(candidateIds.Contains).TakeLast(candidates.Length - 1).ToHashSet(StringComparer.Ordinal);
        var eligible = candidates.Where(l => !previous.Contains(l.Id)).ToArray();
        // Random.Next(n) returns an index from 0 to n − 1.
        var line = eligible[(random ?? Random.Shared).Next(eligible.Length)];
        // The record copy changes only Text. Id, mood and tone stay as chosen.
        return line with { Text = CommentaryCatalog.ForTarget(line.Text, verdict.IsBoss) };
    }

    public static CommentaryReason ResolveReason(BossVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        var reason = verdict.Reason;
        // An undefined reason or duty ends resolution at once, before Unspecified is rerouted.
        if (!Enum.IsDefined(reason) || !Enum.IsDefined(verdict.Duty)) return CommentaryReason.InsufficientEvidence;
        // Unspecified is never returned as is. It is rerouted first to LongFarm, then to
        // ActionPause, and otherwise by mood. Unknown moods fall back to InsufficientEvidence.
        if (reason == CommentaryReason.Unspecified)
            reason = verdict.IsFarmComment ? CommentaryReason.LongFarm
                : verdict.Situation == "action-pause" ? CommentaryReason.ActionPause
                : verdict.Mood switch
                {
                    VerdictMood.Record => CommentaryReason.DpsRecord,
                    VerdictMood.Progress => CommentaryReason.DpsProgress,
                    VerdictMood.Roast => CommentaryReason.DpsDecline,
                    VerdictMood.NearRecord => CommentaryReason.NearDpsRecord,
                    VerdictMood.FirstKill => CommentaryReason.FirstVictory,
                    VerdictMood.Comeback => CommentaryReason.Comeback,
                    VerdictMood.Wipe => CommentaryReason.PersonalDefeat,
                    VerdictMood.Praise => CommentaryReason.OrdinaryVictory,
                    _ => CommentaryReason.InsufficientEvidence,
                };
        // The duty checks run after rerouting, so a reason reached from Unspecified is still
        // checked. C# binds each pattern before &&, so this reads as (reason is one of three) &&
        // (duty is neither Damage nor Tanking).
        if (reason is CommentaryReason.FasterVictory or CommentaryReason.SurvivalImproved or CommentaryReason.TankingSurvival
            && verdict.Duty is not (CommentaryDuty.Damage or CommentaryDuty.Tanking))
            return CommentaryReason.InsufficientEvidence;
        // Healing reasons pass only for Healing or Mixed duties.
        if (reason is CommentaryReason.HealingRecord or CommentaryReason.HealingProgress or CommentaryReason.HealingParticipation
            && verdict.Duty is not (CommentaryDuty.Healing or CommentaryDuty.Mixed))
            return CommentaryReason.InsufficientEvidence;
        // TankingSurvival already passed the check above with Damage. This narrows it to Tanking
        // alone, so TankingSurvival with Damage ends as InsufficientEvidence.
        if (reason == CommentaryReason.TankingSurvival && verdict.Duty != CommentaryDuty.Tanking)
            return CommentaryReason.InsufficientEvidence;
        // Live pace gain and episode recovery require the Damage duty.
        if (reason is CommentaryReason.LivePaceGain or CommentaryReason.EpisodeRecovery && verdict.Duty != CommentaryDuty.Damage)
            return CommentaryReason.InsufficientEvidence;
        // LiveHealingGain accepts the same duties as the other healing reasons.
        if (reason == CommentaryReason.LiveHealingGain && verdict.Duty is not (CommentaryDuty.Healing or CommentaryDuty.Mixed))
            return CommentaryReason.InsufficientEvidence;
        return reason;
    }

    /// <summary>
    /// Any reason not listed here maps to Learning. That includes InsufficientEvidence and
    /// Unspecified.
    /// </summary>
    private static VerdictMood Mood(CommentaryReason reason) => reason switch
    {
        CommentaryReason.DpsRecord or CommentaryReason.HealingRecord => VerdictMood.Record,
        CommentaryReason.DpsProgress or CommentaryReason.FasterVictory or CommentaryReason.SurvivalImproved
            or CommentaryReason.HealingProgress or CommentaryReason.LivePaceGain or CommentaryReason.LiveHealingGain => VerdictMood.Progress,
        CommentaryReason.DpsDecline or CommentaryReason.LongFarm or CommentaryReason.ActionPause => VerdictMood.Roast,
        CommentaryReason.NearDpsRecord => VerdictMood.NearRecord,
        CommentaryReason.FirstVictory => VerdictMood.FirstKill,
        CommentaryReason.Comeback or CommentaryReason.EpisodeRecovery => VerdictMood.Comeback,
        CommentaryReason.PersonalDefeat => VerdictMood.Wipe,
        CommentaryReason.OrdinaryVictory or CommentaryReason.HealingParticipation or CommentaryReason.TankingSurvival => VerdictMood.Praise,
        _ => VerdictMood.Learning
    };

    /// <summary>
    /// Only the general catalog branch of Next uses this prefix. FirstVictory, PersonalDefeat and
    /// NearDpsRecord have their own prefixes. Any other reason uses its lowercase mood, so
    /// DpsDecline becomes "roast".
    /// </summary>
    private static string Prefix(CommentaryReason reason) => reason switch
    {
        CommentaryReason.FirstVictory => "first-kill",
        CommentaryReason.PersonalDefeat => "wipe",
        CommentaryReason.NearDpsRecord => "near-record",
        _ => Mood(reason).ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Reads the embedded resource and deserializes it. It returns the entries only if every
    /// structural and uniqueness check below passes; otherwise it throws InvalidDataException.
    /// </summary>
    private static IReadOnlyList<ContextualCommentaryEntry> Load()
    {
        // A missing resource stream throws. The using declaration disposes the stream when Load
        // returns.
        using var stream = typeof(ContextualCommentary).Assembly
            .GetManifestResourceStream("BelleVio.CommentaryContext.ru.json") ?? throw new InvalidDataException("Каталог контекстных реплик отсутствует.");
        // Web defaults map camelCase JSON names such as "entries" case-insensitively. The string
        // enum converter lets reasons, tones and duties appear as names.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        // The document must have schema 1, language "ru" and exactly 60 entries. Each entry must
        // be non-null, use a Facts reason and a defined tone, and have an id of at most 80
        // characters and a text of at most 100, neither blank. Duties must be non-empty and
        // defined, and the required facts must match. Ids must be unique ordinally and texts
        // unique ignoring case, and neither may repeat a general catalog line or a farm line.
        if (JsonSerializer.Deserialize<Document>(stream, options) is not
            { Schema: 1, Language: "ru", Entries.Length: TotalContextLines } doc
            || doc.Entries.Any(l => l is not { } || !Facts.TryGetValue(l.Reason, out var required)
                || !Enum.IsDefined(l.Tone) || string.IsNullOrWhiteSpace(l.Id) || l.Id.Length > 80
                || string.IsNullOrWhiteSpace(l.Text) || l.Text.Length > 100 || l.Duties is null or []
                || l.Duties.Any(d => !Enum.IsDefined(d)) || l.RequiredFacts is null
                || !required.ToHashSet(StringComparer.Ordinal).SetEquals(l.RequiredFacts))
            || doc.Entries.Select(l => l.Id).Distinct(StringComparer.Ordinal).Count() != TotalContextLines
            || doc.Entries.Select(l => l.Text).Distinct(StringComparer.OrdinalIgnoreCase).Count() != TotalContextLines
            || doc.Entries.Any(l => CommentaryCatalog.Lines.Any(old => old.Id == l.Id || string.Equals(old.Text, l.Text, StringComparison.OrdinalIgnoreCase))
                || FarmCommentary.Lines.Any(old => old.Id == l.Id || string.Equals(old.Text, l.Text, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Каталог контекстных реплик повреждён.");
        // Each reason in Facts must have exactly two entries per tone. With ten reasons this gives
        // 10 × tones × 2 lines, which matches TotalContextLines = 60 only when there are three tones.
        if (Facts.Keys.Any(reason => Enum.GetValues<CommentaryTone>().Any(tone =>
            doc.Entries.Count(l => l.Reason == reason && l.Tone == tone) != 2)))
            throw new InvalidDataException("Каталог контекстных реплик повреждён.");
        // The caller gets a read-only wrapper over the deserialized array, which nothing else
        // references.
        return Array.AsReadOnly(doc.Entries);
    }

    /// <summary>
    /// Only the shape the JSON binds to; Load does all validation.
    /// </summary>
    private sealed record Document(int Schema, string Language, ContextualCommentaryEntry[] Entries);
}
