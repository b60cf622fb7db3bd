/*
 * Tracks an external focus controller through its status packets and shows or hides the
 * ExternalFocusWindow to match. Init creates the window and a one-second timer. ParseStatus
 * decodes each packet, shows the window on the first one after a silence and forwards the reading.
 * The timer hides the window once no packet has arrived for more than 1000 Network.GetTimestamp
 * units. statusTimestamp doubles as the state, with zero meaning no controller is being heard.
 */
using System.Windows;

namespace TalroLix
{
    public static class ExternalFocusHelper
    {
        private static ExternalFocusStatus focusStatus = new ExternalFocusStatus();

        public static ExternalFocusWindow Window = null;
        private static double statusTimestamp = 0;
        /// <summary>
        /// A System.Timers timer fires on thread-pool threads, so every call that touches the
        /// window goes through the dispatcher.
        /// </summary>
        private static System.Timers.Timer timer;

        public static void Init()
        {
            Log.Show("External Focus Init");

            Window = new ExternalFocusWindow();
            Window.Owner = (System.Windows.Window)Status.overlay;

            statusTimestamp = 0;

            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Enabled = true;
            timer.Start();
        }

        public static void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
                timer = null;
            }

            statusTimestamp = 0;

            HideWindow();
        }

        public static void ShowWindow()
        {
            // BeginInvoke queues the call on the UI thread without blocking the caller, so it
            // works from non-UI threads such as the timer's.
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => {
                try {
                    Window.Show();
                } catch {
                
                }
            }));
        }

        public static void HideWindow()
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => {
                try {
                    Window.Hide();
                } catch {

                }
            }));
        }

        private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (statusTimestamp != 0 && Network.GetTimestamp() - statusTimestamp > 1000)
            {
                onLost();
            }
        }

        private static void onFound()
        {
            Log.Show("External focus control found");
            ShowWindow();
        }

        private static void onLost()
        {
            Log.Show("External focus control lost");
            statusTimestamp = 0;

            try {
                Window.ShowStatus(focusStatus);
            } catch {
                
            }

            HideWindow();
        }

        public static void ParseStatus(byte[] data)
        {
            if (data.Length < 6)
                return;

            if (statusTimestamp == 0)
            {
                onFound();
            }

            // Bytes 2-3 and 4-5 are little-endian 16-bit values, and the second counts hundredths
            // of a percent: bytes 0x10 and 0x27 give 10000, which becomes 100.0.
            focusStatus.value = (ushort)(data[2] + (data[3] << 8));
            focusStatus.percentage = (ushort)(data[4] + (data[5] << 8)) / 100.0;

            statusTimestamp = Network.GetTimestamp();

            try {
                Window.ShowStatus(focusStatus);
            } catch {
                
            }
        }
    }
}
