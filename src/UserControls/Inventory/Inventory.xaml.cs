/*
 * Code-behind for the inventory control, which sets a new InventoryViewModel as its data context
 * before InitializeComponent loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Jalvovik.WMS.ViewModels.Inventory;

namespace Jalvovik.WMS.UserControls.Inventory
{
    /// <summary>
    /// Interaction logic for Inventory.xaml
    /// </summary>
    public partial class Inventory : UserControl
    {

        public Inventory()
        {
            DataContext = new InventoryViewModel();

            InitializeComponent();
        }

    }
}
