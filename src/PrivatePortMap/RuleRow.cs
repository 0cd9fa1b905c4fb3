/*
 * Holds the bindable state of one mapping row, notifying on changes to target, state and local
 * port, while protocol and port are read straight from the wrapped Mapping; alongside it sits a
 * fixed list of common port presets.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;

namespace PrivatePortMap;

// One row of the publication or reception grid; the grids follow its changes.
internal sealed class RuleRow(Mapping mapping) : INotifyPropertyChanged
{
    private IPAddress? target;
    private string state = "已停止";
    private int? localPort;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Mapping Mapping { get; } = mapping;
    public string Protocol => Mapping.Protocol;
    public int Port => Mapping.Port;
    public IPAddress? Target { get => target; set => Set(ref target, value); }
    public string State { get => state; set => Set(ref state, value); }
    public int? LocalPort { get => localPort; set => Set(ref localPort, value); }

    /// <summary>
    /// Assigns and notifies on every set, even when the value is unchanged; CallerMemberName
    /// supplies the calling property's name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

internal sealed record PortPreset(string Name, int Port, string Protocol)
{
    public static PortPreset[] All { get; } =
    [
        new("远程桌面", 3389, "TCP"),
        new("SSH", 22, "TCP"),
        new("HTTP", 80, "TCP"),
        new("HTTPS", 443, "TCP"),
        new("DNS", 53, "TCP + UDP"),
    ];
}
