/*
 * Checks what punches leave in a connected terminal's attendance log. Tests add punches through
 * Device, either with PunchAt, which sets the terminal clock first, or with Device.Punch at the
 * current clock. They then read the log back through the SDK, where a Read call must come before
 * the Get loop. ExtRecords is the shared reader and returns one row per record in the column order
 * noted above it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Lorrevex.Tests
{
    public class LogTests : Terminal
    {
        // user, verify mode, state, year, month, day, hour, minute, second, work code
        List<int[]> ExtRecords()
        {
            int user = 0, verify = 0, state = 0, year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0, workCode = 0, reserved = 0;
            List<int[]> records = new List<int[]>();
            // The bulk read must succeed before GetGeneralExtLogData yields rows. The loop stops
            // at the first false, so an empty log gives an empty list, and the reserved output is
            // dropped.
            Assert.True(Sdk.ReadAllGLogData(1));
            while (Sdk.GetGeneralExtLogData(1, ref user, ref verify, ref state, ref year, ref month, ref day, ref hour, ref minute, ref second, ref workCode, ref reserved))
                records.Add(new[] { user, verify, state, year, month, day, hour, minute, second, workCode });
            return records;
        }

        void PunchAt(int hour, int minute, int second, int user, int state, int verify, int workCode)
        {
            // Every punch lands on the same day and only the time of day varies.
            Assert.True(Sdk.SetDeviceTime2(1, 2026, 3, 14, hour, minute, second));
            Assert.True(Device.Punch(user, state, verify, workCode));
        }

        void PunchThree()
        {
            // The first two punches share 9:30 and differ only in seconds and user, so the order
            // check below relies on punch order when minutes tie.
            PunchAt(9, 30, 5, 1, 0, 1, 11);
            PunchAt(9, 30, 50, 2, 1, 0, 0);
            PunchAt(10, 30, 50, 1, 5, 3, 22);
        }

        [Fact]
        public void RecordsAreWalkedInOrder()
        {
            int machine = 0, user = 0, emachine = 0, verify = 0, state = 0, year = 0, month = 0, day = 0, hour = 0, minute = 0;
            PunchThree();

            // GetGeneralLogData returns no seconds or work code, so the seconds are checked
            // separately through column 8 of ExtRecords.
            Assert.True(Sdk.ReadGeneralLogData(1));
            List<int[]> records = new List<int[]>();
            while (Sdk.GetGeneralLogData(1, ref machine, ref user, ref emachine, ref verify, ref state, ref year, ref month, ref day, ref hour, ref minute))
                records.Add(new[] { user, verify, state, year, month, day, hour, minute });
            Assert.Equal(new[] { new[] { 1, 1, 0, 2026, 3, 14, 9, 30 }, new[] { 2, 0, 1, 2026, 3, 14, 9, 30 }, new[] { 1, 3, 5, 2026, 3, 14, 10, 30 } }, records);
            Assert.Equal(new[] { 5, 50, 50 }, ExtRecords().ConvertAll(r => r[8]));
        }

        [Fact]
        public async Task ManyRecordsArriveInParts()
        {
            PunchAt(8, 0, 0, 1, 0, 1, 0);
            // Users 2 to 4100 punch without setting the clock, so record 299, user 300, carries
            // the time set for user 1. These return values are not checked.
            for (int i = 2; i <= 4100; i++)
                Device.Punch(i, 0, 1, 0);
            Device.PartDelayMS = 1500; // a slow terminal; past the first 16 KB block, the last one fits one packet

            Task<List<int[]>> read = Task.Run(() => ExtRecords());
            // The read runs on a worker task, and Assert.Same fails if the 20-second delay wins
            // WhenAny.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(20000)));
            List<int[]> records = await read;
            Assert.Equal(4100, records.Count);
            Assert.Equal(new[] { 300, 1, 0, 2026, 3, 14, 8, 0, 0, 0 }, records[299]);
        }

        [Fact]
        public void ExtendedRecordsCarryWorkCodes()
        {
            // After this option and a reconnect, work codes 11 and 22 come back in column 9.
            Assert.True(Sdk.SetSysOption(1, "~ExtendFmt", "1"));
            Reconnect();
            PunchThree();

            List<int[]> records = ExtRecords();
            Assert.Equal(new[] { 1, 1, 0, 2026, 3, 14, 9, 30, 5, 11 }, records[0]);
            Assert.Equal(new[] { 1, 3, 5, 2026, 3, 14, 10, 30, 50, 22 }, records[2]);
        }

        [Fact]
        public void NoRecordMeansNoData()
        {
            int a = 0;
            Assert.True(Sdk.ReadGeneralLogData(1));
            // On an empty log the Read call still succeeds. The first Get returns false and sets
            // Z_ERROR_NO_DATA, which is what ends the walk loops. One variable takes every output.
            Assert.False(Sdk.GetGeneralLogData(1, ref a, ref a, ref a, ref a, ref a, ref a, ref a, ref a, ref a, ref a));
            Assert.Equal(Zkemsdk.Z_ERROR_NO_DATA, LastError());
        }

        [Fact]
        public void ClearedRecordsAreGone()
        {
            PunchThree();

            Assert.True(Sdk.ClearGLog(1));
            Assert.Empty(ExtRecords());
            // A new punch between the two clears gives ClearLogData a record to remove.
            Device.Punch(4, 0, 1, 0);
            Assert.True(Sdk.ClearLogData(1));
            Assert.Empty(ExtRecords());
        }

        [Fact]
        public void OperationLogIsRead()
        {
            Sdk.SetUserInfo(1, 1, "A", "", 0, true);

            Assert.True(Sdk.ReadSuperLogData(1));
            Assert.True(Sdk.ReadAllSLogData(1));
        }

        [Fact]
        public void PunchesCarryTheTimeSet()
        {
            // Z_SetTime takes no machine number, and the next punch carries exactly that time,
            // seconds included.
            Assert.True(Sdk.Z_SetTime(2027, 2, 28, 23, 59, 58));
            Device.Punch(3, 0, 1, 0);

            Assert.Equal(new[] { 3, 1, 0, 2027, 2, 28, 23, 59, 58, 0 }, ExtRecords()[0]);
        }

        [Fact]
        public void ADisabledTerminalTakesNoPunch()
        {
            Assert.True(Sdk.EnableDevice(1, false));
            // While the terminal is disabled, Punch returns false and nothing is logged. After it
            // is enabled again, one punch gives exactly one record.
            Assert.False(Device.Punch(1, 0, 1, 0));
            Assert.Empty(ExtRecords());

            Assert.True(Sdk.EnableDevice(1, true));
            Assert.True(Device.Punch(1, 0, 1, 0));
            Assert.Single(ExtRecords());
        }
    }
}
