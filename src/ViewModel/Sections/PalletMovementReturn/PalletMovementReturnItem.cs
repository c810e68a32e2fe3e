/*
 * Turns a new pallet movement into one editable row of the return screen. The returned quantity
 * lives inside the movement, and the row also holds a separate scrap quantity and the product's
 * current balance.
 */
using ERP.Database;
using ERP.Database.Views;
using System;

namespace Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn
{
    public class PalletMovementReturnItem : BaseViewItem
    {
        public PalletMovement PalletMovement { get; set; }

        public decimal Quantity
        {
            get { return PalletMovement.Quantity; }
            set
            {
                // Negative input is stored as 0, so -3 becomes 0 and 5 stays 5. The movement is
                // also re-announced because its quantity changed.
                PalletMovement.Quantity = value < 0 ? 0 : Math.Abs(value);
                NotifyPropertyChanged(nameof(Quantity));
                NotifyPropertyChanged(nameof(PalletMovement));
            }
        }
        private decimal _quantityToThrowAway;
        public decimal QuantityToThrowAway
        {
            get { return _quantityToThrowAway; }
            set
            {
                _quantityToThrowAway = value < 0 ? 0 : Math.Abs(value);
                NotifyPropertyChanged(nameof(QuantityToThrowAway));
            }
        }
        public decimal Balance { get; set; }
    }
}
