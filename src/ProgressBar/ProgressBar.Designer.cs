namespace ProgressBar
{
    partial class ProgressBar
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ProgressBar WriteProgress;
        private System.Windows.Forms.Label LabelWrite;
        private System.Windows.Forms.Label WriteInfo;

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
            this.WriteProgress = new System.Windows.Forms.ProgressBar();
            this.LabelWrite = new System.Windows.Forms.Label();
            this.WriteInfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // WriteProgress
            // 
            this.WriteProgress.Location = new System.Drawing.Point(39, 40);
            this.WriteProgress.Name = "WriteProgress";
            this.WriteProgress.Size = new System.Drawing.Size(558, 42);
            this.WriteProgress.TabIndex = 2;
            // 
            // LabelWrite
            // 
            this.LabelWrite.AutoSize = true;
            this.LabelWrite.Font = new System.Drawing.Font("Segoe UI", 14F);
            this.LabelWrite.Location = new System.Drawing.Point(39, 9);
            this.LabelWrite.Name = "LabelWrite";
            this.LabelWrite.Size = new System.Drawing.Size(58, 25);
            this.LabelWrite.TabIndex = 5;
            this.LabelWrite.Text = "Write";
            // 
            // WriteInfo
            // 
            this.WriteInfo.AutoSize = true;
            this.WriteInfo.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.WriteInfo.Location = new System.Drawing.Point(298, 53);
            this.WriteInfo.Name = "WriteInfo";
            this.WriteInfo.Size = new System.Drawing.Size(17, 19);
            this.WriteInfo.TabIndex = 8;
            this.WriteInfo.Text = "0";
            // 
            // ProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(657, 107);
            this.Controls.Add(this.WriteInfo);
            this.Controls.Add(this.LabelWrite);
            this.Controls.Add(this.WriteProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressBar";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ProgressBar";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
