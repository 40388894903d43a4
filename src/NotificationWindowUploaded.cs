using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyriDor
{
    public partial class NotificationWindowUploaded : Form
    {

        /// <summary> Pointers for not having a border </summary>
        private const Int32 WM_NCHITTEST = 0x0084;
        private const Int32 HT_CLIENT = 0x1;
        private const Int32 HT_CAPTION = 0x2;

        public NotificationWindowUploaded(string Title, string UploadedMessage)
        {
            InitializeComponent();
            // Each foreground is reparented so its Transparent back colour shows the control
            // behind it. This must run after InitializeComponent.
            transparency(numbersBackground, uploadedText);
            transparency(close, crossSign);
            transparency(alertColor, detection);
            transparency(alertColor, uploadedTitle);

            this.uploadedTitle.Text = Title;
            this.uploadedText.Text = UploadedMessage;

            FormFader fader = new FormFader(this);
            fader.fadeIn();
            // This notice always fades out, with twice the delay the clean-result notice uses.
            fader.fadeOut(10*1000);
        }

        /// <summary>Sets certain controls transparent</summary>
        /// <param name="Background">Background of the foreground element</param>
        /// <param name="Foreground">Foreground-element, should be transparent</param>
        private void transparency(Control Background, Control Foreground)
        {
            Point wantedLocation = this.PointToScreen(Foreground.Location);
            wantedLocation = Background.PointToClient(wantedLocation);
            Foreground.Location = wantedLocation;
            Foreground.Parent = Background;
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

        /// <summary> At the moment for not having border movable </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            // Base runs first. Reporting HT_CAPTION makes the uncovered form area act as a title
            // bar for dragging.
            base.WndProc(ref m);

            if (m.Msg == WM_NCHITTEST)
                m.Result = (IntPtr)HT_CAPTION;
        }
    }
}
