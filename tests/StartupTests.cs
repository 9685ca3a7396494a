using System;
using System.IO;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        [Fact]
        public void MainWindowLoadsMakesFoldersAndLogAndRunsTimers()
        {
            Ui.Run(() =>
            {
                using (var form = new mainForm())
                {
                    form.Show();
                    Assert.True(Directory.Exists(Path.Combine(Application.UserAppDataPath, ".bk")));
                    Assert.True(Directory.Exists(Path.Combine(Application.UserAppDataPath, ".History")));
                    string log = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ComLog_" + DateTime.Now.ToString("yyyyMMdd") + ".log", SearchOption.AllDirectories)[0];
                    Assert.Contains("[NEW]", File.ReadAllText(log));
                    Assert.Equal(Constant.cGUI_STATE_FILE_CHOOSE, form.guiState);
                    Assert.False(form.Controls.Find(Constant.cGUI_GR_UPDATE, true)[0].Visible);
                    Assert.True(Ui.Pump(() => form.cTimer.GetTimerValue(E_TIMER_ID.WAIT) > 0, 3000));
                }
            });
        }

        [Fact]
        public void LogTypeComesFromTheSettingFileOrIsNormal()
        {
            string ini = Path.GetTempFileName();
            File.WriteAllText(ini, "[Setting]\nlogType=2\n");
            Assert.Equal(2, mainForm.ReadLogType(ini));
            File.Delete(ini);
            Assert.Equal(1, mainForm.ReadLogType(ini));
        }

        [Fact]
        public void TimeoutTickEndsACommandWaitAndStops()
        {
            Ui.Run(() =>
            {
                using (var form = new mainForm())
                {
                    form.Show();
                    form.TimTimeout.Interval = 50;
                    GVar.ComStatus = (int)Constant.COM_STATUS.COM_WAIT;
                    form.cTimer.StartTimer(E_TIMER_ID.TIMEOUT);
                    Assert.True(Ui.Pump(() => GVar.ComStatus == (int)Constant.COM_STATUS.COM_TIMEOUT, 2000));
                    Assert.False(form.TimTimeout.Enabled);
                }
            });
        }

        [Theory]
        [InlineData(0, true, DialogResult.OK)]
        [InlineData(2, true, DialogResult.OK)]
        [InlineData(2, false, DialogResult.Cancel)]
        [InlineData(3, false, DialogResult.Cancel)]
        public void MessageDialogResultPerStyle(short style, bool pressOk, DialogResult expected)
        {
            Ui.Run(() =>
            {
                using (var form = new messageForm(style))
                {
                    form.ErrCode = errCode.er_InvalidPackageFile;
                    form.Show();
                    Assert.Equal("Error code : 0x10", form.codeLabel.Text);
                    Assert.Equal(style != 0, form.cancelButton.Visible);
                    (pressOk ? form.okButton : form.cancelButton).PerformClick();
                    Assert.Equal(expected, form.DialogResult);
                }
            });
        }

        [Fact]
        public void SerialBytesAreDrainedIntoTheReceiveBuffer()
        {
            using (var pty = new Pty())
            {
                Ui.Run(() =>
                {
                    using (var form = new mainForm())
                    {
                        form.Show();
                        var port = new CSerialPort(form);
                        Assert.True(port.PortOpen(pty.A));
                        GVar.RxReceivedIndex = 0;
                        using (var other = new FileStream(pty.B, FileMode.Open, FileAccess.Write))
                        {
                            other.Write(new byte[] { 0x02, 0x41, 0x03 }, 0, 3);
                        }
                        Assert.True(Ui.Pump(() => GVar.RxReceivedIndex >= 3, 3000));
                        Assert.Equal(new byte[] { 0x02, 0x41, 0x03 }, new[] { GVar.RxBuffer[0], GVar.RxBuffer[1], GVar.RxBuffer[2] });
                        port.PortClose();
                    }
                });
            }
        }
    }
}
