/*
 * Shows a fixed-size borderless about window with the program's file version, and checks a JSON
 * update feed for a newer version. isUpdateAvailable stores the download link it finds in a static
 * field that launchUpdate opens later, so launchUpdate relies on an earlier call that returned
 * true. Hit-test handling lets a drag on the form's body move the window.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json.Linq;

namespace SyriDor
{
    public class About : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(About));

        /// <summary>The download link of the newest update found by isUpdateAvailable.</summary>
        private static string UpdateLink;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox logo;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.PictureBox crossSign;
        private System.Windows.Forms.Label aboutTitle;
        private System.Windows.Forms.Label versionText;

        public About()
        {
            InitializeComponent();
            // Needs the controls that InitializeComponent created; afterwards the cross picture
            // sits inside the button, and a click on either calls CloseClick.
            transparency(this.close, this.crossSign);

            this.Text = Translater.getText("About");
            this.versionText.Text = getFileVersion();
        }

        private static string getFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Asks the update feed named by UpdateURL, whose answer is {"version": "...", "download": "..."}.
        /// True with the link when that version is newer than this exe's; any failure gives false.
        /// </summary>
        public static bool isUpdateAvailable(out string downloadLink)
        {
            downloadLink = "";
            try
            {
                string Answer;
                using (WebClient Client = new WebClient())
                {
                    Answer = Client.DownloadString(ConfigurationManager.AppSettings["UpdateURL"]);
                }
                JObject Update = JObject.Parse(Answer);

                // System.Version compares field by field, so 1.2.10 beats 1.2.9; a missing or
                // unparsable version throws and is caught, giving false.
                if (new Version((string)Update["version"]) > new Version(getFileVersion()))
                {
                    downloadLink = UpdateLink = (string)Update["download"];
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to check for an update", e);
            }
            return false;
        }

        public static void launchUpdate()
        {
            try
            {
                // A failure to start the link is logged, not shown.
                Process.Start(UpdateLink);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to open the update " + UpdateLink, e);
            }
        }

        private void transparency(Control Background, Control Foreground)
        {
            // Keeps the on-screen spot: crossSign at (282, 8) over close at (276, 2) moves to (6,
            // 6) inside the button.
            Point PointInScreen = this.PointToScreen(Foreground.Location);
            Foreground.Location = Background.PointToClient(PointInScreen);
            // A transparent back color paints the parent's background, so the button's fill shows
            // around the cross.
            Foreground.Parent = Background;
            Foreground.BackColor = Color.Transparent;
        }

        void CloseClick(object sender, EventArgs e)
        {
            this.Close();
        }

        #region WndProc
        //so the form can be moved by any component
        const int WM_NCHITTEST = 0x84;
        const int HT_CAPTION = 0x2;

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so its hit-test answer can be replaced; a caption answer
            // makes Windows drag the window.
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST)
                m.Result = (IntPtr)(HT_CAPTION);
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.logo = new System.Windows.Forms.PictureBox();
            this.close = new System.Windows.Forms.Button();
            this.crossSign = new System.Windows.Forms.PictureBox();
            this.aboutTitle = new System.Windows.Forms.Label();
            this.versionText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).BeginInit();
            this.SuspendLayout();
            // 
            // logo
            // 
            this.logo.Image = SyriDor.Images.logo;
            this.logo.Location = new System.Drawing.Point(4, 5);
            this.logo.Name = "logo";
            this.logo.Size = new System.Drawing.Size(151, 18);
            this.logo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.logo.TabIndex = 0;
            this.logo.TabStop = false;
            // 
            // close
            // 
            this.close.BackColor = System.Drawing.Color.FromArgb(70, 70, 70);
            this.close.Cursor = System.Windows.Forms.Cursors.Hand;
            this.close.FlatAppearance.MouseOverBackColor = this.close.BackColor;
            this.close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.close.Location = new System.Drawing.Point(276, 2);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(23, 23);
            this.close.TabIndex = 1;
            this.close.UseVisualStyleBackColor = false;
            this.close.Click += new System.EventHandler(this.CloseClick);
            // 
            // crossSign
            // 
            this.crossSign.Cursor = System.Windows.Forms.Cursors.Hand;
            this.crossSign.Image = SyriDor.Images.close;
            this.crossSign.Location = new System.Drawing.Point(282, 8);
            this.crossSign.Name = "crossSign";
            this.crossSign.Size = new System.Drawing.Size(11, 11);
            this.crossSign.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.crossSign.TabIndex = 2;
            this.crossSign.TabStop = false;
            this.crossSign.Click += new System.EventHandler(this.CloseClick);
            // 
            // aboutTitle
            // 
            this.aboutTitle.BackColor = System.Drawing.Color.White;
            this.aboutTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.aboutTitle.Location = new System.Drawing.Point(1, 27);
            this.aboutTitle.Name = "aboutTitle";
            this.aboutTitle.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.aboutTitle.Size = new System.Drawing.Size(298, 50);
            this.aboutTitle.TabIndex = 3;
            this.aboutTitle.Text = "SyriDor";
            this.aboutTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // versionText
            // 
            this.versionText.BackColor = System.Drawing.Color.White;
            this.versionText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.versionText.Location = new System.Drawing.Point(1, 77);
            this.versionText.Name = "versionText";
            this.versionText.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.versionText.Size = new System.Drawing.Size(298, 42);
            this.versionText.TabIndex = 4;
            this.versionText.Text = "Version";
            this.versionText.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            // 
            // About
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.ClientSize = new System.Drawing.Size(300, 120);
            this.Controls.Add(this.versionText);
            this.Controls.Add(this.aboutTitle);
            this.Controls.Add(this.crossSign);
            this.Controls.Add(this.close);
            this.Controls.Add(this.logo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximumSize = new System.Drawing.Size(300, 120);
            this.MinimumSize = new System.Drawing.Size(300, 120);
            this.Name = "About";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.logo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
