/*
 * Builds an admin panel for a relay that lists devices and access applications, reloads both every
 * five seconds, and posts kick, restore and approval requests. Every button and timer tick goes
 * through RunAsync, which runs one operation at a time and turns HTTP, JSON and timeout failures
 * into a status message. LoadAsync is the shared reload step: it fetches both lists and reselects
 * the previous rows by device number. The HttpClient is disposed when the passed token is
 * cancelled, and after that RunAsync starts no new work.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PrivatePortMap;

internal sealed class RelayAdminPage : UserControl
{
    /// <summary>
    /// Owned by this page; the constructor registers its disposal on the cancellation token.
    /// </summary>
    private readonly HttpClient http;
    private readonly CancellationToken cancellation;
    private readonly ListBox devices = new() { Height = 140 };
    private readonly ListBox applications = new() { Height = 140 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox account = new() { Width = 140, MaxLength = 40 };
    private readonly PasswordBox password = new() { Width = 150, MaxLength = 128 };
    private readonly TextBox days = new() { Width = 74, Text = "30", MaxLength = 3 };
    /// <summary>
    /// Drives the periodic reload; it starts on Loaded and stops on Unloaded or after a 401
    /// response.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Set while an operation runs, so overlapping clicks and ticks are dropped rather than queued.
    /// </summary>
    private bool busy;

    public RelayAdminPage(Uri relay, string session, CancellationToken cancellation)
    {
        http = LicenseWindow.CreateClient(relay, session);
        this.cancellation = cancellation;
        var content = new StackPanel();
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        content.Children.Add(status);

        var devicePanel = Section(content, "在线和受限制的设备");
        devicePanel.Children.Add(devices);
        var deviceButtons = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
        devicePanel.Children.Add(deviceButtons);
        AddButton(deviceButtons, "刷新", () => RunAsync(LoadAsync));
        AddButton(deviceButtons, "踢出 15 分钟", () => ChangeDeviceAsync(false));
        AddButton(deviceButtons, "允许重新连接", () => ChangeDeviceAsync(true));

        var accessPanel = Section(content, "设备申请与授权");
        accessPanel.Children.Add(applications);
        // Picking an application copies its user name into the account box and clears the
        // password, so a typed password never carries over to another device; a null user name
        // becomes empty text.
        applications.SelectionChanged += (_, _) =>
        {
            if (applications.SelectedItem is not ApplicationRow selected) return;
            account.Text = selected.UserName ?? "";
            password.Clear();
        };
        var approval = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
        accessPanel.Children.Add(approval);
        AddField(approval, "分配账号", account);
        AddField(approval, "初始密码", password);
        AddField(approval, "使用天数", days);
        AddButton(accessPanel, "为选中的设备分配账号", ApproveAsync);
        // Ticks pass through the same RunAsync guard, so a tick that lands during a slow request
        // is skipped.
        refresh.Tick += async (_, _) => await RunAsync(LoadAsync);
        Loaded += async (_, _) => { refresh.Start(); await RunAsync(LoadAsync); };
        Unloaded += (_, _) => refresh.Stop();
        cancellation.Register(http.Dispose);
    }

    private static void AddField(Panel parent, string label, Control input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 9, 9) };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(input);
        parent.Children.Add(panel);
    }

    private static void AddButton(Panel parent, string label, Func<Task> action)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 8, 4) };
        button.Click += async (_, _) => await action();
        parent.Children.Add(button);
    }

    /// <summary>
    /// Keeps failures out of the async void click and tick handlers by reporting them in the status
    /// line. The filtered 401 and timeout catches must come before their general forms, or they
    /// would never be reached.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (busy || cancellation.IsCancellationRequested) return;
        busy = true;
        try
        {
            await operation();
        }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The session is not renewed here, so polling stops instead of repeating a failing
            // request every five seconds.
            refresh.Stop();
            status.Text = "管理登录已失效，请重新打开软件登录。";
        }
        catch (HttpRequestException)
        {
            status.Text = "中继暂时无法完成管理请求，请重试。";
        }
        catch (JsonException)
        {
            status.Text = "无法读取中继返回的管理数据。";
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // A cancellation while the page token is still live comes from the HttpClient timeout;
            // a cancellation of the page token itself is ignored.
            status.Text = "管理请求超时，请重试。";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared in finally so that a failure never leaves the page locked.
            busy = false;
        }
    }

    /// <summary>
    /// Both lists are assigned only after both requests finish, so a failure in either one leaves
    /// the display unchanged; a null body becomes an empty array.
    /// </summary>
    private async Task LoadAsync()
    {
        var online = await http.GetFromJsonAsync<DeviceRow[]>("admin/devices", cancellation) ?? [];
        var approvals = await http.GetFromJsonAsync<ApplicationRow[]>("admin/applications", cancellation) ?? [];
        var selectedDevice = (devices.SelectedItem as DeviceRow)?.DeviceNumber;
        devices.ItemsSource = online;
        // Reselects by device number; if that device has left the list, the selection becomes
        // null.
        devices.SelectedItem = online.FirstOrDefault(device => device.DeviceNumber == selectedDevice);
        // Records compare by value, so an unchanged list is left alone. Replacing it would
        // reselect the request, fire SelectionChanged and clear a password being typed.
        if (applications.ItemsSource is ApplicationRow[] existing && existing.SequenceEqual(approvals)) return;
        var selectedRequest = (applications.SelectedItem as ApplicationRow)?.DeviceNumber;
        applications.ItemsSource = approvals;
        applications.SelectedItem = approvals.FirstOrDefault(request => request.DeviceNumber == selectedRequest);
    }

    /// <summary>
    /// Posts restore=false for the 15-minute kick and restore=true to allow reconnection; with no
    /// device selected it does nothing.
    /// </summary>
    private Task ChangeDeviceAsync(bool restore)
    {
        return RunAsync(async () =>
        {
            if (devices.SelectedItem is not DeviceRow device) return;
            using var response = await http.PostAsync($"admin/devices/{device.DeviceNumber}?restore={restore}", null, cancellation);
            response.EnsureSuccessStatusCode();
            status.Text = restore ? $"已允许设备 {device.DeviceNumber} 重新连接。" : $"设备 {device.DeviceNumber} 已被撤销访问 15 分钟。";
            // Called directly rather than through RunAsync, because busy is still set and a nested
            // RunAsync would return at once.
            await LoadAsync();
        });
    }

    private Task ApproveAsync()
    {
        return RunAsync(async () =>
        {
            // Example: the account " ab " trims to "ab" and fails; days "0" or "abc" fail; "30"
            // with a ten-character password passes.
            if (applications.SelectedItem is not ApplicationRow application
                || account.Text.Trim().Length < 3
                || password.Password.Length < 10
                || !int.TryParse(days.Text, out var duration)
                || duration is < 1 or > 365)
            {
                status.Text = "请选中设备，并填写账号、至少 10 字符的密码和 1–365 天的使用期限。";
                return;
            }

            using var response = await http.PostAsJsonAsync(
                $"admin/applications/{application.DeviceNumber}",
                new LicenseApproval(account.Text.Trim(), password.Password, duration),
                cancellation);
            // Checked before EnsureSuccessStatusCode so that a 400 shows the account rules rather
            // than the generic relay error.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                status.Text = "分配失败。账号须唯一，仅可包含字母、数字、下划线、横线或句点，并且不能使用 admin。";
                return;
            }
            response.EnsureSuccessStatusCode();
            // Cleared only on success, so a rejected attempt keeps the password for correction.
            password.Clear();
            status.Text = $"已为设备 {application.DeviceNumber} 分配账号，有效期 {duration} 天。";
            await LoadAsync();
        });
    }

    /// <summary>
    /// Wraps a titled body in a bordered card, adds it to parent and returns the body. FindResource
    /// throws if no "Surface" resource is reachable.
    /// </summary>
    private StackPanel Section(StackPanel parent, string title)
    {
        var body = new StackPanel();
        var surface = new Border
        {
            Style = (Style)FindResource("Surface"),
            Padding = new Thickness(15),
            Margin = new Thickness(0, 0, 8, 12),
            Child = body
        };
        parent.Children.Add(surface);
        body.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        return body;
    }

    /// <summary>
    /// With no item template, the ListBox shows ToString. A blocked device shows when its block
    /// ends, in local time; otherwise it shows the last heartbeat.
    /// </summary>
    private sealed record DeviceRow(string DeviceNumber, string DeviceName, DateTimeOffset LastSeenUtc, DateTimeOffset? BlockedUntilUtc)
    {
        public override string ToString()
        {
            return BlockedUntilUtc is { } until
                ? $"{DeviceName}  ·  {DeviceNumber}  ·  限制至 {until.ToLocalTime():HH:mm:ss}"
                : $"{DeviceName}  ·  {DeviceNumber}  ·  在线，最后心跳 {LastSeenUtc.ToLocalTime():HH:mm:ss}";
        }
    }

    /// <summary>
    /// Pending requests show only the name and number; granted ones add the account and the local
    /// expiry.
    /// </summary>
    private sealed record ApplicationRow(int DeviceNumber, string DeviceName, string UserName, DateTimeOffset ExpiresAt, bool Pending)
    {
        public override string ToString()
        {
            return Pending
                ? $"{DeviceName}  ·  {DeviceNumber}  ·  等待审批"
                : $"{DeviceName}  ·  {DeviceNumber}  ·  {UserName}  ·  到期 {ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm}";
        }
    }
}
