/*
 * Shows which restream outputs are running and lets the user switch them from a draggable WPF
 * window. ShowBoxRestreams decodes three status bytes bit by bit and paints each output button red
 * with no border when it is active, or transparent with a thin outline when it is not. Clicking a
 * button sends a JSON updateconfig command through NetworkHelper. The button colour is not changed
 * by the click, only by a later status update. ShowStreamTiming fills per-output time labels. The
 * window's position is copied into Status, key events are handed to Status.overlay, and user close
 * requests are refused unless allowClosing is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix
{
    public partial class RestreamingWindow : Window
    {
        private PlayerWindow player;
        /// <summary>
        /// Read only by Window_Closing. While false, every close request is cancelled, including
        /// Alt+F4 and the system menu, so Close only takes effect after a caller sets this to true.
        /// </summary>
        public bool allowClosing = false;
        /// <summary>
        /// Makes Grid_Loaded act once. WPF raises Loaded again whenever the element is re-attached
        /// to the visual tree.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// Shared border widths for the output buttons. Active buttons get 0 because their red fill
        /// marks them. Inactive buttons get 1 so they stay visible over a transparent background.
        /// </summary>
        private Thickness BorderThickness0 = new Thickness(0);
        private Thickness BorderThickness1 = new Thickness(1);
        /// <summary>
        /// These two brushes and the two thickness values above are the only pair of looks
        /// ShowBoxRestreams applies to every button.
        /// </summary>
        private Brush activeBrush = Brushes.Red;
        private Brush inactiveBrush = Brushes.Transparent;

        /// <summary>
        /// The player reference is stored before InitializeComponent loads the XAML and creates the
        /// named controls and handlers used throughout the class.
        /// </summary>
        public RestreamingWindow(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();
        }

        /// <summary>
        /// Raised on every move, including moves made through DragMove. The current Top and Left
        /// are mirrored into Status so other code can read the window's last position.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Status.wiral_window_top = this.Top;
            Status.wiral_window_left = this.Left;
        }

        /// <summary>
        /// Cancelling keeps the window alive, so minimizing is the only way the user can get it out
        /// of the way.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!allowClosing)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Key-down and key-up both go to the same overlay handler with the original sender and
        /// arguments. That handler has to tell a press from a release using the event args.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        /// <summary>
        /// The first Loaded sets the flag, and later ones return at once.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
        }

        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// DragMove throws InvalidOperationException if the left button is not down, so it is only
        /// called while the button is pressed. Holding the button and moving anywhere over the grid
        /// drags the whole window.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Hover feedback: an icon goes to full opacity under the pointer and back to 0.5 when the
        /// pointer leaves. The cast means these handlers must only be attached to Image elements.
        /// </summary>
        private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 1.0;
        }

        private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Image)sender).Opacity = 0.5;
        }

        /// <summary>
        /// Picks the action from the x:Name of the clicked image. A name not listed in the switch
        /// does nothing.
        /// </summary>
        private void PanelIconClicked(object sender, MouseButtonEventArgs e)
        {
            var name = ((Image)sender).Name;

            switch (name)
            {
                case "minimizebuttonIcon":
                    this.WindowState = WindowState.Minimized;

                    break;
                case "settingsIcon":
                    // Both branches open the same "menu5" page. The only difference is the first
                    // argument: false when Status.overlay.boxSettingsWindow already exists, true
                    // when it is null.
                    if (Status.overlay.boxSettingsWindow != null)
                    {
                        Status.overlay.ShowBoxSettingsWindow(false, "menu5", "");
                    }
                    else
                    {
                        Status.overlay.ShowBoxSettingsWindow(true, "menu5", "");
                    }
                    break;
            }
        }

        /// <summary>
        /// Each output has one flag bit. In state, bit 1 is udp, bit 2 is rtmp custom1, bit 3 is
        /// srt, bit 4 is rtsp, bit 5 is rtp and bit 6 is ndi. In state2, bits 1 to 7 are ndihx,
        /// mpegts, custom2, youtube, insta, facebook and tiktok. In state3, only bit 3 (telegram)
        /// is used. Any other bits are ignored, and hls has no bit. Example: state 0x12 is binary
        /// 00010010, which sets bits 1 and 4, so udp and rtsp turn red and the other state outputs
        /// are outlined.
        /// </summary>
        public void ShowBoxRestreams(byte state, byte state2, byte state3)
        {
            // BeginInvoke queues the updates on the UI thread, so this can be called from a non-UI
            // thread. It returns before any colour changes. The lambda captures the three byte
            // values, and queued calls run in the order they were posted.
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                // The shift binds tighter than the mask, so this reads bit 1. For state 0x12,
                // (0x12 >> 1) is 0x09, and 0x09 & 1 is 1, so the button is active.
                if ((state >> 1 & 1) == 1)
                {
                    restream_udp.Background = activeBrush;
                    restream_udp.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_udp.Background = inactiveBrush;
                    restream_udp.BorderThickness = BorderThickness1;
                }

                if ((state >> 5 & 1) == 1)
                {
                    restream_rtp.Background = activeBrush;
                    restream_rtp.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtp.Background = inactiveBrush;
                    restream_rtp.BorderThickness = BorderThickness1;
                }

                if ((state >> 2 & 1) == 1)
                {
                    restream_rtmp_custom1.Background = activeBrush;
                    restream_rtmp_custom1.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_custom1.Background = inactiveBrush;
                    restream_rtmp_custom1.BorderThickness = BorderThickness1;
                }

                if ((state >> 3 & 1) == 1)
                {
                    restream_srt.Background = activeBrush;
                    restream_srt.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_srt.Background = inactiveBrush;
                    restream_srt.BorderThickness = BorderThickness1;
                }

                if ((state >> 4 & 1) == 1)
                {
                    restream_rtsp.Background = activeBrush;
                    restream_rtsp.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtsp.Background = inactiveBrush;
                    restream_rtsp.BorderThickness = BorderThickness1;
                }

                if ((state >> 6 & 1) == 1)
                {
                    restream_ndi.Background = activeBrush;
                    restream_ndi.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_ndi.Background = inactiveBrush;
                    restream_ndi.BorderThickness = BorderThickness1;
                }

                // Bit 0 of state2 is not read, so the state2 outputs start at bit 1.
                if ((state2 >> 1 & 1) == 1)
                {
                    restream_ndihx.Background = activeBrush;
                    restream_ndihx.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_ndihx.Background = inactiveBrush;
                    restream_ndihx.BorderThickness = BorderThickness1;
                }
                
                if ((state2 >> 2 & 1) == 1)
                {
                    restream_mpegts.Background = activeBrush;
                    restream_mpegts.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_mpegts.Background = inactiveBrush;
                    restream_mpegts.BorderThickness = BorderThickness1;
                }
                
                if ((state2 >> 3 & 1) == 1)
                {
                    restream_rtmp_custom2.Background = activeBrush;
                    restream_rtmp_custom2.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_custom2.Background = inactiveBrush;
                    restream_rtmp_custom2.BorderThickness = BorderThickness1;
                }

                if ((state2 >> 4 & 1) == 1)
                {
                    restream_rtmp_youtube.Background = activeBrush;
                    restream_rtmp_youtube.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_youtube.Background = inactiveBrush;
                    restream_rtmp_youtube.BorderThickness = BorderThickness1;
                }
                
                if ((state2 >> 5 & 1) == 1)
                {
                    restream_rtmp_insta.Background = activeBrush;
                    restream_rtmp_insta.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_insta.Background = inactiveBrush;
                    restream_rtmp_insta.BorderThickness = BorderThickness1;
                }
                
                if ((state2 >> 6 & 1) == 1)
                {
                    restream_rtmp_facebook.Background = activeBrush;
                    restream_rtmp_facebook.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_facebook.Background = inactiveBrush;
                    restream_rtmp_facebook.BorderThickness = BorderThickness1;
                }

                if ((state2 >> 7 & 1) == 1)
                {
                    restream_rtmp_tiktok.Background = activeBrush;
                    restream_rtmp_tiktok.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_tiktok.Background = inactiveBrush;
                    restream_rtmp_tiktok.BorderThickness = BorderThickness1;
                }

                // Of state3, only bit 3 is tested. For example, state3 0x08 lights telegram, and
                // 0x07 leaves it outlined.
                if ((state3 >> 3 & 1) == 1)
                {
                    restream_rtmp_telegram.Background = activeBrush;
                    restream_rtmp_telegram.BorderThickness = BorderThickness0;
                }
                else
                {
                    restream_rtmp_telegram.Background = inactiveBrush;
                    restream_rtmp_telegram.BorderThickness = BorderThickness1;
                }
            }), new object[] { });
        }

        /// <summary>
        /// Each button sends a fixed updateconfig command. The protocol goes in value2, the rtmp
        /// target goes in value3 (empty for non-rtmp outputs), and value4 is "2" in every case. The
        /// message does not carry an on or off state, and the button's look changes only when a
        /// later ShowBoxRestreams call reports new bits. The sender must be a Button whose Name
        /// matches a case, or nothing is sent.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "restream_udp":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"udp\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_rtp":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtp\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_rtsp":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtsp\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_srt":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"srt\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_mpegts":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"mpegts\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_ndi":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"ndi\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                case "restream_ndihx":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"ndihx\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                // hls is handled here and in ShowStreamTiming, but ShowBoxRestreams never sets its
                // colour.
                case "restream_hls":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"hls\",\"value3\":\"\",\"value4\":\"2\"}");
                    break;
                // All rtmp targets share value2 "rtmp" and differ only in value3, which is the
                // button-name suffix.
                case "restream_rtmp_custom1":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"custom1\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_custom2":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"custom2\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_youtube":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"youtube\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_insta":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"insta\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_facebook":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"facebook\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_tiktok":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"tiktok\",\"value4\":\"2\"}");
                    break;
                case "restream_rtmp_telegram":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"streaming\",\"value\":\"control\",\"value2\":\"rtmp\",\"value3\":\"telegram\",\"value4\":\"2\"}");
                    break;
                    
            }
        }

        /// <summary>
        /// Keys here use the button-name suffix, such as "rtmp_youtube" rather than
        /// "restream_rtmp_youtube". udp, rtp, ndi, ndihx, mpegts and any unknown name match no
        /// case, leave textBlock null, and change nothing. Unlike ShowBoxRestreams, this writes to
        /// controls directly, so it must be called on the UI thread, because WPF throws when a
        /// control is touched from another thread.
        /// </summary>
        public void ShowStreamTiming(string name, UInt32 value)
        {
            TextBlock textBlock = null;

            switch (name)
            {
                case "rtsp":
                    textBlock = restream_rtsp_time;
                    break;
                case "srt":
                    textBlock = restream_srt_time;
                    break;
                case "hls":
                    textBlock = restream_hls_time;
                    break;
                case "rtmp_custom1":
                    textBlock = restream_rtmp_custom1_time;
                    break;
                case "rtmp_custom2":
                    textBlock = restream_rtmp_custom2_time;
                    break;
                case "rtmp_youtube":
                    textBlock = restream_rtmp_youtube_time;
                    break;
                case "rtmp_insta":
                    textBlock = restream_rtmp_insta_time;
                    break;
                case "rtmp_facebook":
                    textBlock = restream_rtmp_facebook_time;
                    break;
                case "rtmp_tiktok":
                    textBlock = restream_rtmp_tiktok_time;
                    break;
                case "rtmp_telegram":
                    textBlock = restream_rtmp_telegram_time;
                    break;
            }


            if (textBlock != null)
            {
                // A value of 0 clears the label instead of showing a zero time. Any positive value
                // is formatted by Common.makeTime.
                if (value > 0)
                {
                    textBlock.Text = Common.makeTime(value);
                }
                else
                {
                    textBlock.Text = "";
                }
            }
        }
    }
}
