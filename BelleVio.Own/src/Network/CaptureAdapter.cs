/*
 * Two immutable records describe a capture adapter, with optional, init-only interface details and
 * an empty address list by default, and a network interface with its addresses.
 */
namespace BelleVio.Own.Network;

using System;
using System.Collections.Generic;
using System.Net;

public sealed record CaptureAdapter(string Name, string Description)
{
    public string? InterfaceId { get; init; }
    public string? InterfaceName { get; init; }
    public bool? IsUp { get; init; }
    public IReadOnlyList<IPAddress> LocalAddresses { get; init; } = Array.Empty<IPAddress>();
    public uint NativeFlags { get; init; }
}

public sealed record CaptureNetworkInterface(string Id, string Name, bool IsUp, IReadOnlyList<IPAddress> Addresses);
