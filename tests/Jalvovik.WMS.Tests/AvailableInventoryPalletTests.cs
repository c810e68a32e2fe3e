using ERP.Database;
using Jalvovik.WMS.ViewModels.Inventory;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class AvailableInventoryPalletTests
    {
        [Fact]
        public void OrderFullName_ShowsTheRowNumberOneBased_AndIsEmptyWithoutOrder()
        {
            var withOrder = new AvailableInventoryPallet(1, "S1", null, null, new ProductionOrderRow { RowNumber = 0 }, new Order { DocumentNumber = "A12" });
            var withoutOrder = new AvailableInventoryPallet(2, "S2", null, null, null, null);

            // DocumentNumber A12 with RowNumber 0 gives A12 and 0 + 1, so A12.1.
            Assert.Equal("A12.1", withOrder.OrderFullName);
            Assert.Equal(string.Empty, withoutOrder.OrderFullName);
        }
    }
}
