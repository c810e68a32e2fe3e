using ERP.Database;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
   public class BufferViewModel: BaseViewModel
    {
        /// <summary>
        /// Finds the first pallet matching the filter and gathers its related records, or returns
        /// null if none matches. Each lookup that accepts either the current or the Nxt id returns
        /// whichever row the database finds first, so the current one is not preferred.
        /// </summary>
        public async Task<PalletInformation> FindPallet(System.Linq.Expressions.Expression<Func<Pallet, bool>> expression)
        {
            using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer())
            {
                // One query builds the pallet projection with its packages. The first and last
                // package are the lowest and highest PackageId on this pallet, and each is null if
                // the pallet has no packages. Only the first match of the filter is used.
                var pallet = await dbContext.Pallet.Where(expression).Select(x => new
                {
                    NxtPackage = dbContext.Package.FirstOrDefault(z => z.PackageId == x.NxtPackageId),
                    Package = dbContext.Package.FirstOrDefault(z => z.PackageId == x.PackageId),
                    FirstPackage = dbContext.Package.OrderBy(z => z.PackageId).FirstOrDefault(z => z.PalletId == x.PalletId),
                    LastPackage = dbContext.Package.OrderByDescending(z => z.PackageId).FirstOrDefault(z => z.PalletId == x.PalletId),
                    x.NxtBomId,
                    x.BomId,
                    x.NxtSpecificationId,
                    x.SpecificationId,
                    x.NxtCustomerId,
                    x.CustomerId,
                    x.NxtSalesOrderRowId,
                    x.SalesOrderRowId,
                    x.NxtProductId,
                    x.ProductId,
                    x.NxtPalletTypeId,
                    x.PalletTypeId,
                    x.NxtDepositLocationId,
                    x.DepositLocationId,
                    x.PalletTypeSubBoxLayoutId,
                    x.PalletId
                }).FirstOrDefaultAsync();

                // The count and the two sums run synchronously. Each sum covers only package
                // transactions whose pallet transaction type is "IS" (issued) or "IP" (received).
                if (pallet != null)
                {

                    // Each lookup below is a separate query, awaited one after another on the same
                    // context. An Entity Framework context does not allow concurrent operations,
                    // so they must not be started in parallel.
                    return new PalletInformation
                    {
                        Pallet = pallet,
                        BomLookup = await dbContext.Bom.FirstOrDefaultAsync(x => x.BomId == pallet.BomId || x.BomId == pallet.NxtBomId),
                        CustomerLookup = await dbContext.Customer.FirstOrDefaultAsync(x => x.CustomerId == pallet.CustomerId || x.CustomerId == pallet.NxtCustomerId),
                        ProductLookup = await dbContext.Product.FirstOrDefaultAsync(x => x.ProductId == pallet.ProductId || x.ProductId == pallet.NxtProductId),
                        DepositLocationLookup = await dbContext.DepositLocation.FirstOrDefaultAsync(x => x.DepositLocationId == pallet.DepositLocationId || x.DepositLocationId == pallet.NxtDepositLocationId),
                        SalesOrderRowLookup = await dbContext.SalesOrderRow.FirstOrDefaultAsync(x => x.SalesOrderRowId == pallet.SalesOrderRowId || x.SalesOrderRowId == pallet.NxtSalesOrderRowId),
                        PalletTypeLookup = await dbContext.PalletType.FirstOrDefaultAsync(x => x.PalletTypeId == pallet.PalletTypeId || x.PalletTypeId == pallet.NxtPalletTypeId),
                        NxtPalletTypeLookup = await dbContext.PalletType.FirstOrDefaultAsync(x => x.PalletTypeId == pallet.NxtPalletTypeId),
                        PalletTypeSubBoxLayoutLookup = await dbContext.PalletTypeSubBoxLayout.FirstOrDefaultAsync(x => x.PalletTypeSubBoxLayoutId == pallet.PalletTypeSubBoxLayoutId),
                        PackageLookup = await dbContext.Package.OrderBy(x => x.PackageId).FirstOrDefaultAsync(x => x.PalletId == pallet.PalletId),
                        PackageCountLookup = dbContext.Package.Count(x => x.PalletId == pallet.PalletId),
                        QuantityIssuedLookup = dbContext.PackageTransaction.Where(x => x.PalletTransaction.TransactionType == "IS" && x.Package.PalletId == pallet.PalletId).Sum(x => x.TransactionQuantity),
                        QuantityReceivedLookup = dbContext.PackageTransaction.Where(x => x.PalletTransaction.TransactionType == "IP" && x.Package.PalletId == pallet.PalletId).Sum(x => x.TransactionQuantity),
                        FirstPackage = pallet.FirstPackage,
                        LastPackage = pallet.LastPackage
                    };

                }
                // Reached when the filter matches no pallet, so callers must handle a null result.
                return null;
            }
        }
    }
}
