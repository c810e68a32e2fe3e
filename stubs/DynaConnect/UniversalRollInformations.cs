// Stand-in for DynaConnect: reads the universal paper-roll labels and books rolls into the supplier's inbound document.
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;

namespace DynaConnect.UniversalRollInformations
{
    /// <summary>
    /// A roll carries two labels. The roll label is its 14-character identity (stored as the
    /// pallet's SSCC). The product label has 18 digits/characters, fixed width:
    /// <code>
    /// position  1-3   supplier code (3 characters)
    /// position  4-6   paper code (3 characters, PaperType.ExternalCode)
    /// position  7-9   grammage, g/m2 (3 digits)
    /// position 10-13  height (roll width), mm (4 digits)
    /// position 14-18  weight, kg (5 digits)
    /// </code>
    /// e.g. "SUPKRA0801000" + "00750" = supplier SUP, paper KRA, 80 g/m2, 1000 mm, 750 kg.
    /// Linear metres are worked out from weight, grammage and height.
    /// </summary>
    public static class UniversalRollInformations
    {
        private const string InboundTransactionTypeSetting = "InboundTransactionTypeId";
        private const string InboundTransactionTypeCategory = "DynaConnect.UniversalRollInformations";

        /// <summary>
        /// A new, unsaved pallet for the roll (product found by paper code, grammage and height,
        /// quantity = weight), or null with the reason in error.
        /// </summary>
        public static Pallet Parse(ErpDatabaseContainer dbContext, string sscc, string productInformations,
            out string supplierCode, out string paperCode, out int grammage, out int height, out int weight, out int linearMeters, out string error)
        {
            supplierCode = null;
            paperCode = null;
            grammage = 0;
            height = 0;
            weight = 0;
            linearMeters = 0;
            error = null;

            if (string.IsNullOrWhiteSpace(sscc) || sscc.Trim().Length != 14)
            {
                error = $"Roll label '{sscc}' is not 14 characters long.";
                return null;
            }
            if (string.IsNullOrWhiteSpace(productInformations) || productInformations.Trim().Length != 18)
            {
                error = $"Product label '{productInformations}' is not 18 characters long.";
                return null;
            }
            sscc = sscc.Trim();
            productInformations = productInformations.Trim();

            supplierCode = productInformations.Substring(0, 3);
            paperCode = productInformations.Substring(3, 3);
            if (!int.TryParse(productInformations.Substring(6, 3), NumberStyles.None, CultureInfo.InvariantCulture, out grammage)
                || !int.TryParse(productInformations.Substring(9, 4), NumberStyles.None, CultureInfo.InvariantCulture, out height)
                || !int.TryParse(productInformations.Substring(13, 5), NumberStyles.None, CultureInfo.InvariantCulture, out weight)
                || grammage == 0 || height == 0)
            {
                error = $"Product label '{productInformations}': grammage, height and weight must be digits, grammage and height above zero.";
                return null;
            }
            linearMeters = (int)Math.Round(weight * 1000000m / (grammage * (decimal)height));

            if (dbContext.Pallets.Any(x => x.Sscc == sscc && !x.IsDeleted))
            {
                error = $"Roll {sscc} is already in stock.";
                return null;
            }

            string paper = paperCode;
            int rollGrammage = grammage;
            decimal rollHeight = height;
            var productId = dbContext.Products
                .Where(x => !x.IsDeleted && x.Grammage == rollGrammage && x.Dimension1 == rollHeight)
                .Where(x => x.PaperTypeProductRanges.Any(y => !y.IsDeleted && y.PaperType.ExternalCode == paper))
                .Select(x => (int?)x.Id)
                .FirstOrDefault();
            if (!productId.HasValue)
            {
                error = $"No product for paper {paperCode}, {grammage} g/m2, {height} mm.";
                return null;
            }

            return new Pallet
            {
                Sscc = sscc,
                ProductId = productId.Value,
                Quantity = weight
            };
        }

        /// <summary>The supplier's active inbound document (transaction type from the settings) in the deposit for that day.</summary>
        public static async Task<ProductTransaction> GetProductTransaction(ErpDatabaseContainer dbContext, int supplierId, int depositId, DateTime date)
        {
            int transactionTypeId = await GetSettingId(dbContext, InboundTransactionTypeCategory, InboundTransactionTypeSetting);
            DateTime day = date.Date;
            DateTime nextDay = day.AddDays(1);
            // A document added earlier in the same unsaved booking is found too.
            var added = dbContext.ProductTransactions.Local
                .FirstOrDefault(x => x.Id == 0 && !x.IsDeleted && x.SupplierId == supplierId && x.DepositId == depositId && x.TransactionTypeId == transactionTypeId && x.DocumentDate >= day && x.DocumentDate < nextDay);
            if (added != null)
            {
                return added;
            }
            return await dbContext.ProductTransactions
                .Where(x => !x.IsDeleted && x.SupplierId == supplierId && x.DepositId == depositId && x.TransactionTypeId == transactionTypeId)
                .Where(x => x.DocumentDate >= day && x.DocumentDate < nextDay)
                .Include(x => x.ProductTransactionRows)
                .FirstOrDefaultAsync();
        }

        /// <summary>A new, unsaved inbound document of the supplier for the deposit and day, in the Editing state; the caller adds it.</summary>
        public static async Task<ProductTransaction> AddProductTransaction(ErpDatabaseContainer dbContext, int supplierId, int depositId, string documentNumber, DateTime date)
        {
            return new ProductTransaction
            {
                SupplierId = supplierId,
                DepositId = depositId,
                DocumentNumber = documentNumber,
                DocumentDate = date.Date,
                IssueDate = date.Date,
                IssueDateTime = date,
                TransactionTypeId = await GetSettingId(dbContext, InboundTransactionTypeCategory, InboundTransactionTypeSetting),
                StateId = await GetSettingId(dbContext, "Advanced.ComboBoxItemsIds", "ProductTransactionStates:Editing")
            };
        }

        /// <summary>
        /// The document's active row for the product and purchase order row (0 = none), or a new
        /// empty row added to the document.
        /// </summary>
        public static async Task<ProductTransactionRow> GetProductTransactionRow(ProductTransaction productTransaction, int productId, ErpDatabaseContainer dbContext, int purchaseOrderRowId)
        {
            int? orderRowId = purchaseOrderRowId == 0 ? (int?)null : purchaseOrderRowId;
            var row = productTransaction.ProductTransactionRows
                .FirstOrDefault(x => !x.IsDeleted && x.ProductId == productId && x.PurchaseOrderRowId == orderRowId);
            if (row == null && productTransaction.Id != 0)
            {
                row = await dbContext.Set<ProductTransactionRow>()
                    .FirstOrDefaultAsync(x => x.ProductTransactionId == productTransaction.Id && !x.IsDeleted && x.ProductId == productId && x.PurchaseOrderRowId == orderRowId);
            }
            if (row == null)
            {
                row = new ProductTransactionRow
                {
                    ProductTransaction = productTransaction,
                    ProductId = productId,
                    PurchaseOrderRowId = orderRowId
                };
                productTransaction.ProductTransactionRows.Add(row);
            }
            return row;
        }

        private static async Task<int> GetSettingId(ErpDatabaseContainer dbContext, string category, string name)
        {
            var value = await dbContext.Settings
                .Where(x => !x.IsDeleted && x.Name == name && x.SettingCategory.Name == category)
                .Select(x => x.Value)
                .FirstOrDefaultAsync();
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        }
    }
}
