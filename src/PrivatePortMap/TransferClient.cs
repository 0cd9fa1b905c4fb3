/*
 * Connects local TCP and UDP services to peers through a relay server. A background HTTP poll loop
 * tells the relay which mappings this device publishes and receives attach jobs for them. For each
 * job the publishing side dials its local target and opens an "attach/" WebSocket. The receiving
 * side listens on a loopback port and opens an "open/" WebSocket for each TCP connection or UDP
 * peer. Both ends wrap the WebSocket in an authenticated SecureTunnel and copy bytes in both
 * directions. The publications and receptions dictionaries hold per-mapping cancellation sources
 * linked to the shutdown source, so Dispose or a stop call tears down that mapping's work.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace PrivatePortMap;

sealed class TransferClient : IDisposable
{
    /// <summary>
    /// Largest UDP payload over IPv4 (65,535 minus the 20-byte IP header and the 8-byte UDP
    /// header). Every datagram buffer is sized to it so no datagram is truncated.
    /// </summary>
    const int DatagramLimit = 65_507;
    private readonly HttpClient http;
    private readonly string token;
    /// <summary>
    /// Raw bytes of the shared transfer key, decoded from hex. It is used when no per-mapping
    /// tunnel key is supplied, and Dispose zeroes it.
    /// </summary>
    private readonly byte[]? encryptionKey;
    /// <summary>
    /// Volatile because SetDeviceName can replace it on any thread while the poll loop reads it on
    /// another.
    /// </summary>
    private volatile string? deviceName;
    private readonly Action<Mapping[], string> status;
    private readonly Action<string> log;
    private readonly Action<string>? trace;
    private readonly bool supportsSubnets;
    private readonly Action<RemotePrompt[]>? remoteRequests;
    /// <summary>
    /// Read once per poll iteration into a local, so one request never mixes two policies set
    /// concurrently.
    /// </summary>
    private volatile RemotePolicy? remotePolicy;
    /// <summary>
    /// The poll loop task started by the constructor. Dispose chains the disposal of shutdown onto
    /// it, so the token source outlives the loop.
    /// </summary>
    private readonly Task polling;
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Keyed by mapping id. Each entry owns a linked cancellation source that StopPublishing
    /// cancels and disposes.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Publication> publications = [];
    /// <summary>
    /// Keyed by mapping id. Each entry owns the bound local socket and the linked cancellation
    /// source for its accept loop.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Reception> receptions = [];

    public TransferClient(Uri relay, string token, string? encryptionKey, Action<Mapping[], string> status,
        Action<string> log, string? deviceName = null, Action<string>? trace = null,
        bool supportsSubnets = false, Action<RemotePrompt[]>? remoteRequests = null)
    {
        this.token = token;
        this.deviceName = deviceName;
        // A malformed hex string makes Convert.FromHexString throw FormatException here, before
        // the poll loop starts.
        this.encryptionKey = encryptionKey is null ? null : Convert.FromHexString(encryptionKey);
        // The 32-byte key check (64 hex characters) applies only when no device name is given.
        // With a device name, the key may be null or of any length.
        if (deviceName == null)
        {
            if (this.encryptionKey?.Length != 32) throw new ArgumentException("传输密钥必须为 64 位十六进制字符。");
        }
        this.status = status;
        this.log = log;
        this.trace = trace;
        this.supportsSubnets = supportsSubnets;
        this.remoteRequests = remoteRequests;
        // Redirects are disabled so the bearer token is sent only to the configured relay. The
        // 5-second timeout bounds every poll and API call.
        http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = relay, Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Polling starts as soon as construction finishes, so every field above must already be
        // assigned. That is why this line comes last.
        polling = PollAsync(shutdown.Token);
    }
    /// <summary>
    /// The permanent flag only selects the relay endpoint. The relay's JSON reply is returned
    /// as-is.
    /// </summary>
    public async Task<PairingCode> CreatePairingCodeAsync(bool permanent = false)
    {
        using var response = await http.PostAsync(permanent ? "pairing/permanent" : "pairing/create", null, shutdown.Token);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PairingCode>(shutdown.Token))!;
    }
    /// <summary>
    /// Static variant for callers without a TransferClient. It builds a short-lived HttpClient with
    /// the same redirect, timeout and bearer settings, and takes the caller's cancellation token.
    /// </summary>
    public static async Task<PairingCode> CreateInvitationAsync(Uri relay, string token, CancellationToken cancellation, bool permanent = false)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = relay, Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        using var response = await http.PostAsync(permanent ? "pairing/permanent" : "pairing/create", null, cancellation);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PairingCode>(cancellation))!;
    }
    public void SetDeviceName(string name) => deviceName = name;

    public void SetRemotePolicy(RemotePolicy policy) => remotePolicy = policy;

    public async Task<RemoteTicket> RequestDesktopAsync(string number, string key, CancellationToken cancellation)
    {
        using var response = await http.PostAsJsonAsync("remote/request", new RemoteConnect(number, key), cancellation);
        // 404, 429 and 409 are turned into user-facing messages. Any other failure status is
        // raised by EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("对方不在线、未开启远程桌面，或者编号及密钥不匹配。");
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new InvalidOperationException("请求过于频繁，请稍后再试。");
        if (response.StatusCode == HttpStatusCode.Conflict) throw new InvalidOperationException("已有请求正在等待对方确认。");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RemoteTicket>(cancellation) ?? throw new InvalidDataException("远程请求响应无效。");
    }
    public async Task<RemoteStatus> GetDesktopStatusAsync(Guid id, CancellationToken cancellation)
    {
        using var response = await http.GetAsync($"remote/requests/{id}", cancellation);
        // A missing request is reported as the status "expired" instead of an error, so a caller
        // polling the status can stop cleanly.
        if (response.StatusCode == HttpStatusCode.NotFound) return new("expired", null, null);
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<RemoteStatus>(cancellation) ?? throw new InvalidDataException("远程请求状态无效。");
    }
    public async Task RespondToDesktopRequestAsync(Guid id, bool allow, CancellationToken cancellation)
    {
        using var response = await http.PostAsJsonAsync($"remote/requests/{id}/decision", new RemoteDecision(allow), cancellation);
        // A 404 means the request already expired. It becomes an InvalidOperationException with a
        // readable message.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("该远程请求已经过期。");
        response.EnsureSuccessStatusCode();
    }

    public void Publish(Mapping mapping, IPAddress? target = null, int? targetPort = null)
    {
        if (!mapping.Valid) throw new ArgumentException("映射参数无效");
        // A mapping with a Subnet must come with an explicit target port between 1 and 65,535,
        // because mapping.Port is not used as the fallback for it.
        if (mapping.Subnet != null && targetPort is not (>= 1 and <= 65_535)) throw new ArgumentException("网段代理端口无效");
        // The Count check and TryAdd are separate steps, so concurrent callers can briefly exceed
        // 64 entries.
        if (publications.Count >= 64) throw new InvalidOperationException("最多同时发布 64 条映射");
        var item = new Publication(mapping, target ?? IPAddress.Loopback, targetPort ?? mapping.Port,
            CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token));
        // A duplicate mapping id keeps the existing publication and silently disposes the new,
        // unused cancellation source.
        if (!publications.TryAdd(mapping.Id, item)) item.Lifetime.Dispose();
    }
    public void StopPublishing(Guid id)
    {
        if (!publications.TryRemove(id, out var item)) return;
        // Cancelling stops any attach sessions running under this publication's token. The entry
        // is already gone from the dictionary, so the next poll no longer advertises the mapping.
        item.Lifetime.Cancel();
        item.Lifetime.Dispose();
    }
    public async Task<string?> AuthorizeReceptionAsync(Mapping mapping, string code, CancellationToken cancellation)
    {
        // Exchanges a pairing code for the per-mapping tunnel key that Receive and OpenAsync later
        // send as the grant header.
        using var response = await http.PostAsJsonAsync($"mappings/{mapping.Id}/access", new MappingAccess(code), cancellation);
        // A 403 means the code was wrong. It returns null instead of throwing, so the caller can
        // ask again.
        if (response.StatusCode == HttpStatusCode.Forbidden) return null;
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new InvalidOperationException("配对码尝试过多，请一分钟后再试。");
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("此映射当前不可用。");
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<MappingGrant>(cancellation);
        var key = result?.TunnelKey;
        // The key must be exactly 64 hex characters, matching the 32-byte key that SecureTunnel
        // expects once decoded in OpenAsync.
        if (key is null || key.Length != 64 || !key.All(Uri.IsHexDigit)) throw new InvalidDataException("中继返回的映射授权无效。");
        return key;
    }
    /// <summary>
    /// Binds a loopback listener for the mapping and returns its actual port. Passing 0 lets the OS
    /// choose, and the chosen port is read back from LocalEndPoint.
    /// </summary>
    public int Receive(Mapping mapping, int port, string? tunnelKey = null)
    {
        // Created before the socket, so the outer catch can dispose it if binding or registration
        // fails.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, port);
            // Any protocol string other than "TCP" is treated as UDP.
            var socketType = mapping.Protocol == "TCP" ? SocketType.Stream : SocketType.Dgram;
            var protocol = socketType == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp;
            // ExclusiveAddressUse stops another socket from binding the same port while this one
            // holds it.
            var socket = new Socket(AddressFamily.InterNetwork, socketType, protocol) { ExclusiveAddressUse = true };
            try
            {
                socket.Bind(endpoint);
                // The listen backlog of 64 matches the limit of 64 concurrent connections in
                // AcceptTcpAsync.
                if (socketType == SocketType.Stream) socket.Listen(64);
                // Registered only after a successful bind. A duplicate id throws, and the catch
                // blocks below dispose both the socket and the cancellation source.
                if (!receptions.TryAdd(mapping.Id, new(socket, lifetime))) throw new InvalidOperationException("这条映射已在接收");
                trace?.Invoke($"本机 {mapping.Protocol} 接收已开启");
                // The accept loop runs detached. RunAsync swallows cancellation and logs other
                // failures, so StopReceiving ends it by cancelling and disposing the socket.
                _ = RunAsync(
                    socketType == SocketType.Stream
                        ? () => AcceptTcpAsync(socket, mapping, lifetime.Token, tunnelKey)
                        : () => AcceptUdpAsync(socket, mapping, lifetime.Token, tunnelKey),
                    mapping.Name);
                return ((IPEndPoint)(socket.LocalEndPoint ?? endpoint)).Port;
            }
            catch { socket.Dispose(); throw; }
        }
        catch { lifetime.Dispose(); throw; }
    }
    public void StopReceiving(Guid id)
    {
        // Removing the entry first means a second call returns early instead of disposing twice.
        if (!receptions.TryRemove(id, out var reception)) return;
        reception.Lifetime.Cancel();
        // Disposing the listener also breaks any pending Accept or ReceiveFrom call in the loop.
        reception.Socket.Dispose();
        reception.Lifetime.Dispose();
    }
    private async Task PollAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Remote-desktop mappings are hidden from the relay unless the current remote
                // policy points at one of them.
                var available = publications.Values.Select(static item => item.Mapping).Where(static rule => !rule.RemoteDesktop).ToArray();
                var policy = remotePolicy;
                // A policy whose mapping is not published is dropped and sent as null, so the
                // relay never receives a policy without a matching mapping.
                if (policy is not null && publications.TryGetValue(policy.MappingId, out var control))
                    available = [.. available, control.Mapping];
                else policy = null;
                using var response = await http.PostAsJsonAsync("poll", new PollRequest(available, deviceName, supportsSubnets, policy), cancellation).ConfigureAwait(false);
                var result = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PollResponse>(cancellation).ConfigureAwait(false);
                if (result is null) throw new InvalidDataException("中继返回了空响应");
                // Each attach job runs detached under the shutdown token, labelled with its
                // mapping id for log messages.
                foreach (var job in result.Jobs) _ = RunAsync(() => AttachAsync(job, cancellation), job.MappingId.ToString());
                // An absent RemoteRequests list is passed on as empty, so the callback always gets
                // an array.
                remoteRequests?.Invoke(result.RemoteRequests ?? []);
                status(result.Available, "已连接中继");
            }
            catch (Exception error) when (!cancellation.IsCancellationRequested)
            {
                // Any failure while still running is reported as an empty mapping list plus the
                // error text. The loop keeps polling.
                status([], $"中继连接失败 · {error.Message}");
            }
            catch (OperationCanceledException) { return; }
            // Half a second passes between the end of one poll and the start of the next. A
            // cancelled delay ends the loop.
            try { await Task.Delay(500, cancellation).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }
    /// <summary>
    /// Publishing side of one attach job. It looks up the publication and dials the local target
    /// first, then opens the tunnel for that job id. If anything fails, it tells the relay through
    /// reject/ so the receiving peer is not left waiting.
    /// </summary>
    private async Task AttachAsync(Job job, CancellationToken cancellation)
    {
        try
        {
            if (!publications.TryGetValue(job.MappingId, out var publication)) throw new InvalidOperationException("映射已关闭");
            // The publication's own token is used for the session, so StopPublishing ends live
            // sessions as well as future ones.
            var (rule, target, targetPort, _) = publication;
            // Read from the Token captured at construction, because reading
            // CancellationTokenSource.Token after Dispose throws ObjectDisposedException.
            var lifetime = publication.Token;
            if (rule.Protocol == "TCP")
            {
                using var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                // The local connect gets at most 5 seconds. A target that cannot be reached fails
                // before any tunnel is opened, which leads to the reject call below.
                connect.CancelAfter(TimeSpan.FromSeconds(5));
                await tcp.ConnectAsync(target, targetPort, connect.Token).ConfigureAwait(false);
                // The "attach/" path makes OpenAsync act as the non-initiator. It sends no grant
                // header and waits for no ready message.
                using var tunnel = await OpenAsync($"attach/{job.Id}", rule.Id, lifetime, job.TunnelKey).ConfigureAwait(false);
                await BridgeTcpAsync(tcp.Client, tunnel, lifetime).ConfigureAwait(false);
            }
            else
            {
                using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Connecting the UDP socket fixes its peer, so plain Send and Receive reach only
                // the target.
                udp.Connect(target, targetPort);
                using var tunnel = await OpenAsync($"attach/{job.Id}", rule.Id, lifetime, job.TunnelKey).ConfigureAwait(false);
                await RunPairAsync(async ct =>
                {
                    var buffer = new byte[DatagramLimit];
                    // The pattern `is var length` always matches, so this loop only ends through
                    // cancellation or an exception.
                    while (await udp.ReceiveAsync(buffer, SocketFlags.None, ct).ConfigureAwait(false) is var length)
                        await tunnel.SendAsync(buffer.AsMemory(0, length), ct).ConfigureAwait(false);
                }, async ct =>
                {
                    var buffer = new byte[DatagramLimit];
                    int length;
                    // A negative length from the tunnel means the tunnel has closed and ends this
                    // direction. A zero-length datagram is still forwarded.
                    while ((length = await tunnel.ReceiveAsync(buffer, ct).ConfigureAwait(false)) >= 0)
                        await udp.SendAsync(buffer.AsMemory(0, length), SocketFlags.None, ct).ConfigureAwait(false);
                }, lifetime).ConfigureAwait(false);
            }
        }
        catch
        {
            // No reject is sent during shutdown. Failures of the reject call itself are ignored,
            // and the original exception is rethrown either way.
            if (!cancellation.IsCancellationRequested)
            {
                try { using var reject = await http.PostAsync($"reject/{job.Id}", null, cancellation).ConfigureAwait(false); }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException or ObjectDisposedException) { }
            }
            throw;
        }
    }
    /// <summary>
    /// Accepts local TCP connections and bridges each one through its own "open/" tunnel. At most
    /// 64 run at once.
    /// </summary>
    private async Task AcceptTcpAsync(Socket listener, Mapping mapping, CancellationToken cancellation, string? tunnelKey)
    {
        var slots = new SemaphoreSlim(64);
        try
        {
            var active = new HashSet<Task>();
            Exception? failure = null;
            try
            {
                while (true)
                {
                    // A slot is taken before accepting, so when 64 connections are active the
                    // listener stops accepting and new clients wait in the backlog.
                    await slots.WaitAsync(cancellation).ConfigureAwait(false);
                    Socket socket;
                    // If accept fails, the slot taken for it is returned before the exception
                    // leaves the loop.
                    try { socket = await listener.AcceptAsync(cancellation).ConfigureAwait(false); }
                    catch { slots.Release(); throw; }
                    trace?.Invoke("收到本机 TCP 连接");
                    // Finished connection tasks are pruned on each accept, so the set holds only
                    // connections that may still be running.
                    active.RemoveWhere(static task => task.IsCompleted);
                    active.Add(RunAsync(async () =>
                    {
                        try
                        {
                            using (socket)
                            {
                                socket.NoDelay = true;
                                using var tunnel = await OpenAsync($"open/{mapping.Id}", mapping.Id, cancellation, tunnelKey).ConfigureAwait(false);
                                trace?.Invoke("开始转发 TCP 数据");
                                await BridgeTcpAsync(socket, tunnel, cancellation).ConfigureAwait(false);
                                trace?.Invoke("TCP 转发结束");
                            }
                        }
                        finally { slots.Release(); }
                    }, mapping.Name));
                }
            }
            catch (Exception error) { failure = error; }
            // Waits for every connection before the semaphore is disposed in the finally, because
            // their finally blocks still call Release.
            await Task.WhenAll(active).ConfigureAwait(false);
            // Rethrows the saved exception with its original stack trace, so RunAsync can tell
            // cancellation apart from real errors.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        finally { slots.Dispose(); }
    }
    /// <summary>
    /// Multiplexes one loopback UDP socket over many senders. Each source endpoint gets its own
    /// queue and its own tunnel, and replies go back to the matching endpoint.
    /// </summary>
    private async Task AcceptUdpAsync(Socket listener, Mapping mapping, CancellationToken cancellation, string? tunnelKey)
    {
        var peers = new ConcurrentDictionary<IPEndPoint, Channel<byte[]>>();
        // One receive buffer is reused for every datagram, so each payload is copied with ToArray
        // before it is queued.
        var receive = new byte[DatagramLimit];
        while (true)
        {
            var result = await listener.ReceiveFromAsync(receive, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellation).ConfigureAwait(false);
            var peer = (IPEndPoint)result.RemoteEndPoint;
            if (!peers.TryGetValue(peer, out var peerQueue))
            {
                // Datagrams from a new endpoint are dropped while 64 peers are active, until a
                // session ends and its entry is removed.
                if (peers.Count >= 64) continue;
                // Each peer's queue holds up to 32 datagrams. When it is full, new datagrams are
                // dropped instead of blocking the shared receive loop.
                peerQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32)
                {
                    FullMode = BoundedChannelFullMode.DropWrite,
                    SingleReader = true,
                    SingleWriter = true,
                });
                if (!peers.TryAdd(peer, peerQueue)) continue;
                // The first datagram is queued before the tunnel exists and is sent once the
                // tunnel opens.
                peerQueue.Writer.TryWrite(receive.AsSpan(0, result.ReceivedBytes).ToArray());
                _ = RunAsync(async () =>
                {
                    try
                    {
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                        // A 45-second idle timer also bounds the tunnel open. Each datagram in
                        // either direction resets it, and it fires only after 45 seconds of
                        // silence.
                        idle.CancelAfter(TimeSpan.FromSeconds(45));
                        using var tunnel = await OpenAsync($"open/{mapping.Id}", mapping.Id, idle.Token, tunnelKey).ConfigureAwait(false);
                        await RunPairAsync(async ct =>
                        {
                            await foreach (var datagram in peerQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                            {
                                idle.CancelAfter(TimeSpan.FromSeconds(45));
                                await tunnel.SendAsync(datagram, ct).ConfigureAwait(false);
                            }
                        }, async ct =>
                        {
                            var reply = new byte[DatagramLimit];
                            int length;
                            while ((length = await tunnel.ReceiveAsync(reply, ct).ConfigureAwait(false)) >= 0)
                            {
                                idle.CancelAfter(TimeSpan.FromSeconds(45));
                                await listener.SendToAsync(reply.AsMemory(0, length), SocketFlags.None, peer, ct).ConfigureAwait(false);
                            }
                        }, idle.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Removing the peer lets its next datagram start a fresh session with a
                        // new tunnel.
                        peers.TryRemove(peer, out _);
                    }
                }, mapping.Name);
            }
            else peerQueue.Writer.TryWrite(receive.AsSpan(0, result.ReceivedBytes).ToArray());
        }
    }
    /// <summary>
    /// Opens a WebSocket to the relay and authenticates a SecureTunnel over it. Paths starting with
    /// "open/" act as the initiator: they send the grant header and wait for the relay's "ready"
    /// before authenticating.
    /// </summary>
    private async Task<SecureTunnel> OpenAsync(string path, Guid mappingId, CancellationToken cancellation, string? tunnelKey)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Each stage gets its own deadline, because each CancelAfter call restarts the timer: 8
        // seconds to connect, 14 for "ready", 8 to authenticate.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        var socket = new ClientWebSocket();
        try
        {
            socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
            var initiator = path.StartsWith("open/", StringComparison.Ordinal);
            if (initiator && tunnelKey is not null) socket.Options.SetRequestHeader("X-PPM-Mapping-Grant", tunnelKey);
            socket.Options.AddSubProtocol(TunnelProtocol.EncryptedSubprotocol);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
            var builder = new UriBuilder(new Uri(http.BaseAddress!, path)) { Scheme = http.BaseAddress!.Scheme == "https" ? "wss" : "ws" };
            trace?.Invoke("开始连接 WebSocket");
            await socket.ConnectAsync(builder.Uri, timeout.Token).ConfigureAwait(false);
            trace?.Invoke("WebSocket 已连接");
            // The relay must accept the encrypted subprotocol. Without it, the connection is
            // refused instead of carrying unencrypted data.
            if (socket.SubProtocol != TunnelProtocol.EncryptedSubprotocol) throw new InvalidDataException("中继未启用加密协议，请更新中继。");
            if (initiator)
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(14));
                // The buffer only needs to fit "ready" (5 bytes). A longer or split message fails
                // the EndOfMessage or content check below.
                var hello = new byte[16];
                var result = await socket.ReceiveAsync(hello.AsMemory(), timeout.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The relay's close description is mapped to a readable reason. Unknown
                    // descriptions fall back to a generic "closed" message.
                    var reason = socket.CloseStatusDescription switch
                    {
                        "target_unavailable" => "发布端连接本机目标服务失败。",
                        "peer_timeout" => "等待发布端响应超时。",
                        _ => "对端转发连接已关闭。",
                    };
                    throw new IOException(reason);
                }
                if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage || !hello.AsSpan(0, result.Count).SequenceEqual("ready"u8))
                    throw new InvalidDataException("中继返回了无效的会话响应。");
                trace?.Invoke("发布端已就绪");
            }
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // A per-mapping tunnel key takes precedence over the shared key and is decoded into a
            // fresh array.
            var key = tunnelKey is null ? encryptionKey : Convert.FromHexString(tunnelKey);
            try
            {
                return await SecureTunnel.AuthenticateAsync(socket, key ?? throw new InvalidDataException("缺少映射授权。"),
                    mappingId, initiator, timeout.Token, trace).ConfigureAwait(false);
            }
            finally
            {
                // Only the freshly decoded tunnel key is zeroed. The shared encryptionKey is left
                // intact for later tunnels.
                if (tunnelKey is not null && key is not null) CryptographicOperations.ZeroMemory(key);
            }
        }
        catch { socket.Dispose(); throw; }
    }
    /// <summary>
    /// Copies bytes both ways between a TCP socket and a tunnel. A zero-length message on the
    /// tunnel marks the end of one direction, mirroring a TCP half-close.
    /// </summary>
    private static async Task BridgeTcpAsync(Socket socket, SecureTunnel tunnel, CancellationToken token)
    {
        // The stream does not own the socket, so the caller's using block still controls the
        // socket's lifetime.
        using var stream = new NetworkStream(socket, false);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task ForwardAsync()
        {
            var buffer = new byte[16 * 1024];
            int length;
            do
            {
                length = await stream.ReadAsync(buffer, lifetime.Token).ConfigureAwait(false);
                // When the local read returns 0, that empty message is still sent, so the peer
                // learns the stream ended before the loop stops.
                await tunnel.SendAsync(buffer.AsMemory(0, length), lifetime.Token).ConfigureAwait(false);
            } while (length > 0);
        }
        async Task ReturnAsync()
        {
            var buffer = new byte[16 * 1024];
            int length;
            while ((length = await tunnel.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false)) > 0)
                await stream.WriteAsync(buffer.AsMemory(0, length), lifetime.Token).ConfigureAwait(false);
            // A negative length means the tunnel closed without a clean end-of-stream, which is
            // treated as an error instead of a half-close.
            if (length < 0) throw new IOException("转发连接已关闭");
            // After a clean zero-length end from the peer, only the sending side of the socket is
            // shut, so local data can still flow the other way.
            socket.Shutdown(SocketShutdown.Send);
        }
        var outgoing = ForwardAsync();
        var incoming = ReturnAsync();
        // If the first direction to finish failed or was cancelled, the other direction is
        // cancelled too. After a clean finish, the other direction is allowed to drain.
        if (!(await Task.WhenAny(outgoing, incoming).ConfigureAwait(false)).IsCompletedSuccessfully) await lifetime.CancelAsync().ConfigureAwait(false);
        // After both directions end, the WebSocket gets up to 5 seconds to close normally. Any
        // failure aborts it instead.
        try { await Task.WhenAll(outgoing, incoming).ConfigureAwait(false); using var closeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token); closeTimeout.CancelAfter(TimeSpan.FromSeconds(5)); await tunnel.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, closeTimeout.Token).ConfigureAwait(false); }
        catch { tunnel.Socket.Abort(); throw; }
    }
    /// <summary>
    /// Runs two opposite copy loops. Whichever ends first, for any reason, cancels the other.
    /// WhenAll then surfaces their exceptions, including the cancellation of the second loop.
    /// </summary>
    private static async Task RunPairAsync(Func<CancellationToken, Task> forward, Func<CancellationToken, Task> reverse, CancellationToken token)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var first = forward(lifetime.Token);
        var second = reverse(lifetime.Token);
        await Task.WhenAny(first, second).ConfigureAwait(false);
        await lifetime.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(first, second).ConfigureAwait(false);
    }
    /// <summary>
    /// Wraps detached tasks. Cancellation and disposal are treated as normal shutdown and ignored,
    /// and any other exception is logged with the given name instead of being left unobserved.
    /// </summary>
    private async Task RunAsync(Func<Task> task, string name)
    {
        try { await task().ConfigureAwait(false); }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception error)
        {
            trace?.Invoke($"转发异常：{error.GetType().Name}");
            log($"{name} · {error.Message}");
        }
    }
    /// <summary>
    /// Ordering matters: cancelling shutdown first stops the poll loop and every linked lifetime
    /// before sockets and the HttpClient are disposed.
    /// </summary>
    public void Dispose()
    {
        shutdown.Cancel();
        // 清零内存中的密钥
        if (encryptionKey != null)
            CryptographicOperations.ZeroMemory(encryptionKey);
        // Keys are iterated from the concurrent dictionaries while the stop methods remove
        // entries, which those dictionaries allow.
        foreach (var id in receptions.Keys) StopReceiving(id);
        foreach (var id in publications.Keys) StopPublishing(id);
        http.Dispose();
        // The shutdown source is disposed only after the poll loop finishes, because the loop
        // still holds its token.
        polling.ContinueWith(_ => shutdown.Dispose(), TaskScheduler.Default);
    }
    private sealed record Publication(Mapping Mapping, IPAddress Target, int TargetPort, CancellationTokenSource Lifetime)
    {
        /// <summary>
        /// The token is captured while Lifetime is still alive, so it stays readable after
        /// StopPublishing disposes the source.
        /// </summary>
        public CancellationToken Token { get; } = Lifetime.Token;
    }
    private sealed record Reception(Socket Socket, CancellationTokenSource Lifetime);
}
