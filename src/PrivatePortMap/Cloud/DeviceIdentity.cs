namespace PrivatePortMap;

/// <summary>A device's identity (number + key + bearer token).</summary>
public sealed record DeviceIdentity(string Number, string Key, string Token);
