/*
 * Checks TCP and UDP tunnels through the shared relay, refusal when publisher and receiver hold
 * different transfer keys, the limits on temporary and permanent pairing codes, and host discovery
 * from the local relay's settings file. The two helpers give a loopback TCP echo service and a
 * single ping exchange with it. Tunnel tests publish with Keys[0] and receive with Keys[1],
 * waiting until the relay offers the mapping before receiving.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PrivatePortMap;

[Collection("relay")]
public class TransferTests(RelayFixture relay)
{
    /// <summary>
    /// Bounds every wait on tunnels, polls and prompts here and in RemoteDesktopTests.
    /// </summary>
    internal static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    readonly string transferKey = RelayFixture.NewKey();

    /// <summary>
    /// Echoes each TCP connection back to itself on a loopback port chosen by the system, returning
    /// that port; cancelling stop closes the listener, which ends the accept loop.
    /// </summary>
    internal static int TcpEcho(CancellationToken stop)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        stop.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stop);
                // Each client is disposed once its echo copy ends.
                _ = client.GetStream().CopyToAsync(client.GetStream(), stop).ContinueWith(_ => client.Dispose());
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    internal static async Task<string> ExchangeTcpAsync(int port)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        await stream.WriteAsync("ping"u8.ToArray());
        var reply = new byte[4];
        // Reads exactly the four bytes of the reply, failing after Patience if they don't come.
        await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(Patience);
        return Encoding.ASCII.GetString(reply);
    }

    [Fact]
    public async Task TcpMappingCarriesBytesBothWaysUntilReceptionStops()
    {
        using var stop = new CancellationTokenSource();
        var mapping = new Mapping(Guid.NewGuid(), "echo", TcpEcho(stop.Token), "TCP");
        using var publisher = relay.Client(relay.Keys[0], transferKey, null, out _);
        publisher.Publish(mapping);
        using var receiver = relay.Client(relay.Keys[1], transferKey, mapping, out var available);
        await available.WaitAsync(Patience);
        var local = receiver.Receive(mapping, 0);
        Assert.Equal("ping", await ExchangeTcpAsync(local));
        receiver.StopReceiving(mapping.Id);
        // With reception stopped its local listener is gone, so connecting is refused.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, local));
        stop.Cancel();
    }

    [Fact]
    public async Task UdpMappingCarriesDatagramsBothWaysUntilReceptionStops()
    {
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var datagram = await echo.ReceiveAsync();
                await echo.SendAsync(datagram.Buffer, datagram.RemoteEndPoint);
            }
        });
        var mapping = new Mapping(Guid.NewGuid(), "echo", ((IPEndPoint)echo.Client.LocalEndPoint!).Port, "UDP");
        using var publisher = relay.Client(relay.Keys[0], transferKey, null, out _);
        publisher.Publish(mapping);
        using var receiver = relay.Client(relay.Keys[1], transferKey, mapping, out var available);
        await available.WaitAsync(Patience);
        var local = receiver.Receive(mapping, 0);
        using var udp = new UdpClient();
        await udp.SendAsync("ping"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, local));
        Assert.Equal("ping", Encoding.ASCII.GetString((await udp.ReceiveAsync().WaitAsync(Patience)).Buffer));
        receiver.StopReceiving(mapping.Id);
        // Binding the freed local port again throws if the receiver still holds it.
        new UdpClient(new IPEndPoint(IPAddress.Loopback, local)).Dispose();
    }

    [Fact]
    public async Task ReceiverWithAnotherTransferKeyGetsNothingThrough()
    {
        using var stop = new CancellationTokenSource();
        var mapping = new Mapping(Guid.NewGuid(), "echo", TcpEcho(stop.Token), "TCP");
        var errors = new TaskCompletionSource<string>();
        using var publisher = relay.Client(relay.Keys[0], transferKey, null, out _);
        publisher.Publish(mapping);
        using var receiver = relay.Client(relay.Keys[1], RelayFixture.NewKey(), mapping, out var available, message => errors.TrySetResult(message));
        await available.WaitAsync(Patience);
        var local = receiver.Receive(mapping, 0);
        // Different transfer keys make the tunnel's handshake fail, so no echo returns.
        await Assert.ThrowsAnyAsync<Exception>(() => ExchangeTcpAsync(local));
        // Which side notices first varies: the receiver logs its own failed handshake or the relay closing the tunnel.
        Assert.StartsWith("echo · ", await errors.Task.WaitAsync(Patience));
        stop.Cancel();
    }

    [Fact]
    public async Task PairingCodesEnrolGuestsWithinTheirLimits()
    {
        using var http = new HttpClient { BaseAddress = relay.Address };
        Task<HttpResponseMessage> Redeem(string code, string secret) => http.PostAsJsonAsync("pairing/redeem", new PairingRedemption(code, secret));
        async Task<HttpStatusCode> Use(string key)
        {
            using var device = new HttpClient { BaseAddress = relay.Address, DefaultRequestHeaders = { Authorization = new("Bearer", key) } };
            return (await device.PostAsync("pairing/create", null)).StatusCode;
        }
        var message = ClientInvitationMessage.Create((await TransferClient.CreateInvitationAsync(relay.Address, relay.Keys[0], default)).Code, transferKey);
        var passphrase = message.Split(':')[1];
        // The salt is the 32 hex characters, 16 bytes, after salt=.
        var secret = Convert.ToHexString(SharedSecretEnvelope.RedemptionSecret(passphrase, Convert.FromHexString(message.Split("salt=")[1][..32])));
        // A random secret is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Redeem(passphrase, RelayFixture.NewKey())).StatusCode);
        var pairing = await (await Redeem(passphrase, secret)).Content.ReadFromJsonAsync<PairingResult>();
        Assert.Equal("Temporary", pairing!.Kind);
        Assert.Equal(HttpStatusCode.OK, await Use(pairing.TransferKey));
        // A temporary code is removed once redeemed, so reusing it finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await Redeem(passphrase, secret)).StatusCode);

        var permanent = (await TransferClient.CreateInvitationAsync(relay.Address, relay.Keys[0], default, permanent: true)).Code;
        Assert.Equal(100, permanent.Length);
        var keys = new List<string>();
        // A permanent code is its own secret; each of the three tries issues a new key and drops
        // the one issued before.
        for (var attempt = 0; attempt < 3; attempt++)
            keys.Add((await (await Redeem(permanent, permanent)).Content.ReadFromJsonAsync<PairingResult>())!.TransferKey);
        // With its three tries spent the code is cleared, so a fourth redemption finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await Redeem(permanent, permanent)).StatusCode);
        // Only the last issued key still authorizes: the second was removed by the third
        // redemption.
        Assert.Equal(HttpStatusCode.Unauthorized, await Use(keys[1]));
        Assert.Equal(HttpStatusCode.OK, await Use(keys[2]));
    }

    [Fact]
    public async Task HostDiscoveryFindsTheLocalRelayAndRefusesBadSettings()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivatePortMap-Relay", "appsettings.Local.json");
        var key = RelayFixture.NewKey();
        // The settings folder exists by now, because the fixture's relay creates it when it finds
        // no settings file.
        await File.WriteAllTextAsync(file, $$$"""{"PortMap":{"DeviceA":"{{{key}}}"}}""");
        // The relay listens on 5050, the address DiscoverHostAsync is asserted to return.
        await using var local = RelayFixture.StartRelay("http://127.0.0.1:5050");
        await local.StartAsync();
        Assert.Equal((new Uri("http://127.0.0.1:5050/"), key), await InstalledRole.DiscoverHostAsync(null, default));
        // A key that is not 64 hex characters makes discovery fail; once the file is deleted,
        // discovery fails with a different message.
        await File.WriteAllTextAsync(file, """{"PortMap":{"DeviceA":"abc"}}""");
        Assert.Contains("密钥无效", (await Assert.ThrowsAsync<InvalidOperationException>(() => InstalledRole.DiscoverHostAsync(null, default))).Message);
        File.Delete(file);
        Assert.Contains("安装中继", (await Assert.ThrowsAsync<InvalidOperationException>(() => InstalledRole.DiscoverHostAsync(null, default))).Message);
    }
}
