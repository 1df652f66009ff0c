// STAND-IN: Hardcodet.NotifyIcon.Wpf is not served here. TrayIcon.cs uses its TaskbarIcon and
// BalloonIcon; these are a thin layer over H.NotifyIcon.Wpf's TaskbarIcon, which does the work.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>The balloon icons, with the values of H.NotifyIcon's NotificationIcon.</summary>
public enum BalloonIcon
{
    None    = (int)NotificationIcon.None,
    Info    = (int)NotificationIcon.Info,
    Warning = (int)NotificationIcon.Warning,
    Error   = (int)NotificationIcon.Error,
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>An icon made in code, not in XAML, is shown only once it is created by force.</summary>
    public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, (NotificationIcon)symbol);
}
