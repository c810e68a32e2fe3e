// Stand-in for ERP.Domain: pallet moves between locations and deposits (with the day's transfer document), and paper-roll length from weight.
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;
using ERP.Domain.Components;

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
        /// Transfers the pallet out of deposit depositId into deposit holderDepositId. The pallet
        /// gets a row of its own, carrying its quantity, in the day's transfer document of deposit
        /// depositId (transaction type from the setting WMS.TransferTransactionTypeId); the document
        /// is created in the Editing state when the day has none, and gets the next number of its
        /// type and year when shouldEnumerateDocument is set and it has no number yet. The pallet
        /// moves to the holder deposit's inbound location (else its first location), leaving any
        /// drive-in lane, and the move is recorded in its location history with userId. The caller
        /// saves. False, with nothing changed, when the transfer type is not set or the holder
        /// deposit has no location.
        /// </summary>
        public static async Task<bool> TransferTo(Pallet pallet, int holderDepositId, int depositId, int userId, ErpDatabaseContainer dbContext, bool shouldEnumerateDocument = false)
        {
            int transactionTypeId = AppSettings.GetValue<int>("WMS.TransferTransactionTypeId");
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
            if (transactionTypeId == 0 || !locationId.HasValue)
            {
                return false;
            }

            DateTime day = DateTime.Today;
            DateTime nextDay = day.AddDays(1);
            var document = await dbContext.ProductTransactions
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.DepositId == depositId && x.TransactionTypeId == transactionTypeId && x.DocumentDate >= day && x.DocumentDate < nextDay);
            if (document == null)
            {
                document = new ProductTransaction
                {
                    DepositId = depositId,
                    TransactionTypeId = transactionTypeId,
                    DocumentDate = day,
                    IssueDate = day,
                    IssueDateTime = DateTime.Now,
                    StateId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.ProductTransactionStates:Editing")
                };
                dbContext.ProductTransactions.Add(document);
            }
            if (shouldEnumerateDocument && string.IsNullOrEmpty(document.DocumentNumber))
            {
                var numbers = await dbContext.ProductTransactions
                    .Where(x => !x.IsDeleted && x.TransactionTypeId == transactionTypeId && x.DocumentDate.Year == day.Year)
                    .Select(x => x.DocumentNumber)
                    .ToListAsync();
                int last = numbers.Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0).DefaultIfEmpty(0).Max();
                document.DocumentNumber = (last + 1).ToString(CultureInfo.InvariantCulture);
            }

            var row = new ProductTransactionRow { ProductId = pallet.ProductId };
            document.ProductTransactionRows.Add(row);
            pallet.AddToTransformation(row, dbContext, skipSaveChanges: true);
            ChangeLocation(pallet, locationId.Value, userId);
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
