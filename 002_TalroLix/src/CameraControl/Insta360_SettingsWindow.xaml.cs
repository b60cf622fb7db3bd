/*
 * A settings window that shows a remote stitching and output configuration and sends edits back as
 * JSON-shaped command strings through NetworkHelper. When it loads, it asks for the current config
 * and keeps a lock for one second; Parse fills the controls from "field=value" pairs, and the lock
 * keeps the change handlers from echoing those values back. Once the timer clears the lock, the
 * save buttons build positional value/value2/... commands from the control states. Sliders and
 * text boxes mirror each other and push live values as they change. The connected camera model
 * decides which stream-format list the combo box offers.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.CameraControl
{
    public partial class Insta360_SettingsWindow : Window
    {
        /// <summary>
        /// Makes the work in Grid_Loaded run only once for each window instance, even if the Loaded
        /// event fires again.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Starts true and is cleared once, by Timer_Elapsed. Every outgoing command goes through
        /// SendString or a handler that checks this flag first. Values that Parse writes while it
        /// is set therefore go out nowhere. After it is cleared, Parse writing to a slider does
        /// raise Slider_ValueChanged, which sends that value back.
        /// </summary>
        bool locked = true;
        /// <summary>
        /// Is true only while Slider_ValueChanged writes the formatted value into its text box, so
        /// that TextBox_TextChanged does not push the text back into the same slider.
        /// </summary>
        bool sliderLocked = false;
        /// <summary>
        /// Exists only between Grid_Loaded and its first Elapsed event, and is null after that.
        /// </summary>
        System.Timers.Timer timer;

        /// <summary>
        /// Holds the last stream-format value received in Parse.
        /// </summary>
        string config_streamformat = "";

        // resolutions per model
        string[] model_evo_resolutions = new[]
        {
            "custom",
            "3840x1920@60", "3840x1920@50", "3840x1920@50", "3840x1920@30", "3840x1920@20", "3040x1520@30",
            "3008x1504@100", "2560x1280@30", "2304x1152@30", "2176x1088@30", "1920x960@30", "1920x960@20",
            "1440x720@30", "480x240@30"
        };

        /// <summary>
        /// Has the same layout as the list above. Some entries carry a trailing " 1" or " 2", and
        /// these take part in exact matching like the rest of the string.
        /// </summary>
        string[] model_x2_resolutions = new[]
        {
            "custom",
            "3840x1920@60", "3840x1920@50", "3840x1920@30", "3840x1920@20", "3040x1520@30", "2560x1280@30",
            "2176x1088@30", "1920x960@30", "1920x960@20", "1440x720@30",
            "2880x2880@30 1", "2880x2880@30 2", "2880x2880@25 1", "2880x2880@25 2", "2880x2880@24 1", "2880x2880@24 2"
        };

        /// <summary>
        /// Has the same layout: "custom" first, then WIDTHxHEIGHT@RATE entries matched by exact
        /// string.
        /// </summary>
        string[] model_x3_resolutions = new[]
        {
            "custom",
            "5760x2880@60", "5760x2880@50", "5760x2880@30", "5760x2880@25", "5760x2880@24",
            "3840x1920@30", "3840x1920@25", "3840x1920@24",
            "2944x1472@30", "2560x1280@30", "2304x1152@30", "1440x720@30"
        };

        string[] model_x4_resolutions = new[]
        {
            "custom",
            "2656x1328",
        };

        /// <summary>
        /// Has the same single-size shape as model_x4_resolutions.
        /// </summary>
        string[] model_x5_resolutions = new[]
        {
            "custom",
            "2656x1328",
        };

        /// <summary>
        /// Has the same layout as the other lists, with "custom" at index 0.
        /// </summary>
        string[] model_one_r1_resolutions = new[]
        {
            "custom",
            "5312x2988@30", "5312x2988@25", "5312x2988@24", "4352x2448@30", "4352x2448@25", "4352x2448@24",
            "4000x3000@30", "3840x2880@30", "3840x2160@60", "3072x1728@60", "3072x1728@30", "3072x1728@25",
            "3072x1728@24", "2720x2040@30", "2720x2040@24", "1920x1440@30", "1920x1080@120", "1280x720@30",
            "1152x768@30"
        };

        // constructor
        public Insta360_SettingsWindow()
        {
            // Set before InitializeComponent, so any change events raised while the XAML builds
            // the controls find the window locked and send nothing.
            locked = true;
            InitializeComponent();
        }

        // on form loaded
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Makes a repeated Loaded event skip the config request and avoid starting a second
            // timer.
            if (loaded) return;

            loaded = true;

            // Locks again before the request, so the controls Parse fills from the answer do not
            // send their values back.
            locked = true;

            // request config
            NetworkHelper.SendString("!{\"cmd\":\"requestconfig\",\"param\":\"stitching\"}");

            // unlock the controls after one second
            timer = new System.Timers.Timer(1000);
            // No SynchronizingObject is set, so Elapsed is raised on a thread-pool thread. The
            // handler only flips a flag and releases the timer, and it touches no controls.
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        // timer elapsed: the received config has been applied, changes may be sent now
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // From here on, SendString forwards commands and the control handlers act on user
            // changes.
            locked = false;

            // The timer auto-resets, so Elapsed can fire again before Stop takes effect. The null
            // check lets a second run skip the disposal.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Gate for the window's outgoing commands. While locked, the command is dropped, not
        /// queued, so nothing built during the lock is sent later.
        /// </summary>
        private void SendString(string cmd)
        {
            if (locked) return;
            NetworkHelper.SendString(cmd);
        }

        // escape a value for use inside a json string
        private static string Escape(string value)
        {
            // Null or empty input is returned unchanged. Backslashes are doubled before quotes get
            // their backslash, so the added escapes are not doubled again. Example: a"b\ becomes
            // a\"b\\.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // on form closed
        private void Window_Closed(object sender, EventArgs e)
        {
            // Raises onClosed for any subscriber, and does nothing when there is none.
            if (onClosed != null) onClosed();
        }

        // delegate for define window closed
        public delegate void MethodOnClosed();
        public event MethodOnClosed onClosed;

        // on parse of current status
        public void Parse(string[] _params)
        {
            // One try covers the whole loop, so an exception in any entry silently skips every
            // entry after it.
            try
            {
                foreach (string param in _params)
                {
                    // Entries are "field=value". Only the text between the first and second '=' is
                    // kept as the value: "a=b=c" gives value "b". Entries with no '=' are skipped.
                    string[] current = param?.Split('=');
                    if (current.Length >= 2)
                    {
                        string field = current[0];
                        string value = current[1];
                        switch (field)
                        {
                            case "connection-type":
                                {
                                    // An empty connection type is shown as the "Auto" item.
                                    if (value == "") value = "Auto";
                                    Common.SetComboValue(connection_type_combobox, value);
                                    break;
                                }

                            case "camera-model":
                                {
                                    // An empty model is shown as "None". FillResolutionValues then
                                    // matches no model, and the format list is left without items.
                                    if (value == "") value = "None";
                                    connected_camera_model_field.Text = value;
                                    // Replaces the format list and resets the selection to index
                                    // 0. A stream-format entry must therefore come after
                                    // camera-model in _params, or its selection is lost.
                                    FillResolutionValues(value);
                                    break;
                                }

                            case "stream-format":
                                {
                                    config_streamformat = value;

                                    // If the value is not in the current list, the previous
                                    // selection stays.
                                    SetStreamFormatOption(value);
                                    // Visibility is set here directly because
                                    // ComboSelectionChanged returns early while the window is
                                    // locked.
                                    if (value == "custom")
                                    {
                                        custom_format_block.Visibility = System.Windows.Visibility.Visible;
                                    }
                                    else
                                    {
                                        custom_format_block.Visibility = System.Windows.Visibility.Collapsed;
                                    }

                                    break;
                                }

                            case "stream-format-custom-config":
                                {
                                    custom_mode_value.Text = value;

                                    break;
                                }

                            case "st_enabled":
                                {
                                    // Flag fields are checked only for "1". Any other text,
                                    // including empty, unchecks the box.
                                    enable_stitching.IsChecked = (value == "1");
                                    break;
                                }

                            case "st_hw_enc":
                                {
                                    stitching_hw_enc.IsChecked = (value == "1");
                                    break;
                                }

                            case "st_hw_dec":
                                {
                                    stitching_hw_dec.IsChecked = (value == "1");
                                    break;
                                }

                            case "st_bitrate":
                                {
                                    stitching_bitrate.Text = value;
                                    break;
                                }

                            case "st_resize":
                                {
                                    stitching_resize.IsChecked = (value == "1");
                                    break;
                                }

                            case "st_resol":
                                {
                                    // "0x0" is shown as the "vertical" item, which
                                    // StitchingOptionsSave turns back into width "vertical" with
                                    // an empty height.
                                    if (value == "0x0")
                                    {
                                        Common.SetComboValue(stitching_resize_resolution, "vertical");
                                    }
                                    else
                                    {
                                        Common.SetComboValue(stitching_resize_resolution, value);
                                    }
                                    break;
                                }

                            case "st_flip":
                                {
                                    Common.SetComboValue(stitching_flip_method, value);
                                    break;
                                }

                            case "out_app":
                                {
                                    output_app.IsChecked = (value == "1");
                                    break;
                                }

                            case "out_udp":
                                {
                                    output_udp.IsChecked = (value == "1");
                                    break;
                                }

                            case "out_udp_port":
                                {
                                    output_udp_port.Text = value;
                                    break;
                                }

                            case "out_udp_host":
                                {
                                    output_udp_host.Text = value;
                                    break;
                                }

                            case "out_show":
                                {
                                    output_show.IsChecked = (value == "1");
                                    break;
                                }

                            case "out_show_fs":
                                {
                                    output_show_fullscreen.IsChecked = (value == "1");
                                    break;
                                }

                            case "lp_en":
                                {
                                    lp_enabled.IsChecked = (value == "1");
                                    break;
                                }

                            case "stab_en":
                                {
                                    stab_enabled.IsChecked = (value == "1");
                                    break;
                                }

                            case "stab_mode":
                                {
                                    Common.SetComboValue(stab_mode, value);
                                    break;
                                }

                            case "lp_zoom":
                                {
                                    try
                                    {
                                        // This parse uses Status.nfi, not the current culture. The
                                        // slider coerces the value into its Minimum..Maximum
                                        // range, but the text box shows the parsed value
                                        // unclamped, as F3 (e.g. "2" becomes "2.000").
                                        var zoom = Convert.ToDouble(value, Status.nfi);
                                        lp_zoom_slider.Value = zoom;
                                        lp_zoom.Text = zoom.ToString("F3", Status.nfi);
                                    }
                                    catch { }
                                    break;
                                }

                            case "lp_pan":
                                {
                                    try
                                    {
                                        // Works like lp_zoom. Each number has its own try, so a
                                        // bad value leaves only that slider and its box unchanged,
                                        // and the remaining entries still run.
                                        var pan = Convert.ToDouble(value, Status.nfi);
                                        lp_pan_slider.Value = pan;
                                        lp_pan.Text = pan.ToString("F3", Status.nfi);
                                    }
                                    catch { }
                                    break;
                                }

                            case "lp_tilt":
                                {
                                    try
                                    {
                                        // Parsed with Status.nfi and shown as F3, the same way as
                                        // zoom and pan.
                                        var tilt = Convert.ToDouble(value, Status.nfi);
                                        lp_tilt_slider.Value = tilt;
                                        lp_tilt.Text = tilt.ToString("F3", Status.nfi);
                                    }
                                    catch { }
                                    break;
                                }

                            case "lp_roll":
                                {
                                    try
                                    {
                                        // Parsed and shown the same way as the other three lens
                                        // values.
                                        var roll = Convert.ToDouble(value, Status.nfi);
                                        lp_roll_slider.Value = roll;
                                        lp_roll.Text = roll.ToString("F3", Status.nfi);
                                    }
                                    catch { }
                                    break;
                                }


                        }
                    }
                }
            }
            catch { }
        }

        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection has SelectedIndex -1, so the indexer throws, the exception is
            // caught, and selecteditem stays "".
            ComboBox active = (ComboBox)sender;
            string selecteditem = "";
            try
            {
                selecteditem = active.Items[active.SelectedIndex].ToString();
            }
            catch { }

            string command = null;

            // The check comes after reading the selection, so while locked even the custom block
            // visibility is left alone. Parse sets it itself.
            if (locked) return;

            switch (active.Name)
            {
                // Only shows or hides the custom-format input. The chosen format reaches the peer
                // only through OutputSave or the mode test.
                case "stream_format_field":
                    {
                        if (selecteditem == "custom")
                        {
                            custom_format_block.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            custom_format_block.Visibility = System.Windows.Visibility.Collapsed;
                        }

                        break;
                    }

                case "stab_mode":
                    {
                        // For this combo, the value sent is whatever Common.GetComboValue returns,
                        // not the item's ToString.
                        selecteditem = Common.GetComboValue(active);
                        // Sent at once, without waiting for a save. StitchingSave also sends the
                        // same mode as value11.
                        command = "!{\"cmd\":\"view\",\"param\":\"stab-mode\",\"value\":\"" + selecteditem + "\"}";
                        break;
                    }
            }

            if (!string.IsNullOrEmpty(command))
            {
                SendString(command);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // All buttons, including the defaults and the driver-tool launcher, do nothing until
            // the lock clears.
            if (locked) return;

            string button = ((Button)sender).Name;

            switch (button)
            {
                case "stitching_save_button":
                    {
                        StitchingSave();
                        return;
                    }

                case "stitching_options_save_button":
                    {
                        StitchingOptionsSave();
                        return;
                    }

                case "output_save_button":
                    {
                        OutputSave();
                        return;
                    }

                case "check_mode_button":
                    {
                        // With no selection, SelectedValue is null and the format is sent as "".
                        var format = stream_format_field.SelectedValue?.ToString() ?? "";
                        var custommode = custom_mode_value.Text;

                        // Sends the selected format and the escaped custom text. The custom text
                        // goes as value2 even when the format is not "custom".
                        var cmd = "!{\"cmd\":\"view\",\"param\":\"mode-test\",\"value\":\"" + format + "\",\"value2\":\"" + Escape(custommode) + "\"}";
                        SendString(cmd);
                        return;
                    }

                case "set_default_params_lp":
                    {
                        // Each assignment starts a chain. TextBox_TextChanged moves the slider,
                        // and Slider_ValueChanged sends a live value. Trace for zoom: "2.0" sets
                        // the slider to 2.0, the box (not focused after a button click) is
                        // rewritten to "2.000" under sliderLocked, and "lp_zoom"/"2.000" is sent.
                        // If a slider already holds that value, nothing is sent for it.
                        lp_zoom.Text = "2.0";
                        lp_pan.Text = "0.0";
                        lp_tilt.Text = "0.0";
                        lp_roll.Text = "0.0";
                        return;
                    }

                case "usb_config_button":
                    {
                        try
                        {
                            // Any failure to start the process, such as a missing file, is caught
                            // and reported in the message box below.
                            System.Diagnostics.Process.Start("zadig.exe");
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("Can't find file zadig.exe", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        return;
                    }

            }
        }

        // update stitching config
        private void StitchingSave()
        {
            int enabled = enable_stitching.IsChecked.Value ? 1 : 0;
            // These three are sent as empty strings in value2 to value4, so the field positions
            // the receiver expects stay in place.
            string stab = "";
            string stitch_controlpoints = "";
            string digitalimu = "";

            int stab_enabled_value = stab_enabled.IsChecked.Value ? 1 : 0;
            string stab_mode_value = Common.GetComboValue(stab_mode);

            int lps_enabled = lp_enabled.IsChecked.Value ? 1 : 0;
            // Zoom falls back to 3.0 when the text does not parse or parses to 0. "abc" gives 3.0,
            // "0" gives 3.0, and "2.5" gives 2.5. This differs from the 2.0 that the defaults
            // button writes.
            double lp_zoom_value = 3.0;
            try
            {
                lp_zoom_value = Convert.ToDouble(lp_zoom.Text, Status.nfi);
            }
            catch { }
            if (lp_zoom_value == 0) lp_zoom_value = 3.0;

            // Pan, tilt and roll fall back to 0.0 on unparseable text, and 0 is kept as a real
            // value.
            double lp_pan_value = 0.0;
            try
            {
                lp_pan_value = Convert.ToDouble(lp_pan.Text, Status.nfi);
            }
            catch { }

            double lp_tilt_value = 0.0;
            try
            {
                lp_tilt_value = Convert.ToDouble(lp_tilt.Text, Status.nfi);
            }
            catch { }

            double lp_roll_value = 0.0;
            try
            {
                lp_roll_value = Convert.ToDouble(lp_roll.Text, Status.nfi);
            }
            catch { }

            // Fields are identified only by position (value, value2 ... value11). Reordering them
            // changes their meaning for the receiver.
            var command = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"stitching\",";
            command += "\"value\":\"" + enabled.ToString() + "\",";
            command += "\"value2\":\"" + stab + "\",";
            command += "\"value3\":\"" + stitch_controlpoints + "\",";
            command += "\"value4\":\"" + digitalimu + "\",";
            command += "\"value5\":\"" + lps_enabled.ToString() + "\",";
            // Formatted with Status.nfi but without F3, so full precision is sent, unlike the
            // three decimals in live updates.
            command += "\"value6\":\"" + lp_zoom_value.ToString(Status.nfi) + "\",";
            command += "\"value7\":\"" + lp_pan_value.ToString(Status.nfi) + "\",";
            command += "\"value8\":\"" + lp_tilt_value.ToString(Status.nfi) + "\",";
            command += "\"value9\":\"" + lp_roll_value.ToString(Status.nfi) + "\",";
            command += "\"value10\":\"" + stab_enabled_value.ToString() + "\",";
            command += "\"value11\":\"" + stab_mode_value + "\"";
            command += "}";

            SendString(command);
        }

        // update stitching options
        private void StitchingOptionsSave()
        {
            var bitrate = stitching_bitrate.Text;
            var resize = stitching_resize.IsChecked.Value ? 1 : 0;
            var hw_enc = stitching_hw_enc.IsChecked.Value ? 1 : 0;
            var hw_dec = stitching_hw_dec.IsChecked.Value ? 1 : 0;
            var resize_resolution = Common.GetComboValue(stitching_resize_resolution);
            var flip_method = Common.GetComboValue(stitching_flip_method);

            var resize_width = "";
            var resize_height = "";
            // "vertical" has no height, so value6 goes out empty.
            if (resize_resolution == "vertical")
            {
                resize_width = "vertical";
                resize_height = "";
            }
            else
            {
                // "1920x1080" gives width "1920" and height "1080". Text with no 'x' fills only
                // the width, because the missing s[1] throws and is caught, leaving height "".
                var s = resize_resolution.Split('x');
                try
                {
                    resize_width = s[0];
                }
                catch { }
                try
                {
                    resize_height = s[1];
                }
                catch { }
            }

            // A positional layout like StitchingSave, separate from it: these encoder, bitrate,
            // resize and flip settings are saved on their own button.
            var command = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"stitching_options\",";
            command += "\"value\":\"" + hw_enc.ToString() + "\",";
            command += "\"value2\":\"" + hw_dec.ToString() + "\",";
            command += "\"value3\":\"" + Escape(bitrate) + "\",";
            command += "\"value4\":\"" + resize.ToString() + "\",";
            command += "\"value5\":\"" + resize_width + "\",";
            command += "\"value6\":\"" + resize_height + "\",";
            command += "\"value7\":\"" + flip_method + "\"";
            command += "}";

            SendString(command);
        }

        // update output options
        private void OutputSave()
        {
            var output_app_clicked = output_app.IsChecked.Value ? 1 : 0;
            var output_udp_clicked = output_udp.IsChecked.Value ? 1 : 0;
            var output_udp_port_value = output_udp_port.Text;
            var output_udp_host_value = output_udp_host.Text;
            var output_show_clicked = output_show.IsChecked.Value ? 1 : 0;
            var output_show_fullscreen_clicked = output_show_fullscreen.IsChecked.Value ? 1 : 0;
            var conntype = Common.GetComboValue(connection_type_combobox);
            var streamformat = "";
            try
            {
                // A null SelectedValue throws here, and the exception leaves streamformat as "".
                streamformat = stream_format_field.SelectedValue.ToString();
            }
            catch { }

            var streamformat_custom = custom_mode_value.Text;

            // Bundles the output flags, connection type and stream format into one command. The
            // format selection is saved only here.
            var command = "!{\"cmd\":\"updatecameraconfig\",\"param\":\"common-settings\",";
            command += "\"value\":\"" + output_app_clicked.ToString() + "\",";
            command += "\"value2\":\"" + output_udp_clicked.ToString() + "\",";
            command += "\"value3\":\"" + Escape(output_udp_port_value) + "\",";
            command += "\"value4\":\"" + Escape(output_udp_host_value) + "\",";
            command += "\"value5\":\"" + output_show_clicked.ToString() + "\",";
            command += "\"value6\":\"" + output_show_fullscreen_clicked.ToString() + "\",";
            command += "\"value7\":\"" + conntype + "\",";
            command += "\"value8\":\"" + streamformat + "\",";
            command += "\"value9\":\"" + Escape(streamformat_custom) + "\"";
            command += "}";

            SendString(command);


        }

        private void FillResolutionValues(string model)
        {
            try
            {
                // Cleared first, so an unknown model leaves the combo with no items and no stale
                // list.
                stream_format_field.ItemsSource = null;

                switch (model)
                {
                    case "Insta360 EVO":
                        {
                            stream_format_field.ItemsSource = model_evo_resolutions;
                            break;
                        }

                    case "Insta360 ONE R":
                        {
                            stream_format_field.ItemsSource = model_one_r1_resolutions;
                            break;
                        }

                    case "Insta360 X2":
                        {
                            stream_format_field.ItemsSource = model_x2_resolutions;
                            break;
                        }

                    case "Insta360 X3":
                        {
                            stream_format_field.ItemsSource = model_x3_resolutions;
                            break;
                        }

                    case "Insta360 X4":
                        {
                            stream_format_field.ItemsSource = model_x4_resolutions;
                            break;
                        }


                    case "Insta360 X5":
                        {
                            stream_format_field.ItemsSource = model_x5_resolutions;
                            break;
                        }
                }

                // Index 0 is "custom" in every list. Once the window is unlocked, this selection
                // change makes ComboSelectionChanged show the custom block. A later stream-format
                // entry in Parse overrides it.
                stream_format_field.SelectedIndex = 0;
            }
            catch (Exception err)
            {
                // Errors from changing the list are shown to the user, not passed to Parse.
                MessageBox.Show(err.Message);
            }
        }


        private void SetStreamFormatOption(string value)
        {
            // Matching is exact and case-sensitive against the item strings, and the first match
            // wins.
            for (int i = 0; i < stream_format_field.Items.Count; i++)
            {
                if ((string)stream_format_field.Items[i] == value)
                {
                    stream_format_field.SelectedIndex = i;
                    return;
                }
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While locked, even the text box is not updated, which is why Parse writes both the
            // slider and the text itself.
            if (locked) return;

            var active = (Slider)sender;
            TextBox targetField = null;
            // Set before the text is written, so the TextChanged this causes returns without
            // writing back to the slider.
            sliderLocked = true;
            string uniform = "";

            switch (active.Name)
            {
                case "lp_zoom_slider":
                    {
                        targetField = lp_zoom;
                        uniform = "lp_zoom";
                        break;
                    }

                case "lp_pan_slider":
                    {
                        targetField = lp_pan;
                        uniform = "lp_pan";
                        break;
                    }

                case "lp_tilt_slider":
                    {
                        targetField = lp_tilt;
                        uniform = "lp_tilt";
                        break;
                    }

                case "lp_roll_slider":
                    {
                        targetField = lp_roll;
                        uniform = "lp_roll";
                        break;
                    }
            }

            if (targetField != null)
            {
                // A focused box is left as typed. Typing "1.5" moves the slider to 1.5 but keeps
                // "1.5" rather than "1.500", so the cursor and text are not replaced mid-edit.
                if (!targetField.IsFocused)
                {
                    targetField.Text = active.Value.ToString("F3", Status.nfi);
                }
            }
            
            sliderLocked = false;

            // Sent on every value change, as the live name with three decimals: 1.23456 is sent as
            // "1.235".
            SendRealtimeParam(uniform, active.Value.ToString("F3", Status.nfi));
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (locked) return;
            // Skips the echo caused by Slider_ValueChanged writing this box.
            if (sliderLocked) return;

            var active = (TextBox)sender;
            Slider targetSlider = null;
            switch (active.Name)
            {
                case "lp_zoom":
                    {
                        targetSlider = lp_zoom_slider;
                        break;
                    }

                case "lp_pan":
                    {
                        targetSlider = lp_pan_slider;
                        break;
                    }

                case "lp_tilt":
                    {
                        targetSlider = lp_tilt_slider;
                        break;
                    }

                case "lp_roll":
                    {
                        targetSlider = lp_roll_slider;
                        break;
                    }
            }

            if (targetSlider != null)
            {
                try
                {
                    // Incomplete input such as "-" fails to parse and leaves the slider where it
                    // was. A value outside the slider's range is coerced by the slider, while the
                    // box keeps the typed text.
                    var value = Convert.ToDouble(active.Text, Status.nfi);
                    targetSlider.Value = value;
                }
                catch { }
            }
        }

        void SendRealtimeParam(string name, string value)
        {
            // Live updates leave param empty and carry the name in value and the formatted number
            // in value2.
            var command = "!{\"cmd\":\"stitching\",\"param\":\"\",";
            command += "\"value\":\"" + name + "\",";
            command += "\"value2\":\"" + value + "\"";
            command += "}";

            SendString(command);
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;

            var active = (ComboBox)sender;

            switch (active.Name)
            {
                // A rotation choice is sent at once as the live parameter "lens_rot".
                case "stitching_rotation_value":
                    {
                        var value = Common.GetComboValue(active);
                        SendRealtimeParam("lens_rot", value);
                        break;
                    }
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // There is no lock check here. The stab path still goes through SendString, which
            // drops the command while the window is locked.
            var active = (CheckBox)sender;

            switch (active.Name)
            {
                case "lp_enabled":
                    {
                        // Any click on this box, whether checking or unchecking, turns stitching
                        // on in the UI. Nothing is sent until StitchingSave.
                        enable_stitching.IsChecked = true;
                        return;
                    }

                case "stab_enabled":
                    {
                        // Sent immediately as a view command. StitchingSave also sends this flag
                        // as value10.
                        var value = active.IsChecked.Value ? "1" : "0";
                        var command = "!{\"cmd\":\"view\",\"param\":\"stab\",\"value\":\"" + value + "\"}";
                        SendString(command);
                        return;
                    }
            }
        }
    }
}
