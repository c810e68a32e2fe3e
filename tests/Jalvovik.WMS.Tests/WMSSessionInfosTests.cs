using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class WMSSessionInfosTests
    {
        private class RecordingUserModel : UserModel
        {
            public int CleanUps;

            public override void CleanUp() => CleanUps++;
        }

        [Fact]
        public void Clear_ResetsDepositAndType_AndDisposesAndDropsTheUser()
        {
            var user = new RecordingUserModel();
            WMSSessionInfos.DepositId = 7;
            WMSSessionInfos.WMSType = WMSType.PaperRoll;
            WMSSessionInfos.UserModel = user;

            WMSSessionInfos.Clear();

            Assert.Equal(0, WMSSessionInfos.DepositId);
            Assert.Equal(WMSType.FinishedGood, WMSSessionInfos.WMSType);
            Assert.Null(WMSSessionInfos.UserModel);
            Assert.Equal(1, user.CleanUps);
        }
    }
}
