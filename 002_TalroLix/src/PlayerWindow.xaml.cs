using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix
{
    /// <summary>
    /// The main window. It hosts the video, keeps the transparent Overlay over itself, shows the
    /// stub videos while no picture comes, and starts and ends every subsystem of the program.
    /// </summary>
    public partial class PlayerWindow : Window
    {
        public enum StubState
        {
            Hidden,
            Wait,
            PlayVideo1,
            PlayVideo2
        }

        public VideoWindow videoWindow = null;
        public RestreamingWindow restreamingWindow = null;
        public WindowResizer ob = null;

        bool loaded = false;
        bool restarting = false;

        public PlayerWindow()
        {
            InitializeComponent();

            // WindowResizer hooks SourceInitialized, so it is made before the window is shown.
            ob = new WindowResizer(this);

            // LoadConfig sets all four to -1 when no geometry was saved.
            if (Status.restore_position_option && Status.window_width != -1)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = Status.window_left;
                Top = Status.window_top;
                Width = Status.window_width;
                Height = Status.window_height;
            }

            videoWindow = new VideoWindow(this);
            videoContent.Content = videoWindow;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;

            MediaHelper.player = this;

            Status.overlay = new Overlay(this);
            Status.overlay.Owner = this;
            Status.overlay.Show();
            Status.overlay.SetPosition(Top, Left, ActualWidth, ActualHeight);

            restreamingWindow = new RestreamingWindow(this);
            restreamingWindow.Owner = this;

            SetStubState(StubState.PlayVideo1);

            MediaHelper.Init(videoWindow.videoPanel, videoWindow.container, videoWindow.videoPanel2, videoWindow.container2);

            NetworkHelper.Init(this);
            LocalServer.Init(this);

            Restreaming.MPEG_TS_UDP.Init(this);
            Restreaming.RTMP.Init(this);
            Restreaming.RTP.Init(this);
            Restreaming.MediaMTX.Init(this);
            Restreaming.NDI.Init();
            Restreaming.NDIHX.Init();
            try
            {
                // Needs VirtualCamBridge.dll beside the program.
                Restreaming.VirtualCamHelper.Init();
            }
            catch (Exception ex)
            {
                Log.Show("Virtual webcam init failed: " + ex.Message);
            }

            Pinger.Init();
            Tracking.Init();

            Joystick.Init();
            if (Joystick.Enabled) Joystick.Enable();
            JoystickCustom.Init();
            if (JoystickCustom.Enabled) JoystickCustom.Enable();

            Microphone.Init();
            VoiceAlerts.Init();

            AutoMovementsHelper.Init();
            BtGimbalHelper.Init();
            ExternalFocusHelper.Init();
            WiralLiteHelper.Init();

            TrayInfo.Init();
            Restarter.Run();

            if (!Status.dontcheckupdates)
            {
                Task.Run(() => Update.Check(Status.UPDATE_URL, Status.UPDATE_FILENAME, Status.version));
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Rect bounds = RestoreBounds;
            Status.window_position = (int)bounds.Left + "," + (int)bounds.Top + "," + (int)bounds.Width + "," + (int)bounds.Height;
            Status.SaveShortConfig();

            if (restreamingWindow != null)
            {
                restreamingWindow.allowClosing = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The microphone's receive thread sends through the network's audio client, which
            // End clears, so the microphone closes first.
            Microphone.Close();
            NetworkHelper.End();
            LocalServer.Close();

            Restreaming.MPEG_TS_UDP.Close();
            Restreaming.RTMP.Close();
            Restreaming.RTP.Close();
            Restreaming.MediaMTX.Close();
            Restreaming.NDI.End();
            Restreaming.NDIHX.End();
            try
            {
                Restreaming.VirtualCamHelper.Close();
            }
            catch { }

            Pinger.End();
            Tracking.End();
            Joystick.Close();
            JoystickCustom.Close();

            AutoMovementsHelper.End();
            BtGimbalHelper.End();
            ExternalFocusHelper.End();
            WiralLiteHelper.End();

            TrayInfo.Close();
            MediaHelper.End();

            // On a restart the helper stays, and starts the program again once this process ends.
            if (!restarting) Restarter.Stop();

            Application.Current.Shutdown();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Status.overlay?.SetPosition(Top, Left, ActualWidth, ActualHeight);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Status.overlay?.SetPosition(Top, Left, ActualWidth, ActualHeight);
        }

        /// <summary>
        /// The player gets the focus at start, so its keys go to the overlay's shortcuts.
        /// </summary>
        private void Window_Key(object sender, KeyEventArgs e)
        {
            Status.overlay?.Window_Key(sender, e);
        }

        /// <summary>
        /// Called from network and media threads.
        /// </summary>
        public void SetStubState(StubState state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string file = null;
                if (state == StubState.PlayVideo1) file = Status.videostubfile1;
                if (state == StubState.PlayVideo2) file = Status.videostubfile2;

                // Hidden and Wait, or no stub file, leave the plain background.
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    stubVideo.Stop();
                    stubVideo.Source = null;
                    stubVideo.Visibility = Visibility.Collapsed;
                    return;
                }

                stubVideo.Source = new Uri(Path.GetFullPath(file));
                stubVideo.Visibility = Visibility.Visible;
                stubVideo.Play();
            }));
        }

        private void stubVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            stubVideo.Position = TimeSpan.Zero;
            stubVideo.Play();
        }

        /// <summary>
        /// Called from network threads.
        /// </summary>
        public void ShowVideoWindow(bool state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                videoContent.Visibility = state ? Visibility.Visible : Visibility.Hidden;
            }));
        }

        public void SetVideoOffset(int left, int top, int right, int bottom)
        {
            videoContent.Margin = new Thickness(left, top, right, bottom);
        }

        public void SetBgColor(Brush brush)
        {
            Background = brush;
        }

        /// <summary>
        /// Shows the board restreaming window while a device is connected, if the user wants it.
        /// </summary>
        public void BoardRestreamingWindowSetState(bool state)
        {
            if (restreamingWindow == null) return;

            if (state && Status.show_restream_window_option)
                restreamingWindow.Show();
            else
                restreamingWindow.Hide();
        }

        /// <summary>
        /// The restarter starts the program again once this process has ended.
        /// </summary>
        public void AppRestart()
        {
            Restarter.Run();
            restarting = true;
            Close();
        }

        public void WindowMove()
        {
            try
            {
                DragMove();
            }
            catch { }
        }
    }
}
