using ERP.Database;
using Jalvovik.WMS.Models;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class BaseModelTests
    {
        private class RecordingModel : BaseModel<Pallet>
        {
            public bool Initialized;
            public Pallet EntitySeenByInitialize;
            public int CleanUps;

            public RecordingModel() { }

            public RecordingModel(Pallet pallet) : base(pallet) { }

            public override void InitializeModel()
            {
                Initialized = true;
                EntitySeenByInitialize = Entity;
            }

            public override void CleanUp() => CleanUps++;
        }

        [Fact]
        public void InitializeModel_RunsWithTheEntityAlreadySet_OnlyWhenAnEntityIsGiven()
        {
            var pallet = new Pallet();

            var withEntity = new RecordingModel(pallet);
            var withoutEntity = new RecordingModel();

            Assert.True(withEntity.Initialized);
            Assert.Same(pallet, withEntity.EntitySeenByInitialize);
            Assert.False(withoutEntity.Initialized);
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
