namespace PrivatePortMap;

/// <summary>An administrator's username and password.</summary>
public sealed record LicenseLogin(string UserName, string Password);
