/*
 * Edits a list of camera movement steps and sends it to the board. ParseConfig turns the JSON
 * config into checkbox states and a list of MovementItem rows: the list string is split on ';'
 * into entries and each entry on ',' into up to nine positional fields. The add, insert and update
 * buttons fill rows from the current Status readings. The delete button removes rows matched by
 * their Number. Save writes the list back in the same comma/semicolon format inside an
 * updateconfig command. movementItemsList is the shared state, and after each change to it the
 * ListView's ItemsSource is reset to null and reassigned so the view rebinds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Interaction logic for AutoMovement.xaml
    /// </summary>
    public partial class AutoMovement : UserControl
    {
        private BoxSettings owner;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so this flag lets
        /// Grid_Loaded reset the list only the first time.
        /// </summary>
        private bool loaded = false;


        /// <summary>
        /// This is the backing list for movement_list. It is a plain List and raises no change
        /// notifications, which is why every edit is followed by an ItemsSource reset.
        /// </summary>
        private List<MovementItem> movementItemsList;


        public AutoMovement(BoxSettings owner)
        {
            this.owner = owner;
            this.InitializeComponent();
        }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;

            loaded = true;


            // With no row selected yet there is nothing to insert after; List_SelectionChanged
            // shows the button once a row is selected.
            button_insert.Visibility = Visibility.Hidden;


            movementItemsList = new List<MovementItem>();
            movement_list.ItemsSource = null;
            movement_list.ItemsSource = movementItemsList;
        }


        public void Init(string tab)
        {
            save_status.Content = "";
        }


        public void ParseConfig(string json_string)
        {
            ConfigAutoMovement config;

            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                config = JsonConvert.DeserializeObject<ConfigAutoMovement>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            enabled_field.IsChecked = (config.enabled == 1);
            photo_enabled_field.IsChecked = (config.photo == 1);
            smoothmode_enabled.IsChecked = (config.smooth == 1);
            // If applying the stored speed index throws, the combo box falls back to its first
            // entry.
            try { smooth_speed_field.SelectedIndex = config.smooth_speed; } catch { smooth_speed_field.SelectedIndex = 0; }

            // A new list replaces the old one, so parsing a config discards any unsaved local
            // rows.
            movementItemsList = new List<MovementItem>();
            try
            {
                // Input like "10.0,-5.0,0.0,1.0,0.0,0.50,0.50,0,2,;" yields one row. The trailing
                // ';' leaves an empty segment that the check below skips, and the trailing ','
                // yields a tenth empty field that no switch case uses.
                string[] vals = config.list.Split(';');

                for (int n = 0; n < vals.Length; n++)
                {
                    if (vals[n] != "")
                    {
                        MovementItem item = new MovementItem();

                        string[] items = vals[n].Split(',');
                        for (int i = 0; i < items.Length; i++)
                        {
                            // Fields are positional: Pan, Tilt, Roll, Zoom, EV, AFx, AFy, MF,
                            // Delay. An entry with fewer than nine fields leaves the remaining
                            // properties null.
                            switch (i)
                            {
                                case 0:
                                    item.Pan = items[i];
                                    break;
                                case 1:
                                    item.Tilt = items[i];
                                    break;
                                case 2:
                                    item.Roll = items[i];
                                    break;
                                case 3:
                                    item.Zoom = items[i];
                                    break;
                                case 4:
                                    item.EV = items[i];
                                    break;
                                case 5:
                                    item.AFx = items[i];
                                    break;
                                case 6:
                                    item.AFy = items[i];
                                    break;
                                case 7:
                                    item.MF = items[i];
                                    break;
                                case 8:
                                    item.Delay = items[i];
                                    break;
                            }
                        }
                        movementItemsList.Add(item);
                    }
                }
            } catch { }

            // Rows are numbered only after the whole list is built, so Number always matches the
            // 1-based position at load time.
            EnumeratePositions();

            movement_list.ItemsSource = null;
            movement_list.ItemsSource = movementItemsList;
        }


        private void Save()
        {
            string command_enable = enabled_field.IsChecked.Value ? "1" : "0";
            string command_smooth = smoothmode_enabled.IsChecked.Value ? "1" : "0";
            string command_photo = photo_enabled_field.IsChecked.Value ? "1" : "0";
            // SelectedIndex is -1 when nothing is chosen, and that value is sent as speed 0.
            int command_speed = smooth_speed_field.SelectedIndex; if (command_speed < 0) command_speed = 0;

            string command_list = "";
            for (int i = 0; i < movementItemsList.Count; i++)
            {
                // Each row writes all nine fields, each followed by ',', and ends with ';', which
                // matches what ParseConfig splits. For example, two rows become "a,…,0,;b,…,0,;".
                command_list = command_list + movementItemsList[i].Pan + "," +
                    movementItemsList[i].Tilt + "," +
                    movementItemsList[i].Roll + "," +
                    movementItemsList[i].Zoom + "," +
                    movementItemsList[i].EV + "," +
                    movementItemsList[i].AFx + "," +
                    movementItemsList[i].AFy + "," +
                    movementItemsList[i].MF + "," +
                    movementItemsList[i].Delay + ",;";
            }

            // The protocol fields are ordered enable, list, smooth, speed, photo, which differs
            // from the order of the UI fields above.
            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"params\",\"value2\":\"" + command_enable + "\",\"value3\":\"" + command_list + "\",\"value4\":\"" + command_smooth + "\",\"value5\":\"" + command_speed.ToString() + "\",\"value6\":\"" + command_photo + "\"}");

            save_status.Content = "changes sent";
            owner.SelectMenu(owner.menu13, "");
        }


        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            switch (button.Name)
            {
                case "button_add":
                    {
                        // Using the count as the position appends the new row at the end.
                        int position = movementItemsList.Count;
                        AddItem(position);
                    }
                    break;

                case "button_insert":
                    {
                        // The new row goes just after the selected one: a selection at index 2
                        // inserts at index 3.
                        int index = movement_list.SelectedIndex + 1;
                        try
                        {
                            if (index > -1)
                            {
                                AddItem(index);
                            }
                        } catch {
                        }
                    }
                    break;

                case "button_item_update":
                    {
                        // The row's CommandParameter is compared with each item's Number to find
                        // the row that was clicked. If several items match, the last one wins.
                        string number = button.CommandParameter.ToString();
                        int index = -1;
                        for (int n = 0; n < movementItemsList.Count; n++)
                        {
                            if (movementItemsList[n].Number == number)
                            {
                                index = n;
                            }
                        }

                        if (index > -1)
                        {
                            // UpdateItem changes properties in place, and MovementItem has no
                            // change notification, so the rebind below is needed for the new
                            // values to appear.
                            UpdateItem(index);

                            movement_list.ItemsSource = null;
                            movement_list.ItemsSource = movementItemsList;
                        }
                    }
                    break;

                case "button_item_delete":
                    {
                        string number = button.CommandParameter.ToString();
                        // Every row whose Number matches is removed, and the remaining rows keep
                        // their old Number values.
                        for (int n = 0; n < movementItemsList.Count; n++)
                        {
                            if (movementItemsList[n].Number == number)
                            {
                                movementItemsList.RemoveAt(n);
                            }
                        }

                        movement_list.ItemsSource = null;
                        movement_list.ItemsSource = movementItemsList;
                    }
                    break;

                case "button_item_move":
                    {
                        string number = button.CommandParameter.ToString();
                        int index = -1;
                        for (int n = 0; n < movementItemsList.Count; n++)
                        {
                            if (movementItemsList[n].Number == number)
                            {
                                index = n;
                            }
                        }

                        if (index > -1)
                        {
                            // A "move" command is sent with the zero-based index of the matched
                            // row. The local list is not changed.
                            NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"" + index.ToString() + "\",\"value3\":\"\"}");
                        }
                    }
                    break;

            }
        }


        /// <summary>
        /// The new row captures the current Status readings. Pan, tilt, roll, zoom and EV use one
        /// decimal (12.345 becomes "12.3"). AFx and AFy use "F", which takes its digit count from
        /// Status.nfi's NumberDecimalDigits. MF is rounded to a whole number. Delay starts at "0".
        /// </summary>
        private void AddItem(int position)
        {
            MovementItem item = new MovementItem();
            item.Pan = Status.current_pan.ToString("F1", Status.nfi);
            item.Tilt = Status.current_tilt.ToString("F1", Status.nfi);
            item.Roll = Status.current_dutch.ToString("F1", Status.nfi);
            item.Zoom = Status.current_zoom.ToString("F1", Status.nfi);
            item.EV = Status.current_ev.ToString("F1", Status.nfi);
            item.AFx = Status.current_afx.ToString("F", Status.nfi);
            item.AFy = Status.current_afy.ToString("F", Status.nfi);
            item.MF = Status.current_mf.ToString("F0", Status.nfi);
            item.Delay = "0";

            movementItemsList.Insert(position, item);
            EnumeratePositions();
            movement_list.ItemsSource = null;
            movement_list.ItemsSource = movementItemsList;

            // Selecting the new row raises SelectionChanged, which makes the insert button
            // visible.
            movement_list.SelectedIndex = position;
        }


        /// <summary>
        /// Unlike AddItem, this maps AFx or AFy of exactly 0.5 to "0" and MF of -1.0 to "0". It
        /// also resets Delay to "0", overwriting any delay loaded for the row. The caller must
        /// rebind the list afterwards.
        /// </summary>
        private void UpdateItem(int index)
        {
            movementItemsList[index].Pan = Status.current_pan.ToString("F1", Status.nfi);
            movementItemsList[index].Tilt = Status.current_tilt.ToString("F1", Status.nfi);
            movementItemsList[index].Roll = Status.current_dutch.ToString("F1", Status.nfi);
            movementItemsList[index].Zoom = Status.current_zoom.ToString("F1", Status.nfi);
            movementItemsList[index].EV = Status.current_ev.ToString("F1", Status.nfi);
            movementItemsList[index].AFx = (Status.current_afx == 0.5) ? "0" : Status.current_afx.ToString("F", Status.nfi);
            movementItemsList[index].AFy = (Status.current_afy == 0.5) ? "0" : Status.current_afy.ToString("F", Status.nfi);
            movementItemsList[index].MF = (Status.current_mf == -1.0) ? "0" : Status.current_mf.ToString("F0", Status.nfi);
            movementItemsList[index].Delay = "0";
        }


        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView listView = (ListView)sender;

            if (listView.SelectedIndex == -1)
            {
                button_insert.Visibility = Visibility.Hidden;
            } else
            {
                button_insert.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Assigns 1-based position strings to each row. The row buttons rely on these values to
        /// identify a row.
        /// </summary>
        private void EnumeratePositions()
        {
            for (int n = 0; n < movementItemsList.Count; n++)
            {
                movementItemsList[n].Number = (n + 1).ToString();
            }
        }


        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
        /// finishes, so this method can be called from a non-UI thread. The zero-based index and
        /// nearest values are shown 1-based: index 0 with total 5 shows "1 / 5". When total is 0,
        /// only current_state_field is cleared and nearest_field keeps its last text.
        /// </summary>
        public void ShowCurrentState(byte index, byte total, byte nearest)
        {
            Application.Current.Dispatcher.Invoke(() => 
            { 
                if (total > 0)
                {
                    current_state_field.Text = (index + 1).ToString() + " / " + total.ToString();
                    nearest_field.Text = (nearest + 1).ToString();
                } else
                {
                    current_state_field.Text = "";
                }
            });
        }


        private void Smoothmode_enabled_Click(object sender, RoutedEventArgs e)
        {

        }
    }


    /// <summary>
    /// Mirrors the JSON config: fields bind by name, and the three flags count as on only when they
    /// equal 1.
    /// </summary>
    public class ConfigAutoMovement
    {
        public int enabled;
        public int photo;
        public int smooth;
        public int smooth_speed;

        public string list;
    }


    /// <summary>
    /// All values are strings, so values parsed from the config and from Status pass through to
    /// Save without numeric validation.
    /// </summary>
    public class MovementItem
    {
        public string Number { get; set; }
        public string Pan { get; set; }
        public string Tilt { get; set; }
        public string Roll { get; set; }
        public string Zoom { get; set; }
        public string EV { get; set; }
        public string AFx { get; set; }
        public string AFy { get; set; }
        public string MF { get; set; }
        public string Delay { get; set; }
    }
}
