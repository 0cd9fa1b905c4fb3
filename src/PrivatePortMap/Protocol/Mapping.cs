/*
 * Records exchanged with the relay: port mappings, jobs referencing them, poll requests and
 * pairing redemptions.
 */
namespace PrivatePortMap;

public sealed record Mapping(Guid Id, string Name, int Port, string Protocol, string? Subnet = null, bool RemoteDesktop = false)
{
    /// <summary>
    /// Protocol must be exactly "TCP" or "UDP" (case-sensitive), and a subnet, when present, must
    /// parse as IPv4.
    /// </summary>
    public bool Valid => !string.IsNullOrWhiteSpace(Name) && Port is >= 1 and <= 65_535 && Protocol is "TCP" or "UDP"
        && (Subnet is null || IPv4Subnet.TryParse(Subnet, out _));
}

public sealed record Job(Guid Id, Guid MappingId, string? TunnelKey = null);

public sealed record PollRequest(Mapping[] Mappings, string? DeviceName, bool SupportsSubnets, RemotePolicy? RemotePolicy);

public sealed record PairingRedemption(string Code, string Secret);
