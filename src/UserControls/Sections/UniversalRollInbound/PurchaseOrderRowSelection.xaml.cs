/*
 * Lists the given purchase order rows by using the caller's list directly as the item source of
 * the PurchaseOrders control.
 */
using ERP.Database.DynaSearchs;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.UniversalRollInbound
{
    /// <summary>
    /// Interaction logic for PurchaseOrderRowSelection.xaml
    /// </summary>
    public partial class PurchaseOrderRowSelection : UserControl
    {
        public PurchaseOrderRowSelection(List<PurchaseOrderRowDynaSearchItem> purchaseOrderRowDynaSearchItems)
        {
            InitializeComponent();

            // This must follow InitializeComponent, which creates the PurchaseOrders element.
            PurchaseOrders.ItemsSource = purchaseOrderRowDynaSearchItems;
        }
    }
}
