/*
 * One executable takes one of three roles, chosen in Main: service installer or uninstaller
 * (--install, --uninstall), Windows service, or per-user tray application. ServiceTrayChannel
 * sends files to the tray over the named pipe SyriDorPipe as one semicolon-separated line each.
 * The tray reads that pipe on a background thread and hands each file to the shared
 * AnalysisChecker, which must be wired to the drag bar and sandbox client before it starts. Both
 * sides expect exactly two processes of this name, taken to be the service and the tray.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;
using SyriDor.Framework;
using System.Configuration.Install;
using System.Reflection;
using System.ComponentModel;
using SyriDor.Implementation.Business.EDR_Dump;

namespace SyriDor
{
    /// <summary>
    /// Picked up by ManagedInstallerClass.InstallHelper in Main's --install and --uninstall
    /// branches; it registers an automatically started LocalSystem service named SyriDor. Setup
    /// exceptions are logged, not thrown.
    /// </summary>
    [RunInstaller(true)]
    public class SrvInstaller : Installer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Installer));

        public SrvInstaller()
        {
            try
            {
                ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
                ServiceInstaller serviceInstaller = new ServiceInstaller();

                processInstaller.Account = ServiceAccount.LocalSystem;
                serviceInstaller.DisplayName = "SyriDor";
                serviceInstaller.StartType = ServiceStartMode.Automatic;

                // This name must match the ServiceController lookup in Main and the ServiceName
                // set in service mode.
                serviceInstaller.ServiceName = "SyriDor";

                Installers.Add(processInstaller);
                Installers.Add(serviceInstaller);
            }
            catch(Exception ex)
            {
                Logger.Error("Unable to install service", ex);
            }
        }
    }

    public interface IStartStop
    {
        void start();
        void stop();
    }

    public sealed class NotificationIcon : ServiceBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NotificationIcon));
        private NotifyIcon notifyIcon;
        private ContextMenu notificationMenu;

        private DragArea dragBar;
        private AnalysisOverview analysisOverview;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_RESTORE = 9;

        /// <summary>
        /// The checker and the client are shared by the drag bar, the analysis overview, the
        /// quarantine dumper and the pipe listener.
        /// </summary>
        private AnalysisChecker checker = new AnalysisChecker();
        private DortatecSandboxClient client = new DortatecSandboxClient();
        private About about = null;

        /// <summary>
        /// Service mode only sets the service name and, if configured, starts quarantine uploads.
        /// Tray mode builds the tray icon and menu and, unless manual upload is disabled, wires the
        /// checker, drag bar and pipe listener.
        /// </summary>
        public NotificationIcon(bool isService)
        {
            Application.ThreadException += new ThreadExceptionEventHandler(ApplicationThreadException);

            if (isService)
            {
                Logger.Info("Service is running");
                this.ServiceName = "SyriDor";
                bool isEnabled = false;

                // TryParse leaves isEnabled false when the setting is missing or not a boolean, so
                // quarantine uploads are off by default.
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableQuarantineUploads"], out isEnabled);

                if (isEnabled)
                {
                    new QuarantineDumper(client).start();
                }
            }
            else
            {
                bool disableManualUpload = false;

                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableManualUpload"], out disableManualUpload);

                // Settings are loaded before the hidedragbar flag is read further down.
                UserSettingsStore.init();

                this.notifyIcon = new NotifyIcon();
                if (disableManualUpload == true)
                {
                    // The slim menu has only Help and About, because the drag bar and analysis
                    // overview are never created in this mode.
                    this.notificationMenu = new ContextMenu(InitializeMenuSlim());
                }
                else
                {
                    this.notificationMenu = new ContextMenu(InitializeMenu());
                }

                this.notifyIcon.DoubleClick += IconDoubleClick;
                var resources = new System.ComponentModel.ComponentResourceManager(typeof(NotificationIcon));
                this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                this.notifyIcon.ContextMenu = this.notificationMenu;

                System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                this.notifyIcon.Text = "SyriDor " + fileVersionInfo.FileMajorPart.ToString() + "." + fileVersionInfo.FileMinorPart.ToString();

                if (disableManualUpload == false)
                {
                    // The drag bar gets its own menu array from a second InitializeMenu call
                    // instead of sharing the tray menu's items.
                    dragBar = new DragArea(checker, InitializeMenu());
                    analysisOverview = new AnalysisOverview(checker, client);
                    // The drag area and the client are set before checker.start(), so the
                    // checker's work always has both available.
                    checker.setDragArea(dragBar);
                    checker.setDortatecSandboxClient(client);
                    checker.start();
                    analysisOverview.start();

                    if (UserSettingsStore.getBoolean("hidedragbar") == false)
                    {
                        dragBar.Show();
                    }

                    // The hidden form is created and shown on the thread that later runs
                    // Application.Run, which gives showError a window handle to BeginInvoke onto
                    // that message loop from other threads.
                    FakeForm fakeForm = new FakeForm();
                    fakeForm.Visible = false;
                    fakeForm.WindowState = FormWindowState.Minimized;
                    fakeForm.Show();

                    // Exactly two processes of this name means the service and this tray are both
                    // running. Any other count triggers the "service not started" notification.
                    if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length != 2)
                    {
                        fakeForm.showError(Translater.getText("ServiceNoStartTitle"), Translater.getText("ServiceNoStartMsg"));
                    }
                            
                    // Background thread, so a pipe wait that never returns does not keep the
                    // process alive at exit. STA is set because the uploads it triggers may touch
                    // WinForms UI.
                    Thread t = new Thread(notificationThread);
                    t.IsBackground = true;
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }

                // A non-background thread, so a pending update prompt keeps the process alive
                // until it is answered.
                new Thread(checkForUpdate).Start();

                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            }
        }

        /// <summary>
        /// Saves the checker's state when the process exits, in both the tray and Ctrl+C shutdown
        /// paths.
        /// </summary>
        private void OnProcessExit(object sender, EventArgs e)
        {
            checker.Serialize();
        }

        /// <summary>
        /// Runs a single-instance pipe server forever. Each connection is read line by line, and
        /// the fields of each line go into FileDetails in the order ServiceTrayChannel wrote them:
        /// temp path, process, real path.
        /// </summary>
        private void notificationThread()
        {
            NamedPipeServerStream s = new NamedPipeServerStream("SyriDorPipe", PipeDirection.InOut);

            while (true)
            {
                s.WaitForConnection();
                StreamReader sr = new StreamReader(s);

                try
                {
                    while (true)
                    {
                        // When the client disconnects, ReadLine returns null and path.Length
                        // throws. The outer catch then logs, closes this server and creates a new
                        // one for the next client.
                        string path = sr.ReadLine();
                        if (path.Length == 0)
                            continue;

                        FileDetails result = null;

                        try
                        {
                            // For example, the line "C:\t\x\a.exe;proc.exe;C:\a.exe" gives
                            // TmpFilePath C:\t\x\a.exe, Process proc.exe and RealFilePath
                            // C:\a.exe. A line with fewer than three fields throws, is logged and
                            // skipped.
                            result = new FileDetails(path.Split(';')[0], path.Split(';')[1], path.Split(';')[2], null,null,null,DateTime.Now);
                        }
                        catch(Exception ex)
                        {
                            Logger.Error("Could not unmarshal to FileDetails object: " + ex);
                            continue;
                        }

                        Logger.Info("Interesting file: " + result.RealFilePath);
                        // The second argument is true, the same flag the sandbox client's upload
                        // takes as AutoUpload.
                        checker.upload(new List<FileDetails>() { result }, true);

                        try
                        {
                            // The whole directory containing the temp file is removed recursively,
                            // not just the file. Failure is logged and the loop goes on.
                            Directory.Delete(Path.GetDirectoryName(result.TmpFilePath), true);
                        }
                        catch(Exception e)
                        {
                            Logger.Error("Unable to delete temp file: " + result.TmpFilePath, e);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to receive pipe message from client", e);
                    s.Close();
                    s = new NamedPipeServerStream("SyriDorPipe", PipeDirection.InOut);
                }
                finally
                {
                    // Disconnecting lets the next WaitForConnection on the same server accept a
                    // new client. A server recreated in the catch is not connected, so it is
                    // skipped here.
                    if (s.IsConnected)
                    {
                        s.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// If About reports an update, the user is asked with OK/Cancel, and only OK launches it.
        /// </summary>
        private void checkForUpdate()
        {
            string downloadLink = "";

            if (About.isUpdateAvailable(out downloadLink))
            {
                if (System.Windows.Forms.MessageBox.Show(Translater.getText("AskForUpdate"), "SyriDor", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question)
                    == System.Windows.Forms.DialogResult.OK)
                {
                    About.launchUpdate();
                }
            }
        }

        /// <summary>
        /// Receives WinForms UI-thread exceptions, which reach this handler instead of a default
        /// dialog because Main sets UnhandledExceptionMode.CatchException.
        /// </summary>
        void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            this.HandleException(e.Exception);
        }

        /// <summary>
        /// Logs exceptions from any thread that WinForms does not catch. It is registered in Main
        /// before either role starts.
        /// </summary>
        private static void currentDomainUnhandledException(
        object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error("Unknown exception", (Exception)e.ExceptionObject);
        }

        private void HandleException(Exception e)
        {
            Logger.Error("Global unhandled exception", e);
        }

        /// <summary>
        /// An invisible form that exists only to provide a UI-thread handle for marshalling
        /// notifications.
        /// </summary>
        private class FakeForm : Form
        {
            public FakeForm()
            {
                this.Load += delegate (Object a, EventArgs c)
                {
                    this.Hide();
                };
                // Mono makes the form visible again after Load; hiding it once shown lasts there too.
                this.Shown += delegate (Object a, EventArgs c)
                {
                    this.Hide();
                };
            }

            /// <summary>
            /// May be called from any thread. The error window is created on the form's own thread
            /// through BeginInvoke, which needs the handle created by Show.
            /// </summary>
            public void showError(String title, String msg)
            {
                this.BeginInvoke(new Action(delegate ()
                {
                    new NotificationWindowError(title,msg).Show();
                }));
            }
        }

        /// <summary>
        /// The full menu. A "-" item renders as a separator.
        /// </summary>
        public MenuItem[] InitializeMenu()
        {
            MenuItem[] child = new MenuItem[] {
                new MenuItem(Translater.getText("HideBar"), menuHideBarClick),
                new MenuItem(Translater.getText("ShowBar"), menuShowBarClick),
                new MenuItem("-"),
                new MenuItem(Translater.getText("ShowAnalysis"), menuShowAnalysisClick),
                new MenuItem("-"),
                new MenuItem(Translater.getText("Help"), menuShowHelpClick),
                new MenuItem(Translater.getText("About"), menuAboutClick)
                };

            return child;
        }

        public MenuItem[] InitializeMenuSlim()
        {
            MenuItem[] child = new MenuItem[] {
                new MenuItem(Translater.getText("Help"), menuShowHelpClick),
                new MenuItem(Translater.getText("About"), menuAboutClick)
                };

            return child;
        }

        /// <summary>
        /// Exactly one argument of --install or --uninstall runs setup and returns. Otherwise an
        /// interactive session, or Mono not hosted by mono-service, runs the tray, and anything
        /// else runs as a Windows service.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 1 && args[0].Equals("--install"))
            {
                Logger.Info("Installing service");
                try
                {
                    // Registering the executing assembly runs SrvInstaller.
                    ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to install service", e);
                }
                try
                {
                    ServiceController ctl = new ServiceController("SyriDor");

                    // After installing, the service is started unless it is already running.
                    // Failing to check or start it exits with code 1, and success exits with 0.
                    if (ctl.Status != ServiceControllerStatus.Running)
                    {
                        ctl.Start();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to start or check status of service", e);
                    Environment.Exit(1);
                }
                Environment.Exit(0);
                return;
            }
            else if (args.Length == 1 && args[0].Equals("--uninstall"))
            {
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                return;
            }

            AppDomain.CurrentDomain.UnhandledException +=
                 new UnhandledExceptionEventHandler(currentDomainUnhandledException);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            try
            {
                // Under Mono a service is hosted by mono-service.exe, so any other Mono launch is
                // treated as an interactive tray run.
                if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && !Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe")))
                {
                    // Override the log4net file appender at runtime, as we cannot config the log file in the "config.xml"
                    // since the path depends on which process(service or executable) is running this code.
                    var root = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root;
                    var fileAppender = root.Appenders
                                            .Cast<log4net.Appender.IAppender>()
                                            .FirstOrDefault(x => x is log4net.Appender.FileAppender);
                    if (fileAppender is log4net.Appender.FileAppender)
                    {
                        var fa = (log4net.Appender.FileAppender)fileAppender;
                        // Keeps the configured log directory but changes the file name, so the
                        // tray and the service write separate logs. ActivateOptions applies the
                        // new path.
                        fa.File = Path.GetDirectoryName(fa.File) + "\\joesandboxdetectgui.log";
                        fa.ActivateOptions();
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    bool createdNew = true;
                    // The named mutex allows only one tray per machine. createdNew is false when
                    // another process already owns it.
                    using (Mutex mutex = new Mutex(true, "SyriDor", out createdNew))
                    {
                        if (createdNew)
                        {
                            NotificationIcon notificationIcon = new NotificationIcon(isService: false);
                            notificationIcon.notifyIcon.Visible = true;
                            // Mono has no session end to close the tray: Ctrl+C (SIGINT) ends it the same way.
                            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
                            {
                                // Cancelling stops the runtime from killing the process at once.
                                // Each open form is closed on its own thread through Invoke, then
                                // Application.Exit ends Run, so the tray icon below is disposed.
                                e.Cancel = true;
                                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                                    form.Invoke(new Action(form.Close));
                                Application.Exit();
                            };
                            Application.Run();
                            notificationIcon.notifyIcon.Dispose();
                        }
                        else
                        {
                            // Restore already running process instance to have only one tray icon instance
                            ShowWindow(FindWindow(null, "SyriDor"), SW_RESTORE);
                            Environment.Exit(1);
                        }
                    }
                }
                else
                {
                    Logger.Info("Start Service");
                    // Hands control to the service host; OnStart and OnStop only log.
                    Run(new NotificationIcon(isService: true));
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Error during service start", ex);
            }
        }

        /// <summary>
        /// When ThreadRun is false, the old overview's thread has finished. It is waited for and
        /// replaced by a new, started overview. Otherwise the existing window is shown and brought
        /// to the front.
        /// </summary>
        private void menuShowAnalysisClick(Object sender, EventArgs e)
        {
            if (analysisOverview.ThreadRun == false)
            {
                //We have to wait for the thread to be ready to end, this operation is instant
                analysisOverview.waitForEnd();

                analysisOverview = new AnalysisOverview(checker, client);
                analysisOverview.start();
                analysisOverview.Show();
            }
            else
            {
                analysisOverview.Show();
                analysisOverview.Activate();
            }
        }

        private void menuShowHelpClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://docs.example/guides/sandboxdetect/html/guide.html");
        }

        /// <summary>
        /// Shows the bar first and then persists the choice that the constructor reads at startup.
        /// A failed save is only logged.
        /// </summary>
        private void menuShowBarClick(Object sender, EventArgs e)
        {
            dragBar.Show();
            try { UserSettingsStore.storeBoolean("hidedragbar", false); } catch (System.Exception ex) { Logger.Warn("Could not persist dragBar show: " + ex.Message); }
        }

        private void menuHideBarClick(Object sender, EventArgs e)
        {
            dragBar.Hide();
            try { UserSettingsStore.storeBoolean("hidedragbar", true); } catch (System.Exception ex) { Logger.Warn("Could not persist dragBar hide: " + ex.Message); }
        }

        /// <summary>
        /// Any earlier About window is closed first, with errors ignored (for example when the user
        /// already closed it), so only the newest one stays open.
        /// </summary>
        private void menuAboutClick(Object sender, EventArgs e)
        {
            if (about != null)
            {
                try { about.Close(); }
                catch (Exception) { }
            }

            about = new About();
            about.Show();
        }

        private void IconDoubleClick(object sender, EventArgs e)
        {
            dragBar.Show();
        }

        protected override void OnStart(string[] args)
        {
            Logger.Info("Service started");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            base.OnStop();
            Logger.Info("Service stopped");
        }
    }

    /// <summary>
    /// Client end of SyriDorPipe. It keeps one connection open across calls and rebuilds it after a
    /// failed send.
    /// </summary>
    public class ServiceTrayChannel
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ServiceTrayChannel));
        private NamedPipeClientStream pipeClient;
        private StreamWriter pipeWriter;
        LinkedList<string> notifications = new LinkedList<string>();

        /// <summary>
        /// Closes the writer before the pipe, ignoring errors, including the case where no
        /// connection was ever made.
        /// </summary>
        public void stop()
        {
            try
            {
                pipeWriter.Close();
            }
            catch (Exception) { }

            try
            {
                pipeClient.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false without connecting unless exactly two processes of this name exist, so
        /// nothing is sent when no tray is running. Otherwise it tries at most twice and returns
        /// true as soon as one line is written and flushed.
        /// </summary>
        public bool sendNotification(FileDetails FileToSubmit)
        {
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length != 2)
            {
                return false;
            }

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    //Starting connection and stream
                    if (pipeClient == null)
                    {
                        Logger.Info("Init pipe client");
                        pipeClient = new NamedPipeClientStream(".", "SyriDorPipe", PipeDirection.InOut, PipeOptions.None);
                        //Connect with timeout 60sec
                        pipeClient.Connect(60000);
                        pipeWriter = new StreamWriter(pipeClient);
                    }

                    if (pipeClient.IsConnected)
                    {
                        Logger.Info("Send data");
                        // The line format must match the Split(';') order in notificationThread:
                        // temp path, process, real path.
                        pipeWriter.WriteLine(FileToSubmit.TmpFilePath + ';' + FileToSubmit.Process + ';' + FileToSubmit.RealFilePath);
                        pipeWriter.Flush();
                        return true;
                    }
                    else
                    {
                        Logger.Warn("Unable to connect to server");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to send pipe message to server", e);
                    if( i == 0 )
                    {
                        Logger.Error("This was try 1, closing pipe and trying again");
                    }

                    try
                    {
                        pipeClient.Close();
                    }
                    catch (Exception) { }

                    // Nulling the client makes the next loop pass, or the next call, build a fresh
                    // connection.
                    pipeClient = null;

                    try
                    {
                        pipeWriter.Close();
                    }
                    catch (Exception) { }
                }
            }
            // Reached after both attempts fail or the pipe never reports connected.
            return false;
        }
    }
}
