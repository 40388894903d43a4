namespace SyriDor
{
    partial class NotificationWindowStatus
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
            this.alertTitle = new System.Windows.Forms.Label();
            this.labelReportTitle = new System.Windows.Forms.Label();
            this.buttonReport = new System.Windows.Forms.Button();
            this.pictureBoxReport = new System.Windows.Forms.PictureBox();
            this.alertText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.alertColor)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.detection)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxReport)).BeginInit();
            this.SuspendLayout();
            // 
            // alertColor
            // 
            this.alertColor.BackColor = System.Drawing.Color.FromArgb(255, 230, 230);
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
            this.logo.Image = SyriDor.Images.logo;
            this.logo.Location = new System.Drawing.Point(4, 5);
            this.logo.Name = "logo";
            this.logo.Size = new System.Drawing.Size(151, 18);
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
            this.close.Location = new System.Drawing.Point(476, 1);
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
            this.crossSign.Size = new System.Drawing.Size(11, 12);
            this.crossSign.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.crossSign.TabIndex = 4;
            this.crossSign.TabStop = false;
            this.crossSign.Click += new System.EventHandler(this.CrossSignClick);
            // 
            // detection
            // 
            this.detection.BackColor = System.Drawing.Color.White;
            this.detection.Image = SyriDor.Images.malicious;
            this.detection.Location = new System.Drawing.Point(9, 35);
            this.detection.Name = "detection";
            this.detection.Size = new System.Drawing.Size(78, 83);
            this.detection.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.detection.TabIndex = 5;
            this.detection.TabStop = false;
            // 
            // alertTitle
            // 
            this.alertTitle.BackColor = System.Drawing.Color.White;
            this.alertTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alertTitle.Location = new System.Drawing.Point(104, 40);
            this.alertTitle.Name = "alertTitle";
            this.alertTitle.Size = new System.Drawing.Size(385, 24);
            this.alertTitle.TabIndex = 7;
            this.alertTitle.Text = "Title";
            this.alertTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelReportTitle
            // 
            this.labelReportTitle.BackColor = System.Drawing.Color.White;
            this.labelReportTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelReportTitle.Location = new System.Drawing.Point(9, 139);
            this.labelReportTitle.Name = "labelReportTitle";
            this.labelReportTitle.Size = new System.Drawing.Size(100, 20);
            this.labelReportTitle.TabIndex = 15;
            this.labelReportTitle.Text = "Bericht:";
            // 
            // buttonReport
            // 
            this.buttonReport.BackColor = System.Drawing.Color.FromArgb(24, 94, 140);
            this.buttonReport.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonReport.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonReport.ForeColor = System.Drawing.Color.White;
            this.buttonReport.Location = new System.Drawing.Point(138, 142);
            this.buttonReport.Name = "buttonReport";
            this.buttonReport.Size = new System.Drawing.Size(349, 56);
            this.buttonReport.TabIndex = 17;
            this.buttonReport.Text = "          Bericht im Webbrowser öffnen";
            this.buttonReport.UseVisualStyleBackColor = false;
            this.buttonReport.Click += new System.EventHandler(this.ButtonReportClick);
            // 
            // pictureBoxReport
            // 
            this.pictureBoxReport.BackColor = System.Drawing.Color.White;
            this.pictureBoxReport.Image = SyriDor.Images.report;
            this.pictureBoxReport.Location = new System.Drawing.Point(179, 149);
            this.pictureBoxReport.Name = "pictureBoxReport";
            this.pictureBoxReport.Size = new System.Drawing.Size(34, 42);
            this.pictureBoxReport.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxReport.TabIndex = 18;
            this.pictureBoxReport.TabStop = false;
            // 
            // alertText
            // 
            this.alertText.BackColor = System.Drawing.Color.White;
            this.alertText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alertText.Location = new System.Drawing.Point(104, 74);
            this.alertText.Name = "alertText";
            this.alertText.Size = new System.Drawing.Size(385, 44);
            this.alertText.TabIndex = 19;
            this.alertText.Text = "Test";
            this.alertText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // NotificationWindowStatus
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Alert;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.ClientSize = new System.Drawing.Size(500, 212);
            this.Controls.Add(this.alertText);
            this.Controls.Add(this.pictureBoxReport);
            this.Controls.Add(this.buttonReport);
            this.Controls.Add(this.labelReportTitle);
            this.Controls.Add(this.alertTitle);
            this.Controls.Add(this.detection);
            this.Controls.Add(this.crossSign);
            this.Controls.Add(this.close);
            this.Controls.Add(this.logo);
            this.Controls.Add(this.numbersBackground);
            this.Controls.Add(this.alertColor);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximumSize = new System.Drawing.Size(500, 212);
            this.MinimumSize = new System.Drawing.Size(500, 212);
            this.Name = "NotificationWindowStatus";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DortatecSandboxMailForm";
            ((System.ComponentModel.ISupportInitialize)(this.alertColor)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.detection)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxReport)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox alertColor;
        private System.Windows.Forms.PictureBox numbersBackground;
        private System.Windows.Forms.PictureBox logo;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.PictureBox crossSign;
        private System.Windows.Forms.PictureBox detection;
        private System.Windows.Forms.Label alertTitle;
        private System.Windows.Forms.Label labelReportTitle;
        private System.Windows.Forms.Button buttonReport;
        private System.Windows.Forms.PictureBox pictureBoxReport;
        private System.Windows.Forms.Label alertText;
    }
}
