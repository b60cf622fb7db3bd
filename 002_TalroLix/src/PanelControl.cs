/*
 * Animates a WPF Border in or out in fixed steps on a 10 ms dispatcher timer, changing its width,
 * height or opacity according to the panel type. Show and Hide only choose the sign of the step
 * and start the timer. Each tick adds the step to the current value, clamps the result to the
 * range 0 to size, and stops the timer at either end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows.Threading;

namespace TalroLix
{
    public class PanelControl
    {
        public enum Type
        {
            Vertical,
            Horizontal,
            Float
        }

        /// <summary>
        /// Fully shown target: pixels for Vertical and Horizontal, an opacity value for Float.
        /// </summary>
        public double size;
        double speed;
        double increment;
        public bool mouseDown = false;
        /// <summary>
        /// While true, every hide tick returns early, so the panel keeps its size and the timer
        /// keeps ticking until Show reverses the direction.
        /// </summary>
        public bool donthide = false;
        Type type;
        Border panel;

        public DispatcherTimer timer = null;

        public PanelControl(Type type, double size, double speed, Border panel)
        {
            this.panel = panel;
            this.type = type;
            this.size = size;
            this.speed = speed;
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 0, 0, 10);
        }

        /// <summary>
        /// After End the timer is null, so Show and Hide must not be called again.
        /// </summary>
        public void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= Timer_Tick;
                timer = null;
            }
        }

        public void Show()
        {
            increment = speed;
            if (timer.IsEnabled == false)
                timer.IsEnabled = true;
        }

        public void Hide()
        {
            increment = -speed;
            if (timer.IsEnabled == false)
                timer.IsEnabled = true;
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            double new_size = 0;

            // The global dontHideTopPanel flag pins only Horizontal panels; the other types still
            // hide.
            if (Status.dontHideTopPanel == true && type == PanelControl.Type.Horizontal && increment < 0)
                return;

            if (donthide == true && increment < 0)
                return;

            switch (type)
            {
                case PanelControl.Type.Vertical:
                    // Width and height are read from ActualWidth and ActualHeight but written to
                    // Width and Height, so each step builds on the laid-out size, not on the last
                    // value written.
                    new_size = panel.ActualWidth + increment;
                    break;
                case PanelControl.Type.Horizontal:
                    new_size = panel.ActualHeight + increment;
                    break;
                case PanelControl.Type.Float:
                    new_size = panel.Opacity + increment;
                    break;
            }

            // Example: size 200, speed 20, starting hidden, reaches 200 after ten ticks and the
            // timer stops. A step that would overshoot to 210 is clamped to 200.
            if (new_size >= size)
            {
                new_size = size;
                timer.IsEnabled = false;
            }

            if (new_size <= 0)
            {
                new_size = 0;
                timer.IsEnabled = false;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                switch (type)
                {
                    case PanelControl.Type.Vertical:
                        panel.Width = new_size;
                        break;
                    case PanelControl.Type.Horizontal:
                        panel.Height = new_size;
                        break;
                    case PanelControl.Type.Float:
                        panel.Opacity = new_size;
                        break;
                }
            }));
        }
    }
}
