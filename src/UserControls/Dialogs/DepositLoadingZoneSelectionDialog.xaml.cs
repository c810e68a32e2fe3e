/*
 * Code-behind for a MahApps custom dialog whose view model is built from a deposit id, the host
 * window and this dialog, then its XAML is loaded.
 */
using Jalvovik.WMS.ViewModel.Dialogs;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Dialogs
{
    /// <summary>
    /// Interaction logic for DepositLoadingZoneSelectionDialog.xaml
    /// </summary>
    public partial class DepositLoadingZoneSelectionDialog : CustomDialog
    {
        public DepositLoadingZoneSelectionDialog(int depositId, MetroWindow window)
        {
            // Assigned before InitializeComponent, so bindings created from the XAML already see
            // this view model.
            DataContext = new DepositLoadingZoneSelectionDialogViewModel(depositId, window, this);

            InitializeComponent();
        }
    }
}
