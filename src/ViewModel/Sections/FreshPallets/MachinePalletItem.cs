/*
 * Wraps one Pallet for display, deriving a production time string, a preparation status and a
 * label that joins quantity and status. Every value is computed again on each read, so it always
 * follows the current state of the wrapped Pallet.
 */
using ERP.Database;
using ERP.Domain.Helpers;

namespace Jalvovik.WMS.ViewModel.Sections.FreshPallets
{
    public class MachinePalletItem
    {
        public Pallet Pallet { get; set; }
        /// <summary>
        /// Minutes are replaced by a literal 00, so 14:37 shows as 14:00; a null production time
        /// gives an empty string.
        /// </summary>
        public string PalletProductionDate => Pallet.ProductionDateTime?.ToString("dd/MM/yyyy HH:00") ?? string.Empty;

        public PalletPreparationStatus Status
        {
            get
            {
                // This check comes first, so a ghost-produced pallet reports GhostProduced
                // whatever its suspension state. Otherwise a pallet that is not suspended is
                // Working, and a suspended one is Reserved once preparation has started, else
                // Available.
                if (Pallet.IsGhostProduced)
                {
                    return PalletPreparationStatus.GhostProduced;
                }

                if (Pallet.InboundProductTransactionRow.IsSuspended)
                {
                    if(Pallet.PreparationStart != null)
                    {
                        return PalletPreparationStatus.Reserved;
                    }
                    else
                    {
                        return PalletPreparationStatus.Available;
                    }
                   
                }
                else
                {
                    return PalletPreparationStatus.Working;
                }
            }
        }

        /// <summary>
        /// Shows the quantity with group separators and no decimals, then the status name. For
        /// example, 1200 with Available gives "1,200_Available" under an English culture.
        /// </summary>
        public string ParsedSuspendedQuantity => $"{Pallet.Quantity:N0}_{Status.ToString()}";

        public MachinePalletItem(Pallet pallet)
        {
            Pallet = pallet;
        }
    }
}
