/*
 * Checks that AnalysisOverview shows a submission held only in the checker's SerializedSubmissions
 * as one grid row with file name, verdict and the download and copy cell texts. The submission is
 * built by hand with a webid and key, so no server is involved. The window is shown and started,
 * then the test pumps messages so its periodic refresh runs before the row is read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyriDor.Tests
{
    public class AnalysisOverviewTests
    {
        [Fact]
        public void earlierSubmissionIsListedOnceWithItsButtons()
        {
            UserSettingsStore.SettingStorePath = TestSandbox.newFolder() + System.IO.Path.DirectorySeparatorChar;
            AnalysisChecker Checker = new AnalysisChecker();
            AnalysisChecker.Submission Earlier = new AnalysisChecker.Submission();
            Earlier.FileName = "earlier.exe";
            Earlier.OverallDetection = DortatecSandboxClient.DetectionStatus.Malicious;
            Earlier.MostImporantWebId = 1234;
            Earlier.EncryptionKey = "key";
            Checker.SerializedSubmissions.Add(Earlier);

            AnalysisOverview Overview = new AnalysisOverview(Checker, new DortatecSandboxClient());
            DataGridView Grid = Overview.Controls.OfType<DataGridView>().Single();
            Overview.Show();
            Overview.start();
            // The grid is refreshed once a second on this, the window's thread.
            for (int i = 0; i < 50; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            DataGridViewRow Row = Assert.Single(Grid.Rows.Cast<DataGridViewRow>());
            Overview.Close();

            // The submission records the grid row it occupies, 0 for the only row.
            Assert.Equal(0, Earlier.RowIndex);
            Assert.Equal(new object[] { "earlier.exe", "Malicious", "download", "copy" }, Enumerable.Range(1, 4).Select(Column => Row.Cells[Column].Value));
        }
    }
}
