/*
 * Acts as a start-up window: on its first load it logs the start, loads configuration, shows the
 * version, deletes fisheye2eqrect.frag and opens a PlayerWindow. A 100 ms timer then polls
 * MediaHelper until it reports initialisation done or failed. At that point the timer is stopped,
 * this window closes itself and, on failure, MediaHelper's message is shown.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace TalroLix
{
    public partial class MainWindow : Window
    {
        DispatcherTimer timer = null;
        PlayerWindow playerWindow = null;
        bool loaded = false;
        bool busy = false;
        public MainWindow()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, so the flag keeps start-up to a single run.
            if (loaded)
            {
                return;
            }
            loaded = true;
            Log.Show("");
            Log.Show("TalroLix " + Status.version + " started");
            // Configuration errors are swallowed, so start-up continues with whatever values
            // Status already holds.
            try
            {
                Status.LoadConfig();
            }
            catch 
            {

            }
            // The timer is created before RunPlayer runs because RunPlayer starts it only when it
            // is non-null.
            timer = new DispatcherTimer();
            timer.Tick += new System.EventHandler(this.Timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            this.version.Text = Status.version.ToString();
            try
            {
                File.Delete("fisheye2eqrect.frag");
            }
            catch
            {

            }
            RunPlayer();
        }
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (playerWindow == null)
            {
                return;
            }
            // The flag keeps a tick from doing work while an earlier tick is still closing the
            // window or showing the message box.
            if (busy)
            {
                return;
            }
            busy = true;
            if (MediaHelper.isInitDone() || MediaHelper.isFailed())
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Tick -= new System.EventHandler(this.Timer_Tick);
                    timer = null;
                }
                busy = false;
                // Close runs before the error box, so the message appears after this window has
                // gone.
                Close();
                if (MediaHelper.isFailed())
                {
                    MessageBox.Show(MediaHelper.failedMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            busy = false;
        }

        private void RunPlayer()
        {
            Log.Show("Running player");
            // Timer_Tick does nothing until this reference is set.
            playerWindow = new PlayerWindow();
            playerWindow.Show();
            if (timer != null)
            {
                timer.Start();
            }
        }

    }
}
