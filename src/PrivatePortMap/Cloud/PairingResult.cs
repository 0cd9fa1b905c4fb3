namespace PrivatePortMap;

/// <summary>The result of the first pairing exchange.</summary>
public sealed record PairingResult(string TransferKey, string Kind);
