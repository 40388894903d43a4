/*
 * A fixed-size, borderless, topmost error pop-up that shows a title and a message and closes from
 * either the close button or the cross image drawn on it. The constructor reparents text and icons
 * onto the coloured panels so their transparent backgrounds show those panels. It then hands the
 * form to a FormFader and calls fadeIn. The WndProc override makes the form's own surface act as a
 * title bar for dragging.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace SyriDor
{
	public class NotificationWindowError : Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.PictureBox alertColor;
		private System.Windows.Forms.PictureBox numbersBackground;
		private System.Windows.Forms.PictureBox logo;
		private System.Windows.Forms.Button close;
		private System.Windows.Forms.PictureBox crossSign;
		private System.Windows.Forms.PictureBox detection;
		private System.Windows.Forms.Label errorTitle;
		private System.Windows.Forms.Label errorText;
		
		/// <summary>
		/// Reparenting runs before the texts are set. Title fills the large heading and
		/// ErrorMessage the lower text area.
		/// </summary>
		public NotificationWindowError(string Title,string ErrorMessage)
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			
			//transparency
			transparency(this.numbersBackground, this.errorText);
			// The cross image sits on the close button; clicking either one closes the window.
			transparency(this.close, this.crossSign);
			transparency(this.alertColor, this.detection);
			transparency(this.alertColor, this.errorTitle);
			
			this.errorTitle.Text = Title;
			this.errorText.Text = ErrorMessage;
							
			FormFader fader = new FormFader(this);
			fader.fadeIn();
		}
		
		/// <summary>
		/// Same reparenting as in DragArea: the location is converted through screen coordinates,
		/// so the control stays where the designer placed it.
		/// </summary>
		private void transparency(Control Background, Control Foreground)
		{
			//change the drop label location
			Point PointInScreen = this.PointToScreen(Foreground.Location);
			Point PointInParentConverted = Background.PointToClient(PointInScreen);
			Foreground.Location = PointInParentConverted;
			//make it transparent
			Foreground.Parent = Background;
			Foreground.BackColor = Color.Transparent;
		}


		void CloseClick(object sender, EventArgs e)
		{
			this.Close();
		}
		void CrossSignClick(object sender, EventArgs e)
		{
			this.Close();
		}
		
		#region WndProc
		//so the form can be moved by any component
		const int WM_NCHITTEST = 0x84;
        const int HT_CLIENT = 0x1;
        const int HT_CAPTION = 0x2;
        
        /// <summary>
        /// The base handles the hit test first. Every WM_NCHITTEST answer is then replaced with
        /// HT_CAPTION, so Windows treats a press on the form as a press on a title bar and moves
        /// the window.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST)
                m.Result = (IntPtr)(HT_CAPTION);
        }
		#endregion
		
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region  Windows Form Designer generated code
		private void InitializeComponent() {
			this.alertColor = new System.Windows.Forms.PictureBox();
			this.numbersBackground = new System.Windows.Forms.PictureBox();
			this.logo = new System.Windows.Forms.PictureBox();
			this.close = new System.Windows.Forms.Button();
			this.crossSign = new System.Windows.Forms.PictureBox();
			this.detection = new System.Windows.Forms.PictureBox();
			this.errorTitle = new System.Windows.Forms.Label();
			this.errorText = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.alertColor)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.logo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.crossSign)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.detection)).BeginInit();
			this.SuspendLayout();
			// 
			// alertColor
			// 
			this.alertColor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(245)))), ((int)(((byte)(230)))));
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
			this.close.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(70)))), ((int)(((byte)(70)))));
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
			this.detection.Image = SyriDor.Images.attention;
			this.detection.Location = new System.Drawing.Point(9, 31);
			this.detection.Name = "detection";
			this.detection.Size = new System.Drawing.Size(81, 83);
			this.detection.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.detection.TabIndex = 5;
			this.detection.TabStop = false;
			// 
			// errorTitle
			// 
			this.errorTitle.BackColor = System.Drawing.Color.White;
			this.errorTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.errorTitle.Location = new System.Drawing.Point(104, 41);
			this.errorTitle.Name = "errorTitle";
			this.errorTitle.Size = new System.Drawing.Size(385, 67);
			this.errorTitle.TabIndex = 7;
			this.errorTitle.Text = "Title";
			this.errorTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// errorText
			// 
			this.errorText.BackColor = System.Drawing.Color.White;
			this.errorText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.errorText.Location = new System.Drawing.Point(13, 137);
			this.errorText.Name = "errorText";
			this.errorText.Size = new System.Drawing.Size(475, 66);
			this.errorText.TabIndex = 14;
			this.errorText.Text = "Message";
			this.errorText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// NotificationWindowError
			// 
			this.AccessibleRole = System.Windows.Forms.AccessibleRole.Alert;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(30)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
			this.ClientSize = new System.Drawing.Size(500, 212);
			this.Controls.Add(this.errorText);
			this.Controls.Add(this.errorTitle);
			this.Controls.Add(this.detection);
			this.Controls.Add(this.crossSign);
			this.Controls.Add(this.close);
			this.Controls.Add(this.logo);
			this.Controls.Add(this.numbersBackground);
			this.Controls.Add(this.alertColor);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximumSize = new System.Drawing.Size(500, 212);
			this.MinimumSize = new System.Drawing.Size(500, 212);
			this.Name = "NotificationWindowError";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "DortatecSandBoxMailMessageBox";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.alertColor)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numbersBackground)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.logo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.crossSign)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.detection)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
