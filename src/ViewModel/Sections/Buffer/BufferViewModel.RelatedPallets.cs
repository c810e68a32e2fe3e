/*
 * Builds, for one pallet, a list of groups of other pallets in the session's current deposit that
 * share something with it: the same production order row, customer reference, product, customer or
 * trip. Each category is one query over dbContext.Pallets that skips downloaded and deleted
 * pallets and the pallet itself. The query groups the matches by deposit location and projects a
 * count and a summed quantity for each group, which are then mapped to RelatedPalletInformation
 * entries. Categories run in a fixed order and append to one collection. Ids already collected are
 * excluded from later categories at two fixed points, so the order decides which group a pallet is
 * listed under.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;
using ERP.Domain.Utilities.MathExtensions;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel : BaseViewModel
    {
        /// <summary>
        /// Only reads through the supplied context and never saves. The result is empty when no
        /// category applies or none finds matches.
        /// </summary>
        async Task<List<RelatedPalletInformation>> GetRelatedPalletsAsync(Pallet pallet, ErpDatabaseContainer dbContext)
        {
            var collection = new List<RelatedPalletInformation>();
            // The pallet's trip comes from its first non-deleted trip row link, with no ordering,
            // so a pallet linked to several trips gets whichever row the database returns first.
            // Null means the trip category is skipped.
            var trip = await dbContext.TripRowPallets.Where(x => !x.IsDeleted && x.PalletId == pallet.Id).Select(x => x.TripRow.Trip).FirstOrDefaultAsync();
            // Copied into a local so every query captures the session's deposit as a plain value
            // rather than reading the session inside the expression tree.
            int depositId = WMSSessionInfos.DepositId;
            // Same-order category: other pallets on exactly the same production order row.
            if (!pallet.ProductionOrderRowId.IsNullOrZero())
            {
                var rows = await (from x in dbContext.Pallets
                            where
                            !x.HasBeenDownloaded
                            && !x.IsDeleted
                            && x.DepositLocation.DepositId == depositId
                            && x.ProductionOrderRowId == pallet.ProductionOrderRowId
                            && x.Id != pallet.Id
                            group x by x.DepositLocationId into x
                            select new
                            {
                                // Location, order and row come from the group's first member.
                                // Every member shares the same location and order row, so any
                                // member gives the same values.
                                PalletIds = x.Select(y => y.Id),
                                Location = x.FirstOrDefault().DepositLocation.Code,
                                Order = x.FirstOrDefault().ProductionOrderRow != null ? x.FirstOrDefault().ProductionOrderRow.Order.DocumentNumber : string.Empty,
                                RowNumber = x.FirstOrDefault().ProductionOrderRow != null ? x.FirstOrDefault().ProductionOrderRow.RowNumber + 1 : 0,
                                Pallets = x.Count(),
                                Quantity = x.Sum(y => y.Quantity)
                            }).ToListAsync();

                // Description joins the document number and the one-based row number padded to two
                // digits. For example, RowNumber 4 on order A12 gives "A12.05", and with no order
                // row it would read ".00".
                var related = rows.Select(x => new RelatedPalletInformation
                {
                    PalletIds = x.PalletIds.ToList(),
                    Type = PalletInformationType.SameOrder,
                    Location = x.Location,
                    Description = $"{x.Order}.{x.RowNumber:00}",
                    Pallets = x.Pallets,
                    Quantity = x.Quantity
                }).ToList();

                collection.AddRange(related);
            }

            // When the active license's customer company code equals this fixed value, only the
            // same-order groups are returned and every later category is skipped.
            if (ERP.Domain.ProductActivator.GetActiveLicenseData<string>(@"Customer.CompanyCode") == @"LANDEBEX")
                return collection;

            // Holds the ids already listed as same-order; the next three categories exclude them
            // through an SQL IN list. They do not exclude one another's ids, so one pallet can
            // appear under customer reference, product and customer at once.
            var palletIds = collection.SelectMany(x => x.PalletIds).ToList();

            // The customer-reference category needs a loaded order row with a non-empty reference.
            // It matches pallets whose order row has both the same customer and the same
            // reference.
            if (pallet.ProductionOrderRow != null && !string.IsNullOrEmpty(pallet.ProductionOrderRow.CustomerReference))
            {
                var rows = await (from x in dbContext.Pallets
                                  where
                                  !x.HasBeenDownloaded
                                  && !x.IsDeleted
                                  && x.DepositLocation.DepositId == depositId
                                  && x.ProductionOrderRowId != null
                                  && x.ProductionOrderRow.Order.CustomerId == pallet.ProductionOrderRow.Order.CustomerId
                                  && x.ProductionOrderRow.CustomerReference == pallet.ProductionOrderRow.CustomerReference
                                  && x.Id != pallet.Id
                                  && !palletIds.Contains(x.Id)
                                  group x by new
                                  {
                                      // Grouping also by order row splits one location into
                                      // several groups when different order rows share the
                                      // reference, so each group can show its own order and row.
                                      x.DepositLocationId,
                                      x.ProductionOrderRowId,
                                  } into x
                                  select new
                                  {
                                      PalletIds = x.Select(y => y.Id),
                                      Location = x.FirstOrDefault().DepositLocation.Code,
                                      Order = x.FirstOrDefault().ProductionOrderRow.Order.DocumentNumber,
                                      RowNumber = x.FirstOrDefault().ProductionOrderRow.RowNumber + 1,
                                      CustomerReference = x.FirstOrDefault().ProductionOrderRow.CustomerReference,
                                      Pallets = x.Count(),
                                      Quantity = x.Sum(y => y.Quantity)
                                  }).ToListAsync();

                // Here the reference becomes the short Description, while the formatted order and
                // one-based row go to FullDescription.
                var related = rows.Select(x => new RelatedPalletInformation
                {
                    PalletIds = x.PalletIds.ToList(),
                    Type = PalletInformationType.SameCustomerReference,
                    Location = x.Location,
                    Description = x.CustomerReference,
                    FullDescription = $"{x.Order}.{x.RowNumber:00}",
                    Pallets = x.Pallets,
                    Quantity = x.Quantity
                }).ToList();

                collection.AddRange(related);
            }

            // Same-product category, grouped only by location, so pallets from different orders at
            // one location are merged.
            if (!pallet.ProductId.IsNullOrZero())
            {
                var rows = await (from x in dbContext.Pallets
                                  where
                                  !x.HasBeenDownloaded
                                  && !x.IsDeleted
                                  && x.DepositLocation.DepositId == depositId
                                  && x.ProductId == pallet.ProductId
                                  && x.Id != pallet.Id
                                  && !palletIds.Contains(x.Id)
                                  group x by new
                                  {
                                      x.DepositLocationId,
                                  } into x
                                  select new
                                  {
                                      PalletIds = x.Select(y => y.Id),
                                      Location = x.FirstOrDefault().DepositLocation.Code,
                                      Product = x.FirstOrDefault().Product.Code,
                                      CustomerReference = x.FirstOrDefault().ProductionOrderRow.CustomerReference,
                                      Pallets = x.Count(),
                                      Quantity = x.Sum(y => y.Quantity)
                                  }).ToListAsync();

                // Description holds the product code taken from the group's first pallet, which
                // all members share.
                var related = rows.Select(x => new RelatedPalletInformation
                {
                    PalletIds = x.PalletIds.ToList(),
                    Type = PalletInformationType.SameProduct,
                    Location = x.Location,
                    Description = x.Product,
                    Pallets = x.Pallets,
                    Quantity = x.Quantity
                }).ToList();

                collection.AddRange(related);
            }

            // Same-customer category: needs both an order row and a non-zero customer on that
            // row's order.
            if (!pallet.ProductionOrderRowId.IsNullOrZero() && !pallet.ProductionOrderRow.Order.CustomerId.IsNullOrZero())
            {
                // Pallets without an order row never satisfy the customer comparison, so only
                // pallets tied to a customer order are grouped here.
                var rows = await (from x in dbContext.Pallets
                                  where
                                  !x.HasBeenDownloaded
                                  && !x.IsDeleted
                                  && x.DepositLocation.DepositId == depositId
                                  && x.ProductionOrderRow.Order.CustomerId == pallet.ProductionOrderRow.Order.CustomerId
                                  && x.Id != pallet.Id
                                  && !palletIds.Contains(x.Id)
                                  group x by new
                                  {
                                      x.DepositLocationId,
                                  } into x
                                  select new
                                  {
                                      PalletIds = x.Select(y => y.Id),
                                      Location = x.FirstOrDefault().DepositLocation.Code,
                                      Customer = x.FirstOrDefault().ProductionOrderRow.Order.Customer.Code,
                                      Pallets = x.Count(),
                                      Quantity = x.Sum(y => y.Quantity)
                                  }).ToListAsync();

                var related = rows.Select(x => new RelatedPalletInformation
                {
                    PalletIds = x.PalletIds.ToList(),
                    Type = PalletInformationType.SameCustomer,
                    Location = x.Location,
                    Description = x.Customer,
                    Pallets = x.Pallets,
                    Quantity = x.Quantity
                }).ToList();

                collection.AddRange(related);
            }

            // The trip category runs last and only when a trip link was found for the pallet.
            if (trip != null)
            {
                // Recomputed from everything collected so far, so pallets already listed in any
                // earlier category are left out of the trip groups.
                palletIds = collection.SelectMany(x => x.PalletIds).ToList();

                var rows = await (from x in dbContext.Pallets
                            where
                            !x.HasBeenDownloaded
                            && !x.IsDeleted
                            && x.DepositLocation.DepositId == depositId
                            && dbContext.TripRowPallets.Where(y => y.PalletId == x.Id && !y.IsDeleted).Select(z => z.TripRow.TripId).FirstOrDefault() == trip.Id
                            && x.Id != pallet.Id
                            && !palletIds.Contains(x.Id)
                            group x by x.DepositLocationId into x
                            select new
                            {
                                PalletIds = x.Select(y => y.Id),
                                Location = x.FirstOrDefault().DepositLocation.Code,
                                Trip = trip.DocumentNumber,
                                Pallets = x.Count(),
                                Quantity = x.Sum(y => y.Quantity)
                            }).ToListAsync();

                var related = rows.Select(x => new RelatedPalletInformation
                {
                    PalletIds = x.PalletIds.ToList(),
                    Type = PalletInformationType.SameTrip,
                    Location = x.Location,
                    Description = x.Trip,
                    Pallets = x.Pallets,
                    Quantity = x.Quantity
                }).ToList();

                collection.AddRange(related);
            }

            // Groups come back in category order: same order, customer reference, product,
            // customer, trip. Within a category they keep the order the database returned them in.
            return collection;
        }
    }
}
