/*
 * Checks that a product's transfer entry totals the quantities of the pallets it groups, including
 * the case of no pallets.
 */
using ERP.Database;
using Jalvovik.WMS.ViewModel.Sections.Transfers;
using System.Collections.Generic;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class PalletToTransferItemTests
    {
        [Fact]
        public void Quantity_IsTheSumOfThePallets_AndZeroWhenEmpty()
        {
            var filled = new PalletToTransferItem("Product", new List<PalletToTransferInnerItem>
            {
                new PalletToTransferInnerItem("123.01", new Pallet { Quantity = 40 }),
                new PalletToTransferInnerItem("123.01", new Pallet { Quantity = 25.5m })
            });
            var empty = new PalletToTransferItem("Product", new List<PalletToTransferInnerItem>());

            // 40 plus 25.5 gives 65.5, and a list with no pallets gives zero rather than failing.
            Assert.Equal(65.5m, filled.PalletToTransferInnerItemsQuantity);
            Assert.Equal(0m, empty.PalletToTransferInnerItemsQuantity);
        }
    }
}
