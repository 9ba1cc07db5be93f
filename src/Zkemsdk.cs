/*
 * Drives a networked terminal that stores users, finger templates, attendance and operation logs,
 * time zones, groups and options, by sending numbered commands through the Commpro object and
 * reading its replies. Connect_Net must succeed first. It sets Connected, the timeouts, the PIN
 * width, the log format, work-code support and the firmware version text, and later calls branch
 * on these. Bulk reads fill large byte buffers once: users go into UserBuffer and logs into
 * Buffer. The Get methods then walk those buffers with cursor fields, and calls that change users
 * drop UserBuffer so the next lookup downloads it again. Outcomes are reported through
 * m_LastError, which GetLastError returns, and events pushed by the terminal are decoded in
 * readcallback and raised as .NET events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.IO;
namespace Lorrevex
{
    /// <summary>
    /// The fields below are read and written by many calls without locks. These include the
    /// bit-stream state, the shared download buffers and m_LastError.
    /// </summary>
    public class Zkemsdk
    {
        /// <summary>
        /// Carries the commands and replies of this class. Connect_Net passes readcallback to its
        /// Init, so pushed events come back through that method.
        /// </summary>
        private Commpro commpro = new Commpro();
        /// <summary>
        /// Nonzero makes EncodeStr write Base64 and makes DecodeStr try Base64 before hex. Zero
        /// makes both use hex first.
        /// </summary>
        private int m_BASE64 = 1;
        /// <summary>
        /// Time-zone slots that GetUserInfo fills through Z_QueryUserInfo and SetUserInfo reuses.
        /// When the first three entries are all zero, SetUserInfo sends null instead.
        /// </summary>
        private int[] m_TZs = new int[5];
        /// <summary>
        /// Card bytes carried from a read to a later write. GetAllUserID, GetUserInfo and
        /// GetEnrollData fill it, and SetUserInfo and SetEnrollData clear it after use.
        /// </summary>
        private byte[] m_CardNumber = new byte[8];
        private int m_CommPort = 1;
        private int m_MachineNumber = 1;
        private int m_BaudRate = 115200;
        /// <summary>
        /// Used in QueryFreeUserID, where only its marshalled size matters, as the step between
        /// user records.
        /// </summary>
        private TUser tuser = new TUser();
        /// <summary>
        /// Digit table for Encode16. A byte's high nibble and its low nibble each index it, giving
        /// uppercase hex.
        /// </summary>
        private char[] HEXCHAR = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
        /// <summary>
        /// Index i holds the Base64 character for the 6-bit value i. Decode64 builds its reverse
        /// lookup table from this same string.
        /// </summary>
        private string Base64Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        /// <summary>
        /// Entry n has the low n bits set. read_bits masks its result with it, so requested bit
        /// counts must stay within 0..8.
        /// </summary>
        private int[] Base64Mask = new int[] { 0, 1, 3, 7, 15, 31, 63, 127, 0xFF };
        /// <summary>
        /// Z_GetDeviceInfo and Z_SetDeviceInfo send OptionStrs[InfoItem - 2] as the option name.
        /// For example, I_Language (3) maps to "NewLng" and I_BaudRate (9) maps to "RS232BaudRate".
        /// The empty entry is where item 12 would land, and both switches answer item 12 before
        /// indexing the table.
        /// </summary>
        private string[] OptionStrs = new string[] {
            "DeviceID", "NewLng", "IdleMinute", "LockOn", "AlarmAttLog", "AlarmOpLog", "AlarmReRec", "RS232BaudRate",
            "RS232CRC", "RS232Stop", "", "NetworkOn", "RS232On", "RS485On", "VoiceOn", "MSpeed",
            "IdlePower", "AutoPowerOff", "AutoPowerOn", "AutoPowerSuspend", "AutoAlarm1", "MThreshold", "EThreshold", "VThreshold",
            "ShowScore", "UnlockPerson", "OnlyPINCard", "HiSpeedNet", "MustEnroll", "TOState", "TOPin", "TOMenu",
            "DtFmt", "Must1To1", "AutoAlarm2", "AutoAlarm3", "AutoAlarm4", "AutoAlarm5", "AutoAlarm6", "AS1",
            "AS2", "AS3", "AS4", "AS5", "AS6", "AS7", "AS8", "AS9",
            "AS10", "AS11", "AS12", "AS13", "AS14", "AS15", "AS16", "WGFailedID",
            "WGDuressID", "WGSiteCode", "WGPulseWidth", "WGPulseInterval", "~RFSStart", "~RFSLen", "~RFFPC", "CardKey",
            "~ShowState", "ControlOn", "ControlStartTime", "ControlMinute" };
        /// <summary>
        /// Nothing talks to the terminal until Connect_Net is called; the fields keep their initial
        /// values.
        /// </summary>
        public Zkemsdk()
        {
        }

        /// <summary>
        /// InfoItem codes for Z_GetDeviceInfo and Z_SetDeviceInfo. Items 1, 10, 11 and 12 are
        /// answered locally. Items from 2 up otherwise name the option at OptionStrs[item - 2].
        /// </summary>
        public const int I_AdminCount = 0x1;

        public const int I_DeviceNumber = 0x2;

        public const int I_Language = 0x3;

        /// <summary>
        /// Language codes as reported by Z_GetDeviceInfo. The terminal stores the character codes
        /// of 'E', 'T', 'L' or 'S' instead, and both device-info methods translate.
        /// </summary>
        public const int IL_English = 0;

        public const int IL_Chinese = 1;

        public const int IL_TChinese = 2;

        public const int IL_Tai = 3;

        public const int I_AutoPowerOff = 0x4;

        public const int I_LockControl = 0x5;

        public const int ILC_On = 0;

        public const int ILC_Off = 1;

        public const int I_AlertGLog = 0x6;

        public const int I_AlertSLog = 0x7;

        public const int I_ReLogInterval = 0x8;

        public const int I_BaudRate = 0x9;

        /// <summary>
        /// Baud-rate indexes. Z_GetDeviceInfo turns a stored rate such as 9600 into IB_9600 (3),
        /// and Z_SetDeviceInfo turns an index back into a rate. Unknown values become 115200 in
        /// both directions.
        /// </summary>
        public const int IB_1200 = 0;

        public const int IB_2400 = 1;

        public const int IB_4800 = 2;

        public const int IB_9600 = 3;

        public const int IB_19200 = 4;

        public const int IB_38400 = 5;

        public const int IB_57600 = 6;

        public const int IB_115200 = 7;

        public const int I_CRC = 0xA;

        public const int IC_NONE = 0;

        public const int IC_EVE = 1;

        public const int IC_ODD = 2;

        public const int I_STOPBIT = 0xB;

        public const int IS_1 = 0;

        public const int IS_2 = 1;

        public const int I_DATESP = 0xC;

        public const int ID_SLASH = 0;

        public const int ID_MINUS = 1;

        public const int I_FunNet = 0xD;

        public const int I_FunRS232 = 0xE;

        public const int I_FunRS485 = 0xF;

        public const int I_FunVoice = 0x10;

        public const int I_MatchSpeed = 0x11;

        /// <summary>
        /// Threshold items. For firmware older than VER504 they are read minus 20 and written plus
        /// 20. Otherwise they pass through CalcNewThreshold on read and CalcThreshold on write.
        /// </summary>
        public const int I_MThreshold = 0x17;

        public const int I_EThreshold = 0x18;

        public const int I_VThreshold = 0x19;

        /// <summary>
        /// Item number handled outside the option-name table. Both device-info methods send the
        /// 4-byte Value directly for it.
        /// </summary>
        public const int I_Option = 8999;

        /// <summary>
        /// Status item numbers for GetDeviceStatus. StatusMap turns each one into the position of a
        /// 4-byte word in the 200-byte status reply.
        /// </summary>
        public const int S_AdminCount = 0x1;

        public const int S_UserCount = 0x2;

        public const int S_FPCount = 0x3;

        public const int S_PwdCount = 0x4;

        public const int S_SLogCount = 0x5;

        public const int S_GLogCount = 0x6;

        /// <summary>
        /// Values stored in m_LastError. Z_ERROR_NO_DATA and Z_ERROR_REPEAT_DATA share 0, and
        /// Z_ERROR_UNSUPPORT and Z_ERROR_DATA_NOEXISTED share -100, so a test against one name of a
        /// pair also matches the other.
        /// </summary>
        public const int Z_ERROR_LENOVER = -10;

        /// <summary>
        /// Success is 1. This lets the 1/0 result of Z_QueryUserInfo be stored straight into
        /// m_LastError as Z_ERROR_OK or Z_ERROR_NO_DATA.
        /// </summary>
        public const int Z_ERROR_OK = 0x1;

        public const int Z_ERROR_NO_DATA = 0;

        public const int Z_ERROR_REPEAT_DATA = 0;

        public const int Z_ERROR_UNSUPPORT = -100;

        public const int Z_ERROR_NOT_INIT = -1;

        public const int Z_ERROR_IO = -2;

        public const int Z_ERROR_SIZE = -3;

        public const int Z_ERROR_NO_SPACE = -4;

        public const int Z_ERROR_DATA_EXISTED = -5;

        public const int Z_ERROR_PARAM = 4;

        public const int Z_ERROR_DATA_NOEXISTED = -100;

        /// <summary>
        /// Version strings compared with String.Compare against the text read in Connect_Net. A
        /// version that sorts below VER504 switches several methods to the older rules.
        /// </summary>
        public const string VER504 = "Ver 5.04";

        public const string VER511 = "Ver 5.11";

        public const string VER601 = "Ver 6.01";

        /// <summary>
        /// Layout of the stored privilege byte. Bit 0 set marks a disabled user, and the higher
        /// bits hold the role. PRIVILLEGE1..3 are the role values 2, 6 and 14 that Z_SetUserInfo
        /// writes for public privileges 1, 2 and 3.
        /// </summary>
        public const int PRI_VALIDUSER = 0;

        public const int PRI_INVALIDUSER = 0x1;

        public const int PRI_VALIDBIT = 0x1;

        public const int PRI_ENROLL = 0x2;

        public const int PRI_OPTIONS = 0x4;

        public const int PRI_SUPERVISOR = 0x8;

        public const int PRIVILLEGE0 = 0;

        public const int PRIVILLEGE1 = PRI_ENROLL;

        public const int PRIVILLEGE2 = 0x6;

        public const int PRIVILLEGE3 = 0xE;

        /// <summary>
        /// Equal to the 4-byte and 8-byte record lengths that UnpackAttLog returns for short and
        /// full attendance records.
        /// </summary>
        public const int AttLogSize1 = sizeof(int);

        public const int AttLogSize2 = (sizeof(int) * 2);

        /// <summary>
        /// Number of names in OptionStrs, so valid table indexes run from 0 to 67.
        /// </summary>
        private const int OptionCount = 68;

        /// <summary>
        /// Maps a 1-based status item to the index of a 4-byte word in the status reply. Item 1
        /// reads StatusMap[0] = 12, the int at bytes 48..51. Item 3 reads StatusMap[2] = 6, the int
        /// at bytes 24..27.
        /// </summary>
        private static readonly int[] StatusMap = new int[] { 12, 4, 6, 13, 10, 8, 14, 15, 16, 17, 18, 19, 0, 1, 2, 3, 5, 7, 9, 11 };
        #region Client

        /// <summary>
        /// Set by a successful Connect_Net and cleared by a failed one, by Disconnect and by
        /// RestartDevice. Command methods check it first and set Z_ERROR_NOT_INIT when it is false.
        /// </summary>
        private bool Connected;

        /// <summary>
        /// Download buffer shared by ReadLog and Z_ReadOpLog. Its first 4 bytes hold a size and the
        /// records follow. It is allocated at 6 MiB on first use and reused, so a second download
        /// replaces the first.
        /// </summary>
        private byte[] Buffer;

        /// <summary>
        /// Copy of the terminal's user table, filled by Z_ReadUserInfo: a 4-byte size, then packed
        /// TUser records. DropUserBuffer sets it to null so the next lookup downloads it again.
        /// </summary>
        private byte[] UserBuffer;

        private IntPtr pBuffer;

        /// <summary>
        /// Capacity of Buffer. Zero, or a null Buffer, makes the next log read allocate again.
        /// </summary>
        private int BufferLen;

        /// <summary>
        /// Byte count read from the first 4 bytes of UserBuffer. Searches divide it by the record
        /// size, and zero makes lookups reload the table.
        /// </summary>
        private int UserSize;

        /// <summary>
        /// Size, start and cursor fields for sections inside the download buffers. The names with a
        /// c prefix are read positions that move forward as records are returned, and ReadLog and
        /// Z_ReadOpLog reset the sections they do not fill.
        /// </summary>
        private int TmpSize;

        /// <summary>
        /// Attendance size from the first 4 bytes of Buffer. Z_GetLog stops handing out records
        /// when cALogBuffer reaches it.
        /// </summary>
        private int ALogSize;

        private int OLogSize;

        /// <summary>
        /// Capacity of UserBuffer. Zero, as set by DropUserBuffer, makes Z_ReadUserInfo allocate a
        /// fresh 6 MiB array.
        /// </summary>
        private int UserBufferLen;

        private int UDataSize;

        private int TmpBuffer;

        /// <summary>
        /// Start of the attendance records in Buffer: 4 after a good ReadLog, 0 after an
        /// operation-log read. Z_GetLog treats 0 as having no attendance data.
        /// </summary>
        private int ALogBuffer;

        private int OLogBuffer;

        private int UDataBuffer;

        /// <summary>
        /// Read cursor for Z_GetUserInfo. Z_ReadUserInfo resets it to 4, just past the size prefix,
        /// and each returned user advances it by one TUser size.
        /// </summary>
        private int cUserBuffer;

        private int cTmpBuffer;

        /// <summary>
        /// Read cursor for Z_GetLog. It advances by 4 or 8 bytes per packed record, or by the
        /// TExtendAttLog size per extended record.
        /// </summary>
        private int cALogBuffer;

        private int cOLogBuffer;

        private int cUDataBuffer;

        private byte[] cAttRuleBuffer;

        private byte[] aAttRuleBuffer;

        private byte[] cDPTBuffer;

        private byte[] aDPTBuffer;

        private byte[] cTurnBuffer;

        private byte[] aTurnBuffer;

        private int AttRulueLen;

        private int DPTBufferLen;

        private int TrunBufferLen;

        /// <summary>
        /// Reply timeout for single commands, set to 8000 in Connect_Net before the option reads
        /// there use it. Slow commands add 1000 to 16000 to it.
        /// </summary>
        private int WaitTimeForACommand;

        /// <summary>
        /// Timeout for bulk reads and template reads, set to 10000 in Connect_Net.
        /// </summary>
        private int WaitTimeFor1KData;

        private int LastCmd;

        /// <summary>
        /// Full timestamp of the most recent 8-byte attendance record. A 4-byte record carries only
        /// an offset that Z_GetLog adds to this, so records must be read in order from the start of
        /// the buffer.
        /// </summary>
        private uint LastTime;

        /// <summary>
        /// Firmware version text read in Connect_Net. Compared with VER504 and VER601 to choose
        /// between older and newer command layouts.
        /// </summary>
        private string version;

        /// <summary>
        /// Checked in Z_SetSysOption: when it is zero, option names starting with '~' get their
        /// value sent in the chained hex form.
        /// </summary>
        private int DeviceType;

        /// <summary>
        /// When true, PIN lookups also search BatchTmpUserInfo after UserBuffer finds nothing.
        /// </summary>
        private bool IsBatchUpdate;

        private int IsForceUpdate;

        private byte[] TmpOpBuf;

        private byte[] UserInfoOpBuf;

        private byte[] TmpsBuf;

        private int TmpOpBufLen;

        private int UserInfoOpBufLen;

        private int TmpsBufLen;

        private byte[] BatchTmpUserInfo;

        private int BatchTmpSize;

        /// <summary>
        /// Read from the ~ExtendFmt option at connect. True makes Z_GetLog read fixed-size
        /// TExtendAttLog records instead of packed 4- or 8-byte ones.
        /// </summary>
        private bool m_ExtendFmt;

        /// <summary>
        /// Single bytes copied from the status reply by Z_GetDeviceStatus, with dcInit set to 1
        /// once that has happened.
        /// </summary>
        private int dcTmp;

        private int dcUser;

        private int dcLog;

        private int dcInit;

        /// <summary>
        /// Piece size handed to bulk downloads, set to 16384 at connect.
        /// </summary>
        private int BlockSize;

        private int RTLogNum;

        private int NewSmsFormat;

        private int Dialup;

        private int IsNewRTStru;

        /// <summary>
        /// Nonzero switches user lookups and time-zone commands to the SSR_TUser record search and
        /// to a fourth time-zone slot.
        /// </summary>
        private int IsTFTMachine;

        private int InnerID;

        private byte[] UserIDs;

        /// <summary>
        /// Enrollment number used by GetUserInfo and GetEnrollData, where Z_QueryUserInfo may
        /// overwrite it with the stored PIN2.
        /// </summary>
        private int m_PIN2;

        private int m_Group;

        /// <summary>
        /// Digit width of enrollment numbers, read from ~PIN2Width at connect with 5 as the
        /// default. Above 5, public methods treat a number as PIN2 and translate it to the
        /// terminal's 16-bit internal PIN. At 5 or below, the number is the PIN itself.
        /// </summary>
        public int m_PINWidth;

        /// <summary>
        /// Group flag stored by GetUserTZStr from the time-zone reply.
        /// </summary>
        private int m_UseGroup;

        /// <summary>
        /// GetUserTZStr formats four time-zone entries when this is nonzero and three otherwise.
        /// </summary>
        private int m_IsTFTMachine;

        private bool m_NeedRefresh;

        /// <summary>
        /// SetUserInfo branches on this. True sends the cached card, group and zones, and false
        /// sends defaults. The read and write methods here reset it to false.
        /// </summary>
        private bool m_ValueSet;

        /// <summary>
        /// Passed by ReadSuperLogData to Z_ReadOpLog as its NewLog argument.
        /// </summary>
        private int m_ReadMark;

        private int m_LastEnrollNumber;

        /// <summary>
        /// Read from the WorkCode option at connect. Nonzero makes readcallback take a 32-bit work
        /// code out of attendance events.
        /// </summary>
        public int m_SupportWorkCode;

        /// <summary>
        /// Bit-stream state shared by read_bits, write_bits, Encode64 and Decode64. Both encoders
        /// reset it before starting, so an encode and a decode must not run interleaved on one
        /// instance.
        /// </summary>
        private int m_nInputSize;

        private int m_nBitsRemaining;

        private uint m_lBitStorage;

        private byte[] m_szInput;

        /// <summary>
        /// Device number read from the DeviceID option at connect, with 1 as the default.
        /// </summary>
        public int MachineNumber;

        /// <summary>
        /// Outcome of the latest operation. It holds a Z_ERROR_ value, or after Connect_Net the raw
        /// result of commpro.Init until a later call replaces it.
        /// </summary>
        private int m_LastError;
        #endregion

        /// <summary>
        /// Signature of the attendance event. readcallback passes the year already offset by 2000,
        /// IsInValid from the high nibble and AttState from the low nibble of one payload byte.
        /// </summary>
        public delegate void OnAttTransactionEvent(
            object sender,
            int EnrollNumber,
            int IsInValid,
            int AttState,
            int VerifyMethod,
            int Year,
            int Month,
            int Day,
            int Hour,
            int Minute,
            int Second);

        /// <summary>
        /// Same fields plus a work code, which is 0 unless m_SupportWorkCode is nonzero.
        /// </summary>
        public delegate void OnAttTransactionExEvent(
            object sender,
            int EnrollNumber,
            int IsInValid,
            int AttState,
            int VerifyMethod,
            int Year,
            int Month,
            int Day,
            int Hour,
            int Minute,
            int Second,
            int WordCode);

        public delegate void OnFingerEvent(object sender);

        public delegate void OnKeyPressEvent(object sender, _IZKEMEvents_OnKeyPressEvent e);

        /// <summary>
        /// Enroll result. ActionResult and TemplateLength are 16-bit payload fields, and
        /// FingerIndex is a single byte.
        /// </summary>
        public delegate void OnEnrollFingerEvent(
            object sender,
            int EnrollNumber,
            int FingerIndex,
            int ActionResult,
            int TemplateLength);

        public delegate void OnNewUserEvent(object sender, int EnrollNumber);

        public delegate void OnConnectedEvent(object sender);

        public delegate void OnDisConnectedEvent(object sender);

        public delegate void OnVerifyEvent(object sender, _IZKEMEvents_OnVerifyEvent e);

        public delegate void OnFingerFeatureEvent(object sender, _IZKEMEvents_OnFingerFeatureEvent e);

        public delegate void OnHIDNumEvent(object sender, _IZKEMEvents_OnHIDNumEvent e);

        public delegate void OnDoorEvent(object sender, _IZKEMEvents_OnDoorEvent e);

        public delegate void OnAlarmEvent(object sender, _IZKEMEvents_OnAlarmEvent e);

        public delegate void OnWriteCardEvent(object sender, _IZKEMEvents_OnWriteCardEvent e);

        public delegate void OnEmptyCardEvent(object sender, _IZKEMEvents_OnEmptyCardEvent e);

        public delegate void OnDeleteTemplateEvent(object sender, int EnrollNumber, int FingerIndex);

        /// <summary>
        /// readcallback raises these when a matching pushed event arrives, and it skips any event
        /// that has no handler.
        /// </summary>
        public event OnAttTransactionEvent OnAttTransaction;

        public event OnAttTransactionExEvent OnAttTransactionEx;

        public event OnFingerEvent OnFinger;

        public event OnKeyPressEvent OnKeyPress;

        public event OnEnrollFingerEvent OnEnrollFinger;

        public event OnNewUserEvent OnNewUser;

        /// <summary>
        /// Raised at the end of a successful Connect_Net, after the settings have been read.
        /// </summary>
        public event OnConnectedEvent OnConnected;

        /// <summary>
        /// Raised by Disconnect after the link is closed and Connected is cleared.
        /// </summary>
        public event OnDisConnectedEvent OnDisConnected;

        public event OnVerifyEvent OnVerify;

        public event OnFingerFeatureEvent OnFingerFeature;

        public event OnHIDNumEvent OnHIDNum;

        /// <summary>
        /// The door and alarm case in readcallback raises nothing unless both OnDoor and OnAlarm
        /// have handlers.
        /// </summary>
        public event OnDoorEvent OnDoor;

        public event OnAlarmEvent OnAlarm;

        public event OnWriteCardEvent OnWriteCard;

        public event OnEmptyCardEvent OnEmptyCard;

        public event OnDeleteTemplateEvent OnDeleteTemplate;

        [StructLayout(LayoutKind.Sequential)]
        private struct TTime
        {
            private uint Year;

            private uint Month;

            private uint Day;

            private uint Hour;

            private uint Minute;

            private uint Second;
        }

        /// <summary>
        /// Converts a struct or formatted class into bytes. Marshal.SizeOf sets the length,
        /// StructureToPtr lays the fields out in unmanaged memory according to their StructLayout,
        /// and the bytes are then copied back into a managed array before the block is freed.
        /// </summary>
        public static byte[] RawSerialize(object anything)
        {
            int rawsize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawdatas = new byte[rawsize];
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdatas;
        }

        /// <summary>
        /// Rebuilds an object of anytype from Marshal.SizeOf(anytype) bytes starting at startIndex.
        /// The bytes are copied into unmanaged memory and marshalled back. It returns null when the
        /// type is larger than the whole array.
        /// </summary>
        public static object RawDeserialize(byte[] rawdatas, int startIndex, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            if (rawsize > rawdatas.Length)
            {
                return null;
            }

            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawdatas, startIndex, buffer, rawsize);
            object retobj = Marshal.PtrToStructure(buffer, anytype);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }

        /// <summary>
        /// Returns the next nNumBits bits, most significant first, from m_szInput, starting at byte
        /// index lp, which it advances. pBitsRead reports how many real bits were delivered, and 0
        /// tells the caller the input is used up. Example: with 2 bits "10" left and 6 requested,
        /// the result is 100000 with pBitsRead 2.
        /// </summary>
        private uint read_bits(int nNumBits, ref int pBitsRead, ref int lp)
        {
            uint lReturn;

            // Whole bytes are shifted in until enough bits are buffered. Bits already handed out
            // stay above the live ones, and the final mask removes them.
            while (m_nBitsRemaining < nNumBits && lp < m_nInputSize)
            {
                m_lBitStorage <<= 8;
                m_lBitStorage |= (uint)((m_szInput[lp++]) & 0xFF);
                m_nBitsRemaining += 8;
            }

            // Input ran out: the missing low bits are filled with zeros by shifting left, and the
            // store is emptied.
            if (m_nBitsRemaining < nNumBits)
            {
                lReturn = m_lBitStorage << (nNumBits - m_nBitsRemaining);
                pBitsRead = m_nBitsRemaining;
                m_nBitsRemaining = 0;
            }
            else
            {
                lReturn = m_lBitStorage >> (m_nBitsRemaining - nNumBits);
                pBitsRead = nNumBits;
                m_nBitsRemaining -= nNumBits;
            }

            return (uint)(lReturn & Base64Mask[nNumBits]);
        }

        /// <summary>
        /// Appends nNumBits to the bit store and writes out each complete byte, high bits first, at
        /// szOutput[i], advancing i. Fewer than 8 leftover bits stay in the store and are not
        /// written. This is how Decode64 drops the padding bits of a final character.
        /// </summary>
        private void write_bits(uint nBits, int nNumBits,
            byte[] szOutput, ref int i)
        {
            uint lReturn;
            /* Insert these bits into the bit storage */
            m_lBitStorage = (m_lBitStorage << nNumBits) | nBits;
            m_nBitsRemaining += nNumBits;

            /* Check if we can write something out... */
            while (m_nBitsRemaining > 7)
            {
                lReturn = m_lBitStorage >> (m_nBitsRemaining - 8);
                szOutput[i++] = (byte)(lReturn & 0xFF);
                m_nBitsRemaining -= 8;
            }
        }

        /// <summary>
        /// Writes Base64 text for the first nSize bytes of szEncoding and returns the character
        /// count including '=' padding. It reads 6 bits at a time, zero-pads the last group, then
        /// adds '=' until the count is a multiple of 4. Example: 2 bytes are 16 bits, giving groups
        /// of 6, 6 and 4, so 3 characters plus one '='. szOutput needs 4 * ceil(nSize / 3) slots. A
        /// null input or nSize 0 returns 0.
        /// </summary>
        private int Encode64(byte[] szEncoding, char[] szOutput, int nSize)
        {
            int k = 0;
            int nSizeRead = 6;
            uint lReadValue;
            int i = 0;

            /* Check for junk data */
            if (szEncoding == null)
            {
                return 0;
            }

            m_szInput = szEncoding;
            m_nInputSize = nSize;
            m_lBitStorage = 0;
            m_nBitsRemaining = 0;

            /* Read 6 bits at a time until the input runs out */
            lReadValue = read_bits(nSizeRead, ref nSizeRead, ref i);
            while (nSizeRead > 0)
            {
                /* Encode the next character... */
                szOutput[k++] = Base64Alphabet[(int)lReadValue];
                lReadValue = read_bits(nSizeRead, ref nSizeRead, ref i);
            }

            /* Now, padd it out to 4-byte blocksize/boundary */
            while ((k % 4) != 0)
                szOutput[k++] = '=';

            return k;
        }

        /// <summary>
        /// Decodes Base64 text into szOutput and returns the number of whole bytes produced. A
        /// 256-entry table maps alphabet characters to their values and '=' to -1, which is
        /// skipped. Anything else maps to -2 and aborts with 0, which DecodeStr uses as its cue to
        /// try hex. Example: "QQ==" gives 12 bits and one byte, 0x41, and the other 4 bits are
        /// dropped.
        /// </summary>
        private int Decode64(char[] szDecoding, byte[] szOutput)
        {
            char[] szInput;
            int bits, k = 0, nLen;
            char c;
            int[] cINT = new int[256];

            if (szOutput == null)
                return 0;

            if (szDecoding == null)
                return 0;

            szInput = szDecoding;
            if (szInput.GetLength(0) == 0)
                return 0;

            m_lBitStorage = 0;
            m_nBitsRemaining = 0;

            /* Setup a small cache to look up _ values instead of doing a
            * strchr on every character.
            */
            int i = 0;
            for (i = 0; i < 256; i++)
            {
                cINT[i] = -2;
            }

            for (i = 0; i < 64; i++)
            {
                // The same characters with the high bit set are entered too. The lookup below
                // masks characters to 7 bits first.
                cINT[Base64Alphabet[i]] = i;
                cINT[(Base64Alphabet[i] | 0x80)] = i;
            }

            cINT[61] = -1; // for '='
            cINT[189] = -1; // ANSI version of '='

            // szOutput is cleared for the full text length plus one, so it must be at least that
            // long even though the decoded bytes take about three quarters of it.
            Array.Clear(szOutput, 0, szInput.GetLength(0) + 1);

            /* Do the bit conversions... */
            nLen = 0;
            for (i = 0; nLen < szInput.GetLength(0); nLen++)
            {
                c = szInput[nLen];

                // Masking to 7 bits folds every character into the 0..127 range before the lookup,
                // so characters above 127 are judged by their low bits.
                bits = cINT[(c & 0x7F)];

                if (bits < -1)
                    return 0;

                if (bits >= 0)
                    write_bits((uint)(bits & 0x3F), 6, szOutput, ref k);
            }
            return k;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte followed by a '\0', so String needs 2 * Size +
        /// 1 slots. Returns 2 * Size. Example: 0xA1 becomes "A1".
        /// </summary>
        private int Encode16(char[] String, byte[] Data, int Size)
        {
            int i = 0;

            for (i = 0; i < Size; i++)
            {
                String[i * 2] = HEXCHAR[Data[i] / 16];
                String[i * 2 + 1] = HEXCHAR[Data[i] & 0x0F];
            }

            String[2 * i] = '\0';
            return 2 * i;
        }

        /// <summary>
        /// Parses hex digit pairs in either case into Data and returns the byte count, which is
        /// half the text length; an odd last character is ignored. A non-hex character returns 0,
        /// which DecodeStr treats as failure, though earlier bytes may already be written. Example:
        /// "a1CA" gives 0xA1 and 0xCA and returns 2.
        /// </summary>
        private int Decode16(char[] String, byte[] Data)
        {
            int i = 0;
            int v1 = 0;
            int v2 = 0;
            int ILen = String.GetLength(0) / 2;

            for (i = 0; i < ILen; i++)
            {
                v2 = String[i * 2];
                // Lowercase letters are tested first, then uppercase, otherwise the character is
                // taken as a digit. Anything else lands below 0 or above 15 and is rejected below;
                // for example 'G' becomes 16 and '/' becomes -1.
                v1 = (v2 >= 0x61) ? v2 - 0x61 + 10 : ((v2 >= 0x41) ? v2 - 0x41 + 10 : v2 - 0x30);

                v2 = String[i * 2 + 1];
                v2 = (v2 >= 0x61) ? v2 - 0x61 + 10 : ((v2 >= 0x41) ? v2 - 0x41 + 10 : v2 - 0x30);
                if (v1 < 0) return 0;
                if (v2 < 0) return 0;

                if (v1 > 0x0F) return 0;
                if (v2 > 0x0F) return 0;
                Data[i] = (byte)(v1 * 16 + v2);
            }

            return ILen;
        }

        /// <summary>
        /// Turns template bytes into text, Base64 or hex according to m_BASE64, and returns the
        /// character count.
        /// </summary>
        private int EncodeStr(char[] String, byte[] Data, int Size)
        {
            if (m_BASE64 != 0)
                return Encode64(Data, String, Size);
            else
                return Encode16(String, Data, Size);

        }

        /// <summary>
        /// Turns template text back into bytes in Data and returns the byte count, or 0 when
        /// neither form parses. Hex is tried first and kept at once when it yields 61 to 2047 bytes
        /// whose first two are 0xA1 and 0xCA. Otherwise the form preferred by m_BASE64 is tried,
        /// and the other form is used when that returns 0.
        /// </summary>
        private int DecodeStr(String String, byte[] Data)
        {
            char[] cArray = new char[String.Length];
            int res = 0;
            cArray = String.ToCharArray();
            res = Decode16(cArray, Data);
            if (res > 60 && res < 2048 && Data[0] == 0xa1 && Data[1] == 0xca)
            {
                return res;
            }

            if (m_BASE64 != 0)
            {
                res = Decode64(cArray, Data);
                if (res == 0)
                    return Decode16(cArray, Data);
                else
                    return res;
            }
            else
            {
                res = Decode16(cArray, Data);
                if (res == 0)
                    return Decode64(cArray, Data);
                else
                    return res;
            }
        }

        /// <summary>
        /// True when any bit above bit 0 is set, so 0 and 1 count as ordinary and values from 2 up
        /// count as admin.
        /// </summary>
        private bool ISADMIN(int p)
        {
            return !((p & 0xfffffffe) == 0);
        }

        /// <summary>
        /// Bit 0 of the privilege byte marks a disabled user.
        /// </summary>
        private bool ISINVALIDUSER(TUser user)
        {
            return !((user.Privillege & PRI_VALIDBIT) == 0);
        }

        /// <summary>
        /// Linear scan of the records after the 4-byte size prefix. It compares each record's first
        /// 16-bit field, read unsigned, with uid and returns a deserialized copy or null. size is a
        /// byte count, so size / record size records are checked.
        /// </summary>
        private TUser SearchUID(byte[] UserBuffer, int size, int uid)
        {
            int i = 0;
            TUser user = new TUser();
            int startIndex = 4;
            for (i = 0; i < size / Marshal.SizeOf(user); i++)
            {
                if ((UInt16)BitConverter.ToInt16(UserBuffer, startIndex) == uid)
                {
                    user = (TUser)RawDeserialize(UserBuffer, startIndex, typeof(TUser));
                    return user;

                }
                startIndex += Marshal.SizeOf(user);
            }
            return null;
        }

        /// <summary>
        /// Like SearchUID but compares the 32-bit value at offset 24 of each record with PIN2. It
        /// returns null at once for firmware older than VER504.
        /// </summary>
        private TUser SearchPIN2(byte[] userBuffer, int size, int PIN2)
        {
            int i; int startIndex;
            TUser user = new TUser();
            startIndex = 4;
            if (String.Compare(version, VER504) < 0)
                return null;

            for (i = 0; i < size / Marshal.SizeOf(user); i++)
            {
                if (BitConverter.ToInt32(userBuffer, (startIndex + 24)) == PIN2)
                {
                    user = (TUser)RawDeserialize(userBuffer, startIndex, typeof(TUser));
                    return user;
                }
                startIndex += Marshal.SizeOf(user);
            }
            return null;
        }

        /// <summary>
        /// Maps an enrollment number used as PIN2 to the terminal's 16-bit internal PIN. It returns
        /// the number unchanged for old firmware, and for widths of 5 or less with numbers below
        /// 65535. Otherwise it loads the user table if needed, searches it, then searches the batch
        /// table when IsBatchUpdate is set, and falls back to the input. Example: width 9, PIN2
        /// 123456789 stored in the record with PIN 7 gives 7.
        /// </summary>
        private int GetPIN1(int PIN2)
        {
            if (String.Compare(version, VER504) < 0)
                return PIN2;
            if (m_PINWidth <= 5 && PIN2 < 65535)
                return PIN2;
            if (UserBuffer == null || UserBufferLen == 0)
            {
                Z_ReadUserInfo();
            }
            TUser tmpUser = SearchPIN2(UserBuffer, UserSize, PIN2);
            if (tmpUser != null)
                return tmpUser.PIN;
            else if (m_PINWidth <= 5)
                return PIN2;
            else if (IsBatchUpdate)
            {
                tmpUser = SearchPIN2(BatchTmpUserInfo, BatchTmpSize, PIN2);
                if (tmpUser != null)
                    return tmpUser.PIN;
                else
                { return PIN2; }
            }
            return PIN2;
        }

        /// <summary>
        /// Reverse of GetPIN1. It finds the record whose first field equals UserID and returns its
        /// PIN2, or returns UserID when there is no such record or its PIN2 is 0. Old firmware
        /// returns UserID without a lookup.
        /// </summary>
        private int GetPIN2(int UserID)
        {
            TUser User = new TUser();
            if (String.Compare(version, VER504) < 0)
                return UserID;
            if (UserBuffer == null || UserBufferLen == 0) Z_ReadUserInfo();

            User = SearchUID(UserBuffer, UserSize, UserID);
            if (User != null)
            {
                if (User.PIN2 > 0)
                    return (int)User.PIN2;
                else
                { return UserID; }
            }
            return UserID;
        }

        /// <summary>
        /// Returns the internal PIN for a PIN2, downloading the user table first when it is empty.
        /// The result 0 covers not connected, download failure and no match, and callers test for 0
        /// as not found.
        /// </summary>
        private int Z_QueryUserByPIN2(int PIN2)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return 0;
            }
            if (UserSize == 0 || UserBuffer == null)
            {
                if (!Z_ReadUserInfo())
                {
                    return 0;
                }
            }
            TUser user = SearchPIN2(UserBuffer, UserSize, PIN2);
            if (user == null)
                return 0;
            else
            { return user.PIN; }
        }

        /// <summary>
        /// Picks an unused internal PIN. It marks every PIN in the user table in a 65536-entry map,
        /// returns PIN2 when it is nonzero, below 65535 and free, and otherwise returns the lowest
        /// free value from 1 up. Example: PINs 1, 2 and 4 used and PIN2 70000 give 3. A result of
        /// 65535 means nothing below it was free.
        /// </summary>
        public int QueryFreeUserID(int PIN2)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return 0;
            }
            int i = 0;
            int startIndex = 0;
            int UserCount = 0;
            byte[] usedID = new byte[65536];
            if (UserBuffer == null)
            {
                if (!Z_ReadUserInfo())
                {
                    return Z_ERROR_OK;
                }
            }
            startIndex = 4;
            UserCount = UserSize;
            for (i = 0; i < UserCount / Marshal.SizeOf(tuser); i++)
            {
                // The first 16-bit field of a record is its PIN. The UInt16 cast keeps values
                // above 32767 positive so they index the map correctly.
                usedID[(UInt16)BitConverter.ToInt16(UserBuffer, startIndex)] = 1;
                startIndex += Marshal.SizeOf(tuser);
            }
            i = 0;
            if (PIN2 < 65535 && usedID[PIN2] == 0)
                i = PIN2;
            if (i == 0)
            {
                for (i = 1; i < 65535; i++)
                {
                    if (usedID[i] == 0) break;
                }
            }
            return i;
        }

        /// <summary>
        /// Packs up to three time-zone numbers into a user record, 6 bits each into TimeZones,
        /// stopping at the first zero. Bits of the third zone above bit 15 go into Group bits 4 and
        /// 5, and bit 7 of Group is set. A null list, or -1 in the first slot, clears the high
        /// nibble of Group and leaves TimeZones as it was. Example: 1, 2, 3 give 1 + 2*64 + 3*4096
        /// = 12417. Returns the number of zones packed.
        /// </summary>
        private int SetUserTZValue(TUser User, int[] TZs)
        {
            int k = 0;
            int i = 0;
            bool IsZero = TZs == null || TZs[0] == -1;
            if (IsZero)
            {
                User.Group = (byte)(User.Group & 0x0F);
                return i;
            }
            while (i < 3)
            {
                if (TZs[i] == 0)
                    break;
                k |= ((TZs[i] & 0x3F) << (i * 6));
                i++;
            }

            User.TimeZones = (UInt16)(k & 0xFFFF);
            // The low nibble of Group keeps the group number; the packed overflow bits and the
            // 0x80 flag fill the high nibble.
            User.Group = (byte)((User.Group & 0x0F) | ((k >> 16) & 0x0F) << 4 | (IsZero ? 0x00 : 0x80));

            return i;
        }

        /// <summary>
        /// Unpacks what SetUserTZValue stored. TZs[0] and TZs[1] come from 6-bit fields of
        /// TimeZones, and TZs[2] combines the top bits of TimeZones with Group bits 4 and 5. A
        /// record with neither zones nor high Group bits gets -1 in TZs[0] and returns -1.
        /// Otherwise it returns how many leading zones are nonzero. Example: TimeZones 12417 with
        /// Group 0x80 gives 1, 2, 3. TZs needs 4 slots when all three are set.
        /// </summary>
        private int GetUserTZValue(TUser User, int[] TZs)
        {
            if (User.TimeZones == 0 && (User.Group & 0xf0) == 0)
            {
                TZs[0] = -1;
                return -1;
            }
            TZs[0] = (User.TimeZones & 0x3F);
            TZs[1] = (User.TimeZones >> 6) & 0x3F;
            TZs[2] = (User.TimeZones >> 12) + (((User.Group >> 4) & 3) << 4);
            if (TZs[0] == 0) return 0;
            if (TZs[1] == 0) return 1;
            if (TZs[2] == 0) return 2;
            if (TZs[2] != 0)
                TZs[3] = 0;
            return 3;
        }

        /// <summary>
        /// Converts a 0..50 user threshold to the terminal's scale. Below 10 it triples, 10..50
        /// adds 20, above 50 becomes 70, and negative values become 0. Example: 5 gives 15 and 30
        /// gives 50.
        /// </summary>
        private int CalcThreshold(int NewT)
        {
            if (NewT < 10)
            {
                if (NewT >= 0)
                    return NewT * 3;
                else
                    return 0;
            }
            else if (NewT <= 50)
            {
                return NewT + 20;
            }
            else
                return 70;
        }

        /// <summary>
        /// Reverse of CalcThreshold. Below 30 it divides by 3, 30..70 subtracts 20, and above 70
        /// becomes 50. Example: 15 gives 5 and 50 gives 30. Integer division makes 27, 28 and 29
        /// all read back as 9.
        /// </summary>
        private int CalcNewThreshold(int Thr)
        {

            if (Thr < 30)
            {
                if (Thr >= 0)
                    return Thr / 3;
                else
                    return 0;
            }
            else if (Thr <= 70)
            {
                return Thr - 20;
            }
            else
                return 50;
        }

        /// <summary>
        /// Decodes one packed attendance record at startIndex into log and returns its length.
        /// Bytes 0..1 hold the PIN, and byte 2 holds the status in bits 5..7 and the verify mode in
        /// bits 3..4. If bit 2 of byte 2 is set, the record is 4 bytes and carries a 10-bit offset
        /// from the previous full time. Otherwise it is 8 bytes with a full 32-bit time at offset
        /// 4. Example: byte 2 = 0x25 and byte 3 = 0x10 give status 1, verify 0 and offset 256 + 16
        /// = 272.
        /// </summary>
        private int UnpackAttLog(byte[] buf, int startIndex, TAttLog log)
        {
            log.PIN = (UInt16)BitConverter.ToInt16(buf, startIndex);
            log.status = (byte)((buf[startIndex + 2] >> 5) & 0x07);
            log.verified = (byte)((buf[startIndex + 2] >> 3) & 0x03);
            if ((buf[startIndex + 2] & 4) != 0)
            {
                log.time_second = (uint)(buf[startIndex + 3] + ((buf[startIndex + 2] & 3) << 8));
                return 4;
            }
            else
            {
                // A full record starting within 4 bytes of the buffer end gets time 0 rather than
                // a read past the array.
                if (startIndex + 4 >= buf.Length)
                    log.time_second = 0;
                else
                    log.time_second = (uint)(BitConverter.ToInt32(buf, startIndex + 4));
                return 8;
            }
        }

        /// <summary>
        /// Decodes events pushed by the terminal; Connect_Net registers it with commpro.Init. Data
        /// starts with an 8-byte prefix, followed by DataSize payload bytes. The payload is copied
        /// into an array of at least 16 bytes, so fixed-offset reads on short payloads see zeros.
        /// The switch handles single DataType values, ignores others and returns 0 in every case.
        /// </summary>
        private int readcallback(int DataType, int DataSize, byte[] Data)
        {
            Int32 WorkCode = 0;
            // Rejects payloads that do not fit after the 8-byte prefix, before any event is
            // raised.
            if (Data == null || DataSize < 0 || Data.Length < 8 || DataSize > Data.Length - 8)
                return 0;
            byte[] tmpData = new byte[Math.Max(DataSize, 16)];
            Array.Copy(Data, 8, tmpData, 0, DataSize);
            switch (DataType)
            {
                // With 5-digit PINs the payload starts with a 16-bit PIN, and every later field
                // sits two bytes earlier than in the wide form, which starts with a 32-bit PIN.
                // After the PIN come the verify mode, then a byte whose high nibble is IsInValid
                // and low nibble AttState, then year minus 2000, month, day, hour, minute and
                // second, and then an optional 32-bit work code.
                case 1://attendance transaction
                    if (m_PINWidth == 5)
                    {
                        if (m_SupportWorkCode > 0)
                            WorkCode = BitConverter.ToInt32(tmpData, 10);
                        else
                            WorkCode = 0;
                        if (OnAttTransactionEx != null)
                            OnAttTransactionEx(this,
                                BitConverter.ToInt16(tmpData, 0),
                                tmpData[3] >> 4,
                                tmpData[3] & 0x0F,
                                tmpData[2],
                                tmpData[4] + 2000,
                                tmpData[5],
                                tmpData[6],
                                tmpData[7],
                                tmpData[8],
                                tmpData[9],
                                WorkCode);
                        if (OnAttTransaction != null)
                            OnAttTransaction(this,
                                BitConverter.ToInt16(tmpData, 0),
                                tmpData[3] >> 4,
                                tmpData[3] & 0x0F,
                                tmpData[2],
                                tmpData[4] + 2000,
                                tmpData[5],
                                tmpData[6],
                                tmpData[7],
                                tmpData[8],
                                tmpData[9]);
                    }
                    else
                    {
                        if (m_SupportWorkCode > 0)
                            WorkCode = BitConverter.ToInt32(tmpData, 12);
                        else
                            WorkCode = 0;
                        if (OnAttTransactionEx != null)
                            OnAttTransactionEx(this,
                                BitConverter.ToInt32(tmpData, 0),
                                tmpData[5] >> 4,
                                tmpData[5] & 0x0F,
                                tmpData[4],
                                tmpData[6] + 2000,
                                tmpData[7],
                                tmpData[8],
                                tmpData[9],
                                tmpData[10],
                                tmpData[11],
                                WorkCode);
                        if (OnAttTransaction != null)
                            OnAttTransaction(this,
                                BitConverter.ToInt32(tmpData, 0),
                                tmpData[5] >> 4,
                                tmpData[5] & 0x0F,
                                tmpData[4],
                                tmpData[6] + 2000,
                                tmpData[7],
                                tmpData[8],
                                tmpData[9],
                                tmpData[10],
                                tmpData[11]);
                    }
                    break;
                case 2:
                    if (OnFinger != null)
                        OnFinger(this);
                    break;
                // New-user notice: the number is a 16-bit value for width 5 and a 32-bit value
                // otherwise.
                case 4:
                    if (OnNewUser != null)
                        if (m_PINWidth == 5)
                            OnNewUser(this, BitConverter.ToInt16(tmpData, 0));
                        else
                            OnNewUser(this, BitConverter.ToInt32(tmpData, 0));
                    break;
                // Enroll result. Narrow PINs take the number from offset 4 and the template length
                // from offset 2. Wide PINs take a 32-bit number from offset 8 and the length from
                // offset 4. Both take the finger index from byte 6 and the result from offset 0.
                case 8:
                    if (OnEnrollFinger != null)
                    {
                        if (m_PINWidth <= 5)
                            OnEnrollFinger(this,
                                BitConverter.ToInt16(tmpData, 4),
                                tmpData[6],
                                BitConverter.ToInt16(tmpData, 0),
                                BitConverter.ToInt16(tmpData, 2));
                        else
                            OnEnrollFinger(this,
                                BitConverter.ToInt32(tmpData, 8),
                                tmpData[6],
                                BitConverter.ToInt16(tmpData, 0),
                                BitConverter.ToInt16(tmpData, 4));
                        m_NeedRefresh = true;
                    }
                    break;
                case 16:
                    if (OnKeyPress != null)
                        OnKeyPress(this, new _IZKEMEvents_OnKeyPressEvent(tmpData[0]));
                    break;
                case 128:
                    if (OnVerify != null)
                        OnVerify(this, new _IZKEMEvents_OnVerifyEvent(BitConverter.ToInt32(tmpData, 0)));
                    break;
                case 256:
                    if (OnFingerFeature != null)
                        OnFingerFeature(this, new _IZKEMEvents_OnFingerFeatureEvent((int)tmpData[0]));
                    break;
                // Door and alarm events are told apart by payload size and first byte. A 4-byte
                // payload gives a door event for 53 and an alarm otherwise. An 8-byte payload
                // gives a door event with the 32-bit value at offset 4 for 54. A 12-byte payload
                // starting with 0xFFFF gives an alarm built from offsets 4 and 8.
                case 512:
                    if (OnDoor != null && OnAlarm != null)
                    {
                        if (DataSize == 4)
                        {
                            if (tmpData[0] == 55)
                            {
                                OnAlarm(this, new _IZKEMEvents_OnAlarmEvent((int)tmpData[0], 0, 0));
                            }
                            else if (tmpData[0] == 53)
                            {
                                OnDoor(this, new _IZKEMEvents_OnDoorEvent((int)tmpData[0]));
                            }
                            else
                            {
                                OnAlarm(this, new _IZKEMEvents_OnAlarmEvent((int)tmpData[0], 0, 0));
                            }
                        }
                        else if (DataSize == 8)
                        {
                            if (tmpData[0] == 54)
                            {
                                OnDoor(this, new _IZKEMEvents_OnDoorEvent(BitConverter.ToInt32(tmpData, 4)));
                            }
                            else
                            {
                                OnAlarm(this, new _IZKEMEvents_OnAlarmEvent((int)tmpData[0], 0, 0));
                            }
                        }
                        else
                        {
                            if (DataSize == 12 && (UInt16)BitConverter.ToInt16(tmpData, 0) == 65535)
                            {
                                OnAlarm(this, new _IZKEMEvents_OnAlarmEvent(BitConverter.ToInt16(tmpData, 8), BitConverter.ToInt32(tmpData, 4) >> 16, BitConverter.ToInt32(tmpData, 8)));
                            }

                        }
                    }
                    break;
                case 1024:
                    if (OnHIDNum != null)
                    {
                        OnHIDNum(this, new _IZKEMEvents_OnHIDNumEvent(BitConverter.ToInt32(tmpData, 0)));
                    }
                    break;
                // Card-write result. The number at offset 4 is read as 32 bits for wide PINs and
                // as 16 bits otherwise, and the 16-bit values at offsets 0 and 2 follow it into
                // the event.
                case 2048:
                    if (OnWriteCard != null)
                        if (m_PINWidth > 5)
                            OnWriteCard(this, new _IZKEMEvents_OnWriteCardEvent(BitConverter.ToInt32(tmpData, 4), BitConverter.ToInt16(tmpData, 0), BitConverter.ToInt16(tmpData, 2)));
                        else
                            OnWriteCard(this, new _IZKEMEvents_OnWriteCardEvent(BitConverter.ToInt16(tmpData, 4), BitConverter.ToInt16(tmpData, 0), BitConverter.ToInt16(tmpData, 2)));
                    break;
                case 4096:
                    if (OnEmptyCard != null)
                        OnEmptyCard(this, new _IZKEMEvents_OnEmptyCardEvent(BitConverter.ToInt16(tmpData, 0)));
                    break;
                // Deleted-template notice: a 32-bit number followed by the finger index byte.
                case 8192:
                    if (OnDeleteTemplate != null)
                        OnDeleteTemplate(this, BitConverter.ToInt32(tmpData, 0), tmpData[4]);
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Copies m_LastError out and returns true whatever it holds, so the result lives in the
        /// code and not in the return value.
        /// </summary>
        public bool GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = m_LastError;
            return true;
        }

        /// <summary>
        /// Reads the whole file into a new array and reports its length. A path that cannot be
        /// opened throws from the FileStream constructor instead of producing an empty array.
        /// </summary>
        private byte[] LoadFirmware(string FirmwareFile, byte[] Version, ref int Length)
        {

            byte[] FirmwareBuffer;
            FileStream Stream = new FileStream(FirmwareFile, FileMode.Open);
            Length = (int)Stream.Length;
            FirmwareBuffer = new byte[Length];
            Stream.Read(FirmwareBuffer, 0, (int)Stream.Length);
            Stream.Close();
            return FirmwareBuffer;

        }

        /// <summary>
        /// Asks the terminal for one named option and returns its value text, or "" after five
        /// attempts without a 2000 reply. The name goes out with its terminating zero (length + 1)
        /// in a zeroed 200-byte buffer that the reply overwrites. The value is read as 32 bytes
        /// just past the name and that zero, then trimmed of whitespace.
        /// </summary>
        private String ReadOption(String Option)
        {
            byte[] cmd = new byte[200];
            ushort id = 11;

            System.Array.Copy(Encoding.Default.GetBytes(Option), cmd, Option.Length);
            int i = 0;
            String val;
            for (i = 0; i < 5; i++)
            {
                UInt16 reply = new UInt16();
                // The ref argument comes back holding the reply code, so it is reset to the
                // command id before each attempt.
                reply = id;
                commpro.SendCmd(ref reply, cmd, 200, Option.Length + 1, WaitTimeForACommand);
                if (reply == 2000)
                {
                    val = Encoding.Default.GetString(cmd, Option.Length + 1, 32);
                    return val.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Reads an option as an integer and returns iDefault when the option cannot be read. Text
        /// that is not a number makes Convert.ToInt32 throw, and Connect_Net catches that as a
        /// failed connect.
        /// </summary>
        private int getIntOption(String strOption, int iDefault)
        {
            String sVal;

            sVal = ReadOption(strOption);
            if (sVal == "")
            {
                return iDefault;
            }

            return Convert.ToInt32(sVal);
        }

        #region util libs

        /// <summary>
        /// Opens the link and, on success, reads the settings that shape later calls: PIN width,
        /// extended log format, device number, work-code support and firmware version. Connected is
        /// set before these reads because GetFirmwareVersion refuses to send while it is false. An
        /// exception during setup closes the link and returns false. A nonzero Init result is kept
        /// in m_LastError and also closes the link.
        /// </summary>
        public bool Connect_Net(string strIPAddress, int Port)
        {
            int result = 0;

            result = commpro.Init(strIPAddress, Port, new ReadCallBack(readcallback));

            m_LastError = result;
            if (result == 0)
            {
                BlockSize = 16384;
                try
                {
                    // Must be set before the option reads below, which pass it as their timeout.
                    WaitTimeForACommand = 8000;
                    Connected = true;
                    m_PINWidth = getIntOption("~PIN2Width", 5);
                    m_ExtendFmt = getIntOption("~ExtendFmt", 0) == 1 ? true : false;
                    MachineNumber = getIntOption("DeviceID", 1);
                    m_SupportWorkCode = getIntOption("WorkCode", 0);
                    // The version text decides the old or new rules in later calls, including the
                    // threshold conversion and the operation-log command.
                    GetFirmwareVersion(1, ref version);
                    WaitTimeFor1KData = 10000;
                    if (OnConnected != null)
                        OnConnected(this);
                    return true;
                }
                catch (Exception ex)
                {
                    commpro.Close();
                    Connected = false;
                    Console.WriteLine("///////Exception:" + ex.ToString());
                    return false;
                }
            }
            else
            {
                commpro.Close();
                Connected = false;
                return false;
            }
        }

        /// <summary>
        /// Sends the close command with a fixed 1000 timeout and does not check the reply. It then
        /// closes the link, clears Connected, raises OnDisConnected and returns true.
        /// </summary>
        public bool Disconnect()
        {
            ushort id = 1001;

            commpro.SendCmd(ref id, null, 0, 0, 1000);
            commpro.Close();
            Connected = false;
            if (OnDisConnected != null)
                OnDisConnected(this);
            return true;
        }

        /// <summary>
        /// Downloads the attendance log into Buffer in BlockSize pieces so Z_GetLog can walk it. On
        /// success the first 4 bytes give ALogSize and the cursor starts just after them. The
        /// template, user-data and operation-log fields are zeroed so the buffer is read as
        /// attendance data only. Reply 2001 maps to no data, and anything else to Z_ERROR_IO.
        /// </summary>
        public bool ReadLog(int NewLog)
        {
            int tmpsize;
            ushort id = 13;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            // Allocated once at 6 MiB and reused, so the whole log has to fit in that space.
            if (BufferLen == 0 || Buffer == null)
            {
                BufferLen = 6291456;
                Buffer = new byte[BufferLen];
            }

            tmpsize = commpro.ZEMBPRO_READDATA2(ref id, Buffer, BufferLen, 0, BlockSize, WaitTimeFor1KData);
            if (id == 2000 && tmpsize > 0)
            {
                TmpSize = 0;
                TmpBuffer = 0;
                cTmpBuffer = 0;
                UDataSize = 0;
                UDataBuffer = 0;
                cUDataBuffer = 0;
                cOLogBuffer = 0;
                OLogBuffer = 0;
                OLogSize = 0;

                ALogSize = BitConverter.ToInt32(Buffer, 0);
                ALogBuffer = sizeof(int);
                cALogBuffer = ALogBuffer;
                m_LastError = Z_ERROR_OK;
                return true;
            }
            else if (id == 2001)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
        }

        /// <summary>
        /// Sends a firmware file as one data transfer with an 8-byte parameter block, the int 2
        /// followed by 0xA0000000, both little-endian. The timeout is four times the usual one. An
        /// empty file gives Z_ERROR_PARAM without sending anything.
        /// </summary>
        public bool UpdateFirmware(string FirmwareFile)
        {
            byte[] FirmwareBuffer = new byte[1];
            ushort id = 110;
            int Length = 0;

            byte[] Version = new byte[8];
            byte[] FirmwareVersion = new byte[32];
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            FirmwareBuffer = LoadFirmware(FirmwareFile, FirmwareVersion, ref Length);
            if (FirmwareBuffer.Length > 0)
            {
                System.Array.Copy(BitConverter.GetBytes(2), Version, sizeof(int));
                System.Array.Copy(BitConverter.GetBytes(0xA0000000u), 0, Version, sizeof(int), sizeof(int));

                commpro.ZEMBPRO_SENDCMDDATA(ref id, FirmwareBuffer, Length, Version, Version.Length, 4 * WaitTimeForACommand);
                if (id != 2000)
                {
                    m_LastError = Z_ERROR_IO;
                    return false;
                }
                m_LastError = Z_ERROR_OK;
                return true;
            }
            m_LastError = Z_ERROR_PARAM;
            return false;
        }

        /// <summary>
        /// Sends EventMask as a 4-byte value. Only a 2000 reply counts as success.
        /// </summary>
        public bool RegEvent(int dwMachineNumber, int EventMask)
        {
            ushort id = 500;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            commpro.SendCmd(ref id, BitConverter.GetBytes(EventMask), sizeof(int), sizeof(int), WaitTimeForACommand);

            m_LastError = (id == 2000 ? Z_ERROR_OK : Z_ERROR_IO);
            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// Fetches the whole status block into a 200-byte buffer and returns one 32-bit entry
        /// chosen through StatusMap. Items outside 1..20 are rejected before anything is sent.
        /// Example: StatusItem 3 returns the int at bytes 24..27.
        /// </summary>
        public bool GetDeviceStatus(int dwMachineNumber, int StatusItem, ref int Value)
        {
            ushort id = 50;
            byte[] reply = new byte[200];

            if (StatusItem <= 0 || StatusItem > 20)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            int rc = commpro.SendCmd(ref id, reply, reply.Length, 0, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                Console.WriteLine("sendcmd failed :" + rc);

                return false;
            }
            Value = BitConverter.ToInt32(reply, StatusMap[StatusItem - 1] * 4);
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            return Z_ReadUserInfo();
        }

        /// <summary>
        /// Downloads the user table into UserBuffer, allocating 6 MiB when UserBufferLen is zero.
        /// On success UserSize is set from the 4-byte prefix and the read cursor is reset just
        /// after it, so GetAllUserID starts again from the first user. A failure leaves UserSize
        /// and the cursor unchanged.
        /// </summary>
        public bool Z_ReadUserInfo()
        {
            int tmpsize;
            ushort id = 9;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (UserBufferLen == 0)
            {
                UserBufferLen = 6291456;
                UserBuffer = new byte[UserBufferLen];
            }

            UserBuffer[0] = 5;
            tmpsize = commpro.ZEMBPRO_READDATA2(ref id, UserBuffer, UserBufferLen, 1, BlockSize, WaitTimeFor1KData);
            if (id == 2000 && tmpsize > 0)
            {
                UserSize = BitConverter.ToInt32(UserBuffer, 0);
                cUserBuffer = sizeof(int);
                m_LastError = Z_ERROR_OK;
                return true;
            }
            else if (id == 2001)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
        }

        /// <summary>
        /// Walks the user table one user per call through Z_GetUserInfo. With widths above 5, a
        /// nonzero PIN2 is reported as the enrollment number. The first 4 card bytes are kept in
        /// m_CardNumber. It returns false past the last user, and ReadAllUserID restarts the walk.
        /// </summary>
        public bool GetAllUserID(int dwMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwBackupNumber, ref int dwMachinePrivilege, ref int dwEnable)
        {
            int PIN = 0;
            int Privillege = 0;
            int Valid = 0;
            int PIN2 = 0;
            int Group = 0;
            int[] TZs = new int[5];
            byte[] Password = new byte[5];
            byte[] Card = new byte[10];
            byte[] Name = new byte[8];

            if (Z_GetUserInfo(ref PIN, Name, ref Privillege, ref Valid, Password, Card, ref PIN2, ref Group, TZs))
            {
                dwEMachineNumber = dwMachineNumber;
                if (m_PINWidth > 5 && PIN2 != 0) { PIN = PIN2; }
                dwEnrollNumber = PIN;
                dwBackupNumber = 0;
                dwMachinePrivilege = Privillege;
                dwEnable = Valid;
                m_LastEnrollNumber = PIN;
                Array.Copy(Card, m_CardNumber, 4);
                m_ValueSet = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds one user in the cached table, by PIN2 when PIN is 0 and by PIN otherwise, and
        /// copies its fields out. It returns 1 when found and 0 otherwise, matching Z_ERROR_OK and
        /// Z_ERROR_NO_DATA. Name receives 8 bytes, and Password and Card need room for the record's
        /// field lengths.
        /// </summary>
        public int Z_QueryUserInfo(int PIN, byte[] Name, ref int Privillege, ref int Valid, byte[] Password, byte[] Card, ref int PIN2, ref int Group, int[] TZs)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return 0;
            }
            if (UserSize == 0 || UserBuffer == null)
            {
                if (!Z_ReadUserInfo())
                {
                    return 0;
                }
            }
            TUser user;
            if (PIN == 0)
                user = SearchPIN2(UserBuffer, UserSize, PIN2);
            else
                user = SearchUID(UserBuffer, UserSize, PIN);
            if (user == null) return 0;

            Array.Copy(user.Name, Name, 8);
            // The privilege byte shifted right by one maps 0, 1, 3, 7 and 5 to public 0, 1, 2, 3
            // and 4; any other value leaves Privillege as passed in. Example: byte 7 shifts to 3,
            // giving public 2, and its set bit 0 makes Valid 0 below.
            if (user.Privillege >> 1 == 7) Privillege = 3;
            if (user.Privillege >> 1 == 5) Privillege = 4;
            if (user.Privillege >> 1 == 3) Privillege = 2;
            if (user.Privillege >> 1 == 1) Privillege = 1;
            if (user.Privillege >> 1 == 0) Privillege = 0;

            Valid = (user.Privillege & PRI_VALIDBIT) != 0 ? 0 : 1;

            Array.Copy(user.Password, Password, user.Password.Length);
            Array.Copy(user.Card, Card, user.Card.Length);
            PIN2 = (int)user.PIN2;
            Group = (user.Group & 0x0F);
            if (TZs != null)
                GetUserTZValue(user, TZs);
            return 1;
        }

        /// <summary>
        /// Reads one user for the public API and keeps the card, PIN2, group and time zones in
        /// fields. With widths above 5 the number moves to m_PIN2 and the PIN becomes 0, so the
        /// lookup goes by PIN2. Password1 is passed in the name slot and bName in the password
        /// slot, and the strings are decoded to match. Each string keeps the trailing zero bytes of
        /// its 20-byte array.
        /// </summary>
        public bool GetUserInfo(int dwMachineNumber, int dwEnrollNumber, ref string Name, ref string Password, ref int Privilege, ref bool Enabled)
        {
            int Privillege = 0;
            int Valid = 0;
            byte[] Password1 = new byte[20];
            byte[] bName = new byte[20];
            if (m_PINWidth > 5) { m_PIN2 = dwEnrollNumber; dwEnrollNumber = 0; }
            m_ValueSet = false;
            m_LastError = Z_QueryUserInfo(dwEnrollNumber, Password1, ref Privillege, ref Valid, bName, m_CardNumber, ref m_PIN2, ref m_Group, m_TZs);
            if (Z_ERROR_OK == m_LastError)
            {
                Name = Encoding.Default.GetString(Password1);
                Password = Encoding.Default.GetString(bName);
                Privilege = Privillege;
                Enabled = Valid == 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the user at cUserBuffer and advances the cursor by one record, downloading the
        /// table first when it is empty. It uses the same privilege and Valid mapping as
        /// Z_QueryUserInfo and copies 5 password bytes. Past the last record it sets
        /// Z_ERROR_NO_DATA and returns false.
        /// </summary>
        public bool Z_GetUserInfo(ref int PIN, byte[] Name, ref int Privillege, ref int Valid, byte[] Password, byte[] Card, ref int PIN2, ref int Group, int[] TZs)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (UserSize == 0 || UserBuffer == null)
            {
                if (!ReadAllUserID(1))
                {
                    m_LastError = Z_ERROR_IO;
                    return false;
                }
            }
            // A successful download can still produce an empty table.
            if (UserSize == 0 || UserBuffer == null)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            if (cUserBuffer < UserSize)
            {
                TUser user = new TUser();
                user = (TUser)RawDeserialize(UserBuffer, cUserBuffer, typeof(TUser));
                cUserBuffer += Marshal.SizeOf(user);
                PIN = user.PIN;
                Array.Copy(user.Name, Name, user.Name.Length);
                if (user.Privillege >> 1 == 7) Privillege = 3;
                if (user.Privillege >> 1 == 5) Privillege = 4;
                if (user.Privillege >> 1 == 3) Privillege = 2;
                if (user.Privillege >> 1 == 1) Privillege = 1;
                if (user.Privillege >> 1 == 0) Privillege = 0;
                if ((user.Privillege & 1) != 0)
                    Valid = 0;
                else
                    Valid = 1;
                Array.Copy(user.Password, Password, 5);
                Array.Copy(user.Card, Card, user.Card.Length);
                PIN2 = (int)user.PIN2;
                Group = user.Group & 0x0F;
                GetUserTZValue(user, TZs);
                m_LastError = Z_ERROR_OK;
                return true;
            }
            m_LastError = Z_ERROR_NO_DATA;
            return false;
        }

        /// <summary>
        /// Reads the IPAddress option. The value is taken as 20 bytes starting at offset 10, which
        /// is just past the 9-character name and its terminating zero.
        /// </summary>
        public bool GetIPAddress(int dwMachineNumber, ref String IPAddress)
        {
            ushort id = 11;
            byte[] reply = new byte[100];
            string Option = "IPAddress";

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            System.Array.Copy(Encoding.Default.GetBytes(Option), reply, Option.Length);

            commpro.SendCmd(ref id, reply, 100, Option.Length, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }

            IPAddress = Encoding.Default.GetString(reply, 10, 20);

            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            return ReadLog(0);
        }

        /// <summary>
        /// Sends template bytes and reads a 32-bit user number from the first 4 bytes of the reply,
        /// converted to PIN2 for widths above 5. The data must fit the 2048-byte buffer, and the
        /// reply is limited to 1024 bytes.
        /// </summary>
        private bool Z_TestUserTmp(ref int PIN, byte[] TmpData, int Size)
        {
            ushort id = 1011;
            byte[] cmdData = new byte[2048];

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            Array.Clear(cmdData, 0, cmdData.Length);
            Array.Copy(TmpData, cmdData, Size);
            commpro.SendCmd(ref id, cmdData, 1024, Size, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            if (cmdData != null)
            {
                if (m_PINWidth <= 5)
                    PIN = BitConverter.ToInt32(cmdData, 0);
                else
                    PIN = GetPIN2(BitConverter.ToInt32(cmdData, 0));
                m_LastError = Z_ERROR_OK;
                return true;
            }
            m_LastError = Z_ERROR_NO_DATA;
            return false;
        }

        /// <summary>
        /// Private version of GetDeviceStatus that also stores status bytes 4, 6 and 8 and sets
        /// dcInit. SetEnrollData calls it with item 3 before and after adding a template so it can
        /// compare the counts.
        /// </summary>
        private bool Z_GetDeviceStatus(int StatusItem, ref int Value)
        {
            ushort id = 50;
            byte[] MapStatus = new byte[200];

            if (StatusItem <= 0 || StatusItem > 20)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, MapStatus, MapStatus.Length, 0, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            dcInit = 1;
            dcLog = MapStatus[8];
            dcTmp = MapStatus[6];
            dcUser = MapStatus[4];
            Value = BitConverter.ToInt32(MapStatus, StatusMap[StatusItem - 1] * 4);
            m_LastError = Z_ERROR_OK;
            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// Adds a template for a user. The command data is the 16-bit internal PIN, 0xFF in byte 2,
        /// zeros in bytes 3..10, the length in bytes 11..12 and the template from byte 13, so
        /// dwTmpSize must not exceed 2035. The SendCmd result chooses the error: 2, 1 and 4 map to
        /// the constants below, and anything else to Z_ERROR_IO.
        /// </summary>
        public bool Z_AppendUserTmp(int PIN, byte[] TmpData, int dwTmpSize)
        {
            ushort id = 17;
            byte[] cmdData = new byte[2048];
            Int32 reply;
            int TmpLen = 0;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            Array.Copy(TmpData, 0, cmdData, 13, dwTmpSize);
            TmpLen = dwTmpSize;
            Array.Copy(BitConverter.GetBytes((UInt16)GetPIN1(PIN)), cmdData, sizeof(ushort));
            cmdData[2] = 0xff;
            Array.Copy(BitConverter.GetBytes((UInt16)TmpLen), 0, cmdData, 11, sizeof(ushort));

            reply = commpro.SendCmd(ref id, cmdData, 0, TmpLen + 13, WaitTimeForACommand);

            if (id != 2000)
            {
                if (reply == 2)
                {
                    m_LastError = Z_ERROR_REPEAT_DATA;
                }
                else if (reply == 1)
                {
                    m_LastError = Z_ERROR_NO_SPACE;
                }
                else if (reply == 4)
                {
                    m_LastError = Z_ERROR_DATA_EXISTED;
                }
                else
                {
                    m_LastError = Z_ERROR_IO;
                }
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Backup numbers below 10 add a template, 10 writes a password onto the user, and other
        /// numbers give Z_ERROR_PARAM. After a good append Z_RefreshData runs, and its outcome
        /// becomes the result. A failed append still counts as success when status item 3 grew, so
        /// a template the terminal stored despite a failed reply is reported as stored.
        /// </summary>
        public bool SetEnrollData(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber, int dwMachinePrivilege, byte[] dwEnrollData, int dwPassWord, int Size)
        {
            int PIN = 0;
            int Privillege = 0;
            int Valid = 0;
            int Group = 0;
            int[] TZs = new int[5];
            byte[] Password = new byte[20];
            byte[] CSN = new byte[10];
            byte[] Name = new byte[20];

            if (dwBackupNumber < 10)
            {
                int oldcount, newcount;
                oldcount = 0; newcount = 0;
                Z_GetDeviceStatus(3, ref oldcount);

                if (Z_ERROR_OK == m_LastError)
                {
                    Z_AppendUserTmp(dwEnrollNumber, dwEnrollData, Size);
                    if (m_LastError == Z_ERROR_OK)
                    {
                        Z_RefreshData();
                    }
                    else
                    {
                        int Result = m_LastError;
                        Z_GetDeviceStatus(3, ref newcount);
                        // The counts are compared only when the second status read succeeded;
                        // otherwise the append error is restored.
                        if (m_LastError == Z_ERROR_OK && newcount > oldcount) { m_LastError = Z_ERROR_OK; if (m_LastError == Z_ERROR_OK) m_NeedRefresh = true; }
                        else m_LastError = Result;
                    }
                }
            }
            else if (dwBackupNumber == 10)
            {
                // For the password case the existing user is read, by PIN2 for wide numbers. The
                // password is set to the 4 bytes of dwPassWord, or cleared when it is negative,
                // and the user is written back. A missing user (no data) is created with that
                // password and dwMachinePrivilege.
                if (m_PINWidth > 5) { PIN = dwEnrollNumber; dwEnrollNumber = 0; }
                m_LastError = Z_QueryUserInfo(dwEnrollNumber, Name, ref Privillege, ref Valid, Password, CSN, ref PIN, ref Group, TZs);
                Array.Clear(Password, 0, Password.Length);
                if (dwPassWord >= 0)
                    Array.Copy(BitConverter.GetBytes(dwPassWord), Password, sizeof(int));
                if (Z_ERROR_OK == m_LastError || m_LastError == Z_ERROR_NO_DATA)
                {
                    Z_SetUserInfo(dwEnrollNumber, Name, dwMachinePrivilege, Valid, Password, CSN, PIN, Group, TZs);
                }
                if (Z_ERROR_OK == m_LastError) m_ValueSet = false;
                m_ValueSet = false;
                Array.Clear(m_CardNumber, 0, m_CardNumber.Length);
            }
            else
            {
                m_LastError = Z_ERROR_PARAM;
            }
            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// Decodes template text with DecodeStr into a 2048-byte buffer and passes the bytes on.
        /// Text that decodes to nothing gives Z_ERROR_PARAM without sending.
        /// </summary>
        public bool SetEnrollDataStr(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber, int dwMachinePrivilege, String dwEnrollData, int dwPassWord)
        {
            byte[] DataBuffer = new byte[2048];
            int DataSize = 0;
            DataSize = DecodeStr(dwEnrollData, DataBuffer);
            if (DecodeStr(dwEnrollData, DataBuffer) != 0)
            {
                return SetEnrollData(dwMachineNumber, dwEnrollNumber, dwEMachineNumber, dwBackupNumber, dwMachinePrivilege, DataBuffer, dwPassWord, DataSize);
            }
            m_LastError = Z_ERROR_PARAM;
            return false;
        }

        /// <summary>
        /// Returns the next attendance record, downloading the log first when none is held. Packed
        /// records go through UnpackAttLog, with times rebuilt against LastTime. Extended records
        /// are read whole as TExtendAttLog and also give a work code and a 16-bit reserved value.
        /// DecodeTime turns the seconds into calendar parts.
        /// </summary>
        public bool Z_GetLog(ref int PIN, ref byte VerifyMode, ref byte State, ref int Year, ref int Month, ref int Day, ref int Hour, ref int Minute, ref int Second, ref int WorkCode, ref int Reserved)
        {
            TAttLog log = new TAttLog();
            TExtendAttLog extlog = new TExtendAttLog();

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (ALogSize == 0 || Buffer == null)
            {
                if (!ReadLog(1))
                {
                    m_LastError = Z_ERROR_IO;
                    return false;
                }
            }
            if (ALogSize == 0 || ALogBuffer == 0)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            if (cALogBuffer < ALogSize)
            {
                int rc;
                if (!m_ExtendFmt)
                {
                    rc = UnpackAttLog(Buffer, cALogBuffer, log);
                    cALogBuffer += rc;
                    // A PIN of 65535 is treated as the end of the records, and so is a cursor that
                    // has moved past the buffer.
                    if (log.PIN == 65535 || cALogBuffer > BufferLen)
                    {
                        m_LastError = Z_ERROR_NO_DATA;
                        return false;
                    }
                    if (m_PINWidth > 5)
                        PIN = GetPIN2(log.PIN);
                    else
                        PIN = log.PIN;
                    VerifyMode = log.verified;
                    State = log.status;
                    // A 4-byte record holds an offset and an 8-byte record a full time. Example: a
                    // full record at T followed by a short one with offset 272 gives T + 272.
                    if (rc == sizeof(int))
                    {
                        log.time_second += LastTime;
                    }
                    else
                        LastTime = log.time_second;
                    DateTime t = new DateTime();
                    t = DecodeTime((int)log.time_second, t);
                    Year = t.Year;
                    Month = t.Month;
                    Day = t.Day;
                    Hour = t.Hour;
                    Minute = t.Minute;
                    Second = t.Second;
                }
                else
                {
                    rc = Marshal.SizeOf(extlog);
                    extlog = (TExtendAttLog)RawDeserialize(Buffer, cALogBuffer, typeof(TExtendAttLog));
                    cALogBuffer += rc;
                    PIN = (Int32)extlog.PIN;
                    VerifyMode = extlog.verified;
                    State = extlog.status;
                    DateTime t = new DateTime();
                    t = DecodeTime((int)extlog.time_second, t);
                    Year = t.Year;
                    Month = t.Month;
                    Day = t.Day;
                    Hour = t.Hour;
                    Minute = t.Minute;
                    Second = t.Second;
                    WorkCode = (int)extlog.workcode;

                    Reserved = BitConverter.ToInt16(extlog.reserved, 0);
                }
                m_LastError = Z_ERROR_OK;
                return true;
            }
            m_LastError = Z_ERROR_NO_DATA;
            return false;
        }

        /// <summary>
        /// Wraps Z_GetLog for the public API. It drops seconds, work code and reserved value and
        /// reports dwMachineNumber as both machine numbers.
        /// </summary>
        public bool GetGeneralLogData(int dwMachineNumber, ref int dwTMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwVerifyMode, ref int dwInOutMode, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute)
        {
            int PIN = 0;
            byte VerifyMode = 0;
            byte State = 0;
            int Year = 0, Month = 0, Day = 0, Hour = 0, Minute = 0, Second = 0;
            int WorkCode = 0;
            int Reserved = 0;

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            Z_GetLog(ref PIN, ref VerifyMode, ref State, ref Year, ref Month, ref Day, ref Hour, ref Minute, ref Second, ref WorkCode, ref Reserved);
            if (m_LastError == Z_ERROR_OK)
            {
                dwTMachineNumber = dwMachineNumber;
                dwEnrollNumber = PIN;
                dwEMachineNumber = dwMachineNumber;
                dwVerifyMode = VerifyMode;
                dwInOutMode = State;
                dwYear = Year;
                dwMonth = Month;
                dwDay = Day;
                dwHour = Hour;
                dwMinute = Minute;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Asks the terminal to clear its log, allowing 2000 more than the usual timeout. Records
        /// already downloaded into Buffer stay there.
        /// </summary>
        public bool ClearLogData(int dwMachineNumbe)
        {
            ushort id = 15;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, null, 0, 0, 2000 + WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool Z_EnableDevice()
        {
            ushort id = 1002;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, null, 0, 0, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Sends TimeOutSec as a 4-byte value with the disable command. EnableDevice passes 0.
        /// </summary>
        public bool Z_DisableDevice(int TimeOutSec)
        {
            ushort id = 1003;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            byte[] data = BitConverter.GetBytes(TimeOutSec);
            commpro.SendCmd(ref id, data, sizeof(int), sizeof(int), WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool EnableDevice(int dwMachineNumber, bool bFlag)
        {
            if (bFlag)
            {
                return Z_EnableDevice();
            }
            else
            {
                return Z_DisableDevice(0);
            }
        }

        /// <summary>
        /// Stores a template in a given finger slot. The command data is the 16-bit internal PIN
        /// from GetPIN1, the finger index in byte 2, the length in bytes 3..4 and the template from
        /// byte 5, so up to 2043 bytes fit. Reply codes map to errors as in Z_AppendUserTmp, and
        /// 1000 is added to the timeout.
        /// </summary>
        public bool Z_SetUserTmp(int PIN, int FingerIndex, byte[] TmpData, int dwTmpSize)
        {
            ushort id = 10;
            byte[] cmdData = new byte[2048];
            Int32 reply;
            int TmpLen = 0;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            Array.Copy(TmpData, 0, cmdData, 5, dwTmpSize);
            TmpLen = dwTmpSize;
            Array.Copy(BitConverter.GetBytes((UInt16)GetPIN1(PIN)), cmdData, sizeof(ushort));
            cmdData[2] = (byte)FingerIndex;
            Array.Copy(BitConverter.GetBytes((UInt16)TmpLen), 0, cmdData, 3, sizeof(ushort));
            reply = commpro.SendCmd(ref id, cmdData, 0, TmpLen + 5, 1000 + WaitTimeForACommand);

            if (id != 2000)
            {
                if (reply == 2)
                {
                    m_LastError = Z_ERROR_REPEAT_DATA;
                }
                else if (reply == 1)
                {
                    m_LastError = Z_ERROR_NO_SPACE;
                }
                else if (reply == 4)
                {
                    m_LastError = Z_ERROR_DATA_EXISTED;
                }
                else
                {
                    m_LastError = Z_ERROR_IO;
                }
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Requests one finger template. TmpData first carries the 16-bit internal PIN and the
        /// finger index, 3 bytes sent, and the reply then overwrites it. Size gives the room in
        /// TmpData on entry and the reply length on return. A 2001 reply maps to no data.
        /// </summary>
        public bool Z_GetUserTmp(int PIN, int FingerIndex, byte[] TmpData, ref int Size)
        {
            ushort id = 9;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            Array.Copy(BitConverter.GetBytes(GetPIN1(PIN)), TmpData, sizeof(ushort));
            TmpData[2] = (byte)FingerIndex;
            Size = commpro.SendCmd(ref id, TmpData, Size, sizeof(uint) - 1, WaitTimeFor1KData);
            if (id == 2001)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Deletes one finger slot. Reply 2001 with result 2 is reported as no data, which
        /// DeleteEnrollData treats as an empty slot rather than an error.
        /// </summary>
        public bool Z_DelUserTmp(int PIN, int FingerIndex)
        {
            ushort id = 19;
            byte[] data = new byte[6];
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            Array.Copy(BitConverter.GetBytes((UInt16)GetPIN1(PIN)), data, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes((UInt16)GetPIN1(PIN)), data, sizeof(ushort));
            data[2] = (byte)FingerIndex;
            int reply = commpro.SendCmd(ref id, data, 0, 3, 4000 + WaitTimeForACommand);
            if (id == 2001 && reply == 2)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Deletes a user by internal PIN after translating a PIN2, allowing 16000 more than the
        /// usual timeout. On success the cached table is dropped so later lookups download the
        /// changed list.
        /// </summary>
        public bool Z_DelUser(int PIN)
        {
            ushort id = 18;
            TUser user = new TUser();
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            PIN = GetPIN1(PIN);
            int reply;
            byte[] data = new byte[2];
            Array.Copy(BitConverter.GetBytes((UInt16)PIN), data, sizeof(ushort));
            reply = commpro.SendCmd(ref id, data, 0, sizeof(ushort), 1000 * 16 + WaitTimeForACommand);
            if (id == 2001 && reply == 2)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            DropUserBuffer();
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Builds a TUser record and uploads it whole. With PIN 0, the PIN2 is looked up in the
        /// cached table and then the batch table: a known user keeps its PIN, and a new one gets
        /// the value chosen by QueryFreeUserID. PINs from 65535 up give Z_ERROR_LENOVER. Name and
        /// Password must be at least as long as the record fields. The cached table is dropped
        /// after a good reply.
        /// </summary>
        public bool Z_SetUserInfo(int PIN, byte[] Name, int Privillege, int Valid, byte[] Password, byte[] Card, int PIN2, int Group, int[] TZs)
        {
            ushort id = 8;
            TUser user = new TUser();
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (PIN >= 65535)
            {
                m_LastError = Z_ERROR_LENOVER;
                return false;
            }
            // Loads the table if needed so the searches below see the terminal's current users.
            if (UserBuffer == null || UserBufferLen == 0) Z_ReadUserInfo();
            TUser tmpUser = null;
            if (PIN == 0)
            {
                tmpUser = SearchPIN2(UserBuffer, UserSize, PIN2);
                if (tmpUser == null && IsBatchUpdate)
                {
                    tmpUser = SearchPIN2(BatchTmpUserInfo, BatchTmpSize, PIN2);
                }
                if (tmpUser == null)
                {
                    PIN = QueryFreeUserID(PIN2);
                }
                else
                { PIN = tmpUser.PIN; }
            }
            else
            {
                if (PIN2 == 0)
                    tmpUser = SearchUID(UserBuffer, UserSize, PIN);
            }
            user.PIN = (UInt16)PIN;
            Array.Copy(Name, user.Name, user.Name.Length);
            Array.Copy(Password, user.Password, user.Password.Length);
            // Public privileges 1, 2 and 3 become role values 2, 6 and 14, and other values pass
            // through unchanged.
            if (Privillege == 2)
            {
                Privillege = 6;
            }
            else if (Privillege == 1)
            {
                Privillege = 2;
            }
            else if (Privillege == 3)
            {
                Privillege = 14;
            }
            // Bit 0 marks a disabled user. Example: public privilege 2 with Valid 0 gives 6 | 1 =
            // 7.
            user.Privillege = (byte)((Privillege) | (Valid == 0 ? 1 : 0));

            user.PIN2 = (UInt32)PIN2;
            // With a PIN given and PIN2 0, the stored PIN2 is kept, or the PIN itself is used when
            // the stored one is also 0.
            if (PIN2 == 0 && tmpUser != null)
            {
                user.PIN2 = tmpUser.PIN2;
                if (user.PIN2 == 0) user.PIN2 = (UInt32)PIN;
            }
            if (Card != null)
            {
                Array.Copy(Card, user.Card, user.Card.Length);
            }
            user.Group = (byte)(Group & 0x0F);
            SetUserTZValue(user, TZs);
            byte[] DataBuffer = new byte[Marshal.SizeOf(user)];
            Array.Copy(RawSerialize(user), DataBuffer, Marshal.SizeOf(user));
            commpro.SendCmd(ref id, DataBuffer, Marshal.SizeOf(user), Marshal.SizeOf(user), WaitTimeForACommand + 2000);
            if (id == 2000)
            {
                DropUserBuffer();
                m_LastError = Z_ERROR_OK;
                return true;
            }
            else
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
        }

        /// <summary>
        /// Dispatches on dwBackupNumber: 12 deletes the user, 11 clears finger slots 0..9, 10
        /// clears the password, and 0..9 clear one slot. Clearing the password also deletes the
        /// user when no template remains, and clearing a slot also deletes the user when no other
        /// slot and no password remain.
        /// </summary>
        public bool DeleteEnrollData(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber)
        {
            if (dwBackupNumber == 12)
            {
                return Z_DelUser(dwEnrollNumber);
            }
            else if (dwBackupNumber == 11)
            {
                bool Deleted = false;
                // Stops at the first error other than no data. If at least one slot was deleted, a
                // trailing no-data result is turned into success.
                for (dwBackupNumber = 0; dwBackupNumber < 10; dwBackupNumber++)
                {
                    Z_DelUserTmp(dwEnrollNumber, dwBackupNumber);
                    if (m_LastError != Z_ERROR_OK && m_LastError != Z_ERROR_NO_DATA)
                    {
                        break;
                    }
                    if (m_LastError == Z_ERROR_OK) m_NeedRefresh = Deleted = true;
                }
                if (Deleted && m_LastError == Z_ERROR_NO_DATA) m_LastError = Z_ERROR_OK;
            }
            else if (dwBackupNumber == 10)
            {
                int PIN = dwEnrollNumber;
                int Privillege = 0;
                int Valid = 0;
                int PIN2 = 0;
                int Group = 0;
                int[] TZs = new int[5];
                byte[] Password = new byte[10];
                byte[] Card = new byte[10];
                byte[] Name = new byte[10];
                // For wide numbers the lookup goes by PIN2, and PIN becomes 0 so Z_SetUserInfo
                // resolves the internal PIN again.
                if (m_PINWidth > 5) { PIN2 = dwEnrollNumber; PIN = 0; }
                m_LastError = Z_QueryUserInfo(PIN, Name, ref Privillege, ref Valid, Password, Card, ref PIN2, ref Group, TZs);
                if (m_LastError == Z_ERROR_OK)
                {
                    if (Password[0] != 0)
                    {
                        Array.Clear(Password, 0, Password.Length);
                        Z_SetUserInfo(PIN, Name, Privillege, Valid, Password, Card, PIN2, Group, TZs);
                        if (m_LastError == Z_ERROR_OK)
                        {
                            int i;
                            int DataSize = 0;
                            bool Found;
                            byte[] DataBuffer = new byte[2048];
                            Found = false;
                            for (i = 0; i < 10; i++)
                            {
                                if (Z_GetUserTmp(dwEnrollNumber, i, DataBuffer, ref DataSize))
                                {
                                    Found = true;
                                    break;
                                }
                            }
                            if (!Found) Z_DelUser(dwEnrollNumber);
                        }
                    }
                    else
                    {
                        m_LastError = Z_ERROR_OK;
                    }
                }
            }
            else if (dwBackupNumber >= 0 && dwBackupNumber < 10)
            {
                Z_DelUserTmp(dwEnrollNumber, dwBackupNumber);
                int Result = m_LastError;
                if (m_LastError == Z_ERROR_OK || m_LastError == Z_ERROR_NO_DATA)
                {
                    int i;
                    int DataSize = 0;
                    bool Found = false;
                    byte[] DataBuffer = new byte[2048];
                    Found = false;
                    for (i = 0; i < 10; i++)
                    {
                        if (i != dwBackupNumber && Z_GetUserTmp(dwEnrollNumber, i, DataBuffer, ref DataSize))
                        {
                            Found = true;
                            break;
                        }
                    }
                    if (!Found)
                    {
                        byte[] Name = new byte[10];
                        byte[] Password = new byte[10];
                        byte[] Card = new byte[10];
                        int PIN;
                        int Privillege = 0;
                        int Valid = 0;
                        int PIN2 = 0;
                        int Group = 0;
                        int[] TZs = new int[5];
                        PIN = dwEnrollNumber;
                        if (m_PINWidth > 5) { PIN2 = dwEnrollNumber; dwEnrollNumber = 0; }
                        if (Z_QueryUserInfo(dwEnrollNumber, Name, ref Privillege, ref Valid, Password, Card, ref PIN2, ref Group, TZs) != 0)
                        {
                            if (Password[0] == 0) Z_DelUser(PIN);
                        }
                    }
                    // Reports the slot deletion's own outcome, not that of the checks and
                    // deletions that followed it.
                    m_LastError = Result;
                }
            }
            else
            {
                m_LastError = Z_ERROR_PARAM;
            }
            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// Same clear command as ClearLogData, allowing 2000 more than the usual timeout.
        /// </summary>
        public bool Z_ClearLogData()
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 15;
            commpro.SendCmd(ref id, null, 0, 0, 2000 + WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }
            return m_LastError == Z_ERROR_OK;
        }

        public bool ClearGLog(int dwMachineNumberl)
        {
            return Z_ClearLogData();
        }

        /// <summary>
        /// Returns a template for backup numbers below 10, and for 10 and up only the user's
        /// privilege and password. Both machine numbers must match, or Z_ERROR_PARAM results. The
        /// template read allows 1024 bytes. dwPassWord becomes -1 when the first password byte is
        /// 0, and otherwise the first 4 password bytes read as an int. The result is true once the
        /// template step succeeded.
        /// </summary>
        public bool GetEnrollData(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber, ref int dwMachinePrivilege, byte[] dwEnrollData, ref int dwPassWord, ref int dwTempSize)
        {
            int PIN = 0;
            int tmpsize = 0;
            int Privillege = 0;
            int Valid = 0;
            byte[] Password = new byte[10];
            byte[] Name = new byte[10];
            tmpsize = 1024;
            if (dwEMachineNumber != dwMachineNumber)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }
            if (dwBackupNumber < 10)
            {
                Z_GetUserTmp(dwEnrollNumber, dwBackupNumber, dwEnrollData, ref tmpsize);
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }
            if (m_LastError == Z_ERROR_OK)
            {
                int PIN2 = 0;
                dwTempSize = tmpsize;
                // For wide numbers the PIN2 is resolved to the internal PIN, so the user lookup
                // below goes by PIN.
                if (m_PINWidth > 5)
                {
                    PIN2 = Z_QueryUserByPIN2(dwEnrollNumber);
                    if (PIN2 != 0) dwEnrollNumber = PIN2;
                }
                Z_QueryUserInfo(dwEnrollNumber, Name, ref Privillege, ref Valid, Password, m_CardNumber, ref m_PIN2, ref PIN, null);
                if (m_LastError == Z_ERROR_OK)
                {
                    dwMachinePrivilege = Privillege;
                    dwPassWord = -1;
                    if (Password[0] != 0)
                    {
                        Password[5] = 0;
                        dwPassWord = BitConverter.ToInt32(Password, 0);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as GetEnrollData, with the template turned into text by EncodeStr. The
        /// 2048-character array holds the hex form of up to 1023 bytes, or the Base64 form of the
        /// full 1024.
        /// </summary>
        public bool GetEnrollDataStr(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber, ref int dwMachinePrivilege, ref string dwEnrollData, ref int dwPassWord)
        {
            int tmpsize = 0;
            byte[] DataBuffer = new byte[1024];
            bool rc = GetEnrollData(dwMachineNumber, dwEnrollNumber, dwEMachineNumber, dwBackupNumber, ref dwMachinePrivilege, DataBuffer, ref dwPassWord, ref tmpsize);
            if (rc)
            {
                char[] cp = new Char[2048];

                tmpsize = EncodeStr(cp, DataBuffer, tmpsize);
                dwEnrollData = new string(cp, 0, tmpsize);
                return true;
            }

            return false;

        }

        public bool SetUserTmp(int dwMachineNumber, int dwEnrollNumber, int dwFingerIndex, byte[] TmpData, int dwTmpSize)
        {
            return Z_SetUserTmp(dwEnrollNumber, dwFingerIndex, TmpData, dwTmpSize);
        }

        /// <summary>
        /// Writes a user from strings; names and passwords longer than 20 characters throw on the
        /// copy. A password starting with '-' is cleared. For wide numbers the number goes in as
        /// PIN2 with PIN 0, so Z_SetUserInfo resolves or allocates the internal PIN. For narrow
        /// numbers, values from 65535 up give Z_ERROR_LENOVER. The cached card is cleared
        /// afterward.
        /// </summary>
        public bool SetUserInfo(int dwMachineNumber, int dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
            byte[] Name10 = new byte[20];
            byte[] Password10 = new byte[20];
            Array.Copy(Encoding.Default.GetBytes(Name), Name10, Name.Length);
            Array.Copy(Encoding.Default.GetBytes(Password), Password10, Password.Length);

            if (Password10[0] == (byte)'-')
                Array.Clear(Password10, 0, Password10.Length);

            int[] TZs = m_TZs;
            // All-zero cached zones are sent as null, which makes SetUserTZValue leave the
            // record's time zones untouched.
            if (m_TZs[0] == 0 && m_TZs[1] == 0 && m_TZs[2] == 0)
                TZs = null;
            if (m_ValueSet)
            {
                if (m_PINWidth > 5) Z_SetUserInfo(0, Name10, Privilege, Enabled ? 1 : 0, Password10, m_CardNumber, dwEnrollNumber, m_Group, TZs);
                else
                    if (dwEnrollNumber >= 65535)
                    m_LastError = Z_ERROR_LENOVER;
                else
                    Z_SetUserInfo(dwEnrollNumber, Name10, Privilege, Enabled ? 1 : 0, Password10, m_CardNumber, 0, m_Group, TZs);
            }
            else
            {
                // Without cached values, a wide-number user is sent with group 1, no card and no
                // time zones.
                if (m_PINWidth > 5) Z_SetUserInfo(0, Name10, Privilege, Enabled ? 1 : 0, Password10, null, dwEnrollNumber, 1, null);
                else
                    if (dwEnrollNumber >= 65535)
                    m_LastError = Z_ERROR_LENOVER;
                else
                    Z_SetUserInfo(dwEnrollNumber, Name10, Privilege, Enabled ? 1 : 0, Password10, null, 0, m_Group, TZs);
            }
            m_ValueSet = false;
            Array.Clear(m_CardNumber, 0, m_CardNumber.Length);
            return m_LastError == Z_ERROR_OK;
        }

        public bool DelUserTmp(int dwMachineNumber, int dwEnrollNumber, int dwFingerIndex)
        {
            return Z_DelUserTmp(dwEnrollNumber, dwFingerIndex);
        }

        // the users changed on the terminal: the next lookup reads them again
        private void DropUserBuffer()
        {
            UserBuffer = null;
            UserBufferLen = 0;
            UserSize = 0;
        }

        /// <summary>
        /// Sends the clear command with 2000 added to the timeout and, on success, drops the cached
        /// table so later lookups reflect the terminal's new state.
        /// </summary>
        public bool Z_ClearAdministrators()
        {
            ushort id = 20;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, null, 0, 0, 2000 + WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            DropUserBuffer();
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool ClearAdministrators(int dwMachineNumber)
        {
            return Z_ClearAdministrators();
        }

        /// <summary>
        /// Sends the clear command with 3000 added to the timeout. It then drops Buffer, so the
        /// next log read allocates again, and zeroes UserSize, so the next user lookup downloads
        /// again; UserBuffer itself is kept for reuse.
        /// </summary>
        public bool ClearKeeperData(int dwMachineNumber)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 14;
            commpro.SendCmd(ref id, null, 0, 0, 3000 + WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            if (Buffer != null)
            {
                Buffer = null;
            }
            if (UserBuffer != null)
            {
                UserSize = 0;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Items 1, 10, 11 and 12 are answered with fixed values without sending anything. I_Option
        /// sends the incoming Value as a 4-byte request and does not change Value. Other items read
        /// the option named at OptionStrs[InfoItem - 2], so InfoItem must lie in 2..69, and convert
        /// its number for the caller.
        /// </summary>
        public bool Z_GetDeviceInfo(int InfoItem, ref int Value)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 11;
            byte[] reply = new byte[100];
            int opValue;
            String sValue;

            switch (InfoItem)
            {
                case 1:
                    Value = 500;
                    m_LastError = Z_ERROR_OK;
                    return true;
                case 10:
                    Value = (int)0;
                    m_LastError = Z_ERROR_OK;
                    return true;	// Not Support
                case 11:
                    Value = (int)0;
                    m_LastError = Z_ERROR_OK;
                    return true;	// Not Support
                case 12:
                    Value = (int)1;
                    m_LastError = Z_ERROR_OK;
                    return true;	// Not Support
                case I_Option:
                    System.Array.Copy(BitConverter.GetBytes(Value), reply, sizeof(int));
                    commpro.SendCmd(ref id, reply, 100, sizeof(int) + 1, WaitTimeForACommand);

                    m_LastError = (id != 2000 ? Z_ERROR_IO : Z_ERROR_OK);
                    return m_LastError == Z_ERROR_OK;
                default:
                    if (InfoItem < 1 && InfoItem > OptionCount)
                    {
                        m_LastError = Z_ERROR_PARAM;
                    }
                    if (InfoItem == 65)
                    {
                        m_LastError = Z_ERROR_PARAM;
                    }

                    System.Array.Copy(Encoding.Default.GetBytes(OptionStrs[InfoItem - 2]),
                        reply, OptionStrs[InfoItem - 2].Length);
                    commpro.SendCmd(ref id, reply, 100, OptionStrs[InfoItem - 2].Length, WaitTimeForACommand);

                    if (id != 2000)
                    {
                        m_LastError = Z_ERROR_IO;
                        return false;
                    }
                    // The value is read as 32 bytes just past the name and one separator byte. An
                    // empty value, or one starting with '\0', counts as 0.
                    sValue = Encoding.Default.GetString(reply, OptionStrs[InfoItem - 2].Length + 1, 32);

                    if (sValue.Length > 0 && sValue[0] != '\0')
                    {
                        opValue = Convert.ToInt32(sValue);
                    }
                    else
                    {
                        opValue = 0;
                    }
                    // The terminal stores the character code of a letter as a number. 69 ('E')
                    // gives IL_English, 84 ('T') IL_TChinese, 76 ('L') IL_Tai, and any other value
                    // IL_Chinese.
                    if (InfoItem == I_Language)
                    {
                        Value = opValue;
                        if (Value == 'E')
                            Value = IL_English;
                        else if (Value == 'T')
                            Value = IL_TChinese;
                        else if (Value == 'L')
                            Value = IL_Tai;
                        else
                            Value = IL_Chinese;
                    }
                    else if (InfoItem == I_BaudRate)
                    {
                        switch (opValue)
                        {
                            case 1200:
                                Value = IB_1200; break;
                            case 2400:
                                Value = IB_2400; break;
                            case 4800:
                                Value = IB_4800; break;
                            case 9600:
                                Value = IB_9600; break;
                            case 19200:
                                Value = IB_19200; break;
                            case 38400:
                                Value = IB_38400; break;
                            case 57600:
                                Value = IB_57600; break;
                            default:
                                Value = IB_115200; break;
                        }
                    }
                    else if (InfoItem >= I_MThreshold && InfoItem <= I_VThreshold)
                    {
                        // Example: a stored 50 reads back as 30 on either path, as 50 - 20 for old
                        // firmware and through CalcNewThreshold otherwise.
                        if (String.Compare(version, VER504) < 0)
                            Value = opValue - 20;
                        else Value = CalcNewThreshold(opValue);
                    }
                    else
                        Value = opValue;

                    m_LastError = Z_ERROR_OK;
                    return true;

            }
        }

        /// <summary>
        /// Writes one option as "Name=value" text with the set command. Item 1 succeeds without
        /// sending. Items 10 and 11 accept only 0 and item 12 only 1, also without sending. Item
        /// numbers from 10000 up are reduced modulo 10000 first. Example: I_MThreshold with 5 on
        /// newer firmware sends "MThreshold=15".
        /// </summary>
        public bool Z_SetDeviceInfo(int InfoItem, int Value)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 12;

            byte[] reply = new byte[100];
            byte[] data = new byte[4];
            System.Array.Copy(BitConverter.GetBytes(Value), data, sizeof(int));

            int ibautRate = 0;
            bool isAOP = false;

            isAOP = InfoItem >= 10000;
            InfoItem %= 10000;

            switch (InfoItem)
            {
                case 1:
                    m_LastError = Z_ERROR_OK;
                    return true;
                case 10:
                    if (Value == 0)
                    {
                        m_LastError = Z_ERROR_OK;
                        return true;
                    }
                    m_LastError = Z_ERROR_UNSUPPORT;
                    return false;
                case 11:
                    if (Value == 0)
                    {
                        m_LastError = Z_ERROR_OK;
                        return true;
                    }
                    m_LastError = Z_ERROR_UNSUPPORT;
                    return false;
                case 12:
                    if (Value == 1)
                    {
                        m_LastError = Z_ERROR_OK;
                        return true;
                    }
                    m_LastError = Z_ERROR_UNSUPPORT;
                    return false;
                case I_Option:
                    // Sends only the 4-byte Value with the set command, with no option name.
                    commpro.SendCmd(ref id, data, 0, data.Length, WaitTimeForACommand);
                    if (id != 2000)
                    {
                        m_LastError = Z_ERROR_IO;
                        return false;
                    }
                    m_LastError = Z_ERROR_OK;
                    return m_LastError == Z_ERROR_OK;
                default:
                    if (InfoItem < 1 && InfoItem > 20)
                    {
                        m_LastError = Z_ERROR_PARAM;
                        return false;
                    }
                    String sValue = "";
                    int cmdLen = 0;

                    sValue = Convert.ToString(Value);

                    System.Array.Copy(Encoding.Default.GetBytes(OptionStrs[InfoItem - 2]), 0, reply, 0, OptionStrs[InfoItem - 2].Length);
                    reply[OptionStrs[InfoItem - 2].Length] = (byte)'=';

                    System.Array.Copy(Encoding.Default.GetBytes(sValue), 0, reply, OptionStrs[InfoItem - 2].Length + 1, sValue.Length);
                    // cmdLen is recomputed after each rewrite below, so stale characters from this
                    // first copy are not sent. Example: threshold 100 first writes "100", then
                    // "70" overwrites the first two digits, and cmdLen ends before the leftover
                    // "0".
                    cmdLen = OptionStrs[InfoItem - 2].Length + 1 + sValue.Length;

                    // The language is sent as the decimal character code of its letter. IL_English
                    // sends NewLng=69, and values other than English, Tai and TChinese send 83
                    // ('S').
                    if (InfoItem == I_Language)
                    {
                        int vTmp;
                        if (Value == IL_English) vTmp = 'E';
                        else if (Value == IL_Tai) vTmp = 'L';
                        else
                    if (Value == IL_TChinese)
                            vTmp = 'T';
                        else vTmp = 'S';
                        sValue = Convert.ToString(vTmp);
                        System.Array.Copy(Encoding.Default.GetBytes(sValue), 0, reply, OptionStrs[InfoItem - 2].Length + 1, sValue.Length);
                        cmdLen = OptionStrs[InfoItem - 2].Length + 1 + sValue.Length;
                    }
                    else if (InfoItem == I_BaudRate)
                    {
                        // Baud indexes become rates. Example: IB_9600 (3) sends
                        // RS232BaudRate=9600, and unknown indexes send 115200.
                        switch (Value)
                        {
                            case IB_1200:
                                ibautRate = 1200; break;
                            case IB_2400:
                                ibautRate = 2400; break;
                            case IB_4800:
                                ibautRate = 4800; break;
                            case IB_9600:
                                ibautRate = 9600; break;
                            case IB_19200:
                                ibautRate = 19200; break;
                            case IB_38400:
                                ibautRate = 38400; break;
                            case IB_57600:
                                ibautRate = 57600; break;
                            default:
                                ibautRate = 115200; break;
                        }
                        sValue = Convert.ToString(ibautRate);
                        System.Array.Copy(Encoding.Default.GetBytes(sValue), 0, reply, OptionStrs[InfoItem - 2].Length + 1, sValue.Length);
                        cmdLen = OptionStrs[InfoItem - 2].Length + 1 + sValue.Length;
                    }
                    else if (InfoItem >= I_MThreshold && InfoItem <= I_VThreshold)
                    {
                        if (String.Compare(version, VER504) < 0)
                            Value += 20;
                        else
                            Value = CalcThreshold(Value);
                        sValue = Convert.ToString(Value);
                        System.Array.Copy(Encoding.Default.GetBytes(sValue), 0, reply, OptionStrs[InfoItem - 2].Length + 1, sValue.Length);
                        cmdLen = OptionStrs[InfoItem - 2].Length + 1 + sValue.Length;
                    }

                    commpro.SendCmd(ref id, reply, 0, cmdLen, WaitTimeForACommand);

                    if (id != 2000)
                    {
                        m_LastError = Z_ERROR_IO;
                        return false;
                    }
                    m_LastError = Z_ERROR_OK;
                    return true;
            }
        }

        public bool SetDeviceInfo(int dwMachineNumber, int dwInfo, int dwValue)
        {
            return Z_SetDeviceInfo(dwInfo, dwValue);
        }

        public bool GetDeviceInfo(int dwMachineNumber, int dwInfo, ref int dwValue)
        {
            return Z_GetDeviceInfo(dwInfo, ref dwValue);
        }

        /// <summary>
        /// Sends "IPAddress=&lt;address&gt;" plus the terminating zero from the zeroed 100-byte
        /// buffer through the set command. Addresses longer than 89 characters do not fit.
        /// </summary>
        public bool Z_SetIPAddress(String IPAddress)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            ushort id = 12;
            byte[] reply = new byte[100];

            String Data = String.Format("IPAddress={0}", IPAddress);
            System.Array.Copy(Encoding.Default.GetBytes(Data), reply, Data.Length);
            commpro.SendCmd(ref id, reply, 100, Data.Length + 1, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }

            return m_LastError == Z_ERROR_OK;
        }

        public bool SetDeviceIP(int dwMachineNumber, String IPAddr)
        {
            return Z_SetIPAddress(IPAddr);
        }

        /// <summary>
        /// Packs a time as seconds in a calendar of 12 months of 31 days, using the year modulo
        /// 100. Example: month 2, day 3, hour 1 with year % 100 = 0 gives (31 + 2) * 86400 + 3600 =
        /// 2854800. DecodeTime adds 2000 to the year when unpacking, so the century is not kept.
        /// </summary>
        UInt32 EncodeTime(DateTime t)
        {
            int i = ((t.Year % 100) * 12 * 31 + (t.Month - 1) * 31 + t.Day - 1) * (24 * 60 * 60)
                + (t.Hour * 60 + t.Minute) * 60 + t.Second; 
            return (UInt32)i;
        }

        /// <summary>
        /// Reverse of EncodeTime. It peels off seconds, minutes, hours, a 31-day month and 12
        /// months, then adds 2000 to the year count. Example: 2854800 gives second 0, minute 0,
        /// hour 1, day 3, month 2 in year offset 0. Combinations the calendar rejects, such as day
        /// 31 of a 30-day month, make the constructor throw, and a fixed fallback time is returned.
        /// ts is a value parameter, so callers use the return value.
        /// </summary>
        DateTime DecodeTime(int t, DateTime ts)
        {
            int Year, Month, Day, Hour, Minute, Second;

            Second = t % 60;
            t /= 60;
            Minute = t % 60;
            t /= 60;
            Hour = t % 24;
            t /= 24;
            Day = t % 31 + 1;
            t /= 31;
            Month = t % 12 + 1;
            t /= 12;
            Year = t + 2000;

            DateTime st;
            try
            {
                st = new DateTime(Year, Month, Day, Hour, Minute, Second);
            }
            catch (Exception)
            {
                st = new DateTime(1970, 1, 1, 1, 1, 1);
            }

            ts = st;
            return (st);
        }

        /// <summary>
        /// Sends the EncodeTime form of the given time as 4 bytes. An impossible date throws from
        /// the DateTime constructor before anything is sent.
        /// </summary>
        public bool Z_SetTime(int Year, int Month, int Day, int Hour, int Minute, int Second)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 202;
            UInt32 secs;

            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0); 	
            UInt32 gtick = 0;	
            gtick = Convert.ToUInt32(Math.Abs((DateTime.Now - dt).TotalSeconds));

            DateTime t = new DateTime(Year, Month, Day, Hour, Minute, Second);

            secs = EncodeTime(t);

            byte[] data = new byte[4];
            System.Array.Copy(BitConverter.GetBytes(secs), data, sizeof(UInt32));
            commpro.SendCmd(ref id, data, 4, sizeof(UInt32), WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }

            return m_LastError == Z_ERROR_OK;
        }

        public bool SetDeviceTime2(int dwMachineNumber, int dwYear, int dwMonth, int dwDay, int dwHour, int dwMinute, int dwSecond)
        {

            return Z_SetTime(dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond);
        }

        /// <summary>
        /// Reads a template into a 1024-byte array and returns it as Base64 or hex text, with the
        /// character count in TmpLength.
        /// </summary>
        public bool GetUserTmpStr(int dwMachineNumber, int dwEnrollNumber, int dwFingerIndex, ref  string TmpData, ref int TmpLength)
        {
            byte[] td = new byte[1024];
            char[] str = new Char[2048];
            TmpLength = 2048;
            Z_GetUserTmp(dwEnrollNumber, dwFingerIndex, td, ref TmpLength);
            if (Z_ERROR_OK == m_LastError)
            {
                TmpLength = EncodeStr(str, td, TmpLength);
                TmpData = new string(str, 0, TmpLength);
                TmpData.Trim();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Decodes template text and stores the bytes in the given finger slot. Text that decodes
        /// to nothing gives Z_ERROR_PARAM.
        /// </summary>
        public bool SetUserTmpStr(int dwMachineNumber, int dwEnrollNumber, int dwFingerIndex, string TmpData)
        {
            byte[] DataBuffer = new byte[2048];
            int DataSize = 0;
            DataSize = DecodeStr(TmpData, DataBuffer);
            if (DataSize != 0)
            {
                Z_SetUserTmp(dwEnrollNumber, dwFingerIndex, DataBuffer, DataSize);
                if (Z_ERROR_OK == m_LastError)
                { m_NeedRefresh = true; return true; }
                return false;
            }
            m_LastError = Z_ERROR_PARAM;
            return false;
        }

        /// <summary>
        /// Deletes a user by its 16-bit internal PIN, resolving it from PIN2 when PIN is 0; an
        /// unknown PIN2 stops with no data before sending. Reply 2001 with result 2 maps to no
        /// data. The cached user table is not dropped here.
        /// </summary>
        public bool Z_DeleteUserInfoEx(int PIN, int PIN2)
        {
            ushort id = 81;
            UInt16 uPIN = 0;
            byte[] data = new byte[2];
            int reply = 0;

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            if (PIN != 0)
                uPIN = (UInt16)PIN;
            else
            {
                uPIN = (UInt16)Z_QueryUserByPIN2(PIN2);
                if (uPIN == 0)
                {
                    m_LastError = Z_ERROR_NO_DATA;
                    return false;
                }
            }

            System.Array.Copy(BitConverter.GetBytes(uPIN), data, 2);
            reply = commpro.SendCmd(ref id, data, 0, 2, 4000 + WaitTimeForACommand);
            if (id == 2001 && reply == 2)
                m_LastError = Z_ERROR_NO_DATA;
            else if (id != 2000)
                m_LastError = Z_ERROR_IO;
            else
                m_LastError = Z_ERROR_OK;

            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Routes the number as PIN2 for widths above 5 and as PIN otherwise.
        /// </summary>
        public bool DeleteUserInfoEx(int dwMachineNumber, int dwEnrollNumber)
        {
            int PIN = 0, PIN2 = 0;
            if (m_PINWidth > 5)
            {
                PIN = 0;
                PIN2 = dwEnrollNumber;
            }
            else
                PIN = dwEnrollNumber;
            Z_DeleteUserInfoEx(PIN, PIN2);
            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Sends the refresh command with 1000 added to the timeout. SetEnrollData calls it after a
        /// successful template append.
        /// </summary>
        public bool Z_RefreshData()
        {
            ushort id = 1013;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, null, 0, 0, WaitTimeForACommand + 1000);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }
            return m_LastError == Z_ERROR_OK;
        }

        public bool RefreshData(int dwMachineNumber)
        {
            Z_RefreshData();
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same walk as GetGeneralLogData but also passes out seconds, work code and the reserved
        /// value. It relies on Z_GetLog for the Connected check.
        /// </summary>
        public bool GetGeneralExtLogData(int dwMachineNumber, ref int dwEnrollNumber, ref int dwVerifyMode, ref int dwInOutMode, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond, ref int dwWorkCode, ref int dwReserved)
        {
            int PIN = 0;
            byte VerifyMode = 0;
            byte State = 0;
            int Year = 0, Month = 0, Day = 0, Hour = 0, Minute = 0, Second = 0;
            int WorkCode = 0;
            int Reserved = 0;

            Z_GetLog(ref PIN, ref VerifyMode, ref State, ref Year, ref Month, ref Day, ref Hour, ref Minute, ref Second, ref WorkCode, ref Reserved);
            if (m_LastError == Z_ERROR_OK)
            {
                dwEnrollNumber = PIN;
                dwVerifyMode = VerifyMode;
                dwInOutMode = State;
                dwYear = Year;
                dwMonth = Month;
                dwDay = Day;
                dwHour = Hour;
                dwMinute = Minute;
                dwSecond = Second;
                dwReserved = Reserved;
                dwWorkCode = WorkCode;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Reads a user and writes it back only when the enabled state must change. Locals are
        /// reused in shifted roles: PIN2 receives the privilege, Privillege the enabled flag, and
        /// Valid carries the PIN2, and they go back to Z_SetUserInfo in matching slots. Example: a
        /// stored flag of 1 with bFlag false gives 1 ^ 0 = 1, so the user is rewritten as disabled.
        /// </summary>
        public bool EnableUser(int dwMachineNumber, int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber, bool bFlag)
        {
            int PIN = 0;
            int Privillege = 0;
            int Valid = 0;
            int PIN2 = 0;
            int Group = 0;
            int[] TZs = new int[5];
            byte[] Password = new byte[10];
            byte[] CSN = new byte[10];
            byte[] Name = new byte[10];
            if (m_PINWidth > 5)
            {
                PIN = 0;
                Valid = dwEnrollNumber;
            }
            else
                PIN = dwEnrollNumber;
            int Enable = bFlag ? 1 : 0;

            m_LastError = Z_QueryUserInfo(PIN, Name, ref PIN2, ref Privillege, Password, CSN, ref Valid, ref Group, TZs);
            if (m_LastError == Z_ERROR_OK)
            {
                if (((Privillege ^ Enable) & PRI_VALIDBIT) != 0)
                {
                    // A password starting with '-' is cleared before the record is rewritten.
                    if (Password[0] == (byte)'-')
                        Array.Clear(Password, 0, Password.Length);
                    Z_SetUserInfo(PIN, Name, PIN2, Enable, Password, CSN, Valid, Group, TZs);
                }
                else
                {
                    m_LastError = Z_ERROR_OK;
                }
            }
            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// Reads the version text into Version, allowing 50 bytes of reply.
        /// </summary>
        private bool Z_GetFirmwareVersion(byte[] Version)
        {
            ushort id = 1100;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, Version, 50, 0, WaitTimeForACommand);
            if (id == 2000)
            {
                m_LastError = Z_ERROR_OK;
                return true;
            }
            m_LastError = Z_ERROR_IO;
            return false;
        }

        /// <summary>
        /// Decodes the whole 100-byte buffer, so the string keeps its trailing zero characters.
        /// Later version comparisons work on this text.
        /// </summary>
        public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion)
        {

            byte[] Version = new byte[100];
            if (Z_GetFirmwareVersion(Version))
            {
                strVersion = Encoding.Default.GetString(Version);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the ~SerialNumber option. A 2001 reply writes one zero byte into sn and returns
        /// false with m_LastError still set to Z_ERROR_OK. On success the 86 bytes after the name
        /// and its terminator are copied, so sn must hold at least 86 bytes.
        /// </summary>
        private bool Z_GetSerialNumber(byte[] sn)
        {
            ushort id = 11;
            byte[] cmd = new byte[100];

            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            string szSn = "~SerialNumber";
            Array.Copy(Encoding.Default.GetBytes(szSn), cmd, szSn.Length);

            commpro.SendCmd(ref id, cmd, 100, cmd.Length, WaitTimeForACommand);
            if (id == 2001)
            {
                szSn = "\0";
                Array.Copy(Encoding.Default.GetBytes(szSn), sn, szSn.Length);
                m_LastError = Z_ERROR_OK;
                return false;
            }
            else if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }

            Array.Copy(cmd, szSn.Length + 1, sn, 0, cmd.Length - szSn.Length - 1);
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool GetSerialNumber(int dwMachineNumber, ref string dwSerialNumber)
        {
            byte[] sn = new byte[200];
            if (Z_GetSerialNumber(sn))
            {
                dwSerialNumber = Encoding.Default.GetString(sn);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the reboot command and closes the link on success. RestartDevice then calls
        /// Disconnect, which clears Connected and raises OnDisConnected.
        /// </summary>
        private bool Z_RebootDevice()
        {
            ushort id = 1004;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, null, 0, 0, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            commpro.Close();
            m_LastError = Z_ERROR_OK;
            return true;

        }

        public bool RestartDevice(int dwMachineNumber)
        {
            if (Z_RebootDevice())
            {
                Disconnect();
                Connected = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the current ticks times 1000, truncated to 32 bits. Z_SetSysOption uses only its
        /// low byte, as the first byte of a chain.
        /// </summary>
        uint GetUS()
        {
            return (uint)(DateTime.Now.Ticks * 1000);
        }

        /// <summary>
        /// Sends "name=value" in a 140-byte buffer through the set command, sending all 140 bytes.
        /// When DeviceType is 0 and the name starts with '~', the value is zero-padded to 50 bytes
        /// and chained. A seed byte from GetUS comes first, then each value byte XORed with the
        /// byte before it, all as lowercase hex. Example: seed 0x10 and value "12" start "102113".
        /// That branch needs names of 39 characters or fewer.
        /// </summary>
        private bool Z_SetSysOption(byte[] ParamName, byte[] Value)
        {
            byte[] Buffer = new byte[140];
            ushort id = 12;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (ParamName.Length == 0)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }
            System.Array.Copy(ParamName, Buffer, ParamName.Length);
            if (DeviceType == 0 && Buffer[0] == '~')
            {
                byte[] buf1 = new byte[60];
                byte[] buf2 = new byte[130];
                byte[] tmpValue = new byte[50];
                UInt32 us = GetUS();
                int i = 0;
                int tlen = 0;
                System.Array.Copy(Value, tmpValue, Value.Length);
                tlen = tmpValue.Length;
                buf1[0] = (byte)(us & 0xff);

                for (i = 0; i < tlen; i++)
                {
                    buf1[i + 1] = (byte)(buf1[i] ^ tmpValue[i]);

                }
                for (i = 0; i < tlen + 1; i++)
                {
                    String s = Convert.ToString(buf1[i], 16).PadLeft(2, '0');
                    buf2[i * 2] = (byte)s[0];
                    buf2[i * 2 + 1] = (byte)s[1];

                }
                i = ParamName.Length;
                Buffer[i] = 0x3d;
                // tlen * 2 hex digits are copied, covering the seed and the first 49 chained
                // bytes.
                System.Array.Copy(buf2, 0, Buffer, ParamName.Length + 1, tlen * 2);
            }
            else
            {
                System.Array.Copy(ParamName, Buffer, ParamName.Length);
                Buffer[ParamName.Length] = 0x3d;
                System.Array.Copy(Value, 0, Buffer, ParamName.Length + 1, Value.Length);
            }
            commpro.SendCmd(ref id, Buffer, 0, Buffer.Length, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
            }
            else
            {
                m_LastError = Z_ERROR_OK;
            }

            return m_LastError == Z_ERROR_OK;
        }

        /// <summary>
        /// An empty name or value gives Z_ERROR_PARAM before anything is sent. The encoded text is
        /// copied into arrays sized by character count.
        /// </summary>
        public bool SetSysOption(int dwMachineNumber, String Option, String Value)
        {
            byte[] TmpV = new byte[Value.Length];
            byte[] TmpO = new byte[Option.Length];
            if (Option.Length == 0 || Value.Length == 0)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }

            System.Array.Copy(Encoding.Default.GetBytes(Option), TmpO, Option.Length);
            System.Array.Copy(Encoding.Default.GetBytes(Value), TmpV, Value.Length);

            Z_SetSysOption(TmpO, TmpV);
            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the option name without a terminator in a zeroed 100-byte buffer. It returns 32
        /// bytes of reply after the name and one separator byte as text, without trimming.
        /// </summary>
        public bool Z_GetSysOption(byte[] Option, ref string Value)
        {
            ushort id = 11;
            byte[] reply = new byte[100];
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            System.Array.Copy(Option, reply, Option.Length);
            commpro.SendCmd(ref id, reply, 100, Option.Length, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            Value = Encoding.Default.GetString(reply, Option.Length + 1, 32);
            return m_LastError == Z_ERROR_OK;
        }

        public bool GetSysOption(int dwMachineNumber, String Option, ref String Value)
        {
            byte[] tmpOption = new byte[Option.Length];
            System.Array.Copy(Encoding.Default.GetBytes(Option), tmpOption, Option.Length);
            Z_GetSysOption(tmpOption, ref Value);
            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Value must already hold the request text, since 5 of its bytes are sent; the reply then
        /// overwrites it.
        /// </summary>
        public bool Z_GetDeviceMAC(ref byte[] Value)
        {
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            ushort id = 11;
            commpro.SendCmd(ref id, Value, 100, 5, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Copies the 96 bytes after "MAC" and its terminator into a 100-byte array, so the result
        /// keeps trailing zero characters.
        /// </summary>
        public bool GetDeviceMAC(int dwMachineNumber, ref String sMAC)
        {
            byte[] value = new byte[100];
            String szMAC = "MAC";
            Array.Copy(Encoding.Default.GetBytes(szMAC), value, szMAC.Length);
            Z_GetDeviceMAC(ref value);
            if (m_LastError == Z_ERROR_OK)
            {
                byte[] buf = new byte[100];
                Array.Copy(value, szMAC.Length + 1, buf, 0, value.Length - szMAC.Length - 1);
                sMAC = Encoding.Default.GetString(buf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends nothing and just reports whether the previous operation ended with Z_ERROR_OK.
        /// </summary>
        public bool GetBackupNumber(int dwMachineNumber)
        {
            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Compares the first 24 bytes of PIN2, as text, with 24 bytes of each SSR_TUser-sized
        /// record; the slot ends one byte before the record's end, counted after the 4-byte size
        /// prefix. PIN2 must be at least 24 bytes long.
        /// </summary>
        private SSR_TUser SSR_SearchPIN2(byte[] UserBuffer, int size, byte[] PIN2)
        {
            int i;
            SSR_TUser user = new SSR_TUser();
            int startIndex = 0;
            startIndex = Marshal.SizeOf(user);

            String StrTmpPIN2 = Encoding.Default.GetString(PIN2, 0, 24);
            for (i = 0; i < size / startIndex; i++)
            {
                String CurTmpPIN2 = Encoding.Default.GetString(UserBuffer, (i + 1) * startIndex - 24 - 1 + 4, 24);
                if (String.Compare(StrTmpPIN2, CurTmpPIN2) == 0)
                {
                    user = (SSR_TUser)RawDeserialize( UserBuffer, (i ) * startIndex, typeof(SSR_TUser));
                    return user;
                }
            }

            return null;
        }

        /// <summary>
        /// Downloads the table when needed and returns the matching record's PIN, or -1 when
        /// nothing matches. Callers test for -1.
        /// </summary>
        private int SSR_GetPIN1(byte[] PIN2)
        {
            SSR_TUser User = new SSR_TUser();
            if (UserBuffer == null || UserBufferLen == 0) Z_ReadUserInfo();


            User = SSR_SearchPIN2(UserBuffer, UserSize, PIN2);
            if (User != null)
            {
                return User.PIN;
            }
            return -1;
        }

        /// <summary>
        /// Sends a TExtUser record carrying the internal PIN and VerifyStyle. On IsTFTMachine
        /// terminals the PIN comes from the SSR lookup, keyed by PIN, or by PIN2 when PIN is 0,
        /// packed as 4 bytes into a 30-byte key. Otherwise it is PIN when given, or the result of
        /// Z_QueryUserByPIN2. A failed lookup gives no data before sending.
        /// </summary>
        private bool Z_SetUserInfoEx(int PIN, int PIN2, int VerifyStyle, ref String Reserved)
        {
            TExtUser user = new TExtUser();
            byte[] DataBuffer = new byte[Marshal.SizeOf(user)];

            ushort id = 79;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            if (IsTFTMachine != 0)
            {
                int isoff;
                if (PIN > 0) isoff = PIN; else isoff = PIN2;
                byte[] uid = new byte[30];
                System.Array.Copy(BitConverter.GetBytes(isoff), uid, sizeof(Int32));
                int ssrpin1 = SSR_GetPIN1(uid);
                if (-1 == ssrpin1)
                {
                    m_LastError = Z_ERROR_NO_DATA;
                    return false;
                }
                else
                {
                    user.PIN = (UInt16)ssrpin1;
                }
            }
            else if (PIN != 0)
            {
                user.PIN = (UInt16)PIN;
            }
            else
            {
                int tmpPIN = Z_QueryUserByPIN2(PIN2);
                if (tmpPIN == 0)
                {
                    m_LastError = Z_ERROR_NO_DATA;
                    return false;
                }
                else
                {
                    user.PIN = (UInt16)tmpPIN;
                }
            }
            user.VerifyStyle = (byte)VerifyStyle;
            DataBuffer = RawSerialize(user);
            commpro.SendCmd(ref id, DataBuffer, Marshal.SizeOf(user), Marshal.SizeOf(user), WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool SetUserInfoEx(int dwMachineNumber, int dwEnrollNumber, int VerifyStyle, ref String Reserved)
        {
            int PIN = 0, PIN2 = 0;
            if (m_PINWidth > 5)
            {
                PIN = 0;
                PIN2 = dwEnrollNumber;
            }
            else
                PIN = dwEnrollNumber;

            Z_SetUserInfoEx(PIN, PIN2, VerifyStyle, ref Reserved);
            if (m_LastError == Z_ERROR_OK)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Sends the index as 4 bytes and lets the reply overwrite TZ, allowing up to 100 bytes.
        /// </summary>
        private bool Z_GetTZInfo(int TZIndex, byte[] TZ)
        {
            ushort id = 27;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            System.Array.Copy(BitConverter.GetBytes(TZIndex), TZ, sizeof(Int32));
            commpro.SendCmd(ref id, TZ, 100, sizeof(Int32), WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Formats the first 28 reply bytes as two-digit decimals, 56 characters in all. Example:
        /// bytes 8 and 30 give "0830". The string is built before the error check and returned only
        /// on success.
        /// </summary>
        public bool GetTZInfo(int dwMachineNumber, int TZIndex, ref string TZ)
        {
            byte[] tmp = new byte[100];
            Z_GetTZInfo(TZIndex, tmp);
            System.Text.StringBuilder StringBuilder = new System.Text.StringBuilder(1024);
            for (int i = 0; i < 28; i++)
            {

                StringBuilder.AppendFormat("{0:D2}", tmp[i]);
            }
            if (Z_ERROR_OK == m_LastError)
            {
                TZ = StringBuilder.ToString();
                return true;
            }
            return false;

        }

        /// <summary>
        /// Sends the index and 28 time-zone bytes, 32 bytes in all. The first 24 bytes are checked
        /// first as six groups of hour, minute, hour, minute, where hours must be below 24 and
        /// minutes below 60. Example: 8, 30, 17, 0 passes, and a group starting with 24 gives
        /// Z_ERROR_PARAM.
        /// </summary>
        private bool Z_SetTZInfo(int TZIndex, byte[] TZ)
        {
            ushort id = 28;
            byte[] Buffer = new byte[sizeof(Int32) + 100];
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }

            System.Array.Copy(BitConverter.GetBytes(TZIndex), Buffer, sizeof(Int32));
            System.Array.Copy(TZ, 0, Buffer, sizeof(Int32), TZ.Length);
            for (int i = sizeof(Int32); i < (sizeof(Int32) + 28); i++)
            {
                if ((i == sizeof(Int32) || i % 4 == 0))
                    if (i <= 24)
                    {
                        if (Buffer[i] < 0 || Buffer[i] >= 24) { m_LastError = Z_ERROR_PARAM; return false; }
                        if (Buffer[i + 1] < 0 || Buffer[i + 1] >= 60) { m_LastError = Z_ERROR_PARAM; return false; }
                        if (Buffer[i + 2] < 0 || Buffer[i + 2] >= 24) { m_LastError = Z_ERROR_PARAM; return false; }
                        if (Buffer[i + 3] < 0 || Buffer[i + 3] >= 60) { m_LastError = Z_ERROR_PARAM; return false; }
                    }
            }

            commpro.SendCmd(ref id, Buffer, 0, (sizeof(Int32) + 28), WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Parses 56 decimal digits into 28 bytes, two digits per byte, reversing GetTZInfo.
        /// Example: "0830" gives 8 and 30. TZ must hold at least 56 characters.
        /// </summary>
        public bool SetTZInfo(int dwMachineNumber, int TZIndex, string TZ)
        {
            byte[] TmpTZ = new byte[TZ.Length];
            byte[] TmpTZ2 = new byte[100];
            if (TZ != null)
            {
                System.Array.Copy(Encoding.Default.GetBytes(TZ), TmpTZ, TZ.Length);
                for (int i = 0; i < 28; i++)
                {
                    TmpTZ2[i] = (byte)(((TmpTZ[i * 2]) - '0') * 10 + (TmpTZ[i * 2 + 1] - '0'));
                }
            }
            else
            {
                TmpTZ = null;
            }

            Z_SetTZInfo(TZIndex, TmpTZ2);
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Builds the request shared by user and group time-zone writes: the ID, a count, then
        /// three zone numbers, all 32-bit, 20 bytes in all. A null list sends only the ID. The
        /// count is 3, or 1 when the first or second zone is 0, or 2 when only the third is.
        /// IsTFTMachine terminals send TZs[3] as the count. It returns a Z_ERROR code and does not
        /// set m_LastError.
        /// </summary>
        private int SetTZs(ref ushort cmd, int ID, int[] TZs)
        {

            byte[] Buffer = new byte[100];
            if (!Connected) return Z_ERROR_NOT_INIT;

            System.Array.Copy(BitConverter.GetBytes(ID), 0, Buffer, 0, sizeof(Int32));
            if (TZs != null)
            {
                System.Array.Copy(BitConverter.GetBytes(3), 0, Buffer, sizeof(Int32), sizeof(Int32));
                if (IsTFTMachine != 0)
                {
                    System.Array.Copy(BitConverter.GetBytes(TZs[3]), 0, Buffer, sizeof(Int32), sizeof(Int32));
                }
                else
                {
                    if (TZs[0] == 0)
                    {
                        System.Array.Copy(BitConverter.GetBytes(1), 0, Buffer, sizeof(Int32), sizeof(Int32));
                    }
                    else if (TZs[1] == 0)
                    {
                        System.Array.Copy(BitConverter.GetBytes(1), 0, Buffer, sizeof(Int32), sizeof(Int32));
                    }
                    else if (TZs[2] == 0)
                    {
                        System.Array.Copy(BitConverter.GetBytes(2), 0, Buffer, sizeof(Int32), sizeof(Int32));
                    }
                }
                System.Array.Copy(BitConverter.GetBytes(TZs[0]), 0, Buffer, sizeof(Int32) + sizeof(Int32), sizeof(Int32));
                System.Array.Copy(BitConverter.GetBytes(TZs[1]), 0, Buffer, sizeof(Int32) + sizeof(Int32) * 2, sizeof(Int32));
                System.Array.Copy(BitConverter.GetBytes(TZs[2]), 0, Buffer, sizeof(Int32) + sizeof(Int32) * 3, sizeof(Int32));
                commpro.SendCmd(ref cmd, Buffer, 100, sizeof(Int32) * 5, WaitTimeForACommand);
            }
            else
            {
                commpro.SendCmd(ref cmd, Buffer, 100, sizeof(Int32), WaitTimeForACommand);
            }
            if (cmd != 2000)
            {
                return Z_ERROR_IO;
            }
            return Z_ERROR_OK;
        }

        /// <summary>
        /// Resolves the internal PIN through the SSR lookup or GetPIN1 and writes the zones through
        /// SetTZs.
        /// </summary>
        private int Z_SetUserTZs(int UserID, int[] TZs)
        {
            ushort id = 24;
            byte[] uid = new byte[30];
            int pin;
            if (IsTFTMachine != 0)
            {
                System.Array.Copy(BitConverter.GetBytes(UserID), uid, sizeof(Int32));
                pin = SSR_GetPIN1(uid);
                return SetTZs(ref id, pin, TZs);
            }
            else
            {
                return SetTZs(ref id, GetPIN1(UserID), TZs);
            }
        }

        /// <summary>
        /// Parses a decimal number from the start of p, skipping leading spaces, and stores in Next
        /// the index of the character that ended it. It scans at most 19 characters, and Next keeps
        /// its old value if nothing ends the number within them. Example: "12:5" gives 12 with Next
        /// 2.
        /// </summary>
        private int StrValue(byte[] p, ref int Next)
        {
            int i;
            int V = 0;
            for (i = 0; i < 19; i++)
            {
                if (p[i] >= '0' && p[i] <= '9') // numeric characters
                    V = V * 10 + (p[i] - '0');


                else if (p[i] != ' ' || V != 0)
                {
                    Next = i;
                    break;
                }
            }
            return V;
        }

        /// <summary>
        /// Splits a colon list such as "1:2:3" into TZs and returns how many nonzero numbers it
        /// found. It stops at a zero byte or after 10 steps. Zero values are skipped rather than
        /// stored, and unfilled slots among the first three are set to 0.
        /// </summary>
        private int ExtractTZs(byte[] p, int[] TZs)
        {

            int i;
            int pp = 0;
            int tmp;
            int j = 0;
            int k = 0;
            int poss = 0;
            byte[] buffer2 = new byte[10];

            if (p != null)
            {
                for (i = 0; i < 10; i++)
                {
                    if (p[poss] == 0)
                    {
                        break;
                    }
                    if (p[poss] == ':')
                    {
                        poss++; continue;
                    }

                    // The rest of the input is copied to the front of buffer2 so StrValue parses
                    // from index 0; poss then moves forward by the characters consumed.
                    System.Array.Copy(p, poss, buffer2, pp, p.Length - poss);
                    tmp = StrValue(buffer2, ref j);
                    if (tmp != 0)
                        TZs[k++] = tmp;
                    poss += j;
                }
            }
            if (k < 3)
                TZs[k] = 0;
            if (k < 2)
                TZs[k + 1] = 0;
            if (k < 1)
                TZs[k + 2] = 0;
            return k;
        }

        /// <summary>
        /// Parses a colon list of up to 10 characters and writes the user's zones. An empty string
        /// sends the request without a list.
        /// </summary>
        public bool SetUserTZStr(int dwMachineNumber, int UserID, String TZs)
        {
            int[] List = new int[10];
            byte[] buffer = new byte[10];
            System.Array.Copy(Encoding.Default.GetBytes(TZs), buffer, TZs.Length);
            if (TZs != null)
            {
                if (TZs.Length == 0)
                {
                    m_LastError = Z_SetUserTZs(UserID, null);
                }
                else
                {
                    ExtractTZs(buffer, List);
                    m_LastError = Z_SetUserTZs(UserID, List);
                }
            }
            else
            {
                m_LastError = Z_SetUserTZs(UserID, null);
            }
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Sends the ID and parses the reply that overwrites Buffer. IsTFTMachine terminals return
        /// four single-byte zones, and the first is also reported as the group. Others return a
        /// 32-bit count followed by 32-bit zones, keeping at most 3. A negative ID turns the count
        /// into -1 - Count and sets a nonzero UserGrp to 1, and otherwise a nonzero UserGrp becomes
        /// 0. It returns a Z_ERROR code.
        /// </summary>
        private int GetTZs(ref ushort cmd, int ID, int[] TZs, ref int UserGrp)
        {
            byte[] Buffer = new byte[100];
            int Count = 0;
            if (!Connected) return Z_ERROR_NOT_INIT;
            System.Array.Copy(BitConverter.GetBytes(ID), Buffer, sizeof(Int32));
            commpro.SendCmd(ref cmd, Buffer, 100, sizeof(Int32), WaitTimeForACommand);
            if (cmd != 2000)
            {
                return Z_ERROR_IO;
            }
            if (IsTFTMachine != 0)
            {
                TZs[0] = Convert.ToUInt16(Buffer[0]);
                TZs[1] = Convert.ToUInt16(Buffer[1]);
                TZs[2] = Convert.ToUInt16(Buffer[2]);
                TZs[3] = Convert.ToUInt16(Buffer[3]);
                UserGrp = (int)TZs[0];
            }
            else
            {
                Count = BitConverter.ToInt32(Buffer, 0);
                Array.Clear(TZs, 0, TZs.Length);
                if (ID < 0)
                {
                    Count = -1 - Count;
                    if (UserGrp != 0) UserGrp = 1;
                }
                else
                {
                    if (UserGrp != 0) UserGrp = 0;
                }
                if (Count > 3) Count = 3;
                int d;
                for (d = 0; d < Count; d++)
                {
                    TZs[d] = BitConverter.ToInt32(Buffer, sizeof(Int32) + sizeof(Int32) * d);

                }
            }
            return Z_ERROR_OK;
        }

        /// <summary>
        /// Reads a user's zones after resolving the internal PIN. When the caller put -1 in TZs[0]
        /// and the terminal reports a group, the first zone moves to slot 2 and slot 0 goes back to
        /// -1. The returned value is GetTZs' Z_ERROR code.
        /// </summary>
        private int Z_GetUserTZs(int UserID, int[] TZs, ref int GroupFlag)
        {
            ushort cmd = 23;
            int Count;
            int Group = 0;
            int OldFirstTZ = TZs[0];
            int uid = UserID;
            byte[] UID = new byte[30];
            if (IsTFTMachine != 0)
            {
                System.Array.Copy(BitConverter.GetBytes(UserID), UID, sizeof(Int32));
                uid = SSR_GetPIN1(UID);
            }
            else
            {
                uid = GetPIN1(UserID);
            }
            Count = GetTZs(ref cmd, uid, TZs, ref Group);
            GroupFlag = Group;
            if (OldFirstTZ == -1 && Group != 0)
            {
                TZs[2] = TZs[0];
                TZs[0] = -1;
            }
            return Count;
        }

        /// <summary>
        /// Formats the zones as a colon list through SaveIntList, four entries when m_IsTFTMachine
        /// is set and three otherwise, and stores the group flag in m_UseGroup. The string is
        /// decoded from the whole 200-byte buffer, so it ends in zero characters.
        /// </summary>
        public bool GetUserTZStr(int dwMachineNumber, int UserID, ref String TZs)
        {
            byte[] Grps = new byte[200];
            int[] tmplist = new int[10];
            int Gps = 0;
            m_LastError = Z_GetUserTZs(UserID, tmplist, ref Gps);
            m_UseGroup = Gps;
            if (Z_ERROR_OK == m_LastError)
            {
                if (m_IsTFTMachine != 0)
                {
                    SaveIntList(Grps, tmplist, 4);
                }
                else
                {
                    SaveIntList(Grps, tmplist, 3);
                }
                TZs = Encoding.Default.GetString(Grps);

            }
            return Z_ERROR_OK == m_LastError;
        }

        /// <summary>
        /// Sends the internal PIN and the group as two 32-bit values, with a send length of 8 - 3 =
        /// 5 bytes. On success the cached table is dropped so later lookups see the new group.
        /// </summary>
        private bool Z_SetUserGroup(int UserID, int UserGrp)
        {
            ushort id = 22;
            int[] tmpInt = new int[2];

            byte[] Buffer = new byte[sizeof(Int32) * 2];
            int pin;
            byte[] UID = new byte[30];
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (IsTFTMachine != 0)
            {
                System.Array.Copy(BitConverter.GetBytes(UserID), UID, sizeof(Int32));
                pin = SSR_GetPIN1(UID);
                tmpInt[0] = pin;
                tmpInt[1] = UserGrp;
            }
            else
            {
                tmpInt[0] = GetPIN1(UserID);
                tmpInt[1] = UserGrp;
            }
            System.Array.Copy(BitConverter.GetBytes(tmpInt[0]), 0, Buffer, 0, sizeof(Int32));
            System.Array.Copy(BitConverter.GetBytes(tmpInt[1]), 0, Buffer, sizeof(Int32), sizeof(Int32));
            commpro.SendCmd(ref id, Buffer, sizeof(Int32) * 2, sizeof(Int32) * 2 - 3, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            DropUserBuffer();
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool SetUserGroup(int dwMachineNumber, int dwEnrollNumber, int UserGrp)
        {
            Z_SetUserGroup(dwEnrollNumber, UserGrp);
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// UserGrp first carries the internal PIN in the request. The first 32-bit value of the
        /// reply then replaces it, and its low byte is kept as the group.
        /// </summary>
        private bool Z_GetUserGroup(int UserID, ref int UserGrp)
        {
            ushort id = 21;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            UserGrp = GetPIN1(UserID);
            byte[] Buffer = new byte[sizeof(uint) * 2];
            System.Array.Copy(BitConverter.GetBytes(UserGrp), Buffer, sizeof(int));

            commpro.SendCmd(ref id, Buffer, sizeof(int), sizeof(uint), WaitTimeForACommand);
            UserGrp = BitConverter.ToInt32(Buffer, 0);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            UserGrp &= 0xFF;
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool GetUserGroup(int dwMachineNumber, int dwEnrollNumber, ref int UserGrp)
        {
            Z_GetUserGroup(dwEnrollNumber, ref UserGrp);
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            return false;
        }

        private int Z_SetGroupTZs(int GroupIndex, int[] TZs)
        {
            ushort id = 26;
            return SetTZs(ref id, GroupIndex, TZs);
        }

        /// <summary>
        /// Parses a colon list of up to 10 characters and writes the group's zones through SetTZs.
        /// </summary>
        public bool SetGroupTZStr(int dwMachineNumber, int GroupIndex, String TZs)
        {
            int[] test = new int[10];
            byte[] Buffer = new byte[10];
            System.Array.Copy(Encoding.Default.GetBytes(TZs), Buffer, TZs.Length);
            ExtractTZs(Buffer, test);

            m_LastError = Z_SetGroupTZs(GroupIndex, test);

            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Clears the first three slots so a short reply leaves zeros, then reads through GetTZs.
        /// The group flag is discarded.
        /// </summary>
        private int Z_GetGroupTZs(int GroupIndex, int[] TZs)
        {
            ushort id = 25;
            TZs[0] = 0;
            TZs[1] = 0;
            TZs[2] = 0;
            int result = 0;
            return GetTZs(ref id, GroupIndex, TZs, ref result);
        }

        /// <summary>
        /// Writes the first Count numbers into buf as a colon list and leaves zeros blank. Example:
        /// 5, 0, 7 becomes "5::7". The whole 200-byte work array is copied back, so buf must be
        /// exactly 200 bytes long.
        /// </summary>
        private int SaveIntList(byte[] buf, int[] INTs, int Count)
        {
            byte[] tmpbuf = new byte[200];
            int i = 0;
            System.Array.Copy(buf, tmpbuf, buf.Length);
            tmpbuf[0] = 0;
            String itmp = "";
            if (Count <= 0)
                return 0;
            if (INTs[0] != 0)
                itmp = INTs[0].ToString();
            Encoding.Default.GetBytes(itmp, 0, itmp.Length, tmpbuf, 0);
            int k = 0;
            for (i = 1; i < Count; i++)
            {
                k += itmp.Length;
                tmpbuf[k] = (byte)':';
                tmpbuf[++k] = 0;
                itmp = "";
                if (INTs[i] != 0)
                {
                    itmp = INTs[i].ToString();
                    Encoding.Default.GetBytes(itmp, 0, itmp.Length, tmpbuf, k);
                }
            }
            System.Array.Copy(tmpbuf, buf, tmpbuf.Length);
            System.Array.Copy(tmpbuf, k, tmpbuf, 0, tmpbuf.Length - k);
            String strrs = Encoding.Default.GetString(tmpbuf);
            return k + strrs.Length;
        }

        public bool GetGroupTZStr(int dwMachineNumber, int GroupIndex, ref String TZs)
        {
            byte[] Buffer = new byte[200];
            int[] tmplist = new int[10];
            m_LastError = Z_GetGroupTZs(GroupIndex, tmplist);

            if (Z_ERROR_OK == m_LastError)
            {
                SaveIntList(Buffer, tmplist, 3);
                TZs = Encoding.Default.GetString(Buffer);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends the group text buffer as both request and reply space, 100 bytes from
        /// SetUnlockGroups, or an empty request when it is null.
        /// </summary>
        private bool Z_SetUnlockGroups(byte[] Grps)
        {
            ushort id = 30;
            int sz = 0;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (Grps != null)
                sz = Grps.Length;
            commpro.SendCmd(ref id, Grps, sz, sz, WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Copies the text into a zeroed 100-byte buffer, so longer strings throw; null sends an
        /// empty request.
        /// </summary>
        public bool SetUnlockGroups(int dwMachineNumber, String Grps)
        {
            byte[] cmdData = new byte[100];
            if (Grps != null)
            {
                System.Array.Copy(Encoding.Default.GetBytes(Grps), cmdData, Grps.Length);
            }
            else
            {
                cmdData = null;
            }
            Z_SetUnlockGroups(cmdData);
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Clears the first byte so an empty reply reads back as an empty string.
        /// </summary>
        public bool Z_GetUnlockGroups(byte[] Grps)
        {
            ushort id = 29;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            Grps[0] = 0;
            commpro.SendCmd(ref id, Grps, 200, 0, WaitTimeForACommand);

            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool GetUnlockGroups(int dwMachineNumber, ref string Grps)
        {
            byte[] grps = new byte[100];

            Z_GetUnlockGroups(grps);
            if (Z_ERROR_OK == m_LastError)
            {
                Grps = Encoding.Default.GetString(grps);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Sends Delay as a 4-byte value with the unlock command.
        /// </summary>
        private bool Z_Unlock(int Delay)
        {
            ushort id = 31;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            commpro.SendCmd(ref id, BitConverter.GetBytes(Delay), 0, sizeof(int), WaitTimeForACommand);
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        public bool ACUnlock(int dwMachineNumber, int Delay)
        {
            Z_Unlock(Delay);
            if (Z_ERROR_OK == m_LastError)
            {
                return true;
            }
            return false;
        }

        public bool ReadAllGLogData(int dwMachineNumber)
        {
            return ReadGeneralLogData(dwMachineNumber);
        }

        /// <summary>
        /// Downloads the operation log into Buffer for walking from cOLogBuffer. Firmware older
        /// than VER504 gives no data. With VER601 or later and NewLog nonzero, read command 120 is
        /// used, followed by command 121 after a good reply; otherwise the plain read runs. The
        /// attendance section is zeroed, so the next Z_GetLog downloads the attendance log again.
        /// </summary>
        private bool Z_ReadOpLog(int NewLog)
        {
            int tmpsize;
            ushort id = 34;
            if (!Connected)
            {
                m_LastError = Z_ERROR_NOT_INIT;
                return false;
            }
            if (String.Compare(version, VER504) < 0)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }

            if (BufferLen == 0 || Buffer == null)
            {
                BufferLen = 6291456;
                Buffer = new byte[BufferLen];
            }
            if ((String.Compare(version, VER601) >= 0) && (NewLog != 0))
            {
                id = 120;
                Buffer[0] = 4;
                tmpsize = commpro.ZEMBPRO_READDATA2(ref id, Buffer, BufferLen, 1, BlockSize, WaitTimeFor1KData);
                if (id == 2000)
                {
                    byte[] tmpBuffer = new byte[16];
                    id = 121;
                    tmpBuffer[0] = 4;
                    commpro.SendCmd(ref id, tmpBuffer, 16, 1, WaitTimeForACommand);
                }
            }
            else
            {
                tmpsize = commpro.ZEMBPRO_READDATA2(ref id, Buffer, BufferLen, 0, BlockSize, WaitTimeFor1KData);
            }
            // 2001 counts as no data only together with an empty transfer; other failures are I/O
            // errors.
            if (id == 2000 && tmpsize > 0)
            {
                TmpSize = 0;
                TmpBuffer = 0;
                cTmpBuffer = 0;
                UDataSize = 0;
                UDataBuffer = 0;
                cUDataBuffer = 0;

                cALogBuffer = 0;
                ALogBuffer = 0;
                ALogSize = 0;
                OLogSize = BitConverter.ToInt32(Buffer, 0);

                OLogBuffer = sizeof(int);
                cOLogBuffer = OLogBuffer;
                m_LastError = Z_ERROR_OK;
                return true;
            }
            else if (id == 2001 && tmpsize == 0)
            {
                m_LastError = Z_ERROR_NO_DATA;
                return false;
            }
            else
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
        }

        /// <summary>
        /// Passes m_ReadMark as the NewLog flag.
        /// </summary>
        public bool ReadSuperLogData(int dwMachineNumber)
        {
            if (Z_ReadOpLog(m_ReadMark))
            {
                return true;
            }
            return false;
        }

        public bool ReadAllSLogData(int dwMachineNumber)
        {
            return ReadSuperLogData(dwMachineNumber);
        }

        /// <summary>
        /// Sends the language ID and the first FileName.Length - 4 bytes of the name in one
        /// 100-byte block, so FileName needs at least 4 bytes. The terminal is disabled with a
        /// timeout of 3 before the command and re-enabled afterward, whatever the reply. The final
        /// m_LastError follows the command's reply code.
        /// </summary>
        private bool Z_UpdateLanguageByID(int LanguageID, byte[] FileName)
        {
            byte[] cmdData = new byte[100];
            ushort id = 1701;
            if (LanguageID < 0 || FileName == null)
            {
                m_LastError = Z_ERROR_PARAM;
                return false;
            }
            Array.Copy(BitConverter.GetBytes(LanguageID), cmdData, sizeof(Int32));
            Array.Copy(FileName, 0, cmdData, sizeof(Int32), FileName.Length - sizeof(Int32));
            Z_DisableDevice(3);
            commpro.SendCmd(ref id, cmdData, cmdData.Length, cmdData.Length, WaitTimeForACommand);
            Z_EnableDevice();
            if (id != 2000)
            {
                m_LastError = Z_ERROR_IO;
                return false;
            }
            m_LastError = Z_ERROR_OK;
            return true;
        }

        /// <summary>
        /// Copies the name into a zeroed 100-byte buffer, so names longer than 100 characters
        /// throw.
        /// </summary>
        public bool SetLanguageByID(int dwMachineNumber, int LanguageID, string Language)
        {
            byte[] cmdData = new byte[100];
            System.Array.Copy(Encoding.Default.GetBytes(Language), cmdData, Language.Length);
            if (Z_UpdateLanguageByID(LanguageID, cmdData))
            {
                return true;
            }
            return false;
        }
		
		/// <summary>
		/// Puts ID in the first 4 bytes, sends the whole 100-byte buffer and lets the reply
		/// overwrite it.
		/// </summary>
		private bool Z_ReadLanguageByID( int ID, byte[] StateName)
		{
			ushort id = 1799;
			
			if (!Connected)
			{
				m_LastError = Z_ERROR_NOT_INIT;
				return false;
			}
			
			Array.Copy(BitConverter.GetBytes(ID), StateName, sizeof(Int32));
			commpro.SendCmd(ref id, StateName, 100, 100, WaitTimeForACommand);
			if (id == 2000)
			{
				m_LastError = Z_ERROR_OK;
				return true;
			}
			m_LastError = Z_ERROR_IO;
			return false;
		}
		
		/// <summary>
		/// Decodes all 100 bytes, so the result keeps trailing zero characters.
		/// </summary>
		public bool ReadLanguageByID(int dwMachineNumber, int ID, ref string StateName)
		{
			byte[] cmdData = new byte[100];
			
			if (Z_ReadLanguageByID(ID, cmdData))
			{
				StateName=Encoding.Default.GetString(cmdData);
				return true;
			}
			
			return false;	
		}
        #endregion
    }
}
