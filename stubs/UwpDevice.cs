// Stand-in for one USB device of package types 6 and 7 (the protocol of src/UWP/UWPComm.cs), for
// Linux/Mono where no such device is attached. It opens its own pseudo-terminal, links the slave
// under the COM port name (e.g. ./COM7) and announces the port to the System.Management stand-in
// (its line in the list file named by PNP_DEVICE_LIST, see stubs/System.Management/PnPEntities.cs),
// then answers every command of the search and the update: versions, serial number, CPU mode,
// power, USB update access, region code and RF EEPROM (64 KiB), CPU flash (erase, program, read,
// also the AES variants, whose data it keeps as received). ENTER_BOOT and EXIT_BOOT switch its
// mode; like a real device it then leaves the bus for a short pause and comes back, in boot mode
// maybe under another product id. It writes what it holds into a dump file when idle.
// Run: mono UwpDevice.exe --link DIR/COM7 [--pid PID_0A0B] [--boot-pid PID_0A0C] [--version 1.0200]
//   [--boot-version 1.0200] [--serial 00123456] [--region 01] [--gone 1000] [--boot-gone 1000] [--dump FILE]
//   [--boot] [--stuck-byte 08004005] [--sector 400]
// --boot starts it in boot mode; --stuck-byte names a flash cell that never takes a programmed
// value (a failed read-back). The tests compile this file and run the device on a thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class UwpDevice : IDisposable
    {
        public const byte MODE_APL = 0x41, MODE_BOOT = 0xFF;
        const byte ACK = 0x00, NAK_GENERAL = 0x80, NAK_CHECKSUM = 0x81, NAK_NOT_SUPPORTED = 0x83;
        const int PAGE = 0x100;

        public string Link;                       // port link, its file name is the COM port name
        public string Pid = "PID_0A0B", BootPid;  // product id in application / boot mode
        public string Version = "1.0200", BootVersion = "1.0200";
        public string Serial = "00123456";        // 8 digits, sent as one byte each
        public int GoneMilliseconds = 1000;       // absence after EXIT_BOOT (the program waits about 3 s)
        public int BootGoneMilliseconds = 1000;   // absence after ENTER_BOOT (the program polls up to 10 s)
        public int SectorSize = 0x400;            // for CPU_FLASH_SECTOR_ERASE
        public int StuckByte = -1;                // flash address that keeps 0xFF
        public string DumpFile;

        public byte Mode = MODE_APL;
        public bool UsbAccess;
        public byte Power = 1;
        public readonly byte[] Eeprom = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        public readonly SortedDictionary<int, byte[]> Flash = new SortedDictionary<int, byte[]>();
        public readonly List<int> EepromWrites = new List<int>();

        int master = -1, slave = -1;
        string slaveName;
        Thread thread;
        volatile bool running;
        bool dirty;

        public UwpDevice(byte region)
        {
            Eeprom[0x220] = region;
        }

        public string PortName
        {
            get { return Path.GetFileName(Link); }
        }

        public static void Main(string[] args)
        {
            var device = new UwpDevice(0x01);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--boot")
                {
                    device.Mode = MODE_BOOT;
                    continue;
                }
                string option = args[i];
                string value = i + 1 < args.Length ? args[++i] : "";
                switch (option)
                {
                    case "--link": device.Link = Path.GetFullPath(value); break;
                    case "--pid": device.Pid = value; break;
                    case "--boot-pid": device.BootPid = value; break;
                    case "--version": device.Version = value; break;
                    case "--boot-version": device.BootVersion = value; break;
                    case "--serial": device.Serial = value; break;
                    case "--region": device.Eeprom[0x220] = byte.Parse(value, NumberStyles.HexNumber); break;
                    case "--gone": device.GoneMilliseconds = int.Parse(value); break;
                    case "--boot-gone": device.BootGoneMilliseconds = int.Parse(value); break;
                    case "--dump": device.DumpFile = Path.GetFullPath(value); break;
                    case "--stuck-byte": device.StuckByte = int.Parse(value, NumberStyles.HexNumber); break;
                    case "--sector": device.SectorSize = int.Parse(value, NumberStyles.HexNumber); break;
                    default: Console.Error.WriteLine("unknown option " + option); return;
                }
            }
            if (device.Link == null)
            {
                Console.Error.WriteLine("--link DIR/COMn is required");
                return;
            }
            device.Start();
            Console.WriteLine(device.PortName + " " + device.CurrentPid + " on " + device.slaveName);
            Console.Out.Flush();
            // Runs until stopped; Ctrl-C takes the port away first.
            Console.CancelKeyPress += (s, e) => device.Dispose();
            Thread.Sleep(Timeout.Infinite);
        }

        string CurrentPid
        {
            get { return Mode == MODE_BOOT && BootPid != null ? BootPid : Pid; }
        }

        public void Start()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("no pseudo-terminal");
            }
            slaveName = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps the master readable while the program closes the port.
            slave = open(slaveName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            Attach();
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "UwpDevice " + PortName };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
            Detach();
            WriteDump();
            if (slave >= 0) close(slave);
            if (master >= 0) close(master);
            slave = master = -1;
        }

        /// <summary>Makes the port appear: the link and the entry in the device list.</summary>
        void Attach()
        {
            unlink(Link);
            symlink(slaveName, Link);
            Announce("USB Serial Device (" + PortName + ")\t" + @"USB\VID_054C&" + CurrentPid + @"\" + PortName);
        }

        void Detach()
        {
            Announce(null);
            unlink(Link);
        }

        /// <summary>
        /// Puts the device's line ("Name TAB DeviceID") into the list file of the System.Management
        /// stand-in (path in PNP_DEVICE_LIST), or takes it out when line is null.
        /// </summary>
        void Announce(string line)
        {
            string list = Environment.GetEnvironmentVariable("PNP_DEVICE_LIST");
            if (list == null)
            {
                return;
            }
            lock (typeof(UwpDevice))
            {
                var lines = File.Exists(list) ? File.ReadAllLines(list).ToList() : new List<string>();
                lines.RemoveAll(l => l.Contains("(" + PortName + ")\t"));
                if (line != null)
                {
                    lines.Add(line);
                }
                // Replaced in one step, so the program never reads a half-written list.
                File.WriteAllLines(list + "." + PortName, lines);
                rename(list + "." + PortName, list);
            }
        }

        void Run()
        {
            var input = new List<byte>();
            var buffer = new byte[4096];
            var fds = new PollFd[] { new PollFd { fd = master, events = POLLIN } };
            int idle = 0;
            while (running)
            {
                fds[0].revents = 0;
                if (poll(fds, 1, 100) <= 0 || (fds[0].revents & POLLIN) == 0)
                {
                    if (++idle >= 3)
                    {
                        // A partial frame older than 0.3 s is dropped.
                        input.Clear();
                        if (dirty) WriteDump();
                    }
                    continue;
                }
                idle = 0;
                long count = (long)read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                input.AddRange(buffer.Take((int)count));
                byte[] frame;
                while ((frame = TakeFrame(input)) != null)
                {
                    Answer(frame);
                }
            }
        }

        /// <summary>Cuts one request "02 CMD LEN_H LEN_L payload SUM 03" off the input.</summary>
        static byte[] TakeFrame(List<byte> input)
        {
            while (input.Count > 0 && input[0] != 0x02)
            {
                input.RemoveAt(0);
            }
            if (input.Count < 4)
            {
                return null;
            }
            int length = input[2] * 256 + input[3];
            if (length < 6)
            {
                input.RemoveAt(0);
                return TakeFrame(input);
            }
            if (input.Count < length)
            {
                return null;
            }
            byte[] frame = input.Take(length).ToArray();
            input.RemoveRange(0, length);
            return frame;
        }

        void Answer(byte[] frame)
        {
            byte command = frame[1];
            if (frame[frame.Length - 1] != 0x03 || frame.Sum(b => (int)b) % 256 != 0)
            {
                Send(command, NAK_CHECKSUM);
                return;
            }
            byte[] p = frame.Skip(4).Take(frame.Length - 6).ToArray();
            dirty = true;
            bool flashCommand = command >= 0xA1 && command <= 0xA8;
            if (flashCommand && Mode != MODE_BOOT)
            {
                Send(command, NAK_GENERAL);
                return;
            }
            lock (this)
            {
                switch (command)
                {
                    case 0x1C:  // USB_UPDATE_ENABLE: 00 on, 01 off
                        UsbAccess = p[0] == 0;
                        Send(command, ACK);
                        break;
                    case 0x13:  // GET_VER_MICOM: 00 application, 01 boot loader
                        Send(command, ACK, Ascii(p[0] == 0 ? Version : BootVersion, 6));
                        break;
                    case 0xB4:  // GET_VER_BOOT
                        Send(command, ACK, Ascii(BootVersion, 5));
                        break;
                    case 0x9A:
                    case 0x1B:  // REQUEST_SERIAL_NUMBER_READ
                        Send(command, ACK, Serial.Select(c => (byte)(c - '0')).ToArray());
                        break;
                    case 0xB3:  // REQUEST_CPU_MODE
                        Send(command, ACK, Mode);
                        break;
                    case 0x20:  // USER_GET_POWER_STATUS
                        Send(command, ACK, Power);
                        break;
                    case 0x21:  // USER_SET_POWER_OFF
                        Power = 0;
                        Send(command, ACK);
                        break;
                    case 0xCB:  // EEP_ROM_READ, also USER_GET_SIMUKE_CODE at 0x0220
                        Send(command, ACK, Eeprom.Skip(p[0] * 256 + p[1]).Take(32).ToArray());
                        break;
                    case 0xCA:  // EEP_ROM_WRITE: address + 32 bytes
                        if (!UsbAccess)
                        {
                            Send(command, NAK_GENERAL);
                            break;
                        }
                        Array.Copy(p, 2, Eeprom, p[0] * 256 + p[1], 32);
                        EepromWrites.Add(p[0] * 256 + p[1]);
                        Send(command, ACK);
                        break;
                    case 0xB1:  // ENTER_BOOT
                        if (!UsbAccess)
                        {
                            Send(command, NAK_GENERAL);
                            break;
                        }
                        Send(command, ACK);
                        Reenumerate(MODE_BOOT);
                        break;
                    case 0xB2:  // EXIT_BOOT: the device restarts its application
                        Send(command, ACK);
                        UsbAccess = false;
                        Power = 1;
                        Reenumerate(MODE_APL);
                        break;
                    case 0xA2:  // CPU_FLASH_BULK_ERASE from the given address up
                        foreach (int page in Flash.Keys.Where(k => k >= Address(p, 0)).ToList())
                        {
                            Flash.Remove(page);
                        }
                        Send(command, ACK);
                        break;
                    case 0xA1:  // CPU_FLASH_SECTOR_ERASE
                        foreach (int page in Flash.Keys.Where(k => k >= Address(p, 0) && k < Address(p, 0) + SectorSize).ToList())
                        {
                            Flash.Remove(page);
                        }
                        Send(command, ACK);
                        break;
                    case 0xA3:
                    case 0xA7:  // CPU_FLASH_PAGE_PROGRAM (_AES: a leading 01)
                        int offset = command == 0xA7 ? 1 : 0;
                        Send(command, Program(Address(p, offset), p.Skip(offset + 4).Take(PAGE).ToArray()) ? ACK : NAK_GENERAL);
                        break;
                    case 0xA4:
                    case 0xA8:  // CPU_FLASH_PAGE_READ (_AES)
                        int start = Address(p, command == 0xA8 ? 1 : 0);
                        Send(command, ACK, Enumerable.Range(start, PAGE).Select(ReadFlash).ToArray());
                        break;
                    default:
                        Send(command, NAK_NOT_SUPPORTED);
                        break;
                }
            }
        }

        static int Address(byte[] p, int offset)
        {
            return (p[offset] << 24) | (p[offset + 1] << 16) | (p[offset + 2] << 8) | p[offset + 3];
        }

        public byte ReadFlash(int address)
        {
            byte[] page;
            return Flash.TryGetValue(address & ~(PAGE - 1), out page) ? page[address & (PAGE - 1)] : (byte)0xFF;
        }

        /// <summary>Flash programming only clears bits: a page not erased where needed is refused.</summary>
        bool Program(int address, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if ((ReadFlash(address + i) & data[i]) != data[i])
                {
                    return false;
                }
            }
            for (int i = 0; i < data.Length; i++)
            {
                int a = address + i;
                byte[] page;
                if (!Flash.TryGetValue(a & ~(PAGE - 1), out page))
                {
                    page = Enumerable.Repeat((byte)0xFF, PAGE).ToArray();
                    Flash[a & ~(PAGE - 1)] = page;
                }
                page[a & (PAGE - 1)] = a == StuckByte ? (byte)0xFF : data[i];
            }
            return true;
        }

        /// <summary>Leaves the bus after the reply has gone out and comes back in the new mode.</summary>
        void Reenumerate(byte mode)
        {
            Thread.Sleep(200);
            Detach();
            Mode = mode;
            Thread.Sleep(mode == MODE_BOOT ? BootGoneMilliseconds : GoneMilliseconds);
            Attach();
        }

        static byte[] Ascii(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
            return bytes;
        }

        void Send(byte command, byte status, params byte[] data)
        {
            int length = 5 + data.Length + 2;
            var reply = new List<byte> { 0x02, command, (byte)(length >> 8), (byte)length, status };
            reply.AddRange(data);
            reply.Add((byte)(256 - reply.Sum(b => (int)b) - 0x03));
            reply.Add(0x03);
            byte[] bytes = reply.ToArray();
            write(master, bytes, (IntPtr)bytes.Length);
        }

        /// <summary>Writes the written flash and EEPROM, 16 bytes a line: "FLASH 08004000 0001…".</summary>
        void WriteDump()
        {
            if (DumpFile == null)
            {
                return;
            }
            var text = new StringBuilder();
            lock (this)
            {
                dirty = false;
                text.AppendLine("MODE " + Mode.ToString("X2") + " USB " + (UsbAccess ? "ON" : "OFF") + " POWER " + Power);
                foreach (var page in Flash)
                {
                    for (int i = 0; i < PAGE; i += 16)
                    {
                        text.AppendLine("FLASH " + (page.Key + i).ToString("X8") + " " + BitConverter.ToString(page.Value, i, 16).Replace("-", ""));
                    }
                }
                foreach (int row in EepromWrites.Distinct().OrderBy(a => a))
                {
                    for (int i = 0; i < 32; i += 16)
                    {
                        text.AppendLine("EEPROM " + (row + i).ToString("X4") + " " + BitConverter.ToString(Eeprom, row + i, 16).Replace("-", ""));
                    }
                }
            }
            File.WriteAllText(DumpFile + ".tmp", text.ToString());
            File.Copy(DumpFile + ".tmp", DumpFile, true);
            File.Delete(DumpFile + ".tmp");
        }

        #region libc
        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)] static extern int rename(string from, string to);
        #endregion
    }
}
