namespace Sony.PelraVia.DWX.Updater
{
    partial class mainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.versionMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.FileChooseGroup = new System.Windows.Forms.GroupBox();
            this.ConfigGroupe = new System.Windows.Forms.GroupBox();
            this.SearchGroup = new System.Windows.Forms.GroupBox();
            this.SearchGroup_Manual = new System.Windows.Forms.GroupBox();
            this.VerCheckGroup = new System.Windows.Forms.GroupBox();
            this.DeviceListGroup = new System.Windows.Forms.GroupBox();
            this.UpdateGroup = new System.Windows.Forms.GroupBox();
            this.pathBox = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.openButton = new System.Windows.Forms.Button();
            this.configLabel = new System.Windows.Forms.Label();
            this.autoIpRadio = new System.Windows.Forms.RadioButton();
            this.manualIpRadio = new System.Windows.Forms.RadioButton();
            this.searchButton = new System.Windows.Forms.Button();
            this.ipComboBox = new System.Windows.Forms.ComboBox();
            this.verCheckButton = new System.Windows.Forms.Button();
            this.versionLabel = new System.Windows.Forms.Label();
            this.deviceListBox = new System.Windows.Forms.CheckedListBox();
            this.targetListView = new System.Windows.Forms.ListView();
            this.portColumn = new System.Windows.Forms.ColumnHeader();
            this.serialColumn = new System.Windows.Forms.ColumnHeader();
            this.versionColumn = new System.Windows.Forms.ColumnHeader();
            this.stateColumn = new System.Windows.Forms.ColumnHeader();
            this.updateButton = new System.Windows.Forms.Button();
            this.updateProgressBar = new System.Windows.Forms.ProgressBar();
            this.messageLabel2 = new System.Windows.Forms.Label();
            this.messageLabel3 = new System.Windows.Forms.Label();
            this.TimComportWait = new System.Windows.Forms.Timer(this.components);
            this.TimTimeout = new System.Windows.Forms.Timer(this.components);
            this.TimWaitForEthernet = new System.Windows.Forms.Timer(this.components);
            this.TimUDPBroadcastSend = new System.Windows.Forms.Timer(this.components);
            this.TimWait = new System.Windows.Forms.Timer(this.components);
            this.serialPort = new PolledSerialPort(this.components);
            this.menuStrip.SuspendLayout();
            this.FileChooseGroup.SuspendLayout();
            this.ConfigGroupe.SuspendLayout();
            this.SearchGroup.SuspendLayout();
            this.SearchGroup_Manual.SuspendLayout();
            this.VerCheckGroup.SuspendLayout();
            this.DeviceListGroup.SuspendLayout();
            this.UpdateGroup.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.versionMenuItem });
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(640, 24);
            //
            // versionMenuItem
            //
            this.versionMenuItem.Name = "versionMenuItem";
            this.versionMenuItem.Text = "Version";
            this.versionMenuItem.Click += new System.EventHandler(this.versionMenuItem_Click);
            //
            // FileChooseGroup
            //
            this.FileChooseGroup.Controls.Add(this.pathBox);
            this.FileChooseGroup.Controls.Add(this.browseButton);
            this.FileChooseGroup.Controls.Add(this.openButton);
            this.FileChooseGroup.Location = new System.Drawing.Point(12, 30);
            this.FileChooseGroup.Name = "FileChooseGroup";
            this.FileChooseGroup.Size = new System.Drawing.Size(616, 56);
            this.FileChooseGroup.Text = "Package file";
            //
            // pathBox
            //
            this.pathBox.Location = new System.Drawing.Point(10, 22);
            this.pathBox.Name = "pathBox";
            this.pathBox.Size = new System.Drawing.Size(420, 23);
            //
            // browseButton
            //
            this.browseButton.Location = new System.Drawing.Point(440, 20);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(80, 26);
            this.browseButton.Text = "Browse...";
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            //
            // openButton
            //
            this.openButton.Location = new System.Drawing.Point(526, 20);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(80, 26);
            this.openButton.Text = "Open";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            //
            // ConfigGroupe
            //
            this.ConfigGroupe.Controls.Add(this.configLabel);
            this.ConfigGroupe.Location = new System.Drawing.Point(12, 92);
            this.ConfigGroupe.Name = "ConfigGroupe";
            this.ConfigGroupe.Size = new System.Drawing.Size(616, 74);
            this.ConfigGroupe.Text = "Package";
            //
            // configLabel
            //
            this.configLabel.Location = new System.Drawing.Point(10, 20);
            this.configLabel.Name = "configLabel";
            this.configLabel.Size = new System.Drawing.Size(596, 48);
            this.configLabel.Text = "";
            //
            // SearchGroup
            //
            this.SearchGroup.Controls.Add(this.autoIpRadio);
            this.SearchGroup.Controls.Add(this.manualIpRadio);
            this.SearchGroup.Controls.Add(this.searchButton);
            this.SearchGroup.Location = new System.Drawing.Point(12, 172);
            this.SearchGroup.Name = "SearchGroup";
            this.SearchGroup.Size = new System.Drawing.Size(300, 56);
            this.SearchGroup.Text = "Search";
            //
            // autoIpRadio
            //
            this.autoIpRadio.Location = new System.Drawing.Point(10, 24);
            this.autoIpRadio.Name = "autoIpRadio";
            this.autoIpRadio.Size = new System.Drawing.Size(70, 20);
            this.autoIpRadio.Text = "Auto";
            this.autoIpRadio.Checked = true;
            this.autoIpRadio.CheckedChanged += new System.EventHandler(this.ipMode_CheckedChanged);
            //
            // manualIpRadio
            //
            this.manualIpRadio.Location = new System.Drawing.Point(86, 24);
            this.manualIpRadio.Name = "manualIpRadio";
            this.manualIpRadio.Size = new System.Drawing.Size(80, 20);
            this.manualIpRadio.Text = "Manual";
            this.manualIpRadio.CheckedChanged += new System.EventHandler(this.ipMode_CheckedChanged);
            //
            // searchButton
            //
            this.searchButton.Location = new System.Drawing.Point(210, 20);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(80, 26);
            this.searchButton.Text = "Search";
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            //
            // SearchGroup_Manual
            //
            this.SearchGroup_Manual.Controls.Add(this.ipComboBox);
            this.SearchGroup_Manual.Location = new System.Drawing.Point(318, 172);
            this.SearchGroup_Manual.Name = "SearchGroup_Manual";
            this.SearchGroup_Manual.Size = new System.Drawing.Size(160, 56);
            this.SearchGroup_Manual.Text = "IP address";
            //
            // ipComboBox
            //
            this.ipComboBox.Location = new System.Drawing.Point(10, 22);
            this.ipComboBox.Name = "ipComboBox";
            this.ipComboBox.Size = new System.Drawing.Size(140, 23);
            //
            // VerCheckGroup
            //
            this.VerCheckGroup.Controls.Add(this.verCheckButton);
            this.VerCheckGroup.Controls.Add(this.versionLabel);
            this.VerCheckGroup.Location = new System.Drawing.Point(484, 172);
            this.VerCheckGroup.Name = "VerCheckGroup";
            this.VerCheckGroup.Size = new System.Drawing.Size(144, 56);
            this.VerCheckGroup.Text = "Check";
            //
            // verCheckButton
            //
            this.verCheckButton.Location = new System.Drawing.Point(8, 20);
            this.verCheckButton.Name = "verCheckButton";
            this.verCheckButton.Size = new System.Drawing.Size(60, 26);
            this.verCheckButton.Text = "Check";
            this.verCheckButton.Click += new System.EventHandler(this.verCheckButton_Click);
            //
            // versionLabel
            //
            this.versionLabel.Location = new System.Drawing.Point(74, 26);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(64, 20);
            this.versionLabel.Text = "";
            //
            // DeviceListGroup
            //
            this.DeviceListGroup.Controls.Add(this.deviceListBox);
            this.DeviceListGroup.Location = new System.Drawing.Point(12, 234);
            this.DeviceListGroup.Name = "DeviceListGroup";
            this.DeviceListGroup.Size = new System.Drawing.Size(616, 130);
            this.DeviceListGroup.Text = "Devices";
            //
            // deviceListBox
            //
            this.deviceListBox.Location = new System.Drawing.Point(10, 20);
            this.deviceListBox.Name = "deviceListBox";
            this.deviceListBox.Size = new System.Drawing.Size(596, 100);
            this.deviceListBox.CheckOnClick = true;
            this.deviceListBox.FormattingEnabled = true;
            //
            // UpdateGroup
            //
            this.UpdateGroup.Controls.Add(this.targetListView);
            this.UpdateGroup.Controls.Add(this.updateButton);
            this.UpdateGroup.Controls.Add(this.updateProgressBar);
            this.UpdateGroup.Controls.Add(this.messageLabel2);
            this.UpdateGroup.Controls.Add(this.messageLabel3);
            this.UpdateGroup.Location = new System.Drawing.Point(12, 370);
            this.UpdateGroup.Name = "UpdateGroup";
            this.UpdateGroup.Size = new System.Drawing.Size(616, 258);
            this.UpdateGroup.Text = "Update";
            //
            // targetListView
            //
            this.targetListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.portColumn, this.serialColumn, this.versionColumn, this.stateColumn });
            this.targetListView.FullRowSelect = true;
            this.targetListView.Location = new System.Drawing.Point(10, 20);
            this.targetListView.Name = "targetListView";
            this.targetListView.Size = new System.Drawing.Size(596, 110);
            this.targetListView.View = System.Windows.Forms.View.Details;
            //
            // portColumn
            //
            this.portColumn.Text = "Port / IP";
            this.portColumn.Width = 200;
            //
            // serialColumn
            //
            this.serialColumn.Text = "S/N";
            this.serialColumn.Width = 120;
            //
            // versionColumn
            //
            this.versionColumn.Text = "Version";
            this.versionColumn.Width = 120;
            //
            // stateColumn
            //
            this.stateColumn.Text = "State";
            this.stateColumn.Width = 120;
            //
            // updateButton
            //
            this.updateButton.Location = new System.Drawing.Point(526, 136);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(80, 26);
            this.updateButton.Text = "Update";
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            //
            // updateProgressBar
            //
            this.updateProgressBar.Location = new System.Drawing.Point(10, 138);
            this.updateProgressBar.Name = "updateProgressBar";
            this.updateProgressBar.Size = new System.Drawing.Size(506, 22);
            this.updateProgressBar.Visible = false;
            //
            // messageLabel2
            //
            this.messageLabel2.Location = new System.Drawing.Point(10, 166);
            this.messageLabel2.Name = "messageLabel2";
            this.messageLabel2.Size = new System.Drawing.Size(596, 44);
            this.messageLabel2.Text = "";
            //
            // messageLabel3
            //
            this.messageLabel3.Location = new System.Drawing.Point(10, 212);
            this.messageLabel3.Name = "messageLabel3";
            this.messageLabel3.Size = new System.Drawing.Size(596, 40);
            this.messageLabel3.Text = "";
            //
            // TimComportWait
            //
            this.TimComportWait.Interval = 500;
            this.TimComportWait.Tick += new System.EventHandler(this.TimComportWait_Tick);
            //
            // TimTimeout
            //
            this.TimTimeout.Interval = 10000;
            this.TimTimeout.Tick += new System.EventHandler(this.TimTimeout_Tick);
            //
            // TimWaitForEthernet
            //
            this.TimWaitForEthernet.Interval = 1000;
            this.TimWaitForEthernet.Tick += new System.EventHandler(this.TimWaitForEthernet_Tick);
            //
            // TimUDPBroadcastSend
            //
            this.TimUDPBroadcastSend.Interval = 100;
            this.TimUDPBroadcastSend.Tick += new System.EventHandler(this.TimUDPBroadcastSend_Tick);
            //
            // TimWait
            //
            this.TimWait.Interval = 1000;
            this.TimWait.Tick += new System.EventHandler(this.TimWait_Tick);
            //
            // serialPort
            //
            this.serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort_DataReceived);
            this.serialPort.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.serialPort_ErrorReceived);
            //
            // mainForm
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 640);
            this.Controls.Add(this.FileChooseGroup);
            this.Controls.Add(this.ConfigGroupe);
            this.Controls.Add(this.SearchGroup);
            this.Controls.Add(this.SearchGroup_Manual);
            this.Controls.Add(this.VerCheckGroup);
            this.Controls.Add(this.DeviceListGroup);
            this.Controls.Add(this.UpdateGroup);
            this.Controls.Add(this.menuStrip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.menuStrip;
            this.MaximizeBox = false;
            this.Name = "mainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.mainForm_FormClosing);
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.menuStrip.ResumeLayout(false);
            this.FileChooseGroup.ResumeLayout(false);
            this.ConfigGroupe.ResumeLayout(false);
            this.SearchGroup.ResumeLayout(false);
            this.SearchGroup_Manual.ResumeLayout(false);
            this.VerCheckGroup.ResumeLayout(false);
            this.DeviceListGroup.ResumeLayout(false);
            this.UpdateGroup.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal System.Windows.Forms.MenuStrip menuStrip;
        internal System.Windows.Forms.ToolStripMenuItem versionMenuItem;
        internal System.Windows.Forms.GroupBox FileChooseGroup;
        internal System.Windows.Forms.GroupBox ConfigGroupe;
        internal System.Windows.Forms.GroupBox SearchGroup;
        internal System.Windows.Forms.GroupBox SearchGroup_Manual;
        internal System.Windows.Forms.GroupBox VerCheckGroup;
        internal System.Windows.Forms.GroupBox DeviceListGroup;
        internal System.Windows.Forms.GroupBox UpdateGroup;
        internal System.Windows.Forms.TextBox pathBox;
        internal System.Windows.Forms.Button browseButton;
        internal System.Windows.Forms.Button openButton;
        internal System.Windows.Forms.Label configLabel;
        internal System.Windows.Forms.RadioButton autoIpRadio;
        internal System.Windows.Forms.RadioButton manualIpRadio;
        internal System.Windows.Forms.Button searchButton;
        internal System.Windows.Forms.ComboBox ipComboBox;
        internal System.Windows.Forms.Button verCheckButton;
        internal System.Windows.Forms.Label versionLabel;
        internal System.Windows.Forms.CheckedListBox deviceListBox;
        internal System.Windows.Forms.ListView targetListView;
        internal System.Windows.Forms.ColumnHeader portColumn;
        internal System.Windows.Forms.ColumnHeader serialColumn;
        internal System.Windows.Forms.ColumnHeader versionColumn;
        internal System.Windows.Forms.ColumnHeader stateColumn;
        internal System.Windows.Forms.Button updateButton;
        internal System.Windows.Forms.ProgressBar updateProgressBar;
        internal System.Windows.Forms.Label messageLabel2;
        internal System.Windows.Forms.Label messageLabel3;
        internal System.Windows.Forms.Timer TimComportWait;
        internal System.Windows.Forms.Timer TimTimeout;
        internal System.Windows.Forms.Timer TimWaitForEthernet;
        internal System.Windows.Forms.Timer TimUDPBroadcastSend;
        internal System.Windows.Forms.Timer TimWait;
        internal PolledSerialPort serialPort;
    }
}
