/*
 * Drives remote-desktop requests end to end through the shared relay. A host publishes a
 * RemoteDesktop mapping under a policy carrying its registered key, and a second device asks for
 * it by number and key. The outcome depends on the host's answer, or on the policy trusting the
 * requester unattended. Each test uses its own pair of fixture keys, so hosts and requesters don't
 * mix.
 */
using Xunit;
using static PrivatePortMap.TransferTests;

namespace PrivatePortMap;

[Collection("relay")]
public class RemoteDesktopTests(RelayFixture relay)
{
    // A host as MainWindow applies its remote options: a RemoteDesktop mapping under its policy; `prompt` gets the first request.
    async Task<(TransferClient Host, DeviceIdentity Identity)> HostAsync(string key, int port, bool unattended, string[] trusted,
        TaskCompletionSource<RemotePrompt> prompt)
    {
        var identity = await relay.RegisterAsync(key);
        var polls = 0;
        var known = new TaskCompletionSource();
        var host = relay.Client(key, RelayFixture.NewKey(), null, out _, prompts: prompts =>
        {
            if (prompts.Length > 0) prompt.TrySetResult(prompts[0]);
            // Interlocked keeps the count exact should callbacks overlap; HostAsync returns only
            // after the third poll reply.
            if (Interlocked.Increment(ref polls) == 3) known.TrySetResult();
        });
        var mapping = new Mapping(Guid.NewGuid(), "远程桌面", port, "TCP", RemoteDesktop: true);
        host.Publish(mapping);
        host.SetRemotePolicy(new RemotePolicy(identity.Key, mapping.Id, unattended, trusted));
        await known.Task.WaitAsync(Patience);
        return (host, identity);
    }

    [Fact]
    public async Task AllowedRequestReachesTheTargetsDesktopService()
    {
        using var stop = new CancellationTokenSource();
        var prompt = new TaskCompletionSource<RemotePrompt>();
        // The echo listener stands in for the desktop service, so a working tunnel answers ping
        // with ping.
        var (host, target) = await HostAsync(relay.Keys[2], TcpEcho(stop.Token), false, [], prompt);
        using var hosting = host;
        var self = await relay.RegisterAsync(relay.Keys[3]);
        using var requester = relay.Client(relay.Keys[3], RelayFixture.NewKey(), null, out _);
        var ticket = await requester.RequestDesktopAsync(target.Number, target.Key, default);
        var asked = await prompt.Task.WaitAsync(Patience);
        Assert.Equal(self.Number, asked.DeviceNumber);
        Assert.Equal("pending", (await requester.GetDesktopStatusAsync(ticket.Id, default)).State);
        await host.RespondToDesktopRequestAsync(asked.Id, true, default);
        var status = await requester.GetDesktopStatusAsync(ticket.Id, default);
        Assert.Equal("approved", status.State);
        // Local port 0 lets Receive choose the port it returns; the grant from the approved status
        // opens the tunnel.
        Assert.Equal("ping", await ExchangeTcpAsync(requester.Receive(status.Mapping!, 0, status.Grant)));
        requester.StopReceiving(status.Mapping!.Id);
        // A random grant differs from the one the relay stored for this requester and mapping, so
        // this tunnel must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => ExchangeTcpAsync(requester.Receive(status.Mapping, 0, RelayFixture.NewKey())));
        stop.Cancel();
    }

    [Fact]
    public async Task DeclinedOrWronglyKeyedRequestsGetNoDesktop()
    {
        var prompt = new TaskCompletionSource<RemotePrompt>();
        var (host, target) = await HostAsync(relay.Keys[4], 3389, false, [], prompt);
        using var hosting = host;
        await relay.RegisterAsync(relay.Keys[5]);
        using var requester = relay.Client(relay.Keys[5], RelayFixture.NewKey(), null, out _);
        // Changes the sixth character so the key differs from the registered one.
        var wrongKey = target.Key[..5] + (target.Key[5] == 'A' ? 'B' : 'A');
        Assert.Contains("不匹配", (await Assert.ThrowsAsync<InvalidOperationException>(() => requester.RequestDesktopAsync(target.Number, wrongKey, default))).Message);
        var ticket = await requester.RequestDesktopAsync(target.Number, target.Key, default);
        // A second request to the same host while the first is pending is refused.
        Assert.Contains("等待", (await Assert.ThrowsAsync<InvalidOperationException>(() => requester.RequestDesktopAsync(target.Number, target.Key, default))).Message);
        await host.RespondToDesktopRequestAsync((await prompt.Task.WaitAsync(Patience)).Id, false, default);
        Assert.Equal(new RemoteStatus("denied"), await requester.GetDesktopStatusAsync(ticket.Id, default));
        // The request is no longer pending after the denial, so a late approval is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.RespondToDesktopRequestAsync(ticket.Id, true, default));
    }

    [Fact]
    public async Task TrustedDeviceIsApprovedUnattendedWithoutAPrompt()
    {
        var self = await relay.RegisterAsync(relay.Keys[7]);
        var prompt = new TaskCompletionSource<RemotePrompt>();
        // The requester registers first so its number can go in the host's trusted list.
        var (host, target) = await HostAsync(relay.Keys[6], 3389, true, [self.Number], prompt);
        using var hosting = host;
        using var requester = relay.Client(relay.Keys[7], RelayFixture.NewKey(), null, out _);
        var status = await requester.GetDesktopStatusAsync((await requester.RequestDesktopAsync(target.Number, target.Key, default)).Id, default);
        Assert.Equal("approved", status.State);
        Assert.Equal(64, status.Grant?.Length);
        // An unattended approval never becomes a pending request, so the host is never prompted.
        Assert.False(prompt.Task.IsCompleted);
    }
}
