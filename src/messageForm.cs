/*
 * Shows a modal message dialog whose buttons, title and text depend on a style code passed to the
 * constructor. Each button carries a tag that the shared click handler turns into the dialog
 * result. Setting ErrCode shows a hex code line unless the value is noError, and AppendSize
 * reserves message height in whole text lines.
 */
using System;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// メッセージ表示フォーム。style は Constant.cMESSAGE_STYLE_* 。
    /// </summary>
    internal partial class messageForm : Form
    {
        public messageForm(short style)
        {
            InitializeComponent();
            okButton.Tag = Constant.cBUTTON_TAG_OK;
            cancelButton.Tag = Constant.cBUTTON_TAG_CANCEL;
            // Only the yes/no style renames the buttons, and the version style fills the title and
            // message itself; unknown styles leave OK alone.
            switch (style)
            {
                case Constant.cMESSAGE_STYLE_YES_NO:
                    okButton.Text = "Yes";
                    cancelButton.Text = "No";
                    break;
                case Constant.cMESSAGE_STYLE_OK_CANCEL:
                case Constant.cMESSAGE_STYLE_ERROR:
                    break;
                case Constant.cMESSAGE_STYLE_VERSION_INFO:
                    cancelButton.Visible = false;
                    Text = Properties.Resources.STR_APP_NAME;
                    messageLabel.Text = Properties.Resources.STR_APP_NAME + Environment.NewLine + "Version " + Application.ProductVersion;
                    break;
                default:
                    cancelButton.Visible = false;
                    break;
            }
            // 閉じるボタンのない OK だけのフォームは、閉じても OK
            ControlBox = cancelButton.Visible;
            // With Cancel hidden, Escape acts as OK, so a one-button dialog never returns Cancel.
            CancelButton = cancelButton.Visible ? cancelButton : okButton;
        }

        public string FormTitle
        {
            get { return Text; }
            set { Text = value; }
        }

        public string FormMessage
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        private errCode errorCode = errCode.noError;
        public errCode ErrCode
        {
            get { return errorCode; }
            set
            {
                errorCode = value;
                // For example, value 5 gives "Error code : 0x05"; X2 pads to at least two hex
                // digits.
                codeLabel.Text = "Error code : 0x" + ((int)value).ToString("X2");
                codeLabel.Visible = value != errCode.noError;
            }
        }

        /// <summary>メッセージの行数 (最大 cMESSAGE_LINE_MAX)</summary>
        public int AppendSize
        {
            get { return messageLabel.MinimumSize.Height / messageLabel.Font.Height; }
            // Height is the line count, capped at cMESSAGE_LINE_MAX, times the font height: with a
            // 15 px font, 3 lines make 45 px. The getter divides it back with integer division.
            set { messageLabel.MinimumSize = new System.Drawing.Size(0, Math.Min(value, Constant.cMESSAGE_LINE_MAX) * messageLabel.Font.Height); }
        }

        private void button_Click(object sender, EventArgs e)
        {
            // Any tag other than the OK tag yields Cancel.
            DialogResult = (string)((Button)sender).Tag == Constant.cBUTTON_TAG_OK ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}
