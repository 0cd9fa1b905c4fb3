namespace PrivatePortMap;

/// <summary>A device-to-device pairing code.</summary>
public sealed record PairingCode(string Code);
