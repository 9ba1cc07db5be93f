/*
 * Checks the user table of a connected terminal: writing, reading, enabling, deleting and clearing
 * users, and how user numbers are accepted. Walk lists user numbers through the read-then-get
 * loop, in which ReadAllUserID must come before GetAllUserID. Tests set users up with SetUserInfo
 * and probe them with HasUser.
 */
using System.Collections.Generic;
using Xunit;

namespace Lorrevex.Tests
{
    public class UserTests : Terminal
    {
        List<int> Walk()
        {
            int number = 0, machine = 0, backup = 0, privilege = 0, enabled = 0;
            List<int> numbers = new List<int>();
            Assert.True(Sdk.ReadAllUserID(1));
            // The loop stops at the first false, and after a full walk LastError reads
            // Z_ERROR_NO_DATA.
            while (Sdk.GetAllUserID(1, ref number, ref machine, ref backup, ref privilege, ref enabled))
                numbers.Add(number);
            return numbers;
        }

        [Fact]
        public void WrittenUsersAreReadAndWalked()
        {
            Assert.True(Sdk.SetUserInfo(1, 7, "Ann", "111", 3, true));
            // The Z_ variant takes no machine number and takes the name as a NUL-padded 8-byte
            // array. Both users then walk back in the order written.
            Assert.True(Sdk.Z_SetUserInfo(9, new byte[] { 66, 111, 98, 0, 0, 0, 0, 0 }, 0, 1, new byte[5], null, 0, 0, null));

            Assert.Equal(new[] { 7, 9 }, Walk());
            Assert.Equal(Zkemsdk.Z_ERROR_NO_DATA, LastError());
        }

        [Fact]
        public void ATableLargerThanOnePacketIsReadWhole()
        {
            // All 45 users must come back from one walk, even when the table spans more than one
            // packet.
            for (int i = 1; i <= 45; i++)
                Assert.True(Sdk.SetUserInfo(1, i, "User" + i, "", 0, true));

            Assert.Equal(45, Walk().Count);
        }

        [Fact]
        public void UserInfoComesBackAsWritten()
        {
            string name = "", password = "";
            int privilege = 0;
            bool enabled = false;
            Sdk.SetUserInfo(1, 3, "Admin", "4711", 3, true);

            Assert.True(Sdk.GetUserInfo(1, 3, ref name, ref password, ref privilege, ref enabled));
            // Name and password pass through Text before the comparison, while privilege and
            // enabled come back exactly as written.
            Assert.Equal(new object[] { "Admin", "4711", 3, true }, new object[] { Text(name), Text(password), privilege, enabled });
            Sdk.SetUserInfo(1, 4, "Clerk", "", 1, true);
            Assert.True(Sdk.GetUserInfo(1, 4, ref name, ref password, ref privilege, ref enabled));
            Assert.Equal(1, privilege);
            // A number that was never written reads back as false.
            Assert.False(Sdk.GetUserInfo(1, 5, ref name, ref password, ref privilege, ref enabled));
        }

        [Fact]
        public void EnableUserWritesTheFlag()
        {
            string name = "", password = "";
            int privilege = 0;
            bool enabled = true;
            Sdk.SetUserInfo(1, 5, "Eve", "", 0, true);

            // EnableUser changes only the flag and leaves the name as it was. An unknown user
            // number makes it return false.
            Assert.True(Sdk.EnableUser(1, 5, 1, 0, false));
            Assert.True(Sdk.GetUserInfo(1, 5, ref name, ref password, ref privilege, ref enabled));
            Assert.False(enabled);
            Assert.Equal("Eve", Text(name));

            Assert.True(Sdk.EnableUser(1, 5, 1, 0, true));
            Sdk.GetUserInfo(1, 5, ref name, ref password, ref privilege, ref enabled);
            Assert.True(enabled);
            Assert.False(Sdk.EnableUser(1, 99, 1, 0, true));
        }

        [Fact]
        public void DeletedUsersAreGone()
        {
            Sdk.SetUserInfo(1, 1, "A", "", 0, true);
            Sdk.SetUserInfo(1, 2, "B", "", 0, true);
            Sdk.SetUserInfo(1, 3, "C", "", 0, true);
            Assert.Equal(new[] { 1, 2, 3 }, Walk());

            // Z_DelUser removes user 1, and DeleteEnrollData with slot 12 removes user 3 as a
            // whole, while user 2 stays. A second delete of user 1 fails with Z_ERROR_NO_DATA.
            Assert.True(Sdk.Z_DelUser(1));
            Assert.True(Sdk.DeleteEnrollData(1, 3, 1, 12));
            Assert.False(HasUser(1) || HasUser(3));
            Assert.True(HasUser(2));
            Assert.False(Sdk.Z_DelUser(1));
            Assert.Equal(Zkemsdk.Z_ERROR_NO_DATA, LastError());
        }

        [Fact]
        public void FreeUserNumberSkipsUsedOnes()
        {
            Sdk.SetUserInfo(1, 1, "A", "", 0, true);
            Sdk.SetUserInfo(1, 2, "B", "", 0, true);
            Sdk.ReadAllUserID(1);

            // With users 1 and 2 taken, calling with 1 returns 3 and calling with 10 returns 10
            // unchanged.
            Assert.Equal(3, Sdk.QueryFreeUserID(1));
            Assert.Equal(10, Sdk.QueryFreeUserID(10));
        }

        [Fact]
        public void WideUserNumbersEachGetTheirOwnUser()
        {
            // After this option and a reconnect, six-digit numbers are accepted and each stays a
            // distinct user.
            Sdk.SetSysOption(1, "~PIN2Width", "9");
            Reconnect();

            Assert.True(Sdk.SetUserInfo(1, 123456, "Zed", "", 0, true));
            Assert.True(Sdk.SetUserInfo(1, 654321, "Yul", "", 0, true));
            Assert.Equal(new[] { 123456, 654321 }, Walk());
        }

        [Fact]
        public void VerifyStyleIsSetAndDeletedOnce()
        {
            string reserved = "";
            Sdk.SetUserInfo(1, 6, "F", "", 0, true);

            // The delete succeeds once, and the second delete through the Z_ variant fails with
            // Z_ERROR_NO_DATA.
            Assert.True(Sdk.SetUserInfoEx(1, 6, 3, ref reserved));
            Assert.True(Sdk.DeleteUserInfoEx(1, 6));
            Assert.False(Sdk.Z_DeleteUserInfoEx(6, 0));
            Assert.Equal(Zkemsdk.Z_ERROR_NO_DATA, LastError());
        }

        [Fact]
        public void ClearAdministratorsLeavesOrdinaryUsers()
        {
            string name = "", password = "";
            int privilege = 0;
            bool enabled = false;
            Sdk.SetUserInfo(1, 1, "Boss", "", 3, true);
            Sdk.SetUserInfo(1, 2, "Enroller", "", 1, true);

            // The users with privilege 3 and privilege 1 both drop to privilege 0 and stay
            // enabled, so neither is removed.
            Assert.True(Sdk.ClearAdministrators(1));
            Sdk.ReadAllUserID(1);
            foreach (int number in new[] { 1, 2 })
            {
                Assert.True(Sdk.GetUserInfo(1, number, ref name, ref password, ref privilege, ref enabled));
                Assert.Equal(0, privilege);
                Assert.True(enabled);
            }
        }

        [Fact]
        public void ClearKeeperDataLeavesNoUser()
        {
            Sdk.SetUserInfo(1, 1, "A", "", 0, true);

            // ClearKeeperData removes every user, so Walk comes back empty.
            Assert.True(Sdk.ClearKeeperData(1));
            Assert.Empty(Walk());
        }

        [Fact]
        public void TooLongAUserNumberIsRefused()
        {
            // Without the width option set, 65535 is refused with Z_ERROR_LENOVER and not written.
            Assert.False(Sdk.SetUserInfo(1, 65535, "X", "", 0, true));
            Assert.Equal(Zkemsdk.Z_ERROR_LENOVER, LastError());
        }
    }
}
