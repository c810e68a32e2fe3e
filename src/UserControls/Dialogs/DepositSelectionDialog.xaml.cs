/*
 * Code-behind for a MahApps custom dialog that creates its view model from the current deposit id
 * and host window, then loads its XAML.
 */
using Jalvovik.WMS.ViewModel.Dialogs;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Dialogs
{
    /// <summary>
    /// Interaction logic for DepositSelectionDialog.xaml
    /// </summary>
    public partial class DepositSelectionDialog : CustomDialog
    {
        public DepositSelectionDialog(int currentDepositId, MetroWindow window)
        {
            // Passing this gives the view model a reference to the dialog instance.
            DataContext = new DepositSelectionDialogViewModel(currentDepositId, window, this);
            InitializeComponent();
        }
    }
}
