namespace Jallavik.Client.GoogleConnector
{
    partial class WaitForBrowserMsgBox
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
            this.ID_CANCEL = new System.Windows.Forms.Button();
            this.infolabel = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // ID_CANCEL
            // 
            this.ID_CANCEL.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ID_CANCEL.Location = new System.Drawing.Point(345, 95);
            this.ID_CANCEL.Name = "ID_CANCEL";
            this.ID_CANCEL.Size = new System.Drawing.Size(75, 23);
            this.ID_CANCEL.TabIndex = 0;
            this.ID_CANCEL.Text = "Cancel";
            this.ID_CANCEL.UseVisualStyleBackColor = true;
            // 
            // infolabel
            // 
            this.infolabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.infolabel.Location = new System.Drawing.Point(12, 9);
            this.infolabel.Name = "infolabel";
            this.infolabel.Size = new System.Drawing.Size(408, 65);
            this.infolabel.TabIndex = 1;
            this.infolabel.Text = "ProCall will now launch your default browser. To allow ProCall to access your Google account you need to log in and authorize the access.";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(50, 77);
            this.progressBar1.MarqueeAnimationSpeed = 50;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(324, 12);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 2;
            // 
            // WaitForBrowserMsgBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.ID_CANCEL;
            this.ClientSize = new System.Drawing.Size(432, 130);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.infolabel);
            this.Controls.Add(this.ID_CANCEL);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitForBrowserMsgBox";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "GoogleConnector";
            this.Shown += new System.EventHandler(this.WaitForBrowserMsgBox_Shown);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Button ID_CANCEL;
        private System.Windows.Forms.Label infolabel;
        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
