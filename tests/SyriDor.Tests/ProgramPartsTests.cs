/*
 * Unit tests for the tray program's smaller pieces, each on its own. They cover translated labels,
 * boolean settings under a throwaway folder, and password zips built with SharpZipLib. They also
 * cover file drops built from a DataObject and the update check against the shared test server's
 * version. The update test sets the server's version and puts it back in a finally block, because
 * the server is shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace SyriDor.Tests
{
    /// <summary>The smaller parts the tray program rests on: labels, settings, report zips, drops, updates.</summary>
    public class ProgramPartsTests
    {
        [Fact]
        public void labelsComeFromTranslationXml()
        {
            Assert.Equal("Hide bar", Translater.getText("HideBar"));
            Assert.Equal("Malicious", Helper.ReplaceDetectionWithLabel(DortatecSandboxClient.DetectionStatus.Malicious));
            // An unknown key gives "Unknown" rather than throwing.
            Assert.Equal("Unknown", Translater.getText("NoSuchKey"));
        }

        [Fact]
        public void booleanSettingIsStoredThenCleared()
        {
            // The trailing separator keeps the store's files inside the new folder.
            UserSettingsStore.SettingStorePath = TestSandbox.newFolder() + Path.DirectorySeparatorChar;
            UserSettingsStore.storeBoolean("hidedragbar", true);
            Assert.True(UserSettingsStore.getBoolean("hidedragbar"));
            // Storing false must overwrite the earlier true, not leave it in place.
            UserSettingsStore.storeBoolean("hidedragbar", false);
            Assert.False(UserSettingsStore.getBoolean("hidedragbar"));
        }

        [Fact]
        public void reportZipOpensOnlyWithItsPassword()
        {
            string ZipFile = Path.Combine(TestSandbox.newFolder(), "report.zip");
            using (ZipOutputStream Zip = new ZipOutputStream(File.Create(ZipFile)))
            {
                // The password encrypts the entry written next. The same password must be given
                // when extracting.
                Zip.Password = "right";
                Zip.PutNextEntry(new ZipEntry("report.html"));
                byte[] Report = Encoding.UTF8.GetBytes("<html>report</html>");
                Zip.Write(Report, 0, Report.Length);
            }

            // Returns the path of the extracted report file under its entry name.
            string ReportFile = Helper.GetReportFromEncryptedZip(ZipFile, "right");
            Assert.Equal("report.html", Path.GetFileName(ReportFile));
            Assert.Equal("<html>report</html>", File.ReadAllText(ReportFile));

            // A wrong password has to fail with some exception, not yield an empty or garbled
            // file.
            Assert.ThrowsAny<Exception>(() => Helper.ExtractZipFile(ZipFile, "wrong", TestSandbox.newFolder()));
        }

        [Fact]
        public void droppedFilesAreTakenAndFoldersLeft()
        {
            string Folder = TestSandbox.newFolder();
            string FilePath = Path.Combine(Folder, "dropped.txt");
            System.IO.File.WriteAllText(FilePath, "dropped");
            // The drop holds one file and one folder. Only the file should come back.
            DataObject Data = new DataObject(DataFormats.FileDrop, new string[] { FilePath, Folder });

            List<FileDetails> Files = DragExtractor.extract(new DragEventArgs(Data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));

            FileDetails Dropped = Assert.Single(Files);
            Assert.Equal(FilePath, Dropped.TmpFilePath);
            // For a plain file drop, the temp path and the real path are the same path.
            Assert.Equal(FilePath, Dropped.RealFilePath);
        }

        [Fact]
        public void updateIsOfferedOnlyWhenTheFeedIsNewer()
        {
            string DownloadLink;
            try
            {
                TestSandbox.Server.Version = "1.1.0.0";
                Assert.True(About.isUpdateAvailable(out DownloadLink));
                Assert.EndsWith("/SyriDorSetup.exe", DownloadLink);

                TestSandbox.Server.Version = "1.0.0.0";
                // An equal version does not count as an update.
                Assert.False(About.isUpdateAvailable(out DownloadLink));
            }
            finally
            {
                TestSandbox.Server.Version = "1.0.0.0";
            }
        }
    }
}
