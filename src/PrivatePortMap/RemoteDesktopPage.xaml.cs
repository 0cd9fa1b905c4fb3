/*
 * A WPF control for remote desktop settings and connections. It shows the Windows Remote Desktop
 * state, edits the options for receiving connections, sends outgoing connection requests and
 * answers incoming ones from a list. The injected delegates do all of the real work, and each
 * returns or reports the message shown to the user. The `lifetime` token ends any pending connect
 * or respond once `Shutdown` runs. `waiting` lets Disconnect cancel the request in flight.
 * `responding` stops a second answer from starting while one is still awaited.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PrivatePortMap;

public partial class RemoteDesktopPage : UserControl
{
    /// <summary>
    /// Returns the status text that `SaveHostOptions` shows in `Result`.
    /// </summary>
    private readonly Func<RemoteOptions, Task<string>> save;
    private readonly Func<bool, Task<string?>> setWindowsRemoteDesktop;
    private readonly Func<bool> isWindowsRemoteDesktopEnabled;
    /// <summary>
    /// Takes the device number, the key, a progress callback that writes into `Result`, and a
    /// cancellation token.
    /// </summary>
    private readonly Func<string, string, Action<string>, CancellationToken, Task> connect;
    private readonly Func<RemotePrompt, bool, bool, CancellationToken, Task<string>> respond;
    private readonly Action disconnect;
    /// <summary>
    /// Cancelled only by `Shutdown`. Each connection request links to it, and `respond` receives
    /// its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null only while `RequestConnection` is awaiting `connect`, so `DisconnectRemote` can
    /// cancel that request.
    /// </summary>
    private CancellationTokenSource? waiting;
    private bool responding;

    internal RemoteDesktopPage(
        RemoteOptions options,
        RemotePrompt[] prompts,
        Func<RemoteOptions, Task<string>> save,
        Func<bool, Task<string?>> setWindowsRemoteDesktop,
        Func<bool> isWindowsRemoteDesktopEnabled,
        Func<string, string, Action<string>, CancellationToken, Task> connect,
        Func<RemotePrompt, bool, bool, CancellationToken, Task<string>> respond,
        Action disconnect)
    {
        this.save = save;
        this.setWindowsRemoteDesktop = setWindowsRemoteDesktop;
        this.isWindowsRemoteDesktopEnabled = isWindowsRemoteDesktopEnabled;
        this.connect = connect;
        this.respond = respond;
        this.disconnect = disconnect;
        InitializeComponent();
        EnableHosting.IsChecked = options.Enabled;
        AllowUnattended.IsChecked = options.Unattended;
        TrustedNumbers.Text = string.Join(" ", options.TrustedDevices ?? []);
        // Runs after the checkboxes are loaded so the enabled state of the dependent controls
        // matches the stored options.
        UpdateOptionControls(this, new RoutedEventArgs());
        SetPrompts(prompts);
        // The system setting can change outside this control, so its state is read again whenever
        // the control is shown or hidden.
        IsVisibleChanged += (_, _) => RefreshWindowsRemoteDesktop();
        RefreshWindowsRemoteDesktop();
    }

    internal void RefreshWindowsRemoteDesktop()
    {
        var enabled = isWindowsRemoteDesktopEnabled();
        WindowsStatus.Text = enabled ? "系统状态为已开启" : "系统状态为已关闭";
        // Only the button that would change the current state is enabled.
        EnableWindows.IsEnabled = !enabled;
        DisableWindows.IsEnabled = enabled;
    }

    internal void ShowUnsupportedHosting(string message) => WindowsResult.Text = message;

    private async void ChangeWindowsRemoteDesktop(object sender, RoutedEventArgs args)
    {
        // Both buttons share this handler, and the sender decides the direction.
        var enabled = sender == EnableWindows;
        WindowsActions.IsEnabled = false;
        // Both groups stay disabled until the call finishes, so a save and a Windows change never
        // overlap.
        HostOptions.IsEnabled = false;
        WindowsResult.Text = "正在应用 Windows 设置…";
        // A null result means success, and a default message is shown instead.
        try { WindowsResult.Text = await setWindowsRemoteDesktop(enabled) ?? (enabled ? "Windows 远程桌面已开启。" : "Windows 远程桌面已关闭，已停止通过中继接收。"); }
        finally { RefreshWindowsRemoteDesktop(); WindowsActions.IsEnabled = true; HostOptions.IsEnabled = true; }
    }

    internal void Shutdown() => lifetime.Cancel();

    internal void SetPrompts(RemotePrompt[] prompts)
    {
        // The current selection is kept by `Id` across refreshes. Otherwise the first prompt is
        // selected, or none if the list is empty.
        var selected = (PendingRequests.SelectedItem as RemotePrompt)?.Id;
        PendingRequests.ItemsSource = prompts;
        PendingRequests.SelectedItem = prompts.FirstOrDefault(prompt => prompt.Id == selected) ?? prompts.FirstOrDefault();
    }

    private void UpdateOptionControls(object sender, RoutedEventArgs args)
    {
        // Returns early while these controls are still null, for example if a checkbox event fires
        // before the control has finished loading.
        if (TrustedNumbers is null || AllowUnattended is null) return;
        AllowUnattended.IsEnabled = EnableHosting.IsChecked == true;
        TrustedNumbers.IsEnabled = EnableHosting.IsChecked == true && AllowUnattended.IsChecked == true;
    }

    private async void SaveHostOptions(object sender, RoutedEventArgs args)
    {
        // Splits on spaces, commas, the full-width comma, line breaks and tabs, then drops exact
        // duplicates. For example "123456, 123456 234567" gives two numbers.
        var numbers = TrustedNumbers.Text.Split([' ', ',', '，', '\r', '\n', '\t'],
            StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToArray();
        var enabled = EnableHosting.IsChecked == true;
        // Unattended access counts only when hosting is enabled.
        var unattended = enabled && AllowUnattended.IsChecked == true;
        // The limits are enforced only for unattended mode. In the other modes, bad entries are
        // filtered out below instead of being rejected.
        if (unattended && (numbers.Length > 32 || numbers.Any(number => !ValidNumber(number)))) { Result.Text = "信任列表最多 32 台设备。每个编号必须为 6 位数字。"; return; }
        HostOptions.IsEnabled = false;
        WindowsActions.IsEnabled = false;
        Result.Text = "正在保存接收设置…";
        // Without unattended access, invalid numbers are silently dropped and the list is capped
        // at 32. For example, "123456 12" saves only "123456".
        try { Result.Text = await save(new RemoteOptions(enabled, unattended, unattended ? numbers : numbers.Where(ValidNumber).Take(32).ToArray())); }
        finally { HostOptions.IsEnabled = true; RefreshWindowsRemoteDesktop(); WindowsActions.IsEnabled = true; }
    }

    private async void RequestConnection(object sender, RoutedEventArgs args)
    {
        var number = TargetNumber.Text.Trim();
        var key = TargetKey.Password.Trim();
        if (!ValidNumber(number) || key.Length != 6 || !key.All(char.IsAsciiLetterOrDigit))
        { Result.Text = "请输入对方的 6 位设备编号和 6 位字母数字密钥。"; return; }
        // Linking to `lifetime` means `Shutdown` also cancels this request. The source is disposed
        // when the method returns.
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        waiting = pending;
        RequestButton.IsEnabled = false;
        try
        {
            await connect(number, key, message => Result.Text = message, pending.Token);
            // The key is cleared only when the connection succeeds.
            TargetKey.Clear();
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
        catch (OperationCanceledException) { Result.Text = "等待远程连接超时，请重新请求。"; }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Result.Text = error is InvalidOperationException ? error.Message : "无法建立远程桌面连接。";
        }
        finally { waiting = null; if (!lifetime.IsCancellationRequested) RequestButton.IsEnabled = true; }
    }

    private void DisconnectRemote(object sender, RoutedEventArgs args)
    {
        // The pending request is cancelled before `disconnect` runs, so a waiting connection does
        // not continue.
        waiting?.Cancel();
        disconnect();
        Result.Text = "已取消请求或断开本机远程连接。";
    }

    private async void AllowOnce(object sender, RoutedEventArgs args) => await RespondAsync(true, false);

    private async void AllowTrusted(object sender, RoutedEventArgs args) => await RespondAsync(true, true);

    private async void Decline(object sender, RoutedEventArgs args) => await RespondAsync(false, false);

    private async Task RespondAsync(bool allow, bool trust)
    {
        // The same message is shown when an answer is already in progress.
        if (responding || PendingRequests.SelectedItem is not RemotePrompt prompt) { Result.Text = "请选择一条等待确认的请求。"; return; }
        responding = true;
        try
        {
            Result.Text = await respond(prompt, allow, trust, lifetime.Token);
            // After a trusted approval, the device number is appended to the text box unless it is
            // already there. It is saved only on the next Save.
            if (trust && !TrustedNumbers.Text.Split([' ', ',', '，'], StringSplitOptions.RemoveEmptyEntries).Contains(prompt.DeviceNumber))
                TrustedNumbers.Text += $" {prompt.DeviceNumber}";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) when (error is HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            Result.Text = error is InvalidOperationException ? error.Message : "无法提交远程请求结果。";
        }
        finally { responding = false; }
    }

    /// <summary>
    /// Six ASCII digits with no leading zero: "123456" passes, "012345" fails.
    /// </summary>
    private static bool ValidNumber(string number) =>
        number.Length == 6 && number[0] != '0' && number.All(char.IsAsciiDigit);
}
