using System;
using System.Windows.Forms;

namespace SyriDor
{
    /// <summary>Fades a notification window in and, after a delay, out and closes it.</summary>
    public class FormFader
    {
        private const int StepInterval = 50;
        // Ten steps of 50 ms: a fade takes half a second.
        private const double OpacityStep = 0.1;

        private Form Form;

        public FormFader(Form Form)
        {
            this.Form = Form;
        }

        public void fadeIn()
        {
            Form.Opacity = 0;
            fade(OpacityStep, null);
        }

        public void fadeOut(int DelayMs)
        {
            Timer Delay = createTimer(DelayMs);
            Delay.Tick += delegate
            {
                Delay.Dispose();
                fade(-OpacityStep, Form.Close);
            };
        }

        private void fade(double Step, Action Done)
        {
            Timer Timer = createTimer(StepInterval);
            Timer.Tick += delegate
            {
                Form.Opacity = Math.Round(Math.Min(1, Math.Max(0, Form.Opacity + Step)), 1);
                if (Form.Opacity == 0 || Form.Opacity == 1)
                {
                    Timer.Dispose();
                    Done?.Invoke();
                }
            };
        }

        /// <summary>A started timer that ends with the form.</summary>
        private Timer createTimer(int Interval)
        {
            Timer Timer = new Timer();
            Timer.Interval = Interval;
            Form.FormClosed += delegate { Timer.Dispose(); };
            Timer.Start();
            return Timer;
        }
    }
}
