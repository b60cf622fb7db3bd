/*
 * A WPF settings tab for a device's splash image, logo, intro video and background audio.
 * ParseConfig fills the controls from a JSON config string and fetches the current splash and logo
 * images from the device over HTTP. Checkbox clicks, the volume slider and the two custom-folder
 * save buttons send "updateconfig" JSON commands through NetworkHelper.SendString. Upload buttons
 * first check the chosen file and the connection, then set one of four isUploading flags and hand
 * off to UploadFile. UploadFile runs UploadFileAsync on a pool thread, which posts the file to
 * media.php. Progress, success and failure text is marshalled to the dispatcher and written to the
 * status label that matches whichever flag is set.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    public partial class LogoIntro : UserControl
    {
        BoxSettings owner;
        /// <summary>
        /// Set by the first Grid_Loaded call so that later Loaded events return early.
        /// </summary>
        private bool loaded = false;

        /// <summary>
        /// These four flags pick which status label receives upload messages. Each upload button
        /// sets exactly one of them, and success or failure clears all four. A running upload
        /// therefore reports to the label of the most recently started upload.
        /// </summary>
        private bool isUploadingSplash = false;
        private bool isUploadingLogo = false;
        private bool isUploadingIntro = false;
        private bool isUploadingBgAudio = false;
        /// <summary>
        /// Both downloaders are assigned only in ParseConfig, when a host is known. After a
        /// successful upload they are reused to refresh the splash or logo preview.
        /// </summary>
        ImageDownloader splashDownloader;
        ImageDownloader logoDownloader;


        /// <summary>
        /// The owner is stored before InitializeComponent builds the XAML controls.
        /// </summary>
        public LogoIntro(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }



        /// <summary>
        /// WPF can raise Loaded again each time the control re-enters the visual tree. The flag
        /// lets only the first call get past the check.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            
            if (loaded)
            {
                return;
            }

            loaded = true;

        }

        
        
        /// <summary>
        /// Clears the four status labels and all upload flags, so the tab starts with no stale
        /// upload message and no label chosen for upload reports.
        /// </summary>
        public void Init(string tab)
        {
            intro_status.Content = "";
            splash_status.Content = "";
            logo_status.Content = "";
            bgaudio_status.Content = "";

            this.isUploadingSplash = false;
            this.isUploadingLogo = false;
            this.isUploadingIntro = false;
            this.isUploadingBgAudio = false;
        }

        /// <summary>
        /// MissingMemberHandling.Ignore lets JSON members with no matching ConfigLogoIntro property
        /// pass without an error. Any deserialization exception makes the method return before any
        /// control is touched, so the controls keep their previous values.
        /// </summary>
        public void ParseConfig(string json_string)
        {
            ConfigLogoIntro config;
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config = JsonConvert.DeserializeObject<ConfigLogoIntro>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            // The integer flags check their box only when the value is exactly 1. A value of 0, or
            // any other number, leaves the box unchecked.
            splash_disabled_option.IsChecked = config.splash_disabled == 1;
            intro_enabled.IsChecked = config.intro_enabled == 1;
            intro_audio_enabled.IsChecked = config.intro_audio_enabled == 1;

            intro_custom_enabled.IsChecked = (config.intro_multi_enabled == 1);
            intro_custom_path_field.Text = config.intro_multi_path;
            intro_custom_mask_field.Text = config.intro_multi_mask;
            intro_custom_random_enabled.IsChecked = (config.intro_multi_random == 1);
            // The current file is shown only when the device reports a positive total. For
            // example, file "a.mp4", index 2 and total 5 give "a.mp4 (2/5)".
            if (config.intro_multi_total > 0)
            {
                this.intro_custom_filename_field.Text = $"{config.intro_multi_current_file} ({config.intro_multi_current_index}/{config.intro_multi_total})";
            } else
            {
                this.intro_custom_filename_field.Text = $"";
            }

            
            

            // The logo fields are assigned directly, with no comparison to 1 like the integer
            // flags above.
            logo_hdmi0_enabled.IsChecked = config.logo_hdmi0_enabled;
            logo_hdmi1_enabled.IsChecked = config.logo_hdmi1_enabled;
            logo_dsi_enabled.IsChecked = config.logo_dsi_enabled;

            use_audio_stub.IsChecked = (config.bgaudio_enabled == 1);
            // The slider and its text label take the same value, so 40 shows as "40%".
            bgaudio_volume_slider.Value = config.bgaudio_volume;
            bgaudio_volume_value.Text = config.bgaudio_volume.ToString() + "%";


            bgaudio_custom_enabled.IsChecked = (config.bgaudio_multi_enabled == 1);
            bgaudio_custom_path_field.Text = config.bgaudio_multi_path;
            bgaudio_custom_mask_field.Text = config.bgaudio_multi_mask;
            bgaudio_custom_random_enabled.IsChecked = (config.bgaudio_multi_random == 1);
            // This follows the same rule as the intro file line: text appears only when
            // bgaudio_multi_total is above zero.
            if (config.bgaudio_multi_total > 0)
            {
                this.bgaudio_custom_filename_field.Text = $"{config.bgaudio_multi_current_file} ({config.bgaudio_multi_current_index}/{config.bgaudio_multi_total})";
            } else
            {
                this.bgaudio_custom_filename_field.Text = $"";
            }


            

            // Images are fetched only when a host is set. Each download has its own try, so a
            // failure on the splash still lets the logo request run. Exceptions are discarded
            // here, and each downloader receives the status label it should report to.
            if (!String.IsNullOrEmpty(NetworkHelper.currentDevice.Host))
            {
                try
                {
                    splashDownloader = new ImageDownloader(splash_image, splash_status);
                    splashDownloader.DownloadFile("http://" + NetworkHelper.currentDevice.Host + "/media.php?media=splash&action=get");
                } catch
                {}

                try
                {
                    logoDownloader = new ImageDownloader(logo_image, logo_status);
                    logoDownloader.DownloadFile("http://" + NetworkHelper.currentDevice.Host + "/media.php?media=logo&action=get");
                } catch
                {}
                
            }
            

        }

        /// <summary>
        /// Every button in the tab shares this handler, and the case is chosen by the button's
        /// x:Name. The cast assumes the sender is a Button.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "hwdecode_alert_button":
                    // Asks the overlay to open the settings window with "menu7" and an empty third
                    // argument.
                    Status.overlay.ShowSettingsWindow(true, "menu7", "");
                    break;

                case "splash_selectfile_button":
                    Microsoft.Win32.OpenFileDialog fileDlg = new Microsoft.Win32.OpenFileDialog();
                    fileDlg.Filter = "All Pictures (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|JPEG File Interchange Format (*.jpg;*.jpeg)|*.jpg;*.jpeg|Portable Network Graphics (*.png)|*.png";

                    // ShowDialog returns a nullable bool. The path field changes only when the
                    // user confirms, so cancelling keeps the previous path.
                    if ((bool)fileDlg.ShowDialog())
                    {
                        this.splash_file_field.Text = fileDlg.FileName;
                    }
                    break;

                case "splash_uploadfile_button":
                    // Each upload case checks three things in order: an empty path, a missing
                    // file, then no host. Each failed check shows a message and returns before any
                    // flag changes or network call.
                    if (string.IsNullOrEmpty(splash_file_field.Text))
                    {
                        MessageBox.Show("Empty file path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (!System.IO.File.Exists(splash_file_field.Text))
                    {
                        MessageBox.Show("File " + splash_file_field.Text + " not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Throwing inside the try lets an empty host and any exception raised while
                    // reading currentDevice end in the same "Device is not connected" message.
                    try
                    {
                        if (String.IsNullOrEmpty(NetworkHelper.currentDevice.Host))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Device is not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    string url = "http://" + NetworkHelper.currentDevice.Host + "/media.php?media=splash&action=set";
                    string filename = this.splash_file_field.Text;

                    // Exactly one flag is set before UploadFile because UploadFile, ReportProgress
                    // and the completion code all choose the status label by these flags.
                    isUploadingIntro = false;
                    isUploadingSplash = true;
                    isUploadingLogo = false;
                    isUploadingBgAudio = false;
                    this.UploadFile(url, filename);
                    break;


                case "logo_selectfile_button":
                    Microsoft.Win32.OpenFileDialog fileDlgLogo = new Microsoft.Win32.OpenFileDialog();
                    // The logo picker offers only PNG files, while the splash picker also offers
                    // JPEG.
                    fileDlgLogo.Filter = "Portable Network Graphics (*.png)|*.png";

                    if ((bool)fileDlgLogo.ShowDialog())
                    {
                        this.logo_file_field.Text = fileDlgLogo.FileName;
                    }
                    break;

                case "logo_uploadfile_button":
                    if (string.IsNullOrEmpty(logo_file_field.Text))
                    {
                        MessageBox.Show("Empty file path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (!System.IO.File.Exists(logo_file_field.Text))
                    {
                        MessageBox.Show("File " + logo_file_field.Text + " not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    try
                    {
                        if (String.IsNullOrEmpty(NetworkHelper.currentDevice.Host))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Device is not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    string urlLogo = "http://" + NetworkHelper.currentDevice.Host + "/media.php?media=logo&action=set";
                    string filenameLogo = this.logo_file_field.Text;

                    isUploadingIntro = false;
                    isUploadingSplash = false;
                    isUploadingLogo = true;
                    isUploadingBgAudio = false;

                    this.UploadFile(urlLogo, filenameLogo);
                    break;

                // The "bgvideo" buttons upload to media=intro and report through isUploadingIntro
                // and intro_status.
                case "bgvideo_selectfile_button":
                    Microsoft.Win32.OpenFileDialog fileDlg2 = new Microsoft.Win32.OpenFileDialog();

                    fileDlg2.DefaultExt = "mp4";
                    fileDlg2.Filter = "MP4 (.mp4)|*.mp4";

                    if ((bool)fileDlg2.ShowDialog())
                    {
                        this.bgvideo_file_field.Text = fileDlg2.FileName;
                    }
                    break;

                case "bgvideo_uploadfile_button":
                    if (string.IsNullOrEmpty(bgvideo_file_field.Text))
                    {
                        MessageBox.Show("Empty file path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (!System.IO.File.Exists(bgvideo_file_field.Text))
                    {
                        MessageBox.Show("File " + bgvideo_file_field.Text + " not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    try
                    {
                        if (String.IsNullOrEmpty(NetworkHelper.currentDevice.Host))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Device is not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    string url2 = "http://" + NetworkHelper.currentDevice.Host + "/media.php?media=intro&action=set";
                    string filename2 = this.bgvideo_file_field.Text;

                    isUploadingSplash = false;
                    isUploadingLogo = false;
                    isUploadingIntro = true;
                    isUploadingBgAudio = false;

                    this.UploadFile(url2, filename2);
                    break;
                case "bgaudio_selectfile_button":
                    Microsoft.Win32.OpenFileDialog fileDlg4Audio = new Microsoft.Win32.OpenFileDialog();

                    fileDlg4Audio.DefaultExt = "mp3";
                    fileDlg4Audio.Filter = "MP3 (.mp3)|*.mp3";

                    if ((bool)fileDlg4Audio.ShowDialog())
                    {
                        this.bgaudio_file_field.Text = fileDlg4Audio.FileName;
                    }
                    break;

                case "bgaudio_uploadfile_button":
                    if (string.IsNullOrEmpty(bgaudio_file_field.Text))
                    {
                        MessageBox.Show("Empty file path", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (!System.IO.File.Exists(bgaudio_file_field.Text))
                    {
                        MessageBox.Show("File " + bgaudio_file_field.Text + " not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    try
                    {
                        if (String.IsNullOrEmpty(NetworkHelper.currentDevice.Host))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Device is not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The audio file goes to media=bgaudio, and its messages appear on
                    // bgaudio_status.
                    string url2a = "http://" + NetworkHelper.currentDevice.Host + "/media.php?media=bgaudio&action=set";
                    string filename2a = this.bgaudio_file_field.Text;

                    isUploadingSplash = false;
                    isUploadingLogo = false;
                    isUploadingIntro = false;
                    isUploadingBgAudio = true;
                    
                    this.UploadFile(url2a, filename2a);
                    break;
                case "save_button":
                    
                    break;
                // The path and mask are escaped because they are concatenated into the JSON text,
                // while the checkboxes become "1" or "0". The fields go in this order: value is
                // enabled, value2 is path, value3 is mask, value4 is random.
                case "intro_custom_save_button":

                    string intro_custom_enabled_value = intro_custom_enabled.IsChecked == true ? "1" : "0";
                    string intro_custom_path_field_value = EscapeJson(intro_custom_path_field.Text);
                    string intro_custom_mask_field_value = EscapeJson(intro_custom_mask_field.Text);
                    string intro_custom_random_enabled_value = intro_custom_random_enabled.IsChecked == true ? "1" : "0";

                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"video_intro_multi\",\"value\":\"" + intro_custom_enabled_value + "\",\"value2\":\"" + intro_custom_path_field_value + "\",\"value3\":\"" + intro_custom_mask_field_value + "\",\"value4\":\"" + intro_custom_random_enabled_value + "\"}");
                    break;
                // This builds the same four-value message as the intro case, sent with param
                // "bgaudio_intro_multi" from the audio fields.
                case "bgaudio_custom_save_button":
                    string bgaudio_custom_enabled_value = bgaudio_custom_enabled.IsChecked == true ? "1" : "0";
                    string bgaudio_custom_path_field_value = EscapeJson(bgaudio_custom_path_field.Text);
                    string bgaudio_custom_mask_field_value = EscapeJson(bgaudio_custom_mask_field.Text);
                    string bgaudio_custom_random_enabled_value = bgaudio_custom_random_enabled.IsChecked == true ? "1" : "0";

                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"bgaudio_intro_multi\",\"value\":\"" + bgaudio_custom_enabled_value + "\",\"value2\":\"" + bgaudio_custom_path_field_value + "\",\"value3\":\"" + bgaudio_custom_mask_field_value + "\",\"value4\":\"" + bgaudio_custom_random_enabled_value + "\"}");
                    break;
            }
        }

        /// <summary>
        /// JsonConvert.ToString produces a quoted JSON string literal, and dropping its first and
        /// last characters leaves only the escaped body. For example, C:\a"b becomes "C:\\a\"b" and
        /// is returned as C:\\a\"b. A null value is treated as an empty string, which returns
        /// empty.
        /// </summary>
        private static string EscapeJson(string value)
        {
            string quoted = JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }




        /// <summary>
        /// Runs after the click has changed the box. A null (indeterminate) IsChecked is sent as 0,
        /// the same as unchecked.
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;

            int chk = 0;
            if (checkBox.IsChecked == true)
                chk = 1;

            switch (checkBox.Name)
            {
                case "splash_disabled_option":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"splash_disabled\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"\"}");
                    break;

                case "intro_enabled":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"video_intro\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"\"}");
                    break;

                case "intro_audio_enabled":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"video_intro_audio\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"\"}");
                    break;

                case "use_audio_stub":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"bgaudio\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"\"}");
                    break;

                // The three logo outputs share param "logo" and are told apart only by value2
                // ("hdmi0", "hdmi1" or "dsi").
                case "logo_hdmi0_enabled":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"logo\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"hdmi0\"}");
                    break;

                case "logo_hdmi1_enabled":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"logo\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"hdmi1\"}");
                    break;

                case "logo_dsi_enabled":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"logo\",\"value\":\"" + chk.ToString() + "\",\"value2\":\"dsi\"}");
                    break;

            }
        }

        private void Audio_volume_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }




        /// <summary>
        /// The "Uploading…" text is queued with BeginInvoke, so it may appear after the task below
        /// has already started. The success path is handled inside UploadFileAsync. This method
        /// handles only failure.
        /// </summary>
        private void UploadFile(string url, string filename)
        {
            App.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                if (this.isUploadingSplash)
                {
                    splash_status.Content = "Uploading splash file...";
                }

                if (this.isUploadingIntro)
                {
                    intro_status.Content = "Uploading video file...";
                }

                if (this.isUploadingBgAudio)
                {
                    bgaudio_status.Content = "Uploading background audio file...";
                }

                if (this.isUploadingLogo)
                {
                    logo_status.Content = "Uploading logo file...";
                }
            }));

            // The task is not awaited, so Button_Click returns at once and the UI stays responsive
            // during the upload.
            Task t = System.Threading.Tasks.Task.Run(() => UploadFileAsync(url, filename));
            // NotOnRanToCompletion runs this continuation only when the upload task faults or is
            // cancelled. An HttpClient timeout surfaces as cancellation, and in that case
            // task.Exception is null.
            t.ContinueWith(task =>
            {
                App.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                {
                    // GetBaseException unwraps the AggregateException. For example, the
                    // HttpRequestException from EnsureSuccessStatusCode supplies its own message.
                    // When there is no exception, the fixed timeout or cancellation text is used.
                    string error = "Upload failed: " + (task.Exception != null ? task.Exception.GetBaseException().Message : "the request timed out or was canceled");

                    if (this.isUploadingSplash)
                    {
                        splash_status.Content = error;
                    }

                    if (this.isUploadingIntro)
                    {
                        intro_status.Content = error;
                    }

                    if (this.isUploadingBgAudio)
                    {
                        bgaudio_status.Content = error;
                    }

                    if (this.isUploadingLogo)
                    {
                        logo_status.Content = error;
                    }

                    // All flags are cleared so that no label is chosen until the next upload
                    // button sets one.
                    this.isUploadingIntro = false;
                    this.isUploadingSplash = false;
                    this.isUploadingLogo = false;
                    this.isUploadingBgAudio = false;
                }));
            }, TaskContinuationOptions.NotOnRanToCompletion);
        }


        /// <summary>
        /// A new HttpClient with a five-minute timeout is created for each upload. The file is
        /// opened read-only, wrapped so that ReportProgress is called as bytes go out, and posted
        /// as the multipart field "file" under the file's own name.
        /// </summary>
        public async Task UploadFileAsync(string url, string path)
        {
            string filePath = path;

            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(5);

                // If the file was removed after the button checks ran, opening it throws here. The
                // task then faults and UploadFile shows the error.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Обертка для прогресса
                    var progressContent = new StreamContentWithProgress(
                        fileStream,
                        fileStream.Length,
                        ReportProgress);

                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(progressContent, "file", Path.GetFileName(filePath));

                        var response = await httpClient.PostAsync(url, form);
                        // Throws when the box returns a non-success status. When that happens,
                        // "Done!" is not shown and UploadFile reports the error instead.
                        response.EnsureSuccessStatusCode();

                        // Awaiting the dispatcher operation keeps the stream and client alive
                        // until the UI update has run. On success, the splash and logo previews
                        // are downloaded again to show the new image.
                        await App.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                        {
                            if (this.isUploadingSplash)
                            {
                                splash_status.Content = "Done!";
                                splashDownloader.DownloadFile("http://" + NetworkHelper.currentDevice.Host + "/media.php?media=splash&action=get");
                            }

                            if (this.isUploadingLogo)
                            {
                                logo_status.Content = "Done!";
                                logoDownloader.DownloadFile("http://" + NetworkHelper.currentDevice.Host + "/media.php?media=logo&action=get");
                            }

                            if (this.isUploadingIntro)
                            {
                                intro_status.Content = "Done!";
                            }

                            if (this.isUploadingBgAudio)
                            {
                                bgaudio_status.Content = "Done!";
                            }

                            // Clearing all flags marks the upload as finished, so late progress
                            // callbacks match no label.
                            this.isUploadingIntro = false;
                            this.isUploadingSplash = false;
                            this.isUploadingLogo = false;
                            this.isUploadingBgAudio = false;
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Computes progress from the byte counts and posts it to the UI thread. For example,
        /// 512000 of 2048000 bytes gives 25. The int cast truncates, so 999 of 1000 shows 99 until
        /// the last chunk arrives.
        /// </summary>
        private void ReportProgress(long bytesSent, long totalBytes)
        {
            int percentComplete = (int)((double)bytesSent / totalBytes * 100);
            App.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                if (this.isUploadingSplash)
                {
                    splash_status.Content = $"Uploading splash file {percentComplete}%";
                }

                if (this.isUploadingIntro)
                {
                    intro_status.Content = $"Uploading video file {percentComplete}%";
                }

                if (this.isUploadingBgAudio)
                {
                    bgaudio_status.Content = $"Uploading background audio file {percentComplete}%";
                }

                if (this.isUploadingLogo)
                {
                    logo_status.Content = $"Uploading logo file {percentComplete}%";
                }
            }));
        }

        /// <summary>
        /// The volume is sent only when a thumb drag ends, not on every value change. The cast
        /// truncates, so 37.8 is sent and shown as 37.
        /// </summary>
        private void bgaudio_volume_slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            int value = (int)bgaudio_volume_slider.Value;

            bgaudio_volume_value.Text = value.ToString() + "%";

            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"bgaudio-volume\",\"value\":\"" + value.ToString() + "\",\"value2\":\"\"}");
        }

    }
}
