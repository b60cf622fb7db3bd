/*
 * Drives a settings tab for two RC inputs, RC1 and RC2. Each input has a 32-row channel table
 * bound to Table1 or Table2. ParseConfig loads a board config into the mode, device, port, UART
 * and USB-button controls. A 200 ms timer started in Grid_Loaded asks the board for channel data,
 * and NetworkHelper_hookText sends each reply to the matching table, calibrate button or
 * pressed-button text. The update_enabled flags decide whether a reply may overwrite the editable
 * columns or only the live readings, so user edits survive polling until a save, a mode change or
 * a new config re-arms them. Edits go back as JSON strings through NetworkHelper.SendString, and a
 * function-picker overlay, filtered by the board's allowed function ids, writes a chosen function
 * into one row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix.BoardSettingsTabs {
    public partial class RC : UserControl {

        private BoxSettings owner;
        /// <summary>
        /// Guards Grid_Loaded so the hook and timer are set up once per load; Grid_Unloaded clears
        /// it so a later load sets them up again.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Polls the board for channel data; it exists only between Grid_Loaded and Grid_Unloaded
        /// and is null otherwise.
        /// </summary>
        private DispatcherTimer timer;

        /// <summary>
        /// Total channel rows across both inputs; the constructor and FillRCValues split it in
        /// half, giving 32 rows per table.
        /// </summary>
        const int RC_RAW_CHANNELS_COUNT = 64;

        /// <summary>
        /// While true, combobox_SelectionChanged ignores events, so setting combo boxes from
        /// ParseConfig doesn't send changes back to the board. It starts true and is first cleared
        /// in Grid_Loaded.
        /// </summary>
        bool ui_locked = true;

        /// <summary>
        /// One flag per input, index 0 for RC1 and 1 for RC2. When set, the next FillRCValues also
        /// copies function, inversion, limit, expo and deadzone from the board. FillRCValues then
        /// clears it, so later polls refresh only the live columns and leave user edits in place.
        /// </summary>
        bool[] update_enabled = { true, true };

        /// <summary>
        /// Function ids the board allows, parsed from the config's fns list. Null means no filter,
        /// and every button in the picker is shown.
        /// </summary>
        List<int> available_functions;

        /// <summary>
        /// The index in this array is the function id exchanged with the board as a row's f value,
        /// so entries must keep their order; for example id 3 is Tilt. Each entry pairs the ident
        /// matched against the picker buttons' CommandParameter with the title shown in the table.
        /// </summary>
        FunctionItem[] rc_func_table =
        {
                new FunctionItem("RC_FUNCTION_NONE",""),
                new FunctionItem("RC_FUNCTION_MENU","Menu"),
                new FunctionItem("RC_FUNCTION_PAN","Pan"),
                new FunctionItem("RC_FUNCTION_TILT","Tilt"),
                new FunctionItem("RC_FUNCTION_ROLL","Roll"),
                new FunctionItem("RC_FUNCTION_GIMBAL_SMOOTH","Smooth"),
                new FunctionItem("RC_FUNCTION_CENTER","Center"),
                new FunctionItem("RC_FUNCTION_ORIENTATION_LOCK","Orientation Lock"),
                new FunctionItem("RC_FUNCTION_ORIENTATION_LOCK_BTN","Orientation Lock Button"),
                new FunctionItem("RC_FUNCTION_SHOT_OR_REC","Shot/Rec"),
                new FunctionItem("RC_FUNCTION_PHOTO_VIDEO","Photo/Video"),
                new FunctionItem("RC_FUNCTION_FOCUSMODE","Focus Mode"),
                new FunctionItem("RC_FUNCTION_MANUALFOCUS_IN","Manual Focus In"),
                new FunctionItem("RC_FUNCTION_MANUALFOCUS_OUT","Manual Focus Out"),
                new FunctionItem("RC_FUNCTION_MANUALFOCUS_IN_OUT_ABS","Manual Focus In/Out Abs"),
                new FunctionItem("RC_FUNCTION_ZOOM_IN","Zoom In"),
                new FunctionItem("RC_FUNCTION_ZOOM_OUT","Zoom Out"),
                new FunctionItem("RC_FUNCTION_ZOOM_IN_OUT","Zoom In/Out"),
                new FunctionItem("RC_FUNCTION_DZOOM_IN","Digital Zoom In"),
                new FunctionItem("RC_FUNCTION_DZOOM_OUT","Digital Zoom Out"),
                new FunctionItem("RC_FUNCTION_DZOOM_IN_OUT","Digital Zoom In/Out"),
                new FunctionItem("RC_FUNCTION_AE_LOCK","AE lock/unlock"),
                new FunctionItem("RC_FUNCTION_TRACKING_TOGGLE","Tracking Toggle"),
                new FunctionItem("RC_FUNCTION_IMAGEMODE_SWITCH","Image Mode Switch"),
                new FunctionItem("RC_FUNCTION_IMAGEMODE_NEXT","Image Mode Next"),
                new FunctionItem("RC_FUNCTION_IMAGEMODE_PREV","Image Mode Prev"),
                new FunctionItem("RC_FUNCTION_ISO_SWITCH","ISO Switch"),
                new FunctionItem("RC_FUNCTION_ISO_NEXT","ISO Next"),
                new FunctionItem("RC_FUNCTION_ISO_PREV","ISO Prev"),
                new FunctionItem("RC_FUNCTION_SHUTTER_SWITCH","Shutter Switch"),
                new FunctionItem("RC_FUNCTION_SHUTTER_NEXT","Shutter Next"),
                new FunctionItem("RC_FUNCTION_SHUTTER_PREV","Shutter Prev"),
                new FunctionItem("RC_FUNCTION_APERTURE_SWITCH","Aperture Switch"),
                new FunctionItem("RC_FUNCTION_APERTURE_NEXT","Aperture Next"),
                new FunctionItem("RC_FUNCTION_APERTURE_PREV","Aperture Prev"),
                new FunctionItem("RC_FUNCTION_COLOR_SWITCH","Color Switch"),
                new FunctionItem("RC_FUNCTION_COLOR_NEXT","Color Next"),
                new FunctionItem("RC_FUNCTION_COLOR_PREV","Color Prev"),
                new FunctionItem("RC_FUNCTION_WB_SWITCH","WB Switch"),
                new FunctionItem("RC_FUNCTION_WB_NEXT","WB Next"),
                new FunctionItem("RC_FUNCTION_WB_PREV","WB Prev"),
                new FunctionItem("RC_FUNCTION_EV","EV"),
                new FunctionItem("RC_FUNCTION_EV_SWITCH","EV Switch"),
                new FunctionItem("RC_FUNCTION_EV_NEXT","EV Next"),
                new FunctionItem("RC_FUNCTION_EV_PREV","EV Prev"),
                new FunctionItem("RC_FUNCTION_SHOT_OR_REC_SWITCH","Shot/Rec Switch"),
                new FunctionItem("RC_FUNCTION_SERVOOUT1","Servo1"),
                new FunctionItem("RC_FUNCTION_SERVOOUT2","Servo2"),
                new FunctionItem("RC_FUNCTION_SERVOOUT3","Servo3"),
                new FunctionItem("RC_FUNCTION_SERVOOUT4","Servo4"),
                new FunctionItem("RC_FUNCTION_AM_NEXT_PREV","AM Next/Prev"),
                new FunctionItem("RC_FUNCTION_AM_START_STOP","AM Start/Stop"),
                new FunctionItem("RC_FUNCTION_WIRAL_MOVE","Wiral Move/Stop"),
                new FunctionItem("RC_FUNCTION_WIRAL_TICTAC","Wiral TicTac"),
                new FunctionItem("RC_FUNCTION_WIRAL_TICTAC_SWITCH","Wiral TicTac Switch"),
                new FunctionItem("RC_FUNCTION_BT_GIMBAL_MODE","BT Gimbal Mode"),
                new FunctionItem("RC_FUNCTION_MANUALFOCUS_IN_OUT","Manual Focus In/Out"),
                new FunctionItem("RC_FUNCTION_DRONE_LEFT_RIGHT","Drone Left/Right"),
                new FunctionItem("RC_FUNCTION_DRONE_FWD_BACK","Drone Fwd/Back"),
                new FunctionItem("RC_FUNCTION_DRONE_UP_DOWN","Drone Up/Down"),
                new FunctionItem("RC_FUNCTION_DRONE_YAW","Drone Yaw"),
                new FunctionItem("RC_FUNCTION_DRONE_TAKEOFF","Drone Take-Off"),
                new FunctionItem("RC_FUNCTION_DRONE_LANDING","Drone Landing"),
                new FunctionItem("RC_FUNCTION_DRONE_RTH","Drone RTH"),
                new FunctionItem("RC_FUNCTION_DRONE_CONTROL_ENABLE","Drone Control Enable"),
                new FunctionItem("RC_FUNCTION_DRONE_CONTROL_ENABLE_TRIGGER","Drone Control Trigger"),
                new FunctionItem("RC_FUNCTION_DRONE_CAMERA_CONTROL","Drone/Camera Switch"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_TOGGLE","Menu Toggle"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_OK","Menu OK"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_ARROW_UP","Menu Up"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_ARROW_DOWN","Menu Down"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_ARROW_LEFT","Menu Left"),
                new FunctionItem("RC_FUNCTION_SDR_MENU_ARROW_RIGHT","Menu Right"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_1","SDR Aux1"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_2","SDR Aux2"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_3","SDR Aux3"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_4","SDR Aux4"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_5","SDR Aux5"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_6","SDR Aux6"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_7","SDR Aux7"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_CHANNEL_8","SDR Aux8"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_1","SDR Button 1"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_2","SDR Button 2"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_3","SDR Button 3"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_4","SDR Button 4"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_5","SDR Button 5"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_6","SDR Button 6"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_7","SDR Button 7"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_8","SDR Button 8"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_9","SDR Button 9"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_10","SDR Button 10"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_11","SDR Button 11"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_12","SDR Button 12"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_13","SDR Button 13"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_14","SDR Button 14"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_15","SDR Button 15"),
                new FunctionItem("RC_FUNCTION_SDR_CUSTOM_BUTTON_16","SDR Button 16"),
                new FunctionItem("RC_FUNCTION_IRIS_IN","IRIS In"),
                new FunctionItem("RC_FUNCTION_IRIS_OUT","IRIS Out"),
                new FunctionItem("RC_FUNCTION_IRIS_IN_OUT","IRIS In/Out"),
                new FunctionItem("RC_FUNCTION_POWER_SLEEP","Power Sleep"),
                new FunctionItem("RC_FUNCTION_POWER_WAKEUP","Power Wake-up"),
                new FunctionItem("RC_FUNCTION_POWER_SLEEP_WAKEUP","Power Sleep/Wake-up"),
                new FunctionItem("RC_FUNCTION_AM_MOVE_1","AM Preset 1"),
                new FunctionItem("RC_FUNCTION_AM_MOVE_2","AM Preset 2"),
                new FunctionItem("RC_FUNCTION_AM_MOVE_3","AM Preset 3"),
                new FunctionItem("RC_FUNCTION_AM_MOVE_4","AM Preset 4"),
                new FunctionItem("RC_FUNCTION_AM_MOVE_5","AM Preset 5"),
                new FunctionItem("RC_FUNCTION_ANGLE360_IN","Angle 360 In"),
                new FunctionItem("RC_FUNCTION_ANGLE360_OUT","Angle 360 Out"),
                new FunctionItem("RC_FUNCTION_ANGLE360_IN_OUT","Angle 360 In/Out"),
                new FunctionItem("RC_OBSTACLE_CAM_NEXT","Obst Cam Next"),
                new FunctionItem("RC_OBSTACLE_CAM_PREV","Obst Cam Prev"),
                new FunctionItem("RC_OBSTACLE_CAM_OFF","Obst Cam OFF"),
                new FunctionItem("RC_OBSTACLE_CAM_1","Obst Cam 1"),
                new FunctionItem("RC_OBSTACLE_CAM_2","Obst Cam 2"),
                new FunctionItem("RC_OBSTACLE_CAM_3","Obst Cam 3"),
                new FunctionItem("RC_OBSTACLE_CAM_4","Obst Cam 4"),
                new FunctionItem("RC_OBSTACLE_CAM_5","Obst Cam 5"),
                new FunctionItem("RC_OBSTACLE_CAM_6","Obst Cam 6"),
                new FunctionItem("RC_FUNCTION_SWITCH_SINGLE_360","Single/360"),
                new FunctionItem("RC_OBSTACLE_CAM_AUTO","Obst Cam Auto"),
                new FunctionItem("RC_SEND_1","RC Send Ch 1"),
                new FunctionItem("RC_SEND_2","RC Send Ch 2"),
                new FunctionItem("RC_SEND_3","RC Send Ch 3"),
                new FunctionItem("RC_SEND_4","RC Send Ch 4"),
                new FunctionItem("RC_SEND_5","RC Send Ch 5"),
                new FunctionItem("RC_SEND_6","RC Send Ch 6"),
                new FunctionItem("RC_SEND_7","RC Send Ch 7"),
                new FunctionItem("RC_SEND_8","RC Send Ch 8"),
                new FunctionItem("RC_SEND_9","RC Send Ch 9"),
                new FunctionItem("RC_SEND_10","RC Send Ch 10"),
                new FunctionItem("RC_SEND_11","RC Send Ch 11"),
                new FunctionItem("RC_SEND_12","RC Send Ch 12"),
                new FunctionItem("RC_SEND_13","RC Send Ch 13"),
                new FunctionItem("RC_SEND_14","RC Send Ch 14"),
                new FunctionItem("RC_SEND_15","RC Send Ch 15"),
                new FunctionItem("RC_SEND_16","RC Send Ch 16"),
        };

        /// <summary>
        /// Target of the open function picker: the table (0 or 1) and the 1-based channel number.
        /// ShowRcFunctionsWindow sets them and FunctionButton_Click reads them.
        /// </summary>
        int set_rc_id;
        int set_rc_channel;


        /// <summary>
        /// Channel rows for RC1 and RC2, bound through DataContext; the rows are created once in
        /// the constructor and afterwards only their properties change.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RowVm> Table1 { get; }
        public System.Collections.ObjectModel.ObservableCollection<RowVm> Table2 { get; }
        /// <summary>
        /// Per-row Set and Clear actions; both receive the row's RowVm as parameter and have no
        /// canExecute check.
        /// </summary>
        public System.Windows.Input.ICommand RowButtonCommandSet { get; }
        public System.Windows.Input.ICommand RowButtonCommandClear { get; }


        /// <summary>
        /// Builds the two 32-row tables and wires the row commands; no network traffic starts until
        /// Grid_Loaded.
        /// </summary>
        public RC(BoxSettings owner) {
            InitializeComponent();
            this.owner = owner;

            RowButtonCommandSet = new RelayCommand<RowVm>(
            execute: OnSetFunctionButton,
            canExecute: null);

            RowButtonCommandClear = new RelayCommand<RowVm>(
                execute: OnClearFunctionButton,
                canExecute: null);

            Table1 = new ObservableCollection<RowVm>();
            Table2 = new ObservableCollection<RowVm>();

            // Each pass adds one row to each table with a 1-based RowIndex from 1 to 32. That
            // index later becomes the ch value sent by SendNewConfig and the channel number shown
            // in the picker title.
            for (int i = 0; i < RC_RAW_CHANNELS_COUNT / 2; i++)
            {
                Table1.Add(new RowVm(0, (i + 1), $"T0 Row {i}"));
                Table2.Add(new RowVm(1, (i + 1), $"T1 Row {i}"));
            }

            // Sets the DataContext so bindings with ItemsSource work
            this.DataContext = this;
        }

        /// <summary>
        /// Runs on each load of the grid but acts only on the first load after construction or
        /// after an unload. It unlocks the combo boxes, hides the picker, hooks board replies and
        /// starts polling.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e) {
            if (loaded == true) return;
            loaded = true;
            ui_locked = false;
            HideRcFunctionsWindow();

            // Removing the handler before adding it keeps a single subscription even if one is
            // left from earlier; removing a handler that isn't attached has no effect.
            try{NetworkHelper.hookText -= NetworkHelper_hookText;} catch{}
            NetworkHelper.hookText += NetworkHelper_hookText;

            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            // A 200 ms interval, so the board is asked for channels about five times a second
            // while the tab is loaded.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            timer.Start();

        }

        /// <summary>
        /// Stops polling and detaches the reply handler, so an unloaded tab no longer sends
        /// requests or touches its controls.
        /// </summary>
        private void Grid_Unloaded(object sender, RoutedEventArgs e) {
            loaded = false;
            if (timer != null) {
                timer.Stop();
                timer.Tick -= new EventHandler(timer_Tick);
                timer = null;
            }

            NetworkHelper.hookText -= NetworkHelper_hookText;
        }

        public void Init(string tab) {
        }

        /// <summary>
        /// Handles every text message from the board. A cmd of rc1 or rc2 updates that input's
        /// calibrate button and table, and usb_buttons refreshes the pressed-button text; any other
        /// cmd is ignored.
        /// </summary>
        private void NetworkHelper_hookText(string message) {

            RCState rcChannelsState;
            try {
                // DeserializeObject throws on text that isn't valid JSON for RCState, and such
                // messages are dropped without any UI change.
                rcChannelsState = JsonConvert.DeserializeObject<RCState>(message);
            } catch (Exception) {
                return;
            }

            if (rcChannelsState.cmd == "rc1") {
                // Control updates are queued with BeginInvoke, so they run later on the dispatcher
                // thread, in the order the replies were queued.
                Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate {

                    // State 2 means the board is calibrating min and max. The CommandParameter set
                    // here is what button_Click reads to choose between starting and finishing
                    // calibration.
                    if (rcChannelsState.state == 2) //calibrate
                    {
                        rc1_calibrate_minmax_button.Content = "Finish calibration";
                        rc1_calibrate_minmax_button.Background = Brushes.Red;
                        rc1_calibrate_minmax_button.Foreground = Brushes.White;
                        rc1_calibrate_minmax_button.CommandParameter = "1";
                    }
                    else {
                        rc1_calibrate_minmax_button.Content = "Calibrate";
                        rc1_calibrate_minmax_button.Background = Brushes.CadetBlue;
                        rc1_calibrate_minmax_button.Foreground = Brushes.White;
                        rc1_calibrate_minmax_button.CommandParameter = "0";
                    }

                    try {
                        FillRCValues(0, rcChannelsState.ch);
                    } catch {
                        if (rcChannelsState.ch?.Length > 0) update_enabled[0] = false;
                    }

                }, null);
            }
            else if (rcChannelsState.cmd == "rc2") {
                // Same steps as the rc1 branch for RC2, using table index 1 and the rc2 calibrate
                // button.
                Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate {

                    if (rcChannelsState.state == 2) //calibrate
                    {
                        rc2_calibrate_minmax_button.Content = "Finish calibration";
                        rc2_calibrate_minmax_button.Background = Brushes.Red;
                        rc2_calibrate_minmax_button.Foreground = Brushes.White;
                        rc2_calibrate_minmax_button.CommandParameter = "1";
                    }
                    else {
                        rc2_calibrate_minmax_button.Content = "Calibrate";
                        rc2_calibrate_minmax_button.Background = Brushes.CadetBlue;
                        rc2_calibrate_minmax_button.Foreground = Brushes.White;
                        rc2_calibrate_minmax_button.CommandParameter = "0";
                    }

                    try {
                        FillRCValues(1, rcChannelsState.ch);
                    } catch {
                        if (rcChannelsState.ch?.Length > 0) update_enabled[1] = false;
                    }

                }, null);
            }
            else if (rcChannelsState.cmd == "usb_buttons") {
                // state is read as a bitmask of 16 USB buttons, and bit i set adds "Button i+1".
                // For example, state 5 (bits 0 and 2) gives "Button 1 Button 3 " with a trailing
                // space; with no bits set the text is empty.
                string buttons_str_list="";
                for(int i=0; i<16; i++){
                    if(((rcChannelsState.state >> i) & 0x01)==1){
                        buttons_str_list += "Button "+ (i+1) + " ";
                    }
                }

                // The text is built before queuing, so the delegate captures only the finished
                // string.
                Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate {                    
                    buttons_list.Text = buttons_str_list;
                }, null);
                
            }


        }

        /// <summary>
        /// Each tick sends one get-channels request; replies arrive later through
        /// NetworkHelper_hookText, not as a result of this call.
        /// </summary>
        void timer_Tick(object sender, EventArgs e) {
            NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"get-channels\"}");
        }

        /// <summary>
        /// Loads a board config into the controls. ui_locked stays set while combo boxes change
        /// here, so their SelectionChanged handler sends nothing. Unknown JSON members are ignored,
        /// and if deserialization throws the method returns before touching any control.
        /// </summary>
        public void ParseConfig(string json_string) {
            ui_locked = true;

            ConfigRC config_rc;
            try {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;
                config_rc = JsonConvert.DeserializeObject<ConfigRC>(json_string, settings);
            }
            catch (Exception ) {
                return;
            }

                int new_mode;
                

                // Maps RC1 mode strings to combo box indexes: joystick 1, remotejoystick 2, pwm 3,
                // ppm 4, sbus 5, crsf 6, keys 7. A null or unknown string leaves 0, the empty
                // mode. UpdateState and SendNewConfig map the indexes back the same way.
                new_mode = 0;
                switch(config_rc.rc1_mode)
                {
                    case "pwm":
                        new_mode = 3;
                    break;
                    case "ppm":
                        new_mode = 4;
                    break;
                    case "joystick":
                        new_mode = 1;
                    break;
                    case "remotejoystick":
                        new_mode = 2;
                    break;
                    case "sbus":
                        new_mode = 5;
                    break;
                    case "crsf":
                        new_mode = 6;
                    break;
                    case "keys":
                        new_mode = 7;
                    break;
                }
                
                rc1_mode_field.SelectedIndex = new_mode;


                // RC2 has no pwm entry, so its indexes differ from RC1 from 3 on: ppm 3, sbus 4,
                // crsf 5, keys 6. For example, "ppm" selects index 4 for RC1 but index 3 for RC2.
                new_mode = 0;
                switch(config_rc.rc2_mode)
                {
                    case "ppm":
                        new_mode = 3;
                    break;
                    case "sbus":
                        new_mode = 4;
                    break;
                    case "joystick":
                        new_mode = 1;
                    break;
                    case "remotejoystick":
                        new_mode = 2;
                    break;
                    case "crsf":
                        new_mode = 5;
                    break;
                    case "keys":
                        new_mode = 6;
                    break;
                }
                
                rc2_mode_field.SelectedIndex = new_mode;


                // The device picker is shown only for joystick (1) and keys (7) on RC1, and for
                // joystick (1) and keys (6) on RC2; combobox_SelectionChanged applies the same
                // rule.
                if((rc1_mode_field.SelectedIndex == 1)||(rc1_mode_field.SelectedIndex == 7))
                {
                    rc1_device_field.Visibility = Visibility.Visible;
                }
                else
                {
                    rc1_device_field.Visibility = Visibility.Collapsed;
                }


                if((rc2_mode_field.SelectedIndex == 1) || (rc2_mode_field.SelectedIndex == 6))
                {
                    rc2_device_field.Visibility = Visibility.Visible;
                }
                else
                {
                    rc2_device_field.Visibility = Visibility.Collapsed;
                }

                // fns is a comma-separated list of function ids; for example "0,2,3" allows None,
                // Pan and Tilt. One entry that isn't an integer, an empty string included, makes
                // the whole list null, which removes the picker filter. When fns is absent, the
                // previous list is kept.
                try
                {
                    if(config_rc.fns != null)
                    {
                        string[] arr = config_rc.fns.Split(',');
                        if (arr.Length > 0)
                        {
                            available_functions = new List<int>();
                            foreach(var str in arr)
                            {
                                available_functions.Add(Int32.Parse(str));
                            }
                        }
                    }
                }
                catch
                {
                    available_functions = null;
                }
                // enabled is compared with 1, so any other value unchecks the box.
                enabled_field.IsChecked = (config_rc.enabled == 1);
                // usb_list holds device names separated by ';'. Split runs before the Clear calls,
                // so a config without usb_list throws into the catch and leaves both device lists
                // as they were. Each list starts with an empty item so no device can be selected,
                // and empty segments, such as the one after a trailing ';', are skipped.
                try
                {
                    string[] parsed =config_rc.usb_list.Split(';');
                    rc1_device_field.Items.Clear();
                    rc2_device_field.Items.Clear();
                    rc1_device_field.Items.Add("");
                    rc2_device_field.Items.Add("");
                    foreach (var str in parsed)
                    {
                        if(str == "")continue;
                        rc1_device_field.Items.Add(str);
                        rc2_device_field.Items.Add(str);
                    }
                    // The selection is set after the items exist; a name not among the items
                    // leaves nothing selected.
                    rc1_device_field.SelectedValue = config_rc.rc1_device;
                    rc2_device_field.SelectedValue = config_rc.rc2_device;
                }
                catch
                {

                }


                // Always builds exactly 16 rows. Rows beyond the end of config_rc.arr keep their
                // empty defaults.
                List<UsbButtonsListItem> usbButtonsList = new List<UsbButtonsListItem>();
                for(int i = 0; i<16; i++)
                {
                    UsbButtonsListItem item= new UsbButtonsListItem();
                    item.Number = i+1;
                    item.Enabled = 0;
                    item.OnPressed = "";
                    item.OnReleased = "";
                    item.OnTriggered = "";
                    item.OnUntriggered = "";
                    
                    if(config_rc.arr != null && i < config_rc.arr.Count())
                    {
                        if(config_rc.arr[i] != null)
                        {
                            // Only the string "1" enables a button row. s1 to s4 fill the pressed,
                            // released, triggered and untriggered actions.
                            item.Enabled = (config_rc.arr[i].en == "1")?1:0;
                            item.OnPressed = config_rc.arr[i].s1;
                            item.OnReleased = config_rc.arr[i].s2;
                            item.OnTriggered = config_rc.arr[i].s3;
                            item.OnUntriggered = config_rc.arr[i].s4;
                        }
                    }

                    usbButtonsList.Add(item);
                }

                // This List becomes the ItemsSource that SendUsbButtonConfig later reads back and
                // casts to the same type.
                usb_buttons_list.ItemsSource = usbButtonsList;

                // All four port lists are rebuilt on every parse, each starting with an empty item
                // for no port.
                rc1_sbus_dev_list.Items.Clear();
                rc2_sbus_dev_list.Items.Clear();
                rc1_crsf_dev_list.Items.Clear();
                rc2_crsf_dev_list.Items.Clear();
                rc1_sbus_dev_list.Items.Add("");
                rc2_sbus_dev_list.Items.Add("");

                rc1_crsf_dev_list.Items.Add("");
                rc2_crsf_dev_list.Items.Add("");

                // uarts is a comma-separated list of port names, and each one is shown as
                // "/dev/<name>". A config without uarts lists no ports.
                string[] uarts = config_rc.uarts?.Split(',') ?? new string[0];
                foreach (var str in uarts)
                {
                    string devstr = "/dev/"+str;
                    try
                    {
                        rc1_sbus_dev_list.Items.Add(devstr);
                    }
                    catch{} 
                    try
                    {
                        rc2_sbus_dev_list.Items.Add(devstr);
                    }
                    catch{}
                    
                    try
                    {
                        rc1_crsf_dev_list.Items.Add(devstr);
                    }
                    catch{} 
                    try
                    {
                        rc2_crsf_dev_list.Items.Add(devstr);
                    }
                    catch{}
                }

                // uarts_conf is a comma-separated list of UART names, and each of UART2 to UART5
                // that appears checks its box; for example "UART2,UART5" checks the first and
                // last. Split comes before the resets, so a missing value goes to the catch and
                // leaves the boxes unchanged. Names are matched exactly, with no trimming.
                try
                {
                    string[] uarts_conf = config_rc.uarts_conf.Split(',');
                    uart2_option.IsChecked = false;
                    uart3_option.IsChecked = false;
                    uart4_option.IsChecked = false;
                    uart5_option.IsChecked = false;
                    for(int i=0; i<uarts_conf.Length; i++)
                    {
                        if(uarts_conf[i] == "UART2")
                        {
                            uart2_option.IsChecked = true;
                        }
                        if(uarts_conf[i] == "UART3")
                        {
                            uart3_option.IsChecked = true;
                        }
                        if(uarts_conf[i] == "UART4")
                        {
                            uart4_option.IsChecked = true;
                        }
                        if(uarts_conf[i] == "UART5")
                        {
                            uart5_option.IsChecked = true;
                        }

                    }
                }
                catch
                {

                }

                // Port selections are applied after the lists are rebuilt; a value not found
                // leaves nothing selected.
                try
                {
                    rc1_sbus_dev_list.SelectedValue = config_rc.rc1_sbus_dev;
                }
                catch
                {

                }

                try
                {
                    rc2_sbus_dev_list.SelectedValue = config_rc.rc2_sbus_dev;
                }
                catch
                {

                }

                try
                {
                    rc1_crsf_dev_list.SelectedValue = config_rc.rc1_crsf_dev;
                }
                catch
                {

                }

                try
                {
                    rc2_crsf_dev_list.SelectedValue = config_rc.rc2_crsf_dev;
                }
                catch
                {

                }

            // Both inputs are re-armed so the next channel reply fills the editable columns from
            // the board. Table visibility is then recomputed from the modes and devices just
            // selected.
            update_enabled[0] = true;
            update_enabled[1] = true;
            CheckRCTableVisibility(0);
            CheckRCTableVisibility(1);

            ui_locked = false;



        }

        /// <summary>
        /// Shows or hides an input's channel list and buttons block. Mode 0 always hides them.
        /// Joystick or keys (indexes 1 and 7 for RC1, 1 and 6 for RC2) show them only once a
        /// non-empty device is selected, and any other mode shows them; for example RC1 in pwm mode
        /// is visible with no device. Ids other than 0 and 1 change nothing.
        /// </summary>
        private void CheckRCTableVisibility(int id)
        {
            int rc_mode;
            string rc_device;
            bool visible;
            switch(id)
            {
                case(0):
                  rc_mode = rc1_mode_field.SelectedIndex;
                  rc_device = "";
                  // SelectedValue is null when nothing is selected, and the ToString call then
                  // throws into the catch, which leaves the device empty.
                  try
                  {
                    rc_device = rc1_device_field.SelectedValue.ToString();
                  }
                  catch{}
                  visible = false;
                  if((rc_mode == 1) || (rc_mode == 7))
                  {   
                      if(String.IsNullOrEmpty(rc_device)){visible = false;}
                      else visible = true;
                  }
                  else visible = true;

                  if(rc_mode == 0)visible = false;

                  rc1_channels_list.Visibility = (visible)?Visibility.Visible:Visibility.Collapsed;
                  rc1_buttons_block.Visibility = (visible)?Visibility.Visible:Visibility.Collapsed;

                break;

                case(1):
                  rc_mode = rc2_mode_field.SelectedIndex;
                  rc_device = "";
                  try
                  {
                    rc_device = rc2_device_field.SelectedValue.ToString();
                  }
                  catch{}
                  visible = false;
                  if((rc_mode == 1) || (rc_mode == 6))
                  {   
                      if(String.IsNullOrEmpty(rc_device)){visible = false;}
                      else visible = true;
                  }
                  else visible = true;
                  if(rc_mode == 0)visible = false;

                  rc2_channels_list.Visibility = (visible)?Visibility.Visible:Visibility.Collapsed;
                  rc2_buttons_block.Visibility = (visible)?Visibility.Visible:Visibility.Collapsed;
                break;
            }
        }

        /// <summary>
        /// Toggling the enabled box sends the whole RC state at once through UpdateState.
        /// </summary>
        private void Enabled_field_Click(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// Opens the picker for the row's table and 1-based channel, with the row's current
        /// function highlighted.
        /// </summary>
        void OnSetFunctionButton(RowVm row)
        {
            ShowRcFunctionsWindow(row.TableIndex, row.RowIndex, row.FunctionId);   
        }

        /// <summary>
        /// Resets the row to function 0 (None) in the table only; nothing is sent until the input
        /// is saved.
        /// </summary>
        void OnClearFunctionButton(RowVm row)
        {
            row.FunctionId = 0;
            row.FunctionTitle = "";
        }

        /// <summary>
        /// Handles every combo box wired to it, dispatched by control name, and ignores events
        /// while ui_locked is set. A mode change sends the full RC state. A device change sends
        /// change-device with the input index and the chosen name, re-arms that input and updates
        /// its table visibility.
        /// </summary>
        private void combobox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (ui_locked == true) return;
            ComboBox comboBox = (ComboBox)sender;
            switch (comboBox.Name) {
                
                case "rc1_mode_field":
                case "rc2_mode_field":
                UpdateState();
                break;

                case "rc1_device_field":
                // String concatenation turns a null SelectedValue into an empty value2.
                NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"change-device\",\"value\":\"0\",\"value2\":\""+rc1_device_field.SelectedValue+"\"}");
                update_enabled[0] = true;
                CheckRCTableVisibility(0);
                break;
                case "rc2_device_field":
                NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"change-device\",\"value\":\"1\",\"value2\":\""+rc2_device_field.SelectedValue+"\"}");
                update_enabled[1] = true;
                CheckRCTableVisibility(1);
                break;
            }

            // Device pickers are re-evaluated after every event that gets past the lock, whichever
            // combo box raised it, using the same mode indexes as ParseConfig.
            if((rc1_mode_field.SelectedIndex == 1)||(rc1_mode_field.SelectedIndex == 7))
            {
                rc1_device_field.Visibility = Visibility.Visible;
            }
            else
            {
                rc1_device_field.Visibility = Visibility.Collapsed;
            }


            if((rc2_mode_field.SelectedIndex == 1) || (rc2_mode_field.SelectedIndex == 6))
            {
                rc2_device_field.Visibility = Visibility.Visible;
            }
            else
            {
                rc2_device_field.Visibility = Visibility.Collapsed;
            }
            
            
        }

        /// <summary>
        /// Sends the enabled flag and both mode strings in one updateconfig message. It then
        /// re-arms both inputs so fresh board values replace the editable columns, and updates
        /// table visibility. An index outside the mapped range sends an empty mode.
        /// </summary>
        private void UpdateState() {
            // IsChecked is a nullable bool, so only true gives "1"; false and null both give "0".
            string state_value = (enabled_field.IsChecked == true) ? "1" : "0";
            string rc1_mode_value = "";
            // Inverse of the RC1 mapping in ParseConfig; for example index 3 sends "pwm".
            switch (rc1_mode_field.SelectedIndex) {
                case 0:
                    rc1_mode_value = "";
                break;
                case 1:
                    rc1_mode_value = "joystick";
                break;
                case 2:
                    rc1_mode_value = "remotejoystick";
                break;
                case 3:
                    rc1_mode_value = "pwm";
                break;
                case 4:
                    rc1_mode_value = "ppm";
                break;
                case 5:
                    rc1_mode_value = "sbus";
                break;
                case 6:
                    rc1_mode_value = "crsf";
                break;
                case 7:
                    rc1_mode_value = "keys";
                break;
            }

            string rc2_mode_value = "";
            // Inverse of the RC2 mapping; index 3 here sends "ppm", not "pwm".
            switch (rc2_mode_field.SelectedIndex) {
                case 0:
                    rc2_mode_value = "";
                break;
                case 1:
                    rc2_mode_value = "joystick";
                break;
                case 2:
                    rc2_mode_value = "remotejoystick";
                break;
                case 3:
                    rc2_mode_value = "ppm";
                break;
                case 4:
                    rc2_mode_value = "sbus";
                break;
                case 5:
                    rc2_mode_value = "crsf";
                break;
                case 6:
                    rc2_mode_value = "keys";
                break;
            }

            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"rc\",\"value\":\""+state_value+"\",\"value2\":\""+rc1_mode_value+ "\",\"value3\":\""+rc2_mode_value+"\"}");
            update_enabled[0] = true;
            update_enabled[1] = true;
            CheckRCTableVisibility(0);
            CheckRCTableVisibility(1);
        }

        /// <summary>
        /// Copies one channel reply into Table1 (id 0) or Table2 (id 1). Value, Raw, Min, Center
        /// and Max are live readings and are written on every call; the editable columns are
        /// written only while update_enabled[id] is set. Reaching the end clears the flag, so one
        /// complete reply per re-arm loads the editable columns.
        /// </summary>
        private void FillRCValues(int id, RCChannel[] channels) {
            // Ids above 1 return without changing any flag.
            if (id > 1) return;
            if (id == 0) {
                for (int ch = 0; ch < RC_RAW_CHANNELS_COUNT / 2; ch++) {

                    // Stops the loop early if the table holds fewer than 32 rows.
                    if (ch > Table1.Count - 1) break;

                    // Reads channels[ch] for up to 32 rows without checking the array length, so a
                    // reply with fewer channels, or with a null ch, throws partway through; both
                    // callers wrap this in a catch, so rows already written stay updated and the
                    // catch clears update_enabled unless the reply had no channels at all.
                    Table1[ch].Value =        channels[ch].val;
                    Table1[ch].Raw =   channels[ch].raw;
                    Table1[ch].Min =    channels[ch].min;
                    Table1[ch].Center = channels[ch].c;
                    Table1[ch].Max =    channels[ch].max;
                    if (update_enabled[id] == true) {
                        Table1[ch].FunctionId = channels[ch].f;
                        // GetFuncTitle indexes rc_func_table by f, so an f outside the table
                        // throws and ends the fill at this row.
                        Table1[ch].FunctionTitle = GetFuncTitle(channels[ch].f);
                        Table1[ch].isInvChecked = (channels[ch].i == 1);
                        Table1[ch].Limit = channels[ch].l;
                        Table1[ch].isExpChecked = (channels[ch].e == 1);
                        Table1[ch].ExpValue = channels[ch].ev;
                        Table1[ch].Deadzone = channels[ch].d;
                    }
                }
            }
            // Same steps for RC2, writing into Table2.
            if (id == 1) {
                for (int ch = 0; ch < RC_RAW_CHANNELS_COUNT / 2; ch++) {

                    if (ch > Table2.Count - 1) break;

                    Table2[ch].Value =        channels[ch].val;
                    Table2[ch].Raw =   channels[ch].raw;
                    Table2[ch].Min =    channels[ch].min;
                    Table2[ch].Center = channels[ch].c;
                    Table2[ch].Max =    channels[ch].max;
                    if (update_enabled[id] == true) {
                        Table2[ch].FunctionId = channels[ch].f;
                        Table2[ch].FunctionTitle = GetFuncTitle(channels[ch].f);
                        Table2[ch].isInvChecked = (channels[ch].i == 1);
                        Table2[ch].Limit = channels[ch].l;
                        Table2[ch].isExpChecked = (channels[ch].e == 1);
                        Table2[ch].ExpValue = channels[ch].ev;
                        Table2[ch].Deadzone = channels[ch].d;
                    }
                }
            }
            update_enabled[id] = false;
        }

        /// <summary>
        /// Handles the tab's buttons by control name. Calibrate buttons start or finish min/max
        /// calibration by their CommandParameter, center buttons send set-center, save buttons send
        /// a table, and clear buttons reset a table locally. The port, UART and USB-button saves
        /// send their own settings.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            switch (button.Name) {
                case "rc1_calibrate_minmax_button":
                // CommandParameter "0" means the board last reported no calibration, so this
                // starts one; "1" finishes it. The button changes only when a later poll reply
                // reports the new state. The start request is sent before the message box opens,
                // and the box's result isn't read.
                if ((string)button.CommandParameter == "0")  {
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"calibrate-minmax\",\"value\":\"0\"}");
                    MessageBox.Show("Move RC1 all axis, triggers and sliders to the minimal and maximal positions. After that click \"finish calibration\" button", "Starting RC1 calibration", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                }
                else if ((string)button.CommandParameter == "1") {
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"finish-minmax\",\"value\":\"0\"}");
                }
                break;
                case "rc2_calibrate_minmax_button":
                if ((string)button.CommandParameter == "0")  {
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"calibrate-minmax\",\"value\":\"1\"}");
                    MessageBox.Show("Move RC2 all axis, triggers and sliders to the minimal and maximal positions. After that click \"finish calibration\" button", "Starting RC2 calibration", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                }
                else if ((string)button.CommandParameter == "1") {
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"finish-minmax\",\"value\":\"1\"}");
                }
                break;
                case "rc1_calibrate_center_button":
                    // Center calibration is a single request with no local state change.
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-center\",\"value\":\"0\"}");
                    
                break;
                case "rc2_calibrate_center_button":
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-center\",\"value\":\"1\"}");
                    
                break;
                case "rc1_save":
                    // Failures while building or sending are dropped. The input is re-armed either
                    // way, so the next reply shows what the board holds.
                    try{SendNewConfig(0);}catch {}
                    update_enabled[0] = true;

                break;
                case "rc2_save":
                    try{SendNewConfig(1);}catch {}
                    update_enabled[1] = true;
                break;

                // Zeros the reading and editable columns of RC1 locally and leaves Value alone.
                // The next poll writes the reading columns again, while the editable ones stay
                // cleared until the input is re-armed; the board isn't told until a save.
                case "rc1_clear":
                    for (int i = 0; i < Table1.Count; i++) {
                        Table1[i].Raw = 0;
                        Table1[i].Min = 0;
                        Table1[i].Center = 0;
                        Table1[i].Max = 0;
                        Table1[i].FunctionId = 0;
                        Table1[i].FunctionTitle = "";
                        Table1[i].isInvChecked = false;
                        Table1[i].isExpChecked = false;
                        Table1[i].ExpValue = 0;
                        Table1[i].Limit = 0;
                        Table1[i].Deadzone = 0;
                    }
                break;
                // Same local reset for Table2.
                case "rc2_clear":
                    for (int i = 0; i < Table1.Count; i++) {
                        Table2[i].Raw = 0;
                        Table2[i].Min = 0;
                        Table2[i].Center = 0;
                        Table2[i].Max = 0;
                        Table2[i].FunctionId = 0;
                        Table2[i].FunctionTitle = "";
                        Table2[i].isInvChecked = false;
                        Table2[i].isExpChecked = false;
                        Table2[i].ExpValue = 0;
                        Table2[i].Limit = 0;
                        Table2[i].Deadzone = 0;
                    }
                break;

                // Any exception from building or sending is shown through Log.Show instead of
                // leaving the click handler.
                case "usb_buttons_save":
                    try{
                        SendUsbButtonConfig();
                    }catch(Exception ex){
                        Log.Show(ex.Message);
                    }
                break;
                case "sbus_save":
                    sbus_save_status.Text = "";
                    // SelectedValue is null when nothing is selected, and an empty device is then
                    // sent. "Saved" is shown once the string is sent and does not
                    // confirm anything from the board.
                    string rc1_sbus_device = rc1_sbus_dev_list.SelectedValue?.ToString() ?? "";
                    string rc2_sbus_device = rc2_sbus_dev_list.SelectedValue?.ToString() ?? "";
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-sbus-config\",\"value\":\"\",\"value2\":\""+rc1_sbus_device+"\",\"value3\":\""+rc2_sbus_device+"\"}");
                    sbus_save_status.Text = "Saved";
                    
                break;

                case "crsf_save":
                    crsf_save_status.Text = "";
                    string rc1_crsf_device = rc1_crsf_dev_list.SelectedValue?.ToString() ?? "";
                    string rc2_crsf_device = rc2_crsf_dev_list.SelectedValue?.ToString() ?? "";
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-crsf-config\",\"value\":\"\",\"value2\":\""+rc1_crsf_device+"\",\"value3\":\""+rc2_crsf_device+"\"}");
                    crsf_save_status.Text = "Saved";
                    
                break;

                // Each UART box becomes "1" or "0" in value2 to value5, in the order UART2, UART3,
                // UART4, UART5.
                case "uart_save":
                    uart_save_status.Text = "";
                    string param1 = (uart2_option.IsChecked == true)? "1" : "0";
                    string param2 = (uart3_option.IsChecked == true)? "1" : "0";
                    string param3 = (uart4_option.IsChecked == true)? "1" : "0";
                    string param4 = (uart5_option.IsChecked == true)? "1" : "0";
                    NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-uart-config\",\"value\":\"\",\"value2\":\""+param1+"\",\"value3\":\""+param2+"\",\"value4\":\""+param3+"\",\"value5\":\""+param4+"\"}");
                    uart_save_status.Text = "Saved. Need to reboot to apply the changes.";
                    
                break;

                // Closes the picker without changing any row.
                case "close_button":{
                    HideRcFunctionsWindow();
                }break;
            }
        }

        /// <summary>
        /// Sends one input's whole table in a set-config message, together with its mode and
        /// device. Returns false only for an id other than 0 or 1, before anything is sent;
        /// otherwise it sends, re-arms both inputs and returns true.
        /// </summary>
        private bool SendNewConfig(int id) {
            ObservableCollection<RowVm> pcConfig = new ObservableCollection<RowVm>();
            switch (id) {
                case 0: pcConfig = Table1; break;
                case 1: pcConfig = Table2; break;
                default: return false;
            }

            // Each row becomes a JSON object keyed ch, min, max, c, i, d, e, ev, l and f. ch is
            // the 1-based RowIndex, and i and e are 1 or 0 from the check boxes. A comma comes
            // before every row but the first. ExpValue is written with three decimals through
            // Status.nfi, so 0.5 becomes 0.500 in that number format.
            string rows = "[";
            int index = 0;
            for (int i = 0; i < pcConfig.Count; i++) {
                
                if(index > 0)rows+=",";
                rows += "{\"ch\":" + pcConfig[i].RowIndex
                      + ",\"min\":"  + pcConfig[i].Min
                      + ",\"max\":"  + pcConfig[i].Max
                      + ",\"c\":" + pcConfig[i].Center
                      + ",\"i\":" + (pcConfig[i].isInvChecked ? 1 : 0)
                      + ",\"d\":" + pcConfig[i].Deadzone
                      + ",\"e\":" + (pcConfig[i].isExpChecked ? 1 : 0)
                      + ",\"ev\":" + pcConfig[i].ExpValue.ToString("F3",Status.nfi)
                      + ",\"l\":" + pcConfig[i].Limit
                      + ",\"f\":" + pcConfig[i].FunctionId
                      + "}";

                      index++;
            }
            rows += "]";
            // The array is sent as the string value of value2, so its quotes are escaped:
            // {"ch":1,... becomes {\"ch\":1,... inside the outer message.
            rows = rows.Replace("\"", "\\\"");
            // Mode and device are read for the chosen input only, with the same per-input index
            // maps as UpdateState. A missing device selection throws into the catch and sends an
            // empty value4.
            string rc_mode_value = "";
            string rc_device_value = "";
            if(id == 0)
            {
                switch (rc1_mode_field.SelectedIndex) {
                    case 0:
                        rc_mode_value = "";
                    break;
                    case 1:
                        rc_mode_value = "joystick";
                    break;
                    case 2:
                        rc_mode_value = "remotejoystick";
                    break;
                    case 3:
                        rc_mode_value = "pwm";
                    break;
                    case 4:
                        rc_mode_value = "ppm";
                    break;
                    case 5:
                        rc_mode_value = "sbus";
                    break;
                    case 6:
                        rc_mode_value = "crsf";
                    break;
                    case 7:
                        rc_mode_value = "keys";
                    break;
                }

                try
                {
                    rc_device_value = rc1_device_field.SelectedValue.ToString();
                }catch{
                    rc_device_value = "";
                }
            }
            if(id == 1)
            {
                switch (rc2_mode_field.SelectedIndex) {
                    case 0:
                        rc_mode_value = "";
                    break;
                    case 1:
                        rc_mode_value = "joystick";
                    break;
                    case 2:
                        rc_mode_value = "remotejoystick";
                    break;
                    case 3:
                        rc_mode_value = "ppm";
                    break;
                    case 4:
                        rc_mode_value = "sbus";
                    break;
                    case 5:
                        rc_mode_value = "crsf";
                    break;
                    case 6:
                        rc_mode_value = "keys";
                    break;
                }

                try
                {
                    rc_device_value = rc2_device_field.SelectedValue.ToString();
                }catch{
                    rc_device_value = "";
                }
            }
            // value carries the input id, 0 or 1, next to the escaped rows, mode and device.
            NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-config\",\"value\":\"" + id + "\",\"value2\":\"" + rows + "\",\"value3\":\"" + rc_mode_value + "\",\"value4\":\"" + rc_device_value + "\"}");
            update_enabled[0] = true;
            update_enabled[1] = true;

            return true;
        }

        private void tab_GotFocus(object sender, RoutedEventArgs e) { }

        private void tab_LostFocus(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Takes over wheel scrolling for a ListView. The inner ScrollViewer moves one line up for
        /// a positive Delta and one line down otherwise, whatever the wheel amount. Marking the
        /// event handled stops the default scroll and the bubbling MouseWheel event from reaching
        /// outer scroll areas.
        /// </summary>
        private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
           ScrollViewer sv = FindVisualChild<ScrollViewer>((ListView)sender);
            if(sv == null) return;
           // Lines moved per event. With 1 the extra loop below does nothing, and a larger count
           // adds count-1 more lines in the same direction.
           int count = 1;

           if (e.Delta > 0){
               sv.LineUp();
           }
           else {
               sv.LineDown();
           }
           for (int i = 1; i < count; i++){
               if (e.Delta > 0){
                   sv.LineUp();
               }
               else{
                   sv.LineDown();
               }
           }

           e.Handled = true;
        }

        /// <summary>
        /// Depth-first search that tests each child before descending into it and returns the first
        /// match, or null when there is none.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;

                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }
        
        /// <summary>
        /// Sends the 16 USB-button rows from usb_buttons_list as a JSON array. The ItemsSource is
        /// the List built in ParseConfig, so before any config is parsed it is null and nothing is
        /// sent.
        /// </summary>
        private void SendUsbButtonConfig() {
            var items = (List<UsbButtonsListItem>)usb_buttons_list.ItemsSource;
            if (items == null) return;

            string rows = "[";

            for(int i=0; i<items.Count; i++)
            {
                var item = items[i];  
                if(i > 0)
                {
                    rows += ",";
                }

                // Quotes in action strings are escaped and null actions become empty, so say "hi"
                // becomes say \"hi\"; en is "1" only when Enabled is 1.
                string row = "{";
                row+= "\"en\":\""+((item.Enabled==1)?"1":"0")+"\",";
                row += "\"s1\":\"" + (item.OnPressed?.Replace("\"", "\\\"") ?? "") + "\",";
                row += "\"s2\":\"" + (item.OnReleased?.Replace("\"", "\\\"") ?? "") + "\",";
                row += "\"s3\":\"" + (item.OnTriggered?.Replace("\"", "\\\"") ?? "") + "\",";
                row += "\"s4\":\"" + (item.OnUntriggered?.Replace("\"", "\\\"") ?? "") + "\"";
                row += "}";

                rows += row;
            }
            rows+="]";
            // The finished array is also logged through Log.Show before it is sent.
            Log.Show(rows);

            // Unlike set-config, the array goes in as raw JSON under arr rather than as an escaped
            // string.
            NetworkHelper.SendString("{\"cmd\":\"rc\",\"param\":\"set-button-config\",\"value\":\"\",\"value2\":\"\",\"arr\":"+rows+"}");

        }

        /// <summary>
        /// Opens the function picker for one channel. Every Button under buttons_container gets its
        /// title from its ident; the current function turns green and is brought into view, and the
        /// rest turn orange. Buttons whose id isn't in available_functions are collapsed, groups
        /// left with no visible button are hidden, and the target is stored for
        /// FunctionButton_Click.
        /// </summary>
        private void ShowRcFunctionsWindow(int rc_id, int channel, int current_func_id)
        {
            string rc_ident = "";
            switch(rc_id)
            {
                case 0:
                    rc_ident = "RC1";
                break;

                case 1:
                    rc_ident = "RC2";
                break;
            }

            // Ids other than 0 and 1 leave the picker closed and the stored target unchanged.
            if(rc_ident == "")return;

            rc_functions_window.Visibility = Visibility.Visible;
            rc_window_title.Text = "Change function for "+rc_ident+ " channel "+ channel;
            
            string current_func = GetFuncIdent(current_func_id);
            

            foreach (var btn in FindVisualChildren<Button>(buttons_container))
            {
                // A button whose CommandParameter isn't a table ident gets an empty title and id
                // 0, so it shows only when 0 is allowed or no filter is set.
                string ident = btn.CommandParameter as string;
                string title = GetFuncTitleByIdent(ident);
                int func_id = GetFuncIdByIdent(ident);
                
                btn.Content = title;
                if(ident == current_func)
                {
                    btn.Background = Brushes.Green;
                    btn.BringIntoView();
                }else btn.Background = Brushes.Orange;

                if(available_functions != null)
                {

                    if(available_functions.Contains(func_id))
                    {
                        btn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btn.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btn.Visibility = Visibility.Visible;
                }

            }
            // Runs after the loop so each group's visibility reflects the filter just applied.
            UpdateButtonsBlocksVisibility();
                
            // The target is stored only after the picker is prepared; FunctionButton_Click uses it
            // on the next choice.
            set_rc_id = rc_id;
            set_rc_channel = channel;
        }

        private void HideRcFunctionsWindow()
        {
            rc_functions_window.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Function ids index rc_func_table directly, so 2 gives Pan; an id below 0 or past the
        /// last entry throws IndexOutOfRangeException.
        /// </summary>
        private string GetFuncTitle(int id)
        {
            return rc_func_table[id].Title;
        }

        /// <summary>
        /// Returns the ident at that id, which the picker compares with each button's
        /// CommandParameter to find the current function.
        /// </summary>
        private string GetFuncIdent(int id)
        {
            return rc_func_table[id].Ident;
        }

        /// <summary>
        /// Linear lookup by ident; returns the empty string for an unknown ident.
        /// </summary>
        private string GetFuncTitleByIdent(string ident)
        {
            for(int i=0; i< rc_func_table.Length; i++)
            {
                if(rc_func_table[i].Ident == ident)
                {
                    return rc_func_table[i].Title;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the table index for an ident, which is the function id. An unknown ident gives
        /// 0, the None entry, so choosing such a button clears the row's function.
        /// </summary>
        private int GetFuncIdByIdent(string ident)
        {
            for(int i=0; i< rc_func_table.Length; i++)
            {
                if(rc_func_table[i].Ident == ident)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Lazily yields every descendant of type T in depth-first pre-order, including matches
        /// nested inside other matches; a null parent yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                foreach (var nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// Applies the picked function to the stored target row, then closes the picker.
        /// set_rc_channel is the 1-based RowIndex, so channel 5 writes Table1[4] or Table2[4]. An
        /// out-of-range index, as when no row was chosen and the channel is still 0, throws into
        /// the catch, and only the close happens. The change stays local until the input is saved.
        /// </summary>
        private void FunctionButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;

            string ident = btn.CommandParameter as string;
            int func_id = GetFuncIdByIdent(ident);

            try
            {
            switch(set_rc_id)
            {
                case 0:
                    Table1[set_rc_channel-1].FunctionId = func_id;
                    Table1[set_rc_channel-1].FunctionTitle = GetFuncTitle(func_id);
                break;

                case 1:
                    Table2[set_rc_channel-1].FunctionId = func_id;
                    Table2[set_rc_channel-1].FunctionTitle = GetFuncTitle(func_id);
                break;
            }
            }
            catch{}

            HideRcFunctionsWindow();
        }

        /// <summary>
        /// Looks only at the direct StackPanel children of buttons_container and collapses each one
        /// that has no Visible button below it, so empty function groups disappear from the picker.
        /// </summary>
        private void UpdateButtonsBlocksVisibility()
        {
            foreach (var child in buttons_container.Children)
            {
                if (child is StackPanel sp)
                {
                    bool hasVisibleButton =
                        FindVisualChildren<Button>(sp)
                            .Any(b => b.Visibility == Visibility.Visible);

                    sp.Visibility = hasVisibleButton
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }
    }

}
