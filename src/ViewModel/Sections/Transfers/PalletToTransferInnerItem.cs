/*
 * Holds a pallet alongside a production order's full name in a view item; both values come from
 * the constructor.
 */
using ERP.Database;
using ERP.Database.Views;

namespace Jalvovik.WMS.ViewModel.Sections.Transfers
{
    public class PalletToTransferInnerItem : BaseViewItem
    {
        #region Core Property

        public Pallet Pallet { get; set; }
        public string ProductionOrderFullName { get; set; }

        #endregion Core Property

        /// <summary>
        /// Neither argument is checked, so null values are stored as given.
        /// </summary>
        public PalletToTransferInnerItem(string productionOrderFullName, Pallet pallet)
        {
            ProductionOrderFullName = productionOrderFullName;
            Pallet = pallet;
        }
    }
}
