namespace CVLauncher
{
    partial class FrmMain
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
            this.LblDesc = new System.Windows.Forms.Label();
            this.PrgBar = new System.Windows.Forms.ProgressBar();
            this.CmdBreak = new System.Windows.Forms.Button();
            this.LblPercent = new System.Windows.Forms.Label();
            this.FldBrows = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // LblDesc
            // 
            this.LblDesc.AutoSize = true;
            this.LblDesc.Location = new System.Drawing.Point(12, 9);
            this.LblDesc.Name = "LblDesc";
            this.LblDesc.Size = new System.Drawing.Size(35, 12);
            this.LblDesc.TabIndex = 0;
            this.LblDesc.Text = "label1";
            // 
            // PrgBar
            // 
            this.PrgBar.Location = new System.Drawing.Point(12, 24);
            this.PrgBar.Name = "PrgBar";
            this.PrgBar.Size = new System.Drawing.Size(354, 23);
            this.PrgBar.TabIndex = 2;
            // 
            // CmdBreak
            // 
            this.CmdBreak.Location = new System.Drawing.Point(296, 68);
            this.CmdBreak.Name = "CmdBreak";
            this.CmdBreak.Size = new System.Drawing.Size(70, 23);
            this.CmdBreak.TabIndex = 3;
            this.CmdBreak.Text = "中止";
            this.CmdBreak.UseVisualStyleBackColor = true;
            this.CmdBreak.Click += new System.EventHandler(this.CmdBreak_Click);
            // 
            // LblPercent
            // 
            this.LblPercent.AutoSize = true;
            this.LblPercent.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.LblPercent.Location = new System.Drawing.Point(331, 50);
            this.LblPercent.Name = "LblPercent";
            this.LblPercent.Size = new System.Drawing.Size(35, 12);
            this.LblPercent.TabIndex = 4;
            this.LblPercent.Text = "label1";
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 103);
            this.Controls.Add(this.LblPercent);
            this.Controls.Add(this.CmdBreak);
            this.Controls.Add(this.PrgBar);
            this.Controls.Add(this.LblDesc);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMain";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "表題";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMain_FormClosing);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.Shown += new System.EventHandler(this.FrmMain_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public System.Windows.Forms.Label LblDesc;
        private System.Windows.Forms.ProgressBar PrgBar;
        private System.Windows.Forms.Button CmdBreak;
        public System.Windows.Forms.Label LblPercent;
        private System.Windows.Forms.FolderBrowserDialog FldBrows;
    }
}
