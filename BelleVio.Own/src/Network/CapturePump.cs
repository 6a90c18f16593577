/*
 * Runs a live Npcap capture of the game's TCP connections and turns it into combat statistics.
 * RunAsync finds the game's outbound flows, picks an adapter that covers their local addresses,
 * then configures and activates a nonblocking pcap handle filtered to both directions of those
 * flows. Its loop polls for packets and, about once a second, rediscovers connections on a
 * background task. Each frame goes through CaptureIngress, whose callback reaches Accept, which
 * records it, feeds cube search and latency, and routes the TCP piece to TcpStreams; reassembled
 * inbound data reaches the decoder through Deliver. Snapshots go to the progress callback when the
 * publication cadence allows, and one final snapshot is sent when the loop ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BelleVio.Own.Cubes;

namespace BelleVio.Own.Network;

/// <summary>
/// Has no static fields. Each RunAsync call keeps its capture state in locals and hands counters to
/// Accept and Deliver by reference.
/// </summary>
public static class CapturePump
{
    /// <summary>
    /// Appended to every status detail string built in RunAsync and Accept, after any Npcap
    /// warning.
    /// </summary>
    public const string ProtocolNotice =
        "Свой декодер проверен на записи игрового боя; полнота текущего сеанса не подтверждена.";

    /// <summary>
    /// Only checks whether the file exists; the library is not loaded here. Always false off
    /// Windows.
    /// </summary>
    public static bool NpcapInstalled => OperatingSystem.IsWindows() &&
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Npcap", "wpcap.dll"));

    /// <summary>
    /// Re-enumerates both pcap devices and OS interfaces on every call, then pairs them through
    /// CaptureAdapterSelection.Map.
    /// </summary>
    public static IReadOnlyList<CaptureAdapter> ListAdapters() =>
        CaptureAdapterSelection.Map(RawAdapters(), NetworkInterfaces());

    /// <summary>
    /// A blank request triggers a lookup of the game's current outbound flows so the resolver can
    /// pick by their local addresses. A named request skips the lookup and passes an empty set.
    /// </summary>
    public static CaptureAdapter ResolveAdapter(string? requested) => ResolveAdapter(requested, string.IsNullOrWhiteSpace(requested) ? GameConnections.Find(false) : []);

    /// <summary>
    /// Only the Source side of each outbound flow, the local address, reaches the resolver.
    /// </summary>
    private static CaptureAdapter ResolveAdapter(string? requested, IEnumerable<FlowKey> outbound) =>
        CaptureAdapterSelection.Resolve(requested, RawAdapters(), NetworkInterfaces(), outbound.Select(f => f.Source.Address));

    private static IReadOnlyList<CaptureNetworkInterface> NetworkInterfaces()
    {
        var adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        // More than 512 interfaces throws instead of truncating the list.
        if (adapters.Length > 512)
            throw new InvalidDataException("Слишком много сетевых интерфейсов.");
        List<CaptureNetworkInterface> result = new(adapters.Length);
        foreach (var adapter in adapters)
        {
            try
            {
                // Take(257) reads one address past the limit, so an over-long list can be told
                // apart from exactly 256 without enumerating the rest.
                var addresses = adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address).Take(257).ToArray();
                if (addresses.Length > 256)
                    throw new InvalidDataException("Слишком много адресов сетевого интерфейса.");
                result.Add(new(adapter.Id, adapter.Name, adapter.OperationalStatus == OperationalStatus.Up, addresses));
            }
            catch (NetworkInformationException)
            {
                // Named-pipe and vendor virtual adapters may ignore address queries. They cannot satisfy
                // Npcap's requirement for a local IP address, so leaving them unmapped keeps them deterministically ineligible.
            }
        }
        return result;
    }

    private static IReadOnlyList<CaptureAdapter> RawAdapters()
    {
        // Must run before any native Npcap call in this class.
        Npcap.Load();
        StringBuilder error = new(256);
        // A nonzero return means failure, and the 256-character buffer then holds the native error
        // text.
        if (Npcap.pcap_findalldevs(out IntPtr list, error) != 0) throw new IOException(error.ToString());
        try
        {
            List<CaptureAdapter> result = [];
            // The visited set stops a native list whose Next pointers loop back, and the 512 cap
            // bounds a very long list. Either case throws.
            HashSet<IntPtr> cycle = [];
            // Each node is marshaled again to read its Next pointer, so the walk needs nothing but
            // the native memory.
            for (var item = list; item != IntPtr.Zero; item = Marshal.PtrToStructure<Npcap.Device>(item).Next)
            {
                if (!cycle.Add(item) || result.Count >= 512)
                    throw new InvalidDataException("Некорректный список адаптеров.");
                var device = Marshal.PtrToStructure<Npcap.Device>(item);
                var name = Marshal.PtrToStringAnsi(device.Name) ?? throw new InvalidDataException("Нет имени адаптера.");
                // A null description falls back to the device name.
                result.Add(new(name, Marshal.PtrToStringAnsi(device.Description) ?? name) { NativeFlags = device.Flags });
            }
            return result;
        }
        finally
        {
            // Frees the native list even when a node throws partway through the walk.
            if (list != IntPtr.Zero)
                Npcap.pcap_freealldevs(list);
        }
    }

    /// <summary>
    /// Returns normally when pcap reports the end of the loop, or when the game's connections have
    /// been gone for 30 seconds and nothing is being recorded. Cancellation throws instead.
    /// Optional callbacks are attached to decoder events. resetRequested is polled once per loop
    /// pass, and focusTarget is asked at each publication.
    /// </summary>
    public static async Task RunAsync(
        string? adapter, string? recordingPath, Action<TransportStatus> progress, CancellationToken cancellation,
        Action<CombatView>? encounterEnded = null, Action<KnownTarget, DateTimeOffset>? npcDied = null,
        Action<int>? ownServerDetected = null, Func<bool>? resetRequested = null, Func<bool>? focusTarget = null, string? playerCachePath = null,
        Action<FightSummary>? npcAttemptCompleted = null)
    {
        cancellation.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(progress);
        // Looked up once, before adapter resolution. An empty result only throws at the directions
        // check below, after ingress and cube search already exist.
        var outbound = GameConnections.Find(false);
        var directions = BothDirections(outbound);
        CaptureIngress ingress = new(outbound, DateTimeOffset.UtcNow);
        CubeSearchSession cubeSearch = new(outbound);
        if (directions.Count == 0) throw new InvalidOperationException("Запустите AION2.exe и войдите в игру: её TCP-соединения пока не найдены.");
        var resolved = ResolveAdapter(adapter, outbound);
        // Records whether the chosen adapter covers the game's local addresses. The loop
        // re-resolves the adapter only in that case.
        var selectedToConnections = CaptureAdapterSelection.Covers(resolved, outbound.Select(f => f.Source.Address));
        StringBuilder error = new(256);
        var handle = Npcap.pcap_create(resolved.Name, error);
        if (handle == IntPtr.Zero) throw new IOException(error.ToString());
        PcapWriter? recording = null;
        TcpStreams? streams = null;
        CombatDecoder decoder = new();
        if (encounterEnded is not null) decoder.EncounterEnded += encounterEnded;
        if (npcAttemptCompleted is not null) decoder.NpcAttemptCompleted += npcAttemptCompleted;
        if (npcDied is not null) decoder.NpcDied += npcDied;
        if (ownServerDetected is not null) decoder.OwnServerDetected += ownServerDetected;
        // Known players are restored before any packet is decoded.
        if (playerCachePath is not null) PlayerCache.Restore(playerCachePath, decoder, DateTimeOffset.UtcNow);
        // MinValue and -1 guarantee that the first save check after a map is known passes.
        DateTimeOffset lastPlayerCacheSave = DateTimeOffset.MinValue;
        int lastCachedPlayers = -1;
        int? lastCachedMap = null;
        long packets = 0,inboundPayloadBytes = 0;
        double? maximumTcpDelay = null;
        double maximumDecode = 0,maximumPublication = 0;
        // Stays null while Npcap gives no drop statistics. Publications then append a note that
        // completeness is unconfirmed.
        uint? reportedDrops = null;
        CaptureDropMonitor dropMonitor = new();
        var activationWarning = "";
        try
        {
            // The 65535 snap length matches the recording writer and the header check below.
            // Promiscuous mode is off, the read timeout is 50 ms and the kernel buffer is 16 MiB.
            if (Npcap.pcap_set_snaplen(handle, 65535) != 0 || Npcap.pcap_set_promisc(handle, 0) != 0 ||
                Npcap.pcap_set_timeout(handle, 50) != 0 || Npcap.pcap_set_buffer_size(handle, 16 * 1024 * 1024) != 0)
                throw new IOException(Npcap.Error(handle));
            // Npcap must be put into immediate mode before activation.
            if (Npcap.pcap_set_immediate_mode(handle, 1) != 0)
                throw new IOException("Npcap не включил немедленную доставку пакетов: " + Npcap.Error(handle));
            // A negative status fails. A positive status is a warning that is kept and shown in
            // every later detail string.
            var status = Npcap.pcap_activate(handle);
            if (status < 0) throw new IOException($"Npcap activation {status}: {Npcap.Error(handle)}");
            if (status > 0) activationWarning = $"Предупреждение Npcap ({status}): {Npcap.Error(handle)}. ";
            // Nonblocking mode makes pcap_next_ex return 0 right away when nothing is queued, so
            // the loop can do its periodic work between packets.
            if (Npcap.pcap_setnonblock(handle, 1, error) != 0) throw new IOException(error.ToString());
            var datalink = Npcap.pcap_datalink(handle);
            // Link type 12 is folded into 101 so the filter, the writer and ingress see one value.
            // Only the listed types pass.
            if (datalink == 12) datalink = 101;
            if (datalink is not (0 or 1 or 101 or 108 or 113 or 276))
                throw new NotSupportedException($"Тип адаптера {datalink} не поддержан.");
            Npcap.SetFilter(handle, GameConnections.Filter(directions, datalink));
            // The recording is created only after the link type is known, because its header
            // carries it.
            if (recordingPath is not null) recording = new PcapWriter(recordingPath, datalink, 65535);
            streams = new();
            var latency = new TcpLatency(outbound);
            DateTimeOffset lastConnectionDiscovery = DateTimeOffset.MinValue;
            DateTimeOffset? connectionsLostAt = null;
            CapturePublicationCadence publication = new();
            var sincePublication = Stopwatch.StartNew();
            var detail = "Адаптер: " + (resolved.InterfaceName ?? resolved.Description) + ". " + activationWarning + ProtocolNotice;
            // Holds at most one lookup in flight.
            Task<HashSet<FlowKey>>? connectionDiscovery = null;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                if (resetRequested?.Invoke() == true) decoder.ResetFight();
                var now = DateTimeOffset.UtcNow;
                // lastConnectionDiscovery is set only when a lookup completes, so the one-second
                // gap counts from the end of the previous lookup.
                if (now - lastConnectionDiscovery > TimeSpan.FromSeconds(1) && connectionDiscovery is null)
                    connectionDiscovery = Task.Run(() => GameConnections.Find(false), cancellation);
                // The task is checked without blocking. The await below only collects an already
                // finished result.
                if (connectionDiscovery?.IsCompleted == true)
                {
                    var current = connectionDiscovery;
                    connectionDiscovery = null;
                    var nowOutbound = await current.ConfigureAwait(false);
                    var nowDirections = BothDirections(nowOutbound);
                    // connectionsLostAt marks the first empty result, and any non-empty result
                    // clears it.
                    if (nowDirections.Count == 0)
                    {
                        // Without a recording, stop once the game's connections have been gone for 30 seconds.
                        connectionsLostAt ??= now;
                        // With a recording open, the loop keeps running even after the connections
                        // vanish.
                        if (recording is null && now - connectionsLostAt.Value > TimeSpan.FromSeconds(30))
                            break;
                    }
                    else connectionsLostAt = null;
                    if (nowDirections.Count > 0 && !nowDirections.SetEquals(directions))
                    {
                        // Re-resolve the adapter only when the game's local addresses changed.
                        if (selectedToConnections &&
                            !nowOutbound.Select(f => f.Source.Address).ToHashSet().SetEquals(outbound.Select(f => f.Source.Address)))
                        {
                            // The current adapter name is passed as the request, and the result
                            // must still cover the new local addresses or capture stops.
                            var updatedAdapter = ResolveAdapter(resolved.Name, nowOutbound);
                            if (!CaptureAdapterSelection.Covers(updatedAdapter, nowOutbound.Select(f => f.Source.Address)))
                                throw new InvalidOperationException("Сетевой интерфейс игры изменился; требуется повторное подключение захвата.");
                            resolved = updatedAdapter;
                        }
                        outbound = nowOutbound;
                        directions = nowDirections;
                        // A fresh TcpLatency replaces the old one, so samples from the previous
                        // flow set are dropped.
                        latency = new TcpLatency(outbound);
                    }
                    cubeSearch.UpdateConnections(nowOutbound);
                    // Packets that ingress releases on a connection update take the same Accept
                    // path as live packets.
                    ingress.UpdateConnections(
                        nowOutbound,
                        now,
                        capture => Accept(capture, latency, recording, streams, decoder, cubeSearch,
                            delivery => Deliver(delivery, decoder, streams, ref maximumTcpDelay, ref inboundPayloadBytes, ref maximumDecode),
                            ref packets, ref detail, activationWarning));
                    var dropSample = dropMonitor.Read(() => Npcap.Drops(handle));
                    reportedDrops = dropSample.ReportedDrops;
                    // A break in drop continuity clears latency samples. The detail shows the drop
                    // count when one is known.
                    if (dropSample.ResetContinuity)
                    {
                        latency.Clear();
                        if (reportedDrops is { } dropped)
                            detail = $"Npcap сообщил потерю пакетов ({dropped}). " + activationWarning + ProtocolNotice;
                    }
                    recording?.Flush();
                    // The cache is saved only once a map is known, and only if 30 seconds have
                    // passed, the known player count changed or the map changed. For example, a
                    // new player alone triggers an immediate save.
                    if (playerCachePath is not null && decoder.Map is { } currentPlayerCacheMap &&
                        (now - lastPlayerCacheSave > TimeSpan.FromSeconds(30) ||
                         decoder.KnownPlayers.Count != lastCachedPlayers ||
                         currentPlayerCacheMap != lastCachedMap))
                    {
                        lastCachedPlayers = decoder.KnownPlayers.Count;
                        lastCachedMap = currentPlayerCacheMap;
                        lastPlayerCacheSave = now;
                        PlayerCache.Save(playerCachePath, decoder, now);
                    }
                    lastConnectionDiscovery = now;
                }
                // Syncing losses before the publication check lets the snapshot reflect gaps found
                // so far.
                decoder.SynchronizeLoss(streams.ContinuityLosses);
                if (publication.ShouldPublish(
                        sincePublication.Elapsed,
                        decoder.Hits,
                        decoder.Heals,
                        decoder.Metadata,
                        streams.ContinuityLosses,
                        cubeSearch.DiscoveryRevision))
                {
                    var publicationStart = Stopwatch.GetTimestamp();
                    // Only the decoder read is timed for maximumPublication. Building the snapshot
                    // and calling the callback are not.
                    var combat = decoder.Read(now, focusTarget?.Invoke() == true);
                    maximumPublication = Math.Max(maximumPublication, Stopwatch.GetElapsedTime(publicationStart).TotalMilliseconds);
                    progress(new(packets,streams.DeliveredBytes,streams.Count,streams.Gaps,
                        detail + (reportedDrops is null ? " Статистика потерь Npcap недоступна; полнота захвата не подтверждена." : ""),
                        recordingPath,latency.Read(now),reportedDrops,
                        combat,decoder.Heals,decoder.RejectedHeals,decoder.Frames, decoder.Hits, decoder.RejectedHits,
                        decoder.Metadata,decoder.RejectedMetadata,inboundPayloadBytes,decoder.UnknownFrames,
                        decoder.Bundles,decoder.BadBundles,decoder.Resyncs,decoder.BufferedBytes,
                        streams.MidstreamStarts,decoder.KnownPlayers,streams.PendingBytes,
                        streams.AcknowledgedGapRecoveries,maximumTcpDelay,maximumDecode,maximumPublication,
                        ingress.PendingPackets,ingress.UnattributedDrops,ingress.UnattributedMalformedPackets,
                        ingress.RejectedTransportPackets,cubeSearch.Read(now)));
                }
                // Per libpcap, 1 means a packet, 0 means none ready in nonblocking mode, and -2
                // means the loop was broken. Anything else is an error.
                var result = Npcap.pcap_next_ex(handle, out var header, out var data);
                if (result == 0)
                {
                    // This nonblocking read has no packet ready yet. Perform a non-destructive
                    // deadline check here; packet arrival below still reassembles synchronously.
                    streams.Poll(DateTimeOffset.UtcNow, delivery => Deliver(delivery, decoder, streams, ref maximumTcpDelay, ref inboundPayloadBytes, ref maximumDecode));
                    decoder.SynchronizeLoss(streams.ContinuityLosses);
                    // The 10 ms pause keeps an idle loop from spinning.
                    await Task.Delay(10, cancellation).ConfigureAwait(false);
                    continue;
                }
                if (result == -2) break;
                if (result != 1) throw new IOException(Npcap.Error(handle));
                var packet = Marshal.PtrToStructure<Npcap.Header>(header);
                // Rejects headers whose captured length exceeds the snap length or the original
                // length, or whose microseconds fall outside a second.
                if (packet.Captured > 65535 || packet.Original < packet.Captured || packet.Microseconds is < 0 or >= 1000000)
                    throw new InvalidDataException("Некорректный заголовок Npcap.");
                // The bytes are copied out because libpcap's buffer is only valid until the next
                // read.
                var bytes = new byte[packet.Captured];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                // For example, Seconds 1 and Microseconds 500000 add 5,000,000 ticks, giving 1.5 s
                // after the epoch.
                var time = DateTimeOffset.FromUnixTimeSeconds(packet.Seconds)
                    .AddTicks(packet.Microseconds * TimeSpan.TicksPerMicrosecond);
                // Ingress gets both the packet time and `now`, the wall clock taken at the top of
                // this pass.
                ingress.Accept(new(time, datalink, packet.Original, bytes), now, capture => Accept(
                    capture,
                    latency,
                    recording,
                    streams,
                    decoder,
                    cubeSearch,
                    delivery => Deliver(delivery, decoder, streams, ref maximumTcpDelay, ref inboundPayloadBytes, ref maximumDecode),
                    ref packets,
                    ref detail,
                    activationWarning));
                // Polling with the packet's own time keeps reassembly deadlines on capture time
                // while traffic flows.
                streams.Poll(time, delivery => Deliver(delivery, decoder, streams, ref maximumTcpDelay, ref inboundPayloadBytes, ref maximumDecode));
                decoder.SynchronizeLoss(streams.ContinuityLosses);
            }
        }
        finally
        {
            try
            {
                // streams is null only when setup failed before the loop, and then no final
                // snapshot is sent.
                if (streams is not null)
                {
                    // One last drop reading is taken before the handle is closed in the inner
                    // finally.
                    var cancellationDropSample = dropMonitor.Read(() => Npcap.Drops(handle));
                    cubeSearch.Reset();
                    reportedDrops = cancellationDropSample.ReportedDrops;
                    decoder.SynchronizeLoss(streams.ContinuityLosses);
                    // Finish is told whether any stream is still unresolved. Latency is reported
                    // as null in this final snapshot.
                    progress(new(packets,streams.DeliveredBytes,streams.Count,streams.Gaps,"Захват завершён. " + activationWarning + ProtocolNotice + (reportedDrops is null ? " Статистика потерь Npcap недоступна; полнота захвата не подтверждена." : ""),
                        recordingPath,null,reportedDrops,decoder.Finish(streams.UnresolvedStreams>0),
                        decoder.Heals,decoder.RejectedHeals,decoder.Frames, decoder.Hits, decoder.RejectedHits,
                        decoder.Metadata,decoder.RejectedMetadata,inboundPayloadBytes,decoder.UnknownFrames,
                        decoder.Bundles,decoder.BadBundles,decoder.Resyncs,decoder.BufferedBytes,
                        streams.MidstreamStarts,decoder.KnownPlayers,streams.PendingBytes,
                        streams.AcknowledgedGapRecoveries,maximumTcpDelay,maximumDecode,maximumPublication,
                        ingress.PendingPackets,ingress.UnattributedDrops,ingress.UnattributedMalformedPackets,
                        ingress.RejectedTransportPackets,cubeSearch.Read(DateTimeOffset.UtcNow)));
                }
            }
            finally { try { recording?.Flush(); } finally { try { recording?.Dispose(); } finally { Npcap.pcap_close(handle); } } }
        }
    }

    /// <summary>
    /// Handles one attributed capture. It records and counts the frame, then routes its TCP piece:
    /// outbound pieces only update acknowledgement state, and inbound pieces are reassembled and
    /// delivered.
    /// </summary>
    private static void Accept(
        AttributedCapture capture,
        TcpLatency latency,
        PcapWriter? recording,
        TcpStreams streams,
        CombatDecoder decoder,
        CubeSearchSession cubeSearch,
        Action<TcpDelivery> deliver,
        ref long packets,
        ref string detail,
        string activationWarning)
    {
        // Counts every attributed capture, including ones that carry no TCP piece.
        packets++;
        // Record every captured frame.
        recording?.Write(capture.Packet.Time, capture.Packet.OriginalLength, capture.Packet.Bytes);
        cubeSearch.Accept(capture);
        if (capture.Problem is { } problem)
        {
            // A reported problem clears latency samples and replaces the detail shown in later
            // snapshots.
            latency.Clear();
            detail = problem + " " + activationWarning + ProtocolNotice;
        }
        // Frames without a TCP piece stop after being recorded and shown to cube search.
        if (capture.Piece is not { } piece)
            return;
        latency.Accept(piece);
        if (capture.IsOutbound)
            streams.ObserveAcknowledgement(piece);
        else
            streams.Accept(piece, deliver);
        // Polling at the piece's time releases any deliveries whose deadline that time has passed.
        streams.Poll(piece.Time, deliver);
        decoder.SynchronizeLoss(streams.ContinuityLosses);
    }

    private static void Deliver(TcpDelivery delivery, CombatDecoder decoder, TcpStreams streams, ref double? maximumTcpDelay, ref long inboundPayloadBytes, ref double maximumDecode)
    {
        decoder.SynchronizeLoss(streams.ContinuityLosses);
        // Delay is the wall clock minus the delivery time, clamped at zero. A delivery stamped 40
        // ms ago raises the maximum to at least 40.
        maximumTcpDelay = Math.Max(maximumTcpDelay ?? 0, Math.Max(0, (DateTimeOffset.UtcNow - delivery.Time).TotalMilliseconds));
        // Saturating add: with a total of long.MaxValue-10 and a 100-byte payload, Min gives
        // long.MaxValue-100, and adding 100 yields long.MaxValue instead of overflowing.
        inboundPayloadBytes = Math.Min(long.MaxValue - delivery.Payload.Length, inboundPayloadBytes) + delivery.Payload.Length;
        var decodeStart = Stopwatch.GetTimestamp();
        decoder.Accept(delivery);
        maximumDecode = Math.Max(maximumDecode, Stopwatch.GetElapsedTime(decodeStart).TotalMilliseconds);
    }

    /// <summary>
    /// Derives the server peers from the outbound flows and forwards to the full overload.
    /// </summary>
    public static void AcceptGamePacket(
        TcpPiece piece,
        IReadOnlySet<FlowKey> outbound,
        TcpStreams streams,
        Action<TcpDelivery> deliver) => AcceptGamePacket(piece, outbound, GameConnections.Servers(outbound), streams, deliver);

    /// <summary>Advance capture state from any packet of a known game connection, including zero-byte ACKs.</summary>
    public static void AcceptGamePacket(
        TcpPiece piece,
        IReadOnlySet<FlowKey> outbound,
        IReadOnlySet<Peer> servers,
        TcpStreams streams,
        Action<TcpDelivery> deliver)
    {
        ArgumentNullException.ThrowIfNull(piece);
        ArgumentNullException.ThrowIfNull(outbound);
        ArgumentNullException.ThrowIfNull(servers);
        ArgumentNullException.ThrowIfNull(streams);
        ArgumentNullException.ThrowIfNull(deliver);
        // Client-to-server traffic, matched by the exact outbound flow or a known server
        // destination, only updates acknowledgement state.
        if (outbound.Contains(piece.Flow) || servers.Contains(piece.Flow.Destination))
        {
            streams.ObserveAcknowledgement(piece);
        }
        else if (outbound.Contains(new FlowKey(piece.Flow.Destination, piece.Flow.Source)) || servers.Contains(piece.Flow.Source))
        {
            streams.Accept(piece, deliver);
        }
        streams.Poll(piece.Time, deliver);
    }

    /// <summary>
    /// Adds each flow and its reverse. Duplicates collapse in the set, and empty input yields an
    /// empty set.
    /// </summary>
    private static HashSet<FlowKey> BothDirections(IEnumerable<FlowKey> outbound)
    {
        HashSet<FlowKey> result = [];
        foreach (var item in outbound)
        {
            result.Add(item);
            result.Add(new(item.Destination, item.Source));
        }
        return result;
    }

}
