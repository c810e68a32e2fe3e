using Jalvovik.WMS.Documents;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    // The test assembly has no configuration file, so no Mongo connection string is set.
    public class UserTripDocumentTests
    {
        [Fact]
        public void WithoutMongo_NothingIsWrittenAndEveryChangeReportsFalse()
        {
            var document = new UserTripDocument { ApplicantUserId = 1, TripId = 2 };

            Assert.Null(UserTripDocument.GetCollection());
            Assert.False(UserTripDocument.Add(1, 2));
            Assert.False(UserTripDocument.Add(document));
            Assert.False(UserTripDocument.SetCompleted(document));
            Assert.False(UserTripDocument.Delete(document));
        }
    }
}
