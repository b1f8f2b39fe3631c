namespace FlasherTwo
{
    partial class RecoveryForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label LabelConnect;
        private System.Windows.Forms.Label LabelBoard;
        private System.Windows.Forms.ComboBox SourceBox;
        private System.Windows.Forms.Button LoadButton;
        private System.Windows.Forms.ListBox FilesList;
        private System.Windows.Forms.Button UpdateFirmwareButton;
        private System.Windows.Forms.Button UpdateBootButton;
        private System.Windows.Forms.Button DeleteButton;
        private System.Windows.Forms.Button WriteButton;
        private System.Windows.Forms.Label LabelStatus;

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
            this.LabelConnect = new System.Windows.Forms.Label();
            this.LabelBoard = new System.Windows.Forms.Label();
            this.SourceBox = new System.Windows.Forms.ComboBox();
            this.LoadButton = new System.Windows.Forms.Button();
            this.FilesList = new System.Windows.Forms.ListBox();
            this.UpdateFirmwareButton = new System.Windows.Forms.Button();
            this.UpdateBootButton = new System.Windows.Forms.Button();
            this.DeleteButton = new System.Windows.Forms.Button();
            this.WriteButton = new System.Windows.Forms.Button();
            this.LabelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LabelConnect
            // 
            this.LabelConnect.AutoSize = true;
            this.LabelConnect.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.LabelConnect.Location = new System.Drawing.Point(12, 9);
            this.LabelConnect.Name = "LabelConnect";
            this.LabelConnect.Size = new System.Drawing.Size(121, 21);
            this.LabelConnect.TabIndex = 0;
            this.LabelConnect.Text = "Не подключено";
            // 
            // LabelBoard
            // 
            this.LabelBoard.AutoSize = true;
            this.LabelBoard.Location = new System.Drawing.Point(12, 38);
            this.LabelBoard.Name = "LabelBoard";
            this.LabelBoard.Size = new System.Drawing.Size(0, 15);
            this.LabelBoard.TabIndex = 1;
            // 
            // SourceBox
            // 
            this.SourceBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SourceBox.Location = new System.Drawing.Point(12, 64);
            this.SourceBox.Name = "SourceBox";
            this.SourceBox.Size = new System.Drawing.Size(180, 23);
            this.SourceBox.TabIndex = 2;
            // 
            // LoadButton
            // 
            this.LoadButton.Location = new System.Drawing.Point(200, 63);
            this.LoadButton.Name = "LoadButton";
            this.LoadButton.Size = new System.Drawing.Size(120, 25);
            this.LoadButton.TabIndex = 3;
            this.LoadButton.Text = "Загрузить";
            this.LoadButton.UseVisualStyleBackColor = true;
            this.LoadButton.Click += new System.EventHandler(this.LoadButton_Click);
            // 
            // FilesList
            // 
            this.FilesList.ItemHeight = 15;
            this.FilesList.Location = new System.Drawing.Point(12, 96);
            this.FilesList.Name = "FilesList";
            this.FilesList.Size = new System.Drawing.Size(636, 124);
            this.FilesList.TabIndex = 4;
            // 
            // UpdateFirmwareButton
            // 
            this.UpdateFirmwareButton.Location = new System.Drawing.Point(12, 228);
            this.UpdateFirmwareButton.Name = "UpdateFirmwareButton";
            this.UpdateFirmwareButton.Size = new System.Drawing.Size(150, 27);
            this.UpdateFirmwareButton.TabIndex = 5;
            this.UpdateFirmwareButton.Text = "Обновить прошивку";
            this.UpdateFirmwareButton.UseVisualStyleBackColor = true;
            this.UpdateFirmwareButton.Click += new System.EventHandler(this.UpdateFirmwareButton_Click);
            // 
            // UpdateBootButton
            // 
            this.UpdateBootButton.Location = new System.Drawing.Point(170, 228);
            this.UpdateBootButton.Name = "UpdateBootButton";
            this.UpdateBootButton.Size = new System.Drawing.Size(150, 27);
            this.UpdateBootButton.TabIndex = 6;
            this.UpdateBootButton.Text = "Обновить загрузчик";
            this.UpdateBootButton.UseVisualStyleBackColor = true;
            this.UpdateBootButton.Click += new System.EventHandler(this.UpdateBootButton_Click);
            // 
            // DeleteButton
            // 
            this.DeleteButton.Location = new System.Drawing.Point(328, 228);
            this.DeleteButton.Name = "DeleteButton";
            this.DeleteButton.Size = new System.Drawing.Size(100, 27);
            this.DeleteButton.TabIndex = 7;
            this.DeleteButton.Text = "Удалить";
            this.DeleteButton.UseVisualStyleBackColor = true;
            this.DeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
            // 
            // WriteButton
            // 
            this.WriteButton.Location = new System.Drawing.Point(548, 228);
            this.WriteButton.Name = "WriteButton";
            this.WriteButton.Size = new System.Drawing.Size(100, 27);
            this.WriteButton.TabIndex = 8;
            this.WriteButton.Text = "Записать";
            this.WriteButton.UseVisualStyleBackColor = true;
            this.WriteButton.Click += new System.EventHandler(this.WriteButton_Click);
            // 
            // LabelStatus
            // 
            this.LabelStatus.AutoSize = true;
            this.LabelStatus.Location = new System.Drawing.Point(12, 268);
            this.LabelStatus.Name = "LabelStatus";
            this.LabelStatus.Size = new System.Drawing.Size(0, 15);
            this.LabelStatus.TabIndex = 9;
            // 
            // RecoveryForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(660, 295);
            this.Controls.Add(this.LabelStatus);
            this.Controls.Add(this.WriteButton);
            this.Controls.Add(this.DeleteButton);
            this.Controls.Add(this.UpdateBootButton);
            this.Controls.Add(this.UpdateFirmwareButton);
            this.Controls.Add(this.FilesList);
            this.Controls.Add(this.LoadButton);
            this.Controls.Add(this.SourceBox);
            this.Controls.Add(this.LabelBoard);
            this.Controls.Add(this.LabelConnect);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "RecoveryForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Восстановление прошивки";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
