/*
 * Drives DortatecSandboxClient's upload, getStatus, getDetection and downloadReport against
 * SandboxServer and checks both what the server received and what the client makes of its answers.
 * Samples are written to new files, uploaded and deleted once upload returns; waitUntilFinished
 * then polls until the server, 3 s after receipt, reports finished with a webid. Expected verdicts
 * follow SandboxServer's rules: the EICAR text gives Malicious, a sample starting with MZ gives
 * SuspiciousExpert, anything else Clean, and an empty sample gets no webid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SandboxStub;
using Xunit;
using static SyriDor.DortatecSandboxClient;

namespace SyriDor.Tests
{
    /// <summary>DortatecSandboxClient against the sandbox stand-in (TestSandbox).</summary>
    public class DortatecSandboxClientTests
    {
        /// <summary>
        /// ISO-8859-1 maps each char from U+0000 to U+00FF to one byte of the same value, so
        /// strings here become exact byte arrays.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private readonly SandboxServer Server = TestSandbox.Server;
        private readonly DortatecSandboxClient Client = new DortatecSandboxClient();

        [Fact]
        public void uploadedSampleIsAnalysedAndDetectedMalicious()
        {
            // EICAR followed by every byte value and a trailing "\r", so the upload must be byte exact.
            byte[] Sample = Latin1.GetBytes(TestSandbox.Eicar + "\r\n").Concat(Enumerable.Range(0, 256).Select(b => (byte)b)).Concat(new byte[] { 13 }).ToArray();
            string FileName;
            int Id = submit(Sample, null, out FileName);

            Submission Received = Server.getSubmission(Id);
            // Compared byte for byte; SandboxServer parses the multipart body as latin1 and splits
            // on newline plus boundary, so any change to the bytes, such as a lost trailing 13,
            // fails here.
            Assert.Equal(Sample, Received.Sample);
            // SandboxServer strips any path from the filename the client sends, leaving the bare
            // random name.
            Assert.Equal(FileName, Received.FileName);
            Assert.StartsWith("SyriDor: ", Received.Comments);
            // After the prefix the comments must be a JSON object; JObject.Parse throws otherwise.
            Assert.NotNull(JObject.Parse(Received.Comments.Substring("SyriDor: ".Length)));

            List<AnalysisStatus> Seen = new List<AnalysisStatus>();
            int WebId = waitUntilFinished(Id, Seen);
            // With a poll every 200 ms and the server changing state at 1 s and 3 s, each state is
            // seen at least once and Seen keeps only changes, so exactly these three appear.
            Assert.Equal(new List<AnalysisStatus> { AnalysisStatus.Submitted, AnalysisStatus.Running, AnalysisStatus.Finished }, Seen);
            // SandboxServer's webid is the submission id plus 1000, so any real one is positive.
            Assert.True(WebId > 0);

            string Error;
            Assert.Equal(DetectionStatus.Malicious, Client.getDetection(WebId, out Error, null));
            // On success getDetection sets Error to an empty string, not null.
            Assert.Equal("", Error);
        }

        [Theory]
        [InlineData("MZ\u0090\u00ff PE header", DetectionStatus.SuspiciousExpert)]
        [InlineData("Just a plain text file.", DetectionStatus.Clean)]
        public void detectionFollowsTheReport(string Content, DetectionStatus Expected)
        {
            string FileName;
            int WebId = waitUntilFinished(submit(Latin1.GetBytes(Content), null, out FileName), null);

            string Error;
            Assert.Equal(Expected, Client.getDetection(WebId, out Error, null));
            Assert.Equal("", Error);
        }

        [Fact]
        public void encryptedReportIsReadWithItsKey()
        {
            string FileName;
            // The key given to upload must reach the server as the submission's password.
            int Id = submit(Latin1.GetBytes(TestSandbox.Eicar), "s3cret key", out FileName);
            Assert.Equal("s3cret key", Server.getSubmission(Id).Password);
            int WebId = waitUntilFinished(Id, null);

            string Error;
            // SandboxServer then sends the report as a password-protected zip, so the same key
            // must be given to read the verdict.
            Assert.Equal(DetectionStatus.Malicious, Client.getDetection(WebId, out Error, "s3cret key"));
            Assert.Equal("", Error);
        }

        [Fact]
        public void wrongAPIKeyGivesNoIdAndTheServerMessage()
        {
            // The key comes from configuration, which tests cannot change; set the client's copy.
            typeof(DortatecSandboxClient).GetField("APIKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Client, "wrong-key");
            string FilePath = writeSample(Latin1.GetBytes(TestSandbox.Eicar));
            string Error;
            int Id = Client.upload(new FileDetails(FilePath, null, FilePath, null, null, null, DateTime.Now), false, null, out Error);
            File.Delete(FilePath);

            // A rejected upload gives -1 and puts the server's 403 message into Error.
            Assert.Equal(-1, Id);
            Assert.Equal("Invalid API key", Error);
        }

        [Fact]
        public void emptySampleFinishesWithoutAnalysis()
        {
            string FileName;
            // SandboxServer finishes an empty sample without a webid, and the status's second item
            // is then -1.
            Assert.Equal(-1, waitUntilFinished(submit(new byte[0], null, out FileName), null));
        }

        [Fact]
        public void unknownReportTypeSetsError()
        {
            string FileName;
            int WebId = waitUntilFinished(submit(Latin1.GetBytes("text"), null, out FileName), null);

            string Error;
            string Report = Path.GetTempFileName();
            // SandboxServer answers 400 with "Unknown report type: " and the type, and the client
            // must carry that message into Error.
            Client.downloadReport(WebId, "no-such-type", Report, out Error);
            File.Delete(Report);
            Assert.Contains("no-such-type", Error);
        }

        private static string writeSample(byte[] Content)
        {
            // A 32-hex-digit random name with .bin, in a folder from TestSandbox.newFolder, so
            // tests never share a sample file.
            string FilePath = Path.Combine(TestSandbox.newFolder(), Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(FilePath, Content);
            return FilePath;
        }

        private int submit(byte[] Content, string EncryptionKey, out string FileName)
        {
            string FilePath = writeSample(Content);
            FileName = Path.GetFileName(FilePath);
            string Error;
            int Id = Client.upload(new FileDetails(FilePath, null, FilePath, null, null, null, DateTime.Now), false, EncryptionKey, out Error);
            // Deleting here means upload must have read the whole file before it returned.
            File.Delete(FilePath);
            // Fails with the client's error text when upload gives no positive id.
            Assert.True(Id > 0, "upload failed: " + Error);
            return Id;
        }

        // Polls getStatus until Finished (at most ~10 s) and returns the webid; Seen collects each status change.
        private int waitUntilFinished(int Id, List<AnalysisStatus> Seen)
        {
            for (int i = 0; i < 50; i++)
            {
                string Error;
                Tuple<AnalysisStatus, int> Status = Client.getStatus(Id, out Error);
                // Every poll must succeed with an empty error, not just the last.
                Assert.Equal("", Error);
                // Records a status only when it differs from the last one recorded.
                if (Seen != null && (Seen.Count == 0 || Seen.Last() != Status.Item1))
                {
                    Seen.Add(Status.Item1);
                }
                if (Status.Item1 == AnalysisStatus.Finished)
                {
                    return Status.Item2;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("Submission " + Id + " did not finish");
        }
    }
}
