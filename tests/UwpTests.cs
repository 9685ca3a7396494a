using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sony.PelraVia.DWX.Updater;
using StandIns;
using Xunit;

namespace Tests
{
    /// <summary>Search and update of a device of package type 6 (UTX) against the stand-in.</summary>
    public class UwpTests
    {
        const int AppStart = 0x08004000, BootStart = 0x08000000;

        // Parameter file: a boot sector (kept) and an application sector (erased and written),
        // columns start, size, page size, boot area, erase enable.
        const string PidFile = "MODEL=TEST-1\r\nBAUDRATE=9600\r\nPARITY=NONE\r\n"
            + "CPU_SECTOR=0x08000000,0x400,0x100,TRUE,FALSE  # boot loader\r\n"
            + "CPU_SECTOR=0x08004000,0x400,0x100,FALSE,TRUE  # application\r\n"
            + "RFE2P_SECTOR=0x0100,0x0120";

        static readonly byte[] Code = Enumerable.Range(0, 40).Select(i => (byte)(i * 7 + 1)).ToArray();
        static readonly byte[] RfRows = Enumerable.Range(0, 64).Select(i => (byte)(0x80 + i)).ToArray();

        /// <summary>Pressing Search lists the stand-in; Update writes the CPU image and the RF
        /// EEPROM rows and ends "Done"; a later Search (the update disposed the UWP instance)
        /// lists it again. The boot loader comes back late and under another product id while a
        /// second device of the vendor is listed; the boot sector stays as it was. The RF rows
        /// before the parameter file's range are neither written nor verified.</summary>
        [Fact]
        public void SearchListsTheDeviceAndUpdateWritesCpuAndRfEeprom()
        {
            using (var rig = new Rig("1.0200", -1))
            {
                rig.Device.BootPid = "PID_0A0D";
                rig.Device.BootGoneMilliseconds = 4000;
                File.AppendAllText(rig.List, "USB Serial Device (COM9)\tUSB\\VID_054C&PID_0A0C\\COM9\n");
                byte[] bootLoader = Enumerable.Repeat((byte)0x5A, 0x100).ToArray();
                rig.Device.Flash[BootStart] = bootLoader;
                Ui.Run(() =>
                {
                    using (var dialogs = new DialogAnswerer())
                    using (var form = rig.OpenAndSearch())
                    {
                        Assert.Equal(new[] { "COM7\t: S/N 123456 : 1.0200" }, form.deviceListBox.Items.Cast<string>());
                        form.deviceListBox.SetItemChecked(0, true);
                        form.updateButton.PerformClick();

                        Assert.Equal(Constant.cDEVICE_STATE_COMPLETE, form.targets[0].state);
                        Assert.Empty(dialogs.Shown);
                        for (int a = AppStart; a < AppStart + 0x400; a++)
                        {
                            Assert.Equal(a - AppStart < Code.Length ? Code[a - AppStart] : a == AppStart + 0x300 ? (byte)0x11 : (byte)0xFF, rig.Device.ReadFlash(a));
                        }
                        Assert.Equal(bootLoader, rig.Device.Flash[BootStart]);
                        Assert.Equal(new[] { 0x100, 0x120 }, rig.Device.EepromWrites);
                        Assert.Equal(RfRows, rig.Device.Eeprom.Skip(0x100).Take(64));
                        Assert.False(rig.Device.UsbAccess);
                        Assert.Equal(UwpDevice.MODE_APL, rig.Device.Mode);

                        form.searchButton.PerformClick();
                        Assert.Equal(new[] { "COM7\t: S/N 123456 : 1.0200" }, form.deviceListBox.Items.Cast<string>());
                    }
                });
            }
        }

        /// <summary>A boot loader older than 1.010: nothing is written, USB access is switched off
        /// again and the form tells why (the UWP code shows no dialog for it). A flash cell that
        /// does not take its value: the read-back reports it through the UWP dialogs only. A region
        /// code without a channel plan in the package: nothing is written, the UWP code says so.</summary>
        [Theory]
        [InlineData("1.0050", -1, 0x01, new[] { "0x15" })]
        [InlineData("1.0200", AppStart + 5, 0x01, new[] { "|Verify error are detected.|", "|Update is faild." })]
        [InlineData("1.0200", -1, 0x02, new[] { "|This Version does not support.|" })]
        public void UpdateFails(string bootVersion, int stuckByte, int region, string[] expectedDialogs)
        {
            using (var rig = new Rig(bootVersion, stuckByte, (byte)region))
            {
                Ui.Run(() =>
                {
                    using (var dialogs = new DialogAnswerer())
                    using (var form = rig.OpenAndSearch())
                    {
                        form.deviceListBox.SetItemChecked(0, true);
                        form.updateButton.PerformClick();

                        Assert.Equal(Constant.cDEVICE_STATE_FAILED, form.targets[0].state);
                        Assert.Equal(expectedDialogs.Length, dialogs.Shown.Count);
                        for (int i = 0; i < expectedDialogs.Length; i++)
                        {
                            Assert.Contains(expectedDialogs[i], dialogs.Shown[i]);
                        }
                        Assert.Empty(rig.Device.EepromWrites);
                        if (stuckByte < 0)
                        {
                            if (region == 0x01) Assert.Contains(Sony.PelraVia.DWX.Updater.Properties.Resources.ERROR_MSG_UNAVAILABLE_BOOTVERSION, dialogs.Shown[0]);
                            Assert.Empty(rig.Device.Flash);
                            Assert.False(rig.Device.UsbAccess);
                        }
                    }
                });
            }
        }

        /// <summary>No device of the package's product: the form says so, as for other types.</summary>
        [Fact]
        public void SearchWithoutTheDeviceShowsTheFormsError()
        {
            using (var rig = new Rig("1.0200", -1))
            {
                rig.Device.Dispose();
                Ui.Run(() =>
                {
                    using (var dialogs = new DialogAnswerer())
                    using (var form = rig.Open())
                    {
                        form.searchButton.PerformClick();
                        Assert.Empty(form.deviceListBox.Items);
                        Assert.Contains(Sony.PelraVia.DWX.Updater.Properties.Resources.ERROR_MSG_SEARCH, Assert.Single(dialogs.Shown));
                    }
                });
            }
        }

        /// <summary>Package of type 6: CPU image and RF EEPROM rows for region 01 (a row pair before
        /// the range first), parameter file PID_0A0B.</summary>
        static void WritePackage(string package, string model)
        {
            var manage = new Dictionary<string, string>
            {
                { "PkgFormat", "5" }, { "Model", model }, { "Connect", "USB" }, { "DeviceType", "UTX" },
                { "Version", "1.0200" }, { "ProductId", "PID_0A0B" }, { "Force", "0" }, { "PKGFWEncryption", "Off" },
            };
            var members = new Dictionary<string, byte[]>
            {
                { "PID_0A0B.txt", PackageBuilder.Text(PidFile) },
                { "PKG_CPU.hex", PackageBuilder.Text(string.Join("\r\n",
                    PackageBuilder.HexRecord(0, 4, new byte[] { 0x08, 0x00 }), PackageBuilder.HexRecord(0x4000, 0, Code.Take(16)), PackageBuilder.HexRecord(0x4010, 0, Code.Skip(16).Take(16)),
                    PackageBuilder.HexRecord(0x4020, 0, Code.Skip(32)), PackageBuilder.HexRecord(0x4300, 0, new byte[] { 0x11 }), PackageBuilder.HexRecord(0, 1, new byte[0]))) },
                { "PKG_RFE2P_01.hex", PackageBuilder.Text(string.Join("\r\n",
                    Enumerable.Range(-2, 6).Select(r => PackageBuilder.HexRecord(0x100 + r * 16, 0, r < 0 ? RfRows.Take(16) : RfRows.Skip(r * 16).Take(16))).Concat(new[] { PackageBuilder.HexRecord(0, 1, new byte[0]) }))) },
            };
            PackageBuilder.Build(package, manage, members,
                new[] { PackageBuilder.FwRow("PKG_CPU.hex", "CPU", "20240101", "text") },
                new[] { PackageBuilder.ChRow("PKG_RFE2P_01.hex", "01", "0100", "013F", "V1", "20240101", "text") });
        }

        /// <summary>Writes the package for stubs/start-uwp.sh where UWP_SAMPLE_PACKAGE says.</summary>
        [SampleWriter("UWP_SAMPLE_PACKAGE")]
        public void WriteUwpSamplePackage()
        {
            string path = Environment.GetEnvironmentVariable("UWP_SAMPLE_PACKAGE");
            WritePackage(path, "UTX-SAMPLE");
        }

        /// <summary>A package, the list file of the System.Management stand-in and the device
        /// stand-in on COM7 in a temporary folder that is the current folder meanwhile.</summary>
        sealed class Rig : IDisposable
        {
            public readonly UwpDevice Device;
            public readonly string List;
            readonly string dir, package, oldDirectory, oldList, model;

            public Rig(string bootVersion, int stuckByte, byte region = 0x01)
            {
                // A model of its own: the form keeps a backup of failed updates per model.
                model = "UTX-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                dir = Path.Combine(Path.GetTempPath(), "uwp" + model);
                Directory.CreateDirectory(dir);
                oldDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = dir;
                oldList = Environment.GetEnvironmentVariable("PNP_DEVICE_LIST");
                List = Path.Combine(dir, "pnp.txt");
                Environment.SetEnvironmentVariable("PNP_DEVICE_LIST", List);

                package = Path.Combine(dir, "test.uwpkg");
                WritePackage(package, model);

                Device = new UwpDevice(region) { Link = Path.Combine(dir, "COM7"), BootVersion = bootVersion, StuckByte = stuckByte };
                Device.Start();
            }

            /// <summary>Opens the package, as a user would.</summary>
            public mainForm Open()
            {
                var form = new mainForm();
                form.Show();
                form.pathBox.Text = package;
                form.openButton.PerformClick();
                Assert.Equal(Constant.cGUI_STATE_SEARCH, form.guiState);
                return form;
            }

            /// <summary>Opens the package and presses Search.</summary>
            public mainForm OpenAndSearch()
            {
                mainForm form = Open();
                form.searchButton.PerformClick();
                Assert.Single(form.deviceListBox.Items);
                return form;
            }

            public void Dispose()
            {
                Device.Dispose();
                Environment.CurrentDirectory = oldDirectory;
                Environment.SetEnvironmentVariable("PNP_DEVICE_LIST", oldList);
                Directory.Delete(dir, true);
                File.Delete(Path.Combine(System.Windows.Forms.Application.UserAppDataPath, ".bk", model + "_"));
            }
        }
    }
}
