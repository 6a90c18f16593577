using System.IO;
using System.Windows.Media;

namespace BelleVio.Own.App;

/// <summary>
/// Commentary during capture: finished attempts are judged against the player's own earlier ones,
/// the farm, pause and pace observers add live remarks, and the queue hands one remark at a time
/// to the verdict toast, with its voice clip and a journal entry.
/// </summary>
public sealed partial class App
{
    private static readonly TimeSpan VerdictShown = TimeSpan.FromSeconds(8);

    /// <summary>An attempt is fresh for a remark when it ended within the last minute.</summary>
    static bool CommentaryFresh(FightSummary fight, DateTimeOffset now)
    {
        var sinceEnd = now - fight.Started - fight.Elapsed;
        // Packet times may run a few seconds ahead of this clock.
        return fight.Elapsed >= TimeSpan.Zero && sinceEnd >= TimeSpan.FromSeconds(-5) && sinceEnd <= TimeSpan.FromMinutes(1);
    }

    /// <summary>A new capture, its stop or a fight reset drops what waited for a remark.</summary>
    void ResetCommentaryQueue()
    {
        _commentaryQueue.Clear();
        _commentaryActivity.Clear();
        _commentaryContext.Clear();
        _commentaryLive.Clear();
        _commentaryRelevance.ResetObservation();
        _completedNpcAttempts.Clear();
        _completedNpcDue = null;
        // Judgements still waiting for the history are left without a remark.
        _npcEncounterGeneration++;
        _commentaryNotBefore = CommentaryNow;
    }

    /// <summary>The player's earlier attempts, read once from the history folder; a failed read is retried after a minute.</summary>
    async Task<BossAttemptHistory?> CommentaryHistoryAsync()
    {
        if (_attemptHistory is null && CommentaryNow >= _commentaryHistoryRetryAt)
            _attemptHistory = Task.Run(() => BossAttemptHistory.Load(SettingsStore.HistoryPath));
        try { return _attemptHistory is null ? null : await _attemptHistory; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _attemptHistory = null;
            _commentaryHistoryRetryAt = CommentaryNow.AddMinutes(1);
            Report(Tr.T("История попыток для комментатора не прочитана: ") + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Adds finished attempts to the history and, unless catching up, judges the one the remark is
    /// about (when allowSelected) and the farm streak they extend.
    /// </summary>
    async void JudgeNpcAttempts(FightSummary[] attempts, bool catchUp, bool allowSelected)
    {
        var generation = _npcEncounterGeneration;
        // A history not read yet finds these attempts in the archive when it is read.
        if (catchUp && _attemptHistory is null) return;
        await _verdictGate.WaitAsync();
        try
        {
            if (await CommentaryHistoryAsync() is not { } history) return;
            foreach (var attempt in attempts) history.Add(attempt);
            if (catchUp || generation != _npcEncounterGeneration || !CanCommentaryCapture) return;
            var now = CommentaryNow;
            var bosses = CommentaryBossIds();
            FightSummary[] earlier = [.. history.Attempts];
            if (allowSelected && CommentaryTargets.Select(attempts, bosses) is { } target)
                OfferCommentary(BossVerdicts.Judge(target.Fight, earlier, hasLegacyHistory: history.HasLegacy(target.Fight.NpcId),
                    isBoss: target.IsBoss, preferredDuty: Settings.CommentaryDutyPreference), earlier, null, now);
            if (_mobFarm.Observe(attempts, bosses) is { } note
                && attempts.Where(f => f.Killed && f.Reliable && f.Damage > 0).MaxBy(f => f.Started) is { } last)
                OfferCommentary(FarmCommentary.Reaction(last, note), earlier, null, now);
        }
        catch (InvalidDataException error) { Report(Tr.T("Комментатор недоступен: ") + error.Message); }
        finally { _verdictGate.Release(); }
    }

    /// <summary>The attempts of a closed encounter that no earlier update or live detection handed over.</summary>
    FightSummary[] TakeFinishedAttempts(CombatView view) => !ViewModels.AllowVerdicts || view.Finished is null ? []
        : [.. FightSummary.FromAll(view).Where(f => f.Started >= _commentaryNotBefore && _liveNpcAttemptIds.Add(f.Id))];

    /// <summary>With commentary off or the overlay hidden, a closed encounter still joins the comparison history.</summary>
    void RecordAttemptsWithoutCommentary(CombatView view)
    {
        if (CanCommentaryCapture && Overlay.IsVisible) return;
        if (TakeFinishedAttempts(view) is { Length: > 0 } attempts) JudgeNpcAttempts(attempts, catchUp: true, allowSelected: false);
    }

    /// <summary>A closed encounter's attempts are judged.</summary>
    void EnqueueCompletedCommentary(CombatView view)
    {
        if (!CanCommentaryCapture || !Overlay.IsVisible) return;
        if (TakeFinishedAttempts(view) is { Length: > 0 } attempts)
            JudgeNpcAttempts(attempts, catchUp: !attempts.Any(f => CommentaryFresh(f, CommentaryNow)), allowSelected: true);
    }

    /// <summary>New combat feeds the live observers: the long farm, a pause in own actions and the pace against past attempts.</summary>
    void EnqueueCommentary(CaptureCommentaryObservation observation)
    {
        if (!ViewModels.AllowVerdicts || !CanCommentaryCapture || !Overlay.IsVisible) return;
        var (view, now) = (observation.View, observation.ObservedAt);
        if (_attemptHistory is null) _ = CommentaryHistoryAsync();
        IReadOnlyCollection<FightSummary> history = _attemptHistory is { IsCompletedSuccessfully: true } loaded ? loaded.Result.Attempts : [];
        var bosses = CommentaryBossIds();
        var duty = Settings.CommentaryDutyPreference;
        try
        {
            _commentaryEpisode.Observe(view, now, bosses, duty);
            if (_commentaryActivity.Observe(view, now, Settings.CommentaryFrequency, view.Target is { } target && bosses.Contains(target.NpcId)) is { } farm)
                OfferCommentary(farm, history, view, now);
            // A player leaving dangerous ground or without a target of their own has a reason to pause.
            if (Settings.CommentaryPauseReactions && observation.Motion is { DangerousGround: false, HasOwnTarget: true }
                && _commentaryContext.Observe(view, now, bosses) is { } pause)
                OfferCommentary(pause, history, view, now);
            if (Settings.CommentaryLiveComparison && _commentaryLive.Observe(view, history, now, bosses, duty) is { } pace)
                OfferCommentary(pace, history, view, now);
        }
        catch (InvalidDataException error) { Report(Tr.T("Комментатор недоступен: ") + error.Message); }
    }

    /// <summary>A remark is checked against the facts and its relevance before it joins the queue.</summary>
    void OfferCommentary(BossVerdict verdict, IEnumerable<FightSummary> history, CombatView? live, DateTimeOffset now)
    {
        // Observer remarks carry no reason: a farm joke is a long farm, the others follow their situation.
        if (verdict.Reason == CommentaryReason.Unspecified)
            verdict = verdict with { Reason = verdict is { IsActivityComment: true, Situation: null }
                ? CommentaryReason.LongFarm : ContextualCommentary.ResolveReason(verdict) };
        if (verdict is { IsFarmComment: true, Comparison.Current: var fight })
            verdict = verdict with { Duty = CommentaryDuties.Infer(fight, Settings.CommentaryDutyPreference) };
        verdict = _commentaryEpisode.Adapt(CommentaryAssurance.Select(verdict, history, live), now);
        if (!_commentaryRelevance.Observe(verdict))
            RecordCommentaryDecision(verdict, "Пропущено", _commentaryRelevance.LastReason);
        else if (_commentaryQueue.Enqueue(verdict, now))
            RecordCommentaryDecision(verdict, "В очереди", "Повод подтверждён; реплика ждёт показа.");
    }

    /// <summary>Each timer tick judges the batch of live attempts that is due and shows the next remark the queue allows.</summary>
    void TickVerdicts()
    {
        FlushCompletedNpcAttempts();
        var now = CommentaryNow;
        var visible = Overlay.IsVisible;
        // Hiding the overlay hides its remark, and what waited is dropped.
        if (_commentaryOverlayWasVisible && !visible)
        {
            CloseVerdicts();
            _commentaryQueue.Clear();
        }
        _commentaryOverlayWasVisible = visible;
        if (!visible || !CanCommentaryCapture || _verdictToast is not null && !_verdictIsPreview
            || now < _commentaryVoiceUntil || now < _commentaryPresentationRetryAt) return;
        var inCombat = _snapshot is { Started: not null, Finished: null };
        if (_commentaryQueue.Peek(now, inCombat, Settings.CommentaryFrequency) is not { } verdict) return;
        switch (_commentaryRelevance.Evaluate(verdict, now, Settings.CommentaryFrequency))
        {
            case CommentaryDelivery.Defer:
                return;
            case CommentaryDelivery.Skip:
                _commentaryQueue.RemovePending(verdict.Id!);
                RecordCommentaryDecision(verdict, "Пропущено", _commentaryRelevance.LastReason);
                return;
        }
        var recent = Settings.RecentCommentaryIds;
        CommentaryLine line;
        try { line = ContextualCommentary.Next(verdict, Settings.CommentaryTone, recent); }
        catch (InvalidDataException error)
        {
            _commentaryQueue.RemovePending(verdict.Id!);
            Report(Tr.T("Комментатор недоступен: ") + error.Message);
            return;
        }
        var art = LeastRecent(CommentaryVisual.Assets(line.Mood), Settings.RecentCommentaryArt);
        var shown = verdict with { Mood = line.Mood, Phrase = line.Text, PhraseId = line.Id, Artwork = art };
        if (!ShowVerdict(shown, false))
        {
            _commentaryPresentationRetryAt = now.AddSeconds(5);
            return;
        }
        _commentaryQueue.MarkShown(verdict, now);
        _commentaryRelevance.MarkShown(shown, now);
        _commentaryEpisode.MarkShown(shown, now);
        if (verdict.Situation == "live-pace") _commentaryLive.MarkShown(now);
        else if (verdict.Situation == "action-pause") _commentaryContext.MarkShown(now);
        else if (verdict.IsActivityComment) _commentaryActivity.MarkShown(now);
        if (verdict is { IsFarmComment: true, Comparison: { } farm }) _mobFarm.MarkCommentShown(farm.Current, now);
        Settings.RecentCommentaryIds = [.. recent.Append(line.Id).TakeLast(FarmCommentary.RecentLimit)];
        Settings.RecentCommentaryArt = [.. Settings.RecentCommentaryArt.Append(art).TakeLast(CommentaryVisual.TotalArt)];
        SaveSettings();
        RecordCommentaryDecision(shown, "Показано", shown.Detail);
        var entry = new CommentaryEntry(1, shown.Id!, now, shown);
        _commentaryEntries.Insert(0, entry);
        if (_commentaryEntries.Count > 20) _commentaryEntries.RemoveAt(20);
        _commentaryJournalWork = SaveCommentaryAsync(_commentaryJournalWork, entry);
        Speak(shown.Phrase, now);
    }

    /// <summary>Journal entries are written one after another, off the UI thread.</summary>
    async Task SaveCommentaryAsync(Task previous, CommentaryEntry entry)
    {
        await previous;
        try { await Task.Run(() => CommentaryJournal.Save(CommentaryPath, entry)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Report(Tr.T("Журнал комментатора не сохранён: ") + error.Message);
        }
    }

    /// <summary>A sample remark of a random mood, shown but never judged, queued or written down.</summary>
    public void PreviewCommentary()
    {
        var mood = Enum.GetValues<VerdictMood>()[Random.Shared.Next(Enum.GetValues<VerdictMood>().Length)];
        var line = CommentaryCatalog.Next(mood, Settings.CommentaryTone, _previewCommentaryIds);
        var art = LeastRecent(CommentaryVisual.Assets(mood), [.. _previewCommentaryArt]);
        _previewCommentaryIds.Add(line.Id);
        _previewCommentaryArt.Add(art);
        if (ShowVerdict(new BossVerdict(mood, line.Text, "", PhraseId: line.Id, IsPreview: true, Artwork: art), true))
            Speak(line.Text, CommentaryNow);
    }

    /// <summary>The picture shown least recently, one never shown first.</summary>
    static string LeastRecent(IReadOnlyList<string> assets, string[] recent) => assets.MinBy(asset => Array.LastIndexOf(recent, asset))!;

    bool ShowVerdict(BossVerdict verdict, bool preview)
    {
        CloseVerdicts();
        var area = _cubeNavigator is { GameArea.Width: > 0 } navigator ? navigator.GameArea : Overlay.CurrentArea();
        Box? guide = _cubeNavigator is { IsVisible: true } shown ? new Box(shown.Left, shown.Top, shown.ActualWidth, shown.ActualHeight) : null;
        try
        {
            var toast = new VerdictToast(verdict, area, guide, VerdictShown) { Icon = BrandIcon() };
            toast.Closed += (_, _) => { if (ReferenceEquals(_verdictToast, toast)) _verdictToast = null; };
            _verdictToast = toast;
            _verdictIsPreview = preview;
            toast.Show();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or NotSupportedException)
        {
            _verdictToast = null;
            Report(Tr.T("Реплика комментатора не показана: ") + error.Message);
            return false;
        }
        LastCommentaryText = verdict.Phrase;
        return true;
    }

    /// <summary>The phrase's clip from the voice pack, when sound is on; the next remark waits for it to end.</summary>
    void Speak(string phrase, DateTimeOffset now)
    {
        if (!Settings.CommentarySound || Settings.Volume <= 0 || _commentaryVoice.Find(phrase, now, out _) is not { } clip) return;
        try
        {
            _verdictSound ??= new MediaPlayer();
            _verdictSound.Stop();
            _verdictSound.Volume = Settings.Volume;
            _verdictSound.Open(new Uri(clip.Path));
            _verdictSound.Play();
            _commentaryVoiceUntil = now + clip.Duration;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or ArgumentException)
        {
            Report(Tr.T("Голос комментатора недоступен: ") + error.Message);
        }
    }

    void CloseVerdicts()
    {
        _verdictToast?.Close();
        _verdictToast = null;
        _verdictSound?.Stop();
        _commentaryVoiceUntil = default;
    }
}
