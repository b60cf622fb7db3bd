/*
 * Edits the remote-client connection settings. On first load it requests the current
 * configuration. RemoteClient.Parse then hands each received pair list to Parse, which fills the
 * matching controls. Saving reads the controls back and sends them in a single updatecameraconfig
 * string. Closing raises onClosed so the owner can drop its reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class RemoteClientSettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        /// <summary>
        /// This is raised from Window_Closed, and RemoteClient uses it to clear its reference to
        /// this window.
        /// </summary>
        public event MethodOnClosed onClosed;

        bool loaded = false;

        public RemoteClientSettingsWindow()
        {
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, so this flag limits the config request to one per
            // window.
            if (loaded) return;
            loaded = true;

            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.onClosed != null)
                this.onClosed();
        }

        public void Parse(string[] _params)
        {
            foreach (string param in _params)
            {
                string[] v = param?.Split('=');
                if (v.Length >= 2)
                {
                    string name = v[0];
                    string value = v[1];

                    // Segments split at extra '=' signs are rejoined. For example,
                    // "remote_host=a=b" splits into three parts and yields the value "a=b".
                    if (v.Length > 2)
                    {
                        for(int j=2; j<v.Length; j++)
                        {
                            value += "=" + v[j];
                        }
                    }

                    Console.WriteLine("config parse name=" + name + " value=" + value);

                    switch (name)
                    {
                        case "use_autodiscovery":
                            this.use_autodiscovery.IsChecked = (value == "1");
                            break;
                        case "connect_by_name":
                            this.connect_by_name.IsChecked = (value == "1");
                            break;
                        case "use_name":
                            this.device_name.Text = value;
                            break;
                        case "remote_host":
                            this.device_host.Text = value;
                            break;
                        case "remote_port":
                            // A port of "0" is shown as an empty box.
                            if (value == "0")
                                this.device_port.Text = "";
                            else
                                this.device_port.Text = value;
                            break;
                        case "use_tcp":
                            this.use_tcp_option.IsChecked = (value == "1");
                            break;
                        case "no_video":
                            this.no_video_option.IsChecked = (value == "1");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added before each quote would be doubled as well. For example, a"b becomes a\"b and a\b
        /// becomes a\\b; null gives an empty string.
        /// </summary>
        private static string JsonEscape(string text)
        {
            if (text == null) return "";
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            if (name == "savebutton")
            {
                int use_autodiscovery = (bool)this.use_autodiscovery.IsChecked ? 1 : 0;
                int connect_by_name = (bool)this.connect_by_name.IsChecked ? 1 : 0;
                string use_name = this.device_name.Text;
                string remote_host = this.device_host.Text;
                string remote_port = this.device_port.Text;
                int use_tcp = (bool)this.use_tcp_option.IsChecked ? 1 : 0;
                int no_video = (bool)this.no_video_option.IsChecked ? 1 : 0;

                // Connecting by name requires a name. Without one, a message box appears and
                // nothing is sent.
                if(connect_by_name == 1 && String.IsNullOrEmpty(use_name))
                {
                    MessageBox.Show("Device name can't be empty", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // Flags are sent as 1 or 0 and texts are escaped. The port is sent as typed, so an
                // empty box sends an empty string.
                NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"remote_client\",\"value\":\"" + use_autodiscovery.ToString() + "\",\"value2\":\"" + connect_by_name.ToString() + "\",\"value3\":\"" + JsonEscape(use_name) + "\",\"value4\":\"" + JsonEscape(remote_host) + "\",\"value5\":\"" + JsonEscape(remote_port) + "\",\"value6\":\"" + use_tcp.ToString() + "\",\"value7\":\"" + no_video.ToString() + "\"}");
            }
        }
    }
}
