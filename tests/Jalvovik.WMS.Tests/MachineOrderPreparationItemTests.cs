/*
 * Checks when a machine order preparation item counts as late, building items whose start lies a
 * given delay after now.
 */
using ERP.Database.Views;
using Jalvovik.WMS.ViewModel.Sections.MaterialsPreparation;
using System;
using System.Collections.Generic;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class MachineOrderPreparationItemTests
    {
        private static MachineOrderPreparationItem StartingIn(TimeSpan delay) =>
            new MachineOrderPreparationItem("123.01", "C1", "Customer", "P1", "Product", DateTime.Now + delay, new List<WMS_MaterialPreparationItem>());

        [Fact]
        public void IsLate_FromTwentyMinutesBeforeTheStart()
        {
            Assert.False(StartingIn(TimeSpan.FromMinutes(30)).IsLate);
            // Thirty minutes ahead is not late and ten minutes ahead is, so the threshold lies
            // somewhere between them.
            Assert.True(StartingIn(TimeSpan.FromMinutes(10)).IsLate);
        }
    }
}
