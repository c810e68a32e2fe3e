/*
 * Checks that WMSSessionInfos.Clear resets the shared static session state: deposit, WMS type,
 * user and both permission lists.
 */
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Jalvovik.WMS.Tests
{
    public class WMSSessionInfosTests
    {
        /// <summary>
        /// Counts CleanUp calls so the test can see Clear call it on the user exactly once.
        /// </summary>
        private class RecordingUserModel : UserModel
        {
            public int CleanUps;

            public override void CleanUp() => CleanUps++;
        }

        [Fact]
        public void Clear_ResetsDepositAndType_AndDisposesAndDropsTheUserAndItsPermissions()
        {
            var user = new RecordingUserModel();
            WMSSessionInfos.DepositId = 7;
            WMSSessionInfos.WMSType = WMSType.PaperRoll;
            WMSSessionInfos.UserModel = user;
            // The permission lists sit in private static fields, so reflection fills each with one
            // entry, giving Clear non-empty lists to drop.
            foreach (var name in new[] { "_currentUserPermissions", "_currentRolePermissions" })
            {
                typeof(WMSSessionInfos).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, new List<(string, bool, bool)> { ("Field", false, true) });
            }

            WMSSessionInfos.Clear();

            Assert.Equal(0, WMSSessionInfos.DepositId);
            Assert.Equal(WMSType.FinishedGood, WMSSessionInfos.WMSType);
            Assert.Null(WMSSessionInfos.UserModel);
            Assert.Equal(1, user.CleanUps);
            Assert.Null(WMSSessionInfos.CurrentUserPermissions);
            Assert.Null(WMSSessionInfos.CurrentRolePermissions);
        }
    }
}
