/*
 * Takes finished fights from the caller, queues them in a bounded channel and writes them on one
 * background task, keeping failed writes in memory under limits of 1000 fights and 100,000 events.
 * With no save delegate it writes through CombatArchive, stores each failed fight as a recovery
 * snapshot and reloads those snapshots at start. IO and access failures are retried with a
 * doubling delay; other failures stay unsaved and are not retried. Callers call Enqueue, read
 * Notice for status, then call CompleteAsync once, which runs up to three final retry passes,
 * stores what is left as recovery and returns the final counts. Every shared field is read and
 * changed under the _gate lock.
 */
using System.Threading.Channels;

namespace BelleVio.Own;

/// <summary>Writes accepted boss attempts outside the capture thread.</summary>
public sealed class BackgroundArchiveWriter
{
    /// <summary>
    /// A queued fight counts toward _retainedFights until it is saved, so the 1000-fight cap in
    /// Enqueue keeps the channel within this capacity.
    /// </summary>
    readonly Channel<ArchiveRecovery> _queue = Channel.CreateBounded<ArchiveRecovery>(
        new BoundedChannelOptions(1000) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// The maximum count is 1, so each Release is guarded by a CurrentCount check to avoid
    /// SemaphoreFullException.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);
    readonly object _gate = new();
    readonly List<ArchiveRecovery> _unsaved;
    readonly Task _work;
    readonly string _directory;
    readonly Action<string, CombatView>? _save;
    readonly HashSet<Guid> _retryable = [];
    long _saved, _unretained;
    /// <summary>
    /// _retryRounds is the number of retry passes allowed after completion; the retry delay starts
    /// at 250 ms.
    /// </summary>
    int _retainedEvents, _pending, _retainedFights, _retryRounds = 3, _retryDelayMilliseconds = 250;
    long _nextRetry;
    bool _completed;
    string? _failure, _recoveryFailure, _loadFailure;
    CombatView? _last;

    /// <summary>Starts background persistence, reclaiming bounded recovery snapshots.</summary>
    public BackgroundArchiveWriter(string directory, IReadOnlyList<CombatView>? unsaved = null, long unretained = 0,
        string? failure = null, Action<string, CombatView>? save = null, IReadOnlyList<ArchiveRecovery>? recovery = null)
    {
        _directory = directory;
        _save = save;
        // A recovery list takes precedence over plain views, and plain views get fresh ids.
        _unsaved = recovery?.ToList()
            ?? unsaved?.Select(view => new ArchiveRecovery(Guid.NewGuid(), view)).ToList() ?? [];
        _retainedEvents = _unsaved.Sum(entry => entry.View.EventCount);
        _retainedFights = _unsaved.Count;
        // Rejects input that would break the limits or the id-based bookkeeping: an empty Guid, or
        // duplicate ids that RemoveAll would clear together.
        if (_retainedFights > 1000 || _retainedEvents > 100_000 || unretained < 0 || _unsaved.Any(entry => entry.Id == Guid.Empty)
            || _unsaved.Select(entry => entry.Id).Distinct().Count() != _unsaved.Count)
        {
            throw new ArgumentException("Лимит или идентификаторы удерживаемых снимков истории.");
        }
        // Recovery files are read only on the default archive path; snapshots already held are
        // skipped, and snapshots over the limits stay on disk.
        if (save == null)
        {
            try
            {
                foreach (var entry in CombatArchive.ReadRecovery(directory, problem => _loadFailure = problem))
                {
                    if (_unsaved.Any(existing => existing.Id == entry.Id)) continue;
                    if (_retainedFights >= 1000 || entry.View.EventCount > 100_000 - _retainedEvents)
                    {
                        _loadFailure = "Лимит восстановления истории; резервная запись оставлена на диске.";
                        continue;
                    }
                    _unsaved.Add(entry);
                    _retainedFights++;
                    _retainedEvents += entry.View.EventCount;
                }
            }
            catch (Exception exception) { _loadFailure = exception.Message; }
        }
        foreach (var entry in _unsaved) _retryable.Add(entry.Id);
        // Fights held from the start get their first retry 250 ms after construction.
        if (_retryable.Count > 0) _nextRetry = Environment.TickCount64 + _retryDelayMilliseconds;
        _unretained = unretained;
        _failure = failure;
        // The worker starts last, after every field it reads has been set.
        _work = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (true)
        {
            // Reads at most one queued fight per turn, so due retries run between queued saves.
            if (_queue.Reader.TryRead(out var queued))
                Save(queued, true);

            bool completed, stopSleeping;
            int pending, wait;
            lock (_gate)
            {
                completed = _completed;
                pending = _pending;
                // A wait of -1 sleeps until woken when nothing is retryable; otherwise the wait is
                // the time left until the next retry, clamped to 0..5000 ms.
                wait = _retryable.Count == 0 ? -1
                    : (int)Math.Clamp(_nextRetry - Environment.TickCount64, 0, 5000);
                // After completion, retries ignore the delay and run at once, at most _retryRounds
                // times.
                stopSleeping = _retryable.Count > 0 && (completed ? _retryRounds > 0 : wait == 0);
                if (stopSleeping && completed) _retryRounds--;
            }
            if (stopSleeping)
            {
                ArchiveRecovery[] retained;
                lock (_gate) retained = _unsaved.Where(entry => _retryable.Contains(entry.Id)).ToArray();
                // When a fight stays retryable after a failure, the pass stops, because the disk
                // is likely still failing; a non-retryable failure drops the fight from retry and
                // the pass goes on.
                foreach (var entry in retained)
                    if (!Save(entry, false))
                        lock (_gate)
                            if (_retryable.Contains(entry.Id)) break;
                lock (_gate)
                    if (_retryable.Count > 0)
                    {
                        // Backoff runs 250, 500, 1000, 2000, 4000 and then stays at 5000 ms.
                        _retryDelayMilliseconds = Math.Min(_retryDelayMilliseconds * 2, 5000);
                        _nextRetry = Environment.TickCount64 + _retryDelayMilliseconds;
                    }
                continue;
            }
            // _pending counts fights still in the channel, so the worker exits only after the
            // channel is drained and intake has completed.
            if (pending <= 0)
            {
                if (completed)
                {
                    if (_save == null)
                    {
                        // The stored error is cleared first, so it reports only failures from this
                        // final pass of writing recovery snapshots.
                        lock (_gate) _recoveryFailure = null;
                        foreach (var entry in _unsaved) Persist(entry);
                    }
                    return;
                }
                await _wake.WaitAsync(wait).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns true on success. A fight taken from the queue is added to _unsaved on failure; a
    /// retried fight is already in that list.
    /// </summary>
    private bool Save(ArchiveRecovery entry, bool queued)
    {
        Exception? error = null;
        try { if (_save == null) CombatArchive.Save(_directory, entry.View, entry.Id); else _save(_directory, entry.View); }
        catch (Exception exception) { error = exception; }
        // On the default path, a failed fight is stored as a recovery snapshot right away, so it
        // survives if the process stops.
        if (error != null && _save == null) Persist(entry);
        lock (_gate)
        {
            if (queued) _pending--;
            if (error == null)
            {
                _saved++;
                _retainedEvents -= entry.View.EventCount;
                _retainedFights--;
                _unsaved.RemoveAll(retained => retained.Id == entry.Id);
                _retryable.Remove(entry.Id);
                if (_retryable.Count == 0) { _retryDelayMilliseconds = 250; _nextRetry = 0; }
                // The error message is cleared only when no fight is still outstanding.
                if (_unsaved.Count == 0 && _unretained == 0) _failure = null;
            }
            else
            {
                if (queued) _unsaved.Add(entry);
                _failure = error.Message;
                if (error is IOException or UnauthorizedAccessException)
                {
                    if (_retryable.Count == 0) _nextRetry = Environment.TickCount64 + _retryDelayMilliseconds;
                    _retryable.Add(entry.Id);
                }
                else
                {
                    _retryable.Remove(entry.Id);
                    if (_retryable.Count == 0) { _retryDelayMilliseconds = 250; _nextRetry = 0; }
                }
            }
        }
        if (error == null && _save == null)
        {
            // After a successful save, the recovery snapshot for that id is no longer needed.
            try { CombatArchive.RemoveRecovery(_directory, entry.Id); }
            catch (Exception exception) { lock (_gate) _recoveryFailure = exception.Message; }
        }
        return error == null;
    }

    private void Persist(ArchiveRecovery entry)
    {
        try { CombatArchive.SaveRecovery(_directory, entry); }
        catch (Exception exception) { lock (_gate) _recoveryFailure = exception.Message; }
    }

    /// <summary>Queues a real fight. Returns false when the bounded writer loses it.</summary>
    public bool Enqueue(CombatView view)
    {
        // Fights that are unfinished or have no activity are ignored and change no counts.
        if (!view.HasActivity || view.Finished == null) return false;
        lock (_gate)
        {
            if (_completed) throw new InvalidOperationException("Запись истории уже завершена.");
            _last = view;
            // For example, with 99,900 events held, a 200-event view exceeds the 100 left, so it
            // is dropped and counted in _unretained.
            if (_retainedFights >= 1000 || view.EventCount > 100_000 - _retainedEvents)
            {
                _unretained++;
                _failure = "Очередь истории переполнена: снимок не удержан. Проверьте свободное место и скорость диска.";
                if (_wake.CurrentCount == 0) _wake.Release();
                return false;
            }
            _retainedFights++;
            _retainedEvents += view.EventCount;
            _pending++;
            if (!_queue.Writer.TryWrite(new ArchiveRecovery(Guid.NewGuid(), view))) throw new InvalidOperationException("Очередь истории недоступна.");
            if (_wake.CurrentCount == 0) _wake.Release();
            return true;
        }
    }

    /// <summary>Snapshot suitable for a footer line.</summary>
    public string Notice
    {
        get
        {
            // The unsaved count includes fights that were never held, and a recovery error takes
            // precedence over a load error.
            lock (_gate)
                return $"История захвата: сохранено {_saved} боёв."
                    + (_pending == 0 ? "" : $" Записывается: {_pending}.")
                    + (_unsaved.Count == 0 && _unretained == 0 ? "" : $" Не сохранено: {_unsaved.Count + _unretained}.")
                    + (_failure == null ? "" : " Последняя ошибка: " + _failure)
                    + ((_recoveryFailure ?? _loadFailure) == null ? "" : " Ошибка резервной записи истории: " + (_recoveryFailure ?? _loadFailure))
                    + (_unretained == 0 ? "" : $"\nНе удержано снимков: {_unretained}.")
                    + (_last is { Complete: false } ? "\nПоследний снимок неполный: " + _last.Notice : "");
        }
    }

    /// <summary>Completes intake, writes every retained snapshot, then reports final state.</summary>
    public async Task<ArchiveWriterState> CompleteAsync()
    {
        lock (_gate)
        {
            // The retry rounds are reset only on the first call; later calls wait on the same
            // worker task.
            if (!_completed) _retryRounds = 3;
            _completed = true;
            _queue.Writer.TryComplete();
            if (_wake.CurrentCount == 0) _wake.Release();
        }
        // The await happens outside the lock because the worker needs _gate to finish.
        await _work.ConfigureAwait(false);
        lock (_gate)
            return new ArchiveWriterState(
                _saved, _unsaved.Select(entry => entry.View).ToArray(), _unretained, _failure, _last, _pending, _unsaved.ToArray(),
                _recoveryFailure ?? _loadFailure);
    }
}
