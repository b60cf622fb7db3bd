/*
 * Settings window for the YouTube receiver's two URLs. On its first Grid load it asks the device
 * for the camera config; YoutubeReceiver.Parse then forwards the key=value replies so the cfg_url
 * and cfg_url2 boxes are filled in. Saving sends both boxes back as one JSON command, and closing
 * the window raises onClosed so the owner can clear its reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TalroLix.CameraControl;
using Newtonsoft.Json;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для YoutubeReceiver_SettingsWindow.xaml
    /// </summary>
    public partial class YoutubeReceiver_SettingsWindow : Window
    {
        public event MethodOnClosed onClosed;
        public delegate void MethodOnClosed();
       
        /// <summary>
        /// Grid_Loaded can fire more than once, so this flag keeps the config request to the first
        /// load.
        /// </summary>
        private bool loaded = false;
        
        public YoutubeReceiver_SettingsWindow()
        {
            InitializeComponent();
        }

       
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        #region GUI
        private void Window_Closed(object sender, EventArgs e)
        {
            // Raised on every close, including one started by the owner's toggle.
            if (onClosed != null) onClosed();
        }
        #endregion

        /// <summary>
        /// Uses the same key=value splitting as YoutubeReceiver.Parse, rejoining extra '=' so URLs
        /// with query strings are kept whole.
        /// </summary>
        public void Parse(string[] _params)
        {
            foreach (var param in _params)
            {
                if (param == null) continue;
                var x = param.Split('=');
                if (x.Length < 2) continue;
                var name = x[0];
                var value = "";
                for (var i = 1; i < x.Length; i++)
                {
                    if (i > 1) value += "=";
                    value += x[i];
                }

                switch (name)
                {
                    case "cfg_url":
                        this.cfg_url.Text = value;
                        break;
                    case "cfg_url2":
                        this.cfg_url2.Text = value;
                        break;
                }
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var btnname = ((Button)sender).Name;

            switch (btnname) {
                case "savebutton1":
                    // JsonConvert.ToString quotes and escapes each URL, so quotes or backslashes
                    // in the text still give valid JSON.
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"youtube\",\"value\":" + JsonConvert.ToString(cfg_url.Text) + ",\"value2\":" + JsonConvert.ToString(cfg_url2.Text) + "}");
                    break;

            }
        }

    }
}
