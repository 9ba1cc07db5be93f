/*
 * Implements a request/reply protocol over UDP in which every datagram starts with an 8-byte
 * TCmdHeader (command, checksum, session ID, reply sequence number) followed by up to 1024 payload
 * bytes. Init opens the socket, creates the events and starts ReadThreadFunc, which receives
 * datagrams into the shared Buffer, checks their checksum, passes pushed events (command 500) to
 * the callback, and hands replies to sendcmd through WaitDataEvent and ReplyLen. sendcmd builds,
 * sends and retries a single command. READDATA, ZEMBPRO_READDATA1, ReadBlock, ZEMBPRO_READMEMORY
 * and ZEMBPRO_READDATA2 stack on top of it to fetch data in numbered packets and verify it with
 * hashpjw. ZEMBPRO_SENDDATA and ZEMBPRO_SENDCMDDATA upload data in chunks. Close stops the thread
 * through WaitKillEvent and releases the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lorrevex
{
    /// <summary>
    /// Called on the reader thread for each new pushed event with the header's SessionID field, the
    /// payload length and the whole receive buffer, where the payload starts at byte 8; the return
    /// value is ignored.
    /// </summary>
    public delegate int ReadCallBack(int DataType, int DataSize, byte[] DataBuffer);

    //指令荷载数据 
    [StructLayout(LayoutKind.Sequential)]
    internal struct TCmdHeader
    {
        /// <summary>
        /// The four ushort fields in sequential layout marshal to 8 bytes, which is the header size
        /// the class hardcodes in CmdHeaderSize.
        /// </summary>
        public ushort Command;  /* 命令 */
        public ushort CheckSum; /* 命令和回复数据包的校验和 */
        public ushort SessionID;/* 唯一标识值，将命令和应答区分开 */
        public ushort ReplyID;/* 命令流水号 */
    }

    //推送数据
    [StructLayout(LayoutKind.Sequential)]
    internal struct TUData
    {
        public ushort PIN;
        public ushort SMSID;
    }

    class Commpro
    {
        #region Local Constant Definitions
        /// <summary>
        /// 1024 payload bytes plus the 8-byte header; sendcmd refuses any packet longer than this,
        /// and it is also the read size for every datagram.
        /// </summary>
        public const int MAX_BUFFER_LEN = 1024 + 8; /* 设备单次发送/接收命令的最大字节数 */

        public const int FCT_EMPTY = 0xFF;

        /* filecodetype define */
        public const int FCT_ATTLOG = 1;

        public const int FCT_WORKCODE = 0x08;
        public const int FCT_PIN2 = 0x09;
        public const int FCT_FINGERTMP = 0x02;
        public const int FCT_OPLOG = 0x04;
        public const int FCT_USER = 0x05;
        public const int FCT_SMS = 0x06;
        public const int FCT_UDATA = 0x07;
        public const int FCT_SYSOPTIONS = 0x0A;
        public const int FCT_SYSTEM = 0x0B;
        public const int FCT_SYSTEM_NONE = 0x00F0;
        public const int FCT_WEBPAGES = 0x0C;

        public const int FCT_ALL = -1;
        #endregion

        #region Global Variable Definitions
        const int MinBlockSize = 1024;
        /// <summary>
        /// WaitDataEvent is set by the reader when a reply is ready. WaitResumeEvent lets the
        /// reader receive and is reset once it takes a reply, so Buffer stays untouched until the
        /// waiting caller has copied it. WaitKillEvent asks every loop to stop. WaitThreadEndEvent
        /// marks the end of the reader thread.
        /// </summary>
        private ManualResetEvent WaitDataEvent;
        private ManualResetEvent WaitResumeEvent;
        private ManualResetEvent WaitReadFinishEvent;
        private ManualResetEvent WaitKillEvent;
        private ManualResetEvent WaitThreadEndEvent;

        /// <summary>
        /// Used only as the hashpjw modulus base.
        /// </summary>
        const int PRIME_TBLSIZ = 0xFF0000;
        private ushort SessionID;
        private ushort ReplyID;/* 命令流水号 */

        /// <summary>
        /// Written by the reader thread with the payload length of the last accepted reply; sendcmd
        /// sets it to -1 before waiting so that a value of 0 or more means a reply arrived.
        /// </summary>
        int ReplyLen = 0;
        int DataDelay = 0;
        /// <summary>
        /// Preferred read chunk size, set by ZEMBPRO_READDATA2 and used by ZEMBPRO_READMEMORY.
        /// </summary>
        UInt32 BlockSize = 0;
        int CmdHeaderSize = 0;

        /// <summary>
        /// Receive buffer of MAX_BUFFER_LEN bytes, filled by ReadThreadFunc and read by sendcmd and
        /// ZEMBPRO_READDATA2 after the reader has paused itself.
        /// </summary>
        private byte[] Buffer;
        private TCmdHeader cmdHeader;
        private Thread ReadThread;
        public Socket sock;
        IPEndPoint ipeSrc;
        EndPoint endPointDst;
        private ReadCallBack ReadCallBackFunc;
        public ReadCallBack readcallback;

        const int REPCMD = 2;
        #endregion

        #region PublicMethods
        /// <summary>
        /// Copies a marshalable struct's bytes through a temporary unmanaged block sized by
        /// Marshal.SizeOf; for a TCmdHeader this yields 8 bytes.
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
        /// Returns null when the array holds fewer bytes than the type's marshaled size; only the
        /// first rawsize bytes are read.
        /// </summary>
        public static object RawDeserialize(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            if (rawsize > rawdatas.Length)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawdatas, 0, buffer, rawsize);
			object retobj = Marshal.PtrToStructure(buffer, anytype);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }

        //　返回校验总和值
        private uint hashpjw(byte[] key, int keySize)
        {
            uint hashValue = 0, g;
            int key_Pos = 0;
            // Each byte shifts the hash left four bits and is added in; whenever the top four bits
            // become non-zero they are folded back into the lower bits.
            while (keySize-- > 0)
            {
                hashValue = (hashValue << 4) + key[key_Pos];
                g = hashValue & 0xF0000000;
                int t = (int)g;
                if (g != 0)
                {
                    hashValue ^= (uint)(t >> 24);
                    hashValue ^= (uint)(t);
                }
                key_Pos++;
            }

            // The result is below 0xFF0000 - 1; callers compare it with a sum reported by the
            // other side to verify a whole transfer.
            return hashValue % (PRIME_TBLSIZ - 1);
        }

        //计算校验和
        private ushort in_chksum(byte[] buffer, int len)
        {
            uint sum = 0;
            uint wTmp = 0;
            ushort wResult;
            IntPtr p = Marshal.AllocHGlobal(len);
            int ppos = 0;

            Marshal.Copy(buffer, 0, p, len);
            // Sums the buffer as 16-bit words in native byte order, Internet-checksum style,
            // folding carries early whenever bit 31 is set. Example: bytes 01 00 02 00 give words
            // 1 and 2, sum 3, and the result ~3 = 0xFFFC.
            for (; len > 1; len -= 2)
            {
                wResult = (ushort)Marshal.ReadInt16(p, ppos);
                wTmp = wResult;
                sum += wTmp;
                ppos += 2;
                if ((sum & 0x80000000) != 0)
                    sum = (sum & 0xFFFF) + (sum >> 16);  // carry;
            }

            // An odd trailing byte is added as the low half of a final word.
            if (len > 0)
                sum += (uint)Marshal.ReadByte(p, ppos);
            // Folds the carries back in until the sum fits in 16 bits, then returns its one's
            // complement.
            while ((sum >> 16) != 0)
                sum = (sum & 0xFFFF) + (sum >> 16);  // carry;
            Marshal.FreeHGlobal(p);
            return (ushort)~sum;
        }

        //数据分包检查
        private int CheckFullData(byte[] flags, uint size)
        {
            // Returns 0 if any of the first size flags is 0 (a packet is missing) and 1 otherwise;
            // an empty array counts as complete. size must not exceed the array length.
            if (flags.Length > 0)
            {
                while (size-- > 0)
                {
                    if (flags[size] == 0)
                    {
                        return 0; // 丢包，含有0位说明丢包出循环
                    }
                }
            }
            return 1;
        }

        private int CheckFullData2(byte[] flags, byte[] flags2, uint size)
        {
            // A packet counts as received if it is marked in either array, so flags from an
            // earlier attempt (flags2) fill gaps in the current one.
            if (flags2.Length == 0)
            {
                return CheckFullData(flags, size);
            }
            if (flags.Length > 0)
            {
                while (size-- > 0)
                {
                    if ((flags[size] == 0) && (flags2[size] == 0))
                    {
                        return 0; // 丢包，含有0位说明丢包出循环
                    }
                }
            }
            return 1;
        }

        //获取数据
        /************************************************************************
        　　函 数 名: EMBUDP_READ
        　　功    能: 读取数据
        　　输入参数: Data=收到的返回数据，Count=数据包长度，TimeOutMS=超时时间
        ************************************************************************/
        public int EMBUDP_READ(byte[] Data, int Count, int TimeOutMS)
        {
            // Polls the socket for 10 microseconds per pass and rechecks the kill event every
            // millisecond until TimeOutMS has elapsed. It returns the byte count of the first
            // datagram, or 0 on timeout or kill; exceptions are logged and polling goes on.
            int Result = 0;
            
                long now;
                long wt;
                EndPoint dst;

                DateTime d = System.DateTime.Now;
                now = d.Ticks;
                wt = TimeOutMS * TimeSpan.TicksPerMillisecond;
                // ReceiveFrom reassigns this local to the sender's address, so endPointDst itself
                // is not changed.
                dst = endPointDst;
                DateTime d1;
                do
                {

                    try
                    {
                        if (WaitKillEvent.WaitOne(1, false))
                            break;
                        if (sock != null && sock.Poll(10, SelectMode.SelectRead) == true)
                        {
                            Result = sock.ReceiveFrom(Data, Count, SocketFlags.None, ref dst);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("///////////////" + ex.ToString() + "-----" + dst.ToString());
                    }
                    d1 = System.DateTime.Now;
                } while (d1.Ticks - now <= wt);
            
            return Result;
        }

        private void ReadThreadFunc()
        {
            // LastReplyID remembers the sequence number of the last event passed to the callback,
            // so a resent push with the same ReplyID is acknowledged again but not delivered
            // twice.
            int Len = 0;
            int LastReplyID = -1;
            WaitThreadEndEvent.Reset();
            while (true)
            {
                if (WaitKillEvent.WaitOne(0, false))
                    break;

                // Receives only while WaitResumeEvent is set, so sendcmd and READDATA can pause it
                // and read the socket themselves without competing for datagrams.
                if (WaitResumeEvent.WaitOne(8, false))
                {
                    WaitReadFinishEvent.Reset();
                    Len = EMBUDP_READ(Buffer, MAX_BUFFER_LEN, 200);
                    WaitReadFinishEvent.Set();

                    if (WaitKillEvent.WaitOne(0, false))
                        break;

                    if (Len > 0)
                    {
                        // This local shadows the cmdHeader field, so the reader thread never
                        // changes the header state that sendcmd uses.
                        TCmdHeader cmdHeader = (TCmdHeader)RawDeserialize(Buffer, typeof(TCmdHeader));
                        int checksum = cmdHeader.CheckSum;
                        // The checksum was computed with its own field set to 0, so the field is
                        // zeroed in Buffer before the whole datagram is summed again.
                        cmdHeader.CheckSum = 0;

                        Array.Copy(RawSerialize(cmdHeader), 0, Buffer, 0, CmdHeaderSize);

                        if (checksum != in_chksum(Buffer, Len))
                        {
                            Console.WriteLine("------->>>Bad checksum");
                            // A corrupt datagram is dropped; the sender's retry brings a new copy.
                            continue; // need retry
                        }

                        if (cmdHeader.Command == 500)  //sendevent
                        {
                            if (ReadCallBackFunc != null)
                            {
                                if (LastReplyID != cmdHeader.ReplyID || LastReplyID == 0)
                                {
                                    ReadCallBackFunc(cmdHeader.SessionID, Len - CmdHeaderSize, Buffer);
                                    LastReplyID = cmdHeader.ReplyID;
                                }
                            }
                            // Acknowledges the event with command 2000, this client's session ID
                            // and the event's own ReplyID, carrying a header-only checksum.
                            cmdHeader.Command = 2000;
                            cmdHeader.SessionID = SessionID;

                            cmdHeader.CheckSum = 0;
                            cmdHeader.CheckSum = in_chksum(RawSerialize(cmdHeader), CmdHeaderSize);

                            sock.SendTo(RawSerialize(cmdHeader), CmdHeaderSize, SocketFlags.None, endPointDst); ;
                        }
                        else if (cmdHeader.ReplyID >= ReplyID - 1)
                        {
                            ReplyLen = Len - CmdHeaderSize;
                            // Pausing the reader here keeps Buffer intact until the waiting sender
                            // copies the reply out.
                            WaitResumeEvent.Reset();
                            WaitDataEvent.Set();
                        }

                    }
                }
            }
            WaitThreadEndEvent.Set();
        }

        /************************************************************************
        　　　函 数 名: SendCmd
        　　　功    能: 发送命令
        　　　输入参数: Cmd=要发送的命令，Buf=数据的缓冲区，SendLen=要发送的数据长度
        　　　　　　　  TimeOutMS=超时时间
        　　　输出参数: Cmd=返回值，Buf=返回数据的缓冲区
        ************************************************************************/

        public int SendCmd(ref ushort Cmd, byte[] Buf, int BufLen, int SendLen, int TimeOutMS)
        {
            // Wait is false, so the reader resumes after the reply and pushed events keep flowing.
            int noRep  = 0;
            return sendcmd(ref Cmd, Buf, BufLen, SendLen, TimeOutMS, false, ref noRep);
        }

        public int sendcmd(ref ushort Cmd, byte[] Buf, int BufLen, int SendLen, int TimeOutMS, bool Wait, ref int noRep)
        {
            byte[] b = new byte[2000];
            // The payload follows the 8-byte header; example: SendLen 1024 gives ReqLen 1032,
            // which is the largest size allowed.
            int ReqLen = SendLen + Marshal.SizeOf(cmdHeader);
            int Timeouts;
            int Result = 0;
            int Tried;
            int MaxTried;

            if (MAX_BUFFER_LEN < ReqLen)
            {
                Cmd = 0xFFFD;
                return 0;
            }

            /* init to pack cmdbuf */
            cmdHeader.CheckSum = 0;
            cmdHeader.Command = Cmd;
            cmdHeader.ReplyID = ReplyID;
            // The sequence number is raised only after the first send, so every resend in this
            // loop carries the same ReplyID.
            ushort tmpsid = (ushort)(ReplyID + 1);
            cmdHeader.SessionID = SessionID;

            Array.Copy(RawSerialize(cmdHeader), 0, b, 0, CmdHeaderSize);
            if (SendLen > 0)
                Array.Copy(Buf, 0, b, Marshal.SizeOf(cmdHeader), SendLen);
            // The checksum covers header and payload with the CheckSum field at 0, then the header
            // is rewritten with the result; the reader verifies in the same way.
            cmdHeader.CheckSum = in_chksum(b, ReqLen);
            Array.Copy(RawSerialize(cmdHeader), 0, b, 0, CmdHeaderSize);

            Timeouts = 0;
            Tried = 0;

            // Retry budget: 2 by default, 4 when a reply buffer is given, 2 for command 1000, 1
            // for 1001 and 1 when TimeOutMS is 0. The loop runs MaxTried + 1 passes, so a budget
            // of 2 sends up to three times.
            MaxTried = 2;

            if (BufLen > 0)
                MaxTried += 2;

            if (Cmd == 1000)
                MaxTried = 2; //1000 Connect
            else if (Cmd == 1001)
                MaxTried = 1; //断开连接
            if (TimeOutMS == 0)
                MaxTried = 1;

            do
            {
                WaitDataEvent.Reset();
                WaitResumeEvent.Reset();

                if (WaitKillEvent.WaitOne(1, false))
                    break;

                Thread.Sleep(10);

                ReplyLen = -1;
                // Timeouts stays 0 here, so every pass sends the packet again.
                if (Timeouts == 0)
                {
                    try
                    {
                        if (sock.SendTo(b, ReqLen, SocketFlags.None, endPointDst) == 0)
                        {
                            Cmd = 0xFFFD;
                            Result = -1;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }

                ReplyID = tmpsid;

                // Lets the reader receive only after the packet is out and ReplyID is advanced, so
                // it compares replies against the new number.
                WaitResumeEvent.Set();
                if (WaitKillEvent.WaitOne(1, false))
                    break;

                WaitDataEvent.WaitOne(TimeOutMS, false);

                if (ReplyLen >= 0)  //cmd response is ok
                {
                    int Size = ReplyLen;
                    // The reader has paused itself, so Buffer still holds this reply; at most
                    // BufLen payload bytes are copied into Buf.
                    cmdHeader = (TCmdHeader)RawDeserialize(Buffer, typeof(TCmdHeader));

                    if (Size > BufLen)
                        Size = BufLen;
                    if (Size > 0)
                        Array.Copy(Buffer, CmdHeaderSize, Buf, 0, Size);

                    if (cmdHeader.Command == 2004)
                        Cmd = 2004;
                    else if (cmdHeader.Command == 2003)
                        continue;
                    else
                        Cmd = cmdHeader.Command;

                    // The reply's SessionID field is the return value; Init stores it as the
                    // session ID after command 1000.
                    Result = cmdHeader.SessionID;
                    break; //success
                }
            } while (Tried++ < MaxTried);

            // Tried passes MaxTried only when every pass ended without an accepted reply: Cmd
            // becomes 0xFFFE and the result -2.
            if (Tried > MaxTried)
            {
                Cmd = 0xFFFE;
                Console.WriteLine("\\\\\\\\endPointDst:" + endPointDst.ToString() + "src:" + sock.LocalEndPoint.ToString());
                Result = -2; //timeout
            }
            // Callers that pass Wait = true keep the reader paused and must set WaitResumeEvent
            // themselves, as READDATA does on return.
            if (!Wait)
            {
                WaitResumeEvent.Set();
            }
            return Result;
        }
        #endregion
        #region DataCmd
        /************************************************************************
        　　　函 数 名: READDATA
        　　　功    能: 读取考勤数据
        　　　输入参数: Cmd=发送的命令，SendBuf=发送的数据，SendLen=发送数据的长度，
        　　　　　　　  Buf=接收数据的缓冲区，BufLen=接收数据的缓冲区大小，
        　　　　　　　  CheckData=是否检查数据包，TimeOutMS=超时时间
        　　　输出参数: RecLen=返回数据的长度，Cmd=返回命令
        ************************************************************************/

        public int READDATA(ref ushort Cmd, byte[] SendBuf, int SendLen, byte[] Buf, int BufLen, bool CheckData, int TimeOutMS,ref int RecLen, byte[] BFlags)
        {
            int k;
            int Session;
            int Offset;
            int S = 0;
            int PacketLen;
            int Result = 0;
            int Len;
            int A;
            int NoRepCmd = 0;
            uint ACount = 0;
            bool b = false;
            ushort Cm;
            byte[] B = new byte[MAX_BUFFER_LEN];
            byte[] AFlags = new byte[0];

            // Keeps the reader paused so that this method can receive the data packets directly
            // with EMBUDP_READ; the reply payload overwrites SendBuf.
            sendcmd(ref Cmd, SendBuf, MAX_BUFFER_LEN, SendLen, TimeOutMS, true, ref NoRepCmd);

            if (Cmd == 0x5DC)
            {
                WaitResumeEvent.Reset();

                // A 0x5DC reply carries the total byte count S and the per-packet size at offsets
                // 0 and 4.
                S = BitConverter.ToInt32(SendBuf, 0);
                Session = BitConverter.ToInt32(SendBuf, 4);
                if (Session <= 0)
                {
                    Cmd = 0xFFFB;
                    Result = -4; //请求数据长度不合法
                    return Result;
                }

                // Number of packets, rounded up. Example: S = 2500 and Session = 1024 give (2500 +
                // 1023) / 1024 = 3 packets.
                ACount = (uint)((S + Session - 1) / Session);
                // RecLen holds the total from an earlier failed attempt; a different total means
                // BFlags from that attempt cannot be used, so it is reset.
                if ((RecLen > 0) && (S != RecLen))
                    RecLen = 0;

                if (CheckData)
                    AFlags = new byte[ACount];

                if (BufLen < S)
                {
                    Cmd = 0xFFFB;
                    return 0;
                }
                // Each packet read gets a third of the command timeout.
                TimeOutMS = TimeOutMS / 3;
                // Data packets carry the ReplyID of the request that sendcmd just sent, which is
                // one below the current ReplyID; packets with other numbers are skipped.
                A = ReplyID - 1;
                for (k = 0; k < ACount; )
                {
                    Len = EMBUDP_READ(B, B.Length, TimeOutMS);
                    if (Len > 0)
                    {
                        cmdHeader = (TCmdHeader)RawDeserialize(B, typeof(TCmdHeader));
                        if (cmdHeader.ReplyID == A)
                        {
                            if (cmdHeader.SessionID == 0)
                                b = true;

                            if (cmdHeader.SessionID >= ACount)
                            {
                                Cmd = 0xFFFB;
                                Result = -3; //结果数据长度不对
                                break;
                            }
                            // The header's SessionID field is the packet index. Example: index 2
                            // with Session 1024 goes to offset 2048, and a 452-byte payload ends
                            // at 2500 = S, which is accepted.
                            Offset = cmdHeader.SessionID * Session;
                            PacketLen = Len - Marshal.SizeOf(cmdHeader);
                            if ((Offset + PacketLen > S))
                            {
                                Cmd = 0xFFFB;
                                Result = -3; //结果数据长度不对
                                break;
                            }
                            Array.Copy(B, Marshal.SizeOf(cmdHeader), Buf, Offset, PacketLen);
                            if (CheckData)
                            {
                                Cm = cmdHeader.CheckSum;
                                cmdHeader.CheckSum = 0;
                                Array.Copy(RawSerialize(cmdHeader), 0, B, 0, CmdHeaderSize);

                                // Checks the packet's own checksum over the datagram with the
                                // field zeroed; a bad packet fails the whole attempt with -2.
                                if ((PacketLen <= BufLen) && (Cm == in_chksum(B, Len)))
                                {
                                    AFlags[cmdHeader.SessionID] = 1;
                                    ++k;
                                }
                                else
                                {
                                    Cmd = 0xFFFB;
                                    Result = -2; //校验错误
                                    break;
                                }
                            }
                            else
                                k++;

                            // When the last packet arrives with checking on, reading continues
                            // while earlier packets are still missing and stops once all are
                            // present, counting those marked in BFlags.
                            if (cmdHeader.SessionID + 1 == ACount)
                            {
                                if (CheckData)
                                {
                                    if (CheckFullData2(AFlags, BFlags, ACount) == 0)
                                        continue;
                                    else
                                        break;
                                }
                                else
                                    break;
                            }

                        }
                    }
                    else
                    {
                        // A read timeout ends the loop: success if every packet is marked in this
                        // or an earlier attempt, otherwise -4.
                        if (CheckFullData2(AFlags, BFlags, ACount) != 0)
                        {
                            Result = S;
                            Cmd = 0x7d0;
                            break;
                        }
                        else
                        {
                            Cmd = 0xFFFB;
                            Result = -4;
                            break;
                        }
                    }
                }

                // Without checking, the read counts as complete once any packet arrived and packet
                // 0 was among them.
                if (!CheckData && k > 0 && b != false)
                {
                    Cmd = 2000;
                    Result = S;
                }
                else
                {
                    if (CheckData && (Result == S || CheckFullData2(AFlags, BFlags, ACount) != 0))
                    {
                        // After a checked success, waits up to 100 ms more and discards one
                        // trailing datagram.
                        Len = EMBUDP_READ(B, MAX_BUFFER_LEN, 100);
                        Cmd = 0x7d0;
                        Result = S;
                    }
                    else
                    {
                        Cmd = 0xFFFB;
                        if (Result >= 0)
                            Result = -5;
                    }
                }
            }
            else if (Cmd == 0x5DD)
            {
                // A 0x5DD reply carried the data inline in the command reply, already copied into
                // SendBuf. It is accepted only when its length equals the requested size, since
                // ReadBlock passes BufLen as Size + MinBlockSize; otherwise the socket is drained.
                if ((BufLen - MinBlockSize) == ReplyLen)
                {
                    Array.Copy(SendBuf, 0, Buf, 0, ReplyLen);
                    BFlags[0] = 1;
                    S = ReplyLen;
                    Result = S;
                    Cmd = 0x7d0;
                }
                else
                {
                    // Reads and discards datagrams until 100 ms pass with nothing received.
                    do
                    {

                    } while (EMBUDP_READ(B, MAX_BUFFER_LEN, 100) > 0);
                }
            }
            else if (Cmd == 0x7d1)
            {
            }
            else
            {
                Cmd = 0xFFFE;
            }

            if (AFlags.Length > 0)
            {
                // On a partial checked read, merges this attempt's packet flags into BFlags. Buf
                // is the same array in each ZEMBPRO_READDATA1 attempt, so packets marked earlier
                // keep their bytes. If the union is complete the read succeeds; otherwise RecLen
                // records S so the next attempt can keep the flags.
                if (((S == RecLen) || (RecLen == 0)) && (BFlags.Length > 0) && Result != S)
                {
                    for (k = 0; k < ACount; k++)
                    {
                        if (AFlags[k] > 0)
                        {
                            BFlags[k] = 1;
                        }
                    }
                    if (CheckFullData(BFlags, ACount) != 0)
                    {
                        Cmd = 2000;
                        Result = S;
                    }
                    else
                        RecLen = S;
                }
            }

            // Any unsuccessful outcome drains leftover packets so that they are not taken as
            // replies to the next command.
            if (Result != S)
            {
                do
                {

                } while (EMBUDP_READ(B, MAX_BUFFER_LEN, 100) > 0);
            }
            WaitResumeEvent.Set();
            return Result;
        }

        #endregion
        #region DataTransfer
        /************************************************************************	
       　　　函 数 名: ZEMBPRO_READDATA1
       　　　功    能: 新版读取考勤数据
       　　　输入参数: Cmd=命令,Buf=数据缓冲区，BufLen=缓冲区长度，SendLen=发送数据长度，
       　　　　　　　  CheckData=是否检查数据，TimeOutMS=命令超时
       ************************************************************************/

        private int ZEMBPRO_READDATA1(ref ushort Cmd, byte[] Buf, int BufLen, int SendLen, bool CheckData, int TimeOutMS)
        {
            int Result = 0;
            int Counter = 1;
            // A keeps the request bytes sent in each attempt, because READDATA overwrites its send
            // buffer with the reply; C holds the original copy restored before each try.
            ushort Cm = Cmd;
            byte[] A = new byte[MinBlockSize];
            byte[] C = new byte[MinBlockSize];
            // Packet-received flags shared by all attempts of this call, so up to 2048 packets can
            // be completed across retries; _NoRepCmd carries the total size between attempts.
            byte[] _AFlags = new byte[2048];
            int _NoRepCmd = 0;

            if (SendLen > 0)
            {
                Array.Copy(Buf, 0, A, 0, SendLen);
                Array.Copy(Buf, 0, C, 0, SendLen);
            }

            // Checked reads get six attempts and unchecked reads one; the loop stops early on
            // 0x7d1 or on a 0x7d0 with a non-negative result.
            if (CheckData)
                Counter = 6;
            for (; Counter > 0; Counter--)
            {
                Cm = Cmd;
                if (SendLen > 0)
                    Array.Copy(C, A, SendLen);
                Result = READDATA(ref Cm, A, SendLen, Buf, BufLen, CheckData, TimeOutMS, ref _NoRepCmd, _AFlags);
                if (Cm == 0x7d1 || Result >= 0 && Cm == 0x7d0)
                    break;
            }

            // Counter reaches 0 only when no attempt broke out, so a final 0x7d0 here came with a
            // negative result and is reported as 0xFFFE.
            if (Counter <= 0 && Cm == 0x7d0 && CheckData == true)
            {
                Cmd = 0xFFFE;
            }
            else
            {
                Cmd = Cm;
            }
            return Result;
        }


        /************************************************************************
           　　　函 数 名: ZEMBPRO_READMEMORY
           　　　功    能: 从设备内存中读取数据
           　　　输入参数: DataMemory=数据对象，StartAddress=起始位置，Size=要求数据长度，
           　　　　　　　  BlockSize=缓冲区长度，TryCount=重复次数，Buffer=存储数据的缓冲区
           　　　返 回 值: -2 参数错误,-3 通讯错误, 否则返回读取的字节数
        ************************************************************************/
        private int ZEMBPRO_READMEMORY(ushort DataMemory, uint StartAddress, uint Size,
       uint _BlockSize, int TryCount, byte[] Buffer)
        {
            uint TmpSize;

            // i allows ten extra attempts at the MinBlockSize floor before the read gives up with
            // -3; every successful block resets it.
            uint i = 10;
            uint Brake = 0;
            // ReadBlock writes the 8-byte address/size request into B and receives the block into
            // it, so B is sized from the BlockSize field.
            byte[] B = new byte[BlockSize];
            if (_BlockSize == 0x0000)
            {
                _BlockSize = BlockSize;
            }

            // A requested block larger than BlockSize is averaged toward it. Example: BlockSize
            // 4096 and a request of 8192 give 6144.
            if (_BlockSize > BlockSize)
            {
                _BlockSize = (_BlockSize + BlockSize) / 2;
            }

            while (Size > 0)
            {
                TmpSize = _BlockSize;
                if (TmpSize > Size)
                    TmpSize = Size;

                // Brake counts the bytes copied so far and is the offset for the next block in
                // Buffer.
                switch (ReadBlock(DataMemory, StartAddress, TmpSize, TryCount, B))
                {
                    case 0:
                        Size -= TmpSize;
                        StartAddress += TmpSize;
                        Array.Copy(B, 0, Buffer, Brake, TmpSize);
                        _BlockSize = BlockSize;
                        i = 10;
                        Brake += TmpSize;
                        break;
                    case -1:
                        // On a retryable failure the block shrinks eightfold, but never below
                        // MinBlockSize. Example: 4096 becomes 512, which is raised to 1024 and
                        // uses one of the floor attempts.
                        _BlockSize = _BlockSize / 8;
                        if (_BlockSize < MinBlockSize)
                        {
                            if (i-- == 0)
                                return -3;

                            _BlockSize = MinBlockSize;
                        }
                        break;
                    case -2:
                        return -2;
                }
            }

            return (int)Brake;

        }

        /************************************************************************
        　　　函 数 名: ReadBlock
        　　　功    能: 从设备中读取数据
        　　　输入参数: DataMemory=数据对象，Address=要读取数据的开始地址，
        　　　　　　　  Size=要读取数据长度，TryC=重复次数，Buf=读取数据的缓冲区
        　　　返 回 值: 0 成功, -1 重试失败, -2 错误
        ************************************************************************/
        private int ReadBlock(ushort DataMemory, uint Address, uint Size, int TryC, byte[] Buf)
        {
            int Result = -1;

            // Each try sends the start address and length as two 4-byte values in the first 8
            // bytes of Buf and reads the reply into the same array. A TryC of 0 skips the loop and
            // returns -1.
            while (TryC-- != 0)
            {
                Array.Copy(BitConverter.GetBytes(Address), Buf, 4);
                Array.Copy(BitConverter.GetBytes(Size), 0, Buf, 4, 4);

                ushort Cmd = DataMemory;
                // The buffer length allows the full block plus a MinBlockSize margin, which
                // READDATA uses to recognize an inline 0x5DD reply of exactly Size bytes.
                ZEMBPRO_READDATA1(ref Cmd, Buf, (int)Size + MinBlockSize, 8, true, 32000);
                if (Cmd == 0x7d0)
                {
                    Result = 0;
                    break;
                }
                else if (Cmd != 0xFFFB && Cmd != 0x5DD && Cmd != 0xFFFD)
                {
                    Result = -2;
                    break;
                }
                Result = -1;
            }
            return Result;
        }


        /************************************************************************
        　　      函 数 名: ZEMBPRO_READDATA2
        　　　      功    能: 读取设备里的数据
        　　　      输入参数: Cmd=发送的命令，Buf=缓冲区，BufLen=缓冲区的长度，
        　　　　　            SendLen=发送数据的长度，blockSize=块大小,TimeOutMS=程序超时时间
        ************************************************************************/
        public int ZEMBPRO_READDATA2(ref ushort Cmd, byte[] Buf, int BufLen, int SendLen, int blockSize, int TimeOutMS)
        {
            int Result;
            /*
             msg+1  ---> DataType
             msg+5  ---> Original Length
             msg+9  ---> Original CheckSum
            */
            int _Tried = 5;
            BlockSize = (uint)blockSize;
            byte[] MSG = new byte[MinBlockSize + 24];
            byte[] B2 = new byte[MinBlockSize];
            // The 0x5DF request has byte 0 = 0, the 2-byte command at offset 1 and up to 8
            // parameter bytes from Buf at offset 3.
            MSG[0] = 0;

            Array.Copy(BitConverter.GetBytes(Cmd), 0, MSG, 1, 2);
            if (SendLen > 0)
            {
                if (SendLen > 8)
                    SendLen = 8;
                Array.Copy(Buf, 0, MSG, 3, SendLen);
                Array.Copy(Buf, 0, B2, 3, SendLen);
            }
            Cmd = 0x5DF;
            // FCT_SYSTEM (11) is used as the send length: 1 flag byte, 2 command bytes and 8
            // parameter bytes. The reply, up to MinBlockSize + 24 bytes, is written back into MSG.
            Result = SendCmd(ref Cmd, MSG, MinBlockSize + 24, Commpro.FCT_SYSTEM, 4 + TimeOutMS);

            // A 0x5DD reply means the data came inline; it is copied from the receive buffer after
            // the 8-byte header, and no memory read follows.
            if (0x5DD == Cmd)
            {
                Cmd = 2000;
                Result = ReplyLen;
                Array.Copy(Buffer, 8, Buf, 0, Result);
                return Result;
            }
            else if (0x7D0 != Cmd)
            {
                return -1;
            }
            int OptionFlags;
            int DataType;
            uint OriginalLen;
            uint OriginalChkSum;
            // A 0x7D0 reply describes the prepared data: option flags in byte 0 and three 4-byte
            // values from offset 1. The value at offset 1 is the number of bytes read and hashed
            // below.
            OptionFlags = MSG[0];
            DataType = BitConverter.ToInt32(MSG, 1);
            OriginalLen = (uint)BitConverter.ToInt32(MSG, 5);//Original Length
            OriginalChkSum = (uint)BitConverter.ToInt32(MSG, 9);//Original CheckSum

            if (OriginalLen <= 0 || DataType <= 0)
                return 0;

            // When the caller's buffer is shorter than the reported length, command 0x5DE is sent
            // and -100 is returned without reading.
            if (BufLen < OriginalLen)
            {
                Cmd = 0x5DE;
                Result = SendCmd(ref Cmd, MSG, MinBlockSize, 0, TimeOutMS);
                return -100;
            }
            // With a non-zero option flag the bytes are read into a separate array of DataType
            // bytes instead of Buf.
            byte[] C;
            if (OptionFlags != 0)
                C = new byte[DataType];
            else
                C = Buf;

            // Up to five full reads; a read that fails stops the loop, and a hash mismatch with
            // the reported sum sets Result to 0 and reads again.
            while (_Tried-- > 0)
            {
                Result = ZEMBPRO_READMEMORY(0x5E0, 0, (uint)DataType, (uint)blockSize, 5, C);

                if (Result <= 0)
                    break;

                uint Key = hashpjw(C, DataType);
                if (Key == OriginalChkSum)
                    break;
                Result = 0;
            }

            // Command 0x5DE is sent after the read loop whatever its outcome; on success the
            // reported original length is returned, not the number of bytes read.
            Cmd = 0x5DE;
            SendCmd(ref Cmd, MSG, MinBlockSize, 0, TimeOutMS);
            if (Result > 0)
                return (int)OriginalLen;
            else
                return Result;
        }

        /************************************************************************
        　　      函 数 名: ZEMBPRO_SENDDATA
        　　      功    能: 发送数据到设备
        　　      输入参数: Buf=发送的数据缓冲区，BufLen=发送的数据长度
        　　      返 回 值: 成功=ＴＲＵＥ，错误=ＦＡＬＳＥ
        ************************************************************************/
        public bool ZEMBPRO_SENDDATA(byte[] Buf, int BufLen, int TimeOutMS)
        {

            ushort Cmd = 0x5DC;
            int Block;
            int Offset = BufLen;
            int i = 0;

            byte[] B3 = new byte[16];
            byte[] B1 = new byte[MAX_BUFFER_LEN];
            // The 0x5DC request announces the total length in its first 4 bytes; chunks are sent
            // only if the reply is 2000.
            Array.Copy(BitConverter.GetBytes(Offset), B3, 4);
            // DataDelay keeps the timeout from the first call and is used for every later chunk
            // send.
            if (DataDelay == 0)
                DataDelay = TimeOutMS;
            SendCmd(ref Cmd, B3, 16, 4, TimeOutMS);
            if (Cmd == 2000)
            {

                while (BufLen > 0)
                {
                    // Chunks are at most 1024 bytes (MAX_BUFFER_LEN minus the header), so each
                    // packet fits the sendcmd limit. Example: 2500 bytes go as 1024, 1024 and 452.
                    Block = MAX_BUFFER_LEN - CmdHeaderSize;
                    if (Block > BufLen)
                        Block = BufLen;
                    int R = 5;
                    // Each chunk gets five sends; replies 2000, 2002 and 2004 count as
                    // acknowledged.
                    while (R-- > 0)
                    {
                        Cmd = 0x5DD;
                        Array.Copy(Buf, i, B1, 0, Block);
                        SendCmd(ref Cmd, B1, 0, Block, DataDelay);
                        if (Cmd == 2002 || Cmd == 2000 || Cmd == 2004)
                        {
                            Cmd = 2000;
                            break;
                        }
                        else if (R > 0)
                        {
                            // sendcmd advanced ReplyID after sending, so stepping it back makes
                            // the resent chunk carry the same sequence number.
                            ReplyID--;
                        }
                    }
                    // R is -1 only after all five sends failed; BufLen then stays above 0 and the
                    // method returns false.
                    if (R < 0)
                        break;

                    i += Block;
                    BufLen -= Block;
                }
            }
            return (BufLen == 0);
        }


        /************************************************************************
        　　      函 数 名: ZEMBPRO_SENDCMDDATA
        　　      功    能: 发送数据到设备
        　　      输入参数: Buf=要发送的命令数据缓冲区，BufLen=要发送的命令数据长度，
        　　　　　            CmdBuf=发送的命令数据缓冲区，TimeOutMS=命令的超时时间
        ************************************************************************/
        public int ZEMBPRO_SENDCMDDATA(ref ushort Cmd, byte[] Buf, int BufLen, byte[] CmdBuf, int SendLen, int TimeOutMS)
        {
            int Result;
            // The hash is taken over the whole buffer before upload and compared with the value
            // returned by command 0x77.
            uint Hashkey = hashpjw(Buf, BufLen);
            if (ZEMBPRO_SENDDATA(Buf, BufLen, TimeOutMS))
            {
                ushort Cmd1 = 0x77;
                byte[] B = new byte[4];
                uint GetSum = 0;
                Result = SendCmd(ref Cmd1, B, 4, 0, TimeOutMS);
                GetSum = (uint)BitConverter.ToInt32(B, 0);
                // A 0xFFFF reply to 0x77 is also accepted without comparing sums.
                if ((Cmd1 == 2000 && GetSum == Hashkey) || Cmd1 == 0xFFFF)
                {
                    // The command itself runs with four times the timeout (TimeOutMS << 2).
                    Result = SendCmd(ref Cmd, CmdBuf, 0, SendLen, TimeOutMS << 2);
                    if (Cmd == 2000 || Cmd == 2004)
                    {
                        // After a 2000 or 2004 reply, command 0x5DE is sent, and sent again with a
                        // null buffer if the first reply is not 2000. Cmd is then reported as 2000
                        // and Result comes from the last 0x5DE call.
                        Cmd = 0x5DE;
                        byte[] B2 = new byte[0];
                        Result = SendCmd(ref Cmd, B2, 0,0,1000);
                        if (Cmd != 2000)
                        {
                            Cmd = 0x5DE;
                            Result = SendCmd(ref Cmd, null, 0,0,1000);
                        }
                        Cmd = 2000;
                    }
                }
                else
                {
                    Result = 0; //cmdechosum error
                }
                return Result;
            }
            Cmd = 0xFFFE;
            return 0;
        }
        #endregion
        #region LSBSDK2
        public int Init(string strIPAddress, int Port, ReadCallBack CallBack)
        {
            // The Port argument becomes the destination port; the local socket binds to any
            // address on a port chosen by the system.
            int SendLen = Port;

            string IPAdd = strIPAddress;
            IPAddress remoteAddress = IPAddress.Parse(IPAdd);
            ipeSrc = new IPEndPoint(IPAddress.Any, 0);
            endPointDst = new IPEndPoint(remoteAddress, SendLen);
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.ReceiveBufferSize = 256 * 1024;

            try
            {
                sock.Bind(ipeSrc);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                sock.Bind(ipeSrc);
            }
            sock.ReceiveTimeout = 2000;

            Buffer = new byte[MAX_BUFFER_LEN];

            // The events, Buffer and CmdHeaderSize must exist before the reader thread starts,
            // because it uses them at once.
            WaitDataEvent = new ManualResetEvent(false);
            WaitKillEvent = new ManualResetEvent(false);
            WaitReadFinishEvent = new ManualResetEvent(false);
            WaitResumeEvent = new ManualResetEvent(false);
            WaitThreadEndEvent = new ManualResetEvent(false);

            cmdHeader = new TCmdHeader();
            CmdHeaderSize = Marshal.SizeOf(cmdHeader);

            ReadCallBackFunc = new ReadCallBack(CallBack);

            // SessionID starts at 0 until the connect reply supplies one; ReplyID starts at 1, the
            // sequence number of the first command.
            SessionID = 0;
            ReplyID = 1;

            CmdHeaderSize = 8;

            ReadThread = new Thread(ReadThreadFunc);
            ReadThread.Start();
            // Sends command 0x3e8 (1000) with an 8-second timeout; a 0x7d0 reply stores the
            // returned session ID and Init returns 0, any other outcome returns -1.
            ushort Cmd = 0x3e8;

            int Result = SendCmd(ref Cmd, null, 0, 0, 1000 * 8); //send msg
            if (Cmd == 0x7d0)
            {
                SessionID = (ushort)Result;
                return 0;
            }
            return -1;
        }
        public int Close()
        {
            // Repeated calls after the socket is cleared return 0 at once.
            if (sock == null)
                return 0;
            // Signals every loop to stop and waits up to 6 seconds for the reader thread to
            // finish; the socket is closed whether or not it finished in time.
            WaitKillEvent.Set();
            if (WaitThreadEndEvent.WaitOne(6000, false))
            {
                sock.Close();
            }
            else
                sock.Close();

            // EMBUDP_READ checks for a null sock, so a read still in progress stops polling once
            // this is cleared.
            sock = null;
            return 0;
        }
        #endregion
    }
}
