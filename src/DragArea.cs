/*
 * A small borderless, always-on-top strip that accepts dragged files, shows the upload stage by
 * switching among three icons and opens result windows. A drop hands the extracted files to the
 * checker's upload method on a new thread. That worker and other callers come back through the
 * IDragArea members, which move their work onto the UI thread with Invoke or BeginInvoke. The
 * strip can be dragged by the form, its background, label and the drop and loading icons, snapping
 * to the working area's edges. Its position is written to a file on close and read back by the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SyriDor
{
    public class DragArea : Form, Framework.IDragArea
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(DragArea));

        /// <summary>
        /// Receives the dropped files; its upload method runs on a new thread for each drop.
        /// </summary>
        private AnalysisChecker Checker;

        /// <summary>
        /// Press point in the pressed control's own coordinates, used as the anchor while dragging.
        /// </summary>
        private int MouseDownX;
        private int MouseDownY;
        /// <summary>
        /// Working area of the screen holding the form, captured on each press so one drag snaps
        /// against a fixed rectangle.
        /// </summary>
        private Rectangle WorkingArea;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label dropLabel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox loadingGif;
        private System.Windows.Forms.PictureBox drop;
        private System.Windows.Forms.PictureBox uploading;
        
        /// <summary>
        /// Native GDI call that builds a rounded-rectangle region; the constructor wraps it as the
        /// form's Region, so the corners outside the 20 px arcs are clipped.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        /// <summary>
        /// MenuItems become the right-click menu. InitializeComponent must run first, because the
        /// reparenting below needs the designer controls to exist.
        /// </summary>
        public DragArea(AnalysisChecker Checker, MenuItem[] MenuItems)
        {
            this.InitializeComponent();

            //make it really transparent
            
            this.transparency(pictureBox1, this.dropLabel);
            // The three status icons are reparented like the label, so their transparent pixels
            // show the background picture rather than the form.
            this.transparency(pictureBox1, this.loadingGif);
            this.transparency(pictureBox1, this.drop);
            this.transparency(pictureBox1, this.uploading);

            // Mono runs Invoke on the calling thread while a control has no handle, so a hidden icon
            // would get its handle on an upload thread and later Invokes would wait for that thread.
            // The icons' handles are made here, on the UI thread.
            foreach (Control Icon in new Control[] { this.loadingGif, this.drop, this.uploading })
            {
                // Reading Handle forces the handle to be created; the value itself is not used.
                IntPtr IconHandle = Icon.Handle;
            }

            //text
            this.dropLabel.Text = Translater.getText("DropLabel");
            //names
            this.Text = "SyriDor";

            //position
            try
            {
                // The file holds "left,top" as written on close. A missing file, non-numeric text
                // or fewer than two parts throws and falls to the default position; for example
                // "120,0" gives Left 120 and Top 0.
                string position = System.IO.File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SyriDor\\dragareapos");
                this.Left = int.Parse(position.Split(new char[] { ',' })[0]);
                this.Top = int.Parse(position.Split(new char[] { ',' })[1]);
            }
            catch (Exception ex)
            {
                // Default position: Right/2 - Width/2 at the top edge, e.g. Right 1920 and width
                // 283 give Left 960 - 141 = 819.
                this.Left = Screen.PrimaryScreen.WorkingArea.Right/2 - this.Width/2;
                this.Top = 0;
            }

            //make it round
            this.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width, Height, 20, 20));

            //Add Events
            this.DragEnter += new DragEventHandler(DragArea_DragEnter);
            // DragDrop only fires after DragEnter has set an effect, so the two handlers work as a
            // pair.
            this.DragDrop += new DragEventHandler(DragArea_DragDrop);
            this.MouseDown += new MouseEventHandler(this.DragArea_MouseDown);
            this.MouseMove += new MouseEventHandler(this.DragArea_MouseMove);
            // Child controls report mouse coordinates relative to themselves; the move handler
            // only uses differences from the press point, so one handler can serve them all.
            this.pictureBox1.MouseDown += new MouseEventHandler(this.DragArea_MouseDown);
            this.pictureBox1.MouseMove += new MouseEventHandler(this.DragArea_MouseMove);
            this.drop.MouseDown += new MouseEventHandler(this.DragArea_MouseDown);
            this.drop.MouseMove += new MouseEventHandler(this.DragArea_MouseMove);
            this.loadingGif.MouseDown += new MouseEventHandler(this.DragArea_MouseDown);
            this.loadingGif.MouseMove += new MouseEventHandler(this.DragArea_MouseMove);
            this.dropLabel.MouseDown += new MouseEventHandler(this.DragArea_MouseDown);
            this.dropLabel.MouseMove += new MouseEventHandler(this.DragArea_MouseMove);

            ContextMenu cm = new ContextMenu();
            cm.MenuItems.AddRange(MenuItems);
            this.ContextMenu = cm;

            this.Checker = Checker;

            // Saving on close pairs with the read in the constructor.
            FormClosed += DragArea_FormClosed;

        }

        /// <summary>
        /// Writes "X,Y" to the file the constructor reads. If the write fails, for example because
        /// the folder does not exist, the warning is logged and the next start uses the default
        /// position.
        /// </summary>
        private void DragArea_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                System.IO.File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SyriDor\\dragareapos", this.Location.X + "," + this.Location.Y);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
        }
        /// <summary>
        /// Accepts the drag only when it carries a FileDrop or a FileGroupDescriptor; otherwise
        /// Effect is not set here.
        /// </summary>
        private void DragArea_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("FileGroupDescriptor") || e.Data.GetDataPresent("FileDrop"))
            {
                e.Effect = DragDropEffects.All;
            }
        }

        /// <summary>
        /// Shows the uploading icon, extracts the file details and starts the checker's upload on a
        /// new thread, so the UI thread returns at once. Any exception before the thread starts is
        /// logged and the icons return to the drop state.
        /// </summary>
        private void DragArea_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                Logger.Debug("Got drag drop");
                //if no animation was established, launch it
                if(drop.Visible)
                {   
                    // This already runs on the UI thread, so Invoke applies the change directly.
                    // The swap only happens while the idle drop icon shows.
                    uploading.Invoke(new MethodInvoker(delegate {
                        uploading.Visible=true;
                    }));
                    drop.Invoke(new MethodInvoker(delegate {
                        drop.Visible=false;
                    }));
                }

                // The list is passed as the thread's start argument, so Checker.upload must accept
                // a single object parameter.
                List<FileDetails> Files = DragExtractor.extract(e);

                Logger.Debug("Upload");
                //upload
                new System.Threading.Thread(this.Checker.upload).Start(Files);
            }
            catch (Exception ex)
            {
                Logger.Error("DragDrop error", ex);
                showDropAnimation();
            }
        }

        #region Framework.IDragArea Members


        /// <summary>
        /// Callable from any thread: BeginInvoke queues the window on the UI thread and returns
        /// without waiting. The file names fill "{0}" in the translated message, and the error text
        /// follows on a new line with a period appended.
        /// </summary>
        public void showNotificationWindowError(string Filenames, string ErrorMessage)
        {
            this.BeginInvoke(new Action(delegate
            {
                NotificationWindowError Window = new NotificationWindowError(Translater.getText("ResultTitleError"), Translater.getText("ResultMsgError").Replace("{0}", Filenames) + "\n" + ErrorMessage + ".");
                Window.Show();
            }));
        }

        /// <summary>
        /// Same queueing as above, but the second line is a fixed translated download error text.
        /// </summary>
        public void showNotificationWindowDownloadError(string Filenames)
        {
            this.BeginInvoke(new Action(delegate
            {
                NotificationWindowError Window = new NotificationWindowError(Translater.getText("ResultTitleError"), Translater.getText("GeneralErrorMsg").Replace("{0}", Filenames) + "\n" + Translater.getText("DownloadErrorMsg"));
                Window.Show();
            }));
        }

        /// <summary>
        /// Msg fills the "{0}" slot of the translated analysis message.
        /// </summary>
        public void showNotificationWindowUploaded(string Msg)
        {
            this.BeginInvoke(new Action(delegate
            {
                NotificationWindowUploaded Window = new NotificationWindowUploaded(Translater.getText("AnalysisTitle"), Translater.getText("AnalysisMsg").Replace("{0}", Msg));
                Window.Show();
            }));
        }

        /// <summary>
        /// Shows the notification
        /// </summary>
        public void showNotificationWindowStatus(Framework.IDortatecSandboxClient Client, DortatecSandboxClient.DetectionStatus Status,string Msg,int WebId,string EncryptionKey)
        {
            // All arguments go unchanged to the status window, which is created on the UI thread.
            this.BeginInvoke(new Action(delegate
            {
                NotificationWindowStatus Window = new NotificationWindowStatus(Client, Status, Msg, WebId, EncryptionKey);
                Window.Show();
            }));
        }

        /// <summary>
        /// Unlike the notification methods, Invoke waits for the UI thread to apply each change, so
        /// the loading icon is visible before the caller continues.
        /// </summary>
        public void showLoadingAnimation()
        {
            this.loadingGif.Invoke(new MethodInvoker(delegate {
                loadingGif.Visible = true;
            }));
            this.drop.Invoke(new MethodInvoker(delegate {
                drop.Visible=false;
            }));
            this.uploading.Invoke(new MethodInvoker(delegate {
                uploading.Visible=false;
            }));
           
        }
        /// <summary>
        /// Returns to the idle drop icon only when loading or uploading is visible; if the drop
        /// icon already shows, nothing changes.
        /// </summary>
        public void showDropAnimation()
        {
            if (this.loadingGif.Visible==true || this.uploading.Visible==true)
            {
                this.uploading.Invoke(new MethodInvoker(delegate {
                    uploading.Visible=false;
                }));
                this.loadingGif.Invoke(new MethodInvoker(delegate {
                    loadingGif.Visible=false;
                }));
                this.drop.Invoke(new MethodInvoker(delegate {
                    drop.Visible=true;
                }));
            }
        }

        #endregion


        /// <summary>
        /// Reparents Foreground into Background without moving it on screen. Its form-relative
        /// location is converted to screen coordinates and then into Background's client
        /// coordinates; for example, a background at (0,-1) and a label at (45,27) give (45,28). A
        /// transparent back colour then draws the new parent's image behind it.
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

        /// <summary>
        /// Stores the press point in the sender's coordinates and the current working area for the
        /// following moves.
        /// </summary>
        private void DragArea_MouseDown(object sender, MouseEventArgs e)
        {
            this.MouseDownX = e.X;
            this.MouseDownY = e.Y;
            this.WorkingArea = Screen.GetWorkingArea(this);
        }
        private void DragArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The pressed control moves with the form, so e.X - MouseDownX is the mouse travel.
                // Example: MouseDownX 100, e.X 110 moves the form 10 px right.
                int NewLeft = this.Left + (e.X - MouseDownX);
                int NewTop = this.Top + (e.Y - MouseDownY);
                
                // Within 15 px of the top the form snaps 20 px above it. Example: WorkingArea.Top 0,
                // NewTop 10 gives Top -20.
                if ((NewTop >= WorkingArea.Top - 15 & NewTop <= WorkingArea.Top + 15))
                {
                    this.Top = WorkingArea.Top - 20;
                }
                else if ((NewTop + this.Height > WorkingArea.Bottom - 15 & NewTop + this.Height < WorkingArea.Bottom + 15))
                {
                    // Example: WorkingArea.Bottom 1040, height 53, NewTop 980 puts the bottom at 1033,
                    // inside the band, so Top becomes 987.
                    this.Top = WorkingArea.Bottom - this.Height;
                }
                else
                {
                    this.Top = NewTop;
                }
                // Horizontal snapping: within 15 px of the left edge the form sits flush at it.
                // When the right edge lands strictly inside the 15 px band around the area's
                // right, it is placed flush there. For example, Right 1920, width 283 and NewLeft
                // 1630 put the right edge at 1913, so Left becomes 1637.
                if ((NewLeft >= WorkingArea.Left - 15 & NewLeft <= WorkingArea.Left + 15))
                {
                    this.Left = WorkingArea.Left;
                }
                else if ((NewLeft + this.Width > WorkingArea.Right - 15 & NewLeft + this.Width < WorkingArea.Right + 15))
                {
                    this.Left = WorkingArea.Right - this.Width;
                }
                else
                {
                    this.Left = NewLeft;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        protected void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DragArea));
            this.dropLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.loadingGif = new System.Windows.Forms.PictureBox();
            this.drop = new System.Windows.Forms.PictureBox();
            this.uploading = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.loadingGif)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.drop)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uploading)).BeginInit();
            this.SuspendLayout();
            // 
            // dropLabel
            // 
            this.dropLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dropLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(46)))), ((int)(((byte)(46)))), ((int)(((byte)(46)))));
            this.dropLabel.Location = new System.Drawing.Point(45, 27);
            this.dropLabel.Name = "dropLabel";
            this.dropLabel.Size = new System.Drawing.Size(193, 19);
            this.dropLabel.TabIndex = 0;
            this.dropLabel.Text = "Drop Files Here";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
            this.pictureBox1.Location = new System.Drawing.Point(0, -1);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(286, 52);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // loadingGif
            // 
            this.loadingGif.Image = ((System.Drawing.Image)(resources.GetObject("loadingGif.Image")));
            this.loadingGif.Location = new System.Drawing.Point(250, 21);
            this.loadingGif.Name = "loadingGif";
            this.loadingGif.Size = new System.Drawing.Size(29, 29);
            this.loadingGif.TabIndex = 3;
            this.loadingGif.TabStop = false;
            this.loadingGif.Visible = false;
            // 
            // drop
            // 
            this.drop.Image = SyriDor.Images.drop;
            this.drop.Location = new System.Drawing.Point(250, 30);
            this.drop.Name = "drop";
            this.drop.Size = new System.Drawing.Size(22, 14);
            this.drop.TabIndex = 4;
            this.drop.TabStop = false;
            // 
            // uploading
            // 
            this.uploading.Image = ((System.Drawing.Image)(resources.GetObject("uploading.Image")));
            this.uploading.Location = new System.Drawing.Point(247, 24);
            this.uploading.Name = "uploading";
            this.uploading.Size = new System.Drawing.Size(29, 29);
            this.uploading.TabIndex = 5;
            this.uploading.TabStop = false;
            this.uploading.Visible = false;
            // 
            // DragArea
            // 
            this.AllowDrop = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(283, 53);
            this.ControlBox = false;
            this.Controls.Add(this.uploading);
            this.Controls.Add(this.drop);
            this.Controls.Add(this.loadingGif);
            this.Controls.Add(this.dropLabel);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(283, 53);
            this.MinimumSize = new System.Drawing.Size(283, 53);
            this.Name = "DragArea";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Form1";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.loadingGif)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.drop)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uploading)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

    }
}
