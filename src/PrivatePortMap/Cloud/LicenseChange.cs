namespace PrivatePortMap;

/// <summary>A password change, requiring the current password.</summary>
public sealed record LicenseChange(string CurrentPassword, string NewPassword);
