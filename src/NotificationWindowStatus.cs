/*
 * Shows a borderless, fixed 500x212 popup with the result of a detection. The constructor stores
 * the client, web id and key, builds the designer controls, moves overlay controls into their
 * backdrops so they draw transparently, then picks colour, icon and translated texts by status. A
 * web id of -1 hides the report button; otherwise clicking it passes the id, a configured URL path
 * and the key to the client's downloadAndShowReport. FormFader fades the window in. Malicious and
 * SuspiciousExpert results stay until closed, and any other status fades out after 5000 ms.
 * WndProc lets the whole window be dragged.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using static SyriDor.DortatecSandboxClient;
using SyriDor.Framework;

namespace SyriDor
{
    public partial class NotificationWindowStatus : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NotificationWindowStatus));
        private string EncryptionKey;
        /// <summary>
        /// -1 means there is no report; the constructor checks for it and then hides the report
        /// button and its title.
        /// </summary>
        private int WebId = -1;

        /// <summary> Pointers for not having a border </summary>
        private const Int32 WM_NCHITTEST = 0x0084;
        private const Int32 HT_CLIENT = 0x1;
        /// <summary>
        /// Returning this for WM_NCHITTEST makes Windows treat a press anywhere on the form as a
        /// press on a title bar.
        /// </summary>
        private const Int32 HT_CAPTION = 0x2;

        private IDortatecSandboxClient Client = null;

        public NotificationWindowStatus(IDortatecSandboxClient Client, DetectionStatus Status, string additionalInfo, int WebId, string EncryptionKey)
        {
            this.WebId = WebId;
            this.EncryptionKey = EncryptionKey;
            this.Client = Client;

            // Must run before the transparency calls, because the controls they move are created
            // here.
            InitializeComponent();
            transparency(close, crossSign);

            transparency(alertColor, detection);
            transparency(alertColor, alertTitle);
            transparency(alertColor, alertText);

            transparency(buttonReport, pictureBoxReport);
            transparency(numbersBackground, labelReportTitle);

            if (WebId == -1)
            {
                buttonReport.Enabled = false;
                buttonReport.Visible = false;
                labelReportTitle.Visible = false;
            }
            else
            {
                buttonReport.Enabled = true;
                labelReportTitle.Text = Translater.getText("ReportTitle");
                buttonReport.Text = Translater.getText("ReportText");
            }

            // Only the Malicious and SuspiciousExpert branches clear this. A status that matches
            // no branch keeps the designer's "Title"/"Test" texts and its malicious image, and
            // still fades out.
            bool fadeOut = true;

            if (Status == DetectionStatus.Malicious)
            {
                this.alertColor.BackColor = System.Drawing.Color.FromArgb(255, 230, 230);
                this.detection.Image = SyriDor.Images.malicious;

                alertTitle.Text = Translater.getText("ResultTitleMalicious");
                // Each literal "{0}" in the translated message is replaced by additionalInfo.
                alertText.Text = Translater.getText("ResultMsgMalicious").Replace("{0}", additionalInfo);
                fadeOut = false;
            }
            else if (Status == DetectionStatus.SuspiciousExpert)
            {
                this.alertColor.BackColor = System.Drawing.Color.FromArgb(255, 234, 219);
                this.detection.Image = SyriDor.Images.suspicious;

                alertTitle.Text = Translater.getText("ResultTitleSuspiciousExpert");
                alertText.Text = Translater.getText("ResultMsgSuspiciousExpert").Replace("{0}", additionalInfo);
                fadeOut = false;
            }
            else if ((Status == DetectionStatus.Clean) || (Status == DetectionStatus.CleanExpert) || (Status == DetectionStatus.Suspicious))
            {
                this.alertColor.BackColor = System.Drawing.Color.FromArgb(238, 255, 240);
                this.detection.Image = SyriDor.Images.clean;

                alertTitle.Text = Translater.getText("ResultTitleClean");
                alertText.Text = Translater.getText("ResultMsgClean").Replace("{0}", additionalInfo);
            }

            FormFader fader = new FormFader(this);
            fader.fadeIn();

            if (fadeOut)
            {
                fader.fadeOut(5000);
            }
        }
        
        /// <summary>Sets certain controls transparent</summary>
        /// <param name="Background">Background of the foreground element</param>
        /// <param name="Foreground">Foreground-element, should be transparent</param>
        private void transparency(Control Background, Control Foreground)
        {
            // Converts the foreground's position from form coordinates to screen coordinates and
            // then into Background's client coordinates. For example, crossSign at (482,8) over
            // close at (476,1) becomes (6,7), so it keeps its place on screen after the parent
            // changes.
            Point wantedLocation = this.PointToScreen(Foreground.Location);
            wantedLocation = Background.PointToClient(wantedLocation);
            Foreground.Location = wantedLocation;
            Foreground.Parent = Background;
            // A transparent control shows its parent's background, so the re-parenting must happen
            // before this.
            Foreground.BackColor = System.Drawing.Color.Transparent;
        }

        /// <summary> Gets called if the close-button is clicked</summary>
        /// <param name="sender"> the close-button-Element</param>
        /// <param name="e"></param>
        void CloseClick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary> Gets called if the cross-sign-element is clicked</summary>
        /// <param name="sender"> the cross-sign-element</param>
        /// <param name="e"></param>
        void CrossSignClick(object sender, EventArgs e)
        {
            this.Close();
        }

        void ButtonReportClick(object sender, EventArgs e)
        {
            string UrlPath = ConfigurationManager.AppSettings["NotificationWindowReportDownload"];
            // WebId is only valid here because the button is hidden and disabled when it is -1.
            Client.downloadAndShowReport(this.WebId, UrlPath, EncryptionKey);
        }


        /// <summary> At the moment for not having border movable </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // The base call handles the message first, and the hit-test result is overwritten
            // afterwards.
            base.WndProc(ref m);

            if (m.Msg == WM_NCHITTEST)
                m.Result = (IntPtr)HT_CAPTION;
        }
    }
}
