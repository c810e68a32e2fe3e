/*
 * Checks that a reservation row groups its pallets by exact quantity when listing them.
 */
using ERP.Database.Views;
using Jalvovik.WMS.Models;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class ReservationRowItemWrapperTests
    {
        [Fact]
        public void PalletsPerQuantityToString_KeepsQuantitiesThatRoundAlikeApart()
        {
            var row = new WMS_ReservationRowItem();
            foreach (var quantity in new[] { 11.6m, 12.4m, 12.4m })
            {
                row.ReservationRowPalletItems.Add(new WMS_ReservationRowPalletItem { Quantity = quantity });
            }

            // 11.6 and 12.4 would both round to 12 yet stay apart, most frequent first;
            // string.Format follows the current culture's decimal separator.
            Assert.Equal(string.Format("{0} x 2     {1} x 1     ", 12.4m, 11.6m), new ReservationRowItemWrapper(row).PalletsPerQuantityToString);
        }
    }
}
