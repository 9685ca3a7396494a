namespace Sony.PelraVia.DWX.Updater
{
    partial class messageForm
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
            this.layoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.messageLabel = new System.Windows.Forms.Label();
            this.codeLabel = new System.Windows.Forms.Label();
            this.buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.layoutPanel.SuspendLayout();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // layoutPanel
            //
            this.layoutPanel.AutoSize = true;
            this.layoutPanel.ColumnCount = 1;
            this.layoutPanel.Controls.Add(this.messageLabel, 0, 0);
            this.layoutPanel.Controls.Add(this.codeLabel, 0, 1);
            this.layoutPanel.Controls.Add(this.buttonPanel, 0, 2);
            this.layoutPanel.Location = new System.Drawing.Point(12, 12);
            this.layoutPanel.Name = "layoutPanel";
            this.layoutPanel.RowCount = 3;
            //
            // messageLabel
            //
            this.messageLabel.AutoSize = true;
            this.messageLabel.MaximumSize = new System.Drawing.Size(420, 0);
            this.messageLabel.Margin = new System.Windows.Forms.Padding(3, 3, 3, 12);
            this.messageLabel.Name = "messageLabel";
            //
            // codeLabel
            //
            this.codeLabel.AutoSize = true;
            this.codeLabel.Name = "codeLabel";
            this.codeLabel.Visible = false;
            //
            // buttonPanel
            //
            this.buttonPanel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.buttonPanel.AutoSize = true;
            this.buttonPanel.Controls.Add(this.cancelButton);
            this.buttonPanel.Controls.Add(this.okButton);
            this.buttonPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.buttonPanel.Name = "buttonPanel";
            //
            // okButton
            //
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(80, 26);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.button_Click);
            //
            // cancelButton
            //
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(80, 26);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.button_Click);
            //
            // messageForm
            //
            this.AcceptButton = this.okButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(300, 100);
            this.Controls.Add(this.layoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "messageForm";
            this.Padding = new System.Windows.Forms.Padding(12);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.buttonPanel.ResumeLayout(false);
            this.layoutPanel.ResumeLayout(false);
            this.layoutPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TableLayoutPanel layoutPanel;
        internal System.Windows.Forms.Label messageLabel;
        internal System.Windows.Forms.Label codeLabel;
        private System.Windows.Forms.FlowLayoutPanel buttonPanel;
        internal System.Windows.Forms.Button okButton;
        internal System.Windows.Forms.Button cancelButton;
    }
}
