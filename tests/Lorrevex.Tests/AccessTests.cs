using Xunit;

namespace Lorrevex.Tests
{
    public class AccessTests : Terminal
    {
        /// <summary>
        /// The test passes these 56 characters whole to SetTZInfo and expects them back unchanged.
        /// </summary>
        const string Zone = "08001200130018000800120013001800080012001300180000002359";

        /// <summary>
        /// xUnit builds a new instance for each test, so user 1 exists before every test in this
        /// class.
        /// </summary>
        public AccessTests()
        {
            Sdk.SetUserInfo(1, 1, "Dora", "", 0, true);
        }

        [Fact]
        public void TimeZonesComeBackAsSet()
        {
            string back = "";
            Assert.True(Sdk.SetTZInfo(1, 2, Zone));
            Assert.True(Sdk.GetTZInfo(1, 2, ref back));
            Assert.Equal(Zone, back);

            // Changing only the first two characters to "25" makes SetTZInfo refuse the zone with
            // Z_ERROR_PARAM.
            Assert.False(Sdk.SetTZInfo(1, 3, "25" + Zone.Substring(2)));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
        }

        [Fact]
        public void UserTimeZonesComeBackAsSet()
        {
            string back = "";
            Assert.True(Sdk.SetUserTZStr(1, 1, "1:2:3"));
            Assert.True(Sdk.GetUserTZStr(1, 1, ref back));
            Assert.Equal("1:2:3", Text(back));
            // A single group is given back padded to three colon-separated fields, so "12" reads
            // back as "12::".
            Assert.True(Sdk.SetUserTZStr(1, 1, "12"));
            Assert.True(Sdk.GetUserTZStr(1, 1, ref back));
            Assert.Equal("12::", Text(back));
        }

        [Fact]
        public void UserGroupComesBackAsSet()
        {
            int group = 0;
            Assert.True(HasUser(1));
            Assert.True(Sdk.SetUserGroup(1, 1, 3));
            // Enabling the user after setting the group must leave the group at 3.
            Assert.True(Sdk.EnableUser(1, 1, 1, 0, false));
            Assert.True(Sdk.GetUserGroup(1, 1, ref group));
            Assert.Equal(3, group);
            // User 99 was never created, so the group read fails.
            Assert.False(Sdk.GetUserGroup(1, 99, ref group));
        }

        [Fact]
        public void GroupTimeZonesComeBackAsSet()
        {
            string back = "";
            Assert.True(Sdk.SetGroupTZStr(1, 3, "4:5:6"));
            Assert.True(Sdk.GetGroupTZStr(1, 3, ref back));
            Assert.Equal("4:5:6", Text(back));
        }

        [Fact]
        public void UnlockGroupsComeBackAsSet()
        {
            string back = "";
            Assert.True(Sdk.SetUnlockGroups(1, "1:2:3"));
            Assert.True(Sdk.GetUnlockGroups(1, ref back));
            Assert.Equal("1:2:3", Text(back));
        }

        [Fact]
        public void TheDoorOpens()
        {
            Assert.True(Sdk.ACUnlock(1, 5));
            Assert.Equal(5, Device.DoorOpenedSeconds);
        }
    }
}
