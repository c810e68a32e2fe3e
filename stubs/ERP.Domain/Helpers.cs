// Stand-in for ERP.Domain: helpers for pallets, trips, automatic documents and product group types.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;
using ERP.Domain.Components;

namespace ERP.Domain.Helpers
{
    public enum PalletPreparationStatus
    {
        Expected,
        Preparing,
        Ready,
        Suspended,
        // The names that a pallet's own state gives, for the same four states.
        GhostProduced = Expected,
        Reserved = Preparing,
        Available = Suspended,
        Working = Ready
    }

    public static class TripsHelper
    {
        /// <summary>
        /// A new, unsaved trip row of the trip for the delivery, loaded from the deposit and going to
        /// the delivery's destination, placed after the trip's last row; the caller adds and saves it.
        /// Throws when the delivery does not exist or is deleted.
        /// </summary>
        public static async Task<TripRow> CreateTripRowFromDelivery(ErpDatabaseContainer dbContext, int tripId, int deliveryId, int depositId)
        {
            var delivery = await dbContext.Deliveries.FirstOrDefaultAsync(x => x.Id == deliveryId && !x.IsDeleted);
            if (delivery == null)
            {
                throw new InvalidOperationException($"Delivery {deliveryId} does not exist.");
            }
            int lastSequence = await dbContext.TripRows.Where(x => x.TripId == tripId && !x.IsDeleted).Select(x => (int?)x.Sequence).MaxAsync() ?? 0;
            return new TripRow
            {
                TripId = tripId,
                DeliveryId = deliveryId,
                DestinationId = delivery.DestinationId,
                DepositId = depositId,
                Sequence = lastSequence + 1
            };
        }
    }

    /// <summary>
    /// Automatic documents: a request row (WMSAutoDocRequests) that the document service picks up
    /// and processes. The service is in use when the setting "WMSAutoDocs.IsActive" is set.
    /// </summary>
    public static class WMSAutoDocHelper
    {
        public enum WMSAutoDocsActionTypeEnum
        {
            PrintDocument,
            CreateOutboundAndPrint
        }

        private static readonly Dictionary<WMSAutoDocsActionTypeEnum, string> _requestTypes = new Dictionary<WMSAutoDocsActionTypeEnum, string>
        {
            { WMSAutoDocsActionTypeEnum.PrintDocument, "Print" },
            { WMSAutoDocsActionTypeEnum.CreateOutboundAndPrint, "CreateOutboundAndPrint" }
        };

        public static bool IsWMSAutoDocAvailable => AppSettings.GetValue<bool>("WMSAutoDocs.IsActive");

        /// <summary>Queues a request for the record, on behalf of the user, for the deposit's code.</summary>
        public static async Task SendRequest(int tableRecordId, WMSAutoDocsActionTypeEnum actionType, int depositId, int userId)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var depositCode = await dbContext.Deposits.Where(x => x.Id == depositId).Select(x => x.Code).FirstOrDefaultAsync();
                    dbContext.WMSAutoDocRequests.Add(new WMSAutoDocRequest
                    {
                        TableRecordId = tableRecordId,
                        RequestType = _requestTypes[actionType],
                        ApplicantUserId = userId,
                        DepositCode = depositCode,
                        CreatedAt = DateTime.UtcNow,
                        Pending = false,
                        Processed = false
                    });
                    await dbContext.SaveChangesAsync();
                }
            });
        }
    }

    public static class WMSPalletHelper
    {
        /// <summary>
        /// Turns a scanned pallet label into the SSCC: the symbology prefix ("]C1"), group
        /// separators and spaces are dropped, and a GS1 "(00)"/"00" application identifier in front
        /// of 18 digits is removed. A scan that already is a stored SSCC is kept as it is.
        /// </summary>
        public static async Task<string> ParseStrangeSscc(ErpDatabaseContainer dbContext, string sscc)
        {
            if (string.IsNullOrWhiteSpace(sscc))
            {
                return sscc;
            }
            string raw = sscc.Trim();
            if (await dbContext.Pallets.AnyAsync(x => x.Sscc == raw && !x.IsDeleted))
            {
                return raw;
            }
            string code = raw.StartsWith("]C1") ? raw.Substring(3) : raw;
            code = code.Replace("\u001d", string.Empty).Replace(" ", string.Empty).Replace("(00)", "00");
            if (code.Length == 20 && code.StartsWith("00") && code.All(char.IsDigit))
            {
                code = code.Substring(2);
            }
            return code;
        }
    }

    public static class InventoryHelper
    {
        /// <summary>Pallets in stock in the deposit, narrowed by each filter that is given.</summary>
        public static IQueryable<Pallet> LoadPallets(ErpDatabaseContainer dbContext, int depositId, int? customerId, int? productId, int? depositLocationId, int? productionOrderRowId)
        {
            var pallets = dbContext.Pallets.Where(x => !x.IsDeleted && !x.HasBeenDownloaded && x.DepositLocation.DepositId == depositId);
            if (customerId.HasValue)
            {
                pallets = pallets.Where(x => x.ProductionOrderRow.Order.CustomerId == customerId.Value);
            }
            if (productId.HasValue)
            {
                pallets = pallets.Where(x => x.ProductId == productId.Value);
            }
            if (depositLocationId.HasValue)
            {
                pallets = pallets.Where(x => x.DepositLocationId == depositLocationId.Value);
            }
            if (productionOrderRowId.HasValue)
            {
                pallets = pallets.Where(x => x.ProductionOrderRowId == productionOrderRowId.Value);
            }
            return pallets;
        }
    }

    public class ToleranceInformation
    {
        /// <summary>How far the quantity sent is from the delivery quantity, in percent: positive over, negative under.</summary>
        public decimal TolerancePercentage { get; set; }
    }

    /// <summary>
    /// Delivery tolerances: a delivery may be sent between Quantity less UnderTolerancePercentage
    /// and Quantity plus OverTolerancePercentage.
    /// </summary>
    public static class ToleranceHelper
    {
        /// <summary>True for an active delivery with a quantity and at least one tolerance.</summary>
        public static async Task<bool> CanCheckDelivery(int? deliveryId, ErpDatabaseContainer dbContext)
        {
            if (!deliveryId.HasValue)
            {
                return false;
            }
            return await dbContext.Deliveries.AnyAsync(x => x.Id == deliveryId.Value && !x.IsDeleted && x.Quantity > 0
                && (x.OverTolerancePercentage != null || x.UnderTolerancePercentage != null));
        }

        /// <summary>
        /// What the delivery will have received: the quantity on active document rows of the
        /// delivery plus the quantity given for this trip row.
        /// </summary>
        public static async Task<decimal> GetTripRowScheduledToSend(int tripRowId, int? deliveryId, decimal quantity, ErpDatabaseContainer dbContext)
        {
            if (!deliveryId.HasValue)
            {
                return quantity;
            }
            // Documents of this row's own trip are left out: their quantity is the one given.
            int? tripId = await dbContext.TripRows.Where(x => x.Id == tripRowId).Select(x => (int?)x.TripId).FirstOrDefaultAsync();
            var sent = await dbContext.Set<ProductTransactionRow>()
                .Where(x => x.DeliveryId == deliveryId.Value && !x.IsDeleted && !x.ProductTransaction.IsDeleted && (tripId == null || x.ProductTransaction.TripId != tripId))
                .Select(x => (decimal?)x.MainQuantity)
                .SumAsync() ?? 0;
            return sent + quantity;
        }

        /// <summary>
        /// Over tolerance is always a warning; under tolerance only in the list version (checked when
        /// the loading is confirmed, not while pallets are still being added).
        /// </summary>
        public static async Task<bool> HasDeliveryToleranceWarning(int? deliveryId, decimal sent, ErpDatabaseContainer dbContext, bool isOutOfToleranceListVersion = false)
        {
            var delivery = await FindDelivery(deliveryId, dbContext);
            if (delivery == null || delivery.Quantity <= 0)
            {
                return false;
            }
            if (delivery.OverTolerancePercentage.HasValue && sent > delivery.Quantity * (1 + delivery.OverTolerancePercentage.Value / 100))
            {
                return true;
            }
            return isOutOfToleranceListVersion && delivery.UnderTolerancePercentage.HasValue && sent < delivery.Quantity * (1 - delivery.UnderTolerancePercentage.Value / 100);
        }

        public static async Task<ToleranceInformation> GetDeliveryToleranceWarning(int? deliveryId, decimal sent, ErpDatabaseContainer dbContext)
        {
            var delivery = await FindDelivery(deliveryId, dbContext);
            if (delivery == null || delivery.Quantity <= 0)
            {
                return new ToleranceInformation();
            }
            return new ToleranceInformation { TolerancePercentage = Math.Round((sent - delivery.Quantity) / delivery.Quantity * 100, 2) };
        }

        private static async Task<Delivery> FindDelivery(int? deliveryId, ErpDatabaseContainer dbContext)
        {
            return deliveryId.HasValue
                ? await dbContext.Deliveries.AsNoTracking().FirstOrDefaultAsync(x => x.Id == deliveryId.Value && !x.IsDeleted)
                : null;
        }
    }
}

namespace ERP.Domain.ComboBoxItems
{
    /// <summary>
    /// Ids of the product group product types, from the settings
    /// "Advanced.ComboBoxItemsIds.ProductGroupProductTypes:Name".
    /// </summary>
    public static class ProductGroupProductTypes
    {
        public static int PaperRoll => Id(nameof(PaperRoll));
        public static int SemifinishedPieces => Id(nameof(SemifinishedPieces));
        public static int SemifinishedPrintedSheets => Id(nameof(SemifinishedPrintedSheets));
        public static int SemifinishedSheets => Id(nameof(SemifinishedSheets));
        public static int PairedSemifinished => Id(nameof(PairedSemifinished));

        public static bool IsSemifinishedMaterial(int? productTypeId)
        {
            return productTypeId.HasValue && productTypeId.Value != 0 &&
                (productTypeId == SemifinishedPieces || productTypeId == SemifinishedPrintedSheets || productTypeId == SemifinishedSheets || productTypeId == PairedSemifinished);
        }

        private static int Id(string name)
        {
            return AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.ProductGroupProductTypes:" + name);
        }
    }
}
