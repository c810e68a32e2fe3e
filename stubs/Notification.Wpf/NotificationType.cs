// Stand-in for Notification.Wpf: kinds of notification; NotificationManager draws Error cards in red.
namespace Notification.Wpf
{
    public enum NotificationType
    {
        Error
    }
}
