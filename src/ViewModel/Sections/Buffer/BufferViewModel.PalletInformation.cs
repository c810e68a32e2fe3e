/*
 * Builds the pallet summary for the buffer view from a single database query. The pallets are
 * filtered by a caller-supplied predicate, and the first match is shaped through three chained
 * projections. That result is then copied into a PalletInformation, or null is returned when no
 * pallet matches.
 */
using ERP.Database;
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel: BaseViewModel
    {
        /// <summary>
        /// The predicate is translated to SQL by Entity Framework, so it may only use members the
        /// provider can translate; the caller owns dbContext.
        /// </summary>
        private async Task<PalletInformation> GetLastPalletInformation(ErpDatabaseContainer dbContext, Expression<Func<Pallet, bool>> expression)
        {
            // The projections pick the first undeleted Bom, the undeleted order routing with the
            // highest Sequence, and the undeleted sales order row whose SalesOrderId and RowNumber
            // equal the production order's. They then add the BOM routing with the highest
            // Sequence among undeleted components that have one, and flatten everything.
            var palletInformation = await dbContext.Pallets.Where(expression).Select(x => new
            {
                Pallet = x,
                Customer = x.ProductionOrderRow.Order.Customer,
                Bom = x.Product.Boms.Where(y => !y.IsDeleted).FirstOrDefault(),
                ProductionOrderRowRouting = x.ProductionOrderRow.ProductionOrderRowRoutings.Where(y => !y.IsDeleted).OrderByDescending(s => s.Sequence).FirstOrDefault(),
                SalesOrderRow = x.ProductionOrderRow.Order.SalesOrderRows.Where(y => y.SalesOrderId == x.ProductionOrderRow.ProductionOrderId && y.RowNumber == x.ProductionOrderRow.RowNumber && !y.IsDeleted).FirstOrDefault()
            }).Select(x => new
            {
                Customer = x.Customer,
                Pallet = x.Pallet,
                Bom = x.Bom,
                ProductionOrderRowRouting = x.ProductionOrderRowRouting,
                BomRouting = x.Bom.BomComponents.Where(b => !b.IsDeleted && b.BomRoutingId != null).OrderByDescending(b => b.BomRouting.Sequence).Select(b=>b.BomRouting).FirstOrDefault(),
                SalesOrderRow = x.SalesOrderRow
            }).Select(x => new
            {
                Bom = x.Bom,
                Customer = x.Customer,
                Product = x.Pallet.Product,
                DepositLocation = x.Pallet.DepositLocation,
                SalesOrderRow = x.SalesOrderRow,
                BomPalletType = x.BomRouting.PalletType,
                OrderPalletType = x.ProductionOrderRowRouting.PalletType,
                PalletOverallWidth = x.BomRouting.PalletOverallWidth,
                PalletOverallLength = x.BomRouting.PalletOverallLength,
                PalletOverallHeight = x.BomRouting.PalletOverallHeight
            }).FirstOrDefaultAsync();

            // A Bom Type of 1 takes the pallet type from the order routing; any other type, or no
            // Bom (null compares unequal to 1), takes it from the BOM routing. ShippingDate stays
            // null without a sales order row.
            if(palletInformation != null) return new PalletInformation
            {
                Customer = palletInformation.Customer,
                Product = palletInformation.Product,
                DepositLocation = palletInformation.DepositLocation,
                ShippingDate = palletInformation.SalesOrderRow?.ShippingDate,
                PalletType = palletInformation.Bom?.Type == 1 ? palletInformation.OrderPalletType : palletInformation.BomPalletType,
                PalletOverallWidth = palletInformation.PalletOverallWidth,
                PalletOverallLength = palletInformation.PalletOverallLength,
                PalletOverallHeight = palletInformation.PalletOverallHeight
            };

            // Reached only when the predicate matched no pallet.
            return null;
        }
    }
}
