/*
 * Turns combat snapshots into what the meter shows and exports: compact numbers, guessed roles,
 * skill names, kill and limit timers, rarity labels, previous attempts, CSV text and a short text
 * summary. Project picks the damage rows or builds matching rows from healing data, Visible ranks
 * them, and Csv and Summary both go through that pair. Tr.English is read on each call to choose
 * the number culture and the CSV separator, so output follows the current language. SelfCheck
 * checks the ranking rules.
 */
using System.Globalization;

namespace BelleVio.Own.App;

public static class RowSelection
{
    public const string HealingDisclosure =
        "Хил/с — среднее лечение за бой; текущее — за последние 5 секунд. Объём распознанных событий лечения; эффективность и перелечение не определены. Поддерживаются периодическое лечение и прямое самолечение.";

    /// <summary>
    /// Values below 10,000 are printed whole with group separators; larger ones are scaled to
    /// thousands, millions or billions and keep at most three significant digits, e.g. 12,345
    /// becomes 12.345, gets one decimal and prints as "12.3" plus the thousands suffix. The
    /// thresholds sit at 999,500 rather than 1,000,000 so a value that would round to "1000
    /// thousand" is shown as "1 million" instead (999,500 / 1,000,000 = 0.9995, rounded to two
    /// places gives 1).
    /// </summary>
    public static string Short(decimal value)
    {
        var magnitude = Math.Abs(value);
        var (scale, suffix) = magnitude switch
        {
            >= 999_500_000m => (1_000_000_000m, Tr.T(" млрд")),
            >= 999_500m => (1_000_000m, Tr.T(" млн")),
            >= 10_000m => (1000m, Tr.T(" тыс.")),
            _ => (1m, ""),
        };
        var formatCulture = Tr.English ? CultureInfo.InvariantCulture : Russian;
        if (scale == 1m)
            return Math.Round(value).ToString(
                "N0", formatCulture);
        var scaled = value / scale;
        // At or above 99.95 no decimals are kept, at or above 9.995 one is kept, otherwise two;
        // the cut points are the values that would round up into the next band.
        var precision = Math.Abs(scaled) >= 99.95m ? 0
            : Math.Abs(scaled) >= 9.995m ? 1 : 2;
        return Math.Round(scaled, precision, MidpointRounding.AwayFromZero)
            .ToString("0.##", formatCulture) +
               suffix;
    }

    /// <summary>
    /// A role is returned only when exactly one known role appears among the abilities; no known
    /// role or two different ones both give Unknown. Take(2) stops classifying as soon as a second
    /// distinct role shows up.
    /// </summary>
    public static CombatRole GuessRole(IEnumerable<uint> abilities)
    {
        var roles = abilities
            .Select(ability => SkillClassClassifier.Classify(ability, ability >= 1_000_000_000))
            .Where(role => role != CombatRole.Unknown)
            .Distinct()
            .Take(2)
            .ToArray();
        return roles.Length == 1 ? roles[0] : CombatRole.Unknown;
    }

    public static string SkillName(IReadOnlyDictionary<uint, string> names, uint ability)
    {
        // Ids of a billion or more are divided by 100 to get a skill id, and the last lookup
        // rounds that down to a multiple of 10,000. For example, 1,234,567,890 tries itself, then
        // 12,345,678, then 12,340,000, and falls back to a numbered label.
        var skill = ability >= 1_000_000_000u ? ability / 100u : ability;
        return names.TryGetValue(ability, out var name)
            || names.TryGetValue(skill, out name)
            || names.TryGetValue(skill - skill % 10000u, out name)
            ? name
            : Tr.T("Навык #") + ability;
    }

    public static TimeSpan? TimeToKill(KnownTarget? target, CombatView view)
    {
        // Yields no time when there is no target, its health is unknown, or its health is zero or
        // below.
        if (target?.Health is not > 0)
            return null;
        // Берём свежую скорость, если она есть.
        var dps = view.RecentDps > 0m ? view.RecentDps : view.Dps;
        if (dps <= 0m)
            return null;
        var seconds = (double)(target.Health.Value / dps);
        // Estimates over a day are dropped, and the time is rounded up to whole seconds: 1,000
        // health at 300 DPS is 3.33 s, shown as 4 s.
        return seconds > 86_400d ? null : TimeSpan.FromSeconds(Math.Ceiling(seconds));
    }

    public static TimeSpan? LimitLeft(CombatView view, IReadOnlyDictionary<string, int> limits)
    {
        var target = view.Target;
        if (target is null
            || !limits.TryGetValue(target.NpcId.ToString(CultureInfo.InvariantCulture), out var limit))
            return null;
        // Becomes negative once the fight runs past the limit.
        return TimeSpan.FromSeconds(limit) - view.Elapsed;
    }

    /// <summary>
    /// Accepts "m:ss" (seconds 0–59) or a decimal number of minutes with a dot or comma, so "2:30"
    /// gives 150 and "1,5" gives 90; anything else, or a result outside 10–7200 seconds, gives
    /// null.
    /// </summary>
    public static int? ParseLimit(string text)
    {
        text = text.Trim().Replace(',', '.');
        int seconds;
        if (text.Split(':') is [var minutesText, var secondsText]
            && int.TryParse(minutesText, out var minutes)
            && int.TryParse(secondsText, out var rest) && rest is >= 0 and < 60)
            seconds = minutes * 60 + rest;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) && value < 1000d)
            seconds = (int)Math.Round(value * 60d);
        else
            return null;
        return seconds is < 10 or > 7200 ? null : seconds;
    }

    /// <summary>
    /// The number is a sort order for the known grades; unknown grades keep their trimmed text with
    /// order 0, and null or blank gives a dash.
    /// </summary>
    public static (string Label, int Order) Rarity(string? grade) => grade?.Trim().ToLowerInvariant() switch
    {
        "common" => (Tr.T("Обычный"), 1),
        "rare" => (Tr.T("Редкий"), 2),
        "legend" => (Tr.T("Легендарный"), 3),
        "unique" => (Tr.T("Уникальный"), 4),
        "epic" => (Tr.T("Героический"), 5),
        "special" => (Tr.T("Особый"), 6),
        _ when !string.IsNullOrWhiteSpace(grade) => (grade.Trim(), 0),
        _ => ("—", 0),
    };

    public static decimal ChanceValue(LootDrop drop)
    {
        // The maximum percent is preferred, then the minimum, and a drop with neither sorts as 0.
        return drop.MaximumPercent ?? drop.MinimumPercent ?? 0m;
    }

    /// <summary>
    /// Lists earlier fights against the same NPC in which the player appears as an identified row,
    /// oldest first, then appends the current fight, marked true, if the player is in it. The
    /// current fight is left out of the history by its start time.
    /// </summary>
    public static IReadOnlyList<Attempt> Attempts(CombatView current, IEnumerable<CombatView> fights, string player)
    {
        var target = current.Target;
        if (target is null)
            return [];
        var history = fights
            .Where(fight => fight.Target?.NpcId == target.NpcId
                && fight.Started != current.Started)
            .Select(fight => (fight, person: fight.Participants
                .FirstOrDefault(row => row.Identified && row.Name == player)))
            .Where(pair => pair.person is not null)
            .OrderBy(pair => pair.fight.Started)
            .Select(pair => new Attempt(pair.fight.Started, pair.fight.Elapsed,
                pair.person!.Dps, false));
        // In the current fight the player is matched by name alone, without the Identified check
        // applied to past fights.
        var mine = current.Participants.FirstOrDefault(row => row.Name == player);
        return mine is null ? [.. history]
            : [.. history, new Attempt(current.Started, current.Elapsed, mine.Dps, true)];
    }

    public static string Csv(CombatView view, MeterMetric metric, Func<CombatRole, string> roleName)
    {
        // With the Russian culture the decimal separator is a comma, so fields are separated by
        // semicolons instead.
        var separator = Tr.English ? "," : ";";
        var culture = Tr.English ? CultureInfo.InvariantCulture : Russian;
        // Fields holding the separator, a quote or a newline are wrapped in quotes with inner
        // quotes doubled.
        string Cell(string value)
            => value.Contains(separator) || value.Contains('"') || value.Contains('\n')
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        string Number(decimal value)
            => Math.Round(value, 1).ToString("0.#", culture);
        var rate = metric == MeterMetric.Hps ? "HPS" : "DPS";
        var lines = new List<string> { string.Join(separator,
        [ Tr.T("Место"), Tr.T("Игрок"), Tr.T("Класс"), rate,
            metric == MeterMetric.Hps ? Tr.T("Лечение") : Tr.T("Урон"),
            Tr.T("Доля %"), Tr.T("Криты %"), Tr.T("Получено"), Tr.T("Смерти")]) };
        foreach (var person in Visible(Project(view, metric)))
        {
            var row = person.Participant;
            lines.Add(string.Join(separator,
            [person.Rank.ToString(CultureInfo.InvariantCulture), Cell(row.Name),
                Cell(roleName(row.Role)), Number(row.Dps), Number(row.Damage), Number(row.Share),
                row.Hits > 0 ? Number(row.CriticalHits * 100m / row.Hits) : "",
                Number(row.DamageTaken), row.Deaths.ToString(CultureInfo.InvariantCulture)]));
        }

        // Rows end in CRLF, including the last one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// Разрешает только HTTPS-webhook с discord.com/discordapp.com.
    /// </summary>
    public static bool IsDiscordWebhook(string? url)
    {
        // The input is trimmed first. On top of the host check, it requires the default HTTPS
        // port, no user info, a path under /api/webhooks/ and no query or fragment.
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && uri.UserInfo.Length == 0
            && (uri.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("discordapp.com", StringComparison.OrdinalIgnoreCase))
            && uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.Ordinal)
            && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }

    /// <summary>
    /// Any value other than "Solo" or "Group", including unknown ones, is shown as a raid.
    /// </summary>
    public static string ProfileTitle(string profile) => profile switch
    {
        "Solo" => Tr.T("Соло"),
        "Group" => Tr.T("Группа"),
        _ => Tr.T("Рейд"),
    };

    public static string ProfileFor(int participants)
        => participants <= 1 ? "Solo" : participants <= 4 ? "Group" : "Raid";

    public static string Summary(CombatView view, MeterMetric metric, string? target)
    {
        // Only the top five ranked rows make it into the summary, one per line after the header.
        var rows = Visible(Project(view, metric)).Take(5);
        var label = metric == MeterMetric.Hps ? "HPS" : "DPS";
        return "BelleVio · " + (target is null ? "" : target + " · ") +
            TimeText.Duration(view.Elapsed) + " · " + label + Tr.T(" группы ") + Short(Rate(view, metric)) +
            string.Concat(rows.Select(row =>
                $"\n{row.Rank}. {row.Participant.Name} — {Short(row.Participant.Dps)} {label} ({row.Participant.Share.ToString("0.0", Russian)}%)"));
    }

    /// <summary>
    /// For healing, each healer becomes a row whose healing total takes the slot used for damage,
    /// its HPS the rate slot and its ticks the hit slot, so ranking and CSV columns work unchanged.
    /// If there is no healing data the result is empty.
    /// </summary>
    public static IReadOnlyList<ParticipantTotals> Project(CombatView view, MeterMetric metric)
        => metric == MeterMetric.Hps
            ? view.Healing?.Participants.Select(person => new ParticipantTotals(
                person.Key, person.Name, person.Role, person.IsOwn, person.Identified,
                person.Healing, person.Hps, person.Share, person.Ticks, 0,
                Array.Empty<AbilityTotals>(), person.RecentHps, 0m, null, null, 0, null, null)).ToArray() ?? []
            : view.Participants;

    public static decimal Rate(CombatView view, MeterMetric metric)
        => metric == MeterMetric.Hps ? view.Healing?.Hps ?? 0m : view.Dps;

    public static decimal RecentRate(CombatView view, MeterMetric metric)
        => metric == MeterMetric.Hps ? view.RecentHps : view.RecentDps;

    /// <summary>
    /// Gives a bar fraction clamped to 0–1 against the leader: 250 against 1,000 gives 0.25, and
    /// any non-positive input gives 0.
    /// </summary>
    public static double DamageFraction(decimal damage, decimal leaderDamage)
    {
        if (damage <= 0m || leaderDamage <= 0m)
            return 0d;
        if (damage >= leaderDamage)
            return 1d;
        return (double)(damage / leaderDamage);
    }

    /// <summary>
    /// Every row is kept. Rows are sorted by damage from highest to lowest, ties go to the lower
    /// key, and the rank is the 1-based position.
    /// </summary>
    public static IReadOnlyList<RankedParticipant> Visible(IReadOnlyList<ParticipantTotals> participants)
        => participants
        .OrderByDescending(person => person.Damage)
        .ThenBy(person => person.Key)
        .Select((person, index) => new RankedParticipant(index + 1, person))
        .ToArray();
    public static void SelfCheck()
    {
        // Eight players with damage 99 down to 92; only player 7 is marked as own, so it must land
        // at rank 7.
        var people = Enumerable.Range(1, 8).Select(i => new ParticipantTotals(
            (ulong)i, $"Player {i}", default, i == 7, true,
            100 - i, 10m, 10m, 1, 0, Array.Empty<AbilityTotals>(), 0m, 0m,
            null, null, 0, null, null)).ToArray();
        var visible = Visible(people);
        if (visible.Count != 8 || visible[6].Rank != 7 || !visible[6].Participant.IsOwn
            || visible[3].Rank != 4 || Visible([]).Count != 0
            || Visible(people.Take(3).ToArray()).Count != 3
            || Visible(people.Reverse().ToArray())[0].Participant.Key != 1UL)
        {
            throw new InvalidOperationException(Tr.T("Проверка видимых строк не пройдена."));
        }
    }

    static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public static readonly string[] Profiles = ["Solo", "Group", "Raid"];
}
