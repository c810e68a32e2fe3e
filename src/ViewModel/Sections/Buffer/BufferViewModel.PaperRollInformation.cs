/*
 * Looks up a pallet by a scanned code and builds a PalletInformation from it, its product, its
 * paper type and the inbound document it arrived on. Only pallets that are neither downloaded nor
 * deleted match. The SSCC is tried first, then the external reference. For a partial pallet, the
 * inbound data and original quantity come from the pallet returned by _getFirstAncestor, while
 * product data and current quantity come from the scanned pallet.
 */
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using ERP.Database;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public partial class BufferViewModel : BaseViewModel
    {
        private async Task<PalletInformation> _getPalletInformation(string valueToSearch,
            ErpDatabaseContainer dbContext)
        {
            // PaperType comes from a subquery that takes the first non-deleted product range for
            // the pallet's product, so it is null when none exists.
            var pallet = await dbContext.Pallets.Where(x =>
                    x.Sscc == valueToSearch &&
                    !x.HasBeenDownloaded &&
                    !x.IsDeleted)
                .Select(x => new
                {
                    Pallet = x,
                    PaperType = dbContext.PaperTypeProductRanges
                        .Where(y => y.ProductId == x.ProductId && !y.IsDeleted).Select(y => y.PaperType)
                        .FirstOrDefault(),
                    x.Quantity,
                    IsPartial = x.FatherPalletId != null,
                    x.Product.Grammage,
                    Height = x.Product.Dimension1,
                    x.Certification
                }).FirstOrDefaultAsync();

            if (pallet == null)
            {
                // Runs only when no SSCC matched. The projection is identical, so the result fits
                // the same anonymous type.
                pallet = await dbContext.Pallets.Where(x =>
                        x.ExternalReference == valueToSearch &&
                        !x.HasBeenDownloaded &&
                        !x.IsDeleted)
                    .Select(x => new
                    {
                        Pallet = x,
                        PaperType = dbContext.PaperTypeProductRanges
                            .Where(y => y.ProductId == x.ProductId && !y.IsDeleted).Select(y => y.PaperType)
                            .FirstOrDefault(),
                        x.Quantity,
                        IsPartial = x.FatherPalletId != null,
                        x.Product.Grammage,
                        Height = x.Product.Dimension1,
                        x.Certification
                    }).FirstOrDefaultAsync();
            }

            if (pallet != null)
            {
                var sourcePallet = pallet.Pallet;

                // A pallet with a FatherPalletId is partial, so its inbound history is read from
                // an ancestor rather than from itself.
                if (pallet.IsPartial)
                {
                    sourcePallet = await _getFirstAncestor(pallet.Pallet.Id, dbContext, null);
                }

                // OriginalQuantity is the source pallet's quantity. For example, a partial pallet
                // of 40 whose ancestor holds 100 reports OriginalQuantity 100 and CurrentQuantity
                // 40.
                var information = await dbContext.Pallets.Where(x => x.Id == sourcePallet.Id).Select(x =>
                    new
                    {
                        InboundIssueDate = x.InboundProductTransactionRow.ProductTransaction.IssueDate,
                        InboundDate = x.InboundProductTransactionRow.ProductTransaction.DocumentDate,
                        InboundDocumentNumber = x.InboundProductTransactionRow.ProductTransaction.DocumentNumber,
                        Supplier = x.InboundProductTransactionRow.ProductTransaction.Supplier,
                        OriginalQuantity = x.Quantity
                    }).FirstOrDefaultAsync();

                if (information != null)
                {
                    var palletInformation = new PalletInformation
                    {
                        ProductId = pallet.Pallet.ProductId,
                        ExternalReference = pallet.Pallet.ExternalReference,
                        PaperType = pallet.PaperType,
                        CurrentQuantity = pallet.Quantity,
                        IsPartial = pallet.IsPartial
                    };

                    // A null grammage or height is reported as 0.
                    palletInformation.Grammage = pallet.Grammage ?? 0;
                    palletInformation.Height = pallet.Height ?? 0;
                    // The issue date is preferred, and the document date is used when the issue
                    // date is null.
                    palletInformation.InboundDate = information.InboundIssueDate ?? information.InboundDate;
                    palletInformation.InboundDocumentNumber = information.InboundDocumentNumber;
                    palletInformation.Supplier = information.Supplier;
                    palletInformation.OriginalQuantity = information.OriginalQuantity;
                    palletInformation.HasCertification = pallet.Pallet.CertificationId != null;
                    palletInformation.Certification = pallet.Certification;

                    return palletInformation;
                }
            }

            // Callers get an empty instance instead of null when no pallet matches or the source
            // pallet's row is not found.
            return new PalletInformation();
        }
    }
}
