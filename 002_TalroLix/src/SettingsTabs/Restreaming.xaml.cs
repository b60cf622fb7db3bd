/*
 * Settings tab for the restreaming outputs: Init copies the static settings of the
 * TalroLix.Restreaming classes into the controls, and Save copies them back, persists them with
 * Status.SaveConfig and, on success, stops the RTMP, NDI, NDI HX and MediaMTX components. While
 * the control is loaded, a one-second static timer mirrors the MediaMTX output text into a text
 * box by marshalling each tick onto the UI dispatcher. Checkbox clicks change the enabled flags at
 * once without persisting them, and the example buttons launch or kill gst-launch processes built
 * from the command lines shown in the text boxes.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using System.IO;


using System.Diagnostics;
using System.Windows.Threading;

using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Interop;

using Size = System.Drawing.Size;
using Image = System.Drawing.Image;
using Path = System.IO.Path;

using System.Windows.Forms;
using System.Timers;


namespace TalroLix.SettingsTabs
{
    /// <summary>
    /// Interaction logic for Restreaming.xaml
    /// </summary>
    public partial class Restreaming : System.Windows.Controls.UserControl
    {
        private AppSettings owner;
        private bool loaded = false;

        /// <summary>
        /// Handle of the most recently launched example process for each output; a new run kills
        /// the previous one first, so at most one tracked process exists per output.
        /// </summary>
        private Process raw_exampler_proc;
        private Process mpegtsudp_exampler_proc;
        private Process rtp_exampler_proc;
        /// <summary>
        /// Shared by all instances; ownTimer records the timer this instance created, so an
        /// unloading instance can tell whether the static reference still points at its own timer.
        /// </summary>
        private static System.Timers.Timer timer;
        private System.Timers.Timer ownTimer;

        public Restreaming(AppSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
            // Hooked here so the timer stops once the control leaves the visual tree.
            this.Unloaded += Restreaming_Unloaded;
        }

        private void Restreaming_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the flag lets a later Loaded event start a fresh timer.
            loaded = false;
            // If another instance has replaced the static timer, this check stops the unloading
            // instance from disposing the timer the other one is still using.
            if (timer != null && timer == ownTimer)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;

            loaded = true;
            
            // The timer is static, so a second Restreaming instance stops the first timer before
            // replacing the reference; the loaded flag only guards repeat Loaded events on this one
            // instance.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
            // Interval in milliseconds, so the MediaMTX text refreshes once per second.
            timer = new System.Timers.Timer(1000);
            ownTimer = timer;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread,
            // which is why timer_Tick goes through the dispatcher.
            timer.Elapsed += new ElapsedEventHandler(timer_Tick);
            timer.Start();
        }

        public void Init(string tab)
        {
            raw_enabled.IsChecked = TalroLix.Restreaming.RawH264.Enabled;
            raw_clients.Text = TalroLix.Restreaming.RawH264.ClientsListString;
            // The command starts from the application base directory; for a base of C:\App\ the
            // text begins C:\App\gstreamer\bin\gst-launch-1.0.exe followed by the pipeline
            // arguments, and Button_Click later splits it back into executable and arguments.
            raw_example_string.Text = System.AppDomain.CurrentDomain.BaseDirectory + "gstreamer\\bin\\gst-launch-1.0.exe -v udpsrc port=3000 buffer-size=13000000 ! h264parse ! avdec_h264 ! d3dvideosink sync=false";

            mpegtsudp_enabled.IsChecked = TalroLix.Restreaming.MPEG_TS_UDP.Enabled;
            mpegtsudp_clients.Text = TalroLix.Restreaming.MPEG_TS_UDP.ClientsListString;
            // The MPEG-TS and RTP examples both listen on UDP port 3002, while the raw H264
            // example uses 3000.
            mpegtsudp_example_string.Text = System.AppDomain.CurrentDomain.BaseDirectory + "gstreamer\\bin\\gst-launch-1.0.exe -v udpsrc port=3002 buffer-size=13000000 ! queue ! tsdemux name=demux ! decodebin ! d3dvideosink sync=false";

            rtp_enabled.IsChecked = TalroLix.Restreaming.RTP.Enabled;
            rtp_clients.Text = TalroLix.Restreaming.RTP.ClientsListString;
            rtp_example_string.Text = System.AppDomain.CurrentDomain.BaseDirectory + "gstreamer\\bin\\gst-launch-1.0.exe -v udpsrc port=3002 buffer-size=13000000 ! queue ! capsfilter caps=\"application/x-rtp\" ! rtph264depay ! decodebin ! d3dvideosink sync=false";

            rtmp_enabled.IsChecked = TalroLix.Restreaming.RTMP.Enabled;
            rtmp_mic_enabled.IsChecked = TalroLix.Restreaming.RTMP.MicEnabled;
            rtmp_transcode_enabled.IsChecked = TalroLix.Restreaming.RTMP.Transcode;
            rtmp_url.Text = TalroLix.Restreaming.RTMP.Url;
            rtmp_debug_enabled.IsChecked = TalroLix.Restreaming.RTMP.ShowDebug;

            mediamtx_enabled.IsChecked = TalroLix.Restreaming.MediaMTX.Enabled;
            mediamtx_debug_enabled.IsChecked = TalroLix.Restreaming.MediaMTX.DebugEnabled;
            
            // The bitrate and preset combos list their items in the markup; the profile combo has
            // none, so SetComboValue finds no profile to select.
            Common.SetComboValue(rtmp_transcode_bitrate, TalroLix.Restreaming.RTMP.BitrateString);
            Common.SetComboValue(rtmp_transcode_profile, TalroLix.Restreaming.RTMP.Profile);
            Common.SetComboValue(rtmp_transcode_speedpreset, TalroLix.Restreaming.RTMP.SpeedPreset);
            
            vcam_enabled.IsChecked = TalroLix.Restreaming.VirtualCamHelper.Enabled;
            // Shown as text; Save parses it back with Convert.ToInt16 and falls back to 30.
            vcam_framerate.Text = TalroLix.Restreaming.VirtualCamHelper.Framerate.ToString();
            vcam_resolution.Text = TalroLix.Restreaming.VirtualCamHelper.Resolution;
            vcam_fixcolor.IsChecked = TalroLix.Restreaming.VirtualCamHelper.FixColor;
           
            ndi_enabled.IsChecked = TalroLix.Restreaming.NDI.Enabled;
            ndi_debug_enabled.IsChecked = TalroLix.Restreaming.NDI.ShowDebug;
            ndi_stream_name.Text = TalroLix.Restreaming.NDI.StreamName;
            
            ndi_hx_enabled.IsChecked = TalroLix.Restreaming.NDIHX.Enabled;
            ndi_hx_debug_enabled.IsChecked = TalroLix.Restreaming.NDIHX.ShowDebug;
            ndi_hx_stream_name.Text = TalroLix.Restreaming.NDIHX.StreamName;

            // Clears the result of an earlier save so it is not shown against freshly loaded
            // values.
            save_status.Content = "";
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // WPF controls may only be touched on their UI thread, so the read of output_text and
            // the text box update are posted to the application dispatcher; BeginInvoke does not
            // wait, so the timer thread never blocks on the UI.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate {
                try
                {
                    mediamtx_output_textbox.Text = TalroLix.Restreaming.MediaMTX.output_text;
                }
                catch (Exception ex)
                {
                }
            }));
        }

        private void Save()
        {
            TalroLix.Restreaming.RawH264.Enabled = raw_enabled.IsChecked.Value;
            TalroLix.Restreaming.RawH264.ClientsListString = raw_clients.Text;

            TalroLix.Restreaming.MPEG_TS_UDP.Enabled = mpegtsudp_enabled.IsChecked.Value;
            TalroLix.Restreaming.MPEG_TS_UDP.ClientsListString = mpegtsudp_clients.Text;
 
            TalroLix.Restreaming.RTP.Enabled = rtp_enabled.IsChecked.Value;
            TalroLix.Restreaming.RTP.ClientsListString = rtp_clients.Text;
            
            TalroLix.Restreaming.MediaMTX.Enabled = mediamtx_enabled.IsChecked.Value;
            TalroLix.Restreaming.MediaMTX.DebugEnabled = mediamtx_debug_enabled.IsChecked.Value;

            TalroLix.Restreaming.RTMP.Enabled = rtmp_enabled.IsChecked.Value;
            TalroLix.Restreaming.RTMP.MicEnabled = rtmp_mic_enabled.IsChecked.Value;
            TalroLix.Restreaming.RTMP.Transcode = rtmp_transcode_enabled.IsChecked.Value;
            TalroLix.Restreaming.RTMP.Url = rtmp_url.Text;
            TalroLix.Restreaming.RTMP.ShowDebug = rtmp_debug_enabled.IsChecked.Value;
            try
            {
                // With nothing selected, SelectedItem is null, the cast yields null and reading
                // Content throws; the catch then leaves the previous BitrateString unchanged. The
                // profile and speed-preset blocks below behave the same way.
                TalroLix.Restreaming.RTMP.BitrateString = (rtmp_transcode_bitrate.SelectedItem as System.Windows.Controls.ComboBoxItem).Content.ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                TalroLix.Restreaming.RTMP.Profile = (rtmp_transcode_profile.SelectedItem as System.Windows.Controls.ComboBoxItem).Content.ToString();
            }
            catch (Exception ex)
            {
            }
            try
            {
                TalroLix.Restreaming.RTMP.SpeedPreset = (rtmp_transcode_speedpreset.SelectedItem as System.Windows.Controls.ComboBoxItem).Content.ToString();
            }
            catch (Exception ex)
            {
            }

            TalroLix.Restreaming.VirtualCamHelper.Enabled = vcam_enabled.IsChecked.Value;
            try
            {
                // Non-numeric or empty text throws FormatException and values outside the Int16
                // range, such as "40000", throw OverflowException; both cases store 30 instead.
                TalroLix.Restreaming.VirtualCamHelper.Framerate = Convert.ToInt16(vcam_framerate.Text);
            }
            catch (Exception ex)
            {
                TalroLix.Restreaming.VirtualCamHelper.Framerate = 30;
            }
            TalroLix.Restreaming.VirtualCamHelper.Resolution = vcam_resolution.Text;
            TalroLix.Restreaming.VirtualCamHelper.FixColor = vcam_fixcolor.IsChecked.Value;
            
            TalroLix.Restreaming.NDI.Enabled = ndi_enabled.IsChecked.Value;
            TalroLix.Restreaming.NDI.ShowDebug = ndi_debug_enabled.IsChecked.Value;
            TalroLix.Restreaming.NDI.StreamName = ndi_stream_name.Text;
            
            TalroLix.Restreaming.NDIHX.Enabled = ndi_hx_enabled.IsChecked.Value;
            TalroLix.Restreaming.NDIHX.ShowDebug = ndi_hx_debug_enabled.IsChecked.Value;
            TalroLix.Restreaming.NDIHX.StreamName = ndi_hx_stream_name.Text;

            // Only a successful save stops the RTMP, NDI, NDI HX and MediaMTX components; on
            // failure they keep running and the label reads "failed".
            if (Status.SaveConfig() == true)
            {
                save_status.Content = "success";
                TalroLix.Restreaming.RTMP.StopDaemon();
                TalroLix.Restreaming.NDI.Stop();
                TalroLix.Restreaming.NDIHX.Stop();
                TalroLix.Restreaming.MediaMTX.StopDaemon();
                TalroLix.Restreaming.MediaMTX.StopServer();
            }
            else
            {
                save_status.Content = "failed";
            }
        }

        /// <summary>
        /// Changes take effect on the static settings at once but are not written to the
        /// configuration until Save runs; a checkbox whose name matches no case is ignored.
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox box = sender as System.Windows.Controls.CheckBox;
            switch (box.Name)
            {
                case "raw_enabled":
                    // Raw H264 is the only output whose stream is also started or stopped
                    // immediately from the checkbox.
                    TalroLix.Restreaming.RawH264.Enabled = box.IsChecked.Value;
                    if (TalroLix.Restreaming.RawH264.Enabled == true)
                    {
                        TalroLix.Restreaming.RawH264.Start();
                    }
                    else
                    {
                        TalroLix.Restreaming.RawH264.Stop();
                    }
                break;

                case "mpegtsudp_enabled":
                    TalroLix.Restreaming.MPEG_TS_UDP.Enabled = box.IsChecked.Value;
                break;

                case "mediamtx_enabled":
                    TalroLix.Restreaming.MediaMTX.Enabled = box.IsChecked.Value;
                break;

                case "rtp_enabled":
                    TalroLix.Restreaming.RTP.Enabled = box.IsChecked.Value;
                break;

                case "rtmp_enabled":
                    TalroLix.Restreaming.RTMP.Enabled = box.IsChecked.Value;
                break;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            switch (b.Name)
            {
                case "raw_run_example":
                    // Kill can throw, for example when the process has already exited, and that
                    // error is swallowed so the relaunch still proceeds.
                    if (raw_exampler_proc != null)
                    {
                        try
                        {
                            raw_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    try
                    {
                        // GetFileName takes everything after the last path separator, so for
                        // ...\bin\gst-launch-1.0.exe -v udpsrc ... the first space gives file_only
                        // "gst-launch-1.0.exe" and args " -v udpsrc ..." with its leading space.
                        // Text without a space makes IndexOf return -1, Substring throws, and the
                        // error appears in the message box.
                        string dir = Path.GetDirectoryName(raw_example_string.Text);
                        string file = Path.GetFileName(raw_example_string.Text);
                        int space_position = file.IndexOf(' ');
                        string file_only = file.Substring(0, space_position);
                        string args = file.Substring(space_position);
                        raw_exampler_proc = Process.Start(Path.Combine(dir, file_only), args);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                break;
                case "raw_stop_example":
                    if (raw_exampler_proc != null)
                    {
                        try
                        {
                            raw_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                break;

                case "mpegtsudp_run_example":
                    if (mpegtsudp_exampler_proc != null)
                    {
                        try
                        {
                            mpegtsudp_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    try
                    {
                        // Same split as the raw example; this command has no forward slash, so
                        // GetFileName still cuts at the last backslash.
                        string dir = Path.GetDirectoryName(mpegtsudp_example_string.Text);
                        string file = Path.GetFileName(mpegtsudp_example_string.Text);
                        int space_position = file.IndexOf(' ');
                        string file_only = file.Substring(0, space_position);
                        string args = file.Substring(space_position);
                        mpegtsudp_exampler_proc = Process.Start(Path.Combine(dir, file_only), args);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                break;
                case "mpegtsudp_stop_example":
                    if (mpegtsudp_exampler_proc != null)
                    {
                        try
                        {
                            mpegtsudp_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                break;

                case "rtp_run_example":
                    if (rtp_exampler_proc != null)
                    {
                        try
                        {
                            rtp_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    try
                    {
                        // Here the split is on the first space after the last backslash, so the
                        // executable path may contain spaces; the forward slash in the caps
                        // argument is not treated as a separator.
                        int space_position = rtp_example_string.Text.IndexOf(' ', rtp_example_string.Text.LastIndexOf('\\') + 1);
                        // file_only here is the whole executable path; because it is rooted,
                        // Path.Combine(dir, file_only) returns file_only unchanged, so the started
                        // path is C:\App\gstreamer\bin\gst-launch-1.0.exe for a base of C:\App\.
                        string file_only = rtp_example_string.Text.Substring(0, space_position);
                        string args = rtp_example_string.Text.Substring(space_position);
                        string dir = Path.GetDirectoryName(file_only);
                        rtp_exampler_proc = Process.Start(Path.Combine(dir, file_only), args);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                break;
                case "rtp_stop_example":
                    if (rtp_exampler_proc != null)
                    {
                        try
                        {
                            rtp_exampler_proc.Kill();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                break;

                case "vcam_driver_install_button":
                    try
                    {
                        // The installer is started by a bare file name; any failure to start it,
                        // not only a missing file, shows the same not-found message.
                        Process.Start("OBS-VirtualCam-Installer.exe");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("OBS-VirtualCam-Installer.exe file not found", "Troubles", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                break;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The save button is the only path in this control that writes the configuration and
            // stops the running components.
            Save();
        }
        
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI as a new process, and marking the event handled keeps
            // the hyperlink from trying to navigate itself.
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
