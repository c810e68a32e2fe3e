/*
 * Code-behind for the inventory reads control. It builds an InventoryReadsViewModel from an
 * inventory id and a close callback. It also supplies a collection-view filter that, when the view
 * model asks for it, keeps only the scans made by the current session user.
 */
using System;
using System.Windows.Data;
using Jalvovik.WMS.ViewModels.Inventory;
using System.Windows.Controls;
using ERP.Database;
using Jalvovik.WMS.ViewModel;
using ERP.Database.Views;


namespace Jalvovik.WMS.UserControls.Inventory
{
    /// <summary>
    /// Interaction logic for InventoryReads.xaml
    /// </summary>
    public partial class InventoryReads : UserControl
    {

        public InventoryReads(int inventoryId, Action closeInventoryReads)
        {
            DataContext = new InventoryReadsViewModel(inventoryId, closeInventoryReads);
            InitializeComponent();
        }

        /// <summary>
        /// Filter handler for a CollectionViewSource. It runs once per item and reads the view
        /// model's ShowOnlyUserScans flag on each call, so while the flag is off every item is
        /// accepted.
        /// </summary>
        private void UserFilter(object sender, FilterEventArgs e)
        {
            if (!(DataContext as InventoryReadsViewModel).ShowOnlyUserScans)
            {
                e.Accepted = true;
                return;
            }
            else
            {
                // Compares the item's UserId with the entity Id of the logged-in session user, so
                // items from any other user are rejected.
                if ((e.Item as InventoryReadItem).UserId == WMSSessionInfos.UserModel.Entity.Id)
                {
                    e.Accepted = true;
                    return;
                }
                else
                {
                    e.Accepted = false;
                    return;
                }
            }
        }
    }

}
