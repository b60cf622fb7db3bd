/*
 * Shows telemetry from a remote camera and lets the user trigger, download and steer it. Text
 * telemetry reaches Parse as comma-separated key=value pairs. They are written into labels on the
 * UI thread and passed on to the settings window when it is open. Binary telemetry in ParseBinary
 * switches the record and shot icons. Image clicks send '!'-prefixed JSON commands through
 * NetworkHelper, and files come in through the shared static FileTransfer events, which each
 * download subscribes to and each completion or failure handler detaches. Mouse drags and arrow
 * keys become binary command 5 with two signed 16-bit speeds, and a 500 ms timer blinks the record
 * dot until Close disposes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TalroLix;
using TalroLix.CameraControl;
using Newtonsoft.Json.Linq;
using System.Timers;

namespace TalroLix.CameraControl
{
    public partial class StereoPi : UserControl, CameraControlInterface
    {
        public enum MoveType { NONE, ABSOLUTE, RELATIVE };
        /// <summary>
        /// Only BINARY_TELEMETRY1 is handled. By enum ordering it is 0, so ParseBinary acts only
        /// when the second byte of the packet is 0.
        /// </summary>
        public enum TelemetryTypes { BINARY_TELEMETRY1, BINARY_TELEMETRY2 };


        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so rectimer_Elapsed must
        /// marshal its UI changes through the dispatcher.
        /// </summary>
        private System.Timers.Timer rectimer;

        public PlayerWindow player;
        private StereoPi_SettingsWindow settingsWindow;
        /// <summary>
        /// Refreshed from Status.overlay.onboardRecordingState.Active both by ParseBinary and on
        /// every timer tick.
        /// </summary>
        public bool recordActive = false;

        /// <summary>
        /// Forces '.' as the decimal separator so bitrate text reads the same whatever the user's
        /// culture is.
        /// </summary>
        NumberFormatInfo nfi = new NumberFormatInfo();

        /// <summary>
        /// True until the control has loaded and for the length of each Parse run. The combo and
        /// slider handlers check it and return, so value changes made by telemetry are not treated
        /// as user input.
        /// </summary>
        private bool UI_locked = true;

        private FormattedSlider Slider_locked;
        /// <summary>
        /// Remembers the last preview name so that repeated preview_file entries in telemetry do
        /// not start the same download again.
        /// </summary>
        private string last_preview_filename = "";
        /// <summary>
        /// Origin of the current mouse drag. Zero in either coordinate means no drag is in
        /// progress, which is why a press at coordinate 0 is not recorded as an origin.
        /// </summary>
        double startX = 0;
        double startY = 0;

        MoveType mouseMoveType = MoveType.RELATIVE;
        MoveType prevMouseMoveType = MoveType.RELATIVE;

        /// <summary>
        /// Last pan and tilt speeds sent from a drag. A command is sent only when one of them
        /// changes.
        /// </summary>
        Int16 prev_value1 = 0;
        Int16 prev_value2 = 0;
        /// <summary>
        /// Current keyboard speeds, each -0.1, 0 or 0.1. Keeping both lets a key event for one axis
        /// resend the other axis's speed unchanged.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        public StereoPi(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

            rectimer = new System.Timers.Timer(500);
            rectimer.Elapsed += new ElapsedEventHandler(rectimer_Elapsed);
            // Starts ticking at construction, before the control loads. Close is the only place it
            // is stopped.
            rectimer.Start();

            nfi.NumberDecimalSeparator = ".";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Lets user-driven handlers act once the control has finished loading.
            UI_locked = false;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops and disposes the blink timer when the control leaves the visual tree.
            Close();
        }

        /// <summary>
        /// The first byte is skipped and the rest is decoded as ASCII. The whole loop runs
        /// synchronously on the UI thread through Invoke.
        /// </summary>
        public void Parse(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UI_locked = true;

                // For example, "fps=0,iso=200" shows "auto" for fps and "200" for iso. Only the
                // text between the first and second '=' is used as the value, and unknown keys are
                // ignored.
                string[] telemetries = System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1).Split(',');
                foreach (string t in telemetries)
                {
                    string[] key_value = t?.Split('=');
                    // Entries with no '=' at all, such as an empty trailing entry after a final
                    // comma, are skipped.
                    if (key_value.Length < 2)
                        continue;

                    string key = key_value[0];
                    string value = key_value[1];

                    switch (key)
                    {
                        case "camera_model":
                            this.value_camera_model.Text = value;
                            break;
                        case "resolution":
                            this.value_resolution.Text = value;
                            break;
                        case "fps":
                            if (value == "0")
                                value = "auto";
                            this.value_fps.Text = value;
                            break;
                        case "bitrate":
                            try
                            {
                                // For example, 750000 shows as "750Kb/s" and 2500000 shows as
                                // "2.5Mb/s". A non-numeric or negative value throws, the catch
                                // swallows it, and the previous text stays on screen.
                                UInt32 bitrate = Convert.ToUInt32(value);
                                if (bitrate < 1000000)
                                {
                                    string s_value = (bitrate / 1000.0).ToString("F0", nfi) + "Kb/s";
                                    this.value_bitrate.Text = s_value;
                                }
                                else
                                {
                                    string s_value = (bitrate / 1000000.0).ToString("F1", nfi) + "Mb/s";
                                    this.value_bitrate.Text = s_value;
                                }

                            }
                            catch { }
                            break;
                        case "iso":
                            if (value == "0")
                                value = "auto";
                            this.value_iso.Text = value;
                            break;
                        case "wb":
                            this.value_wbmode.Text = value;
                            break;
                        case "exposure":
                            this.value_exposure.Text = value;
                            break;
                        case "shot_file":
                            // ImageButtonMouseDown later reads this label text as the remote file
                            // to fetch when the preview is clicked.
                            this.shot_filename_value.Text = value;
                            this.shot_filename_block.Visibility = Visibility.Visible;
                            break;
                        case "preview_file":
                            // A new name hides the old preview, attaches
                            // Preview_onDownloadFinished and downloads the file into the temp
                            // folder. BeginInvoke queues the hide to run after this Invoke body
                            // has finished.
                            if (last_preview_filename != value)
                            {
                                last_preview_filename = value;

                                Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate ()
                                {
                                    preview_image_block.Visibility = Visibility.Collapsed;
                                }));

                                FileTransfer.onDownloadFinished += Preview_onDownloadFinished;
                                if (!Directory.Exists(Status.tempPath))
                                    Directory.CreateDirectory(Status.tempPath);
                                FileTransfer.Download(value, Status.tempPath);
                            }
                            break;
                    }
                }

                UI_locked = false;

                // The settings window receives the same raw entry list, after the labels have been
                // updated and the lock released.
                if (this.settingsWindow != null)
                    settingsWindow.Parse(telemetries);
            }));
        }

        public void ParseBinary(byte[] data)
        {
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();

            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1)
            {
                // Active only when the byte equals exactly 1. The byte at index 4 gives the shot
                // state: 1 shows BUSY, 2 shows SHOT, and any other value shows an empty label.
                bool camera_active = data[2] == 1;
                byte shot_state = data[4];
                recordActive = Status.overlay.onboardRecordingState.Active;
                string photo_state_str = "";
                switch (shot_state)
                {
                    case 0:
                        photo_state_str = "";
                        break;
                    case 1:
                        photo_state_str = "BUSY";
                        break;
                    case 2:
                        photo_state_str = "SHOT";
                        break;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (camera_active)
                    {
                        // While recording, the shot icons are left in whatever state they were
                        // already in. Only the record icons change.
                        if (!recordActive)
                        {
                            this.record_start_image.Visibility = Visibility.Visible;
                            this.record_stop_image.Visibility = Visibility.Hidden;

                            this.shot_image.Visibility = Visibility.Visible;
                            this.shot_busy_image.Visibility = Visibility.Hidden;
                            this.shot_stop_image.Visibility = Visibility.Hidden;

                            this.value_recstate.Text = "";
                        }

                        if (recordActive)
                        {
                            this.record_start_image.Visibility = Visibility.Hidden;
                            this.record_stop_image.Visibility = Visibility.Visible;
                            this.value_recstate.Text = "REC";
                        }

                        this.sd_message.Text = Status.overlay.onboardRecordingState.StorageName;
                        // For example, a FreeSpace of 15500 shows as "15.50 GB".
                        this.value_sdfree.Text = (Status.overlay.onboardRecordingState.FreeSpace / 1000.0).ToString("F2", Status.nfi) + " GB";
                        this.value_rectime.Text = Status.overlay.onboardRecordingState.DurationString;
                    }
                    else
                    {
                        // When the camera is inactive, both record icons are hidden and only the
                        // busy shot icon shows.
                        this.record_start_image.Visibility = Visibility.Hidden;
                        this.record_stop_image.Visibility = Visibility.Hidden;

                        this.shot_image.Visibility = Visibility.Hidden;
                        this.shot_busy_image.Visibility = Visibility.Visible;
                        this.shot_stop_image.Visibility = Visibility.Hidden;
                    }

                    this.value_shotstate.Text = photo_state_str;
                }));
            }
        }

        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dispatches on the XAML element name. Each command is a '!' followed by a JSON
            // object.
            string name = ((Image)sender).Name;
            switch (name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
                case "shot_image":
                    NetworkHelper.SendString("!{\"cmd\":\"shot\"}");
                    break;
                case "preview_image":

                    try
                    {
                        // Shot downloads go into a subfolder of the user's Pictures folder, which
                        // is created when it does not exist.
                        String pic_dir_path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CosmoViewer");
                        if (!Directory.Exists(pic_dir_path))
                            Directory.CreateDirectory(pic_dir_path);

                        // Only the file name part of the remote path is used for the local copy.
                        string filename = Path.GetFileName(this.shot_filename_value.Text);
                        string fullpath = Path.Combine(pic_dir_path, filename);

                        // A file that is already downloaded is opened straight away with the
                        // shell, but only if it decodes as an image matching its extension.
                        if (File.Exists(fullpath))
                        {
                            if (IsImageFile(fullpath))
                                System.Diagnostics.Process.Start(fullpath);
                        }
                        else
                        {
                            // Removing the handlers before adding them keeps repeated clicks from
                            // attaching them twice, because removing a handler that is not
                            // attached does nothing.
                            FileTransfer.onDownloadProgress -= FileTransfer_onDownloadProgress;
                            FileTransfer.onDownloadFinished -= FileTransfer_onDownloadFinished;
                            FileTransfer.onDownloadFailed -= FileTransfer_onDownloadFailed;
                            FileTransfer.onDownloadProgress += FileTransfer_onDownloadProgress;
                            FileTransfer.onDownloadFinished += FileTransfer_onDownloadFinished;
                            FileTransfer.onDownloadFailed += FileTransfer_onDownloadFailed;
                            Status.overlay.ShowQuickMessage("File " + this.shot_filename_value.Text + " download started");
                            FileTransfer.Download(this.shot_filename_value.Text, pic_dir_path);
                        }
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// Also detaches the preview handler, so a failed preview download leaves nothing attached
        /// to the shared events.
        /// </summary>
        private void FileTransfer_onDownloadFailed()
        {
            FileTransfer.onDownloadProgress -= FileTransfer_onDownloadProgress;
            FileTransfer.onDownloadFinished -= FileTransfer_onDownloadFinished;
            FileTransfer.onDownloadFailed -= FileTransfer_onDownloadFailed;
            FileTransfer.onDownloadFinished -= Preview_onDownloadFinished;
            Status.overlay.ShowQuickMessage("Downloading failed");
        }

        /// <summary>
        /// Calling this again closes the window, because ToggleSettingsWindow alternates between
        /// opening and closing.
        /// </summary>
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        private void ToggleSettingsWindow()
        {
            if (settingsWindow == null)
            {
                settingsWindow = new StereoPi_SettingsWindow();
                // The owner is the player window and the settings window stays topmost. Its
                // onClosed event clears the reference when the user closes it directly.
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        /// <summary>
        /// All four handlers are detached here, including those a shot download attached.
        /// </summary>
        void Preview_onDownloadFinished(string filename, string path)
        {
            FileTransfer.onDownloadProgress -= FileTransfer_onDownloadProgress;
            FileTransfer.onDownloadFinished -= FileTransfer_onDownloadFinished;
            FileTransfer.onDownloadFailed -= FileTransfer_onDownloadFailed;
            FileTransfer.onDownloadFinished -= Preview_onDownloadFinished;

            string short_filename = Path.GetFileName(filename);
            string fullname = Path.Combine(path, short_filename);

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate ()
            {
                BitmapImage bmp = new BitmapImage();
                FileStream stream = null;
                try
                {
                    stream = File.OpenRead(fullname);

                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the stream can be closed in
                    // finally and the temp file is not left open. If loading fails, the method
                    // returns and the preview stays collapsed.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                }
                catch
                {
                    return;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                        stream = null;
                    }
                }

                this.preview_image.Source = bmp;
                this.preview_image_block.Visibility = Visibility.Visible;
            }));
        }

        void FileTransfer_onDownloadFinished(string filename, string path)
        {
            FileTransfer.onDownloadProgress -= FileTransfer_onDownloadProgress;
            FileTransfer.onDownloadFinished -= FileTransfer_onDownloadFinished;
            FileTransfer.onDownloadFailed -= FileTransfer_onDownloadFailed;
            FileTransfer.onDownloadFinished -= Preview_onDownloadFinished;

            // Passing 0 collapses the progress bar.
            ShowDownloadProgress(0);
            Status.overlay.ShowQuickMessage("File " + filename + " download done");
            string short_filename = Path.GetFileName(filename);
            string fullname = Path.Combine(path, short_filename);
            if (IsImageFile(fullname))
                System.Diagnostics.Process.Start(fullname);
        }

        /// <summary>
        /// Returns true only when WPF can decode the file and its extension is in the decoder's
        /// comma-separated extension list. For example, a PNG named a.png gives true, the same PNG
        /// renamed a.txt gives false, and an undecodable file throws, which is caught and gives
        /// false.
        /// </summary>
        private static bool IsImageFile(string fullpath)
        {
            try
            {
                using (FileStream stream = File.OpenRead(fullpath))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
                    string extension = Path.GetExtension(fullpath);
                    string known_extensions = decoder.CodecInfo?.FileExtensions;
                    if (string.IsNullOrEmpty(extension) || string.IsNullOrEmpty(known_extensions))
                        return false;
                    foreach (string known in known_extensions.Split(','))
                    {
                        if (string.Equals(known.Trim(), extension, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        void FileTransfer_onDownloadProgress(double percentage)
        {
            ShowDownloadProgress(percentage);
        }

        /// <summary>
        /// Uses BeginInvoke so it can be called from a transfer callback thread. The bar is visible
        /// only for values strictly between 0 and 100: 42.5 shows it, while 0 and 100 collapse it.
        /// </summary>
        public void ShowDownloadProgress(double value)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate ()
            {
                this.download_progress_value.Value = value;

                if (value > 0 && value < 100)
                {
                    if (this.download_progress_value.Visibility != Visibility.Visible)
                        this.download_progress_value.Visibility = Visibility.Visible;
                }
                else
                {
                    if (this.download_progress_value.Visibility != Visibility.Collapsed)
                        this.download_progress_value.Visibility = Visibility.Collapsed;
                }
            }));
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
                default:
                    break;
            }
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked)
                return;

            ComboBox cb = (ComboBox)sender;
            string param = "";
            try { param = ((ComboBoxItem)cb.SelectedItem).Content.ToString(); }
            catch { }

            switch (cb.Name)
            {
                default:
                    break;
            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked)
                return;

            Slider slider = (Slider)sender;
            switch (slider.Name)
            {
                default:
                    break;
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            // Holds the slider under the pointer and is cleared when the pointer leaves it.
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        /// <summary>
        /// While recording, each 500 ms tick flips the dot, giving a one-second blink. Otherwise
        /// the dot is forced to hidden. Invoke blocks the timer thread until the UI thread has
        /// applied the change.
        /// </summary>
        void rectimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            recordActive = Status.overlay.onboardRecordingState.Active;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (recordActive)
                    rec_circle.Visibility = (rec_circle.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible);
                else
                {
                    if (rec_circle.Visibility != Visibility.Hidden)
                        rec_circle.Visibility = Visibility.Hidden;
                }
            }));
        }

        void ShowMainGrid(bool state)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Collapsed rather than Hidden, so the grid takes no layout space when it is off.
                maingrid.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any change of visibility, whether shown or hidden, closes an open settings window.
            if(this.settingsWindow != null)
            {
                this.settingsWindow.Close();
                this.settingsWindow = null;
            }
        }

        public void Close()
        {
            if (rectimer != null)
            {
                rectimer.Stop();
                rectimer.Dispose();
                // Setting the field to null makes a second call, such as from Unloaded after an
                // explicit Close, do nothing.
                rectimer = null;
            }
        }


        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }

        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // Pointer positions over the right-hand info panel cancel the drag instead of
            // steering, so clicks on the preview do not move the camera. A drag in progress is
            // stopped first.
            if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
            {
                if (startX != 0 && startY != 0)
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
                startX = 0;
                startY = 0;
                return;
            }

            // Steers only while a button is held and both origin coordinates are set.
            if (button != 0 && startX != 0 && startY != 0)
            {
                // Each offset is divided by 400 pixels and clamped to ±0.5, so after scaling by
                // 65535 the speed stays within ±32767 and fits in Int16. For example, dragging 100
                // px right and 40 px up gives 0.25 → 16383 and -0.1 → 6553, because the Y axis is
                // inverted so that dragging up gives a positive tilt.
                double delta_x = (double)(X - startX) / 200 / 2;
                double delta_y = (double)(Y - startY) / 200 / 2;

                if (delta_x > 0.5)
                    delta_x = 0.5;
                if (delta_x < -0.5)
                    delta_x = -0.5;
                if (delta_y > 0.5)
                    delta_y = 0.5;
                if (delta_y < -0.5)
                    delta_y = -0.5;

                Int16 value1 = (Int16)(delta_x * 65535);
                Int16 value2 = (Int16)(-delta_y * 65535);

                // Skips resending when the truncated speeds have not changed, which cuts traffic
                // on small pointer moves.
                if ((prev_value1 != value1) || (prev_value2 != value2))
                {
                    prev_value1 = value1;
                    prev_value2 = value2;
                    NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            // Any press first closes an open settings window.
            if (this.settingsWindow != null)
                ToggleSettingsWindow();

            if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
            {
                startX = 0;
                startY = 0;
                return;
            }

            // Each coordinate is set only while it is still zero, so a second button pressed
            // during a drag keeps the original origin.
            if (startX == 0)
                startX = X;
            if (startY == 0)
                startY = Y;
        }

        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            // Releasing over the info panel only clears the origin. Anywhere else, command 5 is
            // also sent with zero speeds.
            if (X > (Status.overlay.Width - ControlBlockRight.ActualWidth))
            {
                startX = 0;
                startY = 0;
                return;
            }

            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        /// <summary>
        /// Auto-repeat events are ignored, so holding a key sends one command when it is pressed
        /// and one when it is released. A press sets that axis to ±0.1, which becomes ±6553 after
        /// scaling. Both axes are sent each time, so holding two keys gives a diagonal. Up gives a
        /// positive tilt, the same sign as an upward mouse drag.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            Int16 pan_value = 0;
            Int16 tilt_value = 0;

            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            pan_speed_keyboard = -0.1;
                        else
                            pan_speed_keyboard = 0;

                        pan_value = (Int16)(pan_speed_keyboard * 65535);
                        tilt_value = (Int16)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, pan_value, tilt_value, 0);
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            pan_speed_keyboard = 0.1;
                        else
                            pan_speed_keyboard = 0;

                        pan_value = (Int16)(pan_speed_keyboard * 65535);
                        tilt_value = (Int16)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, pan_value, tilt_value, 0);
                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            tilt_speed_keyboard = 0.1;
                        else
                            tilt_speed_keyboard = 0;

                        pan_value = (Int16)(pan_speed_keyboard * 65535);
                        tilt_value = (Int16)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, pan_value, tilt_value, 0);
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            tilt_speed_keyboard = -0.1;
                        else
                            tilt_speed_keyboard = 0;

                        pan_value = (Int16)(pan_speed_keyboard * 65535);
                        tilt_value = (Int16)(tilt_speed_keyboard * 65535);
                        NetworkHelper.SendBinaryCommand(5, 0, pan_value, tilt_value, 0);
                    }
                    break;
            }
        }
    }
}
