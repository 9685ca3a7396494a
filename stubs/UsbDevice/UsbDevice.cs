// Stand-in for USB-serial TX and RX devices (device types 0, 1, 5). Plays one or several devices,
// each on a socat pseudo-terminal pair whose program-side link is named like its COM port (COM5,
// ...) in a working folder, and announces each in the System.Management stand-in's list file.
// A device keeps its flash (main CPU, FPGA configuration, RF module) and EEPROM spaces (main, and
// the channel-plan spaces of commands 3/09, 3/1D, 3/1F) and answers every command the program's
// search and updates send (frames and commands: the program's src/CUsbCommand.cs).
//
//   mono UsbDevice.exe [--dir DIR] [--list FILE] [--dump DIR] [--trace] DEVICE...
//   DEVICE = PORT[,name=value]...   e.g. COM5,pid=9001,version=1.07,serial=123456,dest=01
//     pid      product id it announces: DeviceID USB\VID_054C&PID_<pid>\<serial>   (9001)
//     version  main-CPU version (3/00) and system version (3/3A)                    (1.00)
//     date, fpga, rm, boot   texts of 3/38, 3/01, 3/02, 5/0D          (version, version, version, 1.01)
//     serial   serial number (3/03)                                                  (1)
//     sneep    main-EEPROM address (hex) that also holds the serial, 3 bytes high first (none)
//     chplan, dest  channel-plan start address (hex) and the destination code (hex)
//              kept in byte 0 of the page after it (3/09 at chplan+32)               (0240, 01)
//     key      transfer key, 64 hex digits: encrypted page writes (5/0E, 2/0A) are decrypted
//              and their checksum checked, as a real device does; without it they are kept as sent
//     mute     TYPE/CMD: from the first such frame on the device answers nothing (e.g. mute=5/03)
//     split    every reply arrives in two pieces: its last byte 50 ms after the rest
//   --dir   folder for the COMn links (default: current folder)
//   --list  list file (default: $PNP_DEVICE_LIST)
//   --dump  folder where PORT.cpu.bin, .fpga.bin, .rm.bin (flash from address 0 to the last page
//           written, FF where blank; FPGA bytes as received, i.e. bit-reversed) and PORT.eep.bin,
//           .eep09.bin, .eep1d.bin, .eep1f.bin (64 KiB each) are rewritten after every change
//   --trace one line per command on standard error
// Prints "ready" when all ports are up; "quit" or the end of standard input stops it (socat
// ended, links and list lines removed).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UsbDevice
{
    class Device
    {
        public string Port, Pid = "9001", Version = "1.00", Date, Fpga, Rm, Boot = "1.01", Mute, LinkPath;
        public int Serial = 1, ChPlan = 0x240, Dest = 1, SerialEep = -1;
        public byte[] Key;
        public string DumpDir;
        public bool Trace, Split;

        readonly byte[] mainEep = Blank(0x10000);
        readonly Dictionary<int, byte[]> eep = new Dictionary<int, byte[]> { { 0x09, Blank(0x10000) }, { 0x1D, Blank(0x10000) }, { 0x1F, Blank(0x10000) } };
        readonly Dictionary<string, SortedDictionary<int, byte[]>> flash = new Dictionary<string, SortedDictionary<int, byte[]>>
            { { "cpu", new SortedDictionary<int, byte[]>() }, { "fpga", new SortedDictionary<int, byte[]>() }, { "rm", new SortedDictionary<int, byte[]>() } };
        bool bootMode, muted, cpuChecksum, rmChecksum;
        ushort nvr = 0xFFFF;
        int fd;
        readonly byte[] inBuf = new byte[4096];
        int inLen, inPos;

        public void Seed()
        {
            eep[0x09][ChPlan] = 0;                   // directory: no addresses
            eep[0x09][ChPlan + 32] = (byte)Dest;     // destination code
            if (SerialEep >= 0) new[] { (byte)(Serial >> 16), (byte)(Serial >> 8), (byte)Serial }.CopyTo(mainEep, SerialEep);
        }

        public void Run(int fd)
        {
            this.fd = fd;
            Dump();
            while (true)
            {
                byte[] frame = ReadFrame();
                if (Mute != null && Mute == string.Format("{0:X}/{1:X2}", frame[3], frame[4])) muted = true;
                byte[] reply = Handle(frame);
                if (Trace) Console.Error.WriteLine("{0} {1:X}/{2:X2} LEN {3} -> {4}", Port, frame[3], frame[4], frame[1] << 8 | frame[2],
                    muted ? "(mute)" : reply[3] == 'A' ? "A" : "N " + reply[4].ToString("X2"));
                if (!muted && Split)
                {
                    Native.write(fd, reply, (IntPtr)(reply.Length - 1));
                    Thread.Sleep(50);
                    Native.write(fd, new[] { reply[reply.Length - 1] }, (IntPtr)1);
                }
                else if (!muted) Native.write(fd, reply, (IntPtr)reply.Length);
            }
        }

        byte Next()
        {
            while (inPos >= inLen)
            {
                inLen = (int)Native.read(fd, inBuf, (IntPtr)inBuf.Length);
                inPos = 0;
                if (inLen < 0) { inLen = 0; Thread.Sleep(10); }
            }
            return inBuf[inPos++];
        }

        byte[] ReadFrame()
        {
            while (Next() != 0x02) { }
            var head = new byte[] { 0x02, Next(), Next(), Next(), Next() };
            int len = head[1] << 8 | head[2];
            int type = head[3], cmd = head[4];
            // The program sends some frames longer than their LEN says (a channel-plan page write is
            // 40 bytes with LEN 34, a plain page write 2 bytes of padding more); this device, like one
            // with fixed frame sizes, takes the whole frame.
            int size = 3 + len;
            if (type == 3 && (cmd == 0x0A || cmd == 0x1E || cmd == 0x20)) size = 40;
            if ((type == 5 || type == 2) && cmd == 0x03) size = 266;
            var frame = new byte[Math.Max(size, 5)];
            head.CopyTo(frame, 0);
            for (int i = 5; i < size; i++) frame[i] = Next();
            return frame;
        }

        byte[] Handle(byte[] f)
        {
            int len = f[1] << 8 | f[2];
            switch (f[3] << 8 | f[4])
            {
                case 0x0300: return len == 3 ? Ack() : Ack(Text(Version));    // LEN 3: release write protect
                case 0x0301: return Ack(Text(Fpga ?? Version));
                case 0x0302: return Ack(Text(Rm ?? Version));
                case 0x0338: return Ack(Text(Date ?? Version));
                case 0x033A: return Ack(Text(Version));
                case 0x050D: return Ack(Text(Boot));
                case 0x0303: return Ack((byte)Serial, (byte)(Serial >> 8), (byte)(Serial >> 16), 0);
                case 0x0307: return Ack(Slice(mainEep, f[5] | f[6] << 8, 8));
                case 0x0308: Array.Copy(f, 7, mainEep, f[5] | f[6] << 8, 8); Dump(); return Ack();
                case 0x0309: case 0x031D: case 0x031F: return Ack(Slice(eep[f[4]], f[5] << 8 | f[6], 32));
                case 0x030A: case 0x031E: case 0x0320: Array.Copy(f, 7, eep[f[4] - 1], f[5] << 8 | f[6], 32); Dump(); return Ack();
                case 0x0381: return Ack();                                       // USB update on/off
                case 0x0100: return Ack(0x20, 0x20);                             // configuration flash ID
                case 0x0105: return Ack((byte)(nvr >> 8), (byte)nvr);
                case 0x0106: nvr = (ushort)(f[5] << 8 | f[6]); return Ack();
                case 0x0101: Erase("fpga", f[5] * 0x10000, 0x10000); return Ack();   // 64 KiB sectors
                case 0x0102: Erase("fpga", 0, int.MaxValue); return Ack();
                case 0x0103: return Program("fpga", f, 5, false);
                case 0x0200: return Ack(0x20, 0x20);
                case 0x0202: Erase("rm", 0, int.MaxValue); return Ack();
                case 0x0203: return Program("rm", f, 5, false);
                case 0x020A: return Program("rm", f, 6, rmChecksum);
                case 0x020B: rmChecksum = f[5] == 1; return Ack();
                case 0x050C: bootMode = true; return Ack();
                case 0x050B: bootMode = false; return Ack();
                case 0x050F: cpuChecksum = f[5] == 1; return Ack();
            }
            if (f[3] == 5 && (f[4] == 0x01 || f[4] == 0x03 || f[4] == 0x04 || f[4] == 0x0E))
            {
                if (!bootMode) return Nak(0x02);                                // boot loader commands
                int address = f[5] << 16 | f[6] << 8 | f[7];
                switch (f[4])
                {
                    case 0x01: Erase("cpu", address, 256); return Ack();
                    case 0x03: return Program("cpu", f, 5, false);
                    case 0x0E: return Program("cpu", f, 6, cpuChecksum);
                    case 0x04: return Ack(Page("cpu", address));
                }
            }
            return Nak(0x02);                                                    // unknown command
        }

        /// <summary>Writes the 256 bytes after the 3-byte address at f[at]; flash bits only go 1 to 0.</summary>
        byte[] Program(string space, byte[] f, int at, bool checksum)
        {
            int address = f[at] << 16 | f[at + 1] << 8 | f[at + 2];
            byte[] data = f.Skip(at + 3).Take(256).ToArray();
            if (at == 6 && Key != null)
            {
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = Key;
                    data = aes.CreateDecryptor().TransformFinalBlock(data, 0, 256);
                }
                if (checksum && (data.Sum(b => b) + f[at + 259]) % 256 != 0) return Nak(0x03);
            }
            byte[] page = Page(space, address);
            for (int i = 0; i < 256; i++) page[i] &= data[i];
            flash[space][address] = page;
            Dump();
            return Ack();
        }

        void Erase(string space, int from, int length)
        {
            foreach (int address in flash[space].Keys.Where(a => a >= from && a - from < length).ToList()) flash[space].Remove(address);
            Dump();
        }

        byte[] Page(string space, int address)
        {
            byte[] page;
            return flash[space].TryGetValue(address, out page) ? (byte[])page.Clone() : Blank(256);
        }

        void Dump()
        {
            if (DumpDir == null) return;
            foreach (var space in flash)
            {
                var image = Blank(space.Value.Count == 0 ? 0 : space.Value.Keys.Last() + 256);
                foreach (var page in space.Value) page.Value.CopyTo(image, page.Key);
                File.WriteAllBytes(Path.Combine(DumpDir, Port + "." + space.Key + ".bin"), image);
            }
            File.WriteAllBytes(Path.Combine(DumpDir, Port + ".eep.bin"), mainEep);
            foreach (var space in eep) File.WriteAllBytes(Path.Combine(DumpDir, Port + ".eep" + space.Key.ToString("x2") + ".bin"), space.Value);
        }

        static byte[] Blank(int n) { return Enumerable.Repeat((byte)0xFF, n).ToArray(); }
        static byte[] Slice(byte[] a, int from, int n) { return a.Skip(from).Take(n).ToArray(); }
        static byte[] Text(string s) { return Encoding.ASCII.GetBytes(s.PadRight(8, '\0').Substring(0, 8)); }
        static byte[] Nak(byte code) { return Reply('N', code); }
        static byte[] Ack(params byte[] payload) { return Reply('A', payload); }

        static byte[] Reply(char status, params byte[] payload)
        {
            int len = 1 + payload.Length;
            return new byte[] { 0x02, (byte)(len >> 8), (byte)len, (byte)status }.Concat(payload).ToArray();
        }
    }

    static class Native
    {
        [DllImport("libc", SetLastError = true)] public static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] public static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] public static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] public static extern int kill(int pid, int sig);
        public const int O_RDWR = 2, O_NOCTTY = 0x100, SIGTERM = 15;
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string dir = Directory.GetCurrentDirectory(), list = Environment.GetEnvironmentVariable("PNP_DEVICE_LIST"), dump = null;
            bool trace = false;
            var devices = new List<Device>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = Path.GetFullPath(args[++i]); break;
                    case "--list": list = Path.GetFullPath(args[++i]); break;
                    case "--dump": dump = Path.GetFullPath(args[++i]); break;
                    case "--trace": trace = true; break;
                    default: devices.Add(Parse(args[i])); break;
                }
            }
            if (devices.Count == 0)
            {
                Console.Error.WriteLine("usage: mono UsbDevice.exe [--dir DIR] [--list FILE] [--dump DIR] [--trace] PORT[,name=value]...");
                return 2;
            }
            if (dump != null) Directory.CreateDirectory(dump);
            string own = Path.Combine(Path.GetTempPath(), "usbdevice-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(own);
            var socats = new List<Process>();
            var lines = new List<string>();
            try
            {
                foreach (var d in devices)
                {
                    d.DumpDir = dump;
                    d.Trace = trace;
                    d.LinkPath = Path.Combine(dir, d.Port);
                    string inner = Path.Combine(own, d.Port);
                    socats.Add(Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + d.LinkPath + " pty,raw,echo=0,link=" + inner) { UseShellExecute = false }));
                    for (int t = 0; t < 200 && !(File.Exists(inner) && File.Exists(d.LinkPath)); t++) Thread.Sleep(25);
                    int fd = Native.open(inner, Native.O_RDWR | Native.O_NOCTTY);
                    if (fd < 0) throw new IOException("cannot open " + inner);
                    d.Seed();
                    new Thread(() => d.Run(fd)) { IsBackground = true }.Start();
                    lines.Add("USB Serial Device (" + d.Port + ")\tUSB\\VID_054C&PID_" + d.Pid + "\\" + d.Serial);
                }
                if (list != null) File.AppendAllLines(list, lines);
                Console.WriteLine("ready");
                Console.Out.Flush();
                string command;
                while ((command = Console.ReadLine()) != null && command.Trim() != "quit") { }
            }
            finally
            {
                if (list != null && File.Exists(list)) File.WriteAllLines(list, File.ReadAllLines(list).Where(l => !lines.Contains(l)).ToArray());
                foreach (var p in socats) { Native.kill(p.Id, Native.SIGTERM); p.WaitForExit(2000); }
                foreach (var d in devices) if (d.LinkPath != null) File.Delete(d.LinkPath);
                Directory.Delete(own, true);
            }
            return 0;
        }

        static Device Parse(string spec)
        {
            string[] parts = spec.Split(',');
            var d = new Device { Port = parts[0] };
            foreach (string part in parts.Skip(1))
            {
                string[] kv = part.Split(new[] { '=' }, 2);
                string v = kv.Length > 1 ? kv[1] : "";
                switch (kv[0])
                {
                    case "pid": d.Pid = v; break;
                    case "version": d.Version = v; break;
                    case "date": d.Date = v; break;
                    case "fpga": d.Fpga = v; break;
                    case "rm": d.Rm = v; break;
                    case "boot": d.Boot = v; break;
                    case "serial": d.Serial = int.Parse(v); break;
                    case "sneep": d.SerialEep = Convert.ToInt32(v, 16); break;
                    case "chplan": d.ChPlan = Convert.ToInt32(v, 16); break;
                    case "dest": d.Dest = Convert.ToInt32(v, 16); break;
                    case "mute": d.Mute = v.ToUpperInvariant(); break;
                    case "split": d.Split = true; break;
                    case "key": d.Key = Enumerable.Range(0, 32).Select(i => Convert.ToByte(v.Substring(2 * i, 2), 16)).ToArray(); break;
                    default: throw new ArgumentException("unknown device option " + kv[0]);
                }
            }
            return d;
        }
    }
}
