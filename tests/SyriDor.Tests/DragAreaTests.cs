/*
 * Checks on a real, shown DragArea that showLoadingAnimation makes the loadingGif control visible
 * and that showDropAnimation then brings back the drop control and hides the GIF. Both calls run
 * on a worker thread while the test thread pumps window messages.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyriDor.Tests
{
    public class DragAreaTests
    {
        /// <summary>Runs Call on a worker thread, as the checker does, while this window thread pumps.</summary>
        private static bool runOnWorker(Action Call)
        {
            Thread Worker = new Thread(() => Call());
            Worker.IsBackground = true;
            Worker.Start();
            // Waits in steps of 50 ms, pumping messages between them, for at most 100 steps, about
            // 5 s.
            for (int i = 0; i < 100 && !Worker.Join(50); i++)
                Application.DoEvents();
            // True only if the call returned in that time; a call left waiting on the window
            // thread keeps the worker alive and fails the assertion.
            return !Worker.IsAlive;
        }

        [Fact]
        public void barGoesBackToItsDropIconWhenNothingIsPending()
        {
            DragArea Bar = new DragArea(new AnalysisChecker(), new MenuItem[0]);
            Bar.Show();

            Assert.True(runOnWorker(Bar.showLoadingAnimation));
            Assert.True(Bar.Controls.Find("loadingGif", true)[0].Visible);
            Assert.True(runOnWorker(Bar.showDropAnimation));

            Assert.True(Bar.Controls.Find("drop", true)[0].Visible);
            Assert.False(Bar.Controls.Find("loadingGif", true)[0].Visible);
            Bar.Hide();
        }
    }
}
