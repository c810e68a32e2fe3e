/*
 * Checks how a paper roll height counts its rolls, split by certification and by location, and how
 * the per-location text is cut short past sixty characters.
 */
using ERP.Database;
using Jalvovik.WMS.ViewModel.Sections.PaperRollsList;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class PaperRollHeightItemTests
    {
        /// <summary>
        /// A roll counts as certified when its pallet has a CertificationId; null means
        /// uncertified.
        /// </summary>
        private static PaperRollPalletItem Roll(string location, bool certified) =>
            new PaperRollPalletItem(new Pallet { CertificationId = certified ? 1 : (int?)null }, "P1", location);

        [Fact]
        public void Totals_SplitRollsByCertificationAndLocation()
        {
            var height = new PaperRollHeightItem(1000, new List<PaperRollPalletItem>
            {
                Roll("A1", true), Roll("B2", true), Roll("A1", true), Roll("C3", false)
            });

            Assert.Equal("x 3", height.TotalCertificationPaperRollsString);
            Assert.Equal("x 1", height.TotalNoCertificationPaperRollsString);
            // Each location is written as its name, " x ", its count and three spaces.
            Assert.Equal("A1 x 2   B2 x 1   ", height.TotalCertificationPaperRollsByLocationString);
            Assert.Equal("C3 x 1   ", height.TotalNoCertificationPaperRollsByLocationString);
        }

        [Fact]
        public void ByLocationString_PastSixtyCharacters_StopsWithDots()
        {
            var rolls = Enumerable.Range(1, 6).Select(i => Roll("LOCATION-0" + i, false)).ToList();

            var height = new PaperRollHeightItem(1000, rolls);

            // Each entry is 18 characters, so three reach 54 and the fourth passes sixty; the last
            // two are dropped and four dots replace the fourth entry's trailing spaces.
            Assert.Equal("LOCATION-01 x 1   LOCATION-02 x 1   LOCATION-03 x 1   LOCATION-04 x 1....",
                height.TotalNoCertificationPaperRollsByLocationString);
        }
    }
}
