// Stand-in for MahApps.Metro: the button the user pressed in a message dialog.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }
}
