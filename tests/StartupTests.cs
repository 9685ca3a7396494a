/*
 * Starts the program's windows on an STA thread and checks what they do unprompted: the main
 * window's folders, log, initial state and timer, and the message dialog's buttons and result for
 * each style.
 */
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
                    // Searches every folder under local application data for today's log name and
                    // takes the first match, so the test stops with an index error when no such
                    // log was written.
                    string log = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ComLog_" + DateTime.Now.ToString("yyyyMMdd") + ".log", SearchOption.AllDirectories)[0];
                    Assert.Contains("[NEW]", File.ReadAllText(log));
                    Assert.Equal(Constant.cGUI_STATE_FILE_CHOOSE, form.guiState);
                    Assert.False(form.Controls.Find(Constant.cGUI_GR_UPDATE, true)[0].Visible);
                    // Messages are pumped for up to 3 s so timer ticks can run, and the check
                    // passes once the WAIT timer reports a positive value.
                    Assert.True(Ui.Pump(() => form.cTimer.GetTimerValue(E_TIMER_ID.WAIT) > 0, 3000));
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
                    // er_InvalidPackageFile shows as 0x10, two uppercase hex digits after the
                    // fixed prefix.
                    Assert.Equal("Error code : 0x10", form.codeLabel.Text);
                    // Only style 0 hides Cancel, so styles 2 and 3 offer both buttons.
                    Assert.Equal(style != 0, form.cancelButton.Visible);
                    (pressOk ? form.okButton : form.cancelButton).PerformClick();
                    Assert.Equal(expected, form.DialogResult);
                }
            });
        }
    }
}
