// Stand-in for MahApps.Metro: button texts used by the dialogs of DialogManager.
namespace MahApps.Metro.Controls.Dialogs
{
    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
    }
}
