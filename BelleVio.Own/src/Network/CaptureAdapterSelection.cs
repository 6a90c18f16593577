/*
 * Matches Npcap capture adapters to network interfaces and picks the single adapter carrying the
 * game's local TCP addresses. Map validates both lists and copies each matched interface's id,
 * name, up state and addresses onto a copy of the adapter. Resolve runs Map and honours an
 * explicitly requested name; otherwise it keeps the adapters that Covers accepts and requires
 * exactly one.
 */
using System.Net;

namespace BelleVio.Own.Network;

public static class CaptureAdapterSelection
{
    public static IReadOnlyList<CaptureAdapter> Map(
        IReadOnlyList<CaptureAdapter> adapters,
        IReadOnlyList<CaptureNetworkInterface> interfaces)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        ArgumentNullException.ThrowIfNull(interfaces);
        // Either list with more than 512 entries is rejected before anything is indexed.
        if (adapters.Count > 512 || interfaces.Count > 512) throw new InvalidDataException("Слишком много сетевых адаптеров.");

        var byId = new Dictionary<Guid, CaptureNetworkInterface>();
        foreach (var item in interfaces)
        {
            if (item is null || item.Addresses is null || item.Addresses.Count > 256 || item.Addresses.Any(a => a is null)) throw new InvalidDataException("Некорректные сведения о сетевом интерфейсе.");
            // Interfaces whose Id is not a GUID are left out of the index and can never match; a
            // repeated GUID throws instead of letting one interface win.
            if (Guid.TryParse(item.Id, out var id) && !byId.TryAdd(id, item)) throw new InvalidDataException("GUID сетевого интерфейса неоднозначен.");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mapped = new List<CaptureAdapter>(adapters.Count);
        foreach (var adapter in adapters)
        {
            // Names must be non-blank and unique ignoring case, because Resolve looks adapters up
            // by name ignoring case.
            if (adapter is null || string.IsNullOrWhiteSpace(adapter.Name) || !names.Add(adapter.Name))
                throw new InvalidDataException("Некорректные или повторные имена Npcap адаптеров.");

            // Only a name made of the NPF prefix followed by a GUID can match; any other adapter's
            // copy gets null interface fields and no addresses.
            CaptureNetworkInterface? match = adapter.Name.StartsWith(@"\Device\NPF_", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(adapter.Name[@"\Device\NPF_".Length..], out var npfGuid) && byId.TryGetValue(npfGuid, out var candidate)
                ? candidate : null;

            mapped.Add(adapter with {
                InterfaceId = match?.Id,
                InterfaceName = match?.Name,
                IsUp = match?.IsUp,
                LocalAddresses = match is null ? [] : Array.AsReadOnly(match.Addresses.ToArray())
            });
        }
        return mapped.AsReadOnly();
    }

    public static CaptureAdapter Resolve(
        string? requested,
        IReadOnlyList<CaptureAdapter> adapters,
        IReadOnlyList<CaptureNetworkInterface> interfaces,
        IEnumerable<IPAddress> gameLocalAddresses)
    {
        ArgumentNullException.ThrowIfNull(gameLocalAddresses);
        var mapped = Map(adapters, interfaces);
        // A requested name overrides detection, and the call fails if that name is absent instead
        // of falling back.
        if (!string.IsNullOrWhiteSpace(requested))
            return mapped.FirstOrDefault(a => a.Name.Equals(requested, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Сохранённый адаптер Npcap недоступен. Выберите «Автоматически» или существующий адаптер в «Диагностике».", nameof(requested));

        // Taking 257 items lets GameAddresses detect more than 256 without enumerating the whole
        // sequence.
        var rawGameAddresses = gameLocalAddresses.Take(257).ToArray();
        var addresses = GameAddresses(rawGameAddresses);
        if (addresses.Length == 0)
        {
            // When the game has only loopback connections, the first adapter whose name or
            // description mentions loopback is returned; Covers rejects such adapters at the
            // candidate step below, because external addresses exist there.
            if (rawGameAddresses.Select(Normalize).Any(IPAddress.IsLoopback) && mapped.FirstOrDefault(IsLoopback) is { } loopback) return loopback;
            throw new InvalidOperationException("Внешние TCP-соединения AION2.exe пока не найдены. Войдите в игру; для локального подключения выберите адаптер вручную в «Диагностике».");
        }

        var candidates = mapped.Where(a => Covers(a, addresses)).ToArray();
        return candidates.Length switch {
            1 => candidates[0],
            > 1 => throw new InvalidOperationException("Локальные IP игры соответствуют нескольким активным адаптерам. Выберите нужный адаптер вручную в «Диагностике»."),
            _ => throw new InvalidOperationException("Не удалось сопоставить все локальные IP игры с одним активным адаптером Npcap. Проверьте подключение или выберите адаптер вручную в «Диагностике».")
        };
    }

    public static bool Covers(CaptureAdapter adapter, IEnumerable<IPAddress> gameLocalAddresses)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(gameLocalAddresses);
        var local = gameLocalAddresses.Take(257).ToArray();
        var addresses = GameAddresses(local);
        if (IsLoopback(adapter))
            return addresses.Length == 0 && local.Select(Normalize).Any(IPAddress.IsLoopback);

        // An adapter with IsUp null, as Map leaves it when no interface matched, never covers, and
        // neither does an empty address set.
        return adapter.IsUp is true && addresses.Length != 0 &&
            addresses.All(ip => adapter.LocalAddresses.Any(local => Normalize(local).Equals(ip)));
    }
    private static IPAddress[] GameAddresses(IEnumerable<IPAddress> gameLocalAddresses)
    {
        var raw = gameLocalAddresses.Take(257).ToArray();
        if (raw.Length > 256 || raw.Any(a => a is null)) throw new InvalidDataException("Некорректные локальные адреса TCP-соединений игры.");
        // IPv4-mapped addresses are converted before loopback filtering and de-duplication.
        return raw.Select(Normalize).Where(a => !IPAddress.IsLoopback(a)).Distinct().ToArray();
    }

    public static bool IsLoopback(CaptureAdapter adapter) =>
        adapter.Name.Contains("loopback", StringComparison.OrdinalIgnoreCase) ||
        adapter.Description.Contains("loopback", StringComparison.OrdinalIgnoreCase);

    private static IPAddress Normalize(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}
