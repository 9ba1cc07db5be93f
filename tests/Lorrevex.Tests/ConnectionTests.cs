/*
 * Checks the connect and disconnect events and shows that calls made before connecting fail with
 * Z_ERROR_NOT_INIT.
 */
using Xunit;

namespace Lorrevex.Tests
{
    public class ConnectionTests : Terminal
    {
        /// <summary>
        /// base(false) is used because these tests expect Sdk to start unconnected and to connect
        /// on its own.
        /// </summary>
        public ConnectionTests() : base(false) { }

        [Fact]
        public void ConnectAndDisconnectRaiseTheirEvents()
        {
            int connected = 0, disconnected = 0;
            // Each handler counts its calls, so the assertions below show that each event is
            // raised exactly once.
            Sdk.OnConnected += s => connected++;
            Sdk.OnDisConnected += s => disconnected++;

            Assert.True(Sdk.Connect_Net("127.0.0.1", Device.Port));
            Assert.Equal(1, connected);
            Assert.True(Sdk.Disconnect());
            Assert.Equal(1, disconnected);
        }

        [Fact]
        public void CallsBeforeConnectingFailWithNotConnected()
        {
            string version = "";
            Assert.False(Sdk.GetFirmwareVersion(1, ref version));
            Assert.Equal(Zkemsdk.Z_ERROR_NOT_INIT, LastError());
            Assert.False(Sdk.SetUnlockGroups(1, "1"));
            Assert.Equal(Zkemsdk.Z_ERROR_NOT_INIT, LastError());
            Assert.False(Sdk.ReadSuperLogData(1));
            Assert.Equal(Zkemsdk.Z_ERROR_NOT_INIT, LastError());
        }
    }
}
