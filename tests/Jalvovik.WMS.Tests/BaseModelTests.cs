/*
 * Checks that a BaseModel built around a Pallet runs CleanUp only once, however often it is
 * disposed.
 */
using ERP.Database;
using Jalvovik.WMS.Models;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class BaseModelTests
    {
        private class RecordingModel : BaseModel<Pallet>
        {
            /// <summary>
            /// Counts CleanUp calls so that a second run would show as 2.
            /// </summary>
            public int CleanUps;

            public RecordingModel(Pallet pallet) : base(pallet) { }

            public override void CleanUp() => CleanUps++;
        }

        [Fact]
        public void Dispose_CalledTwice_RunsCleanUpOnce()
        {
            var model = new RecordingModel(new Pallet());

            model.Dispose();
            model.Dispose();

            Assert.Equal(1, model.CleanUps);
        }
    }
}
