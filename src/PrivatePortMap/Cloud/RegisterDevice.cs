namespace PrivatePortMap;

/// <summary>Device registration body.</summary>
public sealed record RegisterDevice(string Name, string EnrollmentKey);
