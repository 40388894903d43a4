/*
 * Shows a borderless window with a grid of submitted files and their analysis state, refreshed by
 * a background thread about once per second. The constructor wires the event handlers, start
 * launches the updater thread, and waitForEnd blocks until that thread leaves its loop. Closing
 * the window clears ThreadRun, which ends the loop. The updater links each grid row to its
 * submission through Submission.RowIndex, and the click handler uses that same index to find the
 * submission behind a clicked Download or Copy button.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SyriDor
{
    public class AnalysisOverview : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AnalysisOverview));

        /// <summary>
        /// Holds the Submissions, FinishedSubmissions and SerializedSubmissions lists that the
        /// updater thread reads on each pass and the click handler searches.
        /// </summary>
        private AnalysisChecker Checker;
        private Framework.IDortatecSandboxClient Client;
        private Thread Updater;
        /// <summary>
        /// Read by rowUpdater before every pass. Each close path and the FormClosed handler set it
        /// to false, so the thread exits after its current one-second sleep.
        /// </summary>
        public Boolean ThreadRun = true;
        /// <summary>
        /// WM_NCHITTEST asks the window what part of it lies under the cursor. Answering HT_CAPTION
        /// makes Windows treat the spot as a title bar, which lets the user drag this borderless
        /// form.
        /// </summary>
        private const Int32 WM_NCHITTEST = 0x84;
        private const Int32 HT_CLIENT = 0x1;
        private const Int32 HT_CAPTION = 0x2;

        private System.ComponentModel.IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Time;
        private DataGridViewTextBoxColumn Filename;
        private DataGridViewTextBoxColumn Status;
        private PictureBox logo;
        private Button close;
        private PictureBox crossSign;
        private DataGridViewTextBoxColumn report;
        private DataGridViewTextBoxColumn encryptionpw;

        public AnalysisOverview(AnalysisChecker Checker, Framework.IDortatecSandboxClient Client)
        {
            // transparency has to run after InitializeComponent, because it reads the positions
            // and parents the designer code assigns to close and crossSign.
            InitializeComponent();
            transparency(close, crossSign);
            this.Checker = Checker;
            this.Client = Client;
            dataGridView1.CellClick += DataGridView1_CellClick;
            this.FormClosed += AnalysisOverview_FormClosed;
            dataGridView1.MouseWheel += DataGridView1_MouseWheel;
            // Selecting and focusing the grid gives it keyboard focus, so mouse-wheel input
            // reaches DataGridView1_MouseWheel.
            this.dataGridView1.Select();
            this.dataGridView1.Focus();
        }

        public void start()
        {
            // Updater is created only here, so waitForEnd works only after start has run. Because
            // it is a background thread, it does not keep the process alive on exit.
            Updater = new Thread(rowUpdater);
            Updater.IsBackground = true;
            Updater.Start();
        }

        public void waitForEnd()
        {
            Updater.Join();
        }

        /// <summary>
        /// Foreground.Location starts out in form coordinates. It is converted to screen
        /// coordinates and then into Background's client coordinates, so the icon stays in the same
        /// place on screen after it is reparented. Once it is a child of Background,
        /// Color.Transparent shows the button's color behind it instead of the form's.
        /// </summary>
        private void transparency(Control Background, Control Foreground)
        {
            Point location = this.PointToScreen(Foreground.Location);
            location = Background.PointToClient(location);
            Foreground.Location = location;
            Foreground.Parent = Background;
            Foreground.BackColor = Color.Transparent;
        }

        private void CrossSignClick(object sender, EventArgs e)
        {
            this.Close();
            ThreadRun = false;
        }

        private void CloseClick(object sender, EventArgs e)
        {
            this.Close();
            ThreadRun = false;
        }

        private void AnalysisOverview_FormClosed(object sender, FormClosedEventArgs e)
        {
            ThreadRun = false;
        }

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first and sets a result. Only then is the hit-test result
            // overwritten, and only where the form itself receives the message. Child controls
            // such as the grid handle their own hit tests.
            base.WndProc(ref m);

            if (m.Msg == WM_NCHITTEST)
                m.Result = (IntPtr)HT_CAPTION;
        }

        private void DataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            String Report;
            // A click counts only when the cell shows the translated button label, so text cells
            // and header clicks (RowIndex -1) are ignored. Column 4 holds the password and column
            // 3 the report link.
            if (e.RowIndex != -1 && e.ColumnIndex == 4 && (String)dataGridView1.Rows[e.RowIndex].Cells[4].Value == Translater.getText("ClickToCopy"))
            {
                Logger.Debug("User clicked Copy password link");
                // Finished submissions are searched before the serialized ones, and the first
                // submission whose RowIndex matches the clicked row is used.
                foreach (AnalysisChecker.Submission Submission in Checker.FinishedSubmissions)
                {
                    if (Submission.RowIndex == e.RowIndex)
                    {
                        Clipboard.SetText(Submission.EncryptionKey);
                        return;
                    }
                }
                foreach (AnalysisChecker.Submission Submission in Checker.SerializedSubmissions)
                {
                    if (Submission.RowIndex == e.RowIndex)
                    {
                        Clipboard.SetText(Submission.EncryptionKey);
                        return;
                    }
                }
            }
            else if (e.RowIndex != -1 && e.ColumnIndex == 3 && (String)dataGridView1.Rows[e.RowIndex].Cells[3].Value == Translater.getText("ClickToDownload"))
            {
                Logger.Debug("User clicked download link in Analysis Overview");
                // The report setting is read once per click and passed unchanged to
                // downloadAndShowReport.
                Report = ConfigurationManager.AppSettings["AnalysisOverviewReportDownload"];
                foreach (AnalysisChecker.Submission Submission in Checker.FinishedSubmissions)
                {
                    if (Submission.RowIndex == e.RowIndex)
                    {
                        // BeginInvoke queues the download on the UI thread, so it runs after this
                        // click handler returns. A false result raises a download-error
                        // notification that names the file.
                        BeginInvoke(
                           new MethodInvoker(() =>
                           {
                               if (!Client.downloadAndShowReport(Submission.MostImporantWebId, Report, Submission.EncryptionKey))
                                    Checker.showAreaNotificationDownloadError(Submission.FileName);
                           })
                        );
                        return;
                    }
                }
                foreach (AnalysisChecker.Submission Submission in Checker.SerializedSubmissions)
                {
                    if (Submission.RowIndex == e.RowIndex)
                    {
                        BeginInvoke(
                           new MethodInvoker(() =>
                           {
                               if (!Client.downloadAndShowReport(Submission.MostImporantWebId, Report, Submission.EncryptionKey))
                                    Checker.showAreaNotificationDownloadError(Submission.FileName);
                           })
                        );
                        return;
                    }
                }
            }
            // This is reached only when the click was not on a button cell or no submission
            // claimed the row. It clears the highlight the click would otherwise leave.
            dataGridView1.ClearSelection();
        }

        private void rowUpdater()
        {
            Logger.Info("Start new thread");
            dataGridView1.Invoke(new MethodInvoker(dataGridView1.ClearSelection));
            Boolean addedOldAnalysis = false;
            // Every RowIndex is reset to -1 so the submissions are treated as not yet shown. The
            // first pass then builds all rows fresh in this form's grid.
            lock (Checker.Submissions)
                foreach (AnalysisChecker.Submission Submission in Checker.Submissions)
                    Submission.RowIndex = -1;
            lock (Checker.SerializedSubmissions)
                foreach (AnalysisChecker.Submission Submission in Checker.SerializedSubmissions)
                    Submission.RowIndex = -1;
            while (ThreadRun)
            {
                try
                {
                    // Invoke blocks this thread until the delegate has run on the UI thread. All
                    // grid changes therefore happen on the thread that owns the grid, one pass at
                    // a time.
                    dataGridView1.Invoke(
                        new MethodInvoker(() =>
                        {
                            try
                            {
                                foreach (AnalysisChecker.Submission Submission in Checker.Submissions)
                                {
                                    String Status = Translater.getText("Submitted");
                                    if (Submission.Status == DortatecSandboxClient.AnalysisStatus.Running)
                                        Status = Translater.getText("Running");
                                    else if (Submission.Status == DortatecSandboxClient.AnalysisStatus.Finished)
                                        Status = Translater.getText("Finished");
                                    // A new submission is inserted at the top of the grid, so
                                    // every row already shown moves down by one. For example, if A
                                    // is at row 0 and B at row 1, inserting C puts C at 0, A at 1
                                    // and B at 2. Only its first four cells are filled; the
                                    // password cell stays empty.
                                    if (Submission.RowIndex == -1)
                                    {
                                        dataGridView1.Rows.Insert(0, new String[] { Submission.Time.ToString(), Submission.FileName, Status, "" });

                                        lock (Checker.Submissions)
                                            foreach (AnalysisChecker.Submission Sub in Checker.Submissions)
                                                if (Sub.RowIndex != -1)
                                                    Sub.RowIndex++;
                                        lock (Checker.SerializedSubmissions)
                                            foreach (AnalysisChecker.Submission Sub in Checker.SerializedSubmissions)
                                                if (Sub.RowIndex != -1)
                                                    Sub.RowIndex++;
                                        Submission.RowIndex = 0;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // An index that no longer fits the grid throws here.
                                            // The error is logged with both the index and the row
                                            // count, and the pass continues with the next
                                            // submission.
                                            dataGridView1.Rows[Submission.RowIndex].Cells[2].Value = Status;
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Error("Index: " + Submission.RowIndex.ToString() + " " + dataGridView1.Rows.Count.ToString(), e);
                                        }
                                    }
                                }
                                foreach (AnalysisChecker.Submission Submission in Checker.FinishedSubmissions)
                                    if (Submission.RowIndex != -1)
                                    {
                                        // Finished rows are rewritten on every pass. The detection
                                        // label replaces the status text, and the report and
                                        // password cells become buttons only when there is a web
                                        // id, and for the password only when there is a key.
                                        dataGridView1.Rows[Submission.RowIndex].Cells[2].Value = Helper.ReplaceDetectionWithLabel(Submission.OverallDetection);
                                        if (Submission.MostImporantWebId != -1)
                                        {
                                            dataGridView1.Rows[Submission.RowIndex].Cells[3] = new DataGridViewButtonCell();
                                            dataGridView1.Rows[Submission.RowIndex].Cells[3].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                            dataGridView1.Rows[Submission.RowIndex].Cells[3].Value = Translater.getText("ClickToDownload");
                                            if (!String.IsNullOrEmpty(Submission.EncryptionKey))
                                            {
                                                dataGridView1.Rows[Submission.RowIndex].Cells[4] = new DataGridViewButtonCell();
                                                dataGridView1.Rows[Submission.RowIndex].Cells[4].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                                dataGridView1.Rows[Submission.RowIndex].Cells[4].Value = Translater.getText("ClickToCopy");
                                            }
                                            else
                                            {
                                                dataGridView1.Rows[Submission.RowIndex].Cells[4].Value = Translater.getText("None");
                                            }
                                        }
                                        else
                                        {
                                            dataGridView1.Rows[Submission.RowIndex].Cells[3].Value = Translater.getText("None");
                                        }
                                    }
                                // Serialized submissions are appended below the live ones only
                                // once per thread, tracked by a local flag. After that, their
                                // indices move only through the shifting loop above.
                                if (!addedOldAnalysis)
                                {
                                    foreach (AnalysisChecker.Submission Submission in Checker.SerializedSubmissions)
                                    {
                                        // The row joins the grid before its cells are replaced: Mono inserts a
                                        // replaced cell into a row that is not in a grid yet.
                                        DataGridViewRow Row = dataGridView1.Rows[dataGridView1.Rows.Add()];
                                        Row.Cells[0].Value = Submission.Time.ToString();
                                        Row.Cells[1].Value = Submission.FileName;
                                        Row.Cells[2].Value = Helper.ReplaceDetectionWithLabel(Submission.OverallDetection);
                                        if (Submission.MostImporantWebId != -1)
                                        {
                                            Row.Cells[3] = new DataGridViewButtonCell();
                                            Row.Cells[3].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                            Row.Cells[3].Value = Translater.getText("ClickToDownload");
                                            if (!String.IsNullOrEmpty(Submission.EncryptionKey))
                                            {
                                                Row.Cells[4] = new DataGridViewButtonCell();
                                                Row.Cells[4].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                                                Row.Cells[4].Value = Translater.getText("ClickToCopy");
                                            }
                                            else
                                            {
                                                Row.Cells[4].Value = Translater.getText("None");
                                            }
                                        }
                                        else
                                        {
                                            Row.Cells[3].Value = Translater.getText("None");
                                        }
                                        // Storing Row.Index links this row to the submission, for
                                        // the click handler and for the shifts caused by later
                                        // inserts.
                                        Submission.RowIndex = Row.Index;
                                    }
                                    addedOldAnalysis = true;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error("Unable to update rows", e);
                            }
                        }
                    ));
                }
                catch (Exception) { }
                Thread.Sleep(1000);
            }
        }

        private void DataGridView1_MouseWheel(Object sender, MouseEventArgs e)
        {
            // With no rows there is nothing to scroll, and setting FirstDisplayedScrollingRowIndex
            // would fail.
            if (dataGridView1.Rows.Count == 0)
                return;
            int oldIndex = dataGridView1.FirstDisplayedScrollingRowIndex;
            int scrollLines = SystemInformation.MouseWheelScrollLines;
            // The grid scrolls by the system's wheel-lines setting and stays within the valid
            // range. For example, scrolling up from row 5 with 3 lines gives Max(0, 2) = 2.
            // Scrolling down from row 8 in a 10-row grid gives Min(9, 11) = 9.
            if (e.Delta > 0)
                dataGridView1.FirstDisplayedScrollingRowIndex = Math.Max(0, oldIndex - scrollLines);
            else if (e.Delta < 0)
                dataGridView1.FirstDisplayedScrollingRowIndex = Math.Min(dataGridView1.Rows.Count - 1, oldIndex + scrollLines);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer's component container is disposed only on an explicit Dispose call; the
            // base Form then releases the window and its controls.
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
        private void InitializeComponent()
        {
            this.DoubleBuffered = true;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnalysisOverview));
            this.logo = new System.Windows.Forms.PictureBox();
            this.close = new System.Windows.Forms.Button();
            this.crossSign = new System.Windows.Forms.PictureBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.Time = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Filename = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Status = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.report = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.encryptionpw = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.logo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // logo
            // 
            this.logo.Image = global::SyriDor.Images.logo;
            this.logo.Location = new System.Drawing.Point(4, 5);
            this.logo.Name = "logo";
            this.logo.Size = new System.Drawing.Size(151, 18);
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
            this.close.Location = new System.Drawing.Point(938, 5);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(23, 23);
            this.close.TabIndex = 3;
            this.close.UseVisualStyleBackColor = false;
            this.close.Click += new System.EventHandler(this.CloseClick);
            // 
            // crossSign
            // 
            this.crossSign.Cursor = System.Windows.Forms.Cursors.Hand;
            this.crossSign.Image = global::SyriDor.Images.close;
            this.crossSign.Location = new System.Drawing.Point(943, 10);
            this.crossSign.Name = "crossSign";
            this.crossSign.Size = new System.Drawing.Size(11, 11);
            this.crossSign.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.crossSign.TabIndex = 4;
            this.crossSign.TabStop = false;
            this.crossSign.Click += new System.EventHandler(this.CrossSignClick);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeColumns = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.BackgroundColor = System.Drawing.Color.White;
            this.dataGridView1.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.White;
            this.dataGridView1.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Time,
            this.Filename,
            this.Status,
            this.report,
            this.encryptionpw});
            this.dataGridView1.Location = new System.Drawing.Point(3, 29);
            this.dataGridView1.MaximumSize = new System.Drawing.Size(958, 436);
            this.dataGridView1.MinimumSize = new System.Drawing.Size(958, 436);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(958, 436);
            this.dataGridView1.TabIndex = 4;
            // 
            // Time
            // 
            this.Time.HeaderText = global::SyriDor.Translater.getText("TimeHeader");
            this.Time.Name = "Time";
            this.Time.ReadOnly = true;
            this.Time.Width = 142;
            this.Time.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Filename
            // 
            this.Filename.HeaderText = global::SyriDor.Translater.getText("FileNameHeader");
            this.Filename.Name = "Filename";
            this.Filename.ReadOnly = true;
            this.Filename.Width = 423;
            this.Filename.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Status
            // 
            this.Status.HeaderText = global::SyriDor.Translater.getText("StatusHeader");
            this.Status.Name = "Status";
            this.Status.ReadOnly = true;
            this.Status.Width = 170;
            this.Status.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // report
            // 
            this.report.HeaderText = global::SyriDor.Translater.getText("ReportHeader");
            this.report.Name = "report";
            this.report.ReadOnly = true;
            this.report.Width = 120;
            this.report.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // encryptionpw
            // 
            this.encryptionpw.HeaderText = global::SyriDor.Translater.getText("PasswortHeader");
            this.encryptionpw.Name = "encryptionpw";
            this.encryptionpw.ReadOnly = true;
            this.encryptionpw.Width = 100;
            this.encryptionpw.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // AnalysisOverview
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.Alert;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(30)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.ClientSize = new System.Drawing.Size(964, 468);
            this.Controls.Add(this.crossSign);
            this.Controls.Add(this.close);
            this.Controls.Add(this.logo);
            this.Controls.Add(this.dataGridView1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(964, 468);
            this.Name = "AnalysisOverview";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AnalysisOverview";
            ((System.ComponentModel.ISupportInitialize)(this.logo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.crossSign)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
