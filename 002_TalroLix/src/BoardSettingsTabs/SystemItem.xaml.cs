/*
 * Provides the settings tab for the box's system options and firmware updates, and sends each
 * change to the box as a hand-built JSON command through NetworkHelper.SendString. ParseConfig
 * fills the controls from a JSON config. The Loaded and Unloaded handlers subscribe and
 * unsubscribe a handler that shows "sysmsg" text from the box. A firmware file is either picked
 * locally or downloaded to Status.tempPath with WebClient. It is then posted over HTTP to the
 * device's upload.php with progress reporting. The download, the upload continuation and the
 * progress callbacks can run off the UI thread, so each one goes through the Dispatcher to touch
 * controls.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
    public partial class SystemItem : UserControl
    {
        /// <summary>
        /// Parent settings window passed in by the constructor; nothing in this class reads it
        /// after storing it.
        /// </summary>
        private BoxSettings owner;
        /// <summary>
        /// Guards against a second Loaded event adding a second handler to the static hookJSON
        /// event.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Full local path of the firmware being downloaded, set by DownloadFile and read back by
        /// DownloadFileCompleted when WebClient finishes.
        /// </summary>
        private string serverDownloadingFilename;
        /// <summary>
        /// Copied from the last parsed config; the value 9 picks the first of the two server
        /// download URLs.
        /// </summary>
        private int app_type;

        public SystemItem(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the control is re-added to the visual tree, so only
            // the first event after an Unloaded subscribes.
            if (loaded) return;
            loaded = true;

            ShowStatus("");

            // hookJSON is static, so this subscription lasts until Grid_Unloaded removes it.
            NetworkHelper.hookJSON += NetworkHelper_hookJSON;
        }
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the flag lets the next Loaded subscribe again.
            loaded = false;

            NetworkHelper.hookJSON -= NetworkHelper_hookJSON;

            ShowStatus("");
        }
        /// <summary>
        /// Empty; kept so this tab can be set up the same way as the other tabs.
        /// </summary>
        public void Init(string tab)
        {
           
        }

        /// <summary>
        /// Runs for every JSON message passed to NetworkHelper.hookJSON; only messages whose cmd is
        /// "sysmsg" change the status line.
        /// </summary>
        private void NetworkHelper_hookJSON(BoardConfig config)
        {
            if (config.cmd != "sysmsg") return;

            ShowStatus(config.value);
        }

        private void ShowStatus(string text)
        {
            // Invoke is synchronous, so the text is set before ShowStatus returns, whichever
            // thread calls it.
            Application.Current.Dispatcher.Invoke(new Action(() => {

                status_msg.Text = text;

            }));

        }

        /// <summary>
        /// Fills the controls from the system config JSON. If deserialization throws, the method
        /// returns and every control keeps its previous value.
        /// </summary>
        public void ParseConfig(string json_string)
        {
            ConfigSystem config;

            try
            {
                var microsoftDateFormatSettings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                // MissingMemberHandling.Ignore lets the JSON carry keys that ConfigSystem has no
                // field for; keys that are absent leave their fields at 0 or null.
                config = JsonConvert.DeserializeObject<ConfigSystem>(json_string, microsoftDateFormatSettings);
            }
            catch (Exception e)
            {
                return;
            }

            // Only a value of exactly 1 checks a box; 0, 2 or a missing key all leave it
            // unchecked.
            rw_mode_checkbox.IsChecked = (config.fs_rw == 1);
            make_preview_checkbox.IsChecked = (config.make_preview == 1);
            use_web_auth.IsChecked = (config.webauth == 1);
            web_auth_username.Text = config.webusername;
            // The config carries no password, so the field is emptied and the user has to type it
            // again before saving.
            web_auth_userpass.Password = "";

            bat_alert_enabled.IsChecked = (config.bat_alert_en == 1);
            bat_alert_timeout_field.Text = config.bat_alert_time;

            app_type = config.app_type;

            enable_overclocking_checkbox.IsChecked = (config.overclocking == 1);
        }

        /// <summary>
        /// Shared Click handler for every button on the tab; the action is chosen by the sender's
        /// Name, so renaming a button in XAML silently disables its case.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                // A reset is sent only after three Yes answers in a row; a No at any prompt falls
                // out of the nested switches and sends nothing.
                case "reset_button":
                    {
                        MessageBoxResult result1 =
                        MessageBox.Show("Do you really wants to reset all settings?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        switch (result1)
                        {
                            case MessageBoxResult.Yes:
                                {
                                    MessageBoxResult result2 =
                                    MessageBox.Show("ARE YOU SURE?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                                    switch (result2)
                                    {
                                        case MessageBoxResult.Yes:
                                            {
                                                MessageBoxResult result3 =
                                                MessageBox.Show("Really? Last chance to change your mind!", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                                                if (result3 == MessageBoxResult.Yes)
                                                {
                                                    NetworkHelper.SendString("{\"cmd\":\"reset\"}");
                                                }

                                            }
                                            break;
                                    }

                                }
                                break;
                       
                        }

                    }
                    break;
                case "restart_button":
                    {
                        MessageBoxResult result =
                        MessageBox.Show("Do you really wants to restart application server?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                        switch (result)
                        {
                            case MessageBoxResult.Yes:
                                {
                                    NetworkHelper.SendString("{\"cmd\":\"restart\"}");
                                }
                                break;
                        }

                    }
                    break;
                case "reboot_button":
                    {
                        MessageBoxResult result =
                        MessageBox.Show("Do you really wants to reboot the box?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        switch (result)
                        {
                            case MessageBoxResult.Yes:
                                {
                                    NetworkHelper.SendString("{\"cmd\":\"reboot\"}");
                                }
                                break;
                        }
                    }
                    break;
                // Only stores the chosen path in upgradefile_field; the upload itself happens on
                // the upload button.
                case "selectfile_button":
                    {
                        OpenFileDialog openFileDialog = new OpenFileDialog();
                        openFileDialog.DefaultExt = "csuf";
                        openFileDialog.Filter = "Melbevik Update File (.csuf)|*.csuf";
                        Nullable<bool> result = openFileDialog.ShowDialog();
                        switch (result)
                        {
                            case true:
                                upgradefile_field.Text = openFileDialog.FileName;
                                break;
                        }
                    }
                    break;
                case "uploadfile_button":
                    {
                        // Checks run in order: an empty path, then a missing file, then no
                        // connected device. Each one shows an error and stops before the
                        // confirmation prompt.
                        if (String.IsNullOrEmpty(upgradefile_field.Text) == true)
                        {
                            MessageBox.Show("Empty file path", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }


                        if (File.Exists(upgradefile_field.Text) == false)
                        {
                            MessageBox.Show("File " + upgradefile_field.Text + " not found", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }

                        // Reading currentDevice.Host inside try means a missing device (which
                        // throws) and an empty host both end up at the same "not connected"
                        // message.
                        try
                        {
                            if (String.IsNullOrEmpty(NetworkHelper.currentDevice.Host) == true)
                            {
                                throw new Exception();
                            }
                        }
                        catch
                        {
                            MessageBox.Show("Device is not connected", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            // break leaves the outer switch, which here ends the handler just as
                            // return would.
                            break;
                        }

                        MessageBoxResult result =
                        MessageBox.Show("Firmware update file will be uploaded to the box. Are you sure?", "New firmware upload", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        switch (result)
                        {
                            case MessageBoxResult.Yes:
                                {

                                    // The device is reached over plain HTTP; the "?app" query is
                                    // part of the fixed upload endpoint used in both upload paths.
                                    string uploadURL = "http://" + NetworkHelper.currentDevice.Host + "/upload.php?app";
                                    string uploadFilename = upgradefile_field.Text;
                                    UploadFile(uploadURL, uploadFilename);
                                }
                                break;
                        }

                    }
                    break;

                case "uploadfromserver_button":
                    {
                        MessageBoxResult result =
                        MessageBox.Show("Do you really want to update box firmware from server?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        switch (result)
                        {
                            case MessageBoxResult.Yes:
                                {
                                    string downloadUrl = "";
                                    // app_type comes from the last ParseConfig; before any config
                                    // arrives it is 0, so the second URL is used.
                                    if (app_type == 9)
                                    {
                                        downloadUrl = "https://updates.example/apps/viewer-ng/download/stereopi.csuf";
                                    }
                                    else
                                    {
                                        downloadUrl = "https://updates.example/apps/viewer-ng/download/viewer-ng.csuf";
                                    }

                                    Log.Show("Downloading update file " + downloadUrl);
                                    // Only starts the download; the upload to the box follows from
                                    // DownloadFileCompleted.
                                    DownloadFile(downloadUrl);
                                }
                                break;
                        }
                    }
                    break;
                case "save_button":
                    {
                        // Username and password are required only when web auth is being turned
                        // on; turning it off sends whatever the fields hold.
                        string use_auth = use_web_auth.IsChecked.Value ? "1" : "0";
                        string login = web_auth_username.Text;
                        string password = web_auth_userpass.Password;

                        if (use_web_auth.IsChecked.Value)
                        {
                            if(String.IsNullOrEmpty(login) == true)
                            {
                                MessageBox.Show("Username can't be empty", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }
                            if (String.IsNullOrEmpty(password) == true)
                            {
                                MessageBox.Show("Password can't be empty", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }
                        }

                        MessageBoxResult result = MessageBox.Show("Do you really want to change auth settings?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if(result == MessageBoxResult.Yes)
                        {
                            // JsonConvert.ToString returns a quoted, escaped JSON string, so a
                            // login such as a"b is sent as "a\"b" and cannot break the command.
                            // use_auth is quoted by hand because it is only ever "1" or "0".
                            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"web_auth\",\"value\":\"" + use_auth + "\",\"value2\":" + JsonConvert.ToString(login) + ",\"value3\":" + JsonConvert.ToString(password) + "}");
                            save_status.Content = "changes sent";
                        }
                    }
                    break;
                case "bat_alert_timeout_save_button":
                    BatteryAlertSave();
                    break;
            }
        }
        /// <summary>
        /// Shared Click handler for the tab's checkboxes. Click fires after the check state has
        /// toggled, so value is the new state: 1 when checked, 0 when not.
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox check = (CheckBox)sender;
            int value = check.IsChecked.Value ? 1 : 0;

            switch (check.Name)
            {
                // Only the read-write file-system option asks for confirmation; the other boxes
                // send their command right away.
                case "rw_mode_checkbox":
                    {
                        string msg = "";
                        if (value == 0)
                        {
                            msg = "Do you really want to not make file system in RW mode at start?";
                        }
                        if (value == 1)
                        {
                            msg = "Do you really want to make file system in RW mode at start?";
                        }

                        MessageBoxResult result = MessageBox.Show(msg, "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"fs_rw\",\"value\":\"" + value.ToString() + "\",\"value2\":\"\"}");
                        }
                    }
                    break;
                case "make_preview_checkbox":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"make_preview\",\"value\":\"" + value.ToString() + "\",\"value2\":\"\"}");
                    break;
                // The battery alert checkbox and its save button both call BatteryAlertSave, so
                // each action sends the flag and the timeout together.
                case "bat_alert_enabled":
                    BatteryAlertSave();
                    break;
                case "enable_overclocking_checkbox":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"overclocking\",\"value\":\"" + value.ToString() + "\",\"value2\":\"\"}");
                    break;

            }
        }
        /// <summary>
        /// Sends the battery alert flag as "1"/"0" and the timeout field as a JSON-escaped string.
        /// The timeout text is passed on exactly as typed, without being checked.
        /// </summary>
        private void BatteryAlertSave()
        {
            string enabled = bat_alert_enabled.IsChecked.Value ? "1" : "0";
            string timeout = bat_alert_timeout_field.Text;
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"battery_alert\",\"value\":\"" + enabled + "\",\"value2\":" + JsonConvert.ToString(timeout) + "}");
        }

        /// <summary>
        /// Starts an asynchronous download of url into Status.tempPath, keeping the URL's last path
        /// segment as the file name. For a URL ending in "/download/viewer-ng.csuf" the file
        /// becomes tempPath\viewer-ng.csuf.
        /// </summary>
        private void DownloadFile(string url)
        {
            // A null url leaves urlsplit null; the catch then keeps filename as "", and new
            // Uri(url) below throws.
            string[] urlsplit = url?.Split('/');
            string filename = "";
            try
            {
                filename = urlsplit[urlsplit.Length - 1];
                url.Replace(filename, "");
            }
            catch { }

            // Stored in a field because DownloadFileCompleted receives no file name from
            // WebClient.
            serverDownloadingFilename = Path.Combine(Status.tempPath, filename);

            // The temp folder may not exist, since a successful upload deletes it.
            if (!Directory.Exists(Status.tempPath))
            {
                Directory.CreateDirectory(Status.tempPath);
            }

            Console.WriteLine("downloading file " + url + " to " + serverDownloadingFilename);

            // ServicePointManager is process-wide, so this pins every later
            // WebClient/HttpWebRequest connection in the app to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            WebClient webClient = new WebClient();
            webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            webClient.DownloadFileCompleted += DownloadFileCompleted;
            // Returns at once. Progress and completion arrive through the two handlers attached
            // above.
            webClient.DownloadFileAsync(new Uri(url), serverDownloadingFilename);
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage is copied to a local before the delegate is queued, so the UI update
            // uses the value from this event.
            int signalledProgressPercentage = e.ProgressPercentage;
            Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                progress.Value = signalledProgressPercentage;
                progress_text.Text = "Downloading " + signalledProgressPercentage.ToString() + "%";

            });
        }

        /// <summary>
        /// On success, hands the downloaded file to UploadFile. Any download error, whatever its
        /// cause, shows the no-Internet warning and nothing is uploaded.
        /// </summary>
        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // The stored name already includes tempPath. When it is a rooted path,
                // Path.Combine returns it unchanged.
                string filename = this.serverDownloadingFilename;
                string path = Path.Combine(Status.tempPath, filename);
                // If the file is not there after a reported success, the method ends quietly with
                // no upload and no message.
                if (File.Exists(path))
                {
                    string uploadURL = "http://" + NetworkHelper.currentDevice.Host + "/upload.php?app";
                    UploadFile(uploadURL, filename);
                }
            }
            else
            {
                MessageBox.Show("Seems like your PC has no Internet connection.\nInternet is needed for downloading update from server.\nMaybe your PC is connected to Melbevik's Wi-Fi network without the Internet.", "No Internet access", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Posts the file at path to url as multipart form data under the field name "file", with
        /// progress sent to ReportProgress. EnsureSuccessStatusCode turns a non-2xx reply into an
        /// exception, which UploadFile's continuation reports.
        /// </summary>
        public async Task UploadFileAsync(string url, string path)
        {
            var filePath = path;
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(3); // Set longer timeout for large uploads

                // The stream is opened here and disposed by this using block;
                // StreamContentWithProgress only reads from it.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var streamContent = new StreamContentWithProgress(fileStream, fileStream.Length, ReportProgress);

                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(streamContent, "file", Path.GetFileName(filePath));

                        Log.Show("Uploading file to the box...");

                        var response = await httpClient.PostAsync(url, form);
                        response.EnsureSuccessStatusCode();

                        // After a successful upload the whole temp folder is deleted, including a
                        // downloaded update. Failures to delete are ignored.
                        await Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate
                        {
                            progress.Value = 0;
                            progress_text.Text = "Done! Device will be rebooted...";
                            try
                            {
                                Directory.Delete(Status.tempPath, true);
                            }
                            catch { }
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Converts bytes to a whole percentage. For example, 40960 of 163840 bytes gives 0.25 *
        /// 100 = 25. The cast truncates toward zero, so a value shows 100 only once every byte has
        /// been read.
        /// </summary>
        private void ReportProgress(long bytesSent, long totalBytes)
        {
            // Calculate progress percentage
            int percentComplete = (int)((double)bytesSent / totalBytes * 100);

            // Ensure that progress is updated on the UI thread using Dispatcher
            Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                progress.Value = percentComplete;
                progress_text.Text = "Uploading to the box " + percentComplete.ToString() + "%";
            });
        }

        /// <summary>
        /// Runs UploadFileAsync on the thread pool and returns at once. Success is shown by
        /// UploadFileAsync itself; the continuation below handles only failures.
        /// </summary>
        private void UploadFile(string url, string filename)
        {
            Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate
            {
                progress_text.Text = "Uploading file...";
            });

            // Task.Run with an async lambda returns the inner task's outcome, so an exception
            // thrown anywhere in UploadFileAsync faults this task.
            Task.Run(() => UploadFileAsync(url, filename)).ContinueWith(t =>
            {
                // A faulted task has an Exception, and GetBaseException gives the innermost
                // error's message. A canceled task, such as an HttpClient timeout, has none, so
                // the fixed text is used.
                string error = "Upload failed: " + (t.Exception != null ? t.Exception.GetBaseException().Message : "the request timed out or was canceled");
                Log.Show(error);
                Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate
                {
                    progress.Value = 0;
                    progress_text.Text = error;
                });
            }, TaskContinuationOptions.NotOnRanToCompletion);
        }
    }

    /// <summary>
    /// Shape of the system config JSON. Newtonsoft maps these public fields by name, so they must
    /// keep the box's key spelling; app_version is not read by this tab.
    /// </summary>
    public class ConfigSystem
    {
        public int app_type;
        public string app_version;
        public int fs_rw;
        public int make_preview;
        public int webauth;
        public string webusername;
        public int bat_alert_en;
        public string bat_alert_time;
        public int overclocking;

    }

    /// <summary>
    /// HttpContent that copies a stream into the request body and reports cumulative bytes to a
    /// callback after each chunk.
    /// </summary>
    public class StreamContentWithProgress : HttpContent
    {
        private readonly Stream _stream;
        private readonly long _totalLength;
        private readonly Action<long, long> _progress;

        public StreamContentWithProgress(Stream stream, long totalLength, Action<long, long> progress)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _totalLength = totalLength;
            _progress = progress ?? throw new ArgumentNullException(nameof(progress));
        }

        /// <summary>
        /// Reads in 81920-byte chunks. Progress is reported after each read and before that chunk
        /// is written, so the count leads the bytes actually sent by one chunk. A 200000-byte file
        /// reports 81920, 163840, then 200000.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
        {
            byte[] buffer = new byte[81920]; // 80 KB buffer size
            long totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                totalBytesRead += bytesRead;
                _progress(totalBytesRead, _totalLength); // Report progress
                await stream.WriteAsync(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Returning the given length lets HttpClient send a Content-Length header instead of
        /// chunked encoding, so totalLength must equal the bytes the stream will yield.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _totalLength;
            return true;
        }
    }
}
