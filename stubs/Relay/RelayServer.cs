// Stand-in for the PrivatePortMap relay server, which this source does not hold: only the endpoints the program
// calls, doing their work in memory.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PrivatePortMap;

public static class RelayServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The folder that InstalledRole reads the host's key from.
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivatePortMap-Relay", "appsettings.Local.json");
        if (!File.Exists(settings))
        {
            var key = NewKey();
            Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
            File.WriteAllText(settings, new JsonObject { ["PortMap"] = new JsonObject { ["DeviceA"] = key } }.ToJsonString());
            Console.WriteLine($"PortMap:DeviceA = {key}");
        }
        builder.Configuration.AddJsonFile(settings, optional: true);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5050");
        var app = builder.Build();
        app.UseWebSockets();

        var gate = new object();
        var devices = new ConcurrentDictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        var meetings = new ConcurrentDictionary<Guid, Meeting>();
        var temporaryCodes = new Dictionary<string, (byte[] Salt, DateTimeOffset Expires)>();
        var remoteRequests = new Dictionary<Guid, RemoteRequest>();
        var grants = new Dictionary<(Device Requester, Guid MappingId), string>();
        foreach (var entry in app.Configuration.GetSection("PortMap").GetChildren())
            if (entry.Value is { Length: 64 } key && key.All(Uri.IsHexDigit)) devices.TryAdd(key, new Device());

        Device? Caller(HttpContext context) =>
            context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
                && devices.TryGetValue(header["Bearer ".Length..].Trim(), out var device) ? device : null;
        Meeting? Take(Device caller, Guid jobId) =>
            meetings.TryGetValue(jobId, out var meeting) && meeting.Publisher == caller && meetings.TryRemove(jobId, out _) ? meeting : null;
        IEnumerable<Mapping> Published(Device? except) =>
            devices.Values.Where(device => device != except && device.Online).SelectMany(device => device.Mappings).Where(mapping => !mapping.RemoteDesktop);
        RemoteRequest? Live(Guid id)
        {
            if (!remoteRequests.TryGetValue(id, out var request) || request.Expires > DateTimeOffset.UtcNow) return request;
            remoteRequests.Remove(id);
            return null;
        }
        IEnumerable<RemoteRequest> Pending() =>
            remoteRequests.Keys.ToArray().Select(Live).OfType<RemoteRequest>().Where(request => request.State == "pending");
        void Approve(RemoteRequest request)
        {
            (request.State, request.Grant) = ("approved", NewKey());
            grants[(request.Requester, request.Mapping.Id)] = request.Grant;
        }
        string Issue()
        {
            var key = NewKey();
            devices[key] = new Device();
            return key;
        }

        app.MapGet("ports", () => Published(null));

        app.MapPost("poll", (HttpContext context, PollRequest request) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            (caller.Name, caller.Mappings, caller.Policy, caller.LastSeen) = (request.DeviceName ?? caller.Name, request.Mappings, request.RemotePolicy, DateTimeOffset.UtcNow);
            var jobs = new List<Job>();
            while (caller.Jobs.TryDequeue(out var job)) jobs.Add(job);
            RemotePrompt[] prompts;
            lock (gate)
                prompts = [.. Pending().Where(pending => pending.Target == caller)
                    .Select(pending => new RemotePrompt(pending.Id, pending.Requester.Identity?.Number ?? "", pending.Requester.Name ?? ""))];
            return Results.Ok(new PollResponse([.. Published(caller)], [.. jobs], prompts));
        });

        // The receiver waits here until the publisher attaches to the job queued for it; then both are carried through.
        app.Map("open/{mappingId:guid}", async (HttpContext context, Guid mappingId) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            var (publisher, mapping) = devices.Values.Where(device => device.Online)
                .SelectMany(device => device.Mappings.Select(mapping => (device, mapping))).FirstOrDefault(pair => pair.mapping.Id == mappingId);
            if (publisher is null) return Results.NotFound();
            // A remote desktop is open only to the requester it was granted to; the grant keys its tunnel.
            string? grant = null;
            bool refused;
            lock (gate)
                refused = mapping.RemoteDesktop && (!grants.TryGetValue((caller, mappingId), out grant) || !Same(context.Request.Headers["X-PPM-Mapping-Grant"].ToString(), grant));
            if (refused) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            using var receiver = await context.WebSockets.AcceptWebSocketAsync(TunnelProtocol.EncryptedSubprotocol);
            var job = new Job(Guid.NewGuid(), mappingId, grant);
            var meeting = new Meeting(publisher, receiver, new(TaskCreationOptions.RunContinuationsAsynchronously));
            meetings[job.Id] = meeting;
            publisher.Jobs.Enqueue(job);
            var attached = await Task.WhenAny(meeting.Outcome.Task, Task.Delay(TimeSpan.FromSeconds(10))) == meeting.Outcome.Task;
            var reason = attached || !meetings.TryRemove(job.Id, out _) ? await meeting.Outcome.Task : "peer_timeout";
            if (reason is not null) await receiver.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, reason, CancellationToken.None);
            return Results.Empty;
        });

        app.Map("attach/{jobId:guid}", async (HttpContext context, Guid jobId) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            if (!context.WebSockets.IsWebSocketRequest || Take(caller, jobId) is not { } meeting) return Results.NotFound();
            try
            {
                using var publisher = await context.WebSockets.AcceptWebSocketAsync(TunnelProtocol.EncryptedSubprotocol);
                await meeting.Receiver.SendAsync("ready"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
                await Task.WhenAll(CarryAsync(meeting.Receiver, publisher), CarryAsync(publisher, meeting.Receiver));
            }
            catch (WebSocketException) { }
            finally { meeting.Outcome.TrySetResult(null); }
            return Results.Empty;
        });

        app.MapPost("reject/{jobId:guid}", (HttpContext context, Guid jobId) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            if (Take(caller, jobId) is not { } meeting) return Results.NotFound();
            meeting.Outcome.TrySetResult("target_unavailable");
            return Results.NoContent();
        });

        app.MapPost("pairing/create", (HttpContext context) =>
        {
            if (Caller(context) is null) return Results.Unauthorized();
            var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            var salt = RandomNumberGenerator.GetBytes(16);
            lock (gate) temporaryCodes[passphrase] = (salt, DateTimeOffset.UtcNow.AddSeconds(90));
            return Results.Ok(new PairingCode($"PPM1:{passphrase}:salt={Convert.ToHexString(salt)}"));
        });

        app.MapPost("pairing/permanent", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(50));
            lock (gate) (caller.PermanentCode, caller.PermanentTries) = (code, 3);
            return Results.Ok(new PairingCode(code));
        });

        app.MapPost("pairing/redeem", (PairingRedemption request) =>
        {
            var passphrase = SimplePairingPassphrase.Canonical(request.Code);
            lock (gate)
            {
                if (request.Code.Length == 100 && devices.Values.FirstOrDefault(device => device.PermanentCode == request.Code) is { } issuer)
                {
                    if (!Same(request.Secret, request.Code)) return Results.StatusCode(StatusCodes.Status403Forbidden);
                    if (--issuer.PermanentTries == 0) issuer.PermanentCode = null;
                    if (issuer.PermanentKey is not null) devices.TryRemove(issuer.PermanentKey, out _);
                    issuer.PermanentKey = Issue();
                    return Results.Ok(new PairingResult(issuer.PermanentKey, "Permanent"));
                }
                if (!temporaryCodes.TryGetValue(passphrase, out var code) || code.Expires < DateTimeOffset.UtcNow)
                {
                    temporaryCodes.Remove(passphrase);
                    return Results.NotFound();
                }
                if (!Same(request.Secret, Convert.ToHexString(SharedSecretEnvelope.RedemptionSecret(passphrase, code.Salt))))
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                temporaryCodes.Remove(passphrase);
                return Results.Ok(new PairingResult(Issue(), "Temporary"));
            }
        });
        // Each device gets, once, the number and key that others type to reach it, and a token for the licence calls.
        app.MapPost("devices/register", (HttpContext context, RegisterDevice registration) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            lock (gate)
            {
                caller.Name ??= registration.Name;
                if (caller.Identity is null)
                {
                    string number;
                    do number = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
                    while (devices.Values.Any(device => device.Identity?.Number == number));
                    caller.Identity = new(number, RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 6), NewKey());
                }
                return Results.Ok(caller.Identity);
            }
        });

        app.MapPost("remote/request", (HttpContext context, RemoteConnect request) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                while (caller.RemoteAttempts.TryPeek(out var attempt) && now - attempt > TimeSpan.FromMinutes(1)) caller.RemoteAttempts.Dequeue();
                if (caller.RemoteAttempts.Count >= 5) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
                caller.RemoteAttempts.Enqueue(now);
                var target = devices.Values.FirstOrDefault(device => device.Online && device.Identity?.Number == request.DeviceNumber);
                var policy = target?.Policy;
                var mapping = target?.Mappings.FirstOrDefault(mapping => mapping.RemoteDesktop && mapping.Id == policy?.MappingId);
                if (target is null || policy is null || mapping is null || !Same(request.DeviceKey, policy.DeviceKey)) return Results.NotFound();
                if (Pending().Any(pending => pending.Requester == caller && pending.Target == target))
                    return Results.Conflict();
                var remote = new RemoteRequest(caller, target, mapping);
                remoteRequests[remote.Id] = remote;
                if (policy.Unattended && caller.Identity is { } identity && policy.TrustedDevices.Contains(identity.Number)) Approve(remote);
                return Results.Ok(new RemoteTicket(remote.Id));
            }
        });

        app.MapGet("remote/requests/{id:guid}", (HttpContext context, Guid id) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            lock (gate)
                return Live(id) is { } request && request.Requester == caller
                    ? Results.Ok(request.State == "approved" ? new RemoteStatus(request.State, request.Mapping, request.Grant) : new RemoteStatus(request.State))
                    : Results.NotFound();
        });

        app.MapPost("remote/requests/{id:guid}/decision", (HttpContext context, Guid id, RemoteDecision decision) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            lock (gate)
            {
                if (Live(id) is not { State: "pending" } request || request.Target != caller) return Results.NotFound();
                if (decision.Allow) Approve(request);
                else request.State = "denied";
                return Results.NoContent();
            }
        });

        // The licence server is not rebuilt: this stand-in refuses every sign-in, application, password change and administration.
        app.MapPost("license/login", () => Results.Unauthorized());
        app.MapPost("license/claim", () => Results.NoContent());
        app.MapPost("license/apply", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        app.MapPost("license/password", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        app.Map("admin/{**path}", () => Results.Unauthorized());
        return app;
    }

    static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    static bool Same(string given, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected));

    // Carries every message from one side to the other until it closes, then closes the other side too.
    static async Task CarryAsync(WebSocket from, WebSocket to)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var result = await from.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await to.CloseOutputAsync(from.CloseStatus ?? WebSocketCloseStatus.NormalClosure, from.CloseStatusDescription, CancellationToken.None);
                    return;
                }
                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
            }
        }
        catch (Exception error) when (error is WebSocketException or InvalidOperationException or ObjectDisposedException)
        {
            to.Abort();
            from.Abort();
        }
    }

    sealed class Device
    {
        public string? Name { get; set; }
        public Mapping[] Mappings { get; set; } = [];
        public RemotePolicy? Policy { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public ConcurrentQueue<Job> Jobs { get; } = new();
        public string? PermanentCode { get; set; }
        public int PermanentTries { get; set; }
        public string? PermanentKey { get; set; }
        public DeviceIdentity? Identity { get; set; }
        public Queue<DateTimeOffset> RemoteAttempts { get; } = new();
        public bool Online => DateTimeOffset.UtcNow - LastSeen < TimeSpan.FromSeconds(5);
    }

    sealed class RemoteRequest(Device requester, Device target, Mapping mapping)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Device Requester { get; } = requester;
        public Device Target { get; } = target;
        public Mapping Mapping { get; } = mapping;
        public DateTimeOffset Expires { get; } = DateTimeOffset.UtcNow.AddMinutes(2);
        public string State { get; set; } = "pending";
        public string? Grant { get; set; }
    }

    sealed record Meeting(Device Publisher, WebSocket Receiver, TaskCompletionSource<string?> Outcome);
}
