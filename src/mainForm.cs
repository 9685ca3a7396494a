/*
 * Main window that moves the user through choose, open, search, update and result states, recorded
 * in guiState and applied by SetGuiState. Opening a package loads config, fills the IP history
 * and, if a backup of an earlier run can be read, goes straight to catch-up with those targets.
 * Search or Check fills deviceList in step with deviceListBox. Update then works through the
 * chosen targets one at a time, records a backup and shows complete or fail. BeginJob and EndJob
 * bracket each long job, and while busy is set the buttons are disabled and closing is refused.
 * Timer ticks are passed to CTimer, and serial bytes are copied into GVar on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater.UWP;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// メインフォーム。各ボタンの処理を CButton / CErrorJob に渡します。
    /// </summary>
    public partial class mainForm : Form
    {
        internal CButton cButton;
        private CErrorJob cErrorJob = new CErrorJob();
        private CFile cFile = new CFile();
        internal CTimer cTimer;
        private CProgressBar cProgressBar;
        private CSerialPort cSerialPort;

        internal DWXConfigurations config;
        internal string filePath = "";
        internal DeviceInfo[] deviceList = new DeviceInfo[0];   // deviceListBox.Items と同じ並び
        internal DeviceInfo[] targets = new DeviceInfo[0];      // アップデート対象
        /// <summary>
        /// The last state given to SetGuiState; EndJob and the IP-mode radios apply it again to
        /// refresh the controls.
        /// </summary>
        internal ushort guiState;
        /// <summary>
        /// True between BeginJob and EndJob; FormClosing cancels while it is set, and SetGuiState
        /// disables buttons from it.
        /// </summary>
        private bool busy;

        public mainForm()
        {
            // Runs before the helper objects are built, so every control exists when they are
            // created with this form.
            InitializeComponent();
            cButton = new CButton(this);
            cTimer = new CTimer(this);
            cProgressBar = new CProgressBar(this);
            cSerialPort = new CSerialPort(this);
        }

        private bool IsEthernet
        {
            get { return config.connectType == Constant.cTARGET_ETHERNET_CONNECT; }
        }

        private bool IsUwp
        {
            // True for either of the two device types, UTX or URX; these take the UWPComm path in
            // search and their own error display in update.
            get { return config.deviceType == Constant.cKIND_MODEL_UTX || config.deviceType == Constant.cKIND_MODEL_URX; }
        }

        private void mainForm_Load(object sender, EventArgs e)
        {
            // The log level is read before the log file is started, so the first log line already
            // follows it.
            GVar.LogMode = ReadLogType(Path.Combine(Application.StartupPath, "tagSetting.ini"));
            cTimer.InitTimer();
            // The directory step runs before old logs are pruned and the new log file is written.
            cFile.MakeDirectory();
            cFile.DeleteLogFile(CSub.LogRetentionPeriod);
            CSub.subCommunicationLogWrite(Constant.LOG_TYPE.MAKE_NEW_FILE, Properties.Resources.STR_APP_NAME + " " + Application.ProductVersion);
            menuStrip.Renderer = new ToolStripProfessionalRenderer(new DWXUpdaterToolStrip());
            Text = Properties.Resources.STR_APP_NAME;
            SetGuiState(Constant.cGUI_STATE_FILE_CHOOSE);
        }

        /// <summary>
        /// tagSetting.ini の logType (0:なし 1:通常 2:詳細) を読みます。ファイルがなければ通常。
        /// </summary>
        private static short ReadLogType(string iniPath)
        {
            // Lines are split on '=', and only lines with exactly two parts and the key logType
            // count, so a later match overrides an earlier one. For example, "logType = 2" gives
            // 2, and "logType=1=2" is ignored. A value that does not parse sets logType to 0,
            // because TryParse writes 0 on failure.
            short logType = (short)CLog.LOG_TYPE_DEFINE.NORMAL;
            if (File.Exists(iniPath))
            {
                foreach (string line in File.ReadAllLines(iniPath))
                {
                    string[] pair = line.Split('=');
                    if (pair.Length == 2 && pair[0].Trim() == "logType")
                    {
                        short.TryParse(pair[1].Trim(), out logType);
                    }
                }
            }
            return logType;
        }

        private void mainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a job runs; the port is closed only when closing goes
            // ahead.
            e.Cancel = busy;
            if (!busy)
            {
                cSerialPort.PortClose();
            }
        }

        #region Timer / SerialPort
        /// <summary>
        /// A one-shot timer: the CTimer job runs first, then the timer is stopped.
        /// </summary>
        private void TimComportWait_Tick(object sender, EventArgs e)
        {
            cTimer.JobTimer(E_TIMER_ID.COM_PORT_WAIT);
            cTimer.StopTimer(E_TIMER_ID.COM_PORT_WAIT);
        }

        private void TimTimeout_Tick(object sender, EventArgs e)
        {
            // After the timer is stopped, the status changes to timeout only if no reply or error
            // has changed it from waiting in the meantime.
            cTimer.JobTimer(E_TIMER_ID.TIMEOUT);
            cTimer.StopTimer(E_TIMER_ID.TIMEOUT);
            if (GVar.ComStatus == (int)Constant.COM_STATUS.COM_WAIT)
            {
                GVar.ComStatus = (int)Constant.COM_STATUS.COM_TIMEOUT;
            }
        }

        private void TimWait_Tick(object sender, EventArgs e)
        {
            // Not stopped here, so this timer and the two below keep firing while enabled, at the
            // Designer intervals of 1000, 1000 and 100 ms.
            cTimer.JobTimer(E_TIMER_ID.WAIT);
        }

        private void TimWaitForEthernet_Tick(object sender, EventArgs e)
        {
            cTimer.JobTimer(E_TIMER_ID.WAIT_FOR_ETHER);
        }

        private void TimUDPBroadcastSend_Tick(object sender, EventArgs e)
        {
            cTimer.JobTimer(E_TIMER_ID.UDP_BC_SEND);
        }

        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // 受信イベントは別スレッドで来るため、UI スレッドで受信バッファに移す
            BeginInvoke(new MethodInvoker(DrainSerialPort));
        }

        private void serialPort_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
        {
            // SerialPort raises this on a worker thread, and it writes GVar.ComStatus directly;
            // error kinds not listed leave the status unchanged.
            switch (e.EventType)
            {
                case System.IO.Ports.SerialError.RXParity:
                    GVar.ComStatus = Constant.cSTATUS_PARITY_ERROR;
                    break;
                case System.IO.Ports.SerialError.Frame:
                    GVar.ComStatus = Constant.cSTATUS_FRAMING_ERROR;
                    break;
                case System.IO.Ports.SerialError.TXFull:
                    GVar.ComStatus = Constant.cSTATUS_TX_FULL_ERROR;
                    break;
                case System.IO.Ports.SerialError.RXOver:
                    GVar.ComStatus = Constant.cSTATUS_RX_OVER_ERROR;
                    break;
                case System.IO.Ports.SerialError.Overrun:
                    GVar.ComStatus = Constant.cSTATUS_OVERRUN_ERROR;
                    break;
            }
        }

        private void DrainSerialPort()
        {
            try
            {
                // Copies one byte at a time until the port is closed, has nothing left, or
                // RxBuffer is full; bytes beyond a full buffer stay unread in the port.
                while (serialPort.IsOpen && serialPort.BytesToRead > 0 && GVar.RxReceivedIndex < GVar.RxBuffer.Length)
                {
                    GVar.RxBuffer[GVar.RxReceivedIndex++] = (byte)serialPort.ReadByte();
                }
            }
            catch (Exception)
            {
                // ポートが閉じられた
            }
        }
        #endregion

        #region File
        private void browseButton_Click(object sender, EventArgs e)
        {
            string path = pathBox.Text;
            // The box is changed only when BrowseButtonJob returns true.
            if (cButton.BrowseButtonJob(ref path))
            {
                pathBox.Text = path;
            }
        }

        private void openButton_Click(object sender, EventArgs e)
        {
            string path = pathBox.Text.Trim();
            DWXConfigurations newConfig = new DWXConfigurations();
            errCode err = errCode.noError;
            // Checks run in order: a rooted path, an existing file, then the package job; a job
            // that fails without setting err gets er_InvalidPackageFile.
            if (!Path.IsPathRooted(path))
            {
                err = errCode.er_RelativeFilePathError;
            }
            else if (!File.Exists(path))
            {
                err = errCode.er_FileNotFound;
            }
            else if (!cButton.OpenButtonJob(path, ref newConfig, ref err) && err == errCode.noError)
            {
                err = errCode.er_InvalidPackageFile;
            }
            if (err != errCode.noError)
            {
                // On error, the earlier config and filePath are kept, but the window goes back to
                // the file-choose state.
                SetGuiState(Constant.cGUI_STATE_FILE_CHOOSE);
                ShowError(err, false);
                return;
            }

            config = newConfig;
            filePath = path;
            configLabel.Text = config.deviceName + Environment.NewLine
                + (IsEthernet ? Constant.cCONNECT_PARAM_ETHER : Constant.cCONNECT_PARAM_USB) + Environment.NewLine
                + "Version " + config.version;
            deviceListBox.Items.Clear();
            deviceList = new DeviceInfo[0];
            targets = new DeviceInfo[0];
            // A fresh IPInformation lets the next Check look up the network card again when its
            // ipAddr is null.
            GVar.sIpInfo = new IPInformation();

            ipComboBox.Items.Clear();
            History[] histories = null;
            if (IsEthernet && cFile.ReadHistoryFile(ref histories, config))
            {
                // History IPs apply only to Ethernet packages; empty entries are dropped and
                // duplicates are removed, keeping the first-seen order.
                ipComboBox.Items.AddRange(histories.Select(h => h.ipAddress).Where(ip => !string.IsNullOrEmpty(ip)).Distinct().ToArray());
            }

            ushort state = Constant.cGUI_STATE_SEARCH;
            DeviceInfo[] backup = null;
            try
            {
                // A readable backup becomes the target list and selects catch-up, which hides
                // searching so that Update reuses those targets.
                if (cErrorJob.ReadBackup(ref backup, config))
                {
                    targets = backup;
                    state = Constant.cGUI_STATE_CATCHUP;
                }
            }
            catch (DWXUpdaterException)
            {
                // 読めないバックアップは使わない
            }
            RefreshTargetList();
            SetGuiState(state);
        }
        #endregion

        #region Search
        private void ipMode_CheckedChanged(object sender, EventArgs e)
        {
            // Reapplies the current state so the manual IP and Check groups follow the radio;
            // switching fires this for both radios.
            SetGuiState(guiState);
        }

        private void searchButton_Click(object sender, EventArgs e)
        {
            errCode err = errCode.noError;
            bool ok = false;
            BeginJob();
            deviceListBox.Items.Clear();
            try
            {
                if (IsUwp)
                {
                    // アップデートで破棄されるため、検索のたびに作り直す
                    if (UWPComm.GetInstance() != null)
                    {
                        UWPComm.GetInstance().Dispose();
                    }
                    UWPComm.GetInstance(this, config).CheckPackageFolder();
                }
                ok = cButton.SearchButtonJob(ref deviceList, config, ref err);
            }
            catch (Exception)
            {
                ok = false;
            }
            finally
            {
                // Runs even after an exception, so the progress bar is reset and the buttons come
                // back.
                cProgressBar.InitProgressBar();
                cProgressBar.PutProgressBarMsg("");
                EndJob();
            }
            if (!ok)
            {
                deviceList = new DeviceInfo[0];
                deviceListBox.Items.Clear();
                // UWP 機種の検索も見つからないときは自分でメッセージを出さないため、ここで表示する
                ShowError(err == errCode.noError ? errCode.er_DeviceNotFound : err, false);
            }
        }

        private void verCheckButton_Click(object sender, EventArgs e)
        {
            errCode err = errCode.noError;
            string ipText = "";
            string version = "";
            byte modelCode = 0;
            versionLabel.Text = "";
            BeginJob();
            try
            {
                // A DWXUpdaterException thrown in this block only jumps to the catch; any
                // exception that leaves err unset ends as er_IllegalIpAddress.
                if (!CSub.CheckIPAddress(ipComboBox.Text, ref ipText, ref err))
                {
                    throw new DWXUpdaterException();
                }
                IPAddress ip = IPAddress.Parse(ipText);
                if (GVar.sIpInfo.ipAddr == null)
                {
                    // Without a prior search there is no card information, so it is filled from
                    // the card whose network contains the address.
                    FillIpInfo(ip);
                }
                if (!cButton.CheckIpArea(ip))
                {
                    err = errCode.er_OutSideLocalArea;
                }
                else if (!cButton.GetDirectIpVersion(ip, ref version, ref modelCode, config, ref err))
                {
                    throw new DWXUpdaterException();
                }
                else if (modelCode != config.modelCode)
                {
                    err = errCode.er_IllegalDevice;
                }
                else
                {
                    DeviceInfo device = new DeviceInfo();
                    device.Initialize();
                    device.ipAddress = ip;
                    device.version = version;
                    // The device is added to deviceList and, checked, to deviceListBox together,
                    // so list index i still names deviceList[i], which updateButton relies on.
                    Array.Resize(ref deviceList, deviceList.Length + 1);
                    deviceList[deviceList.Length - 1] = device;
                    deviceListBox.Items.Add(ip + "\t: S/N " + device.serialNum + " : " + version, true);
                    versionLabel.Text = version;
                }
            }
            catch (Exception)
            {
                if (err == errCode.noError)
                {
                    err = errCode.er_IllegalIpAddress;
                }
            }
            finally
            {
                EndJob();
            }
            if (err != errCode.noError)
            {
                ShowError(err, false);
            }
        }

        /// <summary>
        /// 検索をせずに Check する場合、アドレスが属するネットワークカードの情報を使います。
        /// </summary>
        private void FillIpInfo(IPAddress ip)
        {
            IPInformation[] ipInfo = new IPInformation[1];
            CEthernet ether = new CEthernet(this);
            // Each card found is placed in GVar.sIpInfo before CheckIpArea is asked, and the first
            // one it accepts stays there; if none is accepted, an empty IPInformation replaces it.
            if (ether.GetNetworkInterface(ref ipInfo) > 0)
            {
                foreach (IPInformation info in ipInfo)
                {
                    GVar.sIpInfo = info;
                    if (cButton.CheckIpArea(ip))
                    {
                        return;
                    }
                }
            }
            GVar.sIpInfo = new IPInformation();
        }
        #endregion

        #region Update
        private void updateButton_Click(object sender, EventArgs e)
        {
            if (guiState != Constant.cGUI_STATE_CATCHUP)
            {
                // Outside catch-up, the checked rows are mapped through their indices into
                // deviceList; in catch-up, the targets from the backup are used as they are.
                targets = deviceListBox.CheckedIndices.Cast<int>().Select(i => deviceList[i]).ToArray();
            }
            if (targets.Length == 0)
            {
                // With no targets the click does nothing and shows no message.
                return;
            }
            foreach (DeviceInfo target in targets)
            {
                // Every target's version is checked before anything is written, so one failure
                // stops the whole update before it starts.
                if (!cButton.VersionCheckJob(target.version, config.version))
                {
                    ShowError(errCode.er_OldPackageFile, false);
                    return;
                }
            }

            errCode err = errCode.noError;
            SetGuiState(Constant.cGUI_STATE_UPDATE);
            BeginJob();
            cProgressBar.ControlVisibleProgressBar(true);
            cProgressBar.SetProgressBarMaximum(100);
            messageLabel3.Visible = true;
            try
            {
                if (IsEthernet)
                {
                    // Ethernet targets first get their serial numbers, which the list shows.
                    cButton.GetSerialJob(config, ref targets, ref err);
                }
                for (int i = 0; i < targets.Length; i++)
                {
                    // All targets are marked not updated first, so any left after a Cancel keep
                    // that state and make the result fail.
                    targets[i].state = Constant.cDEVICE_STATE_NOT_UPDATED;
                }
                for (int i = 0; i < targets.Length; i++)
                {
                    targets[i].state = Constant.cDEVICE_STATE_UPDATING;
                    RefreshTargetList();
                    // ErrMsg and err are cleared for each target so a previous failure's message
                    // does not carry over.
                    GVar.ErrMsg = "";
                    err = errCode.noError;
                    bool ok;
                    try
                    {
                        ok = cButton.UpdateButtonJob(targets[i], filePath, config, ref err);
                    }
                    catch (Exception)
                    {
                        // An exception counts as a failure, and er_InvalidPackageFile is used if
                        // no error code was set.
                        ok = false;
                        if (err == errCode.noError)
                        {
                            err = errCode.er_InvalidPackageFile;
                        }
                    }
                    targets[i].state = ok ? Constant.cDEVICE_STATE_COMPLETE : Constant.cDEVICE_STATE_FAILED;
                    RefreshTargetList();
                    // UWP 機種は通信エラーのメッセージを自分で表示する
                    if (!ok && !(IsUwp && err == errCode.er_CommunicationError))
                    {
                        Cursor = Cursors.Default;
                        // Cancel stops the loop; OK goes on to the next target. The cursor is set
                        // to default only while the dialog is open.
                        if (ShowError(err, true) != DialogResult.OK)
                        {
                            break;
                        }
                        Cursor = Cursors.WaitCursor;
                    }
                }

                DeviceInfo[] backup = null;
                try
                {
                    // An existing backup is reloaded and updated with these results; otherwise, or
                    // if reloading throws, a new one is made from targets.
                    if (cErrorJob.ReloadBackup(ref backup, config))
                    {
                        cErrorJob.UpdateBackup(ref backup, targets, config);
                    }
                    else
                    {
                        cErrorJob.MakeBackup(targets, config);
                    }
                }
                catch (DWXUpdaterException)
                {
                    cErrorJob.MakeBackup(targets, config);
                }
            }
            finally
            {
                cProgressBar.InitProgressBar();
                EndJob();
            }
            // Complete only when every target is complete; a failed or skipped target gives the
            // fail state.
            SetGuiState(targets.All(t => t.state == Constant.cDEVICE_STATE_COMPLETE) ? Constant.cGUI_STATE_COMPLETE : Constant.cGUI_STATE_FAIL);
        }

        private void RefreshTargetList()
        {
            // Rebuilds every row from targets; the first column shows the IP address for Ethernet
            // and the COM port otherwise.
            targetListView.Items.Clear();
            foreach (DeviceInfo target in targets)
            {
                string port = IsEthernet ? Convert.ToString(target.ipAddress) : target.comPort;
                targetListView.Items.Add(new ListViewItem(new string[] { port, target.serialNum, target.version, target.state }));
            }
            // The update loop runs on the UI thread without pumping messages, so the list is
            // repainted at once.
            targetListView.Refresh();
        }
        #endregion

        private void versionMenuItem_Click(object sender, EventArgs e)
        {
            // The using block disposes the dialog once it closes.
            using (messageForm version = new messageForm(Constant.cMESSAGE_STYLE_VERSION_INFO))
            {
                version.ShowDialog(this);
            }
        }

        /// <summary>
        /// エラーメッセージを表示します。okCancel では処理中のメッセージ (GVar.ErrMsg) を優先します。
        /// </summary>
        private DialogResult ShowError(errCode err, bool okCancel)
        {
            // An OK-only dialog always rebuilds the message from err, while an OK/Cancel dialog
            // keeps a message set during the job; if the result is still empty, the general update
            // message is used.
            if (!okCancel || GVar.ErrMsg == "")
            {
                GVar.ErrMsg = CSub.MakeErrorMessage(err);
            }
            if (GVar.ErrMsg == "")
            {
                GVar.ErrMsg = Properties.Resources.ERROR_MSG_UPDATE;
            }
            // Only the OK/Cancel result is used by a caller, to decide whether the update
            // continues.
            return okCancel ? cErrorJob.ErrorDialog(err) : cErrorJob.ErrorDialog_OK(err);
        }

        private void BeginJob()
        {
            busy = true;
            Cursor = Cursors.WaitCursor;
            // Timers are reset at the start of each job.
            cTimer.InitTimer();
            menuStrip.Enabled = false;
            foreach (Button button in new Button[] { browseButton, openButton, searchButton, verCheckButton, updateButton })
            {
                button.Enabled = false;
            }
        }

        private void EndJob()
        {
            // busy must be cleared before SetGuiState runs, because the button states are derived
            // from it.
            busy = false;
            Cursor = Cursors.Default;
            menuStrip.Enabled = true;
            SetGuiState(guiState);
        }

        /// <summary>
        /// 画面状態 (Constant.cGUI_STATE_*) に合わせてグループを表示します。
        /// </summary>
        internal void SetGuiState(ushort state)
        {
            guiState = state;
            bool opened = state != Constant.cGUI_STATE_FILE_CHOOSE;
            bool updating = state == Constant.cGUI_STATE_UPDATE;
            bool catchUp = state == Constant.cGUI_STATE_CATCHUP;
            // Manual mode applies only to Ethernet packages whose manualIpRadio.Checked equals
            // cETHER_MANUAL_IP.
            bool manual = IsEthernet && manualIpRadio.Checked == Constant.cETHER_MANUAL_IP;
            // Search, Check and the device list are hidden in file-choose and catch-up; during an
            // update they stay visible but disabled.
            bool searchable = opened && !catchUp;

            ShowGroup(Constant.cGUI_GR_FILE_CHOOSE, true, !updating);
            ShowGroup(Constant.cGUI_GR_FILE_CONFIG, opened, true);
            ShowGroup(Constant.cGUI_GR_SEARCH, searchable, !updating);
            ShowGroup(Constant.cGUI_GR_SEARCH_MANUAL, searchable && manual, !updating);
            ShowGroup(Constant.cGUI_GR_VER_CHECK, searchable && manual, !updating);
            ShowGroup(Constant.cGUI_GR_DEVICELIST, searchable, !updating);
            ShowGroup(Constant.cGUI_GR_UPDATE, opened, true);

            autoIpRadio.Visible = manualIpRadio.Visible = IsEthernet;
            browseButton.Enabled = openButton.Enabled = !busy;
            // In manual mode only Check can add devices, so Search is disabled.
            searchButton.Enabled = !busy && !manual;
            verCheckButton.Enabled = !busy;
            updateButton.Enabled = !busy && !updating;
        }

        private void ShowGroup(string name, bool visible, bool enabled)
        {
            // The name must match a control's Name from the Designer, searched in all nested
            // controls; with no match, indexing [0] throws.
            Control group = Controls.Find(name, true)[0];
            group.Visible = visible;
            group.Enabled = enabled;
        }
    }
}
