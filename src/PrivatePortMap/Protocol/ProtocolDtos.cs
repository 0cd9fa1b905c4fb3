/*
 * Positional records for the exchanged messages, compared by value except TrustedDevices, an array
 * compared by reference; RemoteStatus leaves Mapping and Grant null unless given.
 */
namespace PrivatePortMap;

public sealed record MappingAccess(string Code);
public sealed record MappingGrant(string TunnelKey);
public sealed record RemotePolicy(string DeviceKey, Guid MappingId, bool Unattended, string[] TrustedDevices);
public sealed record RemoteConnect(string DeviceNumber, string DeviceKey);
public sealed record RemoteTicket(Guid Id);
public sealed record RemotePrompt(Guid Id, string DeviceNumber, string DeviceName);
public sealed record RemoteDecision(bool Allow);
public sealed record RemoteStatus(string State, Mapping? Mapping = null, string? Grant = null);
