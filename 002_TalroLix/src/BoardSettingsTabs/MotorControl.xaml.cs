/*
 * Edits servo channel settings and sends them to the board as a config update. ParseConfig turns
 * the received JSON into checkbox, combo and ServoChannelItem rows bound to channels_list,
 * Button_Click resets one row to default pulse values, and Save writes the rows back into the same
 * "gpio,min,center,max,inverse;" text and sends it through NetworkHelper. servoChannelItemsList is
 * the state shared by all three. Because it is a plain List, each change is shown by clearing and
 * resetting channels_list.ItemsSource.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json;
using WinForms = System.Windows.Forms;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// The list field packs every channel as "gpio,min,center,max,inverse", with a ';' after each
    /// channel.
    /// </summary>
    public class ConfigServoControl
    {
        public int enabled;
        public int joystick_type;
        public string list;
    }

    /// <summary>
    /// Number is the channel's 1-based position in the packed list, and GpioIndex is Gpio's
    /// position in gpioList, or -1 when Gpio is not in gpioList.
    /// </summary>
    public class ServoChannelItem
    {
        public int Number { get; set; }
        public int Gpio { get; set; }
        public int GpioIndex { get; set; }
        public int Min { get; set; }
        public int Center { get; set; }
        public int Max { get; set; }
        public bool Inverse { get; set; }
    }
    /// <summary>
    /// MotorControl.xaml 的交互逻辑
    /// </summary>
    public partial class MotorControl : UserControl
    {
        /// <summary>
        /// Save maps a row's GpioIndex back through this list, so index 0 writes GPIO 0 and index 2
        /// writes GPIO 27.
        /// </summary>
        List<int> gpioList = new List<int>() { 0, 17, 27, 22, 23, 18, 24, 4, 25 };

        private BoxSettings owner;
        private bool loaded = false;
        private List<ServoChannelItem> servoChannelItemsList;

        public MotorControl(BoxSettings owner)
        {
            this.owner = owner;

            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded again when the control re-enters the visual tree, and the flag
            // keeps later events from wiping the rows.
            if (loaded) return;
            loaded = true;

            servoChannelItemsList = new List<ServoChannelItem>();

            channels_list.ItemsSource = null;
            channels_list.ItemsSource = servoChannelItemsList;
        }

        /// <summary>
        /// Init only clears the save status; it does not reload or reset the channel rows.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";
        }

        public void ParseConfig(string json_string)
        {
            ConfigServoControl cfg;

            try
            {
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                jsonSettings.MissingMemberHandling = MissingMemberHandling.Ignore;

                cfg = JsonConvert.DeserializeObject<ConfigServoControl>(json_string, jsonSettings);
            }
            catch (Exception ex)
            {
                // Unparseable JSON leaves the current checkbox, combo and rows untouched.
                return;
            }

            enabled_field.IsChecked = (cfg.enabled == 1);
            // joystick_type is used directly as the combo's item index.
            joystick_type_combo.SelectedIndex = cfg.joystick_type;

            servoChannelItemsList = new List<ServoChannelItem>();

            try
            {
                // An example traced: "17,500,1500,2500,0;;27,600,1400,2400,1;" gives four pieces.
                // The empty ones are skipped, but the index still advances, so the rows get
                // Numbers 1 and 3 and GpioIndex 1 and 2.
                string[] items = cfg.list.Split(';');
                
                for (int itemIndex = 0; itemIndex < items.Length; itemIndex++) 
                {
                    if (!String.IsNullOrEmpty(items[itemIndex]))
                    {
                        ServoChannelItem channel = new ServoChannelItem();
                        channel.Number = itemIndex + 1;

                        string[] values = items[itemIndex].Split(',');

                        for (int valueIndex = 0;  valueIndex < values.Length; valueIndex ++)
                        {
                            // A value that is not numeric or is outside Int16 range fails only its
                            // own field, which stays 0, while the remaining values are still read.
                            try
                            {
                                switch (valueIndex)
                                {
                                    case 0:
                                        channel.Gpio = Convert.ToInt16(values[valueIndex]);
                                        channel.GpioIndex = gpioList.IndexOf(channel.Gpio);
                                        break;
                                    case 1:
                                        channel.Min = Convert.ToInt16(values[valueIndex]);
                                        break;
                                    case 2:
                                        channel.Center = Convert.ToInt16(values[valueIndex]);
                                        break;
                                    case 3:
                                        channel.Max = Convert.ToInt16(values[valueIndex]);
                                        break;
                                    case 4:
                                        // Only the exact text "1" sets Inverse, so "true" or " 1"
                                        // read as false.
                                        channel.Inverse = values[valueIndex] == "1";
                                        break;
                                    default:
                                        break;
                                }
                            }
                            catch
                            {
                            }
                        }

                        servoChannelItemsList.Add(channel);
                    }
                }
            }
            catch
            {
            }

            // If list was null, Split throws at once and an empty row list is still bound here.
            channels_list.ItemsSource = null;
            channels_list.ItemsSource = servoChannelItemsList;

        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView b2 = (ListView)sender;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;

            // CommandParameter carries the 1-based channel Number, so "3" selects
            // servoChannelItemsList[2]. A missing or invalid parameter leaves -1, and the list is
            // only refreshed.
            if (btn.Name == "button_default")
            {
                int number = -1;

                try
                {
                    number = Convert.ToInt16(btn.CommandParameter.ToString()) - 1;
                }
                catch
                {
                }

                if (number >= 0)
                {
                    // The defaults are 500, 1500 and 2500 for Min, Center and Max, with Inverse
                    // cleared.
                    servoChannelItemsList[number].Min = 500;
                    servoChannelItemsList[number].Center = 1500;
                    servoChannelItemsList[number].Max = 2500;
                    servoChannelItemsList[number].Inverse = false;
                }

                channels_list.ItemsSource = null;
                channels_list.ItemsSource = servoChannelItemsList;
            }
        }

        private void Save()
        {
            string enabled = (enabled_field.IsChecked.Value) ? "1" : "0";

            int joystickType = joystick_type_combo.SelectedIndex;

            // SelectedIndex is -1 when nothing is chosen, and that is sent as type 0.
            if (joystickType < 0) joystickType = 0;

            string list = "";

            // Rows are written in display order and Number is not written, so gaps left by skipped
            // empty entries are not kept. A row with GpioIndex 2, 600, 1400, 2400 and Inverse set
            // becomes "27,600,1400,2400,1;".
            foreach (ServoChannelItem item in channels_list.Items)
            {
                int gpio = 0;
                if (item.GpioIndex < 0) gpio = 0;
                if (item.GpioIndex >= 0) gpio = gpioList[item.GpioIndex];

                list += gpio.ToString() + "," + item.Min.ToString() + "," + item.Center.ToString() + "," + item.Max.ToString() + "," + (item.Inverse ? "1" : "0") +";";
            }

            // The JSON text is built by concatenation: value2 carries the enabled flag, value3 the
            // packed channel list, value4 the joystick type and value5 an empty string.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"servocontrol\",\"value\":\"params\"," +
                    "\"value2\":\"" + enabled + "\"" +
                    ",\"value3\":\"" + list + "\"" +
                    ",\"value4\":\" " + joystickType.ToString() + "\"" +
                    ",\"value5\":\"" + "" + "\"" +
                    "}");

            save_status.Content = "changes sent";

            owner.SelectMenu(owner.menu15, "");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
    }
}
