using System;

namespace PrivatePortMap;

/// <summary>The update manifest.</summary>
public sealed record UpdateManifest(string Version, string File, string Sha256, string Notes = "");
