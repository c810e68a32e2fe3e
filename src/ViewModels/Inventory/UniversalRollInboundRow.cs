/*
 * Row model for one inbound roll that holds pallet, supplier, barcode and paper measurement data
 * plus the purchase order row it is matched to; only PurchaseOrderRow raises change notifications.
 */
using ERP.Database;
using ERP.Database.DynaSearchs;
using ERP.Database.Views;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class UniversalRollInboundRow : BaseViewItem
    {
        private PurchaseOrderRowDynaSearchItem _purchaseOrderRow;
        public Pallet Pallet { get; set; }
        public string SupplierCode { get; set; }
        public string ProductInformationsBarcode { get; set; }
        public string Sscc { get; set; }
        public string PaperCode { get; set; }
        public string PaperDescription { get; set; }
        public int Grammage { get; set; }
        public int Height { get; set; }
        public int Weight { get; set; }
        public int LinearMeters { get; set; }
        public PurchaseOrderRowDynaSearchItem PurchaseOrderRow
        {
            get => _purchaseOrderRow;
            set
            {
                _purchaseOrderRow = value;
                NotifyPropertyChanged(nameof(PurchaseOrderRow));
            }
        }
        public decimal MissingPurchaseOrderRowDelivered
        {
            get
            {
                if (PurchaseOrderRow == null)
                {
                    return 0;
                }
                // Remaining quantity as MainQuantity minus Delivered, e.g. 100 ordered and 40
                // delivered gives 60; 0 when no row is matched. No notification is raised for this
                // value when the row changes.
                return PurchaseOrderRow.MainQuantity - PurchaseOrderRow.Delivered;
            }
        }
    }
}
