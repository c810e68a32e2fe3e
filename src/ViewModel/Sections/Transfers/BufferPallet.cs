/*
 * Wraps a scanned pallet for the transfer list and builds a label for its production order row
 * from the order's document number and its row number.
 */
using ERP.Database;
using ERP.Database.Views;

namespace Jalvovik.WMS.ViewModel.Sections.Transfers
{
    public class BufferPallet : BaseViewItem
    {
        public Pallet ScannedPallet { get; set; }
        public string ProductionOrderFullName
        {
            get
            {
                if (ScannedPallet.ProductionOrderRow != null && ScannedPallet.ProductionOrderRow.Order != null)
                {
                    // RowNumber is zero-based, so row 0 shows as ".01" and row 11 shows as ".12".
                    return ScannedPallet.ProductionOrderRow.Order.DocumentNumber + "." + (ScannedPallet.ProductionOrderRow.RowNumber + 1).ToString("00");
                }
                return string.Empty;
            }
        }

        public BufferPallet(Pallet pallet)
        {
            ScannedPallet = pallet;
        }
    }
}
