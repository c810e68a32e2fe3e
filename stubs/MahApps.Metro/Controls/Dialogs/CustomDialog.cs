// Stand-in for MahApps.Metro: CustomDialog is a metro dialog whose Content is set by the caller (or by a XAML subclass).
namespace MahApps.Metro.Controls.Dialogs
{
    public class CustomDialog : BaseMetroDialog
    {
    }
}
