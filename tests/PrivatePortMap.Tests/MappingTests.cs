/*
 * Checks Mapping validation, the limits TransferClient.Publish enforces, and IPv4Subnet parsing,
 * containment and overlap.
 */
using System.Net;
using Xunit;

namespace PrivatePortMap;

public class MappingTests
{
    [Fact]
    public void ValidMappingsNeedANamePortProtocolAndSubnet()
    {
        var mapping = new Mapping(Guid.NewGuid(), "SSH", 22, "TCP");
        Assert.True(mapping.Valid);
        Assert.True((mapping with { Protocol = "UDP", Subnet = "10.0.0.0/8" }).Valid);
        Assert.False((mapping with { Name = " " }).Valid);
        Assert.False((mapping with { Port = 65_536 }).Valid);
        Assert.False((mapping with { Protocol = "SCTP" }).Valid);
        Assert.False((mapping with { Subnet = "10.0.0.0/33" }).Valid);
    }

    [Fact]
    public void PublishRefusesInvalidSubnetAndExcessMappings()
    {
        using var client = new TransferClient(new Uri("http://127.0.0.1:9/"), new string('a', 64), new string('b', 64), (_, _) => { }, _ => { });
        Assert.Throws<ArgumentException>(() => client.Publish(new Mapping(Guid.NewGuid(), "", 22, "TCP")));
        // A mapping with a subnet is refused when no target address and port are given; the next
        // line supplies them and is accepted.
        Assert.Throws<ArgumentException>(() => client.Publish(new Mapping(Guid.NewGuid(), "LAN", 22, "TCP", "10.0.0.0/8")));
        client.Publish(new Mapping(Guid.NewGuid(), "LAN", 22, "TCP", "10.0.0.0/8"), IPAddress.Loopback, 1080);
        // Ports 1 to 63 add 63 mappings to the accepted LAN one, 64 in all, so the next Publish is
        // refused as one too many.
        for (var port = 1; port < 64; port++) client.Publish(new Mapping(Guid.NewGuid(), "TCP", port, "TCP"));
        Assert.Throws<InvalidOperationException>(() => client.Publish(new Mapping(Guid.NewGuid(), "TCP", 64, "TCP")));
    }

    [Fact]
    public void SubnetsParseContainAndOverlap()
    {
        Assert.True(IPv4Subnet.TryParse("192.168.1.77/24", out var lan));
        Assert.Equal("192.168.1.0/24", lan.ToString());
        // A zero prefix, an IPv6 address and a missing prefix are each refused.
        Assert.False(IPv4Subnet.TryParse("192.168.1.0/0", out _));
        Assert.False(IPv4Subnet.TryParse("::1/24", out _));
        Assert.False(IPv4Subnet.TryParse("192.168.1.0", out _));
        Assert.True(lan.Contains(IPAddress.Parse("192.168.1.200")));
        Assert.False(lan.Contains(IPAddress.Parse("192.168.2.1")));
        Assert.False(lan.Contains(IPAddress.IPv6Loopback));
        IPv4Subnet.TryParse("192.168.0.0/16", out var wide);
        IPv4Subnet.TryParse("10.0.0.0/8", out var other);
        // Overlap holds both ways when the /24 lies inside the /16.
        Assert.True(lan.Overlaps(wide) && wide.Overlaps(lan));
        Assert.False(lan.Overlaps(other));
    }
}
