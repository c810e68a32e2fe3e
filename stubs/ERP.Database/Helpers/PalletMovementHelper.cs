// Stand-in for ERP.Database (Helpers): builds the pallet movements and pallet-movement rows of a document.
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace ERP.Database.Helpers
{
    public static class PalletMovementHelper
    {
        /// <summary>
        /// Adds the movements of the document's pallet-movement rows, applying the pallet rules of
        /// its transaction type in Sequence order. Nothing is saved.
        /// </summary>
        public static void Build(int productTransactionId, ErpDatabaseContainer dbContext)
        {
            var productTransaction = dbContext.ProductTransactions.Include(x => x.ProductTransactionRows).First(x => x.Id == productTransactionId);
            var rules = dbContext.TransactionTypePalletRules.Where(x => x.TransactionTypeId == productTransaction.TransactionTypeId && !x.IsDeleted)
                .OrderBy(x => x.Sequence).ToList();
            foreach (var row in productTransaction.ProductTransactionRows.Where(x => x.IsPalletMovement && !x.IsDeleted && x.ProductId.HasValue).ToList())
            {
                ForceBuildPalletMovements(productTransaction, rules, new PalletMovement { ProductId = row.ProductId.Value, Quantity = row.MainQuantity }, dbContext);
            }
        }

        /// <summary>
        /// Adds one movement per rule for the product and quantity of palletMovement. Each rule names
        /// the table of the subject (the document's customer, destination, carrier or deposit) and
        /// the sign of the quantity. Rules whose subject the document lacks are skipped.
        /// </summary>
        public static void ForceBuildPalletMovements(ProductTransaction productTransaction, List<TransactionTypePalletRule> transactionTypePalletRules, PalletMovement palletMovement, ErpDatabaseContainer dbContext)
        {
            foreach (var rule in transactionTypePalletRules)
            {
                var subject = _getSubject(productTransaction, rule.TableId, dbContext);
                if (subject == null)
                    continue;

                dbContext.PalletMovements.Add(new PalletMovement
                {
                    ProductTransaction = productTransaction,
                    ProductId = palletMovement.ProductId,
                    Subject = subject,
                    Quantity = rule.Sign * palletMovement.Quantity
                });
            }
        }

        /// <summary>
        /// Adds one pallet-movement row to the document for each product with a quantity other than
        /// zero; the rows are saved with the document's context.
        /// </summary>
        public static void ForceBuildPalletMovementRows(ProductTransaction productTransaction, List<(int productId, decimal quantity)> palletMovementReturnItems, ErpDatabaseContainer dbContext)
        {
            foreach (var (productId, quantity) in palletMovementReturnItems.Where(x => x.quantity != 0))
            {
                productTransaction.ProductTransactionRows.Add(new ProductTransactionRow
                {
                    ProductId = productId,
                    MainQuantity = quantity,
                    IsPalletMovement = true
                });
            }
        }

        private static Subject _getSubject(ProductTransaction productTransaction, int tableId, ErpDatabaseContainer dbContext)
        {
            var tableName = dbContext.Tables.Where(x => x.Id == tableId).Select(x => x.Name).FirstOrDefault();
            int? recordId;
            switch (tableName)
            {
                case "Customers": recordId = productTransaction.CustomerId; break;
                case "Destinations": recordId = productTransaction.DestinationId; break;
                case "Carriers": recordId = productTransaction.CarrierId; break;
                case "Deposits": recordId = productTransaction.DepositId; break;
                default: recordId = null; break;
            }
            if (!recordId.HasValue)
                return null;

            // A subject added earlier in the same unsaved batch is found first.
            return dbContext.Subjects.Local.FirstOrDefault(x => x.TableId == tableId && x.TableRecordId == recordId.Value && !x.IsDeleted)
                ?? dbContext.Subjects.FirstOrDefault(x => x.TableId == tableId && x.TableRecordId == recordId.Value && !x.IsDeleted)
                ?? dbContext.Subjects.Add(new Subject { TableId = tableId, TableRecordId = recordId.Value });
        }
    }
}
