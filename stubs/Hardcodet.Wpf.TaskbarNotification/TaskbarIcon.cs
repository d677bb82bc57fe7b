// Stands in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon (package not served): the tray icon
// of the served H.NotifyIcon.Wpf under the name and namespace the program imports.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
