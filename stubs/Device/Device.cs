// Stand-in for the fingerprint attendance terminal (not the device): a small program that answers
// Lorrevex's UDP commands, as ../shared/device.md describes them, from the state it holds in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lorrevex.Stubs
{
    public class Device : IDisposable
    {
        const int PartSize = 1024;
        const ushort Done = 2000, Refused = 2001;
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        class Record { public ushort PIN; public byte State, Verify; public uint WorkCode, Time; }

        readonly Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly object gate = new object();
        readonly Dictionary<string, string> options = new Dictionary<string, string>();
        readonly SortedDictionary<ushort, byte[]> users = new SortedDictionary<ushort, byte[]>();
        readonly Dictionary<int, byte[]> templates = new Dictionary<int, byte[]>();
        readonly Dictionary<ushort, byte> verifyStyles = new Dictionary<ushort, byte>();
        readonly List<Record> records = new List<Record>();
        readonly List<byte[]> opRecords = new List<byte[]>();
        readonly Dictionary<int, byte[]> timeZones = new Dictionary<int, byte[]>();
        readonly Dictionary<int, byte[]> userTZs = new Dictionary<int, byte[]>();
        readonly Dictionary<int, byte[]> groupTZs = new Dictionary<int, byte[]>();
        readonly Dictionary<int, string> languages = new Dictionary<int, string>();
        string unlockGroups = "";
        TimeSpan clockOffset = TimeSpan.Zero;
        bool disabled;
        DateTime disabledUntil;
        ushort session;
        EndPoint eventPeer;
        int eventMask;
        ushort eventReplyID;
        byte[] readSet;
        MemoryStream upload;

        public byte[] Firmware = new byte[0];
        public int DoorOpenedSeconds = -1;
        public int PartDelayMS; // a slow terminal: the wait between 1500 and the parts of a 1504 read
        public int Port { get { return ((IPEndPoint)sock.LocalEndPoint).Port; } }

        public Device(int port)
        {
            sock.Bind(new IPEndPoint(IPAddress.Loopback, port));
            options["~PIN2Width"] = "5";
            options["~ExtendFmt"] = "0";
            options["DeviceID"] = "1";
            options["WorkCode"] = "0";
            options["IPAddress"] = IPAddress.Loopback.ToString();
            options["MAC"] = "02:00:4c:52:58:01";
            options["~SerialNumber"] = "LRX2026120001";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Device device = new Device(args.Length > 0 ? int.Parse(args[0]) : 4370);
            Console.WriteLine("terminal stand-in listening on 127.0.0.1:" + device.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int[] n = w.Skip(1).Select(x => int.TryParse(x, out int v) ? v : 0).ToArray();
                if (w.Length >= 2 && w[0] == "punch")
                    Console.WriteLine(device.Punch(n[0], n.Length > 1 ? n[1] : 0, n.Length > 2 ? n[2] : 1, n.Length > 3 ? n[3] : 0)
                        ? "punch of user " + n[0] + " recorded" : "terminal disabled: punch not taken");
                else if (w.Length == 3 && w[0] == "event")
                    device.PushEvent(n[0], Enumerable.Range(0, w[2].Length / 2).Select(i => Convert.ToByte(w[2].Substring(i * 2, 2), 16)).ToArray());
                else
                    Console.WriteLine("commands: punch PIN [STATE [VERIFY [WORKCODE]]] | event TYPE HEX");
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() { sock.Close(); }

        DateTime Now { get { return DateTime.Now + clockOffset; } }

        static uint EncodeTime(DateTime t)
        {
            return (uint)((((t.Year % 100) * 12 + t.Month - 1) * 31 + t.Day - 1) * 86400 + (t.Hour * 60 + t.Minute) * 60 + t.Second);
        }

        static DateTime DecodeTime(uint t)
        {
            return new DateTime(2000 + (int)(t / 86400 / 31 / 12), (int)(t / 86400 / 31 % 12) + 1, (int)(t / 86400 % 31) + 1)
                .AddSeconds(t % 86400);
        }

        static ushort Checksum(byte[] p, int len)
        {
            uint sum = 0;
            for (int i = 0; i + 1 < len; i += 2)
                sum += BitConverter.ToUInt16(p, i);
            if (len % 2 == 1)
                sum += p[len - 1];
            while ((sum >> 16) != 0)
                sum = (sum & 0xFFFF) + (sum >> 16);
            return (ushort)~sum;
        }

        static uint Hash(byte[] key)
        {
            uint h = 0;
            foreach (byte b in key)
            {
                h = (h << 4) + b;
                uint g = h & 0xF0000000;
                if (g != 0)
                {
                    h ^= (uint)((int)g >> 24);
                    h ^= g;
                }
            }
            return h % (0xFF0000 - 1);
        }

        static string Text(byte[] p, int start)
        {
            int end = Array.IndexOf(p, (byte)0, start);
            return Latin1.GetString(p, start, (end < 0 ? p.Length : end) - start);
        }

        static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        void Send(EndPoint to, ushort cmd, ushort sessionID, ushort replyID, byte[] data)
        {
            byte[] p = new byte[8 + data.Length];
            BitConverter.GetBytes(cmd).CopyTo(p, 0);
            BitConverter.GetBytes(sessionID).CopyTo(p, 4);
            BitConverter.GetBytes(replyID).CopyTo(p, 6);
            data.CopyTo(p, 8);
            BitConverter.GetBytes(Checksum(p, p.Length)).CopyTo(p, 2);
            sock.SendTo(p, to);
        }

        void Serve()
        {
            byte[] buf = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try { len = sock.ReceiveFrom(buf, ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (len < 8)
                    continue;
                byte[] p = new byte[len];
                Array.Copy(buf, p, len);
                ushort sum = BitConverter.ToUInt16(p, 2);
                p[2] = p[3] = 0;
                if (sum != Checksum(p, len))
                    continue;
                ushort cmd = BitConverter.ToUInt16(p, 0), replyID = BitConverter.ToUInt16(p, 6);
                if (cmd == Done)
                    continue; // the client's answer to an event
                byte[] data = new byte[len - 8];
                Array.Copy(p, 8, data, 0, data.Length);
                lock (gate)
                    Answer(from, cmd, replyID, data);
            }
        }

        void Answer(EndPoint from, ushort cmd, ushort replyID, byte[] d)
        {
            ushort reply = Done, sessionID = session;
            byte[] o = new byte[0];
            int pin = d.Length >= 2 ? BitConverter.ToUInt16(d, 0) : 0;
            switch (cmd)
            {
                case 1000: session = sessionID = (ushort)new Random().Next(1, 65535); break;
                case 1001: eventPeer = null; break;
                case 1002: disabled = false; break;
                case 1003:
                    disabled = true;
                    int seconds = BitConverter.ToInt32(d, 0);
                    disabledUntil = seconds > 0 ? DateTime.Now.AddSeconds(seconds) : DateTime.MaxValue;
                    break;
                case 1004:
                    Send(from, Done, session, replyID, o);
                    session = 0;
                    eventPeer = null;
                    return;
                case 1013: break;
                case 1100: o = Latin1.GetBytes("Ver 6.60 Dec 13 2026\0"); break;
                case 11:
                    string name = Text(d, 0);
                    if (options.ContainsKey(name)) o = Latin1.GetBytes(name + "=" + options[name] + "\0");
                    else reply = Refused;
                    break;
                case 12:
                    string[] kv = Text(d, 0).Split(new[] { '=' }, 2);
                    if (kv.Length < 2) { reply = Refused; break; }
                    if (kv[0].StartsWith("~") && kv[1].Length == 100)
                    {
                        byte[] b = Enumerable.Range(0, 50).Select(i => Convert.ToByte(kv[1].Substring(i * 2, 2), 16)).ToArray();
                        kv[1] = Text(Enumerable.Range(0, 49).Select(i => (byte)(b[i] ^ b[i + 1])).ToArray(), 0);
                    }
                    options[kv[0]] = kv[1];
                    break;
                case 50:
                    int[] status = new int[20];
                    status[12] = users.Values.Count(u => (u[2] & 0xFE) != 0);
                    status[4] = users.Count;
                    status[6] = templates.Count;
                    status[13] = users.Values.Count(u => u[3] != 0);
                    status[10] = opRecords.Count;
                    status[8] = records.Count;
                    o = Ints(status);
                    break;
                case 8: users[(ushort)pin] = d.Take(28).ToArray(); break;
                case 18:
                    if (!users.Remove((ushort)pin)) { reply = Refused; sessionID = 2; break; }
                    for (int f = 0; f < 10; f++) templates.Remove(pin * 16 + f);
                    verifyStyles.Remove((ushort)pin);
                    userTZs.Remove(pin);
                    break;
                case 20: foreach (byte[] u in users.Values) u[2] &= 1; break;
                case 14:
                    users.Clear(); templates.Clear(); verifyStyles.Clear(); userTZs.Clear(); records.Clear(); opRecords.Clear();
                    break;
                case 15: records.Clear(); break;
                case 79: verifyStyles[(ushort)pin] = d[2]; break;
                case 81: if (!verifyStyles.Remove((ushort)pin)) { reply = Refused; sessionID = 2; } break;
                case 10: templates[pin * 16 + d[2]] = d.Skip(5).Take(BitConverter.ToUInt16(d, 3)).ToArray(); break;
                case 17:
                    int free = Enumerable.Range(0, 10).Where(f => !templates.ContainsKey(pin * 16 + f)).DefaultIfEmpty(-1).First();
                    if (free < 0) { reply = Refused; sessionID = 1; break; }
                    templates[pin * 16 + free] = d.Skip(13).Take(BitConverter.ToUInt16(d, 11)).ToArray();
                    break;
                case 9:
                    if (templates.TryGetValue(pin * 16 + d[2], out o)) sessionID = (ushort)o.Length;
                    else { o = new byte[0]; reply = Refused; sessionID = 2; }
                    break;
                case 19: if (!templates.Remove(pin * 16 + d[2])) { reply = Refused; sessionID = 2; } break;
                case 202: clockOffset = DecodeTime(BitConverter.ToUInt32(d, 0)) - DateTime.Now; break;
                case 27:
                    if (!timeZones.TryGetValue(BitConverter.ToInt32(d, 0), out o)) o = new byte[28];
                    break;
                case 28: timeZones[BitConverter.ToInt32(d, 0)] = d.Skip(4).Take(28).ToArray(); break;
                case 21:
                case 22:
                    byte[] user;
                    if (!users.TryGetValue((ushort)BitConverter.ToInt32(d, 0), out user)) { reply = Refused; sessionID = 2; break; }
                    if (cmd == 21) o = Ints(user[21] & 0x0F);
                    else user[21] = (byte)((user[21] & 0xF0) | (d[4] & 0x0F));
                    break;
                case 23: o = Zones(userTZs, d, true); break;
                case 24: Zones(userTZs, d, false); break;
                case 25: o = Zones(groupTZs, d, true); break;
                case 26: Zones(groupTZs, d, false); break;
                case 29: o = Latin1.GetBytes(unlockGroups + "\0"); break;
                case 30: unlockGroups = Text(d, 0); break;
                case 31:
                    DoorOpenedSeconds = BitConverter.ToInt32(d, 0);
                    Console.WriteLine("door opened for " + DoorOpenedSeconds + " seconds");
                    break;
                case 1701: languages[BitConverter.ToInt32(d, 0)] = Text(d, 4); break;
                case 1799:
                    string language;
                    if (languages.TryGetValue(BitConverter.ToInt32(d, 0), out language)) o = Latin1.GetBytes(language + "\0");
                    else reply = Refused;
                    break;
                case 500:
                    eventPeer = from;
                    eventMask = BitConverter.ToInt32(d, 0);
                    break;
                case 1503:
                    ushort what = BitConverter.ToUInt16(d, 1);
                    readSet = what == 9 && d[3] == 5 ? DataSet(users.Values.SelectMany(u => u))
                        : what == 13 ? DataSet(records.SelectMany(AttRecord()))
                        : what == 34 ? DataSet(opRecords.SelectMany(r => r)) : null;
                    if (readSet == null) reply = Refused;
                    else if (readSet.Length <= PartSize) { reply = 1501; o = readSet; readSet = null; }
                    else o = new byte[] { 0 }.Concat(Ints(readSet.Length, readSet.Length, (int)Hash(readSet))).ToArray();
                    break;
                case 1504:
                    int offset = BitConverter.ToInt32(d, 0), length = BitConverter.ToInt32(d, 4);
                    if (readSet == null || offset + length > readSet.Length) { reply = Refused; break; }
                    if (length <= PartSize) { reply = 1501; o = readSet.Skip(offset).Take(length).ToArray(); break; } // fits one packet: the data is the reply
                    Send(from, 1500, session, replyID, Ints(length, PartSize));
                    Thread.Sleep(PartDelayMS);
                    for (int part = 0; part * PartSize < length; part++)
                        Send(from, 1501, (ushort)part, replyID, readSet.Skip(offset + part * PartSize).Take(Math.Min(PartSize, length - part * PartSize)).ToArray());
                    break;
                case 1502: readSet = null; upload = null; break;
                case 1500: upload = new MemoryStream(); break;
                case 1501: if (upload == null) reply = Refused; else upload.Write(d, 0, d.Length); break;
                case 119: o = upload == null ? Ints(0) : Ints((int)Hash(upload.ToArray())); break;
                case 110:
                    if (upload == null) { reply = Refused; break; }
                    Firmware = upload.ToArray();
                    Console.WriteLine("firmware of " + Firmware.Length + " bytes taken");
                    break;
                default: reply = Refused; break;
            }
            if (reply == Done && new ushort[] { 8, 18, 20, 14, 15, 79, 81, 10, 17, 19, 202, 28, 22, 24, 26, 30, 12, 1701, 110 }.Contains(cmd))
                opRecords.Add(BitConverter.GetBytes(cmd).Concat(new byte[2]).Concat(BitConverter.GetBytes(EncodeTime(Now))).ToArray());
            Send(from, reply, sessionID, replyID, o);
        }

        // [ID int] reads the count and three time zones; [ID int, count int, tz int x3] writes them; [ID int] alone drops them
        static byte[] Zones(Dictionary<int, byte[]> table, byte[] d, bool read)
        {
            int id = BitConverter.ToInt32(d, 0);
            byte[] tz;
            if (read)
                return table.TryGetValue(id, out tz) ? tz : new byte[16];
            if (d.Length >= 20) table[id] = d.Skip(4).Take(16).ToArray();
            else table.Remove(id);
            return new byte[0];
        }

        static byte[] DataSet(IEnumerable<byte> body)
        {
            byte[] b = body.ToArray();
            return BitConverter.GetBytes(b.Length + 4).Concat(b).ToArray();
        }

        // a long record, or a short one within 1023 seconds of the last long record; TExtendAttLog's layout under ~ExtendFmt=1
        Func<Record, IEnumerable<byte>> AttRecord()
        {
            bool extended = options["~ExtendFmt"] == "1";
            uint lastLong = 0;
            bool haveLong = false;
            return r =>
            {
                byte flags = (byte)((r.State & 7) << 5 | (r.Verify & 3) << 3);
                if (extended)
                    return BitConverter.GetBytes((uint)r.PIN).Concat(new[] { r.Verify, r.State })
                        .Concat(BitConverter.GetBytes(r.Time)).Concat(BitConverter.GetBytes(r.WorkCode)).Concat(new byte[2]);
                if (haveLong && r.Time >= lastLong && r.Time - lastLong <= 1023)
                    return BitConverter.GetBytes(r.PIN).Concat(new[] { (byte)(flags | 4 | (r.Time - lastLong) >> 8), (byte)(r.Time - lastLong) });
                haveLong = true;
                lastLong = r.Time;
                return BitConverter.GetBytes(r.PIN).Concat(new byte[] { flags, 0 }).Concat(BitConverter.GetBytes(r.Time));
            };
        }

        // a user verifies at the terminal: the record is kept, and pushed when events of type 1 are registered
        public bool Punch(int pin, int state, int verify, int workCode)
        {
            lock (gate)
            {
                if (disabled && DateTime.Now < disabledUntil)
                    return false;
                disabled = false;
                DateTime t = Now;
                records.Add(new Record { PIN = (ushort)pin, State = (byte)state, Verify = (byte)verify, WorkCode = (uint)workCode, Time = EncodeTime(t) });
                bool wide = int.Parse(options["~PIN2Width"]) > 5;
                byte[] e = (wide ? BitConverter.GetBytes(pin) : BitConverter.GetBytes((ushort)pin))
                    .Concat(new byte[] { (byte)verify, (byte)state, (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second })
                    .Concat(options["WorkCode"] != "0" ? BitConverter.GetBytes(workCode) : new byte[0]).ToArray();
                Push(1, e);
                return true;
            }
        }

        public void PushEvent(int type, byte[] payload)
        {
            lock (gate)
                Push(type, payload);
        }

        void Push(int type, byte[] payload)
        {
            if (eventPeer == null || (eventMask & type) == 0)
                return;
            if (++eventReplyID == 0)
                eventReplyID = 1;
            Send(eventPeer, 500, (ushort)type, eventReplyID, payload);
        }
    }
}
