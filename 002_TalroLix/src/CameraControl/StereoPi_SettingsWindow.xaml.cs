/*
 * Keeps a camera settings window in step with a remote StereoPi device over NetworkHelper. When
 * the grid loads, the window asks the device for its camera config. Parse then fills the combos,
 * checkboxes, sliders and text boxes from the "name=value" pairs the device sends back. Each user
 * change to a combo, checkbox or settings button is turned into an "updatecameraconfig" JSON
 * command and sent as a string. The shared locked flag stops controls that are being filled by
 * code from sending those same values back to the device.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для StereoPi_SettingsWindow.xaml
    /// </summary>
    public partial class StereoPi_SettingsWindow : Window
    {
        /// <summary>
        /// Signature for the onClosed notification, which lets the window's owner react when the
        /// window has closed.
        /// </summary>
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;
        /// <summary>
        /// Set by the first Grid_Loaded so that the config request is sent only once, even if the
        /// Loaded event fires again.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Starts true so that selection events raised while the XAML is built send nothing. Parse
        /// sets it back to true while it writes controls from device data.
        /// </summary>
        private bool locked = true;
        /// <summary>
        /// Camera count last reported as "cams_d". It stays 0 until a report arrives, so choosing
        /// 3D before then always asks for confirmation.
        /// </summary>
        private byte cams_detected = 0;
        /// <summary>
        /// Last colorfx U and V values reported by the device. The reset button uses them to
        /// restore the sliders; 128 is the starting value.
        /// </summary>
        private byte current_colorfx_u = 128;
        private byte current_colorfx_v = 128;
        /// <summary>
        /// True until the first colorfx value of each channel arrives. Only that first value is
        /// copied onto the slider, so later reports do not overwrite what the user is editing.
        /// </summary>
        private bool colorfx_u_need = true;
        private bool colorfx_v_need = true;


        public StereoPi_SettingsWindow()
        {
            // Locking happens before InitializeComponent because building the XAML can raise
            // SelectionChanged on combos that have preselected items.
            locked = true;
            InitializeComponent();
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, so a value such as a"b becomes a\"b. Null
        /// becomes an empty string.
        /// </summary>
        private static string EscapeJSON(string text)
        {
            if (text == null) return "";
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds a flat command with a leading "!". For example, ("updatecameraconfig","fps","30")
        /// gives !{"cmd":"updatecameraconfig","param":"fps","value":"30"}. A field that is null is
        /// left out, but an empty string still adds the key with "".
        /// </summary>
        private static string MakeJSON(string command, string param = null, string value = null, string value2 = null)
        {
            // The command and param are added without escaping, so they must not contain quotes or
            // backslashes.
            string json = "!{\"cmd\":\"" + command + "\"";
            if (param != null) json += ",\"param\":\"" + param + "\"";
            if (value != null) json += ",\"value\":\"" + EscapeJSON(value) + "\"";
            if (value2 != null) json += ",\"value2\":\"" + EscapeJSON(value2) + "\"";
            return json + "}";
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded) return;
            loaded = true;
            // The lock is released here, after layout, so only changes made by the user from now
            // on reach the device.
            locked = false;
            // The device's reply is expected to come back through Parse.
            NetworkHelper.SendString(MakeJSON("getcameraconfig"));
        }

        

        private void Window_Closed(object sender, EventArgs e)
        {
            // Nothing happens when no listener is attached.
            if (onClosed != null) onClosed();
        }

        /// <summary>
        /// Each entry is "name=value". Unknown names are ignored, and controls are matched either
        /// by their item text through Common.SetComboValue or by index.
        /// </summary>
        public void Parse(string[] _params)
        {
            // The lock is needed because setting SelectedIndex or a slider value here would
            // otherwise fire the change handlers and send each value straight back to the device.
            locked = true;
            foreach (var parameter in _params)
            {
                var it = parameter?.Split('=');

                // Entries with no '=' are skipped. Only the text between the first and second '='
                // is used as the value.
                if (it.Length >= 2)
                {
                    string param = it[0];
                    string val = it[1];
                    switch (param)
                    {
                        case "mode":
                            Common.SetComboValue(Combo3D2D, val);
                            break;
                        case "mode3d":
                            Common.SetComboValue(ComboSBS, val);
                            break;
                        case "camera_number":
                            Common.SetComboValue(ComboCameraNum, val);
                            break;
                        case "resolution":
                            Common.SetComboValue(ComboVideoresolution, val);
                            break;
                        case "fps":
                            // The device reports automatic framerate and ISO as 0, but the combos
                            // list that choice as "auto".
                            if (val == "0") val = "auto";
                            Common.SetComboValue(ComboFramerate, val);
                            break;
                        case "iso":
                            if (val == "0") val = "auto";
                            Common.SetComboValue(ComboISO, val);
                            break;
                        case "flicker":
                            Common.SetComboValue(ComboFlicker, val);
                            break;
                        case "wb":
                            Common.SetComboValue(ComboWB, val);
                            break;
                        case "effect":
                            Common.SetComboValue(ComboImageEffects, val);
                            break;
                        case "metering":
                            Common.SetComboValue(ComboMeteringMode, val);
                            break;
                        case "exposure":
                            Common.SetComboValue(ComboExposure, val);
                            break;
                        case "bitrate":
                            Common.SetComboValue(ComboBitrate, val);
                            break;
                        case "profile":
                            Common.SetComboValue(ComboProfile, val);
                            break;
                        case "level":
                            Common.SetComboValue(ComboLevel, val);
                            break;
                        case "cam_swap":
                            // Flags arrive as numbers, and only exactly 1 checks the box. A value
                            // that cannot be parsed leaves tmp at 0, which unchecks the box.
                            int tmp = 0;
                            try
                            {
                                tmp = Convert.ToInt16(val);
                            }
                            catch { }
                            checkbox_swap.IsChecked = (tmp == 1);
                            break;
                        case "hflip":
                            int tmp1 = 0;
                            try
                            {
                                tmp1 = Convert.ToInt16(val);
                            }
                            catch { }
                            checkbox_hflip.IsChecked = (tmp1 == 1);
                            break;
                        case "vflip":
                            int tmp2 = 0;
                            try
                            {
                                tmp2 = Convert.ToInt16(val);
                            }
                            catch { }
                            checkbox_vflip.IsChecked = (tmp2 == 1);
                            break;
                        case "decimate":
                            int tmp3 = 0;
                            try
                            {
                                tmp3 = Convert.ToInt16(val);
                            }
                            catch { }
                            checkbox_dec.IsChecked = (tmp3 == 1);
                            break;
                        case "cams_d":
                            // The text is shown as received, while the numeric copy is used by the
                            // 3D check. A value that is not a byte (over 255 or not a number)
                            // keeps the previous count.
                            cams_detected_value.Text = val;
                            try
                            {
                                cams_detected = Convert.ToByte(val);
                            }
                            catch { }
                            break;
                        case "cams_s":
                            cams_supported_value.Text = val;
                            break;
                        case "sensor_res":
                            int i = 0;
                            // Selects the first sensor item whose text contains the reported
                            // value. If no item matches, the current selection is left unchanged.
                            for (i = 0; i < ComboSensorType.Items.Count; i++)
                            {
                                if ((ComboSensorType.Items[i] as ComboBoxItem).Content.ToString().Contains(val))
                                {
                                    ComboSensorType.SelectedIndex = i;

                                    break;
                                }
                            }
                            break;
                        case "colorfx_u":
                            try
                            {
                                current_colorfx_u = Convert.ToByte(val);
                                // current_colorfx_u is always updated, but the slider moves only
                                // for the first report.
                                if (colorfx_u_need) colorfx_u_slider.Value = current_colorfx_u;
                                colorfx_u_need = false;
                            }
                            catch { }
                            break;
                        case "colorfx_v":
                            try
                            {
                                current_colorfx_v = Convert.ToByte(val);
                                if (colorfx_v_need) colorfx_v_slider.Value = current_colorfx_v;
                                colorfx_v_need = false;
                            }
                            catch { }
                            break;
                        case "mjpg_enable":
                            mjpg_enabled.IsChecked = (val == "1");
                            break;
                        case "mjpg_addr":
                            mjpg_addr.Text = val;
                            break;
                        case "mjpg_transport":
                            try
                            {
                                // The transport is matched by its position in the combo, not by
                                // its text, which mirrors mjpg_save_button sending SelectedIndex.
                                ComboMJPGTransport.SelectedIndex = Convert.ToInt16(val);
                            } 
                            catch { }
                            break;
                        case "vstab":
                            checkbox_vstab.IsChecked = (val == "1");
                            break;
                        case "show_preview":
                            checkbox_showpreview.IsChecked = (val == "1");
                            break;
                        case "preview_opacity":
                            Common.SetComboValue(ComboPreviewOpacity, val);
                            break;
                        case "ev":
                            Common.SetComboValue(ComboEV, val);
                            break;
                        case "smode":
                            Common.SetComboValue(ComboSensorMode, val);
                            break;
                        case "captime":
                            capture_time_textbox.Text = val;
                            break;
                        default:
                            break;

                    }
                }
            }
            locked = false;
        }
        

        /// <summary>
        /// Handles the buttons that send several fields at once. A command is sent only when the
        /// matching case has built one.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string cmd = "";
            Button bt = (Button)sender;
            
            switch (bt.Name)
            {
                case "colorfx_set_button":
                    cmd = MakeJSON("updatecameraconfig", "colorfx", colorfx_u_slider.Value.ToString(), colorfx_v_slider.Value.ToString());
                    break;
                // Reset only moves the sliders back to the device's last reported values. cmd
                // stays "", so nothing is sent.
                case "colorfx_reset_button":
                    colorfx_u_slider.Value = current_colorfx_u;
                    colorfx_v_slider.Value = current_colorfx_v;
                    break;
                case "mjpg_save_button":
                    cmd = MakeJSON("updatecameraconfig", "mjpg_addr", mjpg_addr.Text, ComboMJPGTransport.SelectedIndex.ToString());
                    break;
                case "set_capture_time_button":
                    // value2 is passed as "" rather than null, so the command still carries
                    // "value2":"".
                    cmd = MakeJSON("updatecameraconfig", "capture_time", capture_time_textbox.Text, "");
                    break;
            }

            if (!string.IsNullOrEmpty(cmd))
            {
                NetworkHelper.SendString(cmd);
            }
        }
        /// <summary>
        /// Maps the changed combo to a device parameter and sends the selected item's text as its
        /// value.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;
            ComboBox cb = (ComboBox)sender;
            string cmd = null;


            // Uses the item's displayed text, so the device values must match the XAML item
            // contents.
            string _value = (cb.SelectedItem as ComboBoxItem).Content.ToString();

            string cb_name = cb.Name;
            switch (cb_name)
            {
                 case "Combo3D2D":
                    string value2 = "";
                    // If ComboSBS has no selection, its SelectedItem is null and value2 stays "".
                    // The mode is then sent with an empty second value.
                    try
                    {
                        value2 = (ComboSBS.SelectedItem as ComboBoxItem).Content.ToString();
                    }
                    catch { };

                    // Switching to 3D with fewer than two detected cameras needs the user to
                    // confirm. Answering anything but Yes leaves cmd null, so nothing is sent.
                    if (_value == "3D" && cams_detected < 2)
                    {
                        if (MessageBox.Show("Detected only " + cams_detected + " cams, do you really want to use 3D mode?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            e.Handled = true;
                            break;
                        }
                    }
                    cmd = MakeJSON("updatecameraconfig", "mode", _value, value2);
                    break;
                case "ComboSBS":
                    // Changing the side-by-side layout always resends mode as 3D with the new
                    // layout as the second value.
                    cmd = MakeJSON("updatecameraconfig", "mode", "3D", _value);
                    break;
                case "ComboVideoresolution":
                     
                    // Text such as "1280x720" is split into width "1280" and height "720". Text
                    // without an 'x' throws when tmp[1] is read, cmd stays null and nothing is
                    // sent.
                    try
                    {
                        string[] tmp = _value.Split('x');
                         cmd = MakeJSON("updatecameraconfig", "resolution", tmp[0], tmp[1]);
                    }
                    catch { }
                    break;
                case "ComboFramerate":
                    cmd = MakeJSON("updatecameraconfig", "fps", _value);
                    break;
                case "ComboBitrate":
                    cmd = MakeJSON("updatecameraconfig", "bitrate", _value);
                    break;
                case "ComboISO":
                    cmd = MakeJSON("updatecameraconfig", "iso", _value);
                    break;
                case "ComboFlicker":
                    cmd = MakeJSON("updatecameraconfig", "flicker", _value);
                    break;
                case "ComboWB":
                    cmd = MakeJSON("updatecameraconfig", "wb", _value);
                    break;
                case "ComboImageEffects":
                    cmd = MakeJSON("updatecameraconfig", "effect", _value);
                    break;
                case "ComboMeteringMode":
                    cmd = MakeJSON("updatecameraconfig", "metering", _value);
                    break;
                case "ComboExposure":
                    cmd = MakeJSON("updatecameraconfig", "exposure", _value);
                    break;
                case "ComboProfile":
                    cmd = MakeJSON("updatecameraconfig", "profile", _value);
                    break;
                case "ComboLevel":
                    cmd = MakeJSON("updatecameraconfig", "level", _value);
                    break;
                case "ComboCameraNum":
                    cmd = MakeJSON("updatecameraconfig", "camera_number", _value);
                    break;
                case "ComboSensorType":
                    // sensor_resolution for raspistill (XxY)
                    try
                    {
                        // Only the part before the first space is used, so any label after the
                        // size is dropped. Item text that has no "WxH" part, such as "auto",
                        // throws at tmp[1] and falls into the catch.
                        _value = _value.Split(' ')[0];
                        string[] tmp = _value.Split('x');
                         cmd = MakeJSON("updatecameraconfig", "sensor_resolution", tmp[0], tmp[1]);
                    }
                    catch
                    {
                        // The fallback sends width and height as "0","0".
                        cmd = MakeJSON("updatecameraconfig", "sensor_resolution", "0", "0");
                    }
                    break;
                // Presets only move the sliders: "grayscale" sets both to 128 and any other preset
                // sets both to 0. Nothing is sent until colorfx_set_button is pressed.
                case "ComboColFSpresets":
                    Console.WriteLine("value=" + _value);
                    if (_value == "grayscale")
                    {
                        colorfx_u_slider.Value = 128;
                        colorfx_v_slider.Value = 128;
                        break;
                    }
                    colorfx_u_slider.Value = 0;
                    colorfx_v_slider.Value = 0;
                       
                    break;
                case "ComboEV":
                    cmd = MakeJSON("updatecameraconfig", "ev", _value);
                    break;
                case "ComboPreviewOpacity":
                    cmd = MakeJSON("updatecameraconfig", "preview_opacity", _value);
                    break;
                case "ComboSensorMode":
                    cmd = MakeJSON("updatecameraconfig", "sensor_mode", _value);
                    break;
               
            }

            if (!string.IsNullOrEmpty(cmd))
            {
                NetworkHelper.SendString(cmd);
            }
        }

        /// <summary>
        /// Does nothing while locked. Otherwise the new value is converted to a byte and no command
        /// is built or sent here.
        /// </summary>
        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (locked) return;
            Slider slider = (Slider)sender;


            string name = slider.Name;
            switch (name)
            {
                case "colorfx_u_slider":
                    byte value = Convert.ToByte(e.NewValue);
                    break;


                case "colorfx_v_slider":
                    byte value1 = Convert.ToByte(e.NewValue);
                    break;
            }
        }

        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {

            if (locked) return;
            CheckBox cb = (CheckBox)sender;
            string cmd = null;

            // Reads the box's state after the click and sends it as 1 or 0, the same form Parse
            // reads back.
            int val = ((bool)cb.IsChecked) ? 1 : 0;

            string cb_name = cb.Name;
            switch (cb_name)
            {

                case "checkbox_swap":
                    cmd = MakeJSON("updatecameraconfig", "cam_swap", val.ToString());
                    break;
                case "checkbox_hflip":
                    cmd = MakeJSON("updatecameraconfig", "hflip", val.ToString());
                    break;
                case "checkbox_vflip":
                    cmd = MakeJSON("updatecameraconfig", "vflip", val.ToString());
                    break;
                case "checkbox_dec":
                    cmd = MakeJSON("updatecameraconfig", "decimate", val.ToString());
                    break;
                case "mjpg_enabled":
                    cmd = MakeJSON("updatecameraconfig", "mjpg_enable", val.ToString());
                    break;
                case "checkbox_vstab":
                    cmd = MakeJSON("updatecameraconfig", "vstab", val.ToString());
                    break;
                case "checkbox_showpreview":
                    cmd = MakeJSON("updatecameraconfig", "show_preview", val.ToString());
                    break;

            }

            // Names that are not listed leave cmd null, so clicks on other checkboxes send
            // nothing.
            if (!string.IsNullOrEmpty(cmd))
            {
                NetworkHelper.SendString(cmd);
            }
        }

    }       

        
}
