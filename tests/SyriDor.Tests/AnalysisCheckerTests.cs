/*
 * Runs AnalysisChecker end to end with a real DortatecSandboxClient against the shared
 * SandboxServer, with a RecordingDragArea in place of the drop bar so each test can compare the
 * exact order of notifications. xUnit builds a new instance for each test, so the constructor
 * gives every test its own folder from TestSandbox, points the settings store at it and writes the
 * EICAR text there as eicar.com. One test follows an upload to a Malicious verdict and then checks
 * that Serialize and a new checker bring the submission back. The other breaks the API key and
 * expects one error and no submission.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using static SyriDor.DortatecSandboxClient;

namespace SyriDor.Tests
{
    /// <summary>AnalysisChecker with the real client against the sandbox stand-in.</summary>
    public class AnalysisCheckerTests
    {
        /// <summary>Records what the checker asks the drop bar to show.</summary>
        private class RecordingDragArea : Framework.IDragArea
        {
            /// <summary>
            /// Entries are added through record, which locks the list, so calls made from threads
            /// other than the test's don't corrupt it.
            /// </summary>
            public List<string> Calls = new List<string>();

            private void record(string Call)
            {
                lock (Calls)
                    Calls.Add(Call);
            }

            public void showNotificationWindowError(string Filenames, string ErrorMsg) { record("error " + Filenames + ": " + ErrorMsg); }
            public void showNotificationWindowDownloadError(string Filenames) { record("download error " + Filenames); }
            public void showNotificationWindowUploaded(string Msg) { record("uploaded " + Msg); }
            /// <summary>
            /// Folds every argument except Client into one line, so a test can check status,
            /// message, webid and key with one string comparison; Status prints by enum name, for
            /// example Malicious.
            /// </summary>
            public void showNotificationWindowStatus(Framework.IDortatecSandboxClient Client, DetectionStatus Status, string Msg, int WebId, string EncryptionKey) { record("status " + Status + " " + Msg + " " + WebId + " " + EncryptionKey); }
            public void showLoadingAnimation() { record("loading"); }
            public void showDropAnimation() { record("drop"); }
        }

        /// <summary>
        /// The tests read back from this server, through getSubmission, what the client actually
        /// sent.
        /// </summary>
        private readonly SandboxStub.SandboxServer Server = TestSandbox.Server;
        private readonly RecordingDragArea DragArea = new RecordingDragArea();
        private readonly DortatecSandboxClient Client = new DortatecSandboxClient();
        private readonly string FilePath;

        public AnalysisCheckerTests()
        {
            string Folder = TestSandbox.newFolder();
            // Points the settings store at this test's folder, with a trailing separator, before
            // any checker is created.
            UserSettingsStore.SettingStorePath = Folder + Path.DirectorySeparatorChar;
            FilePath = Path.Combine(Folder, "eicar.com");
            // The EICAR text is what SandboxServer's verdict function rates malicious.
            File.WriteAllText(FilePath, TestSandbox.Eicar);
        }

        /// <summary>
        /// Every checker shares this test's recording bar and client, so a second checker made in
        /// the same test records into the same Calls list.
        /// </summary>
        private AnalysisChecker newChecker()
        {
            AnalysisChecker Checker = new AnalysisChecker();
            Checker.setDragArea(DragArea);
            Checker.setDortatecSandboxClient(Client);
            return Checker;
        }

        private List<FileDetails> files()
        {
            // One file whose path fills the first and third arguments; the checker reports it by
            // name, which appears as eicar.com in the recorded calls.
            return new List<FileDetails> { new FileDetails(FilePath, null, FilePath, null, null, null, DateTime.Now) };
        }

        [Fact]
        public void uploadedFileIsFollowedToItsVerdictAndKeptAcrossRuns()
        {
            AnalysisChecker Checker = newChecker();
            Checker.start();
            // The cast to object makes the call bind to an upload overload taking object, not the
            // (list, bool) form used in the other test.
            Checker.upload((object)files());

            AnalysisChecker.Submission Submission = Checker.Submissions[0];
            // Right after upload returns, exactly two calls have been recorded: the uploaded
            // notice with the file name, then the loading animation.
            Assert.Equal(new List<string> { "uploaded eicar.com", "loading" }, DragArea.Calls);
            // SandboxServer keeps the sample bytes as received, so equal lengths show that the
            // whole EICAR text was sent.
            Assert.Equal(TestSandbox.Eicar.Length, Server.getSubmission(Submission.SubmissionId).Sample.Length);
            // EncryptReports is true in the tests' App.config.
            Assert.Equal(Server.getSubmission(Submission.SubmissionId).Password, Submission.EncryptionKey);

            // Waits up to 100 × 100 ms, 10 s, for a finished submission; SandboxServer reports
            // finished 3 s (RunningSeconds) after receiving it.
            for (int i = 0; i < 100 && Checker.FinishedSubmissions.Count == 0; i++)
                Thread.Sleep(100);

            // Exactly one finished submission, and it must be the same object as in Submissions,
            // not a copy.
            Assert.Same(Submission, Assert.Single(Checker.FinishedSubmissions));
            // Malicious follows from SandboxServer finding the EICAR text in the sample.
            Assert.Equal(DetectionStatus.Malicious, Submission.OverallDetection);
            Assert.Equal(AnalysisStatus.Finished, Submission.Status);
            // -1 would mean no webid was taken from the finished status.
            Assert.NotEqual(-1, Submission.MostImporantWebId);
            // The pause leaves room for drop-bar calls that may come after the submission appears
            // in FinishedSubmissions.
            Thread.Sleep(200);
            // The status call carries the verdict, file name, webid and encryption key, and the
            // bar returns to its drop icon last.
            Assert.Equal(new List<string> { "uploaded eicar.com", "loading", "status Malicious eicar.com " + Submission.MostImporantWebId + " " + Submission.EncryptionKey, "drop" }, DragArea.Calls);

            // Serialize must store the submission where a new checker with the same settings path
            // finds it, already loaded into SerializedSubmissions by the time newChecker returns.
            Checker.Serialize();
            AnalysisChecker.Submission Stored = Assert.Single(newChecker().SerializedSubmissions);
            Assert.Equal(Submission.SubmissionId, Stored.SubmissionId);
            Assert.Equal(Submission.MostImporantWebId, Stored.MostImporantWebId);
            Assert.Equal(DetectionStatus.Malicious, Stored.OverallDetection);
            Assert.Equal(Submission.EncryptionKey, Stored.EncryptionKey);
        }

        [Fact]
        public void failedUploadShowsOneErrorWithTheServerMessage()
        {
            // The key comes from configuration, which tests cannot change; set the client's copy.
            typeof(DortatecSandboxClient).GetField("APIKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Client, "wrong-key");
            AnalysisChecker Checker = newChecker();
            // The list is checked right after this returns, so the test relies on the error and
            // drop calls having been made by then.
            Checker.upload(files(), true);

            // One error carrying SandboxServer's 403 message, read from errors[0].message, then
            // the drop icon; no uploaded or loading call.
            Assert.Equal(new List<string> { "error eicar.com: Invalid API key", "drop" }, DragArea.Calls);
            // A rejected upload leaves no entry in Submissions.
            Assert.Empty(Checker.Submissions);
        }
    }
}
