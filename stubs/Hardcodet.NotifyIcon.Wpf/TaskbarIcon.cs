// Stand-in for Hardcodet.NotifyIcon.Wpf (not served by NuGet): the TaskbarIcon that the app builds in
// code, handed on to H.NotifyIcon.Wpf, which draws the real tray icon.
namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // Built in code, not in XAML: the tray icon is created at once, as Hardcodet does.
        // Efficiency mode stays off: the app's windows are not hidden by the tray icon.
        ForceCreate(enablesEfficiencyMode: false);
    }
}
