using System;

namespace PrivatePortMap;

/// <summary>An authentication token together with its expiry.</summary>
public sealed record LicenseSession(string Token, DateTimeOffset ExpiresAt, bool IsAdministrator = false);
