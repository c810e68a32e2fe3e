/*
 * Groups the pallets of one product for the transfer view and exposes their total quantity. The
 * inner collection is created on first read, so readers never get null. Replacing the collection
 * raises change events for both the collection and the total, and the total is recomputed on every
 * read.
 */
using ERP.Database.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvovik.WMS.ViewModel.Sections.Transfers
{
    public class PalletToTransferItem : BaseViewItem
    {
        public string ProductName { get; set; }
        private ObservableCollection<PalletToTransferInnerItem> _palletToTransferInnerItems;
        public ObservableCollection<PalletToTransferInnerItem> PalletToTransferInnerItems
        {
            get
            {
                if (_palletToTransferInnerItems == null)
                {
                    _palletToTransferInnerItems = new ObservableCollection<PalletToTransferInnerItem>();
                }
                return _palletToTransferInnerItems;
            }
            set
            {
                _palletToTransferInnerItems = value;
                NotifyPropertyChanged(nameof(PalletToTransferInnerItems));
                NotifyPropertyChanged(nameof(PalletToTransferInnerItemsQuantity));
            }
        }

        /// <summary>
        /// Sums each inner pallet's Quantity, and the Any check returns 0 for an empty group.
        /// Adding or removing inner items raises no event for this property here, so callers must
        /// notify it themselves.
        /// </summary>
        public decimal PalletToTransferInnerItemsQuantity
        {
            get
            {
                if (PalletToTransferInnerItems.Any())
                {
                    return PalletToTransferInnerItems.Sum(x => x.Pallet.Quantity);
                }
                return 0;
            }
        }

        public PalletToTransferItem(string productName, List<PalletToTransferInnerItem> palletToTransferInnerItems)
        {
            ProductName = productName;
            PalletToTransferInnerItems = new ObservableCollection<PalletToTransferInnerItem>(palletToTransferInnerItems);
        }
    }
}
