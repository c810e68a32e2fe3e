/*
 * Two display items for a warehouse location, each pairing a list of pallets with either order,
 * customer and product codes or a single paper type code. Each constructor copies the given pallet
 * list into an ObservableCollection, so bound views are notified of later additions and removals.
 */
using ERP.Database;
using ERP.Database.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Jalvovik.WMS.ViewModel.Sections.WarehouseMap
{
    public class LocationOrderItem : BaseViewItem
    {
        public ObservableCollection<Pallet> Pallets { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription1 { get; set; }

        public LocationOrderItem(string orderNumber, string customerCode, string customerName1, string productCode, string productDescription1, List<Pallet> pallets)
        {
            OrderNumber = orderNumber;
            CustomerCode = customerCode;
            CustomerName1 = customerName1;
            ProductCode = productCode;
            ProductDescription1 = productDescription1;
            // The ObservableCollection constructor copies the list, so later changes to the
            // caller's list are not reflected here, and a null list throws ArgumentNullException.
            Pallets = new ObservableCollection<Pallet>(pallets);
        }
    }

    public class LocationPaperItem : BaseViewItem
    {
        public ObservableCollection<Pallet> Pallets { get; set; }
        public string PaperTypeCode { get; set; }
        public LocationPaperItem(string paperTypeCode, List<Pallet> pallets)
        {
            PaperTypeCode = paperTypeCode;
            // Same copy as in LocationOrderItem: the collection is independent of the passed list.
            Pallets = new ObservableCollection<Pallet>(pallets);
        }
    }
}
