/*
 * Checks the named-pipe path from the tray program to the sandbox. The test writes a sample into a
 * fresh folder and builds a NotificationIcon as the tray side. It then sends one
 * semicolon-separated line over "SyriDorPipe" and pumps window messages until that folder is gone.
 * Afterwards it checks the checker's only submission: the sample bytes and the JSON comments.
 */
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyriDor.Tests
{
    public class NotificationIconTests
    {
        [Fact]
        public void fileHandedOverThePipeIsUploadedAndItsFolderDeleted()
        {
            SandboxStub.SandboxServer Server = TestSandbox.Server;
            // Settings go to a fresh folder, so nothing stored earlier changes how the upload
            // behaves.
            UserSettingsStore.SettingStorePath = TestSandbox.newFolder() + Path.DirectorySeparatorChar;
            string Folder = TestSandbox.newFolder();
            string TmpFilePath = Path.Combine(Folder, "invoice.com");
            File.WriteAllText(TmpFilePath, TestSandbox.Eicar);

            // The tray side as Main starts it; its constructor starts the pipe's notificationThread.
            NotificationIcon Icon = new NotificationIcon(isService: false);
            using (NamedPipeClientStream Pipe = new NamedPipeClientStream(".", "SyriDorPipe", PipeDirection.InOut))
            {
                Pipe.Connect(10000);
                StreamWriter Writer = new StreamWriter(Pipe);
                // Line format is temp file path, process name, then real file path. The assertions
                // show that the third part becomes "File path" and the second becomes "Process".
                Writer.WriteLine(TmpFilePath + @";outlook.exe;C:\Users\alice\Downloads\invoice.com");
                Writer.Flush();
                // The upload's windows are shown on this, the forms' thread.
                for (int i = 0; i < 200 && Directory.Exists(Folder); i++)
                {
                    // Messages must be pumped here because the upload shows its windows on this
                    // thread. The loop gives up after 200 rounds of 50 ms, about 10 seconds, even
                    // if the folder remains.
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
            }

            // The folder is removed as well as the file inside it.
            Assert.False(Directory.Exists(Folder));
            // The checker is a private instance field read by reflection. Its Submissions must
            // hold exactly one entry.
            AnalysisChecker Checker = (AnalysisChecker)typeof(NotificationIcon).GetField("checker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Icon);
            SandboxStub.Submission Received = Server.getSubmission(Assert.Single(Checker.Submissions).SubmissionId);
            Assert.Equal(TestSandbox.Eicar, System.Text.Encoding.ASCII.GetString(Received.Sample));
            // The comments text is the prefix "SyriDor: " followed by a JSON object.
            JObject Comments = JObject.Parse(Received.Comments.Substring("SyriDor: ".Length));
            Assert.Equal(@"C:\Users\alice\Downloads\invoice.com", (string)Comments["File path"]);
            Assert.Equal("outlook.exe", (string)Comments["Process"]);
        }
    }
}
