// Device stand-in (not part of the program): plays one Ethernet RX device for the updater's
// Ethernet jobs, written from the callers in src/CEthernet.cs, src/CEthernetCommand.cs and
// src/CEthernetUpdate.cs. It answers the UDP detection (0x0A) and connection (0x0B) requests,
// the TCP fact reads (model code, version, serial, date versions) and the plain commands of the
// update (boot version, boot entry, main CPU, CFG flash 1/2, RM, EEPROM, reboot). It keeps what is
// written and writes it to the --dump file after every TCP connection.
//
//   mono EtherDevice.exe --model 21 --serial 123456 [--version 1.00] [--date 00000000]
//        [--region 01@120] [--boot "BOOT V1.00 RX"] [--tcp 51000]... [--udp 51010]
//        [--dump FILE] [--stop-at 05/01] [--nak 0B] [--split 2]
//
// Without --version the version read is NAKed. --region puts a region code into the EEPROM at a
// hex address (the channel plan start + 0x20). --stop-at makes the device stop answering (it
// exits, closing its sockets) when that plain command first arrives in the boot loader. --nak
// NAKs the UDP request with that code (0A or 0B). --split sends every TCP reply as its first N
// bytes and, 50 ms later, the rest, so the reply header arrives in two segments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class EtherDevice
{
    const byte ACK = 0x41, NAK = 0x4E;

    static byte model;
    static int serial;
    static string version, date = "00000000", boot = "BOOT V1.00 RX", dumpFile, stopAt, nak;
    static int split;
    static bool bootMode;
    static int cfgSelect;
    static readonly SortedDictionary<long, byte[]> main = new SortedDictionary<long, byte[]>();
    static readonly SortedDictionary<long, byte[]>[] cfg = { null, new SortedDictionary<long, byte[]>(), new SortedDictionary<long, byte[]>() };
    static readonly SortedDictionary<long, byte[]> rm = new SortedDictionary<long, byte[]>();
    static readonly byte[] eeprom = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
    static readonly SortedSet<long> eepromWritten = new SortedSet<long>();
    static readonly List<string> erased = new List<string>();
    static readonly object sync = new object();

    static int Main(string[] args)
    {
        var tcpPorts = new List<int>();
        int udpPort = 51010;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--model": model = Convert.ToByte(v, 16); break;
                case "--serial": serial = int.Parse(v); break;
                case "--version": version = v; break;
                case "--date": date = v; break;
                case "--region":
                    string[] r = v.Split('@');
                    eeprom[Convert.ToInt32(r[1], 16)] = Convert.ToByte(r[0], 16);
                    break;
                case "--boot": boot = v; break;
                case "--tcp": tcpPorts.Add(int.Parse(v)); break;
                case "--udp": udpPort = int.Parse(v); break;
                case "--dump": dumpFile = v; break;
                case "--stop-at": stopAt = v; break;
                case "--nak": nak = v; break;
                case "--split": split = int.Parse(v); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (tcpPorts.Count == 0) tcpPorts.Add(51000);

        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
        new Thread(() => UdpLoop(udp)) { IsBackground = true }.Start();
        foreach (int port in tcpPorts.Distinct())
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
        }
        Dump();
        Console.WriteLine("ready");
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // ---- UDP: 01 seq 00 01 <0A|0B> 00 01 FF csH csL, checksum = ~(sum of bytes 0..7)
    static void UdpLoop(UdpClient udp)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] q = udp.Receive(ref from);
            if (q.Length != 10 || (q[4] != 0x0A && q[4] != 0x0B)) continue;
            int cs = ~q.Take(8).Sum(b => b) & 0xFFFF;
            if (q[8] != cs >> 8 || q[9] != (cs & 0xFF)) continue;
            // detection: our own address on the side facing the requester; connection: one byte
            byte[] data = q[4] == 0x0A ? LocalAddressFacing(from.Address).GetAddressBytes() : new byte[] { 0 };
            udp.Send(FactReply(q[0], q[1], q[4].ToString("X2") == nak ? NAK : ACK, q[4], data, 0), 9 + data.Length, from);
        }
    }

    static IPAddress LocalAddressFacing(IPAddress peer)
    {
        using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            s.Connect(peer, 9);
            return ((IPEndPoint)s.LocalEndPoint).Address;
        }
    }

    // Fact frame: [req0] seq 00 ack item N(BE) data... csH csL, N = data + 1 on TCP (read as 8 + N
    // bytes), N = data on UDP (7 + N + 2); the checksum makes the byte sum zero (two's complement).
    static byte[] FactReply(byte head, byte seq, byte ack, byte item, byte[] data, int extra = 1)
    {
        int n = data.Length + extra;
        var r = new List<byte> { head, seq, 0, ack, item, (byte)(n >> 8), (byte)n };
        r.AddRange(data);
        int cs = (0x10000 - r.Sum(b => b)) & 0xFFFF;
        r.Add((byte)(cs >> 8));
        r.Add((byte)cs);
        return r.ToArray();
    }

    // ---- TCP
    static void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream s = client.GetStream();
            try
            {
                while (true)
                {
                    byte[] head = ReadExact(s, 4);
                    if (head == null) break;
                    int len = head[2] << 8 | head[3];
                    byte[] rest = ReadExact(s, len == 0 ? 6 : len);
                    if (rest == null) break;
                    byte[] q = head.Concat(rest).ToArray();
                    byte[] reply;
                    lock (sync) { reply = len == 0 ? Fact(q) : Plain(q); }
                    if (split > 0) { s.Write(reply, 0, split); Thread.Sleep(50); }
                    s.Write(reply, split, reply.Length - split);   // else one write, so no header is split
                }
            }
            catch (IOException) { }
        }
        lock (sync) Dump();
    }

    static byte[] ReadExact(Stream s, int n)
    {
        var b = new byte[n];
        for (int got = 0; got < n; )
        {
            int k = s.Read(b, got, n - got);
            if (k <= 0) return null;
            got += k;
        }
        return b;
    }

    static byte[] Fact(byte[] q)
    {
        byte item = q[4];
        byte[] data = null;
        if (item == 0x01) data = new[] { model };
        else if (item == 0x02 && version != null) data = Ascii(version, 8);
        else if (item == 0x92) data = new byte[] { 0, (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
        else if (item >= 0x73 && item <= 0x75) data = Ascii(date, 8);
        return data == null ? FactReply(q[0], q[1], NAK, item, new byte[0]) : FactReply(q[0], q[1], ACK, item, data);
    }

    static byte[] Ascii(string text, int size)
    {
        var b = new byte[size];
        Encoding.ASCII.GetBytes(text, 0, Math.Min(size, text.Length), b, 0);
        return b;
    }

    // Plain frame: 01 seq L(BE) grp cmd operands...; reply 01 seq L grp cmd ack data..., L = 3 + data
    static byte[] Plain(byte[] q)
    {
        int grp = q[4], cmd = q[5];
        byte[] data = null;   // null = NAK
        string name = grp.ToString("X2") + "/" + cmd.ToString("X2");
        if (bootMode && name == stopAt)
        {
            Dump();
            Environment.Exit(0);
        }
        long addr24 = q.Length >= 9 ? q[6] << 16 | q[7] << 8 | q[8] : 0;
        if (!bootMode)
        {
            if (name == "05/07") data = Encoding.ASCII.GetBytes(boot);
            else if (name == "05/06") { bootMode = true; data = new byte[0]; }
        }
        else switch (name)
        {
            case "05/00": erased.Add("main " + q[6]); data = new byte[0]; break;
            case "05/01": main[(long)q[6] << 24 | (long)q[7] << 16 | (long)q[8] << 8 | q[9]] = q.Skip(10).ToArray(); data = new byte[0]; break;
            case "05/02": data = Page(main, (long)q[6] << 24 | (long)q[7] << 16 | (long)q[8] << 8 | q[9], 1024); break;
            case "05/05": bootMode = false; cfgSelect = 0; data = new byte[0]; break;
            case "05/08": if (q[6] == 1 || q[6] == 2) { cfgSelect = q[6]; data = new byte[0]; } break;
            case "01/00": data = new byte[0]; break;
            case "01/01": erased.Add("cfg" + CfgNo() + " sector " + q[6]); data = new byte[0]; break;
            case "01/02": erased.Add("cfg" + CfgNo() + " bulk"); cfg[CfgNo()].Clear(); data = new byte[0]; break;
            case "01/03": cfg[CfgNo()][addr24] = q.Skip(9).ToArray(); data = new byte[0]; break;
            case "01/04": data = Page(cfg[CfgNo()], addr24, 256); break;
            case "02/00": data = new byte[0]; break;
            case "02/01": erased.Add("rm bulk"); rm.Clear(); data = new byte[0]; break;
            case "02/02": rm[addr24] = q.Skip(9).Take(256).ToArray(); data = new byte[0]; break;
            case "02/03": data = Page(rm, addr24, 256); break;
            case "03/05": data = eeprom.Skip(q[6] << 8 | q[7]).Take(32).ToArray(); break;
            case "03/06":
                int a = q[6] << 8 | q[7];
                Array.Copy(q, 8, eeprom, a, 32);
                eepromWritten.Add(a);
                data = new byte[0];
                break;
        }
        var r = new List<byte> { 0x01, q[1], 0, 0, (byte)grp, (byte)cmd, data == null ? NAK : ACK };
        if (data != null) r.AddRange(data);
        r[2] = (byte)((r.Count - 4) >> 8);
        r[3] = (byte)(r.Count - 4);
        return r.ToArray();
    }

    // The CFG flash chosen by 05/08; a device with one CFG flash gets no selection (flash 1).
    static int CfgNo() { return cfgSelect == 0 ? 1 : cfgSelect; }

    static byte[] Page(SortedDictionary<long, byte[]> memory, long address, int size)
    {
        byte[] page = Enumerable.Repeat((byte)0xFF, size).ToArray();
        byte[] stored;
        if (memory.TryGetValue(address, out stored)) Array.Copy(stored, page, Math.Min(size, stored.Length));
        return page;
    }

    // Dump: one line per written page, "<memory> <hex address> <hex bytes>", and the erases.
    static void Dump()
    {
        if (dumpFile == null) return;
        var lines = new List<string> { "boot " + (bootMode ? 1 : 0) };
        Action<string, SortedDictionary<long, byte[]>> add = (n, m) =>
            lines.AddRange(m.Select(p => n + " " + p.Key.ToString("X8") + " " + BitConverter.ToString(p.Value).Replace("-", "")));
        add("main", main);
        add("cfg1", cfg[1]);
        add("cfg2", cfg[2]);
        add("rm", rm);
        lines.AddRange(eepromWritten.Select(a => "eeprom " + a.ToString("X8") + " " + BitConverter.ToString(eeprom, (int)a, 32).Replace("-", "")));
        lines.AddRange(erased.Select(e => "erased " + e));
        File.WriteAllLines(dumpFile + ".tmp", lines);
        File.Copy(dumpFile + ".tmp", dumpFile, true);
        File.Delete(dumpFile + ".tmp");
    }
}
