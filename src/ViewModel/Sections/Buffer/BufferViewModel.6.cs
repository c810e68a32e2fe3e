using ERP.Database;
using ERP.Domain;
using ERP.Domain.DomainServices;
using ERP.Domain.Printing;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public class BufferViewModel : BaseViewModel
    {
        public async Task<List<RelatedPalletInformation>> GetRelated(PalletInformation palletInformation, PalletInformationType palletInformationType, PalletInformationLocation palletInformationLocation, string productCode, PalletInformationLocation palletList, bool inUse, bool group)
        {
            using (var context = new ErpDatabaseContainer())
            {
                // pallet is read inside the query expressions, so its balances and group must be
                // reachable from this context.
                var pallet = await context.Pallet.FindAsync(palletInformation.PalletId);

                var query = context.Pallet.AsQueryable();

                // In-use means printed or sent, carrying a positive load and holding at least one
                // balance.
                if (inUse)
                    query = query.Where(item => (item.PalletPrintReport.Any() || item.PalletSend.Any()) && item.Load > 0 && item.ProductBalance.Any());

                // Group filter keeps a pallet when it has no group, is plastic, has no block
                // quantity, or its summed balance has reached the block quantity; the nullable sum
                // means a pallet with no balances is compared against null and dropped.
                if (group)
                    query = query.Where(item => item.PalletGroup == null || item.PalletGroup.PalletType == PalletType.Plastic || item.PalletGroup.BlockQuantity == null || item.PalletGroup.BlockQuantity <= item.ProductBalance.Sum(productBalance => (decimal?)productBalance.Quantity));

                // Both branches compare against the first balance of the chosen pallet only, so a
                // mixed pallet matches on one product; SameOrder additionally requires the same
                // row number and production order header, and both require the same group
                // destination.
                query = query
                  .Where(item =>
                         palletInformationType == PalletInformationType.SameProduct
                         && item.ProductBalance.Any(productBalance => productBalance.ProductId == pallet.ProductBalance.FirstOrDefault().ProductId)
                         && item.PalletGroup.DestinationId == pallet.PalletGroup.DestinationId
                         || palletInformationType == PalletInformationType.SameOrder
                         && item.ProductBalance.Any(productBalance => productBalance.RowNumber == pallet.ProductBalance.FirstOrDefault().RowNumber
                            && productBalance.ProductionOrderHeaderId == pallet.ProductBalance.FirstOrDefault().ProductionOrderHeaderId
                            && productBalance.ProductId == pallet.ProductBalance.FirstOrDefault().ProductId)
                         && item.PalletGroup.DestinationId == pallet.PalletGroup.DestinationId);

                // Pallets are grouped by their first balance's product, order row and latest send
                // location, so pallets of one product at two locations give two results; the
                // decimal? cast lets an empty balance set sum to null and fall back to 0.
                var related = await query
                  .Select(item => new
                  {
                      item.PalletId,
                      Balance = item.ProductBalance.FirstOrDefault(),
                      Location = item.PalletGroup.PalletSendLatest.LocationCode,
                      Quantity = item.ProductBalance.Sum(productBalance => (decimal?)productBalance.Quantity) ?? 0
                  })
                  .GroupBy(item => new
                  {
                      item.Balance.ProductId,
                      item.Balance.RowNumber,
                      item.Balance.ProductionOrderHeaderId,
                      item.Location
                  })
                  .Select(item => new
                  {
                      PalletIds = item.Select(itemPallet => itemPallet.PalletId),
                      ProductGroup = item.FirstOrDefault().Balance.ProductionOrderRow.Destination.DestinationsGroup.ProductGroup,
                      item.Key.ProductId,
                      Product = item.FirstOrDefault().Balance.Product.ProductCode,
                      Order = item.FirstOrDefault().Balance.ProductionOrderRow.ProductionOrderHeader.OrderNumber,
                      ProductionOrderRow = item.FirstOrDefault().Balance.ProductionOrderRow,
                      item.Key.Location,
                      item.Key.RowNumber,
                      Pallets = item.Count(),
                      Quantity = item.Sum(itemPallet => itemPallet.Quantity)
                  })
                  .ToListAsync();

                // For SameOrder the description is order and two-digit row, for example order 1234
                // row 5 gives "1234.05", with "-" and the product group code appended when the
                // row's product differs from the grouped product.
                return related
                  .Select(item => new RelatedPalletInformation
                  {
                      PalletIds = item.PalletIds.ToList(),
                      Type = palletInformationType,
                      Location = item.Location,
                      Description = palletInformationType == PalletInformationType.SameProduct ? item.Product : $"{item.Order}.{item.RowNumber:00}" + (item.ProductionOrderRow != null && item.ProductionOrderRow.ProductId != item.ProductId ? "-" + item.ProductGroup.Code : string.Empty),
                      Pallets = item.Pallets,
                      Quantity = item.Quantity
                  })
                  .ToList();
            }
        }
    }
}
