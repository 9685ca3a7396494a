using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater;
using Xunit;

namespace Tests
{
    /// <summary>Search and update of USB TX/RX devices through the form's buttons, against the
    /// device stand-in (tests/UsbStandIns.cs).</summary>
    public class UsbTests
    {
        const string Key = "603DEB1015CA71BE2B73AEF0857D77811F352C073B6108D72D9810A30914DFF4";
        /// <summary>
        /// Seeded generators give the same bytes on every run, so the sample writer and the tests
        /// agree; the lengths stay below the padded sizes AssertImages checks (600 of 0x300, 300 of
        /// 0x200).
        /// </summary>
        static readonly byte[] Cpu = UsbStandIns.Random(1, 600), Rm = UsbStandIns.Random(2, 300), Fpga = UsbStandIns.Random(3, 300);
        static readonly byte[] ChPlan = ChannelPlan();

        /// <summary>Three channel-plan pages from 0x0240: an empty directory, the destination page
        /// (code 0x01, date), one page of data.</summary>
        static byte[] ChannelPlan()
        {
            // 96 bytes make three 32-byte pages, so placed at 0x240 the plan ends at 0x29F (0x240
            // + 96 - 1), the end its channel plan row names; unset bytes stay 0xFF.
            byte[] plan = Enumerable.Repeat((byte)0xFF, 96).ToArray();
            plan[0] = 0;
            // The destination page begins at offset 32: code 0x01 there, then the nine date-code
            // characters at 34 to 42, matching the region and date of the channel plan row.
            plan[32] = 0x01;
            Encoding.ASCII.GetBytes("240101ABC").CopyTo(plan, 34);
            UsbStandIns.Random(4, 32).CopyTo(plan, 64);
            return plan;
        }

        /// <summary>
        /// name only picks the default temp path, so it goes unused when path is given; without
        /// drops that target's list row while its member stays in the ZIP.
        /// </summary>
        static string Package(string name, string deviceType, string model = "TX-USB", bool key = false, string path = null, string without = null)
        {
            // A DWR package differs in GetSerial, FPGAEraseMode and the FPGA member, which becomes
            // Intel HEX with a leading 04 record marked text instead of raw .rpd bytes marked
            // binary.
            bool rx = deviceType == "DWR";
            var manage = new Dictionary<string, string>
            {
                { "PkgFormat", "5" }, { "Model", model }, { "Connect", "USB" }, { "DeviceType", deviceType },
                { "Version", "1.10" }, { "ProductId", "PID_9001" }, { "DateCode", "20240101" },
                { "GetSerial", rx ? "1,0200,3" : "0" }, { "Force", "No" }, { "FPGAEraseMode", rx ? "Bulk" : "Sector,8" },
            };
            var members = new Dictionary<string, byte[]>
            {
                { "CPU.hex", UsbStandIns.Hex(Cpu, 0) },
                { "RM.hex", UsbStandIns.Hex(Rm, 0) },
                { rx ? "FPGA.hex" : "FPGA.rpd", rx ? UsbStandIns.Hex(Fpga, 0, true) : Fpga },
                { "CH_01.hex", UsbStandIns.Hex(ChPlan, 0x240, true) },
            };
            if (key)
            {
                manage["EncryptionTarget"] = "CPU/RM";
                manage["PKGFWEncryption"] = "On";
                members[AES256_Converter.KEY_FILE_NAME] = PackageBuilder.Text(Key + "\r\n");
            }
            path = path ?? Path.Combine(Path.GetTempPath(), "usb-" + name + ".pkg");
            // Each list row names a member, a date code and whether it is read as text or binary;
            // the channel plan row spans 0x0240 to 0x029F, exactly what ChannelPlan fills.
            PackageBuilder.Build(path, manage, members,
                new[]
                {
                    PackageBuilder.FwRow("CPU.hex", "CPU", "20240101A", "text"),
                    PackageBuilder.FwRow("RM.hex", "RM", "20240101A", "text"),
                    PackageBuilder.FwRow(rx ? "FPGA.hex" : "FPGA.rpd", "FPGA", "20240101A", rx ? "text" : "binary"),
                }.Where(row => row.Split(',')[1] != without),
                new[] { PackageBuilder.ChRow("CH_01.hex", "0x01", "0x0240", "0x029F", "V3", "240101ABC", "text") });
            return path;
        }

        /// <summary>Opens the package in a shown main window with short timers and a dialog answerer.</summary>
        static void WithForm(string pkg, Action<mainForm, DialogAnswerer> body)
        {
            Ui.Run(() =>
            {
                using (var form = new mainForm())
                using (new ShortTimers(form))
                using (var answers = new DialogAnswerer())
                {
                    form.Show();
                    form.pathBox.Text = pkg;
                    // Opening must leave the window in the search state, so every test body starts
                    // from a loaded package.
                    form.openButton.PerformClick();
                    Assert.Equal(Constant.cGUI_STATE_SEARCH, form.guiState);
                    body(form, answers);
                }
            });
            File.Delete(pkg);
        }

        static void SearchAndCheckAll(mainForm form)
        {
            form.searchButton.PerformClick();
            for (int i = 0; i < form.deviceListBox.Items.Count; i++) form.deviceListBox.SetItemChecked(i, true);
        }

        static string Code(errCode err)
        {
            // Gives the code text the message dialog shows, e.g. er_InvalidPackageFile gives
            // "Error code : 0x10"; tests match it with EndsWith against the recorded
            // title|message|code line.
            return "Error code : 0x" + ((int)err).ToString("X2");
        }

        static byte[] Padded(byte[] data, int length)
        {
            // Fills with 0xFF up to length, e.g. 600 CPU bytes plus 168 to reach 0x300; a length
            // below the data length makes Repeat throw.
            return data.Concat(Enumerable.Repeat((byte)0xFF, length - data.Length)).ToArray();
        }

        static void AssertImages(UsbStandIns usb, string port)
        {
            // Dumps hold whole areas, so space after each image reads 0xFF, and the FPGA dump
            // holds the padded image with each byte's bits reversed.
            Assert.Equal(Padded(Cpu, 0x300), usb.Read(port, "cpu"));
            Assert.Equal(Padded(Rm, 0x200), usb.Read(port, "rm"));
            Assert.Equal(UsbStandIns.BitReversed(Padded(Fpga, 0x200)), usb.Read(port, "fpga"));
            byte[] eep = usb.Read(port, "eep09");
            Assert.Equal(ChPlan, eep.Skip(0x240).Take(96));
            // The plan must sit exactly at 0x240 to 0x29F in the eep09 dump, with every other byte
            // still 0xFF.
            Assert.All(eep.Take(0x240).Concat(eep.Skip(0x2A0)), b => Assert.Equal(0xFF, b));
        }

        /// <summary>Writes a TX package for the stand-ins of stubs/start-usb.sh (PID_9001, version 1.10)
        /// where USB_SAMPLE_PACKAGE says, and beside it what a device holds after the update:
        /// .cpu.bin, .rm.bin, .fpga.bin (bits reversed, as sent) and .chplan.bin (EEPROM from 0x0240).</summary>
        [SampleWriter("USB_SAMPLE_PACKAGE")]
        public void WriteUsbSamplePackage()
        {
            string path = Environment.GetEnvironmentVariable("USB_SAMPLE_PACKAGE");
            Package(null, "DWT", path: path);
            File.WriteAllBytes(path + ".cpu.bin", Padded(Cpu, 0x300));
            File.WriteAllBytes(path + ".rm.bin", Padded(Rm, 0x200));
            File.WriteAllBytes(path + ".fpga.bin", UsbStandIns.BitReversed(Padded(Fpga, 0x200)));
            File.WriteAllBytes(path + ".chplan.bin", ChPlan);
        }

        [Fact]
        public void SearchListsTheDevicesOfThePackagesProductWithVersionAndSerial()
        {
            string pkg = Package("search", "DWT");
            // COM6 sends the last byte of each reply on its own
            using (new UsbStandIns("COM5,version=1.05,serial=123456", "COM7,pid=9002,serial=7", "COM6,version=1.06,serial=42,split"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    form.searchButton.PerformClick();
                    // COM7's pid differs from the package's PID_9001, so it is left out; serials
                    // show as six digits (42 as 000042), and a reply split across reads still
                    // yields its item.
                    Assert.Equal(new[] { "COM5\t: S/N 123456 : 1.05", "COM6\t: S/N 000042 : 1.06" }, form.deviceListBox.Items.Cast<string>());
                    Assert.Equal(new[] { "COM5", "COM6" }, form.deviceList.Select(d => d.comPort));
                    Assert.Empty(answers.Shown);
                    Assert.True(form.searchButton.Enabled);
                    Assert.Equal(Cursors.Default, form.Cursor);
                });
            }
        }

        [Theory]
        [InlineData("DWT")]
        [InlineData("DWR")]
        public void UpdateWritesThePackagesImagesAndEndsDone(string deviceType)
        {
            string pkg = Package("update" + deviceType, deviceType);
            // the RX package reads the serial from EEPROM 0x0200
            using (var usb = new UsbStandIns("COM5,version=1.05,serial=123456,sneep=0200"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    Assert.Equal("COM5\t: S/N 123456 : 1.05", form.deviceListBox.Items[0]);
                    form.updateButton.PerformClick();
                    Assert.Empty(answers.Shown);
                    Assert.Equal(Constant.cDEVICE_STATE_COMPLETE, form.targetListView.Items[0].SubItems[3].Text);
                    Assert.Equal(Constant.cGUI_STATE_COMPLETE, form.guiState);
                    AssertImages(usb, "COM5");
                });
            }
        }

        [Fact]
        public void APackageWithTheTransferKeySendsCpuAndRmEncrypted()
        {
            string pkg = Package("encrypted", "DWT", "DWT-B30", true);
            using (var usb = new UsbStandIns("COM5,version=1.07,boot=1.01,serial=5,key=" + Key))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    form.updateButton.PerformClick();
                    Assert.Empty(answers.Shown);
                    Assert.Equal(Constant.cDEVICE_STATE_COMPLETE, form.targets[0].state);
                    // Trace lines start with port and command, so Traced shows which commands
                    // reached the device: the key package must use 5/0E and 2/0A and never 5/03 or
                    // 2/03.
                    Assert.True(usb.Traced("COM5", "5/0E") && usb.Traced("COM5", "2/0A"));
                    Assert.False(usb.Traced("COM5", "5/03") || usb.Traced("COM5", "2/03"));
                    // the device decrypted with its key what the program encrypted with the package's
                    AssertImages(usb, "COM5");
                });
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("USB Serial Device (COM9)\tUSB\\VID_054C&PID_9001\\9")]   // announced, its port does not open
        public void SearchWithoutAnAnsweringDeviceReportsDeviceNotFound(string announced)
        {
            string pkg = Package("none", "DWT");
            using (var usb = new UsbStandIns())
            {
                File.WriteAllText(usb.List, announced);
                WithForm(pkg, (form, answers) =>
                {
                    form.searchButton.PerformClick();
                    // Both cases end in exactly one dialog with the device-not-found code.
                    Assert.EndsWith(Code(errCode.er_DeviceNotFound), Assert.Single(answers.Shown));
                    Assert.Empty(form.deviceListBox.Items);
                    Assert.True(form.searchButton.Enabled);
                });
            }
        }

        [Fact]
        public void ADeviceThatStopsAnsweringFailsTheNextGoesOnAndTheBackupNamesIt()
        {
            string pkg = Package("stop", "DWT");
            // The backup is named model_datecode from the package's manage entries; deleting it
            // first means only this run's lines are read.
            string backup = Path.Combine(Application.UserAppDataPath, ".bk", "TX-USB_20240101");
            File.Delete(backup);
            // COM1 stops answering at command 5/03 and fails while COM10 completes; COM1 is listed
            // first, which the state order and the unchecked item 1 below rely on.
            using (var usb = new UsbStandIns("COM1,serial=1,mute=5/03", "COM10,serial=2"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    form.updateButton.PerformClick();
                    Assert.Equal(new[] { "Failed", "Done" }, form.targets.Select(t => t.state));
                    Assert.EndsWith(Code(errCode.er_TerminatedDuringUpdating), Assert.Single(answers.Shown));
                    Assert.Equal(Constant.cGUI_STATE_FAIL, form.guiState);
                    Assert.Equal(new[] { "TX-USB:COM1:1.00:000001:Failed" }, File.ReadAllLines(backup, Encoding.Unicode));

                    // once more with the failed one only, now unplugged (not taken for COM10): the
                    // backup is rewritten and still names it
                    File.WriteAllLines(usb.List, File.ReadAllLines(usb.List).Where(l => !l.Contains("(COM1)")));
                    // Item 1 is COM10, so only COM1 stays checked for the second run.
                    form.deviceListBox.SetItemChecked(1, false);
                    form.updateButton.PerformClick();
                    Assert.Equal("Failed", Assert.Single(form.targets).state);
                    // With its PNP entry gone the port is reported illegal, in the newest dialog
                    // after the first run's.
                    Assert.EndsWith(Code(errCode.er_IllegalComPort), answers.Shown.Last());
                    Assert.Equal(new[] { "TX-USB:COM1:1.00:000001:Failed" }, File.ReadAllLines(backup, Encoding.Unicode));
                });
            }
            File.Delete(backup);
        }

        [Fact]
        public void ADeviceListedWithoutItsVersionIsUpdatedAndFailsWithItsCode()
        {
            string pkg = Package("noversion", "DWT");
            // COM6 does not answer command 3/00 yet is still listed, with asterisks for serial and
            // version.
            using (new UsbStandIns("COM5,version=1.05,serial=1", "COM6,serial=2,mute=3/00"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    Assert.Equal("COM6\t: S/N ***** : *****", form.deviceListBox.Items[1]);
                    form.updateButton.PerformClick();
                    // The unversioned device is still updated and fails alone.
                    Assert.Equal(new[] { "Done", "Failed" }, form.targets.Select(t => t.state));
                    Assert.EndsWith(Code(errCode.er_TerminatedDuringUpdating), Assert.Single(answers.Shown));
                    Assert.Equal(Constant.cGUI_STATE_FAIL, form.guiState);
                    Assert.True(form.searchButton.Enabled && form.updateButton.Enabled);
                });
            }
            File.Delete(Path.Combine(Application.UserAppDataPath, ".bk", "TX-USB_20240101"));
        }

        [Fact]
        public void AB30ThatStopsAnsweringFailsAndItsPortIsClosed()
        {
            string pkg = Package("b30", "DWT", "DWT-B30");
            using (new UsbStandIns("COM5,version=1.07,serial=5,mute=5/03"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    form.updateButton.PerformClick();
                    Assert.Equal("Failed", form.targets[0].state);
                    // The failure must leave the form's serial port closed.
                    Assert.False(form.serialPort.IsOpen);
                });
            }
            File.Delete(Path.Combine(Application.UserAppDataPath, ".bk", "DWT-B30_20240101"));
        }

        [Fact]
        public void APackageWithoutAnImageIsRefusedBeforeAnyIsWritten()
        {
            // Only the FPGA row leaves the list; FPGA.rpd stays in the package.
            string pkg = Package("nofpga", "DWT", without: "FPGA");
            using (var usb = new UsbStandIns("COM5,serial=3"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    form.updateButton.PerformClick();
                    Assert.Equal("Failed", form.targets[0].state);
                    Assert.EndsWith(Code(errCode.er_InvalidPackageFile), Assert.Single(answers.Shown));
                    // 5/0C never reaches the device, so the refusal comes before that command.
                    Assert.False(usb.Traced("COM5", "5/0C"));
                });
            }
            File.Delete(Path.Combine(Application.UserAppDataPath, ".bk", "TX-USB_20240101"));
        }

        [Fact]
        public void UpdateRefusesADeviceNewerThanThePackage()
        {
            string pkg = Package("old", "DWT");
            using (var usb = new UsbStandIns("COM5,version=2.00,serial=3"))
            {
                WithForm(pkg, (form, answers) =>
                {
                    SearchAndCheckAll(form);
                    form.updateButton.PerformClick();
                    Assert.EndsWith(Code(errCode.er_OldPackageFile), Assert.Single(answers.Shown));
                    // Version 2.00 against the package's 1.10 returns the window to the search
                    // state, not the fail state, and 5/0C is never sent.
                    Assert.Equal(Constant.cGUI_STATE_SEARCH, form.guiState);
                    Assert.False(usb.Traced("COM5", "5/0C"));
                });
            }
        }
    }
}
