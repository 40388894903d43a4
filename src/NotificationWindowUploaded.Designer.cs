namespace SyriDor
{
    partial class NotificationWindowUploaded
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
            this.alertColor = new System.Windows.Forms.PictureBox();
            this.numbersBackground = new System.Windows.Forms.PictureBox();
            this.logo = new System.Windows.Forms.PictureBox();
            this.close = new System.Windows.Forms.Button();
            this.crossSign = new System.Windows.Forms.PictureBox();
            this.detection = new System.Windows.Forms.PictureBox();
            this.uploadedTitle = new System.Windows.Forms.Label();
            this.uploadedText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.alertColor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.detection)).BeginInit();
            this.SuspendLayout();
            // 
            // alertColor
            // 
            this.alertColor.BackColor = System.Drawing.Color.FromArgb(241, 249, 255);
            this.alertColor.Location = new System.Drawing.Point(1, 27);
            this.alertColor.Name = "alertColor";
            this.alertColor.Size = new System.Drawing.Size(498, 100);
            this.alertColor.TabIndex = 0;
            this.alertColor.TabStop = false;
            // 
            // numbersBackground
            // 
            this.numbersBackground.BackColor = System.Drawing.Color.White;
            this.numbersBackground.BackgroundImage = SyriDor.Images.background;
            this.numbersBackground.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.numbersBackground.Location = new System.Drawing.Point(1, 127);
            this.numbersBackground.Name = "numbersBackground";
            this.numbersBackground.Size = new System.Drawing.Size(498, 83);
            this.numbersBackground.TabIndex = 1;
            this.numbersBackground.TabStop = false;
            // 
            // logo
            // 
            this.logo.BackgroundImage = SyriDor.Images.logo;
            this.logo.Location = new System.Drawing.Point(4, 5);
            this.logo.Name = "logo";
            this.logo.Size = new System.Drawing.Size(170, 18);
            this.logo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.logo.TabIndex = 2;
            this.logo.TabStop = false;
            // 
            // close
            // 
            this.close.BackColor = System.Drawing.Color.FromArgb(70, 70, 70);
            this.close.Cursor = System.Windows.Forms.Cursors.Hand;
            this.close.FlatAppearance.MouseOverBackColor = this.close.BackColor;
            this.close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.close.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.close.Location = new System.Drawing.Point(476, 2);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(23, 23);
            this.close.TabIndex = 3;
            this.close.UseVisualStyleBackColor = false;
            this.close.Click += new System.EventHandler(this.CloseClick);
            // 
            // crossSign
            // 
            this.crossSign.Cursor = System.Windows.Forms.Cursors.Hand;
            this.crossSign.Image = SyriDor.Images.close;
            this.crossSign.Location = new System.Drawing.Point(482, 8);
            this.crossSign.Name = "crossSign";
            this.crossSign.Size = new System.Drawing.Size(11, 11);
            this.crossSign.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.crossSign.TabIndex = 4;
            this.crossSign.TabStop = false;
            this.crossSign.Click += new System.EventHandler(this.CrossSignClick);
            // 
            // detection
            // 
            this.detection.BackColor = System.Drawing.Color.White;
            this.detection.Image = SyriDor.Images.uploading_1;
            this.detection.Location = new System.Drawing.Point(9, 31);
            this.detection.Name = "detection";
            this.detection.Size = new System.Drawing.Size(81, 83);
            this.detection.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.detection.TabIndex = 5;
            this.detection.TabStop = false;
            // 
            // uploadedTitle
            // 
            this.uploadedTitle.BackColor = System.Drawing.Color.White;
            this.uploadedTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uploadedTitle.Location = new System.Drawing.Point(104, 41);
            this.uploadedTitle.Name = "uploadedTitle";
            this.uploadedTitle.Size = new System.Drawing.Size(385, 67);
            this.uploadedTitle.TabIndex = 7;
            this.uploadedTitle.Text = "Analyse wurde gestartet";
            this.uploadedTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // uploadedText
            // 
            this.uploadedText.BackColor = System.Drawing.Color.White;
            this.uploadedText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.uploadedText.Location = new System.Drawing.Point(13, 137);
            this.uploadedText.Name = "uploadedText";
            this.uploadedText.Size = new System.Drawing.Size(475, 66);
            this.uploadedText.TabIndex = 14;
            this.uploadedText.Text = "Ihr Sample wird analysiert...";
            this.uploadedText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // NotificationWindowUploaded
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Alert;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.ClientSize = new System.Drawing.Size(500, 212);
            this.Controls.Add(this.uploadedText);
            this.Controls.Add(this.uploadedTitle);
            this.Controls.Add(this.detection);
            this.Controls.Add(this.crossSign);
            this.Controls.Add(this.close);
            this.Controls.Add(this.logo);
            this.Controls.Add(this.numbersBackground);
            this.Controls.Add(this.alertColor);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximumSize = new System.Drawing.Size(500, 212);
            this.MinimumSize = new System.Drawing.Size(500, 212);
            this.Name = "NotificationWindowUploaded";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DortatecSandBoxMailMessageBox";
            ((System.ComponentModel.ISupportInitialize)(this.alertColor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.detection)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox alertColor;
        private System.Windows.Forms.PictureBox numbersBackground;
        private System.Windows.Forms.PictureBox logo;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.PictureBox crossSign;
        private System.Windows.Forms.PictureBox detection;
        private System.Windows.Forms.Label uploadedTitle;
        private System.Windows.Forms.Label uploadedText;
    }
}
