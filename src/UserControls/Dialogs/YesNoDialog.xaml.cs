/*
 * Code-behind for a MahApps yes/no custom dialog whose title, message and MessageDialogStyle go
 * straight to its view model, together with the window and the dialog.
 */
using System.Windows;
using System.Windows.Controls;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Jalvovik.WMS.ViewModel.Dialogs;

namespace Jalvovik.WMS.UserControls.Dialogs
{
    /// <summary>
    /// Interaction logic for YesNoDialog.xaml
    /// </summary>
    public partial class YesNoDialog : CustomDialog
    {
        public YesNoDialog(MetroWindow window, string title, string message, MessageDialogStyle messageDialogStyle)
        {
            DataContext = new YesNoDialogViewModel(window, this, title, message, messageDialogStyle);

            InitializeComponent();
        }
    }
}
