/*
 * Checks that GetDocument returns null for the arguments 1 and 2 in the default test setup.
 */
using Jalvovik.WMS.Documents;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class UserTripDocumentTests
    {
        [Fact]
        public void GetDocument_WithNoMongoConfigured_ReturnsNull()
        {
            Assert.Null(UserTripDocument.GetDocument(1, 2));
        }
    }
}
