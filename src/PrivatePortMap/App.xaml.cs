/*
 * Starts the WPF application by showing a new main window.
 */
using System.Windows;

namespace PrivatePortMap;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
