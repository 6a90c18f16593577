/*
 * Value types for one observed TCP segment: the endpoint pair, a direction-specific flow key,
 * sequence and flags, the payload and an optional acknowledgement number.
 */
using System;
using System.Net;

namespace BelleVio.Own.Network;

public readonly record struct Peer(IPAddress Address, ushort Port);

public readonly record struct FlowKey(Peer Source, Peer Destination);

public sealed record TcpPiece(
    DateTimeOffset Time,
    FlowKey Flow,
    uint Sequence,
    bool Syn,
    bool Fin,
    bool Reset,
    byte[] Payload,
    uint? Acknowledgement = null);
