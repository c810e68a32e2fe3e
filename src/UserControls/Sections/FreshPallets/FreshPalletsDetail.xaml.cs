/*
 * Displays one MachineOrderItem, which becomes the control's data context directly, so the XAML
 * binds straight to that item's members.
 */
using System.Windows.Controls;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;

namespace Jalvovik.WMS.UserControls.Sections.FreshPallets
{
    /// <summary>
    /// Interaction logic for FreshPalletsDetail.xaml
    /// </summary>
    public partial class FreshPalletsDetail : UserControl
    {
        public FreshPalletsDetail(MachineOrderItem machineOrderItem)
        {
            DataContext = machineOrderItem;
            InitializeComponent();
        }
    }
}
