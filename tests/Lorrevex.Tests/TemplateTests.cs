/*
 * Checks fingerprint template storage for user 8, whom the constructor creates before each test.
 * Templates go in as raw bytes or as Base64 or hex text, and come back as bytes or Base64. The
 * enroll-data calls address a slot by number: the tests use 0 to 9 for fingers, 10 for the
 * password and 11 to delete all fingers, and slot 12 is refused when adding. Has probes one finger
 * and leaves LastError set on a miss.
 */
using System;
using System.Linq;
using Xunit;

namespace Lorrevex.Tests
{
    public class TemplateTests : Terminal
    {
        /// <summary>
        /// A 300-byte fixed pattern, where the byte cast keeps the low 8 bits of i * 7 + 1.
        /// </summary>
        static readonly byte[] Template = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray();

        public TemplateTests()
        {
            Assert.True(Sdk.SetUserInfo(1, 8, "Finn", "", 0, true));
        }

        bool Has(int finger)
        {
            // size goes in as the buffer capacity and comes back as the template length.
            byte[] data = new byte[1024];
            int size = data.Length;
            return Sdk.Z_GetUserTmp(8, finger, data, ref size);
        }

        [Fact]
        public void TemplateBytesAreWrittenReadAndDeleted()
        {
            byte[] data = new byte[1024];
            int size = data.Length;
            Assert.True(Sdk.SetUserTmp(1, 8, 2, Template, Template.Length));

            Assert.True(Sdk.Z_GetUserTmp(8, 2, data, ref size));
            // Only the first size bytes hold the template.
            Assert.Equal(Template, data.Take(size).ToArray());
            Assert.True(Sdk.DelUserTmp(1, 8, 2));
            Assert.False(Has(2));
            Assert.Equal(Zkemsdk.Z_ERROR_NO_DATA, LastError());
            Assert.False(Sdk.Z_DelUserTmp(8, 2));
        }

        [Fact]
        public void TemplateTextIsBase64OrHex()
        {
            string text = Convert.ToBase64String(Template), back = "";
            int length = 0;
            Assert.True(Sdk.SetUserTmpStr(1, 8, 0, text));
            Assert.True(Sdk.GetUserTmpStr(1, 8, 0, ref back, ref length));
            Assert.Equal(text, back);

            byte[] hex = new byte[] { 0xA1, 0xCA }.Concat(Template.Take(80)).ToArray();
            // The hex text is uppercase with the dashes removed. It reads back as Base64 of the
            // same bytes, so the read form does not depend on the written form.
            Assert.True(Sdk.SetUserTmpStr(1, 8, 1, BitConverter.ToString(hex).Replace("-", "")));
            Assert.True(Sdk.GetUserTmpStr(1, 8, 1, ref back, ref length));
            Assert.Equal(Convert.ToBase64String(hex), back);

            Assert.False(Sdk.SetUserTmpStr(1, 8, 3, "not a template!"));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
        }

        [Fact]
        public void EnrollDataAddsAFingerAndReadsItBack()
        {
            string text = Convert.ToBase64String(Template), back = "";
            int privilege = 0, password = 0;
            Sdk.SetUserTmp(1, 8, 0, Template, Template.Length);

            // Finger 0 is already taken, and the add with 0 in the fourth argument is read back
            // below from slot 1.
            Assert.True(Sdk.SetEnrollDataStr(1, 8, 1, 0, 0, text, 0));
            Assert.True(Sdk.GetEnrollDataStr(1, 8, 1, 1, ref privilege, ref back, ref password));
            Assert.Equal(text, back);

            for (int finger = 2; finger < 10; finger++)
                Sdk.SetUserTmp(1, 8, finger, Template, Template.Length);
            // Fingers 0 to 9 are all taken now, so another add fails with Z_ERROR_NO_SPACE. Slot
            // 12 is refused outright with Z_ERROR_PARAM.
            Assert.False(Sdk.SetEnrollDataStr(1, 8, 1, 0, 0, text, 0));
            Assert.Equal(Zkemsdk.Z_ERROR_NO_SPACE, LastError());
            Assert.False(Sdk.SetEnrollDataStr(1, 8, 1, 12, 0, text, 0));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
        }

        [Fact]
        public void EnrollDataSetsThePassword()
        {
            byte[] data = new byte[1024];
            int privilege = 0, password = 0, size = 0;
            Sdk.SetUserInfo(1, 8, "Finn", "9", 0, true);

            // Slot 10 carries the password as an int with no template data, replacing the "9" set
            // above.
            Assert.True(Sdk.SetEnrollData(1, 8, 1, 10, 0, null, 4321, 0));
            Assert.True(Sdk.GetEnrollData(1, 8, 1, 10, ref privilege, data, ref password, ref size));
            Assert.Equal(4321, password);

            // User 12 was never created, yet writing its password slot is enough for the read to
            // succeed.
            Assert.True(Sdk.SetEnrollData(1, 12, 1, 10, 0, null, 555, 0));
            Assert.True(Sdk.GetEnrollData(1, 12, 1, 10, ref privilege, data, ref password, ref size));
            Assert.Equal(555, password);
        }

        [Fact]
        public void DeleteEnrollDataDeletesFingersAndPassword()
        {
            byte[] data = new byte[1024];
            int privilege = 0, password = 0, size = 0;
            for (int finger = 0; finger < 3; finger++)
                Sdk.SetUserTmp(1, 8, finger, Template, Template.Length);
            Sdk.SetEnrollData(1, 8, 1, 10, 0, null, 4321, 0);

            // Slot 1 removes only finger 1 and leaves finger 0.
            Assert.True(Sdk.DeleteEnrollData(1, 8, 1, 1));
            Assert.False(Has(1));
            Assert.True(Has(0));
            Assert.True(Sdk.DeleteEnrollData(1, 8, 1, 10));
            Assert.True(Sdk.GetEnrollData(1, 8, 1, 10, ref privilege, data, ref password, ref size));
            // After slot 10 is deleted the user still reads back, with -1 as the password.
            Assert.Equal(-1, password);
            // Slot 11 removes every remaining finger, here 0 and 2.
            Assert.True(Sdk.DeleteEnrollData(1, 8, 1, 11));
            Assert.False(Has(0) || Has(2));
        }

        [Fact]
        public void RemovingTheLastFingerOrPasswordRemovesTheUser()
        {
            Sdk.SetUserTmp(1, 8, 4, Template, Template.Length);
            Sdk.SetEnrollData(1, 9, 1, 10, 0, null, 1234, 0);

            // User 8 has only finger 4 and no password, and user 9 has only a password, so each
            // delete takes the user with it.
            Assert.True(Sdk.DeleteEnrollData(1, 8, 1, 4));
            Assert.True(Sdk.DeleteEnrollData(1, 9, 1, 10));
            Assert.False(HasUser(8) || HasUser(9));
        }

        [Fact]
        public void RemovingTheLastFingerKeepsAUserWithAPassword()
        {
            // With the password "55", the user outlives the deletion of its only finger.
            Sdk.SetUserInfo(1, 8, "Finn", "55", 0, true);
            Sdk.SetUserTmp(1, 8, 2, Template, Template.Length);
            Assert.True(HasUser(8));

            Assert.True(Sdk.DeleteEnrollData(1, 8, 1, 2));
            Assert.False(Has(2));
            Assert.True(HasUser(8));
        }
    }
}
