/*
 * Runs one relay stub in-process for the whole relay test collection, with eight device keys
 * passed as command-line configuration. It also offers helpers that register a device and build a
 * TransferClient whose availability task completes once the awaited mapping is offered.
 */
extern alias relay;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PrivatePortMap;

// The relay stand-in, started in-process on a free loopback port, its settings folder in a temporary one.
public sealed class RelayFixture : IAsyncLifetime
{
    public static readonly string Data = Directory.CreateTempSubdirectory("ppm-").FullName;
    public readonly string[] Keys = [.. Enumerable.Range(0, 8).Select(_ => NewKey())];
    public readonly WebApplication App;

    public RelayFixture()
    {
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, so the relay's settings file, and
        // the one the host discovery test rewrites, land in the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // Port 0 lets the system pick a free port; each key becomes PortMap:DeviceN.
        App = StartRelay("http://127.0.0.1:0", [.. Keys.Select((key, index) => $"--PortMap:Device{index}={key}")]);
    }

    public Uri Address => new(App.Urls.First() + "/");

    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public static WebApplication StartRelay(string urls, params string[] args) =>
        relay::PrivatePortMap.RelayServer.Build([.. args, "--urls", urls, "--Logging:LogLevel:Default=Warning"]);

    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync() => await App.DisposeAsync();

    public async Task<DeviceIdentity> RegisterAsync(string key)
    {
        using var http = new HttpClient { BaseAddress = Address, DefaultRequestHeaders = { Authorization = new("Bearer", key) } };
        // The first six key characters serve as the device name.
        using var response = await http.PostAsJsonAsync("devices/register", new RegisterDevice(key[..6], ""));
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<DeviceIdentity>())!;
    }

    // A client as MainWindow.Connect makes it; `available` completes once the relay offers it the awaited mapping.
    internal TransferClient Client(string key, string transferKey, Mapping? awaited, out Task available, Action<string>? log = null,
        Action<RemotePrompt[]>? prompts = null)
    {
        var seen = new TaskCompletionSource();
        available = seen.Task;
        // TrySetResult lets later offers of the same mapping pass harmlessly; with no awaited
        // mapping the task never completes.
        return new(Address, key, transferKey, (rules, _) => { if (awaited is not null && rules.Contains(awaited)) seen.TrySetResult(); },
            log ?? (_ => { }), remoteRequests: prompts);
    }
}

[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;
