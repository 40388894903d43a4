/*
 * Uploads files to the sandbox and polls each accepted submission every three seconds on a
 * background thread until it finishes. When a finished submission has a webid, it fetches the
 * verdict, then reports it through the drop bar. Submissions is shared between the uploading
 * caller and the polling thread and is locked on each access here; a submission leaves the pending
 * set once its status is Finished. setDragArea and setDortatecSandboxClient have to run before
 * upload or start, since both fields are used without checks. Serialize writes finished
 * submissions to submissions.json, and the constructor reads them back on the next run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using log4net;
using Newtonsoft.Json;

namespace SyriDor
{
    /// <summary>
    /// Uploads files, follows each submission to its verdict and keeps the finished ones across runs.
    /// The drop bar and the sandbox are reached only through their Framework interfaces.
    /// </summary>
    public class AnalysisChecker
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AnalysisChecker));

        private const int StatusInterval = 3000;
        private const string HistoryFile = "submissions.json";
        private const string PasswordCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        private const int PasswordLength = 16;

        public class Submission
        {
            public int SubmissionId;
            public string FileName;
            public DateTime Time;
            /// <summary>
            /// Starts as Submitted so a new upload counts as pending; only Finished removes it from
            /// getPendingSubmissions.
            /// </summary>
            public DortatecSandboxClient.AnalysisStatus Status = DortatecSandboxClient.AnalysisStatus.Submitted;
            public DortatecSandboxClient.DetectionStatus OverallDetection = DortatecSandboxClient.DetectionStatus.Unknown;
            public int MostImporantWebId = -1;
            /// <summary>
            /// Null when reports are not encrypted; it is stored with the rest in submissions.json.
            /// </summary>
            public string EncryptionKey;
            /// <summary>The submission's row in the open Analysis Overview, -1 for none.</summary>
            [JsonIgnore]
            public int RowIndex = -1;
        }

        /// <summary>This run's uploads, kept after they finish.</summary>
        public List<Submission> Submissions = new List<Submission>();
        /// <summary>The finished ones among Submissions.</summary>
        public List<Submission> FinishedSubmissions = new List<Submission>();
        /// <summary>Finished submissions of earlier runs.</summary>
        public List<Submission> SerializedSubmissions = new List<Submission>();

        private Framework.IDragArea DragArea;
        private Framework.IDortatecSandboxClient Client;

        public AnalysisChecker()
        {
            try
            {
                // A missing or malformed file is caught and logged; a file holding JSON null keeps
                // the empty list through ??.
                SerializedSubmissions = JsonConvert.DeserializeObject<List<Submission>>(File.ReadAllText(UserSettingsStore.SettingStorePath + HistoryFile)) ?? SerializedSubmissions;
            }
            catch (Exception e)
            {
                Logger.Info("No earlier submissions loaded: " + e.Message);
            }
        }

        public void setDragArea(Framework.IDragArea DragArea)
        {
            this.DragArea = DragArea;
        }

        public void setDortatecSandboxClient(Framework.IDortatecSandboxClient Client)
        {
            this.Client = Client;
        }

        /// <summary>
        /// Files must be a List&lt;FileDetails&gt; or the cast throws; these uploads are not
        /// automatic.
        /// </summary>
        public void upload(object Files)
        {
            upload((List<FileDetails>)Files, false);
        }

        public void upload(List<FileDetails> Files, bool AutoUpload)
        {
            bool encryptReports = false;
            // TryParse leaves false for a missing or unparsable setting, so encryption is off
            // unless the setting reads true.
            bool.TryParse(ConfigurationManager.AppSettings["EncryptReports"], out encryptReports);

            List<string> Uploaded = new List<string>();
            List<string> Failed = new List<string>();
            string Error = "";

            foreach (FileDetails File in Files)
            {
                // Each file gets its own key, which finish later passes to getDetection and the
                // notification.
                string EncryptionKey = encryptReports ? createPassword() : null;
                string FileName = Path.GetFileName(File.RealFilePath);
                string UploadError;
                int SubmissionId = Client.upload(File, AutoUpload, EncryptionKey, out UploadError);

                if (SubmissionId == -1)
                {
                    Failed.Add(FileName);
                    // Only the last error is kept; it is shown once beside all the failed names.
                    Error = UploadError;
                    continue;
                }

                Submission Submission = new Submission();
                Submission.SubmissionId = SubmissionId;
                Submission.FileName = FileName;
                Submission.Time = DateTime.Now;
                Submission.EncryptionKey = EncryptionKey;
                // Locked because the polling thread reads the list through getPendingSubmissions.
                lock (Submissions)
                    Submissions.Add(Submission);
                Uploaded.Add(FileName);
            }

            if (Failed.Count > 0)
            {
                DragArea.showNotificationWindowError(String.Join(", ", Failed), Error);
            }
            if (Uploaded.Count > 0)
            {
                DragArea.showNotificationWindowUploaded(String.Join(", ", Uploaded));
                DragArea.showLoadingAnimation();
            }
            // If every file failed and nothing else is pending, the drop animation returns; if
            // a.exe fails and b.exe succeeds, an error names a.exe, a notice names b.exe, and the
            // loading animation stays.
            if (getPendingSubmissions().Count == 0)
            {
                DragArea.showDropAnimation();
            }
        }

        /// <summary>Follows the submissions on a background thread until each has its verdict.</summary>
        public void start()
        {
            Thread Checker = new Thread(checkSubmissions);
            Checker.IsBackground = true;
            Checker.Start();
        }

        private void checkSubmissions()
        {
            while (true)
            {
                Thread.Sleep(StatusInterval);
                // A copy taken under the lock: uploads added during the round wait for the next
                // one.
                List<Submission> Pending = getPendingSubmissions();

                foreach (Submission Submission in Pending)
                {
                    string Error;
                    Tuple<DortatecSandboxClient.AnalysisStatus, int> Status = Client.getStatus(Submission.SubmissionId, out Error);

                    if (Status.Item1 == DortatecSandboxClient.AnalysisStatus.Finished)
                    {
                        finish(Submission, Status.Item2);
                    }
                    else if (Status.Item1 == DortatecSandboxClient.AnalysisStatus.Running || Status.Item1 == DortatecSandboxClient.AnalysisStatus.Submitted)
                    {
                        Submission.Status = Status.Item1;
                    }
                    else
                    {
                        // Asked again on the next round.
                        Logger.Warn("Status of submission " + Submission.SubmissionId + ": " + Status.Item1 + " " + Error);
                    }
                }

                // Shows the drop animation once, when this round finished the last pending
                // submission, instead of on every idle round.
                if (Pending.Count > 0 && getPendingSubmissions().Count == 0)
                {
                    DragArea.showDropAnimation();
                }
            }
        }

        private void finish(Submission Submission, int WebId)
        {
            string Error = "";
            Submission.MostImporantWebId = WebId;
            // Without a webid no analysis ran, and the verdict stays Unknown.
            if (WebId != -1)
            {
                Submission.OverallDetection = Client.getDetection(WebId, out Error, Submission.EncryptionKey);
            }
            // Marks it finished in place, which drops it from getPendingSubmissions on the next
            // round.
            Submission.Status = DortatecSandboxClient.AnalysisStatus.Finished;
            // Locked against Serialize, which copies this list.
            lock (FinishedSubmissions)
                FinishedSubmissions.Add(Submission);
            Logger.Info("Submission " + Submission.SubmissionId + " finished: " + Submission.OverallDetection + " " + Error);

            DragArea.showNotificationWindowStatus(Client, Submission.OverallDetection, Submission.FileName, WebId, Submission.EncryptionKey);
        }

        private List<Submission> getPendingSubmissions()
        {
            // FindAll returns a new list, so callers can iterate it after the lock is released.
            lock (Submissions)
                return Submissions.FindAll(Submission => Submission.Status != DortatecSandboxClient.AnalysisStatus.Finished);
        }

        private static string createPassword()
        {
            byte[] RandomBytes = new byte[PasswordLength];
            using (RNGCryptoServiceProvider Random = new RNGCryptoServiceProvider())
            {
                Random.GetBytes(RandomBytes);
            }
            // Maps each random byte into the 57-character alphabet, which leaves out I, O, l, 0
            // and 1: byte 200 gives 200 % 57 = 29, the character f.
            return new string(RandomBytes.Select(Byte => PasswordCharacters[Byte % PasswordCharacters.Length]).ToArray());
        }

        public void showAreaNotificationDownloadError(string FileName)
        {
            DragArea.showNotificationWindowDownloadError(FileName);
        }

        /// <summary>Stores the finished submissions of this run and earlier ones, newest first.</summary>
        public void Serialize()
        {
            try
            {
                List<Submission> History;
                lock (FinishedSubmissions)
                    History = Enumerable.Reverse(FinishedSubmissions).ToList();
                lock (SerializedSubmissions)
                    History.AddRange(SerializedSubmissions);
                // Rewrites the whole file; any failure is logged, not rethrown.
                File.WriteAllText(UserSettingsStore.SettingStorePath + HistoryFile, JsonConvert.SerializeObject(History));
            }
            catch (Exception e)
            {
                Logger.Error("Unable to store the submissions", e);
            }
        }
    }
}
