// Stand-in for ERP.Domain: pallet moves between locations and deposits, and paper-roll length from weight.
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;

namespace ERP.Domain.Extensions
{
    public static class PalletExtensions
    {
        /// <summary>Puts the pallet in the location and records the move in its location history; the caller saves.</summary>
        public static void ChangeLocation(Pallet pallet, int locationId, int userId)
        {
            pallet.DepositLocationId = locationId;
            pallet.PalletLocations.Add(new PalletLocation { DepositLocationId = locationId, UserId = userId });
        }

        /// <summary>Adds a location history row for the pallet, optionally tied to a trip row; the caller saves.</summary>
        public static void CreatePalletLocation(this Pallet pallet, int locationId, int userId, int? tripRowId, ErpDatabaseContainer dbContext)
        {
            // Added through the given context only: the pallet may be tracked by another one.
            var palletLocation = new PalletLocation { PalletId = pallet.Id, DepositLocationId = locationId, UserId = userId, TripRowId = tripRowId };
            dbContext.Set<PalletLocation>().Add(palletLocation);
        }

        /// <summary>Confirms a suspended pallet: its inbound row is no longer suspended. Saved at once.</summary>
        public static async Task<bool> ConfirmPallet(this Pallet pallet, ErpDatabaseContainer dbContext)
        {
            if (pallet.InboundProductTransactionRow == null)
            {
                return false;
            }
            pallet.InboundProductTransactionRow.IsSuspended = false;
            await dbContext.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Books the pallet into the transaction row: a new pallet is added to the context, the
        /// pallet is linked to the row and its quantity is added to the row's main quantity.
        /// Saved unless skipSaveChanges.
        /// </summary>
        public static void AddToTransformation(this Pallet pallet, ProductTransactionRow productTransactionRow, ErpDatabaseContainer dbContext, bool skipSaveChanges = false)
        {
            if (pallet.Id == 0 && dbContext.Entry(pallet).State == EntityState.Detached)
            {
                dbContext.Pallets.Add(pallet);
            }
            var link = new ProductTransactionRowPallet { PalletId = pallet.Id, ProductTransactionRow = productTransactionRow };
            pallet.ProductTransactionRowPallets.Add(link);
            dbContext.Set<ProductTransactionRowPallet>().Add(link);
            productTransactionRow.MainQuantity += pallet.Quantity;
            if (!skipSaveChanges)
            {
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Takes a downloaded pallet back out of the (outbound) transaction row: the link is deleted,
        /// the row's main quantity is reduced and the pallet is back in stock. Saved unless skipSaveChanges.
        /// </summary>
        public static void RemoveFromTransformation(this Pallet pallet, ProductTransactionRow productTransactionRow, ErpDatabaseContainer dbContext, bool skipSaveChanges = false)
        {
            foreach (var link in dbContext.Set<ProductTransactionRowPallet>().Where(x => x.ProductTransactionRowId == productTransactionRow.Id && x.PalletId == pallet.Id && !x.IsDeleted).ToList())
            {
                link.IsDeleted = true;
            }
            productTransactionRow.MainQuantity -= pallet.Quantity;
            pallet.OutboundProductTransactionRowId = null;
            pallet.OutboundProductTransactionRow = null;
            pallet.HasBeenDownloaded = false;
            if (!skipSaveChanges)
            {
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Moves the pallet from deposit depositId into the first active location of deposit
        /// holderDepositId, leaving any drive-in lane. Only the pallet row is changed, and the caller
        /// saves it. No transfer document is written by this stand-in, so there is nothing to number
        /// when shouldEnumerateDocument is set. False when the holder deposit has no location.
        /// </summary>
        public static async Task<bool> TransferTo(Pallet pallet, int holderDepositId, int depositId, int userId, ErpDatabaseContainer dbContext, bool shouldEnumerateDocument = false)
        {
            // The holder deposit's inbound location, else its first location.
            var locationId = await dbContext.Deposits
                .Where(x => x.Id == holderDepositId)
                .Select(x => x.DefaultInboundLocationId)
                .FirstOrDefaultAsync()
                ?? await dbContext.DepositLocations
                .Where(x => x.DepositId == holderDepositId && !x.IsDeleted)
                .OrderBy(x => x.Id)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync();
            if (!locationId.HasValue)
            {
                return false;
            }
            pallet.DepositLocationId = locationId.Value;
            pallet.DriveInIndex = null;
            return true;
        }

        /// <summary>
        /// Metres of paper in a roll: weight in kg, grammage in g/m2, height (roll width) in mm.
        /// 0 when grammage or height is missing.
        /// </summary>
        public static decimal GetLinearMetersFromWeight(decimal weight, decimal? grammage, decimal? height)
        {
            if (!grammage.HasValue || grammage.Value == 0 || !height.HasValue || height.Value == 0)
            {
                return 0;
            }
            return Math.Round(weight * 1000000m / (grammage.Value * height.Value), 2);
        }
    }
}
