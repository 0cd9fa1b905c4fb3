namespace PrivatePortMap;

/// <summary>A username and password with a license duration in days.</summary>
public sealed record LicenseApproval(string UserName, string Password, int Days);
