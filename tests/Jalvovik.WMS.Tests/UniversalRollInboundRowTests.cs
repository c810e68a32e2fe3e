/*
 * Checks how much an inbound roll row's linked purchase order row still awaits: zero with no
 * linked row, otherwise 10 ordered minus 4 delivered gives 6.
 */
using ERP.Database.DynaSearchs;
using Jalvovik.WMS.ViewModels.Inventory;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class UniversalRollInboundRowTests
    {
        [Fact]
        public void MissingPurchaseOrderRowDelivered_IsWhatTheLinkedRowStillAwaits()
        {
            var row = new UniversalRollInboundRow();
            Assert.Equal(0m, row.MissingPurchaseOrderRowDelivered);

            row.PurchaseOrderRow = new PurchaseOrderRowDynaSearchItem { MainQuantity = 10, Delivered = 4 };
            Assert.Equal(6m, row.MissingPurchaseOrderRowDelivered);
        }
    }
}
