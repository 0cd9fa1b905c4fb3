extern alias relay;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PrivatePortMap;

// The relay stand-in, started in-process on a free loopback port, its settings folder in a temporary one.
public sealed class RelayFixture : IAsyncLifetime
{
    public static readonly string Data = Directory.CreateTempSubdirectory("ppm-").FullName;
    public readonly string Publisher = NewKey(), Receiver = NewKey();
    public readonly WebApplication App;

    public RelayFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        App = StartRelay("http://127.0.0.1:0", $"--PortMap:Publisher={Publisher}", $"--PortMap:Receiver={Receiver}");
    }

    public Uri Address => new(App.Urls.First() + "/");

    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public static WebApplication StartRelay(string urls, params string[] args) =>
        relay::PrivatePortMap.RelayServer.Build([.. args, "--urls", urls, "--Logging:LogLevel:Default=Warning"]);

    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync() => await App.DisposeAsync();

    // A client as MainWindow.Connect makes it; `available` completes once the relay offers it the awaited mapping.
    internal TransferClient Client(string key, string transferKey, Mapping? awaited, out Task available, Action<string>? log = null,
        Action<RemotePrompt[]>? prompts = null)
    {
        var seen = new TaskCompletionSource();
        available = seen.Task;
        return new(Address, key, transferKey, (rules, _) => { if (awaited is not null && rules.Contains(awaited)) seen.TrySetResult(); },
            log ?? (_ => { }), remoteRequests: prompts);
    }
}
