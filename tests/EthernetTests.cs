/*
 * Drives the updater's main form end to end against a device stub process that runs inside network
 * namespaces, so searches and updates travel over a real TCP/IP stack. MakePackage writes a
 * package built from fixed byte images, and Device starts the stub, waits for it to report
 * readiness and reads back the memory it dumped. Each test opens the form on a package inside
 * Ui.Run while a DialogAnswerer collects every dialog shown. It then searches or checks an
 * address, possibly updates, and compares the device memory, the form's target and GUI states, the
 * shown dialogs, and the history and backup files under Application.UserAppDataPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater;
using Xunit;

namespace Tests
{
    /// <summary>Runs only inside the network namespaces of stubs/wsu-netns.sh (tests/run puts the
    /// Ethernet tests there), so no search ever broadcasts on the machine's own interfaces.</summary>
    sealed class EthernetFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip in the constructor makes xUnit report every test carrying this attribute as
        /// skipped whenever WSU_DEVNS is unset.
        /// </summary>
        public EthernetFactAttribute()
        {
            if (Environment.GetEnvironmentVariable("WSU_DEVNS") == null) Skip = "needs the namespaces of stubs/wsu-netns.sh";
        }
    }

    /// <summary>
    /// Does the same for theories, so each InlineData case is skipped as well.
    /// </summary>
    sealed class EthernetTheoryAttribute : TheoryAttribute
    {
        public EthernetTheoryAttribute()
        {
            if (Environment.GetEnvironmentVariable("WSU_DEVNS") == null) Skip = "needs the namespaces of stubs/wsu-netns.sh";
        }
    }

    /// <summary>
    /// Writes the package in the same way the tests build it, so the program can be tried by hand
    /// against the stub.
    /// </summary>
    public class EthernetSample
    {
        /// <summary>Writes the Ethernet package of the tests where SAMPLE_ETHER_PACKAGE says (model code 21,
        /// version 1.30, region 01 at EEPROM 0x120), for trying the program against stubs/EtherDevice.</summary>
        [SampleWriter("SAMPLE_ETHER_PACKAGE")]
        public void WriteSampleEthernetPackage()
        {
            // If the variable is unset, the path is null and MakePackage falls back to a fresh
            // temporary name.
            string path = Environment.GetEnvironmentVariable("SAMPLE_ETHER_PACKAGE");
            EthernetTests.MakePackage(path);
        }
    }

    [Trait("Category", "Ethernet")]
    public class EthernetTests
    {
        /// <summary>
        /// Model is given to the stub as its model and written into the package as ModelCode
        /// "0x21". A stub started with another model, as in the "22" case, is refused. Serial is
        /// expected back in the search listing.
        /// </summary>
        const string Model = "21", Serial = "123456";
        /// <summary>
        /// SearchIp is the address a search is expected to find, and CheckIp is the address typed
        /// in for a manual Check. Both come from the namespace setup.
        /// </summary>
        static readonly string SearchIp = Environment.GetEnvironmentVariable("WSU_DEVICE_IP");
        static readonly string CheckIp = Environment.GetEnvironmentVariable("WSU_DEVICE_IP2");

        // Package images: main CPU at 0x20000 (HEX, type 04 first), FPGA1 raw, FPGA2 HEX, RM HEX from
        // 0 (type 00 first), channel plan 0x100-0x13F with region 01 at +0x20, ending at its end address.
        static readonly byte[] MainImage = Bytes(0x800, 1), Fpga1Image = Bytes(0x200, 2), Fpga2Image = Bytes(0x200, 3),
            RmImage = Bytes(0x200, 4), ChPlanImage = Bytes(0x40, 5);

        /// <summary>
        /// Builds a deterministic pattern that wraps modulo 256. For example, seed 1 gives 31, 38,
        /// 45… and from index 0x100 on, i &gt;&gt; 8 adds 1. Seed 5 is only the channel plan, whose
        /// byte at +0x20 is forced to the region value 01.
        /// </summary>
        static byte[] Bytes(int size, int seed)
        {
            var b = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + seed * 31 + (i >> 8))).ToArray();
            if (seed == 5) b[0x20] = 0x01;
            return b;
        }

        /// <summary>
        /// fpgaErase goes into FPGAEraseMode. A non-null without drops the firmware row whose
        /// second field (the type) equals it, while its member file stays in the package. The
        /// default null matches no row.
        /// </summary>
        internal static string MakePackage(string path = null, string fpgaErase = "Sector,2", string without = null)
        {
            // A new GUID per call keeps parallel or leftover packages from colliding.
            path = path ?? Path.Combine(Path.GetTempPath(), "wsu-ether-" + Guid.NewGuid().ToString("N") + ".pkg");
            var manage = new Dictionary<string, string>
            {
                { "PkgFormat", "1" }, { "Model", "RX-T1" }, { "Connect", "Ethernet" }, { "DeviceType", "DWR" },
                { "Version", "1.30" }, { "Port", "51000" }, { "ModelCode", "0x" + Model }, { "DateCode", "20240101" },
                { "FPGAEraseMode", fpgaErase }, { "MainCpuSectorStart", "0x01" }, { "MainCpuSectorEnd", "0x03" },
                { "GetSerial", "0" }, { "Force", "0" },
            };
            // The channel plan's hex starts at 0x100, matching the 0100–013F range of its ChRow
            // below.
            var members = new Dictionary<string, byte[]>
            {
                { "main.hex", PackageBuilder.Text(PackageBuilder.Hex(MainImage, 0, 2)) },
                { "fpga1.rpd", Fpga1Image },
                { "fpga2.hex", PackageBuilder.Text(PackageBuilder.Hex(Fpga2Image, 0, 0)) },
                { "rm.hex", PackageBuilder.Text(PackageBuilder.Hex(RmImage, 0, null)) },
                { "chplan.hex", PackageBuilder.Text(PackageBuilder.Hex(ChPlanImage, 0x100, 0)) },
            };
            // The Where filter is how the without argument removes one firmware row.
            PackageBuilder.Build(path, manage, members,
                new[]
                {
                    PackageBuilder.FwRow("main.hex", "CPU", "20240101", "text"),
                    PackageBuilder.FwRow("fpga1.rpd", "FPGA1", "20240101", "binary"),
                    PackageBuilder.FwRow("fpga2.hex", "FPGA2", "20240101", "text"),
                    PackageBuilder.FwRow("rm.hex", "RM", "20240101", "text"),
                }.Where(row => row.Split(',')[1] != without),
                new[] { PackageBuilder.ChRow("chplan.hex", "0x01", "0100", "013F", "V1", "20240101", "text") });
            return path;
        }

        /// <summary>The device stand-in (stubs/EtherDevice) started in the device namespace.</summary>
        sealed class Device : IDisposable
        {
            /// <summary>
            /// DumpFile is created empty by GetTempFileName, passed to the stub with --dump, and
            /// deleted in Dispose.
            /// </summary>
            readonly Process process;
            public readonly string DumpFile = Path.GetTempFileName();

            public Device(string model, string version, string extra = "")
            {
                // Running through "ip netns exec" puts the stub in the device namespace. A null
                // version omits --version, and extra appends options such as --nak or --split.
                process = Process.Start(new ProcessStartInfo("ip",
                    "netns exec " + Environment.GetEnvironmentVariable("WSU_DEVNS") + " mono " + Environment.GetEnvironmentVariable("WSU_DEVICE_EXE")
                    + " --model " + model + " --serial " + Serial + (version == null ? "" : " --version " + version)
                    + " --region 01@120 --dump " + DumpFile + " " + extra)
                { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the stub's first output line, so no search starts before it
                // listens. Any other first line fails the test here.
                Assert.Equal("ready", process.StandardOutput.ReadLine());
            }

            /// <summary>What the device holds: "memory address" → page.</summary>
            public Dictionary<string, byte[]> Memory()
            {
                // Keeps only three-field lines whose first field is not "erased" and keys them
                // "kind address". The third field is hex, decoded two characters per byte, so
                // "0A1B" becomes {0x0A, 0x1B}.
                return File.ReadAllLines(DumpFile).Select(l => l.Split(' ')).Where(p => p.Length == 3 && p[0] != "erased")
                    .ToDictionary(p => p[0] + " " + p[1], p => Enumerable.Range(0, p[2].Length / 2).Select(i => Convert.ToByte(p[2].Substring(i * 2, 2), 16)).ToArray());
            }

            /// <summary>
            /// Kills the stub only if it is still running, then waits so the dump file is no longer
            /// in use before deleting it.
            /// </summary>
            public void Dispose()
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
                File.Delete(DumpFile);
            }
        }

        static string HistoryFile { get { return Path.Combine(Application.UserAppDataPath, ".History", "History"); } }

        /// <summary>
        /// The backup is named from the loaded config's deviceName and dateCode. Tests delete it so
        /// one run's backup cannot change the next.
        /// </summary>
        static string BackupFile(mainForm form)
        {
            return Path.Combine(Application.UserAppDataPath, ".bk", form.config.deviceName + "_" + form.config.dateCode);
        }

        /// <summary>
        /// The form must be shown before its buttons are clicked. The package is loaded by the Open
        /// click.
        /// </summary>
        static mainForm OpenForm(string package)
        {
            var form = new mainForm();
            form.Show();
            form.pathBox.Text = package;
            form.openButton.PerformClick();
            return form;
        }

        /// <summary>
        /// Selecting manual IP first makes the Check button use the typed address.
        /// </summary>
        static void CheckAddress(mainForm form, string address)
        {
            form.manualIpRadio.Checked = true;
            form.ipComboBox.Text = address;
            form.verCheckButton.PerformClick();
        }

        /// <summary>
        /// With a null version the stub gets no --version, and the listing shows "*****" in its
        /// place.
        /// </summary>
        [EthernetTheory]
        [InlineData("1.23", "1.23")]
        [InlineData(null, "*****")]   // a device whose version read is NAKed is still listed with its address
        public void SearchListsTheDeviceWithVersionAndSerial(string version, string shown)
        {
            string package = MakePackage();
            using (new Device(Model, version))
            {
                Ui.Run(() =>
                {
                    using (var answers = new DialogAnswerer())
                    using (mainForm form = OpenForm(package))
                    {
                        form.searchButton.PerformClick();
                        Assert.Empty(answers.Shown);
                        // A listed line is the address, a tab, ": S/N ", the serial, " : " and the
                        // version.
                        Assert.Equal(new object[] { SearchIp + "\t: S/N " + Serial + " : " + shown }, form.deviceListBox.Items.Cast<object>());
                        Assert.Equal(SearchIp, form.deviceList[0].ipAddress.ToString());
                    }
                });
            }
            File.Delete(package);
        }

        [EthernetTheory]
        [InlineData(null, Model, errCode.noError)]
        [InlineData(null, "22", errCode.er_IllegalDevice)]
        [InlineData("300.1.1.1", Model, errCode.er_IllegalIpAddress)]
        [InlineData(".255", Model, errCode.er_ProhibitedIpAddress)]
        [InlineData("192.0.2.1", Model, errCode.er_OutSideLocalArea)]
        [InlineData(null, Model, errCode.er_IllegalIpAddress, "--nak 0B")]   // a device that NAKs the connection request
        public void CheckAddsAValidAddressAndRefusesOthersWithTheirCodes(string address, string model, errCode expected, string options = "")
        {
            // A null address means the valid check address.
            if (address == null) address = CheckIp;
            if (address.StartsWith(".")) address = CheckIp.Substring(0, CheckIp.LastIndexOf('.')) + address;
            string package = MakePackage();
            using (new Device(model, "1.23", options))
            {
                Ui.Run(() =>
                {
                    using (var answers = new DialogAnswerer())
                    using (mainForm form = OpenForm(package))
                    {
                        CheckAddress(form, address);
                        if (expected == errCode.noError)
                        {
                            Assert.Empty(answers.Shown);
                            // A manually checked device is added already checked, with its serial
                            // shown as "*****".
                            Assert.Equal(new object[] { CheckIp + "\t: S/N ***** : 1.23" }, form.deviceListBox.CheckedItems.Cast<object>());
                        }
                        else
                        {
                            Assert.Empty(form.deviceListBox.Items);
                            // The single dialog must end with the enum value as two hex digits, so
                            // a value of 5 would read "0x05".
                            Assert.EndsWith("|Error code : 0x" + ((int)expected).ToString("X2"), Assert.Single(answers.Shown));
                        }
                    }
                });
            }
            File.Delete(package);
        }

        [EthernetFact]
        public void ACheckRefusedOutsideEveryCardLeavesTheNextJudgedByTheCardOfItsAddress()
        {
            // a third card address, tried last: a refused Check must not leave its network behind
            Func<string, int> address = verb =>
            {
                var ip = Process.Start("ip", "addr " + verb + " 10.77.2.1/24 dev " + Environment.GetEnvironmentVariable("WSU_VETH"));
                ip.WaitForExit();
                return ip.ExitCode;
            };
            // A failure here means the extra address could not be set up, so the test stops before
            // opening anything.
            Assert.Equal(0, address("add"));
            string package = MakePackage();
            try
            {
                using (new Device(Model, "1.23"))
                {
                    Ui.Run(() =>
                    {
                        using (var answers = new DialogAnswerer())
                        using (mainForm form = OpenForm(package))
                        {
                            // The first Check targets an address outside every network and must be
                            // refused with one dialog.
                            CheckAddress(form, "192.0.2.1");
                            Assert.EndsWith("|Error code : 0x24", Assert.Single(answers.Shown));
                            CheckAddress(form, CheckIp);
                            // Still a single dialog, so the second Check of CheckIp raised none.
                            Assert.Single(answers.Shown);
                            Assert.Equal(new object[] { CheckIp + "\t: S/N ***** : 1.23" }, form.deviceListBox.CheckedItems.Cast<object>());
                        }
                    });
                }
            }
            finally
            {
                // Runs in finally so the added address is removed even when an assertion fails.
                address("del");
                File.Delete(package);
            }
        }

        [EthernetTheory]
        [InlineData("")]
        [InlineData("--split 2")]   // every reply header arrives in two TCP segments
        [InlineData("", "Sector,64")]
        public void UpdateEndsDoneTheDeviceHoldsTheImagesAndTheHistoryLineIsGone(string options, string fpgaErase = "Sector,2")
        {
            string package = MakePackage(null, fpgaErase);
            // Deleting the history first means the check at the end sees only this run's lines.
            File.Delete(HistoryFile);
            using (var device = new Device(Model, "1.23", options))
            {
                Ui.Run(() =>
                {
                    using (var answers = new DialogAnswerer())
                    using (mainForm form = OpenForm(package))
                    {
                        File.Delete(BackupFile(form));
                        form.searchButton.PerformClick();
                        // Checks the first found device, which the search test shows is the stub.
                        form.deviceListBox.SetItemChecked(0, true);
                        form.updateButton.PerformClick();
                        Assert.Empty(answers.Shown);
                        Assert.Equal(Constant.cDEVICE_STATE_COMPLETE, form.targets.Single().state);
                        Assert.Equal(Constant.cGUI_STATE_COMPLETE, form.guiState);
                    }
                });
                var memory = device.Memory();
                // Reverses the bit order of each byte, so 0x01 becomes 0x80 and 0x03 becomes 0xC0.
                // The FPGA images are expected on the device in this form.
                Func<byte[], byte[]> reversed = image => image.Select(b => (byte)Enumerable.Range(0, 8).Sum(i => ((b >> i) & 1) << (7 - i))).ToArray();
                // Each tuple holds the memory kind, the base address, the expected bytes and the
                // page size.
                foreach (var part in new[]
                {
                    Tuple.Create("main", 0x20000, MainImage, 0x400), Tuple.Create("cfg1", 0, reversed(Fpga1Image), 0x100),
                    Tuple.Create("cfg2", 0, reversed(Fpga2Image), 0x100), Tuple.Create("rm", 0, RmImage, 0x100),
                    Tuple.Create("eeprom", 0x100, ChPlanImage, 0x20),
                })
                {
                    for (int offset = 0; offset < part.Item3.Length; offset += part.Item4)
                    {
                        // The key uses eight hex digits, so main's second page is "main 00020400".
                        // Only the first page-size bytes of each dumped page are compared.
                        string page = part.Item1 + " " + (part.Item2 + offset).ToString("X8");
                        Assert.True(memory.ContainsKey(page), page + " not written");
                        Assert.Equal(part.Item3.Skip(offset).Take(part.Item4), memory[page].Take(part.Item4));
                    }
                }
                // Only the channel-plan range from 0x100 is written to EEPROM, never address 0.
                Assert.False(memory.ContainsKey("eeprom 00000000"));
            }
            // After a successful update the history must be gone or no longer mention the device.
            Assert.False(File.Exists(HistoryFile) && File.ReadAllText(HistoryFile, Encoding.Unicode).Contains(SearchIp));
            File.Delete(package);
        }

        [EthernetFact]
        public void APackageWithoutAnImageIsRefusedBeforeAnyIsWritten()
        {
            string package = MakePackage(without: "RM");
            File.Delete(HistoryFile);
            using (var device = new Device(Model, "1.23"))
            {
                Ui.Run(() =>
                {
                    using (var answers = new DialogAnswerer())
                    using (mainForm form = OpenForm(package))
                    {
                        CheckAddress(form, CheckIp);
                        form.updateButton.PerformClick();
                        Assert.Equal(Constant.cDEVICE_STATE_FAILED, form.targets.Single().state);
                        // The update must fail with one dialog. The test then checks that the
                        // device memory stays empty, so the missing RM image is found before any
                        // write.
                        Assert.EndsWith("|Error code : 0x10", Assert.Single(answers.Shown));
                        File.Delete(BackupFile(form));
                    }
                });
                Assert.Empty(device.Memory());
            }
            File.Delete(HistoryFile);
            File.Delete(package);
        }

        [EthernetFact]
        public void ADeviceThatStopsAnsweringLeavesFailedABackupAndAHistoryLineAndOpenOffersToResume()
        {
            string package = MakePackage();
            File.Delete(HistoryFile);
            // The stub option --stop-at makes the device stop answering partway through the
            // update.
            using (new Device(Model, "1.23", "--stop-at 05/01"))
            {
                Ui.Run(() =>
                {
                    using (var answers = new DialogAnswerer())
                    {
                        using (mainForm form = OpenForm(package))
                        {
                            File.Delete(BackupFile(form));
                            CheckAddress(form, CheckIp);
                            form.updateButton.PerformClick();
                            Assert.Equal(Constant.cDEVICE_STATE_FAILED, form.targets.Single().state);
                            Assert.Equal(Constant.cGUI_STATE_FAIL, form.guiState);
                            Assert.Single(answers.Shown);
                            // A failed update leaves a backup behind.
                            Assert.True(File.Exists(BackupFile(form)));
                        }
                        // One history line remains, ending with "::" and the device address.
                        Assert.EndsWith("::" + CheckIp, File.ReadAllLines(HistoryFile, Encoding.Unicode).Single());
                        // Clearing the list lets the reopened form's dialog be counted on its own.
                        answers.Shown.Clear();
                        using (mainForm form = OpenForm(package))
                        {
                            // Reopening the package offers a resume with one dialog, enters the
                            // catch-up state, and restores the target's address and serial from
                            // history.
                            Assert.Single(answers.Shown);
                            Assert.Equal(Constant.cGUI_STATE_CATCHUP, form.guiState);
                            Assert.Equal(CheckIp, form.targets.Single().ipAddress.ToString());
                            Assert.Equal(Serial, form.targets.Single().serialNum);
                            Assert.Equal(new object[] { CheckIp }, form.ipComboBox.Items.Cast<object>());
                            File.Delete(BackupFile(form));
                        }
                    }
                });
            }
            File.Delete(HistoryFile);
            File.Delete(package);
        }
    }
}
