/*
 * Checks BaseItem's life cycle with a subclass that logs every call: InitializeModel must come
 * first, and two Dispose calls must run CleanUp only once.
 */
using Jalvovik.WMS.Models;
using System.Collections.Generic;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class BaseItemTests
    {
        private class RecordingItem : BaseItem
        {
            public readonly List<string> Calls = new List<string>();

            public RecordingItem()
            {
                Calls.Add("constructor");
            }

            public override void InitializeModel() => Calls.Add("InitializeModel");

            public override void CleanUp() => Calls.Add("CleanUp");
        }

        [Fact]
        public void Dispose_CalledTwice_RunsCleanUpOnce()
        {
            var item = new RecordingItem();

            item.Dispose();
            item.Dispose();

            // InitializeModel is expected before the subclass constructor's own entry, so it must
            // run from the BaseItem constructor.
            Assert.Equal(new[] { "InitializeModel", "constructor", "CleanUp" }, item.Calls);
        }
    }
}
