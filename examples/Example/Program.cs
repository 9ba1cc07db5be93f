using System;
using Lorrevex;

// A caller of the library: mono Example.exe [address] [port]
class Program
{
    static void Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "127.0.0.1";
        // A port argument that is not a number makes int.Parse throw before any connection is
        // tried.
        int port = args.Length > 1 ? int.Parse(args[1]) : 4370;
        Zkemsdk terminal = new Zkemsdk();
        if (!terminal.Connect_Net(address, port))
        {
            Console.WriteLine("cannot connect to " + address + ":" + port);
            return;
        }

        string version = "";
        terminal.GetFirmwareVersion(1, ref version);
        // Any trailing NUL characters are trimmed off before printing, and the same is done for
        // names below.
        Console.WriteLine("firmware: " + version.TrimEnd('\0'));

        int number = 0, machine = 0, backup = 0, privilege = 0, enabled = 0;
        // The loop ends when GetAllUserID returns false. GetUserInfo overwrites privilege by ref,
        // so the privilege printed is the one GetUserInfo gives.
        terminal.ReadAllUserID(1);
        while (terminal.GetAllUserID(1, ref number, ref machine, ref backup, ref privilege, ref enabled))
        {
            string name = "", password = "";
            bool isEnabled = false;
            terminal.GetUserInfo(1, number, ref name, ref password, ref privilege, ref isEnabled);
            Console.WriteLine("user " + number + ": " + name.TrimEnd('\0') + ", privilege " + privilege + (isEnabled ? "" : ", disabled"));
        }

        int verify = 0, state = 0, year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0, workCode = 0, reserved = 0;
        // Records are read only when ReadGeneralLogData succeeds. The number variable from the
        // user loop is reused here as each record's user number.
        if (terminal.ReadGeneralLogData(1))
            while (terminal.GetGeneralExtLogData(1, ref number, ref verify, ref state, ref year, ref month, ref day, ref hour, ref minute, ref second, ref workCode, ref reserved))
                Console.WriteLine(string.Format("record: user {0}, state {1}, verify {2}, {3:0000}-{4:00}-{5:00} {6:00}:{7:00}:{8:00}",
                    number, state, verify, year, month, day, hour, minute, second));

        terminal.OnAttTransactionEx += (sender, user, invalid, attState, verifyMethod, y, mo, d, h, mi, s, code) =>
            Console.WriteLine(string.Format("event: user {0} punched, state {1}, verify {2}, {3:0000}-{4:00}-{5:00} {6:00}:{7:00}:{8:00}",
                user, attState, verifyMethod, y, mo, d, h, mi, s));
        terminal.RegEvent(1, 1);
        Console.WriteLine("waiting for punches; Enter ends");
        Console.ReadLine();
        terminal.Disconnect();
    }
}
