namespace PrivatePortMap;

/// <summary>The controlled-device poll response: installed mappings plus queued helper jobs.</summary>
public sealed record PollResponse(Mapping[] Available, Job[] Jobs, RemotePrompt[]? RemoteRequests = null);
