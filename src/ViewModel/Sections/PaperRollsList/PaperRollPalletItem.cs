/*
 * Pairs a Pallet with the product code and deposit location code it is listed under. Height items
 * group these pairs by location and certification.
 */
using ERP.Database.Views;
using ERP.Database;

namespace Jalvovik.WMS.ViewModel.Sections.PaperRollsList
{
    public class PaperRollPalletItem : BaseViewItem
    {
        public Pallet Pallet { get; set; }
        public string DepositLocationCode { get; set; }
        public string ProductCode { get; set; }

        public PaperRollPalletItem(Pallet pallet, string productCode, string depositLocationCode)
        {
            Pallet = pallet;
            ProductCode = productCode;
            DepositLocationCode = depositLocationCode;
        }
    }
}
