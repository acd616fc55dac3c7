// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which no registry here serves.
// Only what VdnTray uses: TaskbarIcon (IconSource, TrayPopup, Visibility, ShowBalloonTip,
// HideBalloonTip) and BalloonIcon. The tray work is handed on to H.NotifyIcon.Wpf's TaskbarIcon.
// H.NotifyIcon.Wpf maps the same XAML namespace to its own TaskbarIcon, and the markup compiler
// takes that one, so the balloon calls are extension methods that serve both.
using System.Windows.Markup;
using H.NotifyIcon.Core;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None = NotificationIcon.None,
        Info = NotificationIcon.Info,
        Warning = NotificationIcon.Warning,
        Error = NotificationIcon.Error
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }

    public static class TaskbarIconBalloons
    {
        public static void ShowBalloonTip(this H.NotifyIcon.TaskbarIcon icon, string title, string message, BalloonIcon symbol)
        {
            // an icon made in code is not in a window, so it has to be created before it can show anything
            if (!icon.IsCreated)
            {
                icon.ForceCreate(false);
            }
            icon.ShowNotification(title, message, (NotificationIcon)symbol);
        }

        public static void HideBalloonTip(this H.NotifyIcon.TaskbarIcon icon)
        {
            icon.ClearNotifications();
        }
    }
}
