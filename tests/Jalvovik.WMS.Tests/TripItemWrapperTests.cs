/*
 * Checks that TripItemWrapper orders a trip's rows by Sequence and sums their pallets, quantities
 * and scheduled UDC numbers.
 */
using ERP.Database.Views;
using Jalvovik.WMS.Models;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class TripItemWrapperTests
    {
        [Fact]
        public void TripRows_AreOrderedBySequence_AndTotalsAddThemUp()
        {
            // Rows are given out of sequence order so that the sort is visible.
            var trip = new WMS_TripItem
            {
                TripRowItems = new List<WMS_TripRowItem>
                {
                    new WMS_TripRowItem { Id = 2, Sequence = 2, ScheduledUdcNumber = 4, TripRowPalletItems = new List<TripRowPalletItem> { new TripRowPalletItem { Quantity = 10 } } },
                    new WMS_TripRowItem { Id = 1, Sequence = 1, ScheduledUdcNumber = null, TripRowPalletItems = new List<TripRowPalletItem> { new TripRowPalletItem { Quantity = 5 }, new TripRowPalletItem { Quantity = 2.5m } } },
                }
            };

            var wrapper = new TripItemWrapper(trip);

            Assert.Equal(new[] { 1, 2 }, wrapper.TripRows.Select(x => x.Id));
            // Three pallet items in all; the theoretical total is 4 from the second row plus 0 for
            // the first, whose ScheduledUdcNumber is null; the quantity is 10 + 5 + 2.5.
            Assert.Equal(3, wrapper.TotalUdcNumber);
            Assert.Equal(4, wrapper.TotalTheoreticalUdcNumber);
            Assert.Equal(17.5m, wrapper.TotalQuantity);
        }
    }
}
