/*
 * Saves fight records as JSON files in one directory, reads them back and checks every record
 * against a long list of consistency rules. A fight is validated, then written to a
 * fight-<start>-<id>.json name through a temporary file and a move, and the oldest fight files
 * beyond RetainLimit are deleted. Recovery records use pending-<id>.json names: SaveRecovery
 * writes them, and ReadRecovery returns the finished ones, deleting any pending file whose fight
 * file already holds the same content. Every write and every read passes through Validate, which
 * recomputes totals, shares and rates exactly and checks that each identity agrees between the
 * damage and healing lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleVio.Own;

public static class CombatArchive
{
    /// <summary>
    /// The same cap is checked on write, after serialization into the temporary file, and on read,
    /// from the file length before parsing.
    /// </summary>
    const int MaximumFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// ValidateRate accepts a rate division that overflows only when the view is not Complete, the
    /// reported rate is zero and Notice contains exactly this text.
    /// </summary>
    const string DpsOverflowNotice = "DPS выходит за числовой диапазон; проверьте время и урон событий.";
    /// <summary>
    /// Shared by Write, Read and EnsureSame. EnsureSame compares serialized strings, so both sides
    /// must use these same options; CombatRole values are written as names rather than numbers.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter<CombatRole>() }
    };

    /// <summary>The history keeps this many of the newest fights; saving one deletes older ones.</summary>
    public const int RetainLimit = 75;

    /// <summary>
    /// A fresh random id gives every call its own file name, so two saves of equal fights produce
    /// two files.
    /// </summary>
    public static void Save(string directory, CombatView view) => Save(directory, view, Guid.NewGuid());

    /// <summary>
    /// Validation runs before anything touches the disk, so an invalid view throws without writing.
    /// A view with no Started value passes Validate only when it has no finish, no elapsed time, no
    /// damage and no positive healing, and it is then skipped silently. Pruning runs even when
    /// Write returned early because an identical file already existed. For example, with 80 fight
    /// files the five that sort first are deleted. ToArray collects the names before any deletion
    /// begins.
    /// </summary>
    internal static void Save(string directory, CombatView view, Guid id)
    {
        Validate(view);
        if (view.Started is null) return;
        var path = ArchivePath(directory, view, id);
        Write(path, view);
        // Names begin with the fight's start time, so their order is the fights' age.
        foreach (var old in Directory.EnumerateFiles(directory, "fight-*.json").Order().SkipLast(RetainLimit).ToArray())
            File.Delete(old);
    }

    /// <summary>
    /// Unlike Save, this does not require a Started value and does not prune. If the pending file
    /// already exists, its content must match or Write throws.
    /// </summary>
    internal static void SaveRecovery(string directory, ArchiveRecovery entry)
    {
        Validate(entry.View);
        Write(RecoveryPath(directory, entry.Id), entry.View);
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone, so removing an id twice is
    /// harmless.
    /// </summary>
    internal static void RemoveRecovery(string directory, Guid id) => File.Delete(RecoveryPath(directory, id));

    internal static IReadOnlyList<ArchiveRecovery> ReadRecovery(string directory, Action<string> warning)
    {
        if (!Directory.Exists(directory)) return [];
        var recovered = new List<ArchiveRecovery>();
        var events = 0;
        // Ordinal ordering of the names, which is the order of the ids, fixes which records fall
        // under the 1000-record and 100000-event caps.
        foreach (var path in Directory.EnumerateFiles(directory, "pending-*.json").Order())
        {
            try
            {
                // Drops the eight characters of "pending-". The rest must be a 32-digit hex Guid
                // in the N format and must not be all zeros.
                var identity = Path.GetFileNameWithoutExtension(path)[8..];
                if (!Guid.TryParseExact(identity, "N", out var id) || id == Guid.Empty)
                    throw new InvalidDataException("Некорректное имя резервной записи.");
                var view = Read(path);
                // Unfinished or empty records are reported through the warning callback and left
                // on disk.
                if (!view.HasActivity || view.Finished is null) throw new InvalidDataException("Резервная запись боя не завершена.");
                // The id comes from the pending file's name, so a record that was already archived
                // maps to the same fight file name.
                var finished = ArchivePath(directory, view, id);
                // A matching fight file means the pending copy is redundant. If the contents
                // differ, EnsureSame throws, and the pending file stays on disk with a warning.
                if (File.Exists(finished))
                {
                    EnsureSame(finished, view);
                    File.Delete(path);
                    continue;
                }
                // Caps recovery at 1000 records and 100000 events in total. The limit is written
                // as 100000 - events so the sum cannot overflow int. A record over the limit is
                // reported and its file stays on disk for a later run.
                if (recovered.Count >= 1000 || view.EventCount > 100000 - events)
                    throw new InvalidDataException("Лимит восстановления истории; резервная запись оставлена на диске.");
                // Records are counted only after every check has passed, so a rejected file does
                // not use up the caps.
                recovered.Add(new ArchiveRecovery(id, view));
                events += view.EventCount;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                // Only the four listed exception types are caught. Any other exception stops the
                // whole scan and propagates to the caller.
                warning($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }
        return recovered;
    }

    /// <summary>
    /// The name starts with Started to the second, followed by the id as 32 hex digits. The start
    /// time leads so that ordinal order follows the fights' age.
    /// </summary>
    static string ArchivePath(string directory, CombatView view, Guid id) =>
        Path.Combine(directory, $"fight-{view.Started:yyyyMMdd-HHmmss}-{id:N}.json");

    static string RecoveryPath(string directory, Guid id) =>
        Path.Combine(directory, $"pending-{id:N}.json");

    /// <summary>
    /// An existing file is never overwritten; it only has to match the view. The data is flushed to
    /// disk before the move, so the final name appears only once the content is complete. File.Move
    /// without overwrite throws if the name was taken in the meantime. The finally block deletes
    /// the temporary file after any failure; after a successful move, that file no longer exists.
    /// </summary>
    static void Write(string path, CombatView view)
    {
        if (File.Exists(path))
        {
            EnsureSame(path, view);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix, together with FileMode.CreateNew, keeps concurrent writers from sharing
        // a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, view, Options);
                // The size check comes after serialization, so an oversized record is fully
                // written into the temporary file and then deleted by the finally block.
                if (stream.Length > MaximumFileBytes) throw new InvalidDataException("Запись боя превышает 16 МиБ.");
                stream.Flush(true);
            }
            File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Every file that is read must pass the same Validate rules as a record being saved. A JSON
    /// null literal deserializes to null and is rejected here.
    /// </summary>
    static CombatView Read(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaximumFileBytes) throw new InvalidDataException("Запись превышает 16 МиБ.");
        var view = JsonSerializer.Deserialize<CombatView>(stream, Options);
        if (view is null) throw new InvalidDataException("Пустая запись боя.");
        Validate(view);
        return view;
    }

    /// <summary>
    /// Both sides are re-serialized with the same options. Whitespace or formatting differences on
    /// disk do not matter, but any field difference does.
    /// </summary>
    static void EnsureSame(string path, CombatView view)
    {
        if (JsonSerializer.Serialize(Read(path), Options) != JsonSerializer.Serialize(view, Options))
            throw new InvalidDataException("Идентификатор записи уже занят другим боем.");
    }

    /// <summary>
    /// A lazy iterator. The directory check runs when enumeration starts, not when the method is
    /// called, and files come back in file-system order. Only fight files are read; pending files
    /// are skipped. An unreadable file is reported through the optional callback and then skipped.
    /// </summary>
    public static IEnumerable<CombatView> Enumerate(string directory, Action<string>? unreadableFile = null)
    {
        if (!Directory.Exists(directory)) yield break;
        foreach (var path in Directory.EnumerateFiles(directory, "fight-*.json"))
        {
            CombatView? view = null;
            try { view = Read(path); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                unreadableFile?.Invoke($"{Path.GetFileName(path)}: {ex.Message}");
            }
            if (view is not null) yield return view;
        }
    }

    /// <summary>
    /// Order of checks: fields of the view, the target, the recent sums, each participant with its
    /// abilities, the damage totals and shares, the encounter evidence, then the healing section.
    /// The first rule broken throws InvalidDataException.
    /// </summary>
    static void Validate(CombatView view)
    {
        // When Started is null and Finished is set, the earlier clause throws first, so
        // Started!.Value is only reached with a start present. Elapsed must leave room for Started
        // plus Elapsed within DateTimeOffset, and a finished view needs Elapsed exactly equal to
        // Finished minus Started. Complete views must have empty Notice and Problems.
        if (view is null || view.Participants is null || view.Participants.Count > 4096 || view.Notice is null
            || view.Notice.Length > 16_384 || view.Elapsed < TimeSpan.Zero || view.Damage < 0 || view.Dps < 0
            || view.Started is null
                && (view.Finished is not null || view.Elapsed != TimeSpan.Zero || view.Damage != 0 || view.Healing?.Total > 0)
            || view.Started is { } archiveStart
                && view.Elapsed.Ticks > DateTimeOffset.MaxValue.UtcTicks - archiveStart.UtcTicks
            || view.Finished is { } archiveFinish
            && ((view.Started is { } archiveTimelineStart && archiveFinish < archiveTimelineStart)
                || view.Elapsed != archiveFinish - view.Started!.Value)
            || view.Complete && view.Notice.Length > 0
            || view.Problems is null || view.Problems.Length > 16_384 || view.Complete && view.Problems.Length > 0
            || !double.IsFinite(view.TimelineStep) || view.TimelineStep < 0)
            throw new InvalidDataException("Некорректная запись боя.");
        // Health and maximum health are checked with patterns, so a missing value passes, and
        // health above the maximum is rejected only when both are present.
        if (view.Target is { } target)
        {
            if (target.Key == 0 || target.NpcId <= 0 || target.Level is < 1 or > 1000
                || string.IsNullOrWhiteSpace(target.Name) || target.Name.Length > 256
                || target.Health is < 0 || target.MaximumHealth is <= 0
                || target.Health > target.MaximumHealth)
                throw new InvalidDataException("Некорректная запись цели.");
        }
        // Recent sums must stay between zero and their totals, and must be zero once the fight has
        // finished.
        ValidateRecent(view.Damage, view.RecentDps, view);
        ValidateRecent(view.Healing?.Total ?? 0m, view.RecentHps, view);
        // Elapsed converted to decimal seconds. For example, 905000000 ticks divided by 10000000
        // gives 90.5.
        var seconds = (decimal)view.Elapsed.Ticks / TimeSpan.TicksPerSecond;
        decimal participantSum = 0, recentSum = 0;
        var eventCount = 0;
        // ownKey and identities are shared by the damage and healing loops, so one key must look
        // the same in both lists. Only one key may be marked as the player's own.
        ulong? ownKey = null;
        var identities = new Dictionary<ulong, (string Name, CombatRole Role, bool IsOwn, bool Identified)>();
        var keys = new HashSet<ulong>();
        // Keys must be unique within the damage list. A Complete view also requires every
        // participant to be identified.
        foreach (var participant in view.Participants)
        {
            // eventCount is added to inside the condition and carries on through the
            // healer loop. Hits and ticks together may not pass 100000.
            if (participant is null || participant.Key == 0 || !keys.Add(participant.Key)
                || string.IsNullOrWhiteSpace(participant.Name) || participant.Name.Length > 128
                || !Enum.IsDefined(participant.Role) || participant.Damage < 0 || participant.Dps < 0
                || participant.Share is < 0 or > 100 || participant.Hits is < 0 or > 100000
                || participant.CriticalHits < 0 || participant.CriticalHits > participant.Hits
                || view.Complete && !participant.Identified
                || participant.Abilities is null || participant.Abilities.Count > 100000
                || (eventCount += participant.Hits) > FightEngine.MaximumHits)
                throw new InvalidDataException("Некорректная запись участника.");
            ValidateIdentity(participant.Key, participant.Name, participant.Role, participant.IsOwn, participant.Identified, identities, ref ownKey);
            ValidateRecent(participant.Damage, participant.RecentDps, view);
            // Rotation, cadence and death recap values must be finite and non-negative, and every
            // list must stay within its limit.
            if (participant.DamageTaken < 0 || participant.Deaths < 0
                || participant.Timeline is { Count: > 151 } || participant.Timeline?.Any(value => value < 0) == true
                || participant.Rotation is { Count: > FightEngine.MaximumRotation }
                || participant.Rotation?.Any(use => use is null || !double.IsFinite(use.At) || use.At < 0) == true
                || participant.Cadence is { } cadence
                && (cadence.Casts < 0
                    || new[] { cadence.PerMinute, cadence.LongestGap, cadence.IdleSeconds }.Any(value => !double.IsFinite(value) || value < 0)
                    || cadence.IdleGaps < 0)
                || participant.DeathRecaps is { Count: > FightEngine.MaximumRecaps }
                || participant.DeathRecaps?.Any(recap => recap?.Hits is null || !double.IsFinite(recap.At)
                    || recap.At < 0 || recap.Hits.Count > FightEngine.RecapHits
                    || recap.Hits.Any(hit => hit is null || !double.IsFinite(hit.Before) || hit.Before < 0
                        || hit.Amount <= 0 || string.IsNullOrWhiteSpace(hit.Source) || hit.Source.Length > 256)) == true)
                throw new InvalidDataException("Некорректная запись участника.");
            // Ability keys are unique per participant. Each ability's damage is a whole number
            // from 1 to long.MaxValue per hit on average; for example, 3 hits with damage 2 fail
            // because 2 < 3. The running abilityHits may not pass the participant's hits.
            var abilityKeys = new HashSet<uint>();
            decimal abilityDamage = 0, abilityRecent = 0;
            int abilityHits = 0, abilityCritical = 0;
            foreach (var ability in participant.Abilities)
            {
                if (ability is null || !abilityKeys.Add(ability.Key) || ability.Hits is < 1 or > 100000
                    || ability.CriticalHits < 0 || ability.CriticalHits > ability.Hits
                    || ability.Dps < 0 || ability.MaxHit < 0 || ability.MaxHit > ability.Damage
                    || ability.Casts < 0 || ability.Damage < ability.Hits
                    || ability.Damage > (decimal)long.MaxValue * ability.Hits
                    || decimal.Truncate(ability.Damage) != ability.Damage
                    || (abilityHits += ability.Hits) > participant.Hits)
                    throw new InvalidDataException("Некорректная запись навыка.");
                abilityDamage += ability.Damage;
                abilityCritical += ability.CriticalHits;
                ValidateRate(ability.Damage, ability.Dps, seconds, view);
                ValidateRecent(ability.Damage, ability.RecentDps, view);
                abilityRecent += ability.RecentDps;
            }
            // Exact equality: abilities must add up to the participant's damage, hits, critical
            // hits and recent rate, with no rounding allowed.
            if (abilityDamage != participant.Damage || abilityHits != participant.Hits
                || abilityCritical != participant.CriticalHits || abilityRecent != participant.RecentDps)
                throw new InvalidDataException("Итоги навыков не совпадают с участником.");
            ValidateRate(participant.Damage, participant.Dps, seconds, view);
            participantSum += participant.Damage;
            recentSum += participant.RecentDps;
        }
        // The participants' damage and recent rates must add up exactly to the view's totals.
        if (participantSum != view.Damage || recentSum != view.RecentDps)
            throw new InvalidDataException("Итог урона не совпадает с участниками.");
        ValidateRate(view.Damage, view.Dps, seconds, view);
        // Each share is recomputed with decimal division and must match exactly. For example, 250
        // out of 1000 gives 25, while 1 out of 3 gives 33.33… to decimal precision. When total
        // damage is zero, every share must be zero.
        foreach (var participant in view.Participants)
            if (participant.Share != (view.Damage > 0 ? participant.Damage * 100 / view.Damage : 0m))
                throw new InvalidDataException("Доля урона не совпадает с итогом боя.");
        // Evidence is checked before the healing section, so its lookup of the player's own healer
        // uses null-safe access on a list not yet validated.
        ValidateEvidence(view);
        if (view.Healing is not { } healing) return;
        if (healing.Participants is null || healing.Participants.Count > 4096
            || healing.Total < 0 || healing.Hps < 0)
            throw new InvalidDataException("Некорректная запись лечения.");
        decimal healerSum = 0, healerRecent = 0;
        keys.Clear();
        foreach (var healer in healing.Participants)
        {
            // Unlike hits, healer ticks must be at least 1. A healer marked as own must be
            // identified, and eventCount keeps adding from the participant loop.
            if (healer is null || healer.Key == 0 || !keys.Add(healer.Key) || string.IsNullOrWhiteSpace(healer.Name)
                || healer.Name.Length > 128 || !Enum.IsDefined(healer.Role)
                || healer.Healing < 0 || healer.Hps < 0 || healer.Share is < 0 or > 100
                || healer.SelfHealing < 0 || healer.SelfHealing > healer.Healing
                || healer.Ticks is < 1 or > 100000
                || view.Complete && !healer.Identified
                || !healer.Identified && healer.IsOwn
                || healer.Abilities is null || healer.Abilities.Count > 100000
                || (eventCount += healer.Ticks) > FightEngine.MaximumHits)
                throw new InvalidDataException("Некорректная запись целителя.");
            // A key that appears in both lists must carry the same name, role, own flag and
            // identified flag.
            ValidateIdentity(healer.Key, healer.Name, healer.Role, healer.IsOwn, healer.Identified, identities, ref ownKey);
            ValidateRecent(healer.Healing, healer.RecentHps, view);
            var abilityKeys = new HashSet<uint>();
            decimal abilityHealing = 0, abilitySelf = 0, abilityRecent = 0;
            int abilityTicks = 0;
            foreach (var ability in healer.Abilities)
            {
                // The same whole-number rule as for damage applies per tick: healing and
                // self-healing are integral, with healing between 1 and long.MaxValue per tick,
                // and self-healing no larger than healing.
                if (ability is null || !abilityKeys.Add(ability.Key) || ability.Ticks is < 1 or > 100000
                    || ability.Hps < 0 || ability.Healing < ability.Ticks || ability.Healing > (decimal)long.MaxValue * ability.Ticks
                    || decimal.Truncate(ability.Healing) != ability.Healing || ability.SelfHealing < 0
                    || ability.SelfHealing > ability.Healing || decimal.Truncate(ability.SelfHealing) != ability.SelfHealing
                    || (abilityTicks += ability.Ticks) > healer.Ticks)
                    throw new InvalidDataException("Некорректная запись навыка лечения.");
                abilityHealing += ability.Healing;
                abilitySelf += ability.SelfHealing;
                ValidateRate(ability.Healing, ability.Hps, seconds, view);
                ValidateRecent(ability.Healing, ability.RecentHps, view);
                abilityRecent += ability.RecentHps;
            }
            if (abilityHealing != healer.Healing || abilitySelf != healer.SelfHealing
                || abilityTicks != healer.Ticks || abilityRecent != healer.RecentHps)
                throw new InvalidDataException("Итоги навыков лечения не совпадают с целителем.");
            ValidateRate(healer.Healing, healer.Hps, seconds, view);
            healerSum += healer.Healing;
            healerRecent += healer.RecentHps;
        }
        // Healers' recent rates are compared with the view's RecentHps, which ValidateRecent has
        // already bounded by the healing total.
        if (healerSum != healing.Total || healerRecent != view.RecentHps)
            throw new InvalidDataException("Итог лечения не совпадает с целителями.");
        ValidateRate(healing.Total, healing.Hps, seconds, view);
        foreach (var healer in healing.Participants)
            if (healer.Share != (healing.Total > 0 ? healer.Healing * 100 / healing.Total : 0m))
                throw new InvalidDataException("Доля лечения не совпадает с итогом боя.");
    }

    static void ValidateEvidence(CombatView view)
    {
        var evidence = view.Encounter;
        if (evidence is null) return;
        // Only schema 1 is accepted. Evidence requires both a start and a finish, and a Reliable
        // record must list no problems.
        if (evidence.Schema != 1 || !Enum.IsDefined(evidence.EndReason)
            || evidence.MapId is < 1 or >= 10_000_000 || evidence.Targets is null
            || evidence.Targets.Count > 4096 || view.Started is null || view.Finished is null
            || evidence.Reliable && view.Problems.Length > 0)
            throw new InvalidDataException("Некорректные сведения о попытке.");
        if (evidence.Own is { } actor && (actor.Key == 0 || !actor.IsOwn
            || string.IsNullOrWhiteSpace(actor.Name) || actor.Name.Length > 128
            || !Enum.IsDefined(actor.Role) || actor.ServerId is < 1000 or > 2999))
            throw new InvalidDataException("Некорректная личность игрока в попытке.");
        var keys = new HashSet<ulong>();
        decimal totalDamage = 0, ownDamage = 0, ownTaken = 0;
        var ownHits = 0;
        var incomingHits = 0;
        var archiveSamples = 0;
        decimal scopedHealing = 0;
        var scopedTicks = 0;
        // Match by key and own flag. Either result may be null even when Own is set, and the later
        // limits then treat its totals as zero.
        var ownParticipant = evidence.Own is { } own
            ? view.Participants.FirstOrDefault(participant => participant.Key == own.Key && participant.IsOwn)
            : null;
        var ownHealer = evidence.Own is { } ownActor
            ? view.Healing?.Participants?.FirstOrDefault(healer => healer?.IsOwn == true && healer.Key == ownActor.Key)
            : null;
        foreach (var attempt in evidence.Targets)
        {
            var target = attempt?.Target;
            // Target keys are unique across attempts. Each attempt's time window lies within the
            // fight's. Per-player figures require Own. A kill requires zero health and no reused
            // identity, and FullStart requires a known maximum health.
            if (target is null || !keys.Add(target.Key) || target.Key == 0 || target.NpcId <= 0
                || target.Level is < 1 or > 1000
                || string.IsNullOrWhiteSpace(target.Name) || target.Name.Length > 256
                || target.Health is < 0 || target.MaximumHealth is <= 0
                || target.Health > target.MaximumHealth || attempt!.Started < view.Started
                || attempt.Finished < attempt.Started || attempt.Finished > view.Finished
                || attempt.TotalDamage <= 0 || attempt.TotalDamage > view.Damage
                || decimal.Truncate(attempt.TotalDamage) != attempt.TotalDamage || attempt.OwnDamage < 0
                || attempt.OwnDamage > attempt.TotalDamage
                || decimal.Truncate(attempt.OwnDamage) != attempt.OwnDamage
                || attempt.OwnHits is < 0 or > 100000 || attempt.OwnDamage < attempt.OwnHits
                || attempt.OwnDamage > (decimal)long.MaxValue * attempt.OwnHits
                || attempt.OwnDeaths < 0 || attempt.DamageParticipants is < 1 or > 4096
                || attempt.OwnHits > 0 && evidence.Own is null
                || attempt.OwnDeadAtEnd && evidence.Own is null
                || attempt.FullStart && target.MaximumHealth is null
                || attempt.Killed && (target.Health != 0 || attempt.ReusedIdentity)
                || attempt.Cohort is { } cohort && (string.IsNullOrWhiteSpace(cohort) || cohort.Length > 65536))
                throw new InvalidDataException("Некорректные сведения о цели попытки.");
            // Running sums are checked after each addition. For example, with view damage 1000,
            // attempts of 600 and 500 bring the total to 1100 and throw on the second attempt.
            totalDamage += attempt.TotalDamage;
            ownDamage += attempt.OwnDamage;
            ownHits += attempt.OwnHits;
            if (totalDamage > view.Damage || ownDamage > view.Damage || ownHits > 100000)
                throw new InvalidDataException("Суммы целей превышают итоги боя.");
            // archiveSamples is passed by ref, so the sample cap covers all attempts together.
            ValidateProgress(attempt, evidence.Own is not null, ref archiveSamples);
            if (attempt.Workload is { } workload)
            {
                // Target-scoped healing is allowed only when the evidence lists exactly one
                // target. Each attempt's healing stays within the player's own healer totals.
                if (evidence.Own is null || workload.HealingTicks is < 0 or > 100000
                    || workload.Healing < workload.HealingTicks
                    || workload.Healing > (decimal)long.MaxValue * workload.HealingTicks
                    || decimal.Truncate(workload.Healing) != workload.Healing
                    || workload.IncomingHits is < 0 or > 100000
                    || workload.DamageTaken < workload.IncomingHits
                    || workload.DamageTaken > (decimal)long.MaxValue * workload.IncomingHits
                    || decimal.Truncate(workload.DamageTaken) != workload.DamageTaken
                    || workload.Healing > (ownHealer?.Healing ?? 0) || workload.HealingTicks > (ownHealer?.Ticks ?? 0)
                    || workload.HealingTargetScoped && evidence.Targets.Count != 1)
                    throw new InvalidDataException("Некорректные сведения о вкладе игрока в попытку.");
                // Only scoped healing adds up across attempts; unscoped healing is only bounded
                // attempt by attempt.
                if (workload.HealingTargetScoped)
                {
                    scopedHealing += workload.Healing;
                    scopedTicks += workload.HealingTicks;
                }
                ownTaken += workload.DamageTaken;
                incomingHits += workload.IncomingHits;
                if (scopedHealing > (ownHealer?.Healing ?? 0)
                    || scopedTicks > (ownHealer?.Ticks ?? 0)
                    || ownTaken > (ownParticipant?.DamageTaken ?? 0) || incomingHits > 100000)
                    throw new InvalidDataException("Суммы вклада по целям превышают итоги игрока.");
            }
        }
        if (evidence.Own is { } ownIdentity)
        {
            // The attempts' own damage and hits may not exceed the player's participant totals.
            // Names and roles must match both the participant and healer entries.
            if (ownDamage > (ownParticipant?.Damage ?? 0) || ownHits > (ownParticipant?.Hits ?? 0)
                || ownParticipant is not null
                && (ownParticipant.Name != ownIdentity.Name || ownParticipant.Role != ownIdentity.Role)
                || ownHealer is not null && (ownHealer.Name != ownIdentity.Name
                    || ownHealer.Role != ownIdentity.Role))
                throw new InvalidDataException("Сведения о своей попытке не совпадают с участником.");
        }
    }

    /// <summary>
    /// Samples hold cumulative figures. Their Seconds fall on multiples of StepSeconds, strictly
    /// increase and stay within the attempt's elapsed time, and no counter may decrease from one
    /// sample to the next. Healing appears in samples only when the attempt's workload is
    /// target-scoped.
    /// </summary>
    static void ValidateProgress(TargetAttemptEvidence attempt, bool ownKnown, ref int archiveSamples)
    {
        var progress = attempt.Progress;
        if (progress is null) return;
        // Any sample at all requires a known own player, and the per-attempt count and the running
        // archive count are capped separately.
        if (progress.Count > CombatProgressLimits.MaximumSamples || (archiveSamples += progress.Count) > CombatProgressLimits.MaximumArchiveSamples
            || progress.Count > 0 && !ownKnown)
            throw new InvalidDataException("Профиль боя превышает допустимый размер.");
        CombatProgressSample? previous = null;
        foreach (var sample in progress)
        {
            // Each sample's figures are also bounded by the attempt's totals. For example, sample
            // damage may not exceed the attempt's OwnDamage or the sample's own TotalDamage.
            if (sample is null || sample.Seconds <= 0 || sample.Seconds % CombatProgressLimits.StepSeconds != 0
                || sample.Seconds > CombatProgressLimits.StepSeconds * CombatProgressLimits.MaximumSamples
                || sample.Seconds * TimeSpan.TicksPerSecond > attempt.Elapsed.Ticks
                || sample.Damage < 0 || sample.Damage > attempt.OwnDamage || sample.Damage > sample.TotalDamage
                || decimal.Truncate(sample.Damage) != sample.Damage || sample.TotalDamage < 0
                || sample.TotalDamage > attempt.TotalDamage || decimal.Truncate(sample.TotalDamage) != sample.TotalDamage
                || sample.Hits < 0 || sample.Hits > attempt.OwnHits
                || sample.Damage < sample.Hits || sample.Damage > (decimal)long.MaxValue * sample.Hits
                || sample.Healing < 0 || sample.Healing > (attempt.Workload?.Healing ?? 0)
                || decimal.Truncate(sample.Healing) != sample.Healing || sample.HealingTicks < 0
                || sample.HealingTicks > (attempt.Workload?.HealingTicks ?? 0)
                || sample.Healing < sample.HealingTicks
                || sample.Healing > (decimal)long.MaxValue * sample.HealingTicks
                || ((sample.Healing > 0 || sample.HealingTicks > 0) && attempt.Workload?.HealingTargetScoped != true)
                || previous is not null && (sample.Seconds <= previous.Seconds || sample.Damage < previous.Damage
                    || sample.TotalDamage < previous.TotalDamage || sample.Hits < previous.Hits
                    || sample.Healing < previous.Healing || sample.HealingTicks < previous.HealingTicks))
                throw new InvalidDataException("Некорректный профиль накопленного вклада по цели.");
            previous = sample;
        }
    }

    static void ValidateRecent(decimal amount, decimal recent, CombatView view)
    {
        // A live fight may report a recent sum up to the total amount, but a finished record must
        // report zero.
        if (recent < 0 || recent > amount || view.Finished is not null && recent != 0)
            throw new InvalidDataException("Некорректная сумма событий за последнюю секунду.");
    }

    /// <summary>
    /// The first sighting of a key records its tuple, and later sightings must equal it field by
    /// field. The own check runs before ownKey is set, so the same own key may appear in both
    /// lists, but a second, different own key throws.
    /// </summary>
    static void ValidateIdentity(
        ulong key, string name, CombatRole role, bool isOwn, bool identified,
        Dictionary<ulong, (string Name, CombatRole Role, bool IsOwn, bool Identified)> identities,
        ref ulong? ownKey)
    {
        if (isOwn && ownKey is { } own && own != key)
            throw new InvalidDataException("Некорректная идентификация участника.");
        var current = (name, role, isOwn, identified);
        if (identities.TryGetValue(key, out var previous) && previous != current)
            throw new InvalidDataException("Идентификация участника отличается в уроне и лечении.");
        identities[key] = current;
        if (isOwn) ownKey = key;
    }

    /// <summary>
    /// The rate must equal amount divided by seconds exactly, as decimal. For example, 1000 over 8
    /// seconds gives 125. With zero seconds the expected rate is 0. A huge amount over a tiny
    /// fraction of a second can overflow decimal; that case is accepted only as DpsOverflowNotice
    /// describes.
    /// </summary>
    static void ValidateRate(decimal damage, decimal reported, decimal seconds, CombatView view)
    {
        decimal expected;
        try { expected = seconds > 0 ? damage / seconds : 0m; }
        catch (OverflowException)
        {
            if (reported == 0 && !view.Complete && view.Notice.Contains(DpsOverflowNotice, StringComparison.Ordinal)) return;
            throw new InvalidDataException("Переполнение DPS должно быть явно отмечено в неполной записи боя.");
        }
        if (reported != expected)
            throw new InvalidDataException("DPS не совпадает с уроном и длительностью боя.");
    }
}
