/*
 * Applies the Windows theme to the application's resources before the main window is shown.
 */
using System.Windows;

namespace Interchanger.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WindowsThemeManager.Apply(Resources);
        new MainWindow().Show();
    }
}
