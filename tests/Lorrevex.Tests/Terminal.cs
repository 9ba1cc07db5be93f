/*
 * Gives each test class instance its own Device and a Zkemsdk session connected to it on loopback
 * at the device's port, and test parallelization is off for the assembly. Dispose closes the
 * session only if the constructor opened one, then disposes the device. The helpers read the last
 * SDK error, probe for a user, trim trailing NUL characters from strings and poll a condition.
 */
using System;
using System.Threading;
using Lorrevex.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrevex.Tests
{
    // A stand-in terminal on a free port of 127.0.0.1 and a caller connected to it.
    public abstract class Terminal : IDisposable
    {
        protected readonly Device Device = new Device(0);
        protected readonly Zkemsdk Sdk = new Zkemsdk();
        readonly bool connected;

        protected Terminal(bool connect = true)
        {
            connected = connect;
            if (connect)
                Assert.True(Sdk.Connect_Net("127.0.0.1", Device.Port));
        }

        public void Dispose()
        {
            if (connected)
                Sdk.Disconnect();
            Device.Dispose();
        }

        protected void Reconnect()
        {
            Sdk.Disconnect();
            Assert.True(Sdk.Connect_Net("127.0.0.1", Device.Port));
        }

        protected int LastError()
        {
            int error = 0;
            Sdk.GetLastError(ref error);
            return error;
        }

        protected bool HasUser(int number)
        {
            string name = "", password = "";
            int privilege = 0;
            bool enabled = false;
            return Sdk.GetUserInfo(1, number, ref name, ref password, ref privilege, ref enabled);
        }

        protected static string Text(string s)
        {
            return s.TrimEnd('\0');
        }

        protected static void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times, 50 ms apart, and returns after about five seconds without
            // reporting whether the condition held.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(50);
        }
    }
}
