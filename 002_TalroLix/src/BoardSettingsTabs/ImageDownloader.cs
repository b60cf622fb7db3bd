/*
 * Downloads an image from a URL into a temporary file and shows it in a WPF Image, reporting
 * progress in a Label. DownloadFile clears the image and starts an asynchronous WebClient
 * transfer, the progress handler updates the label, and the completion handler loads the finished
 * file into the image or shows the error. The temp path is kept in a field because only
 * DownloadFile knows it, while DownloadFileCompleted needs it later. Every UI change goes through
 * the application dispatcher, because WebClient callbacks are not assumed to run on the UI thread.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TalroLix.BoardSettingsTabs
{
    internal class ImageDownloader
    {
        string tmpDownloadFilename;
        System.Windows.Controls.Image splash_image;
        System.Windows.Controls.Label splash_status;

        public ImageDownloader(System.Windows.Controls.Image image, System.Windows.Controls.Label label)
        {
            splash_image = image;
            splash_status = label;
        }

        public void DownloadFile(string url)
        {
            string[] split = url?.Split('/');
            string filename = "";
            try
            {
                filename = split[split.Length - 1];
                url.Replace(filename, "");
            }
            catch
            {
            }

            // GetTempFileName creates an empty file and returns its path, and the download then
            // writes over that file.
            tmpDownloadFilename = Path.Combine(Status.tempPath, Path.GetTempFileName());

            if (!Directory.Exists(Status.tempPath))
            {
                Directory.CreateDirectory(Status.tempPath);
            }

            // BeginInvoke queues the change on the UI thread without waiting, so the download
            // starts even while the UI is busy.
            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                splash_image.Source = null;
            }));

            // ServicePointManager is static, so this sets TLS 1.2 for every later request in the
            // process, not just this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                WebClient webClient = new WebClient();

                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadFileCompleted);
                // DownloadFileAsync returns at once, and the result arrives only through the two
                // handlers attached above.
                webClient.DownloadFileAsync(new Uri(url), tmpDownloadFilename);
            }
            catch
            {
            }
        }

        void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage is copied before queuing, so the label shows this event's value, for
            // example "Downloading 42%".
            int Percentage = e.ProgressPercentage;

            Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                splash_status.Content = "Downloading " + Percentage.ToString() + "%";
            }));
        }

        private void DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // On success the temp file is decoded into a BitmapImage and the status is cleared; a
            // decode failure leaves the image empty and silent.
            if ( e.Error == null)
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
                {
                    try
                    {
                        splash_image.Source = new BitmapImage(new Uri(tmpDownloadFilename, UriKind.Absolute));
                        splash_status.Content = "";
                    }
                    catch { }
                }));
            } 
            else
            {
                // The message box shows the whole exception text, including its type and stack
                // trace.
                MessageBox.Show(e.Error.ToString(), "Error");
            }
        }
    }
}
