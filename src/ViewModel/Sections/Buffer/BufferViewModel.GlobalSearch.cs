/*
 * Looks up pallets from the text in GlobalSearch and groups the pallets related to it by storage
 * location. The text is read as an order document number with a row, as a bare document number,
 * or, when it equals an undeleted product code or description, as a product. One matching pallet
 * is loaded as an anchor. The pallets that share its order row, or for products its product with
 * no order row, are then counted and summed per location and product group within the session's
 * deposit. Both queries use one short-lived database context, and the grouped query runs only
 * after the anchor pallet is found.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using ERP.Domain;
using ERP.Database;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel : BaseViewModel
    {
        /// <summary>
        /// Returns an empty list when the input cannot be parsed, names more than one order row, or
        /// matches no pallet.
        /// </summary>
        private async Task<List<RelatedPalletInformation>> SearchPallets()
        {
            using (ErpDatabaseContainer context = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                // Matches nothing unless a branch below replaces it.
                Expression<Func<Pallet, bool>> orderPredicate = x => false;

                var palletInformationType = PalletInformationType.SameOrder;
                if (GlobalSearch.Contains('.'))
                {
                    var searchParts = GlobalSearch.Split('.').ToList();

                    if (string.IsNullOrEmpty(searchParts[0]) || string.IsNullOrEmpty(searchParts[1]) || !int.TryParse(searchParts[1], out var typedRowNumber))
                    {
                        return new List<RelatedPalletInformation>();
                    }

                    var orderDocNumber = searchParts[0];
                    // Row numbers are stored zero-based while users type them one-based, so
                    // "4711.3" looks for stored row 2. A non-numeric part after the dot gives an
                    // empty result, and anything after a second dot is ignored.
                    var orderRowNumber = typedRowNumber - 1;
                    orderPredicate = x =>
                        x.ProductionOrderRow.Order.DocumentNumber == orderDocNumber &&
                        x.ProductionOrderRow.RowNumber == orderRowNumber;
                }
                else if (GlobalSearch.Length > 2)
                {
                    // Without a dot the last two characters are read as the typed row, so "471103"
                    // means document "4711" and stored row 2.
                    var docNumber = GlobalSearch.Substring(0, GlobalSearch.Length - 2);
                    int.TryParse(GlobalSearch.Substring(GlobalSearch.Length - 2, 2), out var rowNumber);
                    var matchingOrderRows = context.ProductionOrderRows.Where(x =>
                        x.Order.DocumentNumber == docNumber && x.RowNumber == rowNumber - 1 && !x.IsDeleted);
                    // The split is kept only when that document and row exist undeleted; otherwise
                    // the whole text is tried as a document number.
                    if (matchingOrderRows.Any())
                    {
                        orderPredicate =
                            x => x.ProductionOrderRow.Order.DocumentNumber == docNumber &&
                                 x.ProductionOrderRow.RowNumber == rowNumber - 1;
                    }
                    else
                    {
                        // A document with more than one undeleted row cannot name a single row, so
                        // the search returns nothing rather than pick one.
                        if (context.ProductionOrderRows.Where(x =>
                                x.Order.DocumentNumber == GlobalSearch && !x.IsDeleted).Count() > 1)
                        {
                            return new List<RelatedPalletInformation>();
                        }

                        orderPredicate =
                            x => x.ProductionOrderRow.Order.DocumentNumber == GlobalSearch;
                    }
                }
                else
                {
                    // Short inputs of one or two characters skip row parsing and are checked only
                    // as a whole document number.
                    if (context.ProductionOrderRows.Where(x =>
                            x.Order.DocumentNumber == GlobalSearch && !x.IsDeleted).Count() > 1)
                    {
                        return new List<RelatedPalletInformation>();
                    }

                    orderPredicate =
                        x => x.ProductionOrderRow.Order.DocumentNumber == GlobalSearch;
                }

                // A product match replaces any order predicate built above, even when the text
                // also parsed as an order.
                if (context.Products.Where(x => !x.IsDeleted).Where(x =>
                        x.Code == GlobalSearch ||
                        x.Description1 == GlobalSearch).AsNoTracking().Any())
                {
                    palletInformationType = PalletInformationType.SameProduct;
                    orderPredicate =
                        x => x.Product.Code == GlobalSearch ||
                             x.Product.Description1 == GlobalSearch;
                }

                
                // Only the first matching pallet is used, and its order row or product decides
                // which pallets count as related.
                var pallet = await context.Pallets.Where(x => !x.HasBeenDownloaded && !x.IsDeleted && !x.InboundProductTransactionRow.IsSuspended)
                    .Where(orderPredicate).Include(x => x.Product).Include(x => x.ProductionOrderRow.Order)
                    .FirstOrDefaultAsync();

                if (pallet == null)
                {
                    return new List<RelatedPalletInformation>();
                }

                // In order mode, related pallets share the anchor's order row, even if the anchor
                // was found by document number alone.
                Expression<Func<Pallet, bool>> palletPredicate =
                    x => x.ProductionOrderRowId == pallet.ProductionOrderRowId;

                if (palletInformationType == PalletInformationType.SameProduct)
                {
                    // In product mode only pallets not tied to any order row are gathered.
                    palletPredicate = x => x.ProductId == pallet.ProductId &&
                                           x.ProductionOrderRowId == null;
                }

                // Set only after a pallet was found, so a failed search keeps the previous value.
                LastPalletSscc = GlobalSearch;
                var relatedPalletsInformation = new List<RelatedPalletInformation>();
                var depositId = WMSSessionInfos.DepositId;
                // Per-group fields come from the group's first pallet, and RowNumber is turned
                // back to one-based, or 0 when there is no order row.
                var groupedPallets = await context.Pallets.Where(x => !x.HasBeenDownloaded && !x.IsDeleted).Where(x => x.DepositLocation.DepositId == depositId).Where(palletPredicate).GroupBy(x => new { x.DepositLocationId, x.Product.ProductGroupId })
                    .Select(x => new { PalletIds = x.Select(y => y.Id), ProductGroup = x.FirstOrDefault().Product.ProductGroup, ProductId = x.FirstOrDefault().Product.Id, Product = x.FirstOrDefault().Product.Code, Location = x.FirstOrDefault().DepositLocation.Code, ProductionOrderRow = x.FirstOrDefault().ProductionOrderRow, Order = x.FirstOrDefault().ProductionOrderRow != null ? x.FirstOrDefault().ProductionOrderRow.Order.DocumentNumber : "", RowNumber = x.FirstOrDefault().ProductionOrderRow != null ? x.FirstOrDefault().ProductionOrderRow.RowNumber + 1 : 0, Pallets = x.Count(), Quantity = x.Sum(y => y.Quantity) }).ToListAsync();

                // The description is the product code, or the document and a two-digit row such as
                // "4711.03", followed by "-" and the group code when the order row's product
                // differs from the first pallet's product.
                var relatedPalletInformation = groupedPallets.Select(item => new RelatedPalletInformation
                {
                    PalletIds = item.PalletIds.ToList(),
                    Type = palletInformationType,
                    Location = item.Location,
                    Description = palletInformationType == PalletInformationType.SameProduct ? item.Product : $"{item.Order}.{item.RowNumber:00}" + (item.ProductionOrderRow != null && item.ProductionOrderRow.ProductId != item.ProductId ? "-" + item.ProductGroup.Code : string.Empty),
                    Pallets = item.Pallets,
                    Quantity = item.Quantity
                }).ToList();
                relatedPalletsInformation.AddRange(relatedPalletInformation);
                return relatedPalletsInformation;
            }
        }
    }
}
