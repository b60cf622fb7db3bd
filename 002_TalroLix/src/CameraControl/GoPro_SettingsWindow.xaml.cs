/*
 * Settings window that asks for the camera configuration when first shown, fills its resolution
 * and field-of-view combos from the text telemetry that GoPro passes to Parse, and sends both
 * selections back on save. Closing it raises onClosed, so the owning control drops its reference
 * and can open a new window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Interaction logic for GoPro_SettingsWindow.xaml
    /// </summary>
    public partial class GoPro_SettingsWindow : Window
    {
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;

        public GoPro_SettingsWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Guards against Loaded firing more than once, so the configuration request is sent only
        /// the first time.
        /// </summary>
        bool loaded = false;
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
            NetworkHelper.SendString("!{\"cmd\":\"getcameraconfig\"}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (onClosed != null) onClosed();
        }

        /// <summary>
        /// Walks the name=value pairs and applies only the names this window shows; any other name
        /// is ignored.
        /// </summary>
        public void Parse(string[] _params)
        {

            for (int i = 0; i < _params.Length; i++)
            {
                string[] param = _params[i]?.Split('=');
                if (param.Length >= 2)
                {
                    string param_name = param[0];

                    string param_value = param[1];
                    // Parts after the second are rejoined with '=', so a value that itself
                    // contains '=' is kept whole: "a=b=c" gives the name "a" and the value "b=c".
                    if (param.Length > 2)
                    {
                        for (int cnt = 2; cnt < param.Length; cnt++)
                        {
                            param_value += '=' + param[cnt];
                        }
                    }
                    switch (param_name)
                    {
                        case "stream_resolution":
                            Common.SetComboValue(stream_resolution, param_value);
                            break;

                        case "fov":
                            Common.SetComboValue(fov_value, param_value);
                            break;
                    }
                }
            }
        }
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;
            switch (name)
            {
                case "savebutton":
                    // Sends the resolution in value and the field of view in value2, with value3
                    // and value4 left empty.
                    NetworkHelper.SendString("!{\"cmd\":\"updatecameraconfig\",\"param\":\"stream_resolution\",\"value\":\"" + Common.GetComboValue(stream_resolution) +
                                                             "\",\"value2\":\"" + Common.GetComboValue(fov_value) +
                                                             "\",\"value3\":\"\"" +
                                                             ",\"value4\":\"\"}");

                    break;
            }
        }

    }
}
