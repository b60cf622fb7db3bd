/*
 * Fades a message Border in, holds it fully opaque for one second, then fades it out, using two
 * dispatcher timers on the UI thread. The first timer changes opacity by 0.01 every 10 ms, so a
 * full fade takes about 100 ticks. Reaching 1 stops it and starts the one-second timer, which
 * stops itself and calls Hide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows.Threading;

namespace TalroLix
{
    public class QuickMessagePanel
    {
        private Border border;
        private DispatcherTimer timer;
        private DispatcherTimer timer2;
        private double Increment;
        public double Timeout = 1000;

        public QuickMessagePanel(Border border)
        {
            this.border = border;
            timer = new DispatcherTimer();
            timer.Tick += timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 0, 0, 10);

            timer2 = new DispatcherTimer();
            timer2.Tick += timer2_Tick;
            timer2.Interval = new TimeSpan(0, 0, 0, 1, 0);
        }

        public void End()
        {
            if (timer!=null)
            {
                timer.Stop();
                timer.Tick -= timer_Tick;
                timer = null;
            }
            if (timer2 != null)
            {
                timer2.Stop();
                timer2.Tick -= timer2_Tick;
                timer2 = null;
            }
        }

        public void Show()
        {
            Increment = 0.01;
            // The first step is applied at once, so a Border starting at 0 is already visible
            // before the first tick.
            border.Opacity += Increment;
            timer.Start();
        }

        public void Hide()
        {
            Increment = -0.01;
            border.Opacity += Increment;
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            border.Opacity += Increment;
            // Reaching 0 only stops the fade; the hold timer starts only when the fade reaches
            // full opacity.
            if (border.Opacity <= 0)
            {
                if (timer != null) timer.Stop();
            }
            if (border.Opacity >= 1)
            {
                if (timer != null) timer.Stop();
                timer2.Start();
            }
        }

        void timer2_Tick(object sender, EventArgs e)
        {
            timer2.Stop();
            Hide();
        }
    }
}
