/*
 * Represents an IPv4 CIDR block as a host-order uint plus its prefix length. TryParse builds one
 * with the host bits cleared, and Contains and Overlaps compare masked values against Network, so
 * they rely on that cleared form.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace PrivatePortMap;

public readonly record struct IPv4Subnet(uint Network, int PrefixLength)
{
    /// <summary>
    /// Subtraction binds before the shift, so a /24 prefix shifts by 8 and gives 0xFFFFFF00.
    /// </summary>
    private uint Mask => uint.MaxValue << 32 - PrefixLength;

    public bool Contains(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork &&
        (BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) & Mask) == Network;

    public bool Overlaps(IPv4Subnet other) =>
        (Network & other.Mask) == other.Network || (other.Network & Mask) == Network;

    public override string ToString()
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, Network);
        return $"{new IPAddress(bytes)}/{PrefixLength}";
    }

    public static bool TryParse(string? value, out IPv4Subnet subnet)
    {
        subnet = default;
        var parts = value?.Split('/');
        if (parts is not { Length: 2 } || !int.TryParse(parts[1], out var prefixLength) || prefixLength is < 1 or > 32 ||
            !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var mask = uint.MaxValue << 32 - prefixLength;
        subnet = new IPv4Subnet(BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()) & mask, prefixLength);
        return true;
    }
}
