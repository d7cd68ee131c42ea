// Stand-in for Hardcodet NotifyIcon (a WPF tray icon library that no registry here serves): the
// standard icons a balloon names. The tray program shows its balloons through WinForms.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning
    }
}
