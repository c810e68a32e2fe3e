/*
 * Checks the production order label BufferPallet builds from a pallet's order row, with and
 * without an order.
 */
using ERP.Database;
using Jalvovik.WMS.ViewModel.Sections.Transfers;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class BufferPalletTests
    {
        [Fact]
        public void ProductionOrderFullName_ShowsTheRowOneBased_AndIsEmptyWithoutAnOrder()
        {
            var withOrder = new BufferPallet(new Pallet
            {
                ProductionOrderRow = new ProductionOrderRow { RowNumber = 4, Order = new Order { DocumentNumber = "123" } }
            });
            var withoutOrder = new BufferPallet(new Pallet { ProductionOrderRow = new ProductionOrderRow() });

            // RowNumber 4 yields "123.05": the document number, a dot and the row plus one, padded
            // to two digits.
            Assert.Equal("123.05", withOrder.ProductionOrderFullName);
            Assert.Equal(string.Empty, withoutOrder.ProductionOrderFullName);
        }
    }
}
