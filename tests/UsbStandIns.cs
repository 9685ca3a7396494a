using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Sony.PelraVia.DWX.Updater;

namespace Tests
{
    /// <summary>
    /// Runs the USB device stand-in (stubs/UsbDevice) for one test: its COM links in a fresh folder
    /// that is the current folder while it lives (the program opens "COM5" relative to it), its
    /// devices in a fresh list for the System.Management stand-in (PNP_DEVICE_LIST), its dumps in
    /// Dump, its command trace in Trace. With no devices only the empty list is made.
    /// </summary>
    sealed class UsbStandIns : IDisposable
    {
        public readonly string Dir, Dump, List;
        public readonly List<string> Trace = new List<string>();
        readonly Process process;
        readonly string oldDir;

        public UsbStandIns(params string[] devices)
        {
            Dir = Path.Combine(Path.GetTempPath(), "usb" + Guid.NewGuid().ToString("N"));
            Dump = Path.Combine(Dir, "dump");
            List = Path.Combine(Dir, "pnp.txt");
            Directory.CreateDirectory(Dir);
            File.WriteAllText(List, "");
            Environment.SetEnvironmentVariable("PNP_DEVICE_LIST", List);
            if (devices.Length > 0)
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UsbDevice.exe");
                process = Process.Start(new ProcessStartInfo("mono", exe + " --trace --dir " + Dir + " --dump " + Dump + " " + string.Join(" ", devices))
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                });
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Trace) Trace.Add(e.Data); };
                process.BeginErrorReadLine();
                if (process.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("device stand-in did not start");
            }
            oldDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Dir);
        }

        /// <summary>A dump of the stand-in: "cpu", "fpga", "rm", "eep", "eep09", ...</summary>
        public byte[] Read(string port, string space)
        {
            return File.ReadAllBytes(Path.Combine(Dump, port + "." + space + ".bin"));
        }

        public bool Traced(string port, string command)
        {
            lock (Trace) return Trace.Any(l => l.StartsWith(port + " " + command + " "));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
            if (process != null)
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(5000)) process.Kill();
            }
            Directory.Delete(Dir, true);
        }

        /// <summary>Intel HEX text of data from address (16-byte records, an optional leading 04 record, EOF).</summary>
        public static byte[] Hex(byte[] data, int address, bool linear04 = false)
        {
            return PackageBuilder.Text(PackageBuilder.Hex(data, address, linear04 ? 0 : (int?)null));
        }

        public static byte[] Random(int seed, int length)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        public static byte[] BitReversed(byte[] data)
        {
            return data.Select(CSub.ChangeMsbLsb).ToArray();
        }
    }

    /// <summary>While it lives, keeps the form's timers short (the code sets 10 s timeouts and
    /// 0.5 s port waits at each job start), so the tests spend little time waiting.</summary>
    sealed class ShortTimers : IDisposable
    {
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 5 };

        public ShortTimers(mainForm form)
        {
            timer.Tick += (s, e) =>
            {
                if (form.TimTimeout.Interval != 300) form.TimTimeout.Interval = 300;
                if (form.TimComportWait.Interval != 20) form.TimComportWait.Interval = 20;
                if (form.TimUDPBroadcastSend.Interval != 20) form.TimUDPBroadcastSend.Interval = 20;
            };
            timer.Start();
        }

        public void Dispose() { timer.Dispose(); }
    }
}
