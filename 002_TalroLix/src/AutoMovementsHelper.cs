/*
 * Keeps one automovement status window attached to the player window, and shows, hides and updates
 * it from incoming status values. Init must run first, because the other calls dereference Window.
 * Each call queues its work on the WPF dispatcher with BeginInvoke and returns at once, so
 * windowOpened changes only when that queued work runs.
 */
using System.Threading;
using System.Windows;

namespace TalroLix
{
    public static class AutoMovementsHelper
    {
        public static AutoMovementsWindow Window;

        static bool windowOpened = false;

        public static void Init()
        {
            Log.Show("Automovements Init");

            Window = new AutoMovementsWindow();
            Window.Owner = Status.overlay.player;
        }

        public static void End()
        {
            HideWindow();
        }

        public static void ShowWindow()
        {
            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                try
                {
                    // Places the window directly under its owner, with its left edge 280 units
                    // left of the owner's right edge. An owner at Left 100 with width 1280 gives
                    // Left 1100.
                    Window.Left = Window.Owner.Left + Window.Owner.ActualWidth - 280d;
                    Window.Top = Window.Owner.Top + Window.Owner.ActualHeight;
                    Window.Show();
                    windowOpened = true;
                }
                catch
                {
                }


            }), null);
            
        }
        public static void HideWindow()
        {
            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                try
                {
                    Window.Hide();
                    windowOpened = false;
                }
                catch
                {
                }


            }), null);
            
        }

        /// <summary>
        /// The window is shown when total is above zero or bit 0 of state is set, and hidden
        /// otherwise. The values are then pushed to the window and, if it exists, to the settings
        /// dialog.
        /// </summary>
        public static void ParseStatus(byte state, byte index, byte total, byte nearest)
        {
            bool show = false;
            if(total > 0 || ((state & 1) == 1))
            {
                show = true;
            }

            if (show)
            {
                if (!windowOpened)
                {
                    ShowWindow();
                }
            }
            else
            {
                if (windowOpened)
                {
                    HideWindow();
                }
            }

            App.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (Status.overlay.boxSettingsWindow != null && Status.overlay.boxSettingsWindow.automovement_dialog != null)
                {
                    Status.overlay.boxSettingsWindow.automovement_dialog.ShowCurrentState(index, total, nearest);
                }

                Window.ShowAutoMovementStatus(state, index, total, nearest);
            }), null);
        }
    }
}
