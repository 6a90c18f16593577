/*
 * Keeps the cube alert windows, the loot catalog lookups and the own-character state in step with
 * the current data source and target. The toast and navigator windows are created on first use and
 * reused, and each clears its own field when it closes. Loot is read either synchronously through
 * ReadLoot or, in Capture mode, through a background request whose result ApplyCaptureLoot accepts
 * only if the request, catalog and target still match. Shared fields such as _lastLootTarget,
 * _manualLootTarget and _nextLootRead decide when a read is skipped. A manual LoadLoot pins its
 * target until that target changes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

public sealed partial class App : Application
{
    void ShowCubeNotice(CubeNoticeContent content)
    {
        // The return comes before PlayCubeSound, so a closing app gets neither a window nor a
        // sound.
        if (_closing)
            return;
        try
        {
            if (_cubeToast is null)
            {
                var toast = new CubeToast();
                // The handler clears the field only while it still points at this instance, so a
                // toast created later is not dropped by an older one's Closed event.
                toast.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_cubeToast, toast))
                        _cubeToast = null;
                };
                _cubeToast = toast;
            }

            // The navigator's game area is used only when its width is positive; otherwise the
            // overlay's current area places the toast.
            var area = _cubeNavigator is { GameArea.Width: > 0 } navigator
                ? navigator.GameArea
                : Overlay.CurrentArea();
            _cubeToast.ShowMessage(content, new Rect(area.Left, area.Top, area.Width, area.Height));
        }
        catch (Exception error) when (error is ExternalException or InvalidOperationException)
        {
            Report(Tr.T("Уведомление недоступно: ") + error.Message);
        }
        // The sound plays even when showing the toast failed and was reported.
        PlayCubeSound();
    }

    /// <summary>
    /// Only refreshes a toast that is already visible and never creates or shows one. It does
    /// nothing while a preview is shown or when no alert has been recorded yet.
    /// </summary>
    private void RefreshCubeNotice()
    {
        if (!_cubeNoticePreview && _cubeToast is { IsVisible: true } toast
            && _cubeAlerts.Last is { } last)
            toast.UpdateContent(CubeNoticePresentation.Build(CubeSearch, last, DateTimeOffset.UtcNow));
    }

    private void RefreshCubeNavigator()
    {
        // After a failure, _cubeGuideRetryAt holds refreshes back for five seconds.
        if (_closing || Overlay is null || DateTimeOffset.UtcNow < _cubeGuideRetryAt)
            return;
        var guide = CubeGuide;
        var calibrating = Arranging || _cubeCamera.Calibrating;
        // Calibration overrides both conditions. While Arranging or the camera is calibrating, the
        // navigator is updated even when the overlay is hidden or the guide is null.
        if (!Overlay.IsVisible && !calibrating || guide is null && !calibrating)
        {
            _cubeNavigator?.Hide();
            return;
        }
        try
        {
            if (_cubeNavigator is null)
            {
                var navigator = new CubeNavigationWindow(this);
                navigator.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_cubeNavigator, navigator))
                        _cubeNavigator = null;
                };
                _cubeNavigator = navigator;
            }
            _cubeNavigator.Update(guide, Arranging, _cubeCamera.Calibrating);
            // A success clears the remembered message, so the next failure is reported even if its
            // text repeats.
            _cubeGuideError = null;
        }
        catch (Exception error) when (error is ExternalException or InvalidOperationException)
        {
            _cubeNavigator?.Hide();
            _cubeGuideRetryAt = DateTimeOffset.UtcNow.AddSeconds(5);
            // A failure with the same message as the previous one is not reported again, which
            // keeps each five-second retry from repeating the report.
            if (_cubeGuideError != error.Message)
                Report(Tr.T("Указатель куба недоступен: ") + error.Message);
            _cubeGuideError = error.Message;
        }
    }

    /// <summary>
    /// Puts the guide offset back to (0, -100) and clears the retry delay, so the refresh that
    /// follows runs even right after a failure.
    /// </summary>
    public void ResetCubeGuidePosition()
    {
        Settings.CubeGuideOffsetX = 0;
        Settings.CubeGuideOffsetY = -100;
        _cubeGuideRetryAt = DateTimeOffset.MinValue;
        SaveSettings();
        RefreshCubeNavigator();
    }

    void PlayCubeSound()
    {
        // The flag makes sure the MediaFailed handler is attached only once, however many notices
        // play.
        if (!_cubeSoundReady)
        {
            _cubeSoundReady = true;
            _cubeSound.MediaFailed += (_, e) =>
                Report(Tr.T("Звук куба недоступен: ") + e.ErrorException.Message);
        }
        try
        {
            // Stopping first makes a new notice restart the sound instead of overlapping it.
            _cubeSound.Stop();
            _cubeSound.Volume = Settings.Volume;
            // The volume is applied even when it is zero, but the file is not opened then.
            if (Settings.Volume <= 0)
                return;
            _cubeSound.Open(new(Path.Combine(AppContext.BaseDirectory, "Assets", "cube-found.wav")));
            _cubeSound.Play();
        }
        catch (Exception error) when (error is IOException or NotSupportedException or ArgumentException)
        {
            Report(Tr.T("Звук куба недоступен: ") + error.Message);
        }
    }

    /// <summary>
    /// The toast and navigator fields are cleared by their own Closed handlers. _mouseLook is
    /// cleared here by hand after it is disposed.
    /// </summary>
    void CloseCubeNotices()
    {
        _cubeToast?.Close();
        _cubeNavigator?.Close();
        _cubeSound.Close();
        _mouseLook?.Dispose();
        _mouseLook = null;
    }

    /// <summary>
    /// The checks run in a fixed order. A non-live source comes first, then a capture problem, then
    /// a search error, then a stopped or waiting connection, then zero messages, and only then the
    /// presentation status. For example, capturing with Messages == 0 shows the
    /// waiting-for-messages text even if the search has other data.
    /// </summary>
    public string CubeSearchStatus =>
        Mode is DataMode.Replay or DataMode.History or DataMode.Pcap or DataMode.Demo
            ? Tr.T("Поиск кубов работает при подключении к игре. Сейчас открыт другой источник данных.")
            : _captureProblem is not null
            ? Tr.T("Подключение недоступно: ") + _captureProblem
            : CubeSearch.Error?.Length > 0
            ? Tr.T(CubeSearch.Error)
            : !IsCapturing
                ? _waitingForGame
                    ? Tr.T("Ожидание AION 2. Поиск кубов начнётся автоматически после входа персонажем в игру.")
                    : Tr.T("Подключение к игре остановлено. Автоматическое подключение настраивается в разделе «Обзор».")
                : CubeSearch.Messages == 0
                    ? Tr.T("Поиск включён. Ожидание распознаваемых игровых сообщений; совместимость кубов с этим сервером ещё не подтверждена.")
                    : Tr.T(CubeSearchPresentation.Build(CubeSearch, DateTimeOffset.UtcNow).Status);

    public LootCatalogReader? Catalog { get; private set; }
    public LootProfile? Loot { get; private set; }
    public LootLoadState LootState { get; private set; }
    /// <summary>
    /// Any state not listed, such as Idle, Unavailable or Partial, falls to the last branch, which
    /// depends only on whether Catalog is loaded.
    /// </summary>
    public string LootCaption => LootState switch
    {
        LootLoadState.Loading => Tr.T("загрузка справочника…"),
        LootLoadState.Error => Tr.T("не удалось загрузить справочник"),
        LootLoadState.Absent => Tr.T("профиля нет в справочнике"),
        LootLoadState.Ready => Tr.T("справочник NPC"),
        _ => Catalog is null ? Tr.T("база недоступна") : Tr.T("цель ещё не распознана")
    };

    /// <summary>
    /// Variants read from an earlier catalog are hidden once Catalog is replaced; an empty list and
    /// a count of zero are reported instead.
    /// </summary>
    public IReadOnlyList<LootVariant> LootVariants => ReferenceEquals(Catalog, _lootVariantCatalog)
        ? _lootVariants : Array.Empty<LootVariant>();
    public int LootVariantCount => ReferenceEquals(Catalog, _lootVariantCatalog) ? _lootVariantCount : 0;
    public string? DataNotice { get; private set; }

    /// <summary>
    /// Starts a manual read. It cancels any pending capture read and records the target as
    /// "Key:NpcId:Level", so the sync methods leave this result alone while that exact target stays
    /// selected. For example, Key 7, NpcId 1200 and Level 30 give "7:1200:30", and a null level
    /// gives "7:1200:".
    /// </summary>
    public void LoadLoot(int npcId, int? level)
    {
        InvalidateCaptureLoot();
        _lastLootTarget = null;
        var target = View.Target;
        _manualLootTarget = target is not null &&
            Mode is DataMode.Capture or DataMode.History or DataMode.Pcap or DataMode.Demo
            ? $"{target.Key}:{target.NpcId}:{target.Level}"
            : null;
        ReadLoot(npcId, level);
    }

    /// <summary>
    /// Reads from the current Catalog on the calling thread, then raises Changed.
    /// </summary>
    void ReadLoot(int npcId, int? level)
    {
        ApplyLoot(Catalog, ReadLootResult(Catalog, npcId, level));
        Changed?.Invoke();
    }

    /// <summary>
    /// Static and driven only by its arguments, so the background worker can run it against the
    /// catalog captured in a request.
    /// </summary>
    static AutomaticLootResult ReadLootResult(LootCatalogReader? catalog, int npcId, int? level)
    {
        try
        {
            // A zero or negative level throws ArgumentOutOfRangeException. IsLootFailure accepts
            // it as an ArgumentException, so the result becomes a Failure.
            if (level is <= 0)
                throw new ArgumentOutOfRangeException(nameof(level));
            if (catalog is null)
                return new(
                    null,
                    Array.Empty<LootVariant>(),
                    0,
                    Tr.T("База добычи недоступна."),
                    LootLoadState.Unavailable);

            var npcs = catalog.FindNpc(npcId);
            // The result is Absent when the id is unknown or when no catalog entry has the
            // requested level.
            if (npcs.Count == 0 || (level is not null &&
                !npcs.Any(monster => monster.Level == level.Value)))
            {
                return new(
                    null,
                    Array.Empty<LootVariant>(),
                    0,
                    Tr.T(
                        "В справочнике нет профиля для этого NPC и уровня. Это не означает отсутствие добычи в игре."),
                    LootLoadState.Absent);
            }
            // When the level is unknown and several entries match, up to MaximumLootVariants
            // profiles are loaded, each failing on its own. VariantCount keeps the full match
            // count, which can exceed the list length. The state is Partial if at least one
            // profile loaded, and Error otherwise.
            if (level is null && npcs.Count > 1)
            {
                var variants = new List<LootVariant>();
                foreach (var monster in npcs.Take(MaximumLootVariants))
                {
                    try
                    {
                        variants.Add(new(monster, catalog.Load(npcId, monster.Level), null));
                    }
                    catch (Exception error) when (IsLootFailure(error))
                    {
                        variants.Add(new(
                            monster,
                            null,
                            Tr.T("Профиль недоступен: ") + error.Message));
                    }
                }
                return new(
                    null,
                    variants.ToArray(),
                    npcs.Count,
                    Tr.F(
                        "NPC #{0}: {1} профиля справочника. Игровой уровень неизвестен; предметы каждого профиля показаны отдельно.",
                        npcId,
                        npcs.Count),
                    variants.Any(variant => variant.Profile is not null)
                        ? LootLoadState.Partial
                        : LootLoadState.Error);
            }
            // This point is reached with either a known level or exactly one entry, whose level is
            // then used. The profile's Caveat becomes the notice.
            var profile = catalog.Load(npcId, level ?? npcs.SingleOrDefault()?.Level);
            return new(profile, Array.Empty<LootVariant>(), 0, profile.Caveat, LootLoadState.Ready);
        }
        catch (Exception error) when (IsLootFailure(error))
        {
            return AutomaticLootResult.Failure(error.Message);
        }
    }

    void ApplyLoot(LootCatalogReader? catalog, AutomaticLootResult result)
    {
        // The catalog is recorded so that LootVariants and both sync methods can tell when a
        // result came from an older catalog.
        _lootVariantCatalog = catalog;
        Loot = result.Profile;
        _lootVariants = result.Variants;
        _lootVariantCount = result.VariantCount;
        DataNotice = result.Notice;
        LootState = result.State;
    }

    public string TargetName(KnownTarget target)
    {
        var fallback = $"NPC #{target.NpcId}";
        // A name other than "NPC #id" is taken as given. Otherwise a catalog name is used only
        // when the candidates share exactly one distinct name; two different names fall back.
        if (target.Name != fallback)
            return target.Name;
        var names = TargetCandidates(target).Select(monster => monster.Name)
            .Distinct(StringComparer.Ordinal).Take(2).ToArray();
        return names.Length == 1 ? names[0] : fallback;
    }

    public string TargetLabel(KnownTarget target)
    {
        var title = TargetName(target);
        // True when TargetName replaced the target's own name with one from the catalog, which
        // adds the catalog marker.
        var catalogName = title != target.Name;
        if (target.Level is { } level)
            return title + Tr.F(" · ур. {0}", level) + (catalogName ? Tr.T(" · справочник") : "");

        var candidates = TargetCandidates(target);
        // With no known level but a single candidate, that candidate's level is shown and marked
        // as coming from the catalog.
        if (candidates.Count == 1)
            return title + Tr.F(" · ур. {0} · справочник", candidates[0].Level);

        return title + Tr.T(" · уровень неизвестен") +
            (candidates.Count > 1
                ? Tr.F(" · {0} профиля справочника", candidates.Count)
                : catalogName ? Tr.T(" · справочник") : "");
    }

    /// <summary>
    /// A one-entry cache keyed by catalog reference, NPC id and level, rebuilt only when one of
    /// them changes. A lookup failure caches an empty list for that key, and it is not retried
    /// until the key changes.
    /// </summary>
    IReadOnlyList<LootMonster> TargetCandidates(KnownTarget target)
    {
        if (!ReferenceEquals(_targetCatalog, Catalog) || _targetCatalogId != target.NpcId ||
            _targetCatalogLevel != target.Level)
        {
            _targetCatalog = Catalog;
            _targetCatalogId = target.NpcId;
            _targetCatalogLevel = target.Level;
            _targetCandidates = Array.Empty<LootMonster>();
            try
            {
                var npcs = Catalog?.FindNpc(target.NpcId) ?? Array.Empty<LootMonster>();
                _targetCandidates = target.Level is { } level
                    ? npcs.Where(monster => monster.Level == level).ToArray()
                    : npcs;
            }
            catch (Exception error) when (IsLootFailure(error)) { }
        }
        return _targetCandidates;
    }

    /// <summary>
    /// ArgumentOutOfRangeException also counts, because it derives from ArgumentException.
    /// </summary>
    static bool IsLootFailure(Exception error) => error is IOException or
        InvalidDataException or UnauthorizedAccessException or ArgumentException or
        InvalidOperationException;

    private void SyncLoot() => SyncLoot(DateTimeOffset.UtcNow);

    private void SyncLoot(DateTimeOffset now)
    {
        // Any pending background read is cancelled first, so its result cannot overwrite this
        // synchronous one.
        InvalidateCaptureLoot();
        if (Mode is not (DataMode.Capture or DataMode.History or DataMode.Pcap or DataMode.Demo) || Catalog is null || View.Target is not { } target)
        {
            ClearAutomaticLoot();
            return;
        }
        if (_manualLootTarget is { } manual)
        {
            // A manual pin survives only while the same target and catalog stay selected.
            // Otherwise it is dropped together with _lastLootTarget, which forces a fresh read.
            if (manual == $"{target.Key}:{target.NpcId}:{target.Level}" &&
                ReferenceEquals(_lootVariantCatalog, Catalog))
                return;
            _manualLootTarget = null;
            _lastLootTarget = null;
        }
        var current = target.NpcId + ":" + target.Level;
        // The read is skipped for the same NPC, level and catalog once a profile or any variant
        // has loaded. After an Absent or failed result, it is skipped only until _nextLootRead.
        // For example, an Absent result at 12:00:00 is not retried before 12:00:05.
        if (_lastLootTarget == current && ReferenceEquals(_lootVariantCatalog, Catalog) &&
            (Loot is not null || _lootVariants.Any(variant => variant.Profile is not null) ||
             (LootState != LootLoadState.Loading && now < _nextLootRead)))
            return;
        _nextLootRead = now.AddSeconds(5);
        ReadLoot(target.NpcId, target.Level);
        _lastLootTarget = current;
    }

    private void InvalidateCaptureLoot()
    {
        // Invalidating the worker and clearing _captureLootRequest makes ApplyCaptureLoot drop any
        // result that is still in flight.
        _automaticLoot?.Invalidate();
        _captureLootRequest = null;
        _captureLootLoading = false;
    }

    private void SyncCaptureLoot(Action<Action> dispatch) =>
        SyncCaptureLoot(DateTimeOffset.UtcNow, dispatch);

    private void SyncCaptureLoot(DateTimeOffset now, Action<Action> dispatch)
    {
        if (_closing || Mode != DataMode.Capture || Catalog is null ||
            View.Target is not { } target)
        {
            InvalidateCaptureLoot();
            ClearAutomaticLoot();
            return;
        }
        if (_manualLootTarget is { } manual)
        {
            if (manual == $"{target.Key}:{target.NpcId}:{target.Level}" &&
                ReferenceEquals(_lootVariantCatalog, Catalog))
            {
                InvalidateCaptureLoot();
                return;
            }
            _manualLootTarget = null;
            _lastLootTarget = null;
        }

        var request = new AutomaticLootRequest(Catalog, target.Key, target.NpcId, target.Level);
        // The request is compared with != against the pending one. A different catalog, key, NPC
        // or level counts as a new target.
        var targetChanged = _captureLootRequest != request;
        // When the target changed while a read was running, the earlier Loading state never
        // finished for the new target. The five-second wait is therefore bypassed, and the read is
        // skipped only if something already loaded.
        var superseded = targetChanged && _captureLootLoading;
        if (targetChanged)
        {
            InvalidateCaptureLoot();
            _captureLootRequest = request;
        }

        var current = target.NpcId + ":" + target.Level;
        if (_lastLootTarget == current && ReferenceEquals(_lootVariantCatalog, Catalog) &&
            (Loot is not null || _lootVariants.Any(variant => variant.Profile is not null) ||
             (!superseded && now < _nextLootRead)))
            return;

        // The UI is switched to Loading with a notice right away, before the background read
        // returns.
        _lootVariantCatalog = Catalog;
        Loot = null;
        _lootVariants = [];
        _lootVariantCount = 0;
        DataNotice = Tr.T("Загрузка справочника добычи…");
        LootState = LootLoadState.Loading;
        _lastLootTarget = current;
        _nextLootRead = now.AddSeconds(5);
        _captureLootLoading = true;
        // The worker is created once and reused. It runs ReadLootResult with the catalog stored in
        // each request and hands results to ApplyCaptureLoot through dispatch.
        _automaticLoot ??= new(
            item => ReadLootResult(item.Catalog, item.NpcId, item.Level),
            dispatch,
            ApplyCaptureLoot);
        _automaticLoot.Request(request);
    }

    private void ApplyCaptureLoot(
        AutomaticLootRequest request,
        AutomaticLootResult result,
        DateTimeOffset completedAt)
    {
        // A result is applied only if nothing has moved since the request: the app is not closing,
        // the mode is still Capture, the catalog and pending request are the same, there is no
        // manual pin, and the target key, NPC and level are unchanged.
        if (_closing || Mode != DataMode.Capture ||
            !ReferenceEquals(Catalog, request.Catalog) || _captureLootRequest != request ||
            _manualLootTarget is not null || View.Target is not { } currentTarget ||
            currentTarget.Key != request.TargetKey ||
            currentTarget.NpcId != request.NpcId ||
            currentTarget.Level != request.Level)
            return;

        _captureLootLoading = false;
        ApplyLoot(request.Catalog, result);
        _lastLootTarget = request.NpcId + ":" + request.Level;
        // The retry window is measured from completion, not from when the request started.
        _nextLootRead = completedAt.AddSeconds(5);
        Changed?.Invoke();
    }

    private void ClearAutomaticLoot()
    {
        // The state is always refreshed. The loot fields and notice are cleared only when a target
        // was being tracked, so repeated calls do nothing more.
        LootState = Catalog is null ? LootLoadState.Unavailable : LootLoadState.Idle;
        if (_lastLootTarget is null && _manualLootTarget is null)
            return;
        _lastLootTarget = null;
        _manualLootTarget = null;
        Loot = null;
        _lootVariants = [];
        _lootVariantCount = 0;
        DataNotice = Tr.T("Цель ещё не распознана. Добыча появится после определения NPC.");
    }

    internal ulong? OwnSelfId { get; private set; }
    public string? NcProfileNotice { get; private set; }

    /// <summary>
    /// The previous setting is restored and false is returned when saving fails. On success,
    /// _ncGeneration is bumped and any pending _ncRequest is cancelled.
    /// </summary>
    public bool ConfigureNcProfiles(bool enabled)
    {
        var previous = Settings.NcProfiles;
        Settings.NcProfiles = enabled;
        if (!SaveSettings())
        {
            Settings.NcProfiles = previous;
            return false;
        }
        _ncGeneration++;
        _ncRequest?.Cancel();
        NcProfileNotice = enabled
            ? Tr.T("Профили NC включены. Имя и сервер используются для поиска.")
            : Tr.T("Профили NC выключены.");
        Changed?.Invoke();
        return true;
    }

    void RefreshNcActors(IReadOnlyList<KnownActor>? actors)
    {
        _ncActors.Clear();
        if (actors is null)
            return;
        // At most 4096 actors are kept, and a later actor with a duplicate key replaces an earlier
        // one.
        foreach (var actor in actors.Take(4096))
            _ncActors[actor.Key] = actor;
        var own = _ncActors.Values.FirstOrDefault(actor => actor.IsOwn);
        if (own is not null)
        {
            var remembered = Settings.LastOwnCharacter;
            // The stored character is rewritten only when the name differs, a known server
            // differs, or a known role differs.
            if (remembered is null || remembered.Name != own.Name ||
                own.ServerId is { } ownServer && remembered.ServerId != ownServer ||
                own.Role != CombatRole.Unknown && remembered.Role != own.Role)
            {
                // The entry is stored with Key 0. An unknown role or a missing server falls back
                // to the remembered value only when the name is unchanged.
                Settings.LastOwnCharacter = own with
                {
                    Key = 0,
                    Role = own.Role == CombatRole.Unknown && remembered?.Name == own.Name
                        ? remembered.Role : own.Role,
                    ServerId = own.ServerId is not null ? own.ServerId
                        : remembered?.Name == own.Name ? remembered.ServerId : null
                };
                SaveSettings();
            }
        }
    }
    public string? OwnCharacterLabel
    {
        get
        {
            var owner = OwnCharacter;
            if (owner is null)
                return null;
            var server = owner.Server;
            return server is null ? owner.Name : owner.Name + " · " + server;
        }
    }
    /// <summary>
    /// Returns null outside Capture mode. It prefers an actor marked IsOwn, then the actor under
    /// OwnSelfId. Otherwise it builds an entry from the stored settings, flagged true and without
    /// level, combat power or guild.
    /// </summary>
    public OwnCharacterInfo? OwnCharacter
    {
        get
        {
            if (Mode != DataMode.Capture)
                return null;
            var own = _ncActors.Values.FirstOrDefault(actor => actor.IsOwn)
                ?? (OwnSelfId is { } self && _ncActors.TryGetValue(self, out var remembered)
                    ? remembered : null);
            if (own is null)
                return Settings.LastOwnCharacter is { } stored ? new(stored.Name,
                    ServerName(stored.ServerId), stored.Role, null, null, null, true) : null;
            var server = ServerName(own.ServerId);
            var profile = NcProfile(own.Key, own.Name);
            return new(
                own.Name,
                server,
                DisplayRole(own.Key, own.Name, own.Role),
                profile?.Level,
                profile?.CombatPower,
                profile?.Guild,
                false);
        }
    }

    public bool SetOwnCharacter(string name, int? serverId)
    {
        name = name.Trim();
        // The trimmed name must be 1–16 letters or digits with at least one letter, so "Abc1"
        // passes and "1234" fails. A null serverId matches neither bound and is accepted, while
        // 999 or 3000 are rejected.
        if (name.Length is < 1 or > 16 || !name.All(char.IsLetterOrDigit) ||
            !name.Any(char.IsLetter) || serverId is < 1000 or > 2999)
            return false;
        var previous = Settings.LastOwnCharacter;
        Settings.LastOwnCharacter = new(
            0,
            name,
            previous?.Name == name ? previous.Role : CombatRole.Unknown,
            false,
            serverId);
        // The previous character is restored when saving fails, and Changed is raised only after a
        // successful save.
        if (!SaveSettings())
        {
            Settings.LastOwnCharacter = previous;
            return false;
        }
        Changed?.Invoke();
        return true;
    }

    private string? ServerName(int? id)
    {
        if (id is not { } gameId)
            return null;
        var region = ActiveBossFeedServer?.Region;
        // Servers are filtered by the active region when there is one. Take(2) is enough to tell a
        // unique match from an ambiguous one, and anything other than exactly one match falls back
        // to the numeric label.
        var match = _bossFeedCatalog?.Servers
            .Where(item => item.GameId == gameId && (region is null || item.Region == region))
            .Take(2).ToArray();
        return match is { Length: 1 } ? match[0].Name + " " + match[0].Region
            : Tr.F("сервер {0}", gameId);
    }

    /// <summary>
    /// Clearing the actors and resetting _ncNextRead to MinValue leaves no delay before the next
    /// read.
    /// </summary>
    private void ResetNcActors()
    {
        _ncGeneration++;
        _ncRequest?.Cancel();
        _ncActors.Clear();
        _ncNextRead = DateTimeOffset.MinValue;
    }

    private (string Region, int ServerId, string Name)? NcKey(ulong key, string name)
    {
        // An identity exists only in Capture mode with profiles enabled, for a tracked actor whose
        // name matches and whose server id maps to exactly one catalog server.
        if (Mode != DataMode.Capture || !Settings.NcProfiles ||
            !_ncActors.TryGetValue(key, out var actor) || actor.Name != name ||
            actor.ServerId is not { } id || _bossFeedCatalog is null)
            return null;
        var region = ActiveBossFeedServer?.Region;
        var matches = _bossFeedCatalog.Servers
            .Where(server => server.GameId == id &&
                (region is null || server.Region == region))
            .Take(2).ToArray();
        return matches.Length == 1 ? (matches[0].Region, id, name) : null;
    }

    /// <summary>
    /// True when any tracked actor still resolves to the same region, server and name.
    /// </summary>
    private bool IsCurrentNcIdentity((string Region, int ServerId, string Name) identity) =>
        _ncActors.Values.Any(actor => NcKey(actor.Key, actor.Name) is { } expected &&
            expected.Region == identity.Region && expected.ServerId == identity.ServerId &&
            expected.Name == identity.Name);

    /// <summary>
    /// Only a cached profile that has not expired is returned, and nothing here starts a fetch.
    /// </summary>
    public NcCharacterProfile? NcProfile(ulong key, string name) =>
        NcKey(key, name) is { } identity
        && _ncProfiles.TryGetValue(identity, out var cached) && cached.ExpiresAt > DateTimeOffset.UtcNow
        ? cached.Profile : null;

    /// <summary>
    /// The role from the game wins. The profile's role is used only when that role is Unknown, and
    /// Unknown is kept when there is no profile.
    /// </summary>
    public CombatRole DisplayRole(ulong key, string name, CombatRole original) =>
        original != CombatRole.Unknown ? original : NcProfile(key, name)?.Role ?? original;
}
