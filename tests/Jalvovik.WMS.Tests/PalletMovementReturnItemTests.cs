/*
 * Checks that both quantity setters turn negative input into zero and that Quantity lands on the
 * wrapped PalletMovement.
 */
using ERP.Database;
using Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class PalletMovementReturnItemTests
    {
        /// <summary>
        /// Passed as double since a decimal cannot be an attribute argument; -5 becomes 0 and 7.5
        /// is kept.
        /// </summary>
        [Theory]
        [InlineData(-5, 0)]
        [InlineData(7.5, 7.5)]
        public void Quantities_ClampNegativeInputToZero(double input, double expected)
        {
            var item = new PalletMovementReturnItem { PalletMovement = new PalletMovement() };

            item.Quantity = (decimal)input;
            item.QuantityToThrowAway = (decimal)input;

            Assert.Equal((decimal)expected, item.PalletMovement.Quantity);
            Assert.Equal((decimal)expected, item.QuantityToThrowAway);
        }
    }
}
