/*
 * Both ends must use this exact subprotocol string to match.
 */
namespace PrivatePortMap;

public static class TunnelProtocol
{
    public const string EncryptedSubprotocol = "ppm-e2ee-v1";
}
