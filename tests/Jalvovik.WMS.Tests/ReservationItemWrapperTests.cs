/*
 * Checks the totals and the due-today flag that ReservationItemWrapper derives from a reservation
 * and its rows.
 */
using ERP.Database.Views;
using Jalvovik.WMS.Models;
using System;
using System.Collections.Generic;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class ReservationItemWrapperTests
    {
        /// <summary>
        /// Builds a row with one pallet item per quantity, adding to the collection the new row
        /// already holds.
        /// </summary>
        private static WMS_ReservationRowItem Row(params decimal[] palletQuantities)
        {
            var row = new WMS_ReservationRowItem();
            foreach (var quantity in palletQuantities)
            {
                row.ReservationRowPalletItems.Add(new WMS_ReservationRowPalletItem { Quantity = quantity });
            }
            return row;
        }

        [Fact]
        public void Totals_AddUpThePalletsOfEveryRow()
        {
            var reservation = new WMS_ReservationItem
            {
                ReservationRowItems = new List<WMS_ReservationRowItem> { Row(2.5m), Row(1, 3) }
            };

            var wrapper = new ReservationItemWrapper(reservation);

            // 2.5 + 1 + 3 gives 6.5, and the three pallet items across both rows give a
            // TotalUdcNumber of 3.
            Assert.Equal(6.5m, wrapper.TotalQuantity);
            Assert.Equal(3, wrapper.TotalUdcNumber);
        }

        [Fact]
        public void IsDueToday_ComparesOnlyTheDate()
        {
            // 23:00 today counts as today, while 23:59 yesterday, one minute before midnight, does
            // not.
            var today = new ReservationItemWrapper(new WMS_ReservationItem { DocumentDate = DateTime.Today.AddHours(23) });
            var yesterday = new ReservationItemWrapper(new WMS_ReservationItem { DocumentDate = DateTime.Today.AddMinutes(-1) });

            Assert.True(today.IsDueToday);
            Assert.False(yesterday.IsDueToday);
        }
    }
}
