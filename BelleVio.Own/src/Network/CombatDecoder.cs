/*
 * Reassembles game frames from TCP deliveries kept per segment, finds frame boundaries when a
 * capture starts mid-stream, and decodes the messages into combat and identity events for a
 * FightEngine. Data flows from Accept into a per-segment State buffer, then Drain, which calls
 * FindAlignment until a boundary is proven and then Frame, Process and ProcessMessage for each
 * complete frame. Entity knowledge (players, NPC types, summons, ownership, deaths) lives in
 * dictionaries here, so RebuildEngine can replace the engine and replay it. _closed holds the
 * ended encounter until ResetFight. Restore works only before any frame, and after Finish, Accept
 * throws.
 */
using System.Collections;

namespace BelleVio.Own.Network;

public sealed partial class CombatDecoder
{
    public const string Notice = "Свой декодер проверен на записи игрового боя; полнота текущего сеанса не подтверждена.";
    /// <summary>
    /// CloseIfIdle uses this gap when the engine reports no living target.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Longer idle gap, used by CloseIfIdle while the engine reports a target still alive.
    /// </summary>
    public static readonly TimeSpan TargetAliveIdleTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Caps both the declared frame length and the bytes one segment may hold; a segment that
    /// reaches it is reset and must resynchronise.
    /// </summary>
    public const int MaximumFrameBytes = 1024 * 1024;
    /// <summary>
    /// Budget across all segments; Accept clears every segment buffer when a delivery would exceed
    /// it.
    /// </summary>
    public const int MaximumBufferedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Synthetic owner key for summons with no known owner; it lies above the 10_000_000 limit that
    /// this class's entity checks use.
    /// </summary>
    public const ulong OrphanSummons = 10_000_001;
    public const string OrphanSummonsName = "Союзные призывы";

    /// <summary>
    /// One reassembly State per SegmentId.
    /// </summary>
    private readonly Dictionary<long, State> _segments = [];
    /// <summary>
    /// Replaced wholesale by RebuildEngine, so any fact the engine needs again must also be kept in
    /// the collections below.
    /// </summary>
    private FightEngine _engine = new();
    private readonly Dictionary<ulong, KnownActor> _players = [];
    private readonly Dictionary<ulong, KnownTarget> _npcs = [];
    private readonly Dictionary<uint, DateTimeOffset> _npcAliveTimes = [];
    private readonly HashSet<uint> _npcTypes = [];
    /// <summary>
    /// Only the keys are read in this class; AdoptUnreadSummon stores 0 as the value.
    /// </summary>
    private readonly Dictionary<uint, int> _summons = [];
    /// <summary>
    /// Summon entity to owner pair; InvalidateOwnership removes chains of these transitively.
    /// </summary>
    private readonly Dictionary<uint, WireOwner> _ownership = [];
    /// <summary>
    /// Entities reported dead; cleared when they reappear through Identify or ReclaimPlayer, or
    /// retired by RetireDeadNpcs.
    /// </summary>
    private readonly HashSet<uint> _dead = [];
    /// <summary>
    /// Entities not in _players whose role ReclaimPlayer inferred from an ability; the first
    /// classification sticks.
    /// </summary>
    private readonly Dictionary<uint, CombatRole> _classed = [];
    /// <summary>
    /// Entities that MatchRoster named, so a later real identification with a different name
    /// replaces them without splitting the encounter.
    /// </summary>
    private readonly HashSet<uint> _rosterNamed = [];
    /// <summary>
    /// Entities from rejected 0x4136 messages; if one later uses a classifiable ability it becomes
    /// an ownerless summon instead of a player.
    /// </summary>
    private readonly HashSet<uint> _unreadSpawns = [];
    private readonly Dictionary<ushort, OpcodeStat> _opcodeStats = [];
    private readonly Dictionary<string, long> _metadataFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// Summons without a known owner; they are bound to OrphanSummons until BindByClass finds a
    /// unique owner.
    /// </summary>
    private readonly HashSet<uint> _ownerless = [];
    private IReadOnlyList<(string Name, CombatRole Role)>? _roster;
    /// <summary>
    /// A start offset still worth testing, with Cursor as the bytes already verified as whole
    /// frames and CombatEvents as hits and heals counted so far, so a later call can resume instead
    /// of rescanning.
    /// </summary>
    private readonly record struct AlignmentCandidate(int Offset, int Cursor, int CombatEvents);

    /// <summary>
    /// Per-segment buffer: Count is valid bytes, SearchAt is where the byte scan resumes, Aligned
    /// says offset 0 is a frame boundary, Framed says a frame was decoded, Outer fields track
    /// TryOuterAlignment, and each Times entry pairs a buffer end with the delivery time that
    /// filled it.
    /// </summary>
    private sealed class State
    {
        public FlowKey Flow;
        public byte[] Bytes = new byte[256];
        public int Count;
        public int SearchAt;
        public bool Aligned;
        public bool Framed;
        public readonly List<AlignmentCandidate> PendingAnchors = [];
        public bool OuterPossible = true;
        public int OuterCursor;
        public int OuterCombatEvents;
        public readonly List<(int End, DateTimeOffset Time)> Times = [];
        public DateTimeOffset Seen;
    }

    /// <summary>
    /// 10_000_000-bit arrays allocated lazily: _retiredNpcs marks dead NPCs that had a target
    /// description, _retiredHpOnly those that had none.
    /// </summary>
    private BitArray? _retiredNpcs;
    private BitArray? _retiredHpOnly;
    /// <summary>
    /// Non-null means the encounter has ended; Read returns it, and engine updates guarded by it
    /// are skipped until ResetFight.
    /// </summary>
    private CombatView? _closed;
    private int? _map;
    private int? _reportedOwnServer;
    /// <summary>
    /// Last cumulative TCP loss count seen by SynchronizeLoss.
    /// </summary>
    private long _gaps;
    private bool _ended;

    public long Frames { get; private set; }
    public long Hits { get; private set; }
    public long RejectedHits { get; private set; }
    public long Heals { get; private set; }
    public long RejectedHeals { get; private set; }
    public long UnknownFrames { get; private set; }

    public sealed class OpcodeStat
    {
        public long Seen;
        public long Rejected;
        public long Unknown;
        public string? Sample;
    }

    public IReadOnlyDictionary<ushort, OpcodeStat> OpcodeStats => _opcodeStats;

    /// <summary>
    /// Past 1024 tracked opcodes it returns a fresh, unstored stat, so counts for further opcodes
    /// are dropped rather than growing the table.
    /// </summary>
    private OpcodeStat Stat(ushort opcode)
    {
        if (_opcodeStats.TryGetValue(opcode, out var stat)) return stat;
        stat = new OpcodeStat();
        if (_opcodeStats.Count < 1024) _opcodeStats[opcode] = stat;
        return stat;
    }

    public IReadOnlyDictionary<string, long> MetadataFailures => _metadataFailures;
    public long Bundles { get; private set; }
    public long BadBundles { get; private set; }
    public long Resyncs { get; private set; }
    public long Metadata { get; private set; }
    public long RejectedMetadata { get; private set; }
    public long Encounters { get; private set; }

    public event Action<ushort, byte[]>? MessageSeen;

    public event Action<ushort, byte[]>? RejectedMessage;

    public event Action<object>? Decoded;

    public event Action<CombatView>? EncounterEnded;
    public event Action<FightSummary>? NpcAttemptCompleted;
    public event Action<KnownTarget, DateTimeOffset>? NpcDied;

    public event Action<int>? OwnServerDetected;

    /// <summary>
    /// Sums every segment on each call; Accept and Finish read it.
    /// </summary>
    public long BufferedBytes => _segments.Values.Sum(s => (long)s.Count);
    public IReadOnlyList<KnownActor> KnownPlayers => Array.AsReadOnly(_players.Values.ToArray());
    public int? Map => _map;

    /// <summary>Восстанавливает известных игроков карты, пока декодер ещё пуст.</summary>
    public int Restore(int map, IEnumerable<KnownActor> players)
    {
        // Works only on a fresh decoder and returns 0 otherwise; on success it returns how many
        // players are now known.
        if (_map is not null || _players.Count != 0 || Frames != 0) return 0;
        _map = map;
        _engine.MapId = map;
        foreach (var actor in players) Identify(actor);
        return _players.Count;
    }

    public CombatDecoder()
    {
        // The notice is recorded as a weak incompleteness mark (false) from the start.
        _engine.MarkIncomplete(Notice, false);
    }

    private void CloseIfIdle(DateTimeOffset now)
    {
        // Example: with no living target, last activity at 10:00:00 and a read at 10:00:13, 13s >
        // 12s, so the encounter closes with its end at 10:00:00, not at the read time.
        var idleTimeout = _engine.TargetAlive ? TargetAliveIdleTimeout : IdleTimeout;
        if (_closed is null && _engine.LastActivity is { } last && now - last > idleTimeout)
            Close("Бой завершён: нет урона и лечения.", last,
                _engine.AllTargetsDefeated ? EncounterEndReason.TargetsDefeated : EncounterEndReason.Inactivity);
    }

    public void ResetFight()
    {
        // No-op after Finish. Otherwise it closes any encounter with activity, rebuilds the engine
        // keeping class evidence, and clears _closed so the next events open a new encounter.
        if (_ended) return;
        if (_closed is null && _engine.LastActivity is { } last)
            Close("Бой сброшен вручную.", last, EncounterEndReason.Reset);
        RebuildEngine(true);
        _closed = null;
    }

    public void SynchronizeLoss(long gaps)
    {
        // gaps is a running total, so only a changed value adds the mark.
        if (gaps == _gaps) return;
        _gaps = gaps;
        _engine.MarkIncomplete("В записи есть пропуски TCP; учтённый урон может быть неполным.", true);
    }

    public void RetireSegments(IReadOnlyCollection<long> ids, bool transportIncomplete)
    {
        // Dropping a segment that still held bytes forces the mark even when the caller passed
        // false.
        foreach (var id in ids)
            if (_segments.Remove(id, out var state) && state.Count > 0) transportIncomplete = true;
        if (transportIncomplete)
            _engine.MarkIncomplete("Закрыто соединение с незавершёнными данными; часть событий могла быть пропущена.", true);
    }

    public void Accept(TcpDelivery delivery)
    {
        if (_ended) throw new InvalidOperationException("Декодирование завершено.");
        // The budget is checked before appending, and every segment loses its buffer, including
        // the one this delivery belongs to.
        if (BufferedBytes + delivery.Payload.Length > MaximumBufferedBytes)
        {
            // Соблюдаем документированный лимит: общая память декодера не растёт с числом
            // одновременных TCP-потоков, даже если все они медленно отдают незавершённые кадры.
            _segments.Clear();
            _engine.MarkIncomplete("Достигнут общий лимит буфера декодера; потеряна синхронизация.", true);
        }
        // Segments unseen for two minutes are dropped; only those holding partial bytes mark data
        // loss.
        foreach (var stale in _segments.Where(p => delivery.Time - p.Value.Seen > TimeSpan.FromMinutes(2)).Select(p => p.Key).ToArray())
        {
            if (_segments[stale].Count > 0)
                _engine.MarkIncomplete("Незавершённый сетевой кадр отброшен по тайм-ауту.", true);
            _segments.Remove(stale);
        }
        if (!_segments.TryGetValue(delivery.SegmentId, out var state))
        {
            // Повторный SYN может переиспользовать ключ; старую незавершённую цепочку нельзя кормить новыми байтами.
            foreach (var stale in _segments.Where(p => p.Value.Flow == delivery.Flow).Select(p => p.Key).ToArray()) _segments.Remove(stale);
            // At 256 segments, the least recently seen one is evicted to make room.
            if (_segments.Count >= 256)
            {
                _segments.Remove(_segments.MinBy(p => p.Value.Seen).Key);
                _engine.MarkIncomplete("Достигнут лимит потоков декодера.", true);
            }
            _segments[delivery.SegmentId] = state = new State
            {
                Flow = delivery.Flow,
                // Поток, записанный с SYN, начинается с первого TCP-байта, то есть с границы кадра.
                Aligned = delivery.StartedWithSyn && delivery.IsFirstDelivery,
            };
        }
        // Refreshed on every delivery, which keeps the segment out of the two-minute and eviction
        // sweeps.
        state.Seen = delivery.Time;
        var bytes = delivery.Payload.Span;
        // The payload is appended in chunks no larger than the room left under MaximumFrameBytes,
        // draining after each so finished frames free space.
        while (bytes.Length > 0)
        {
            // A full buffer here means Drain could not finish a frame within the cap; 4096 markers
            // caps the Times list. Both reset the segment to unaligned.
            if (state.Count == MaximumFrameBytes || state.Times.Count >= 4096)
            {
                // Слишком длинный или слишком плотный кадр не сможет быть точной границей очереди.
                state.Count = state.OuterCombatEvents = state.OuterCursor = state.SearchAt = 0;
                state.OuterPossible = true; state.Aligned = false; state.Times.Clear(); state.PendingAnchors.Clear(); state.Bytes = new byte[256];
                _engine.MarkIncomplete("Кадр превышает лимит декодера; требуется новая синхронизация.", state.Framed);
            }
            var space = Math.Min(bytes.Length, MaximumFrameBytes - state.Count);
            if (state.Count + space > state.Bytes.Length)
                Array.Resize(ref state.Bytes, Math.Max(state.Count + space, Math.Min(state.Bytes.Length * 2, MaximumFrameBytes)));
            bytes[..space].CopyTo(state.Bytes.AsSpan(state.Count));
            state.Count += space;
            // Records that bytes up to the new Count arrived at this delivery time, for frame
            // timestamps in Drain.
            state.Times.Add((state.Count, delivery.Time));
            bytes = bytes[space..];
            Drain(state, delivery.Time);
        }
        // Runs once per delivery, after all chunks are decoded.
        PublishCompletedNpcAttempts(delivery.Time);
    }

    private void Drain(State state, DateTimeOffset time)
    {
        // Bytes consumed from the buffer front; the finally block removes them even if processing
        // throws.
        var drained = 0;
        // Shared across every FindAlignment call in this Drain, so at most eight bundle expansions
        // are attempted for alignment per Drain.
        var bundleAttempts = 0;
        try
        {
            while (state.Count > drained)
            {
                if (!state.Aligned)
                {
                    if (!FindAlignment(state, time, ref bundleAttempts, out var anchor)) return;
                    // Bytes before the proven anchor are discarded unread.
                    drained = anchor; state.Aligned = true; state.PendingAnchors.Clear(); Resyncs++;
                    _engine.MarkIncomplete("Поток синхронизирован после начала захвата; более ранние события неизвестны.", false);
                }
                else
                {
                    var tail = state.Bytes.AsSpan(drained, state.Count - drained);
                    switch (Frame(tail, out var length, out var header, out var opcode))
                    {
                        case 0:
                            // Incomplete frame: wait for more bytes.
                            return;
                        case -1:
                            // A bad length drops alignment, and with it the outer start, and scans
                            // for a new boundary from the failed position on the next loop pass.
                            state.Aligned = state.OuterPossible = false; state.SearchAt = drained; state.PendingAnchors.Clear();
                            _engine.MarkIncomplete("Некорректная длина сетевого кадра; потеряна синхронизация.", true);
                            break;
                        default:
                            {
                                Frames++;
                                state.Framed = true;
                                // A frame gets the time of the first delivery whose end covers its
                                // last byte. Example: markers (100, t1) and (300, t2) with a
                                // 150-byte frame at 0 give t2.
                                var finished = state.Times.First(marker => marker.End >= drained + length).Time;
                                Process(opcode, tail.Slice(header, length - header), finished);
                                drained += length;
                                break;
                            }
                    }
                }
            }
        }
        finally
        {
            if (drained > 0) Remove(state, drained);
        }
    }

    private bool FindAlignment(State state, DateTimeOffset time, ref int bundleAttempts, out int anchor)
    {
        // The cache maps absolute buffer offsets to bundle results, shared by the outer test and
        // the byte scan.
        anchor = 0; var cache = new Dictionary<int, (bool ByteExact, List<object> Events, bool Strong)>();
        // First tests whether offset 0 itself is a boundary; if so, anchor stays 0.
        if (TryOuterAlignment(state, time, ref bundleAttempts, cache)) return true;
        var attempts = state.PendingAnchors.OrderBy(item => item.Offset).ToArray();
        // Dedups by offset and keeps at most 64 candidates, dropping the oldest and marking loss.
        void Keep(AlignmentCandidate candidate)
        {
            if (state.PendingAnchors.Any(item => item.Offset == candidate.Offset)) return;
            if (state.PendingAnchors.Count == 64)
            {
                state.PendingAnchors.RemoveAt(0);
                _engine.MarkIncomplete("Достигнут лимит кандидатов синхронизации; старый кандидат пропущен.", true);
            }
            state.PendingAnchors.Add(candidate);
        }
        state.PendingAnchors.Clear(); var first = Math.Min(state.SearchAt, state.Count);
        var resume = 0;
        // Carried-over candidates run first with their saved progress, then each new byte offset
        // from SearchAt with none.
        foreach (var attempt in attempts.Concat(Enumerable.Range(first, state.Count - first).Select(offset => new AlignmentCandidate(offset, 0, 0))))
        {
            var start = attempt.Offset;
            if (start < resume) continue; // Пересекающийся адрес — это перебор байтов, а не новый независимый поток.
            var tail = state.Bytes.AsSpan(start, state.Count - start);
            var offset = 0;
            // Cheap filter: a readable length from 6 to the cap followed by two opcode bytes.
            if (!GameWire.ReadUInt(tail, ref offset, out var length) || length is < 6 or > MaximumFrameBytes || tail.Length - offset < 2)
                continue;
            var opcode = (ushort)(tail[offset] << 8 | tail[offset + 1]);
            if (!GameWire.IsKnownOpcode(opcode) && opcode != GameBundle.Opcode) continue;
            var cursor = attempt.Cursor;
            var confirmed = attempt.CombatEvents;
            // После найденного подтверждения не возвращаемся к более ранней ложной границе:
            // кадры между ними уже проверены и не могут быть новой границей очереди.
            resume = Math.Max(resume, start + cursor);
            while (cursor < tail.Length)
            {
                var sub = tail[cursor..];
                var status = Frame(sub, out var frameLength, out var headerLength, out opcode);
                if (status >= 0 && headerLength >= 2 && sub.Length >= headerLength)
                {
                    var declared = (ushort)(sub[headerLength - 2] << 8 | sub[headerLength - 1]);
                    // A frame extends resume past itself when it is not the candidate's first
                    // frame, when it declares the bundle opcode, or when it is an incomplete
                    // metadata frame whose bytes so far parse.
                    if (cursor > 0 || declared == GameBundle.Opcode || status == 0 && GameMetadata.IsOpcode(declared) && GameWire.TryEvents(declared,
                            sub[headerLength..], time, []))
                        resume = Math.Max(resume, start + cursor + frameLength);
                }
                // Incomplete frame: keep the candidate with its progress so the next call resumes
                // here.
                if (status == 0) { Keep(new(start, cursor, confirmed)); break; }
                if (status != 1) break;
                var pending = new List<object>();
                var body = sub.Slice(headerLength, frameLength - headerLength);
                if (opcode == GameBundle.Opcode)
                {
                    // A false result means the expansion budget is spent, not a disproof, so the
                    // candidate is kept; a readable but inexact bundle rejects it.
                    if (!ReadAlignmentBundle(body, time, start + cursor, ref bundleAttempts, cache, out var result)) { Keep(new(start, cursor, confirmed)); break; }
                    if (!result.ByteExact) break; pending = result.Events;
                }
                else if (GameWire.IsKnownOpcode(opcode) && !GameWire.TryEvents(opcode, body, time, pending))
                {
                    break;
                }
                resume = Math.Max(resume, start + cursor + frameLength);
                confirmed += pending.Count(e => e is Hit or Heal);
                // Two hits or heals across consecutive frames prove the boundary. Example: a
                // damage frame with one hit then a heal frame gives 2 and anchors at start.
                if (confirmed >= 2)
                {
                    anchor = start;
                    return true;
                }
                cursor += frameLength;
            }
            // Frames end exactly at the buffer end: consistent but unproven, so it waits for more
            // data.
            if (cursor == tail.Length) Keep(new(start, cursor, confirmed));
        }
        // The next scan starts at the latest of first, Count - 6 and resume. Example: first 0,
        // Count 100, resume 40 gives 94.
        state.SearchAt = Math.Max(Math.Max(first, state.Count - 6), Math.Min(resume, state.Count));
        return false;
    }

    private bool TryOuterAlignment(State state, DateTimeOffset time, ref int attempts, Dictionary<int, (bool ByteExact, List<object> Events, bool Strong)> cache)
    {
        // Once disproved for this segment, only an overflow reset in Accept re-enables it.
        if (!state.OuterPossible) return false;
        var passes = 0;
        // Walks consecutive frames from the saved OuterCursor, at most 4096 per call, so later
        // calls continue rather than restart.
        while (state.OuterCursor < state.Count && passes++ < 4096)
        {
            var start = state.OuterCursor;
            var tail = state.Bytes.AsSpan(start, state.Count - start);
            var status = Frame(tail, out var length, out var header, out var opcode);
            if (status == 0) return false;
            if (status < 0) { state.OuterPossible = false; return false; }
            // A header longer than three bytes with a zero just before the two opcode bytes ends
            // the outer test for good.
            if (header > 3 && tail[header - 3] == 0) { state.OuterPossible = false; return false; }
            var pending = new List<object>();
            var strong = false;
            var body = tail.Slice(header, length - header);
            if (opcode == GameBundle.Opcode)
            {
                if (!ReadAlignmentBundle(body, time, start, ref attempts, cache, out var result)) return false;
                if (!result.ByteExact) { state.OuterPossible = false; return false; }
                pending = result.Events; strong = result.Strong;
            }
            else if (GameWire.IsKnownOpcode(opcode))
            {
                if (!GameWire.TryEvents(opcode, body, time, pending)) { state.OuterPossible = false; return false; }
                strong = GameMetadata.IsStrongAnchor(opcode, body);
            }
            state.OuterCombatEvents += pending.Count(e => e is Hit or Heal);
            state.OuterCursor += length;
            // Succeeds on one strong metadata anchor or two combat events in total.
            if (strong || state.OuterCombatEvents >= 2) return true;
        }
        return false;
    }

    private static bool ReadAlignmentBundle(ReadOnlySpan<byte> payload, DateTimeOffset time, int offset,
        ref int attempts, Dictionary<int, (bool ByteExact, List<object> Events, bool Strong)> cache,
        out (bool ByteExact, List<object> Events, bool Strong) result)
    {
        // Cached offsets return their stored result without spending an attempt.
        if (cache.TryGetValue(offset, out result)) return true;
        var events = new List<object>(); result = (false, events, false);
        // Returning false means "not decided yet", not "invalid"; callers keep the candidate.
        if (attempts >= 8) return false;
        attempts++;
        // ByteExact requires the container to expand and every known inner opcode to parse;
        // unknown inner opcodes are tolerated.
        if (GameBundle.Expand(payload, out var messages, out _)
            && messages.All(frame => !GameWire.IsKnownOpcode(frame.Opcode) || GameWire.TryEvents(frame.Opcode, frame.Body.Span, time, events)))
        {
            result = (true, events, messages.Any(frame => GameMetadata.IsStrongAnchor(frame.Opcode, frame.Body.Span)));
        }
        cache[offset] = result;
        return true;
    }

    /// <summary>
    /// Returns 1 for a complete frame, 0 when more bytes are needed, and -1 for an impossible
    /// header; length covers the whole frame and header is the length bytes plus two opcode bytes.
    /// </summary>
    internal static int Frame(ReadOnlySpan<byte> bytes, out int length, out int header, out ushort opcode)
    {
        length = header = 0; opcode = 0; var offset = 0;
        if (!GameWire.ReadUInt(bytes, ref offset, out var declaredLength))
        {
            // Five bytes without a complete length mean a malformed length; fewer may simply be
            // incomplete.
            if (offset >= 5) return -1;
            return 0;
        }
        if (declaredLength < 6 || declaredLength > MaximumFrameBytes) return -1;
        // The declared value counts six bytes beyond the body. Example: declared 10 with a
        // one-byte length field gives length 10 - 6 + 1 + 2 = 7, header 3 and a 4-byte body.
        length = checked((int)declaredLength - 6 + offset + 2);
        header = offset + 2;
        if (length > MaximumFrameBytes) return -1;
        if (bytes.Length < length) return 0;
        opcode = (ushort)(bytes[offset] << 8 | bytes[offset + 1]);
        return 1;
    }

    private void Process(ushort opcode, ReadOnlySpan<byte> payload, DateTimeOffset time)
    {
        if (opcode == GameBundle.Opcode)
        {
            if (!GameBundle.Expand(payload, out var messages, out var bundles, out var complete))
            {
                BadBundles++;
                _engine.MarkIncomplete("Повреждённый или слишком большой LZ4-контейнер целиком пропущен.", true);
                return;
            }
            // A partially read container still delivers the messages read before the damaged
            // frame.
            if (!complete) { BadBundles++; _engine.MarkIncomplete("LZ4-контейнер прочитан до повреждённого внутреннего кадра.", true); }
            // Drain already counted the container frame once, which the minus one offsets.
            Bundles += bundles; Frames += messages.Count + bundles - 1;
            foreach (var message in messages) ProcessMessage(message.Opcode, message.Body.Span, time);
        }
        else ProcessMessage(opcode, payload, time);
    }

    private void ProcessMessage(ushort opcode, ReadOnlySpan<byte> payload, DateTimeOffset time)
    {
        var stat = Stat(opcode); stat.Seen++;
        // Gets a copy of the payload, since the span cannot outlive this call.
        MessageSeen?.Invoke(opcode, payload.ToArray());
        if (!GameWire.IsKnownOpcode(opcode))
        {
            // The cast opcode is handled here because IsKnownOpcode reports it as unknown.
            if (opcode == GameWire.CastOpcode && GameWire.TryCast(payload, time, out var cast)) { Apply(cast, time); return; }
            var world = new List<object>();
            if (GameWorldStatus.TryRead(opcode, payload, world))
                foreach (var recognized in world) Apply(recognized, time);
            else { UnknownFrames++; stat.Unknown++; }
            return;
        }
        var recognizedEvents = new List<object>();
        if (!GameWire.TryEvents(opcode, payload, time, recognizedEvents))
        {
            stat.Rejected++;
            // Keeps only the first rejected sample per opcode, at most 96 bytes as hex.
            stat.Sample ??= Convert.ToHexString(payload[..Math.Min(payload.Length, 96)]);
            RejectedMessage?.Invoke(opcode, payload.ToArray());
            // A rejected 0x4136 payload still yields its leading entity ID for the unread-spawn
            // tracking.
            if (opcode == 0x4136) RememberUnreadSpawn(payload);
            // A rejected heal or damage record counts as a strong loss unless OutsidePartyCombat
            // reports it true.
            var strongCombat = (GameWire.IsHealingRecord(opcode, payload) || GameWire.IsDamageOpcode(opcode)) && !OutsidePartyCombat(opcode, payload);
            if (GameWire.IsHealingRecord(opcode, payload)) RejectedHeals++;
            else if (GameWire.IsDamageOpcode(opcode)) RejectedHits++;
            else RejectedMetadata++;
            // Events parsed before the failure are still applied below, hence the preserved-prefix
            // notice.
            _engine.MarkIncomplete("Неподдержанная или повреждённая запись урона/метаданных; проверенный префикс сохранён.",
                strongCombat);
        }
        foreach (var recognized in recognizedEvents) Apply(recognized, time);
    }

    private void Identify(KnownActor actor, DateTimeOffset? time = null)
    {
        if (_players.Count >= 4096 && !_players.ContainsKey(actor.Key)) throw new InvalidOperationException("Лимит игроков.");
        // revived: the key belonged to an NPC retired with a target description.
        var revived = actor.Key < 10_000_000 && (_retiredNpcs?[(int)actor.Key] ?? false);
        if (actor.Key < 10_000_000 && _retiredHpOnly is not null) _retiredHpOnly[(int)actor.Key] = false;
        var wasDead = _dead.Remove((uint)actor.Key);
        // confirmedReuse: a dead player returning under the same name on a compatible server
        // (either side may be null) continues the encounter instead of splitting it.
        var confirmedReuse = wasDead && !revived && _players.TryGetValue(actor.Key, out var replacedActor)
            && replacedActor.Name == actor.Name
            && (replacedActor.ServerId is null || actor.ServerId is null || replacedActor.ServerId == actor.ServerId);
        var changed = (wasDead && !confirmedReuse) || revived;
        if (revived) _retiredNpcs![(int)actor.Key] = false;
        if (changed)
        {
            Close("Игрок появился после смерти; данные разделены.", reasonKind: EncounterEndReason.ConnectionChanged);
            InvalidateOwnership((uint)actor.Key);
        }
        if (confirmedReuse)
            _engine.ConfirmPlayerAlive(actor.Key, time);
        // A name given by MatchRoster may be overwritten by the real identification without
        // counting as a different player.
        var namedByRoster = _rosterNamed.Remove((uint)actor.Key);
        if (_players.TryGetValue(actor.Key, out var previous))
        {
            // Different name or server on a known key means a different player: the encounter is
            // split and ownership built on the old identity is dropped.
            if (!namedByRoster && !(previous.Name == actor.Name && (previous.ServerId is not { } oldServer || actor.ServerId is not { } serverId || oldServer == serverId)))
            {
                Close("Сетевой ID сменил игрока; данные разделены.", reasonKind: EncounterEndReason.ConnectionChanged);
                InvalidateOwnership((uint)actor.Key);
                changed = true;
            }
            else if (!changed)
                actor = actor with
                {
                    Role = actor.Role == CombatRole.Unknown ? previous.Role : actor.Role,
                    IsOwn = actor.IsOwn || previous.IsOwn,
                    ServerId = actor.ServerId ?? previous.ServerId
                };
        }
        _unreadSpawns.Remove((uint)actor.Key);
        // A player key that was an NPC type, NPC target or summon also splits the encounter.
        var retiredTypes = _npcTypes.Remove((uint)actor.Key) || revived;
        retiredTypes |= _npcs.Remove(actor.Key);
        if (actor.Key <= uint.MaxValue) _npcAliveTimes.Remove((uint)actor.Key);
        retiredTypes |= _summons.Remove((uint)actor.Key);
        _ownerless.Remove((uint)actor.Key);
        if (retiredTypes)
        {
            Close("Сетевой ID сменил тип; данные разделены.", reasonKind: EncounterEndReason.ConnectionChanged);
            InvalidateOwnership((uint)actor.Key);
        }
        // At most one player stays marked as own.
        if (actor.IsOwn)
            foreach (var other in _players.Where(p => p.Value.IsOwn && p.Key != actor.Key).Select(p => p.Key).ToArray())
                _players[other] = _players[other] with { IsOwn = false };
        _players[actor.Key] = actor;
        _engine.Identify(actor);
        // While an encounter is closed, the rebuild waits for ResetFight.
        if ((retiredTypes || changed) && _closed is null) RebuildEngine();
        // Raised once per change of own server; InvalidateOwnership clears the remembered value so
        // it can fire again.
        if (actor.IsOwn && actor.ServerId is { } serverKey && serverKey != _reportedOwnServer)
        {
            _reportedOwnServer = serverKey;
            OwnServerDetected?.Invoke(serverKey);
        }
    }

    private void InvalidateOwnership(uint entity)
    {
        _engine.ForgetClassEvidence(entity);
        if (_players.TryGetValue(entity, out var actor) && actor.IsOwn) _reportedOwnServer = null;
        var retired = new HashSet<uint> { entity };
        // Repeats until nothing links to a retired entity. Example: A owns summon B and B owns C;
        // the first pass removes B, the second C, the third finds none and returns.
        for (;;)
        {
            var related = _ownership.Values.Where(p => retired.Contains(p.Entity) || retired.Contains(p.Owner)).ToArray();
            if (related.Length == 0) return;
            foreach (var pair in related)
            {
                _ownership.Remove(pair.Entity); retired.Add(pair.Entity); _engine.ForgetClassEvidence(pair.Entity);
            }
        }
    }

    private void RebuildEngine(bool preserveClassEvidence = false)
    {
        // Retires dead NPCs first, which only happens when there is no live activity or the
        // encounter is closed.
        RetireDeadNpcs();
        var oldEngine = _engine;
        _engine = new FightEngine { MapId = _map };
        // Every new engine starts with the same weak notices, plus loss and resync notices if
        // those already happened this session.
        _engine.MarkIncomplete(Notice, false);
        if (_gaps > 0) _engine.MarkIncomplete("Сеанс содержит пропуски TCP; часть игрового контекста неизвестна.", false);
        if (Resyncs > 0) _engine.MarkIncomplete("Захват включает синхронизацию с середины потока; прежние события неизвестны.", false);
        foreach (var actor in _players.Values) _engine.Identify(actor);
        foreach (var entity in _npcTypes) _engine.RecognizeNpc(entity);
        foreach (var entity in _classed.Keys) _engine.RecognizePlayer(entity);
        foreach (var target in _npcs.Values) _engine.DescribeTarget(target);
        // Owned summons are rebound; ownerless ones go to the synthetic orphan owner.
        foreach (var pair in _ownership.Values.Where(p => _summons.ContainsKey(p.Entity))) Bind(pair);
        foreach (var summon in _summons.Keys.Where(key => _ownerless.Contains(key) && !_ownership.ContainsKey(key))) BindOrphan(summon);
        if (preserveClassEvidence) _engine.RestoreClassEvidence(oldEngine);
    }

    private bool OutsidePartyCombat(ushort opcode, ReadOnlySpan<byte> payload)
    {
        bool Party(uint key) => _players.ContainsKey(key) || _classed.ContainsKey(key);
        bool Npc(uint key) => _npcTypes.Contains(key) || IsRetiredNpc(key);
        var offset = 0;
        // Returns false unless it is a damage or periodic record whose source is from 1 to
        // 9_999_999 and whose kind field is readable.
        if (opcode is not (GameWire.DamageOpcode or GameWire.PeriodicOpcode)
            || !GameWire.ReadUInt(payload, ref offset, out var source) || source is >= 10_000_000 or 0
            || !GameWire.ReadUInt(payload, ref offset, out var kind)) return false;
        if (opcode == GameWire.DamageOpcode)
        {
            // Damage needs a low-nibble kind from 4 to 7 and one more readable field; periodic
            // records need kind 1, 2, 9, 10 or 11.
            if ((kind & 15) is < 4 or > 7 || !GameWire.ReadUInt(payload, ref offset, out _)) return false;
        }
        else if (kind is not (1 or 2 or 9 or 10 or 11)) return false;
        if (!GameWire.ReadUInt(payload, ref offset, out var target) || target is >= 10_000_000 or 0) return false;
        // For damage, the source counts as NPC side when it equals the target; for periodic
        // records, kinds 1, 9 and 11 do.
        var sourceOnNpcSide = opcode == GameWire.DamageOpcode ? target == source : kind is 1 or 9 or 11;
        return Npc(target) || (sourceOnNpcSide ? Npc(source) : Party(source));
    }

    private void BindOrphan(uint summon)
    {
        // The synthetic owner is identified before every binding so the engine knows it even right
        // after a rebuild.
        _engine.Identify(new KnownActor(OrphanSummons, OrphanSummonsName, CombatRole.Unknown, false));
        _engine.BindSummon(summon, OrphanSummons);
    }

    /// <summary>
    /// Entities that are also known NPC targets are never bound as summons.
    /// </summary>
    private void Bind(WireOwner pair) { if (!_npcs.ContainsKey(pair.Entity)) _engine.BindSummon(pair.Entity, pair.Owner); }

    private ulong ResolveOwner(ulong key)
    {
        // Follows owner links while the key is an owned summon, up to 32 steps. Example: summon S
        // owned by summon T owned by player P resolves to P.
        for (var depth = 0; depth < 32 && _summons.ContainsKey((uint)key) && _ownership.TryGetValue((uint)key, out var pair); depth++)
            key = pair.Owner;
        return key;
    }

    private void ReclaimPlayer(ulong source, uint ability)
    {
        // Only an entity from 1 to 9_999_999 that is not a player, NPC, summon or retired NPC and
        // that uses a classifiable ability becomes a classed player.
        if (source >= 10_000_000 || _players.ContainsKey(source) || _npcs.ContainsKey((uint)source)
            || _summons.ContainsKey((uint)source) || (_retiredNpcs?[(int)source] ?? false) || SkillClassClassifier.Classify(ability) is CombatRole.Unknown) return;
        var entity = (uint)source;
        if (_unreadSpawns.Contains(entity))
        {
            // An entity seen in a rejected spawn is treated as a summon instead of a player.
            AdoptUnreadSummon(entity);
            return;
        }
        if (_classed.Count >= 4096 && !_classed.ContainsKey(entity)) return;
        // The first inferred role sticks; a repeated classification changes nothing.
        if (!_classed.TryAdd(entity, SkillClassClassifier.Classify(ability))) return;
        if (_retiredHpOnly is not null) _retiredHpOnly[(int)entity] = false;
        // A new classified entity may now be the only match for a roster name.
        MatchRoster();
        _dead.Remove(entity);
        // Reclassifying an NPC-typed entity as a player removes its NPC type from the live engine.
        if (_npcTypes.Remove(entity) && _closed is null) _engine.ForgetNpcType(entity);
        if (_closed is null) _engine.RecognizePlayer(entity);
    }

    private void MatchRoster()
    {
        if (_roster is not { Count: > 0 }) return;
        var named = _players.Values.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var unnamed = _roster.Where(member => !named.Contains(member.Name)).ToArray();
        var identified = _classed.Where(p => !_players.ContainsKey(p.Key) && p.Value is not CombatRole.Unknown).ToArray();
        // Matching is skipped when there are more classified entities than free roster names.
        if (unnamed.Length == 0 || identified.Length == 0 || identified.Length > unnamed.Length) return;
        foreach (var member in unnamed)
            if (unnamed.Count(other => other.Role == member.Role) == 1
                && (identified.Where(p => p.Value == member.Role).Take(2).ToArray() is [var actor]))
            {
                Identify(new KnownActor(actor.Key, member.Name, member.Role));
                _rosterNamed.Add(actor.Key);
            }
    }

    private void RememberUnreadSpawn(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        // Takes the first field as the entity and ignores known entities, IDs outside 1 to
        // 9_999_999 and a full table of 4096.
        if (!GameWire.ReadUInt(payload, ref offset, out var entity)
            || entity is >= 10_000_000 or 0 || _players.ContainsKey(entity)
            || _summons.ContainsKey(entity) || _npcs.ContainsKey(entity) || _unreadSpawns.Count >= 4096) return;
        _unreadSpawns.Add(entity);
        // A spawn that was classed as a player is unclassified, and the engine is rebuilt to drop
        // that evidence.
        if (_classed.Remove(entity) && _closed is null) RebuildEngine(true);
    }

    private void AdoptUnreadSummon(uint entity)
    {
        if (_summons.Count >= 4096) return;

        _unreadSpawns.Remove(entity);
        // Adopted summons start ownerless and go to the orphan owner until BindByClass finds one.
        _summons[entity] = 0;
        _ownerless.Add(entity);
        if (_npcTypes.Remove(entity) && _closed is null) _engine.ForgetNpcType(entity);
        if (_closed is null) BindOrphan(entity);
    }

    private void BindByClass(ulong source, uint ability, bool periodic)
    {
        // Only ownerless summons that are not yet owned qualify, with at most 4096 ownership
        // pairs.
        if (source >= 10_000_000 || !_ownerless.Contains((uint)source) || _ownership.ContainsKey((uint)source) || _ownership.Count >= 4096) return;
        var role = SkillClassClassifier.Classify(ability, periodic);
        if (role is CombatRole.Unknown) return;
        var candidates = _players.Values.Where(p => p.Role == role).Select(p => (uint)p.Key)
            .Concat(_classed.Where(p => p.Value == role && !_players.ContainsKey(p.Key)).Select(p => p.Key)).Take(2).ToArray();
        if (candidates.Length != 1 || candidates[0] == source) return;
        // Owners known only through _classed get an empty name and server 0.
        var ownerName = _players.TryGetValue(candidates[0], out var actor) ? actor.Name : "";
        var pair = new WireOwner((uint)source, candidates[0], ownerName, actor?.ServerId ?? 0);
        _ownership[(uint)source] = pair;
        _ownerless.Remove((uint)source);
        if (_closed is null) Bind(pair);
    }

    private bool IsRetiredNpc(ulong entity) => entity < 10_000_000 && ((_retiredNpcs?[(int)entity] ?? false) || (_retiredHpOnly?[(int)entity] ?? false));

    private bool RetireDeadNpcs()
    {
        // Retirement waits until no encounter is running, so deaths within a fight stay in the
        // current data.
        if (_closed is null && _engine.HasActivity) return false;
        var retired = _dead.Where(_npcTypes.Contains).ToArray();
        foreach (var entity in retired)
        {
            if (!_npcs.ContainsKey(entity))
                (_retiredHpOnly ??= new BitArray(10_000_000))[(int)entity] = true;
            else (_retiredNpcs ??= new BitArray(10_000_000))[(int)entity] = true;
            _npcs.Remove(entity); _npcAliveTimes.Remove(entity); _npcTypes.Remove(entity); _dead.Remove(entity); InvalidateOwnership(entity);
        }
        return retired.Length > 0;
    }

    private void Close(string reason, DateTimeOffset? ending = null, EncounterEndReason reasonKind = EncounterEndReason.Unknown)
    {
        // Only the first close of an encounter counts; later reasons are ignored until ResetFight
        // clears _closed.
        if (_closed is not null) return;
        // With a boundary the encounter ends at the last activity rather than now.
        var inner = ending is { } boundary ? _engine.End(boundary, reasonKind) : _engine.End(reasonKind);
        // The engine returns no view when there is nothing to close, and _closed then stays null.
        if (inner is not { } view) return;
        _closed = view with { Notice = view.Notice + " " + reason };
        Encounters++;
        EncounterEnded?.Invoke(_closed);
    }

    private static void Remove(State state, int count)
    {
        // Shifts the unconsumed bytes to the front; every stored offset below moves back by the
        // same count.
        state.Bytes.AsSpan(count, state.Count - count).CopyTo(state.Bytes);
        state.Count -= count;
        state.SearchAt = Math.Max(0, state.SearchAt - count);
        state.OuterCursor = Math.Max(0, state.OuterCursor - count);
        for (var i = state.PendingAnchors.Count - 1; i >= 0; i--)
        {
            var item = state.PendingAnchors[i];
            // Candidates that started inside the consumed bytes are gone.
            if (item.Offset < count) state.PendingAnchors.RemoveAt(i);
            else state.PendingAnchors[i] = item with { Offset = item.Offset - count };
        }
        for (var i = state.Times.Count - 1; i >= 0; i--)
        {
            var (end, time) = state.Times[i];
            // Markers fully consumed are dropped; later ones keep their time with shifted ends.
            if (end <= count) state.Times.RemoveAt(i);
            else state.Times[i] = (end - count, time);
        }
        // Shrinks a large, mostly empty buffer. Example: 1 MiB capacity with Count 1000 becomes
        // 2000 bytes.
        if (state.Bytes.Length > Math.Max(65536, state.Count * 2)) Array.Resize(ref state.Bytes, Math.Max(256, state.Count * 2));
    }

    public CombatView Read(DateTimeOffset time, bool focusTarget = false)
    {
        // Before Finish, reads also publish finished NPC attempts and apply the idle timeout.
        if (!_ended)
        {
            PublishCompletedNpcAttempts(time);
            CloseIfIdle(time);
        }
        return _closed ?? _engine.Read(time, focusTarget);
    }

    private void PublishCompletedNpcAttempts(DateTimeOffset time)
    {
        // Nothing is published while an encounter is closed or after Finish.
        if (_ended || _closed is not null) return;
        foreach (var summary in _engine.TakeCompletedNpcAttempts(time))
            NpcAttemptCompleted?.Invoke(summary);
    }

    public CombatView Finish(bool unresolvedTcp = false)
    {
        // Leftover bytes make the result incomplete, including an already closed view, which is
        // patched and marked unreliable.
        if (unresolvedTcp || BufferedBytes > 0)
        {
            _engine.MarkIncomplete("Запись заканчивается незавершёнными TCP-данными или кадрами.", true);
            if (_closed is not null)
                _closed = _closed with
                {
                    Complete = false,
                    Notice = _closed.Notice + " Запись заканчивается незавершёнными TCP-данными или кадрами.",
                    Encounter = _closed.Encounter is { } evidence ? evidence with { Reliable = false } : null
                };
        }
        // An open encounter ending here has no confirmed fight boundary.
        if (_closed is null) _engine.MarkIncomplete("Граница конца текущего боя не подтверждена; завершён сеанс.", false);
        // Set before the final Close: later Accept calls throw and Read stops idle-closing.
        _ended = true;
        Close("Завершение сеанса.", reasonKind: EncounterEndReason.Stopped);
        // With no encounter to close, the engine's view is read at the Unix epoch.
        return _closed ?? _engine.Read(DateTimeOffset.UnixEpoch);
    }
}
