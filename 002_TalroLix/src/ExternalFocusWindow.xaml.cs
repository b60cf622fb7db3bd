/*
 * Backs a small draggable window with a focus slider. Remote readings arrive through ShowStatus
 * and move the slider only while the pointer is not over a slider. A change made while the pointer
 * is over the slider updates the percentage text and sends a manual focus command through
 * NetworkHelper. The position is saved to Status on every move and restored on construction, close
 * requests are cancelled so the window stays available to be hidden and shown again, and key
 * presses are forwarded to the overlay.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Threading;
using WindowsFormsPoint = System.Drawing.Point;

namespace TalroLix
{
    public partial class ExternalFocusWindow : Window
    {
        private bool loaded = false;
        private double focusPrevValue = -1;

        /// <summary>
        /// Slider changes are ignored until the grid has loaded, so values set during
        /// initialization neither update the text nor send commands.
        /// </summary>
        private bool UI_locked = true;

        /// <summary>
        /// The slider under the pointer, or null; it blocks incoming updates and marks changes as
        /// made by the user.
        /// </summary>
        private Slider Slider_locked;

        public ExternalFocusWindow()
        {
            InitializeComponent();

            // A value of -1 in either field means no saved position, which leaves the default
            // placement.
            if (Status.extfocus_window_top != -1 && Status.extfocus_window_left != -1)
            {
                Top = Status.extfocus_window_top;
                Left = Status.extfocus_window_left;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;
            loaded = true;

            UI_locked = false;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
        }

        public void ShowStatus(ExternalFocusStatus status)
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => {
                if (Slider_locked == null && mf_slider.Value != status.percentage)
                {
                    mf_slider.Value = status.percentage;
                }
            }));
        }

        private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 1;
        }

        private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 0.5;
        }

        private void PanelIconClicked(object sender, MouseButtonEventArgs e)
        {
            if (((Image)sender).Name == "minimizebuttonIcon")
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove is valid only while the left button is held, hence the check above.
            DragMove();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Status.extfocus_window_top = Top;
            Status.extfocus_window_left = Left;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;

            if (((Slider)sender).Name == "mf_slider")
            {
                // Truncates to two decimals, so 37.456 becomes 37.45.
                double val = ((int)(e.NewValue*100))/100.0;

                if (focusPrevValue != val) {
                    mf_percentage.Text = val.ToString("F2", Status.nfi) + "%";
                    focusPrevValue = val;

                    // Changes made by ShowStatus happen with no slider under the pointer, so they
                    // are not echoed back as commands.
                    if (Slider_locked == mf_slider)
                    {
                        NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"manual\",\"value\":\"" + val.ToString(Status.nfi) + "\"}");
                    }
                }
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (Slider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }
    }
}
