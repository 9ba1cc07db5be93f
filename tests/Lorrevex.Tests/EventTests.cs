using System;
using System.Collections.Generic;
using Xunit;

namespace Lorrevex.Tests
{
    public class EventTests : Terminal
    {
        readonly List<string> seen = new List<string>();

        void Seen(string what)
        {
            // Handlers can add entries while the test thread is inside WaitFor, so every append
            // takes the list's lock.
            lock (seen)
                seen.Add(what);
        }

        [Fact]
        public void APunchRaisesAttendanceEvents()
        {
            Sdk.OnAttTransaction += (s, user, invalid, state, verify, y, mo, d, h, mi, se) =>
                Seen(string.Join(" ", user, invalid, state, verify, y, mo, d, h, mi, se));
            Sdk.OnAttTransactionEx += (s, user, invalid, state, verify, y, mo, d, h, mi, se, workCode) =>
                Seen(string.Join(" ", "ex", user, state, verify, se, workCode));
            Assert.True(Sdk.RegEvent(1, 1));
            // Setting the clock first fixes the punch time to 2026-05-06 07:08:09, which the
            // assertion below expects.
            Sdk.SetDeviceTime2(1, 2026, 5, 6, 7, 8, 9);

            Device.Punch(12, 1, 2, 0);
            WaitFor(() => seen.Count == 2);
            // The order is pinned: OnAttTransactionEx fires before OnAttTransaction. The plain
            // event reports invalid as 0, and the extended one reports work code 0.
            Assert.Equal(new[] { "ex 12 1 2 9 0", "12 0 1 2 2026 5 6 7 8 9" }, seen);
        }

        [Fact]
        public void WideNumbersAndWorkCodesFollowTheTerminalsOptions()
        {
            Sdk.SetSysOption(1, "~PIN2Width", "9");
            Sdk.SetSysOption(1, "WorkCode", "1");
            // The test reconnects after setting both options, so the new connection starts with
            // those options in place.
            Reconnect();
            Sdk.OnAttTransactionEx += (s, user, invalid, state, verify, y, mo, d, h, mi, se, workCode) =>
                Seen(string.Join(" ", user, state, verify, workCode));
            Sdk.RegEvent(1, 1);

            Device.Punch(70000, 3, 1, 42);
            WaitFor(() => seen.Count == 1);
            Assert.Equal(new[] { "70000 3 1 42" }, seen);
        }

        [Fact]
        public void EachEventReachesItsHandler()
        {
            Sdk.OnFinger += s => Seen("finger");
            Sdk.OnNewUser += (s, user) => Seen("new " + user);
            Sdk.OnEnrollFinger += (s, user, finger, result, length) => Seen(string.Join(" ", "enroll", user, finger, result, length));
            Sdk.OnKeyPress += (s, e) => Seen("key " + e.Key);
            Sdk.OnVerify += (s, e) => Seen("verify " + e.UserID);
            Sdk.OnFingerFeature += (s, e) => Seen("feature " + e.Score);
            Sdk.OnDoor += (s, e) => Seen("door " + e.EventType);
            Sdk.OnAlarm += (s, e) => Seen(string.Join(" ", "alarm", e.AlarmType, e.EnrollNumber, e.Verified));
            Sdk.OnHIDNum += (s, e) => Seen("card " + e.CardNumber);
            Sdk.OnWriteCard += (s, e) => Seen(string.Join(" ", "write", e.EnrollNumber, e.ActionResult, e.Length));
            Sdk.OnEmptyCard += (s, e) => Seen("empty " + e.ActionResult);
            Sdk.OnDeleteTemplate += (s, user, finger) => Seen(string.Join(" ", "delete", user, finger));
            // The mask 0xFFFF covers every event type pushed below, from 2 up to 8192.
            Assert.True(Sdk.RegEvent(1, 0xFFFF));

            Device.PushEvent(2, new byte[0]);
            Device.PushEvent(4, new byte[] { 33, 0, 0, 0 });
            // The expected result is user 44, finger 6, result 0 and length 800, where 800 comes
            // from bytes 0x20,3 read as 0x0320.
            Device.PushEvent(8, new byte[] { 0, 0, 0x20, 3, 44, 0, 6, 0 });
            Device.PushEvent(16, new byte[] { 9, 0, 0, 0 });
            Device.PushEvent(128, BitConverter.GetBytes(77));
            Device.PushEvent(256, new byte[] { 88, 0, 0, 0 });
            Device.PushEvent(512, new byte[] { 53, 0, 0, 0 });
            // Both pushes share type 512. The first is expected as door 53 and the second as door
            // 4, while the two that follow are expected as alarms.
            Device.PushEvent(512, new byte[] { 54, 0, 0, 0, 4, 0, 0, 0 });
            Device.PushEvent(512, new byte[] { 58, 0, 0, 0 });
            Device.PushEvent(512, new byte[] { 0xFF, 0xFF, 0, 0, 0, 0, 5, 0, 2, 0, 0, 0 });
            Device.PushEvent(1024, BitConverter.GetBytes(123456));
            Device.PushEvent(2048, new byte[] { 1, 0, 2, 0, 15, 0, 0, 0 });
            Device.PushEvent(4096, new byte[] { 1, 0, 0, 0 });
            Device.PushEvent(8192, new byte[] { 15, 0, 0, 0, 3 });
            // There are 14 pushes, each raising one handler, so the list is complete at 14
            // entries.
            WaitFor(() => seen.Count == 14);
            Assert.Equal(new[] { "finger", "new 33", "enroll 44 6 0 800", "key 9", "verify 77", "feature 88", "door 53", "door 4",
                "alarm 58 0 0", "alarm 2 5 2", "card 123456", "write 15 1 2", "empty 1", "delete 15 3" }, seen);
        }

        [Fact]
        public void EventsOutsideTheMaskDoNotArrive()
        {
            Sdk.OnFinger += s => Seen("finger");
            Sdk.OnKeyPress += (s, e) => Seen("key " + e.Key);
            // Only mask bit 16 is registered, so the finger event of type 2 must not reach its
            // handler.
            Assert.True(Sdk.RegEvent(1, 16));

            Device.PushEvent(2, new byte[0]);
            Device.PushEvent(16, new byte[] { 9, 0, 0, 0 });
            // The wait ends at the first entry, and the list must then hold only the key press.
            WaitFor(() => seen.Count > 0);
            Assert.Equal(new[] { "key 9" }, seen);
        }
    }
}
