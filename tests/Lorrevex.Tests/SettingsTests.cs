/*
 * Checks the terminal's identity, status counts and settings over the connection that Terminal
 * opens. Most tests write a value, read it back, and then check that bad input fails with a
 * specific LastError code. Returned strings are compared after Text trims their trailing NUL
 * characters.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Lorrevex.Tests
{
    public class SettingsTests : Terminal
    {
        [Fact]
        public void IdentityIsTheTerminals()
        {
            string version = "", serial = "", mac = "", ip = "";
            Assert.True(Sdk.GetFirmwareVersion(1, ref version));
            Assert.StartsWith("Ver 6.60", Text(version));
            Assert.True(Sdk.GetSerialNumber(1, ref serial));
            Assert.Equal("LRX2026120001", Text(serial));
            Assert.True(Sdk.GetDeviceMAC(1, ref mac));
            Assert.Equal("02:00:4c:52:58:01", Text(mac));

            // The new address can be read back in the same session right after it is set.
            Assert.True(Sdk.SetDeviceIP(1, "127.0.0.9"));
            Assert.True(Sdk.GetIPAddress(1, ref ip));
            Assert.Equal("127.0.0.9", Text(ip));
        }

        [Fact]
        public void StatusCountsWhatTheTerminalHolds()
        {
            int value = 0;
            Sdk.SetUserInfo(1, 1, "Boss", "12", 3, true);
            Sdk.SetUserInfo(1, 2, "Staff", "", 0, true);
            Sdk.SetUserTmp(1, 2, 0, new byte[] { 1, 2, 3 }, 3);
            Device.Punch(2, 0, 1, 0);

            int[] expected = { 1, 2, 1, 1, 3, 1 };
            // Each status item from S_AdminCount to S_GLogCount is compared with expected[item -
            // 1], so the table must follow the item numbering. Items 0 and 21 fall outside the
            // accepted range and fail with Z_ERROR_PARAM.
            for (int item = Zkemsdk.S_AdminCount; item <= Zkemsdk.S_GLogCount; item++)
            {
                Assert.True(Sdk.GetDeviceStatus(1, item, ref value));
                Assert.Equal(expected[item - 1], value);
            }
            Assert.False(Sdk.GetDeviceStatus(1, 0, ref value));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
            Assert.False(Sdk.GetDeviceStatus(1, 21, ref value));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
        }

        [Theory]
        [InlineData(Zkemsdk.I_Language, Zkemsdk.IL_English)]
        [InlineData(Zkemsdk.I_BaudRate, Zkemsdk.IB_19200)]
        [InlineData(Zkemsdk.I_MThreshold, 15)]
        public void DeviceInfoComesBackAsSet(int item, int value)
        {
            int back = -1;
            // Before any set, the Z_ read of the item fails with Z_ERROR_IO, so the later success
            // shows that the value came from SetDeviceInfo.
            Assert.False(Sdk.Z_GetDeviceInfo(item, ref back));
            Assert.Equal(Zkemsdk.Z_ERROR_IO, LastError());
            Assert.True(Sdk.SetDeviceInfo(1, item, value));
            Assert.True(Sdk.Z_GetDeviceInfo(item, ref back));
            Assert.Equal(value, back);
        }

        [Fact]
        public void SystemOptionsComeBackAsSet()
        {
            string value = "";
            Assert.True(Sdk.SetSysOption(1, "Volume", "67"));
            Assert.True(Sdk.GetSysOption(1, "Volume", ref value));
            Assert.Equal("67", Text(value));
            Assert.True(Sdk.SetSysOption(1, "~RingTone", "10"));
            // The Z_ variant takes no machine number and takes the option name as bytes in the
            // system default encoding.
            Assert.True(Sdk.Z_GetSysOption(System.Text.Encoding.Default.GetBytes("~RingTone"), ref value));
            Assert.Equal("10", Text(value));

            // An empty value is refused with Z_ERROR_PARAM. An unknown option name fails with
            // Z_ERROR_IO, not with a parameter error.
            Assert.False(Sdk.SetSysOption(1, "Volume", ""));
            Assert.Equal(Zkemsdk.Z_ERROR_PARAM, LastError());
            Assert.False(Sdk.GetSysOption(1, "NoSuchOption", ref value));
            Assert.Equal(Zkemsdk.Z_ERROR_IO, LastError());
        }

        [Fact]
        public void RestartEndsTheSessionAndConnectWorksAgain()
        {
            Assert.True(Sdk.RestartDevice(1));
            // After a restart the session is gone, and calls fail with Z_ERROR_NOT_INIT until
            // Reconnect opens a new one.
            Assert.False(Sdk.RefreshData(1));
            Assert.Equal(Zkemsdk.Z_ERROR_NOT_INIT, LastError());

            Reconnect();
            Assert.True(Sdk.RefreshData(1));
            Assert.True(Sdk.Z_RefreshData());
        }

        [Fact]
        public void LanguageNamesAreKept()
        {
            string name = "";
            Assert.True(Sdk.SetLanguageByID(1, 3, "Deutsch"));
            Assert.True(Sdk.ReadLanguageByID(1, 3, ref name));
            Assert.Equal("Deutsch", Text(name));
            // Only ID 3 was written, so reading ID 4 fails.
            Assert.False(Sdk.ReadLanguageByID(1, 4, ref name));
        }

        [Fact]
        public void FirmwareIsUploaded()
        {
            // Five thousand patterned bytes go through a temporary file because UpdateFirmware
            // takes a path. Device.Firmware must then match them byte for byte.
            byte[] image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13 + 5)).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);

            Assert.True(Sdk.UpdateFirmware(file));
            Assert.Equal(image, Device.Firmware);
            File.Delete(file);
        }
    }
}
