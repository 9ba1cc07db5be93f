/*
 * Describes the terminal's records and event arguments as plain types. The internal classes with a
 * sequential layout mirror byte records so they can be marshalled field by field. In these
 * classes, each byte array's SizeConst fixes its length in the packed record. The public event
 * classes each hold the values of one event kind and are filled only by their constructors.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorrevex
{
    //用户记录，28 字节
    [StructLayout(LayoutKind.Sequential)]
    internal class TUser
    {
        /// <summary>
        /// The fields lie at offsets 0 (PIN), 2 (Privillege), 3–7 (Password), 8–15 (Name), 16–20
        /// (Card), 21 (Group), 22–23 (TimeZones) and 24–27 (PIN2). Every field falls on its natural
        /// alignment, so there is no padding and the record is exactly 28 bytes.
        /// </summary>
        public ushort PIN;
        public byte Privillege;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] Password = new byte[5];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Name = new byte[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] Card = new byte[5];
        public byte Group;
        public ushort TimeZones;
        public uint PIN2;
    }

    //考勤记录
    internal class TAttLog
    {
        /// <summary>
        /// Unlike TExtendAttLog, status comes before verified here, and PIN is only two bytes wide.
        /// </summary>
        public ushort PIN;
        public byte status;
        public byte verified;
        public uint time_second;
    }

    //扩展格式考勤记录
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class TExtendAttLog
    {
        /// <summary>
        /// Pack = 1 keeps time_second at offset 6 instead of padding it to 8. The record therefore
        /// takes PIN 0–3, verified 4, status 5, time_second 6–9, workcode 10–13 and reserved 14–15,
        /// which makes 16 bytes.
        /// </summary>
        public uint PIN;
        public byte verified;
        public byte status;
        public uint time_second;
        public uint workcode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] reserved = new byte[2];
    }

    //用户验证方式
    [StructLayout(LayoutKind.Sequential)]
    internal class TExtUser
    {
        /// <summary>
        /// With default packing, the two-byte PIN and the one-byte VerifyStyle are padded out to a
        /// marshalled size of 4 bytes.
        /// </summary>
        public ushort PIN;
        public byte VerifyStyle;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class SSR_TUser
    {
        public ushort PIN;
    }

    public class _IZKEMEvents_OnKeyPressEvent
    {
        public int Key;
        public _IZKEMEvents_OnKeyPressEvent(int Key) { this.Key = Key; }
    }

    public class _IZKEMEvents_OnVerifyEvent
    {
        public int UserID;
        public _IZKEMEvents_OnVerifyEvent(int UserID) { this.UserID = UserID; }
    }

    public class _IZKEMEvents_OnFingerFeatureEvent
    {
        public int Score;
        public _IZKEMEvents_OnFingerFeatureEvent(int Score) { this.Score = Score; }
    }

    public class _IZKEMEvents_OnHIDNumEvent
    {
        public int CardNumber;
        public _IZKEMEvents_OnHIDNumEvent(int CardNumber) { this.CardNumber = CardNumber; }
    }

    public class _IZKEMEvents_OnDoorEvent
    {
        public int EventType;
        public _IZKEMEvents_OnDoorEvent(int EventType) { this.EventType = EventType; }
    }

    /// <summary>
    /// Carries three values for one alarm, set together by the constructor.
    /// </summary>
    public class _IZKEMEvents_OnAlarmEvent
    {
        public int AlarmType;
        public int EnrollNumber;
        public int Verified;
        public _IZKEMEvents_OnAlarmEvent(int AlarmType, int EnrollNumber, int Verified)
        {
            this.AlarmType = AlarmType;
            this.EnrollNumber = EnrollNumber;
            this.Verified = Verified;
        }
    }

    /// <summary>
    /// The fields keep the order of the constructor's arguments. EventTests expects user 15, result
    /// 1 and length 2 from one write-card event.
    /// </summary>
    public class _IZKEMEvents_OnWriteCardEvent
    {
        public int EnrollNumber;
        public int ActionResult;
        public int Length;
        public _IZKEMEvents_OnWriteCardEvent(int EnrollNumber, int ActionResult, int Length)
        {
            this.EnrollNumber = EnrollNumber;
            this.ActionResult = ActionResult;
            this.Length = Length;
        }
    }

    public class _IZKEMEvents_OnEmptyCardEvent
    {
        public int ActionResult;
        public _IZKEMEvents_OnEmptyCardEvent(int ActionResult) { this.ActionResult = ActionResult; }
    }
}
