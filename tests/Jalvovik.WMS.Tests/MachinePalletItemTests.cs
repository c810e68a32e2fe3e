/*
 * Checks how MachinePalletItem derives a pallet's preparation status from its ghost, suspension
 * and preparation start values, and how it formats the production date. The date test switches the
 * thread to the invariant culture so the expected text does not depend on machine settings, and
 * restores the old culture afterwards.
 */
using ERP.Database;
using ERP.Domain.Helpers;
using Jalvovik.WMS.ViewModel.Sections.FreshPallets;
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class MachinePalletItemTests
    {
        /// <summary>
        /// Ghost production wins over everything; otherwise a suspended inbound row gives Reserved
        /// once preparation has started and Available before it, and an unsuspended row with
        /// preparation started gives Working.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, PalletPreparationStatus.GhostProduced)]
        [InlineData(false, true, true, PalletPreparationStatus.Reserved)]
        [InlineData(false, true, false, PalletPreparationStatus.Available)]
        [InlineData(false, false, true, PalletPreparationStatus.Working)]
        public void Status_FollowsGhostThenSuspensionThenPreparationStart(bool ghostProduced, bool suspended, bool preparationStarted, PalletPreparationStatus expected)
        {
            var pallet = new Pallet
            {
                IsGhostProduced = ghostProduced,
                PreparationStart = preparationStarted ? DateTime.Now : (DateTime?)null,
                InboundProductTransactionRow = new ProductTransactionRow { IsSuspended = suspended }
            };

            Assert.Equal(expected, new MachinePalletItem(pallet).Status);
        }

        [Fact]
        public void PalletProductionDate_ShowsTheHourOnly_AndIsEmptyWithoutADate()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var produced = new MachinePalletItem(new Pallet { ProductionDateTime = new DateTime(2026, 3, 5, 14, 37, 0) });
                var notProduced = new MachinePalletItem(new Pallet { ProductionDateTime = null });

                // 14:37 shows as 14:00: the minutes are dropped and only the hour is kept.
                Assert.Equal("05/03/2026 14:00", produced.PalletProductionDate);
                Assert.Equal(string.Empty, notProduced.PalletProductionDate);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
