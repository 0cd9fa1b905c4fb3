/*
 * Finds the local relay's device key, makes sure the relay answers on loopback, and picks the
 * address clients should use. It also provides the login and password dialogs that talk to that
 * relay. DiscoverHostAsync reads the relay settings, decrypting them with DPAPI when a protected
 * blob is present, and starts the relay if its ports endpoint does not answer. It then returns the
 * configured HTTPS address, a Tailscale name found through the CLI, or the loopback address.
 * LicenseWindow and ChangePassword build a bearer-token client with CreateClient and post to the
 * license endpoints, and the window polls for an approved account until one is shown or the window
 * closes.
 */
using System.Diagnostics; using System.IO; using System.Net.Http; using System.Net.Http.Json; using System.Security.Cryptography; using System.Text; using System.Text.Json;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace PrivatePortMap;
internal sealed record RemoteOptions(bool Enabled = false, bool Unattended = false, string[]? TrustedDevices = null);
internal static class InstalledRole
{
    /// <summary>
    /// Read once, when the class is first used: the trimmed contents of Role.txt in the application
    /// folder, or an empty string when that file does not exist.
    /// </summary>
    public static string Name { get; } = ReadRole();
    static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string RelayDirectory = Path.Combine(LocalData, "PrivatePortMap-Relay");
    static readonly Uri LocalRelay = new("http://127.0.0.1:5050/");
    static string ReadRole() { var path = Path.Combine(AppContext.BaseDirectory, "Role.txt"); return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
    /// <summary>
    /// The key is validated and the loopback relay is made reachable before any address is chosen,
    /// so every returned address is paired with the key of a running relay.
    /// </summary>
    public static async Task<(Uri Address, string DeviceKey)> DiscoverHostAsync(Uri? configured, CancellationToken cancellation)
    {
        var local = Path.Combine(RelayDirectory, "appsettings.Local.json");
        if (!File.Exists(local)) throw new InvalidOperationException("请先在本机安装中继。");
        using var settings = JsonDocument.Parse(await File.ReadAllTextAsync(local, cancellation));
        var root = settings.RootElement;
        // When PortMapProtected exists, its base64 value is decrypted under the current user's
        // DPAPI scope and parsed as JSON, and PortMap is read from that document instead of from
        // the plain root.
        using var decrypted = root.TryGetProperty("PortMapProtected", out var protectedValue) ? JsonDocument.Parse(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue.GetString()!), null, DataProtectionScope.CurrentUser)) : null;
        var key = (decrypted?.RootElement ?? root).GetProperty("PortMap").GetProperty("DeviceA").GetString();
        // The key must be exactly 64 hex characters (32 bytes), so a null value or any other
        // length fails here.
        if (key?.Length != 64 || !key.All(Uri.IsHexDigit)) throw new InvalidOperationException("本机中继的设备 A 密钥无效。");
        // Bypassing the proxy sends loopback and tailnet probes directly, and the 2-second timeout
        // keeps each readiness probe short.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };
        if (!await RelayIsReadyAsync(http, cancellation))
        {
            if (!File.Exists(Path.Combine(RelayDirectory, "Start-Relay.cmd"))) throw new InvalidOperationException("找不到本机中继的启动脚本。");
            // /d skips cmd AutoRun commands, and /c makes cmd exit once the script returns.
            StartHidden(Path.Combine(Environment.SystemDirectory, "cmd.exe"), RelayDirectory, "/d", "/c", "Start-Relay.cmd");
            // Attempts 0 to 23 each wait 400 ms, and the next failed probe throws, so startup gets
            // about 10 seconds plus probe time.
            for (var attempt = 0; !await RelayIsReadyAsync(http, cancellation); attempt++)
            {
                if (attempt == 24) throw new InvalidOperationException("本机中继启动超时。");
                await Task.Delay(400, cancellation);
            }
        }
        // An HTTPS address that is neither loopback nor a trycloudflare.com host is returned
        // without a probe. Null, plain HTTP and those hosts fall through to Tailscale discovery.
        if (configured?.Scheme == Uri.UriSchemeHttps && !configured.IsLoopback && !configured.Host.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase)) return (configured, key);

        var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
        // Without the Tailscale CLI under Program Files, the loopback relay is returned, which
        // reaches only clients on this machine.
        if (!File.Exists(executable)) return (LocalRelay, key);
        var address = await FindTailscaleAddressAsync(executable, cancellation);
        // A Tailscale name counts only if its own ports endpoint answers. Otherwise the method
        // throws instead of falling back to loopback.
        if (address is null || !await RelayIsReadyAsync(http, cancellation, address))
            throw new InvalidOperationException("无法自动获取 Tailscale 私网中继。请确认 Tailscale 已登录、Serve 已启用，或手动填写私网 HTTPS 地址。");
        return (address, key);
    }
    static async Task<Uri?> FindTailscaleAddressAsync(string executable, CancellationToken cancellation)
    {
        // The linked source caps the CLI call at 5 seconds while still honoring the caller's
        // token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        info.ArgumentList.Add("status"); info.ArgumentList.Add("--json");
        using var process = Process.Start(info);
        if (process is null) return null;
        try
        {
            // Standard output is read to the end before waiting for exit, so a full output pipe
            // cannot stall the child process.
            var output = await process.StandardOutput.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token);
            if (process.ExitCode != 0) return null;
            using var status = JsonDocument.Parse(output);
            // BackendState must be Running and Self.DNSName must exist. Any missing piece returns
            // null instead of throwing.
            if (!status.RootElement.TryGetProperty("BackendState", out var state) || state.GetString() != "Running" ||
                !status.RootElement.TryGetProperty("Self", out var self) || !self.TryGetProperty("DNSName", out var dns)) return null;
            var host = dns.GetString()?.TrimEnd('.');
            return host is not null && host.EndsWith(".ts.net", StringComparison.OrdinalIgnoreCase) && Uri.CheckHostName(host) == UriHostNameType.Dns
                ? new UriBuilder(Uri.UriSchemeHttps, host).Uri : null;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
        finally { if (!process.HasExited) process.Kill(); }
    }
    static async Task<bool> RelayIsReadyAsync(HttpClient http, CancellationToken cancellation, Uri? address = null)
    {
        try { using var response = await http.GetAsync(new Uri(address ?? LocalRelay, "ports"), cancellation); return response.IsSuccessStatusCode; }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return false; }
    }
    static void StartHidden(string file, string directory, params string[] arguments)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // The process handle is released at once and the script is not awaited, because readiness
        // is detected by polling.
        Process.Start(info)?.Dispose();
    }
}
internal sealed class LicenseWindow : Window
{
    /// <summary>
    /// Set only by a login that returns a session body. A non-null value also sets DialogResult to
    /// true, which closes the dialog.
    /// </summary>
    public LicenseSession? Session { get; private set; }
    readonly HttpClient http; readonly string deviceName;
    readonly TextBox account = new() { MaxLength = 40 };
    readonly PasswordBox password = new() { MaxLength = 128 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly StackPanel fields = new();
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// busy lets one action run at a time, closed stops UI writes after the window closes, and
    /// shownCredentials ends polling once an account has been displayed.
    /// </summary>
    bool busy, closed, shownCredentials;

    public LicenseWindow(Uri relay, DeviceIdentity identity, string name)
    {
        deviceName = name;
        http = CreateClient(relay, identity.Token);
        Title = "LanlaVel · 登录"; Width = 500; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("Canvas");
        Content = new Border { Child = fields, Style = (Style)FindResource("Surface"), Padding = new Thickness(18), Margin = new Thickness(16) };
        fields.Children.Add(new TextBlock { Text = "登录 LanlaVel", FontSize = 24, FontWeight = FontWeights.SemiBold });
        AddField("本机设备编号", new TextBox { IsReadOnly = true, Text = identity.Number });
        AddField("账号", account);
        AddField("密码", password);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
        fields.Children.Add(actions);
        var apply = new Button { Content = "申请使用", Margin = new Thickness(0, 0, 8, 0) };
        var claim = new Button { Content = "检查审批", Margin = new Thickness(0, 0, 8, 0) };
        var sign = new Button { Content = "登录", Margin = new Thickness(0, 0, 8, 0), IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        // Each handler chooses its action by comparing the captured button, so all three buttons
        // share Execute's busy guard and error handling.
        foreach (var item in (Button[])[sign, apply, claim])
            item.Click += async (_, _) => await Execute(item == sign ? SignIn : item == apply ? Apply : CheckApproval);
        actions.Children.Add(sign); actions.Children.Add(apply); actions.Children.Add(claim);
        fields.Children.Add(status);
        status.Text = "首次使用请点击「申请使用」，由管理员分配账号和使用期限。";
        // Checks once on load and then on each 8-second tick. keepStatus keeps the form editable
        // during these background checks.
        Loaded += async (_, _) => { timer.Start(); await Execute(CheckApproval, true); };
        timer.Tick += async (_, _) => { if (!shownCredentials) await Execute(CheckApproval, true); };
        // Setting closed lets actions that are still in flight skip UI writes once the window is
        // gone.
        Closed += (_, _) => { timer.Stop(); closed = true; http.Dispose(); }; }
    void AddField(string label, Control input)
    {
        fields.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 9, 0, 3) });
        fields.Children.Add(input);
    }
    /// <summary>
    /// Overlapping calls are dropped, not queued, so a tick during a login is ignored. Only HTTP,
    /// cancellation (including the 12-second timeout) and JSON errors become the generic status
    /// message.
    /// </summary>
    async Task Execute(Func<Task> action, bool keepStatus = false)
    {
        if (busy || closed) return;
        busy = true; if (!keepStatus) fields.IsEnabled = false;
        try { await action(); }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException)
        {
            if (!closed) status.Text = "无法完成请求，请检查网络或联系管理员。";
        }
        finally { busy = false; if (!closed) fields.IsEnabled = true; }
    }
    async Task Apply()
    {
        using var response = await http.PostAsJsonAsync("license/apply", new RegisterDevice(deviceName, ""));
        response.EnsureSuccessStatusCode();
        status.Text = "已提交申请。请等待管理员按本机设备编号审批。";
    }
    async Task CheckApproval()
    {
        if (shownCredentials) return;
        using var response = await http.PostAsync("license/claim", null);
        // 204 means no account has been assigned yet, so the status text stays unchanged.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return;
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LicenseLogin>();
        if (login is null || closed) return;
        // Set before the message box opens, so ticks that fire while it is open return at once.
        shownCredentials = true;
        account.Text = login.UserName; password.Password = login.Password;
        MessageBox.Show(this, $"账号：{login.UserName}\n初始密码：{login.Password}\n请妥善保存。此窗口只显示一次。", "管理员已分配账号", MessageBoxButton.OK, MessageBoxImage.Information);
        status.Text = "账号已分配，请点击「登录」。";
    }
    async Task SignIn()
    {
        using var response = await http.PostAsJsonAsync("license/login", new LicenseLogin(account.Text.Trim(), password.Password));
        // 401 covers wrong credentials or an expired license period. Other failure codes throw and
        // end up in Execute's generic message.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { status.Text = "登录失败。请核对账号和密码，或请管理员检查授权期限。"; return; }
        response.EnsureSuccessStatusCode(); Session = await response.Content.ReadFromJsonAsync<LicenseSession>();
        if (Session is not null) DialogResult = true;
    }
    internal static HttpClient CreateClient(Uri relay, string token)
    {
        // Redirect responses are returned as they are instead of followed. Every request carries
        // the token as a Bearer header and has a 12-second timeout.
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = relay, Timeout = TimeSpan.FromSeconds(12), DefaultRequestHeaders = { Authorization = new("Bearer", token) } };
    }
    /// <summary>
    /// The dialog is modal, and the client lives until ShowDialog returns and is then disposed.
    /// </summary>
    internal static void ChangePassword(Window owner, Uri relay, string token)
    {
        using var http = CreateClient(relay, token);
        var panel = new StackPanel { Margin = new Thickness(18) };
        var dialog = new Window { Owner = owner, Title = "修改登录密码", Content = panel, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize };
        panel.Children.Add(new TextBlock { Text = "当前密码" });
        var current = new PasswordBox { MaxLength = 128, Margin = new Thickness(0, 4, 0, 10) }; panel.Children.Add(current);
        panel.Children.Add(new TextBlock { Text = "新密码（至少 10 字符）" });
        var next = new PasswordBox { MaxLength = 128, Margin = new Thickness(0, 4, 0, 10) }; panel.Children.Add(next);
        var save = new Button { Content = "保存密码", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 9, 0, 0) };
        save.Click += async (_, _) =>
        {
            // The length check runs before any request, so a 9-character password never reaches
            // the server.
            if (next.Password.Length < 10) { result.Text = "新密码至少需要 10 个字符。"; return; }
            save.IsEnabled = false;
            try
            {
                using var response = await http.PostAsJsonAsync("license/password", new LicenseChange(current.Password, next.Password));
                result.Text = response.IsSuccessStatusCode ? "密码已更新。" : "修改失败，请检查当前密码及登录状态。";
                // The boxes are cleared only on success, so a failed attempt keeps the typed
                // values for a retry.
                if (response.IsSuccessStatusCode) { current.Clear(); next.Clear(); }
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { result.Text = "网络请求失败，请重试。"; }
            finally { save.IsEnabled = true; }
        };
        panel.Children.Add(save); panel.Children.Add(result);
        dialog.ShowDialog();
    }
}
