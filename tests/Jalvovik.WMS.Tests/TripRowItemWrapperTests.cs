/*
 * Checks the figures TripRowItemWrapper derives from a trip row: theoretical targets, how the
 * planned quantity compares with the loaded pallets, stock volume, the grouped pallet list and
 * when scheduled production is shown. Loaded pallets come from the row's TripRowPalletItems, stock
 * figures from the wrapper's settable properties.
 */
using ERP.Database.Views;
using Jalvovik.WMS.Models;
using System.Linq;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class TripRowItemWrapperTests
    {
        /// <summary>
        /// Builds a row holding one pallet item per given quantity.
        /// </summary>
        private static WMS_TripRowItem Row(params decimal[] palletQuantities) => new WMS_TripRowItem
        {
            TripRowPalletItems = palletQuantities.Select(q => new TripRowPalletItem { Quantity = q }).ToList()
        };

        /// <summary>
        /// Loaded pallets total 300 in 2 items. Without MustShipAllPallets the target is the 450
        /// shipping quantity and 0 UDC, since none is scheduled; with it, 300 loaded plus 200 in
        /// stock gives 500, and 2 loaded plus 3 in stock gives 5.
        /// </summary>
        [Theory]
        [InlineData(false, 450, 0)]
        [InlineData(true, 500, 5)]
        public void TheoreticalTargets_DependOnMustShipAllPallets(bool mustShipAllPallets, int expectedQuantity, int expectedUdcNumber)
        {
            var row = Row(100, 200);
            row.MustShipAllPallets = mustShipAllPallets;
            row.ShippingQuantity = 450;
            row.ScheduledUdcNumber = null;
            var wrapper = new TripRowItemWrapper(row) { StockQuantity = 200, StockUdcNumber = 3 };

            Assert.Equal(expectedQuantity, wrapper.TheoreticalQuantity);
            Assert.Equal(expectedUdcNumber, wrapper.TheoreticalUdcNumber);
        }

        /// <summary>
        /// Against 300 loaded: a plan of 300 is perfect, 400 leaves the row with fewer pallets than
        /// planned and 250 with more.
        /// </summary>
        [Theory]
        [InlineData(300, true, false, false)]
        [InlineData(400, false, true, false)]
        [InlineData(250, false, false, true)]
        public void PalletFlags_CompareThePlannedQuantityWithTheLoadedPallets(int shippingQuantity, bool perfect, bool less, bool more)
        {
            var row = Row(100, 200);
            row.ShippingQuantity = shippingQuantity;
            var wrapper = new TripRowItemWrapper(row);

            Assert.Equal(perfect, wrapper.HasPerfectPallets);
            Assert.Equal(less, wrapper.HasLessPallets);
            Assert.Equal(more, wrapper.HasMorePallets);
        }

        /// <summary>
        /// PalletM3 1.5 times StockUdcNumber 4 gives 6; without it, FluteM3 2.0 times StockQuantity
        /// 10 gives 20; with neither the volume is 0.
        /// </summary>
        [Theory]
        [InlineData(1.5, 2.0, 6.0)]
        [InlineData(null, 2.0, 20.0)]
        [InlineData(null, null, 0.0)]
        public void StockM3Quantity_PrefersPalletM3ThenFluteM3(double? palletM3, double? fluteM3, double expected)
        {
            var row = Row();
            row.PalletM3 = (decimal?)palletM3;
            row.FluteM3 = (decimal?)fluteM3;
            var wrapper = new TripRowItemWrapper(row) { StockUdcNumber = 4, StockQuantity = 10 };

            Assert.Equal((decimal)expected, wrapper.StockM3Quantity);
        }

        [Fact]
        public void PalletsPerQuantityToString_ListsQuantitiesMostFrequentFirst()
        {
            var wrapper = new TripRowItemWrapper(Row(30, 50, 50));

            // Each group reads quantity, " x ", count and five spaces.
            Assert.Equal("50 x 2     30 x 1     ", wrapper.PalletsPerQuantityToString);
        }

        [Fact]
        public void PalletsPerQuantityToString_KeepsQuantitiesThatRoundAlikeApart()
        {
            var wrapper = new TripRowItemWrapper(Row(11.6m, 12.4m, 12.4m));

            Assert.Equal(string.Format("{0} x 2     {1} x 1     ", 12.4m, 11.6m), wrapper.PalletsPerQuantityToString);
        }

        /// <summary>
        /// Only the first case shows it; a null LocationsString does not count as empty.
        /// </summary>
        [Theory]
        [InlineData("", true, false, true)]
        [InlineData(null, true, false, false)]
        [InlineData("", false, false, false)]
        [InlineData("", true, true, false)]
        public void ShowScheduledProduction_NeedsNoLocationsAScheduleAndNoLoadedPallet(string locations, bool scheduled, bool hasPallet, bool expected)
        {
            var row = hasPallet ? Row(10) : Row();
            row.ScheduledProduction = scheduled ? new System.DateTime(2026, 1, 1) : (System.DateTime?)null;
            var wrapper = new TripRowItemWrapper(row) { LocationsString = locations };

            Assert.Equal(expected, wrapper.ShowScheduledProduction);
        }
    }
}
