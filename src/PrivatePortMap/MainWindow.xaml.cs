/*
 * Runs the main window of a Windows client that links this machine to a relay, publishes local
 * ports through it, receives ports the relay offers, and brokers remote desktop sessions. Connect
 * checks the relay URL, the device key and the transfer key, then signs in once per relay through
 * registration and a licence dialog. It then creates a TransferClient whose callbacks are posted
 * to the UI thread and dropped once connectionVersion has moved on. Pairing redemption fills in
 * the keys and then calls Connect. Rules, targets, the pairing key, the transfer key and remote
 * options are stored as DPAPI-protected JSON, and legacy plaintext files are migrated on load.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PrivatePortMap;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled and then disposed when the window closes. Discovery, registration, redemption,
    /// invitations and the reg.exe wait all pass its token, so closing the window abandons them.
    /// </summary>
    private readonly CancellationTokenSource windowLifetime = new();
    /// <summary>
    /// Rules this machine offers through the relay. They are bound to the Publications list and are
    /// the only mappings SaveSettings persists.
    /// </summary>
    private readonly ObservableCollection<RuleRow> published = [];
    /// <summary>
    /// Mappings the relay currently offers for receiving. RefreshAvailable rebuilds this list,
    /// Disconnect clears it, and it is never saved.
    /// </summary>
    private readonly ObservableCollection<RuleRow> available = [];
    private TransferClient? client;
    /// <summary>
    /// Bumped by every Connect and Disconnect. Each client callback captures the value current when
    /// it was created and ignores its update once the value has changed, so late events from a
    /// disposed client cannot change the UI.
    /// </summary>
    private int connectionVersion;
    /// <summary>
    /// Holds the relay and DPAPI-protected key from the last permanent pairing. It is written back
    /// on every SaveSettings.
    /// </summary>
    private SavedPairing? savedPairing;
    /// <summary>
    /// Relay URL that the key in DeviceToken belongs to. It is set only for a restored or newly
    /// redeemed permanent pairing; while null, editing the relay field leaves a typed key alone.
    /// </summary>
    private Uri? pairedKeyAddress;
    /// <summary>
    /// Set while an invitation request is running, so a second click is ignored and the Invite
    /// button stays disabled.
    /// </summary>
    private bool creatingInvitation;
    /// <summary>
    /// Set on hosts when a connection starts and cleared at the first connected state, when every
    /// saved rule is published. CreateInvitation refuses to run while it is set.
    /// </summary>
    private bool autoPublishPending;
    /// <summary>
    /// Base64 DPAPI blob of the transfer key. It is produced by RememberEncryptionKey and saved
    /// unchanged, so the plain key never reaches the settings file.
    /// </summary>
    private string? protectedEncryptionKey;
    /// <summary>
    /// Registration and licence session for each relay, kept for the life of the process.
    /// Reconnecting to the same relay skips registration and the licence dialog.
    /// </summary>
    private readonly Dictionary<Uri, (DeviceIdentity Identity, LicenseSession Session)> licences = [];
    /// <summary>
    /// Relay of the latest successful SignInAsync. ApplyRemoteOptions and ChangePassword look up
    /// its licence entry.
    /// </summary>
    private Uri? licensedRelay;
    private RemoteOptions remoteOptions;
    private readonly RemoteDesktopPage remotePage;
    private readonly TabItem remoteTab;
    /// <summary>
    /// Remote desktop mapping on TCP 3389 with a new Id for each run. Publishing, stopping and the
    /// remote policy all refer to this Id.
    /// </summary>
    private readonly Mapping remoteMapping = new(Guid.NewGuid(), "远程桌面", 3389, "TCP", RemoteDesktop: true);
    /// <summary>
    /// Id of the mapping received for this machine's own outgoing remote desktop session.
    /// DisconnectRemote stops it.
    /// </summary>
    private Guid? remoteReception;
    /// <summary>
    /// In this key, fDenyTSConnections set to 0 means Windows accepts Remote Desktop connections.
    /// </summary>
    private const string TerminalServerKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server";
    private static readonly string LegacySettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrivatePortMap",
        "settings.json");
    private static readonly bool IsHost = InstalledRole.Name == "Host";
    private static readonly bool IsGuest = InstalledRole.Name == "Guest";
    /// <summary>
    /// Guest settings sit beside the legacy file under a separate name; every other role uses the
    /// legacy path itself.
    /// </summary>
    private static readonly string SettingsPath = IsGuest
        ? Path.Combine(Path.GetDirectoryName(LegacySettingsPath)!, "guest-settings.json")
        : LegacySettingsPath;
    /// <summary>
    /// Marks a file whose remainder is base64 of DPAPI-protected JSON. A file without it is read as
    /// plain JSON and rewritten in protected form.
    /// </summary>
    private const string SettingsPrefix = "PPM-DPAPI-1:";

    public MainWindow()
    {
        InitializeComponent();
        // Roles other than Host or Guest keep the default title and every control.
        if (IsHost || IsGuest)
        {
            Title = WindowHeading.Text = IsHost ? "私有端口映射 · 主机" : "私有端口映射 · 访客";
        }
        if (IsHost)
        {
            HostConnectButton.Visibility = Visibility.Visible;
        }
        if (IsGuest)
        {
            // Guests only receive. PublishRows and CopyEncryptionKey also return early for them,
            // so hiding these controls is not the only barrier.
            MappingTabs.SelectedItem = ReceptionTab;
            PublicationTab.Visibility = Visibility.Collapsed;
            InviteButton.Visibility = Visibility.Collapsed;
            PermanentCodeButton.Visibility = Visibility.Collapsed;
            EncryptionKeyButton.Visibility = Visibility.Collapsed;
        }
        Settings settings = LoadSettings();
        protectedEncryptionKey = settings.EncryptionKey;
        // If the key cannot be decrypted, the field stays empty and Connect refuses to proceed
        // until a key is entered.
        if (protectedEncryptionKey is not null)
        {
            try
            {
                EncryptionToken.Password = Encoding.ASCII.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedEncryptionKey), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                Notice.Text = "无法读取传输密钥，请重新填写。";
            }
        }
        RelayAddress.Password = settings.Relay;
        savedPairing = settings.Pairing;
        if (TryRelayAddress(settings.Relay, out Uri? savedRelay) && savedPairing?.Relay == savedRelay.AbsoluteUri)
        {
            try
            {
                DeviceToken.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(savedPairing.ProtectedKey), null, DataProtectionScope.CurrentUser));
                pairedKeyAddress = savedRelay;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentNullException)
            {
                Notice.Text = "无法读取已保存的配对密钥，请重新配对。";
            }
        }
        // This handler is attached after the saved relay and key are filled in. Because && binds
        // tighter than ||, it keeps the key when nothing is bound or the new text parses to the
        // bound Uri.
        RelayAddress.PasswordChanged += delegate
        {
            if (pairedKeyAddress is null || TryRelayAddress(RelayAddress.Password, out Uri? entered) && entered == pairedKeyAddress)
            {
                return;
            }

            // A paired key belongs only to its exact relay URL. Wiping it as soon
            // as the field differs prevents "paste pairing key, then edit URL"
            // from leaking that key to a misleading https://attacker-host/ address.
            DeviceToken.Clear();
            pairedKeyAddress = null;
        };
        (IsGuest ? [] : settings.Rules ?? [])
            .Where(rule => rule is not null && rule.Valid)
            .ToList()
            .ForEach(rule =>
            {
                if (settings.Targets?.TryGetValue(rule.Id, out string? target) == true && TryTargetAddress(target, out IPAddress? address))
                {
                    published.Add(new RuleRow(rule) { Target = address });
                    return;
                }
                published.Add(new RuleRow(rule));
            });
        Publications.ItemsSource = published;
        Available.ItemsSource = available;
        Presets.ItemsSource = PortPreset.All;
        // Remote options are kept even with no connection. ApplyRemoteOptions applies them once a
        // client and licence exist.
        remoteOptions = settings.Remote ?? new RemoteOptions();
        // The page receives only callbacks into this window. Each callback reads the current
        // client when called, so it follows reconnects.
        remotePage = new RemoteDesktopPage(remoteOptions, [], SaveRemoteOptionsAsync, SetWindowsRemoteDesktopAsync, IsWindowsRemoteDesktopEnabled,
            ConnectRemoteAsync, RespondRemoteAsync, DisconnectRemote);
        remoteTab = new TabItem { Header = "远程桌面", Content = remotePage };
        MappingTabs.Items.Add(remoteTab);
        // Pending async work is cancelled first, then the page shuts down and the client is
        // disposed, and the token source is disposed last because the earlier steps may still
        // observe it.
        Closed += delegate { windowLifetime.Cancel(); remotePage.Shutdown(); Disconnect(); windowLifetime.Dispose(); };
        Loaded += OnLoaded;
    }

    /// <summary>
    /// This is an async void handler, but DiscoverAndConnectHostAsync catches everything itself, so
    /// no exception escapes to the dispatcher.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs args)
    {
        if (IsHost)
        {
            await DiscoverAndConnectHostAsync();
        }
    }

    private async void ConnectHost(object? sender, RoutedEventArgs args) => await DiscoverAndConnectHostAsync();

    /// <summary>
    /// A valid relay already in the field is passed as a hint, otherwise null. The discovered relay
    /// and token then go through the same checks in Connect as typed input.
    /// </summary>
    private async Task DiscoverAndConnectHostAsync()
    {
        try
        {
            (Uri relay, string hostToken) host = await InstalledRole.DiscoverHostAsync(
                TryRelayAddress(RelayAddress.Password, out Uri? configured) ? configured : null, windowLifetime.Token);
            // The relay is written before the token because the change handler may clear
            // DeviceToken when a paired key belonged to another relay. Writing the token
            // afterwards keeps the discovered one.
            RelayAddress.Password = host.relay.AbsoluteUri;
            DeviceToken.Password = host.hostToken;
            HostConnectButton.Visibility = Visibility.Collapsed;
            await Connect();
        }
        catch (OperationCanceledException)
        {
            // Shutdown cancels a pending discovery without presenting a spurious failure.
        }
        catch (Exception ex)
        {
            Notice.Text = $"无法自动连接主机：{ex.Message}";
        }
    }

    private async void ToggleConnection(object? sender, RoutedEventArgs args)
    {
        if (client is not null) { Disconnect(); return; }
        await Connect();
    }

    private static bool TryRelayAddress(string? text, [NotNullWhen(true)] out Uri? uri)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0)
        {
            return uri.UserInfo.Length == 0;
        }

        return false;
    }

    private async Task Connect()
    {
        if (!TryRelayAddress(RelayAddress.Password, out Uri? uri))
        {
            Notice.Text = "请输入中继根地址，例如 https://relay.example.com。HTTP 仅允许本机测试。";
            return;
        }
        // Both keys must be 64 hex characters, which is 32 bytes. The transfer key must also
        // differ from the device key, compared without regard to case.
        string token = DeviceToken.Password.Trim();
        if (token.Length != 64 || !token.All(Uri.IsHexDigit))
        {
            Notice.Text = "请输入中继管理员提供的 64 位十六进制设备密钥。";
            return;
        }
        string encryptionKey = EncryptionToken.Password.Trim();
        if (!IsEncryptionKey(encryptionKey) || encryptionKey.Equals(token, StringComparison.OrdinalIgnoreCase))
        {
            Notice.Text = "请填入两端共用、与设备密钥不同的传输密钥。";
            return;
        }
        // The key is protected before sign-in so that the SaveSettings call at the end writes the
        // current key.
        if (!RememberEncryptionKey(encryptionKey)) return;
        // Stops when sign-in failed, or when another Connect created a client while this one
        // awaited sign-in.
        if (await SignInAsync(uri, token) is null || client is not null) return;
        // SignInAsync succeeded, so this relay has an entry in licences and the lookup cannot
        // miss.
        DeviceIdentity identity = licences[uri].Identity;
        remoteTab.Header = $"远程桌面 · 本机编号 {identity.Number} · 密钥 {identity.Key}";
        int version = ++connectionVersion;
        ConnectionStatus.Text = "正在连接";
        // On hosts, the state callback publishes every saved rule once the relay first reports
        // connected.
        autoPublishPending = IsHost;
        HostConnectButton.IsEnabled = RedeemButton.IsEnabled = false;
        // TransferClient callbacks may arrive on any thread. Each one is posted to the Dispatcher
        // and checks the captured version before touching controls.
        client = new TransferClient(uri, token, encryptionKey, (rules, state) => Dispatcher.BeginInvoke(() =>
        {
            if (version != connectionVersion) return;
            // Failure states that carry detail are reduced to the short label; other states are
            // shown as received.
            ConnectionStatus.Text = state.StartsWith("中继连接失败", StringComparison.Ordinal) ? "中继连接失败" : state;
            InviteButton.IsEnabled = !creatingInvitation && state == "已连接中继";
            RefreshAvailable(rules, state == "已连接中继");
            if (autoPublishPending && state == "已连接中继")
            {
                autoPublishPending = false;
                PublishRows(published);
            }
        }), message => Dispatcher.BeginInvoke(() =>
        {
            // The error text itself is not shown; every transfer error produces the same hint.
            if (version == connectionVersion) Notice.Text = "转发连接遇到错误，请检查两端连接和传输密钥。";
        }), remoteRequests: prompts => Dispatcher.BeginInvoke(() =>
        {
            if (version == connectionVersion) remotePage.SetPrompts(prompts);
        }));
        ConnectionButton.Content = "断开";
        RelayAddress.IsEnabled = DeviceToken.IsEnabled = false;
        EncryptionToken.IsEnabled = false;
        Notice.Text = "";
        SaveSettings();
        // Runs now that client and licensedRelay are set. Its status text is discarded here
        // because only the remote page shows it.
        ApplyRemoteOptions();
    }

    /// <summary>
    /// Called by the remote page. It stores the options, saves them, and returns the status text
    /// from applying them.
    /// </summary>
    private Task<string> SaveRemoteOptionsAsync(RemoteOptions options)
    {
        remoteOptions = options;
        SaveSettings();
        return Task.FromResult(ApplyRemoteOptions());
    }

    // Publishes this machine's remote desktop through the relay while both the options and Windows allow it.
    private string ApplyRemoteOptions()
    {
        // Hosting needs both the user's option and the Windows setting. The registry is read again
        // on every call.
        bool hosting = remoteOptions.Enabled && IsWindowsRemoteDesktopEnabled();
        if (remoteOptions.Enabled && !hosting) remotePage.ShowUnsupportedHosting("Windows 远程桌面尚未开启，开启后才能通过中继接收远程连接。");
        // Without a client or a licence nothing is published; the options take effect on the next
        // Connect.
        if (client is null || licensedRelay is null) return "设置已保存，连接中继后生效。";
        if (!hosting)
        {
            client.StopPublishing(remoteMapping.Id);
            return "设置已保存，本机当前不通过中继接收远程连接。";
        }
        try
        {
            client.Publish(remoteMapping);
            // The policy carries this device's licence key, the mapping Id, the unattended flag
            // and the trusted device numbers.
            client.SetRemotePolicy(new RemotePolicy(licences[licensedRelay].Identity.Key, remoteMapping.Id, remoteOptions.Unattended, remoteOptions.TrustedDevices ?? []));
            return "设置已保存，本机可通过中继接收远程连接。";
        }
        catch (InvalidOperationException ex)
        {
            // A refusal from Publish or SetRemotePolicy is shown to the user as the status text.
            return ex.Message;
        }
    }

    /// <summary>
    /// GetValue returns the default 1 when the value is missing and null when the key is missing.
    /// Only a boxed int 0 matches, so anything else counts as disabled.
    /// </summary>
    private static bool IsWindowsRemoteDesktopEnabled() => Registry.GetValue(TerminalServerKey, "fDenyTSConnections", 1) is 0;

    /// <summary>
    /// Runs reg.exe through the shell with the runas verb, which asks Windows for elevation. A
    /// declined elevation prompt surfaces as Win32Exception. Returns null on success, otherwise a
    /// message for the page.
    /// </summary>
    private async Task<string?> SetWindowsRemoteDesktopAsync(bool enable)
    {
        ProcessStartInfo info = new(Path.Combine(Environment.SystemDirectory, "reg.exe"))
        {
            Arguments = $"add \"{TerminalServerKey}\" /v fDenyTSConnections /t REG_DWORD /d {(enable ? 0 : 1)} /f",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using Process? process = Process.Start(info);
            if (process is null) return "无法启动 Windows 设置程序。";
            await process.WaitForExitAsync(windowLifetime.Token);
            if (process.ExitCode != 0) return "无法修改 Windows 远程桌面设置。";
        }
        catch (Win32Exception)
        {
            return "需要管理员授权才能修改 Windows 远程桌面设置。";
        }
        catch (OperationCanceledException)
        {
            return "操作已取消。";
        }
        // After success the options are applied again, since hosting may now be possible or may
        // need to stop.
        ApplyRemoteOptions();
        return null;
    }

    /// <summary>
    /// Requests a ticket and polls once a second while it is pending, all within two minutes
    /// through the linked token. On approval it receives the mapping with the grant and starts
    /// mstsc. The local client reference keeps the whole sequence on the client present at the
    /// start.
    /// </summary>
    private async Task ConnectRemoteAsync(string number, string key, Action<string> progress, CancellationToken cancellation)
    {
        TransferClient client = this.client ?? throw new InvalidOperationException("请先连接中继。");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        RemoteTicket ticket = await client.RequestDesktopAsync(number, key, timeout.Token);
        progress("已发送请求，正在等待对方确认…");
        RemoteStatus status;
        while ((status = await client.GetDesktopStatusAsync(ticket.Id, timeout.Token)).State == "pending")
        {
            await Task.Delay(TimeSpan.FromSeconds(1), timeout.Token);
        }
        // The pattern requires approval together with a non-null mapping and grant. Any other end
        // state gives the denial message if denied, or the expiry message otherwise.
        if (status is not { State: "approved", Mapping: Mapping mapping, Grant: string grant })
        {
            throw new InvalidOperationException(status.State == "denied" ? "对方拒绝了远程连接请求。" : "远程连接请求已过期，请重新请求。");
        }
        // Only one outgoing session is received at a time, so the previous one is stopped before
        // the new one starts.
        DisconnectRemote();
        int port = client.Receive(mapping, 0, grant);
        remoteReception = mapping.Id;
        // The Process handle is released at once; the window does not track the mstsc session.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"), $"/v:127.0.0.1:{port}"))?.Dispose();
        progress($"对方已允许，远程桌面已通过本机端口 {port} 打开。");
    }

    private void DisconnectRemote()
    {
        if (remoteReception is Guid id) client?.StopReceiving(id);
        remoteReception = null;
    }

    /// <summary>
    /// Answers a prompt through the relay. With trust, it appends the device number to
    /// TrustedDevices only if it is not already there, saves, and republishes the policy.
    /// </summary>
    private async Task<string> RespondRemoteAsync(RemotePrompt prompt, bool allow, bool trust, CancellationToken cancellation)
    {
        TransferClient client = this.client ?? throw new InvalidOperationException("请先连接中继。");
        await client.RespondToDesktopRequestAsync(prompt.Id, allow, cancellation);
        if (!allow) return "已拒绝该远程请求。";
        if (!trust) return "已允许本次远程连接。";
        string[] trusted = remoteOptions.TrustedDevices ?? [];
        if (!trusted.Contains(prompt.DeviceNumber))
        {
            remoteOptions = remoteOptions with { TrustedDevices = [.. trusted, prompt.DeviceNumber] };
            SaveSettings();
            ApplyRemoteOptions();
        }
        return $"已允许，并信任设备 {prompt.DeviceNumber}。";
    }

    // Each relay needs this device registered and a licence session, kept while the program runs.
    private async Task<LicenseSession?> SignInAsync(Uri relay, string token)
    {
        if (licences.TryGetValue(relay, out (DeviceIdentity Identity, LicenseSession Session) known))
        {
            licensedRelay = relay;
            return known.Session;
        }
        ConnectionButton.IsEnabled = false;
        try
        {
            using HttpClient http = LicenseWindow.CreateClient(relay, token);
            using HttpResponseMessage response = await http.PostAsJsonAsync("devices/register", new RegisterDevice(Environment.MachineName, ""), windowLifetime.Token);
            DeviceIdentity identity = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<DeviceIdentity>(windowLifetime.Token)
                ?? throw new JsonException();
            LicenseWindow dialog = new(relay, identity, Environment.MachineName) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.Session is not LicenseSession session)
            {
                Notice.Text = "未完成授权登录，无法连接中继。";
                return null;
            }
            licences[relay] = (identity, session);
            licensedRelay = relay;
            PasswordButton.IsEnabled = true;
            if (session.IsAdministrator)
            {
                // The relay admin tab is added only on the first sign-in to a relay, because later
                // calls take the cached path.
                MappingTabs.Items.Add(new TabItem { Header = "中继管理", Content = new RelayAdminPage(relay, session.Token, windowLifetime.Token) });
            }
            return session;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            Notice.Text = "无法向中继登记本机设备，请检查中继地址和设备密钥。";
            return null;
        }
        finally
        {
            ConnectionButton.IsEnabled = true;
        }
    }

    private void ChangePassword(object? sender, RoutedEventArgs args)
    {
        // Does nothing before any sign-in; otherwise it uses the most recently licensed relay.
        if (licensedRelay is not null) LicenseWindow.ChangePassword(this, licensedRelay, licences[licensedRelay].Session.Token);
    }

    /// <summary>
    /// 64 hex characters is the form CopyEncryptionKey generates, 32 random bytes as uppercase hex.
    /// </summary>
    private static bool IsEncryptionKey(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private bool RememberEncryptionKey(string key)
    {
        try
        {
            // The hex key's ASCII bytes are protected for the current Windows user, and the
            // constructor reverses this with an ASCII decode.
            protectedEncryptionKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(key), null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (CryptographicException)
        {
            Notice.Text = "Windows 无法加密保存传输密钥，请检查当前用户配置。";
            return false;
        }
    }

    /// <summary>
    /// If the field holds no valid key, a new one is generated and written to the field. The key is
    /// saved before the clipboard is touched, so it persists even if copying fails.
    /// </summary>
    private void CopyEncryptionKey(object? sender, RoutedEventArgs args)
    {
        if (IsGuest) return;
        string key = EncryptionToken.Password.Trim();
        if (!IsEncryptionKey(key))
        {
            key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            EncryptionToken.Password = key;
        }
        if (!RememberEncryptionKey(key)) return;
        SaveSettings();
        try
        {
            CopySensitiveText(key);
            Notice.Text = "传输密钥已复制。请通过可信途径交给访客，两端填写同一把。";
        }
        catch (ExternalException)
        {
            Notice.Text = "无法访问剪贴板，请再试一次。";
        }
    }

    private async void CreateInvitation(object? sender, RoutedEventArgs args)
    {
        // Blocked while a host still waits to auto-publish, as well as during another invitation.
        if (creatingInvitation || autoPublishPending) return;
        Uri? uri;
        string token = DeviceToken.Password.Trim();
        if (!TryRelayAddress(RelayAddress.Password, out uri) || token.Length != 64 || !token.All(Uri.IsHexDigit))
        {
            Notice.Text = "请先填入设备密钥，再生成收件箱配对码。";
            return;
        }
        creatingInvitation = true;
        InviteButton.IsEnabled = false;
        try
        {
            // The temporary and permanent buttons share this handler, and the sender decides which
            // kind is created.
            bool permanent = sender == PermanentCodeButton;
            PairingCode invitation = permanent
                ? await CreatePermanentClientInvitationAsync(windowLifetime.Token)
                : await TransferClient.CreateInvitationAsync(uri, token, windowLifetime.Token);
            string message = invitation.Code;
            // Codes starting with PPM1: are wrapped together with the transfer key into a full
            // message; other codes are copied as they are. Returning here still runs the finally
            // block.
            if (message.StartsWith("PPM1:"))
            {
                string encryptionKey = EncryptionToken.Password.Trim();
                if (!IsEncryptionKey(encryptionKey))
                {
                    MessageBox.Show(this, "请先填入并保存与中继一致的传输密钥，再交给访客使用。", "无法生成口令配对消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                message = ClientInvitationMessage.Create(invitation.Code, encryptionKey);
            }
            CopySensitiveText(message);
            Notice.Text = permanent
                ? (message == invitation.Code
                    ? "已重新生成固定二维码。访客这台设备只需扫描一次；客户端保留当前会话，中继重启后也能继续转发。完整备份请用加密中继配置。"
                    : "已重新生成固定配对消息。访客这台设备可直接使用；客户端保留当前会话，中继重启后也能继续转发，请妥善保存。")
                : (message.StartsWith("PPM1:") ? "临时配对消息已复制。请通过可信途径交给访客使用。" : "临时配对码已复制。请尽快交给访客使用。");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "无法生成配对码", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            creatingInvitation = false;
            // Invitations stay available only while connected.
            InviteButton.IsEnabled = client is not null;
        }
    }

    /// <summary>
    /// The caller has already checked the relay text with TryRelayAddress before this is awaited.
    /// </summary>
    private Task<PairingCode> CreatePermanentClientInvitationAsync(CancellationToken cancellation) =>
        TransferClient.CreateInvitationAsync(new Uri(RelayAddress.Password.Trim()), DeviceToken.Password.Trim(), cancellation, permanent: true);

    /// <summary>
    /// Posts the code and secret to pairing/redeem under the relay root, throws on a non-success
    /// status, and treats a null body as invalid. The await resumes on the UI thread, so writing
    /// DeviceToken is allowed.
    /// </summary>
    private async Task<PairingResult> RedeemPairingAsync(HttpClient http, Uri relay, string redemptionSecret, string code, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync(new Uri(relay, "pairing/redeem"), new PairingRedemption(code, redemptionSecret), cancellation);
        PairingResult pairing = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PairingResult>(cancellation)
            ?? throw new InvalidDataException("中继返回的配对结果无效。");
        DeviceToken.Password = pairing.TransferKey;
        return pairing;
    }

    /// <summary>
    /// Besides the text, the ExcludeClipboardContentFromMonitorProcessing format asks Windows
    /// clipboard history and monitors not to keep it. Passing false means the data is not left on
    /// the clipboard after the process exits.
    /// </summary>
    private static void CopySensitiveText(string text)
    {
        DataObject data = new();
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
        Clipboard.SetDataObject(data, false);
    }

    /// <summary>
    /// Accepts either a PPM1: message or a raw code of 40, 52 or 100 characters. PPM1 messages
    /// carry the transfer key, raw codes need it typed in, and old short passphrase codes are
    /// refused.
    /// </summary>
    private async void RedeemInvitation(object? sender, RoutedEventArgs args)
    {
        Uri? uri;
        if (!TryRelayAddress(RelayAddress.Password, out uri)
            || !PairingInvitation.Password.StartsWith("PPM1:", StringComparison.Ordinal) && PairingInvitation.Password.Trim().Length is not (40 or 52 or 100))
        {
            Notice.Text = "请粘贴 40、52 位临时配对码，或 100 位固定兑换码。";
            return;
        }
        // Network and relay replies may come back on a worker thread. Read the
        // visible PasswordBox on the UI thread and pass only the cancellation
        // token into the client's asynchronous work.
        string redeemedCode = PairingInvitation.Password.Trim();
        try
        {
            using HttpClient http = new();
            string redemptionSecret;
            string encryptionKey;
            if (redeemedCode.StartsWith("PPM1:", StringComparison.Ordinal))
            {
                // Splitting on every colon must give exactly three parts: the prefix, the
                // passphrase, and a list of fields separated by semicolons.
                string[] envelope = redeemedCode.Split(':');
                if (envelope.Length != 3 || !envelope[1].Trim().All(Uri.IsHexDigit) && envelope[1].Trim().Length != 12)
                {
                    Notice.Text = "粘贴的口令配对消息格式不完整。";
                    return;
                }
                // Each field is key=value. A later duplicate replaces an earlier one, and entries
                // with no '=' or an empty key are skipped.
                Dictionary<string, string> fields = new();
                foreach (string field in envelope[2].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    int separator = field.IndexOf('=');
                    if (separator > 0) fields[field[..separator]] = field[(separator + 1)..];
                }
                // Defaulting an omitted salt to zeroes would brute-force the tiny
                // passphrase space against the public verifier in the QR message.
                if (!fields.TryGetValue("salt", out string? saltText)
                    || !fields.TryGetValue("verifier", out string? verifier)
                    || !fields.TryGetValue("encryption", out string? protectedEncryptionText)
                    || !envelope[1].Trim().All(character => Uri.IsHexDigit(character) || "-:.".Contains(character))
                    || SimplePairingPassphrase.Length(envelope[1]) != 12
                    || verifier.Length != 128 || !verifier.All(Uri.IsHexDigit))
                {
                    Notice.Text = "粘贴的口令配对消息缺少完整的加密公开参数。";
                    return;
                }
                byte[] protectedEncryption;
                try
                {
                    protectedEncryption = Base64Url.DecodeStrict(protectedEncryptionText);
                }
                catch (ArgumentException ex)
                {
                    Notice.Text = ex.Message;
                    return;
                }
                // The protected transfer key must decode to exactly 80 bytes before any derivation
                // is attempted.
                if (protectedEncryption.Length != 80)
                {
                    Notice.Text = "粘贴的口令配对消息中的传输密钥参数长度不正确。";
                    return;
                }
                byte[] salt;
                // Every derivation below uses the canonical passphrase, so separator and spacing
                // differences in the pasted text do not matter.
                string passphrase = SimplePairingPassphrase.Canonical(envelope[1]);
                try
                {
                    salt = Convert.FromHexString(saltText);
                    byte[] expectedVerifier = SharedSecretEnvelope.PairingVerifier(passphrase, salt);
                    byte[] publishedVerifier = Convert.FromHexString(verifier);
                    // The verifier is compared locally in constant time, so a wrong passphrase is
                    // rejected before any request reaches the relay.
                    if (!CryptographicOperations.FixedTimeEquals(expectedVerifier, publishedVerifier))
                    {
                        Notice.Text = "配对口令不正确，未向中继发送任何兑换请求。";
                        return;
                    }
                    // The relay receives a secret derived from the passphrase and salt, never the
                    // passphrase itself.
                    redemptionSecret = Convert.ToHexString(SharedSecretEnvelope.RedemptionSecret(passphrase, salt));
                    // The associated-data label must match the one used when sealing, so the blob
                    // opens only as an encryption key.
                    byte[] key = SharedSecretEnvelope.OpenForAssociatedData(protectedEncryption, passphrase, salt, "ppm-encryption-key");
                    encryptionKey = Encoding.ASCII.GetString(key);
                }
                catch (FormatException)
                {
                    Notice.Text = "粘贴的口令配对消息中的校验值或盐不是有效十六进制。";
                    return;
                }
                catch (CryptographicException)
                {
                    Notice.Text = "配对口令通过了外层校验，但无法解开内层传输密钥；配对码可能损坏或已被改动。";
                    return;
                }
                if (!IsEncryptionKey(encryptionKey))
                {
                    Notice.Text = "粘贴的口令配对消息包含无效传输密钥。";
                    return;
                }
                // The trimmed passphrase text, not its canonical form, is what gets sent to the
                // relay as the code.
                redeemedCode = envelope[1].Trim();
            }
            else if (SimplePairingPassphrase.Normalized(redeemedCode) is { Length: 12 } simpleInvitation)
            {
                MessageBox.Show(this,
                    "这是一个旧的简洁临时配对码。新版安全加固不再允许把它当作仅兑换密钥使用；内层传输密钥可能会被读取。请让主机重新生成新的 PPM1 配对消息或固定兑换码。",
                    "需要重新生成配对码", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else
            {
                // On the raw path the code serves as its own redemption secret, and the transfer
                // key must already be in the field.
                encryptionKey = EncryptionToken.Password.Trim();
                if (!IsEncryptionKey(encryptionKey))
                {
                    Notice.Text = "原始兑换需要先填好传输密钥；更推荐使用 PPM1 配对消息一键添加。";
                    return;
                }
                redemptionSecret = redeemedCode;
            }
            PairingResult pairing = await RedeemPairingAsync(http, uri, redemptionSecret, redeemedCode, windowLifetime.Token);
            // A permanent key is protected with DPAPI and bound to this relay. It reloads on the
            // next start, and the relay-field handler keeps it while the URL is unchanged.
            if (pairing.Kind == "Permanent")
            {
                savedPairing = new(uri.AbsoluteUri, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pairing.TransferKey), null, DataProtectionScope.CurrentUser)));
                pairedKeyAddress = uri;
                DeviceToken.Password = pairing.TransferKey;
            }
            EncryptionToken.Password = encryptionKey;
            // Protect, save, clear, connect: the pasted secret leaves the box only after the keys
            // are stored.
            if (!RememberEncryptionKey(encryptionKey)) return;
            SaveSettings();
            PairingInvitation.Clear();
            await Connect();
            // Connect reports its own failures in Notice, so the success text appears only when a
            // client exists.
            if (client is null) return;
            Notice.Text = pairing.Kind == "Permanent"
                ? "固定兑换码已完成并原子替换。访客端已更新连接，后续可用同一个二维码重新配对。"
                : "访客配对成功，已建立加密收件连接。映射由中继本地配置提供；若尚未出现端口，请稍后重新检查可用映射。";
        }
        catch (Exception)
        {
            // Every failure, including a rejected code or a network error, produces this one
            // message.
            Notice.Text = "配对失败，请核对是否为当前中继的临时配对码；临时码最多 90 秒，固定码总共 3 次尝试。";
        }
    }

    private void Disconnect()
    {
        // The version is bumped first, so any callback the old client has already queued is
        // dropped. The keys and pairing stay in place for the next Connect.
        connectionVersion++;
        client?.Dispose();
        client = null;
        EncryptionToken.IsEnabled = true;
        HostConnectButton.IsEnabled = true;
        InviteButton.IsEnabled = false;
        RedeemButton.IsEnabled = true;
        // Published rules stay listed and are only marked as stopped. Received mappings are
        // cleared because the relay will resend them.
        foreach (RuleRow row in published) row.State = "已停止";
        available.Clear();
        ConnectionButton.Content = "连接";
        ConnectionStatus.Text = "未连接";
        RelayAddress.IsEnabled = DeviceToken.IsEnabled = true;
    }

    private void UsePreset(object? sender, SelectionChangedEventArgs args)
    {
        if (Presets.SelectedItem is not PortPreset preset) return;
        RuleName.Text = preset.Name;
        PublishPort.Text = preset.Port.ToString();
        // "TCP" selects 0 and "UDP" selects 1; anything else selects 2, which AddPublication
        // expands to both protocols.
        ProtocolChoice.SelectedIndex = preset.Protocol switch { "TCP" => 0, "UDP" => 1, _ => 2 };
    }

    private static bool TryPort(string value, out int port) =>
        int.TryParse(value, out port) && port is >= 1 and <= 65535;

    private static bool TryTargetAddress(string? value, out IPAddress? address)
    {
        address = null;
        return string.IsNullOrWhiteSpace(value) || IPAddress.TryParse(value.Trim(), out address)
            && address.AddressFamily == AddressFamily.InterNetwork;
    }

    private void AddPublication(object? sender, RoutedEventArgs args)
    {
        if (!TryPort(PublishPort.Text, out int port))
        {
            Notice.Text = "端口必须在 1–65535 之间。";
            return;
        }
        if (!TryTargetAddress(TargetAddress.Password, out IPAddress? target))
        {
            Notice.Text = "目标 IP 请输入 IPv4 地址，例如 10.150.174.1，或留空使用本机。";
            return;
        }
        string name = RuleName.Text.Trim();
        string[] protocols = (ProtocolChoice.SelectedIndex switch
            {
                1 => new[] { "UDP" },
                2 => new[] { "TCP", "UDP" },
                _ => new[] { "TCP" }
            })
            .Where(protocol => !published.Any(row => row.Port == port && row.Protocol == protocol
                && Equals(row.Target ?? IPAddress.Loopback, target ?? IPAddress.Loopback)))
            .ToArray();
        if (protocols.Length == 0)
        {
            Notice.Text = "已存在相同目标 IP、端口和协议的发布规则。";
            return;
        }
        foreach (string protocol in protocols)
        {
            published.Add(new RuleRow(new Mapping(
                Guid.NewGuid(),
                name.Length == 0 ? $"{protocol} {port}" : name,
                port,
                protocol)) { Target = target });
        }
        Notice.Text = "已添加规则。选择规则后点击「开启发布」。";
        SaveSettings();
    }

    private void UpdatePublicationTarget(object? sender, RoutedEventArgs args)
    {
        if (Publications.SelectedItems.Count != 1 || Publications.SelectedItem is not RuleRow row)
        {
            Notice.Text = "请选择一条要修改目标 IP 的发布规则。";
            return;
        }
        if (!TryTargetAddress(TargetAddress.Password, out IPAddress? target))
        {
            Notice.Text = "目标 IP 请输入有效的 IPv4 地址，或留空使用本机。";
            return;
        }
        // The same duplicate check as adding a rule, excluding the row itself.
        if (published.Any(other => other != row && other.Port == row.Port && other.Protocol == row.Protocol
            && Equals(other.Target ?? IPAddress.Loopback, target ?? IPAddress.Loopback)))
        {
            Notice.Text = "已存在相同目标 IP、端口和协议的发布规则。";
            return;
        }
        // The rule is stopped before retargeting, since a running publication would keep
        // forwarding to the old address; the user must publish again.
        StopPublishing(row);
        row.Target = target;
        Notice.Text = "目标 IP 已更新。点「开启发布」即可使用新地址。";
        SaveSettings();
    }

    private void StartPublication(object? sender, RoutedEventArgs args)
    {
        if (client is null) { Notice.Text = "请先连接中继。"; return; }
        RuleRow[] selected = Publications.SelectedItems.Cast<RuleRow>().ToArray();
        if (selected.Length == 0) { Notice.Text = "请选择要发布的规则。"; return; }
        Notice.Text = "";
        PublishRows(selected);
    }

    /// <summary>
    /// Rows already published are skipped, so a repeated call does not publish twice. The first
    /// refusal stops the loop and leaves the remaining rows unpublished.
    /// </summary>
    private void PublishRows(IEnumerable<RuleRow> rows)
    {
        if (IsGuest || client is null) return;
        foreach (RuleRow row in rows.Where(row => row.State != "已发布"))
        {
            try { client.Publish(row.Mapping, row.Target); row.State = "已发布"; }
            catch (InvalidOperationException ex) { Notice.Text = ex.Message; return; }
        }
    }

    private void StopPublication(object? sender, RoutedEventArgs args)
    {
        foreach (RuleRow row in Publications.SelectedItems.Cast<RuleRow>()) StopPublishing(row);
    }

    private void StopPublishing(RuleRow row)
    {
        // Works with no client too, and then only marks the row as stopped.
        client?.StopPublishing(row.Mapping.Id);
        row.State = "已停止";
    }

    private void DeletePublication(object? sender, RoutedEventArgs args)
    {
        // Snapshotted with ToArray because removing rows changes SelectedItems during the loop.
        foreach (RuleRow row in Publications.SelectedItems.Cast<RuleRow>().ToArray())
        {
            StopPublishing(row);
            published.Remove(row);
        }
        SaveSettings();
    }

    /// <summary>
    /// Rows still offered show as receiving or receivable. Withdrawn rows that are being received
    /// stay, marked unavailable if online or relay offline if not; withdrawn idle rows are removed.
    /// Presence uses Mapping equality, while adding new rows checks only Id.
    /// </summary>
    private void RefreshAvailable(Mapping[] rules, bool online)
    {
        foreach (RuleRow row in available.ToArray())
        {
            if (rules.Contains(row.Mapping)) row.State = row.LocalPort is null ? "可接收" : "接收中";
            else if (row.LocalPort is not null) row.State = online ? "映射不可用" : "中继离线";
            else available.Remove(row);
        }
        foreach (Mapping rule in rules)
        {
            if (!available.Any(row => row.Mapping.Id == rule.Id)) available.Add(new RuleRow(rule) { State = "可接收" });
        }
    }

    private void StartReception(object? sender, RoutedEventArgs args)
    {
        if (client is null) { Notice.Text = "请先连接中继。"; return; }
        var selected = Available.SelectedItems.Cast<RuleRow>().Where(row => row.State == "可接收").ToArray();
        if (selected.Length == 0) { Notice.Text = "请选择一条可接收的映射。"; return; }
        // A blank port makes each row listen on its published port, for example 3389 for a 3389
        // rule. A typed port is used for every selected row.
        bool useOriginal = string.IsNullOrWhiteSpace(ReceivePort.Text);
        int requestedPort = 0;
        if (!useOriginal && !TryPort(ReceivePort.Text, out requestedPort))
        {
            Notice.Text = "接收端口必须在 1–65535 之间。";
            return;
        }
        Notice.Text = "";
        foreach (RuleRow row in selected)
        {
            int localPort = useOriginal ? row.Port : requestedPort;
            try
            {
                client.Receive(row.Mapping, localPort);
                row.LocalPort = localPort;
                row.State = "接收中";
            }
            catch (SocketException ex)
            {
                Notice.Text = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"{row.Protocol} {localPort} 已被占用，请换一个接收端口。"
                    : $"无法监听 {row.Protocol} {localPort} · {ex.Message}";
            }
        }
    }

    private void StopReception(object? sender, RoutedEventArgs args)
    {
        // Rows not being received go back to receivable if they were, and are removed if the relay
        // no longer offers them.
        foreach (RuleRow row in Available.SelectedItems.Cast<RuleRow>().ToArray())
        {
            client?.StopReceiving(row.Mapping.Id);
            row.LocalPort = null;
            if (row.State == "接收中") row.State = "可接收";
            else if (row.State != "可接收") available.Remove(row);
        }
    }

    private Settings LoadSettings()
    {
        try
        {
            // The empty host settings in the old portable directory conceal a
            // non-empty guest settings file; check the exact role path first and
            // migrate the old user's plaintext settings only when no record exists.
            string path = File.Exists(SettingsPath) ? SettingsPath : LegacySettingsPath;
            // No file yields empty settings, and the next SaveSettings writes a protected file.
            if (!File.Exists(path)) return new Settings(string.Empty, []);
            string text = File.ReadAllText(path).Trim();
            if (text.StartsWith(SettingsPrefix, StringComparison.Ordinal))
            {
                return JsonSerializer.Deserialize<Settings>(UnprotectSettings(text[SettingsPrefix.Length..]))
                    ?? new Settings(string.Empty, []);
            }
            // Legacy plain JSON may hold its relay strings DPAPI-protected one by one. They are
            // unwrapped and the result is rewritten protected at SettingsPath, leaving the legacy
            // file as it was.
            Settings old = JsonSerializer.Deserialize<Settings>(text) ?? new Settings(string.Empty, []);
            if (old.RelayProtected)
            {
                old = old with { Relay = UnprotectRelayAddress(old.Relay), Pairing = old.Pairing is null ? null : old.Pairing with { Relay = UnprotectRelayAddress(old.Pairing.Relay) }, RelayProtected = false };
            }
            WriteSettings(old);
            return old;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or FormatException)
        {
            Notice.Text = "无法读取或迁移本机设置，请检查当前 Windows 用户的设置。";
            // Any read, parse or decryption failure returns empty settings rather than stopping
            // the window.
            return new Settings(string.Empty, []);
        }
    }

    private void SaveSettings()
    {
        // Targets are stored only for rules that have one and are keyed by rule Id. The
        // constructor reattaches them when loading.
        var targets = published.Where(row => row.Target is not null)
            .ToDictionary(row => row.Mapping.Id, row => row.Target!.ToString());
        WriteSettings(new Settings(
            RelayAddress.Password.Trim(),
            published.Select(row => row.Mapping).ToArray(),
            savedPairing,
            targets,
            protectedEncryptionKey,
            Remote: remoteOptions));
    }

    /// <summary>
    /// Protects the whole serialized record, writes it to a uniquely named temporary file, and
    /// moves that over the settings file. Readers therefore see either the old file or the new one,
    /// never a partial write.
    /// </summary>
    private void WriteSettings(Settings settings)
    {
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            string temporaryPath = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, SettingsPrefix + Convert.ToBase64String(protectedBytes));
                File.Move(temporaryPath, SettingsPath, true);
            }
            finally
            {
                // After a successful move this file no longer exists and File.Delete does nothing;
                // after a failed write it removes the leftover.
                File.Delete(temporaryPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Notice.Text = "无法加密或保存本机设置，请检查当前 Windows 用户的设置。";
        }
    }

    private static byte[] UnprotectSettings(string value) =>
        ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);

    private static string UnprotectRelayAddress(string address)
    {
        // An empty relay stays empty without a decryption attempt.
        return string.IsNullOrEmpty(address) ? "" : Encoding.UTF8.GetString(UnprotectSettings(address));
    }

    /// <summary>
    /// Persisted record. Constructor defaults let older JSON without the later fields deserialize;
    /// a missing Rules array arrives as null and the constructor replaces it with an empty list.
    /// </summary>
    private sealed record Settings(
        string Relay,
        Mapping[] Rules,
        SavedPairing? Pairing = null,
        Dictionary<Guid, string>? Targets = null,
        string? EncryptionKey = null,
        bool RelayProtected = false,
        RemoteOptions? Remote = null);

    /// <summary>
    /// The relay as AbsoluteUri, plus the base64 DPAPI blob of the paired device key.
    /// </summary>
    private sealed record SavedPairing(string Relay, string ProtectedKey);
}
