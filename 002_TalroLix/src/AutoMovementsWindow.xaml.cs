/*
 * Turns user actions on the automovement window's buttons, checkboxes and combo boxes into JSON
 * updateconfig commands with param automovement, sent through NetworkHelper.
 * ShowAutoMovementStatus writes incoming status into the same controls. UI_locked stays true while
 * it does so, so the change events those writes raise send nothing back. UI_locked also starts
 * true, so nothing is sent before the first status arrives. Closing is cancelled unless
 * allowClosing is set, the grid drags the window, its position is stored in Status, and key events
 * are forwarded to the overlay.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TalroLix
{
    /// <summary>
    /// Логика взаимодействия для AutoMovementsWindow.xaml
    /// </summary>
    public partial class AutoMovementsWindow : Window
    {
        bool loaded = false;
        /// <summary>
        /// Window_Closing cancels every close request until this is set to true.
        /// </summary>
        public bool allowClosing = false;

        bool UI_locked = true;

        public AutoMovementsWindow()
        {
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
        }
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!allowClosing)
            {
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Hover highlight: full opacity while the mouse is over the icon, 0.5 once it leaves.
        /// </summary>
        private void WindowButtonIcon_MouseMove(object sender, MouseEventArgs e)
        {
            Image button = (Image)sender;

            button.Opacity = 1;
        }
        private void WindowButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            Image button = (Image)sender;

            button.Opacity = 0.5;
        }

        private void PanelIconClicked(object sender, MouseButtonEventArgs e)
        {
            string button_name = ((Image)sender).Name;
            switch (button_name)
            {
                case "stickbuttonIcon":

                    break;
                case "minimizebuttonIcon":
                    this.WindowState = WindowState.Minimized;
                    break;
                // The first argument is true only when no box settings window exists yet; both
                // calls pass menu13.
                case "settingsIcon":
                    if (Status.overlay.boxSettingsWindow != null)
                    {
                        Status.overlay.ShowBoxSettingsWindow(false, "menu13", "");
                    }
                    else
                    {
                        Status.overlay.ShowBoxSettingsWindow(true, "menu13", "");
                    }
                    
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Dragging with the left button held moves the window, and Window_LocationChanged then
        /// records the new Top and Left in Status.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Status.bt_gimbal_window_top = this.Top;
            Status.bt_gimbal_window_left = this.Left;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            Status.overlay.Window_Key(sender, e);
        }

        private void btn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string button_name = ((Button)sender).Name;
            
        }

        private void btn_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string button_name = ((Button)sender).Name;
            
        }

        /// <summary>
        /// Each button sends one fixed command: movenext, moveprev, or store with value2 set to -1.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string button_name = ((Button)sender).Name;

            switch (button_name)
            {
                case "set_next_button":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"movenext\",\"value2\":\"\",\"value3\":\"\"}");
                    break;
                case "set_prev_button":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"moveprev\",\"value2\":\"\",\"value3\":\"\"}");
                    break;
                case "update_position_button":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"store\",\"value2\":\"-1\",\"value3\":\"\"}");
                    break;
            }
        }

        /// <summary>
        /// value2 carries the new checked state as 1 or 0.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (UI_locked) return;

            CheckBox cb = (CheckBox)sender;
            string cb_name = cb.Name;

            switch (cb_name)
            {
                case "set_auto_checkbox":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"setstate\",\"value2\":\"" + (cb.IsChecked.Value ? 1 : 0).ToString() + "\",\"value3\":\"\"}");
                    break;
                case "set_smooth_checkbox":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"setsmooth\",\"value2\":\"" + (cb.IsChecked.Value ? 1 : 0).ToString() + "\",\"value3\":\"\"}");
                    break;
                case "set_photo_checkbox":
                    NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"setphoto\",\"value2\":\"" + (cb.IsChecked.Value ? 1 : 0).ToString() + "\",\"value3\":\"\"}");
                    break;

            }
        }

        /// <summary>
        /// Sends the selected zero-based index as value2, with move for presets and setsmoothspeed
        /// for speed. A cleared selection (-1) sends nothing.
        /// </summary>
        private void ComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UI_locked) return;
            ComboBox cb = (ComboBox)sender;

            switch (cb.Name)
            {
                case "preset_combobox":
                    if(cb.SelectedIndex > -1)
                    {
                        NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"move\",\"value2\":\"" + cb.SelectedIndex.ToString() + "\",\"value3\":\"\"}");
                    }
                    
                    break;
                case "speed_combobox":
                    if (cb.SelectedIndex > -1)
                    {
                        NetworkHelper.SendString("{\"cmd\":\"updateconfig\",\"param\":\"automovement\",\"value\":\"setsmoothspeed\",\"value2\":\"" + cb.SelectedIndex.ToString() + "\",\"value3\":\"\"}");
                    }
                    break;
                
            }
        }

        /// <summary>
        /// The field shows nearest+1, so 1 is subtracted to select that preset. The selection
        /// change then sends a move command if the UI is unlocked. Text that does not parse as a
        /// byte is ignored.
        /// </summary>
        private void Nearest_field_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                byte nearest = Convert.ToByte(nearest_field.Text);

                preset_combobox.SelectedIndex = nearest - 1;
                

            }
            catch
            {

            }
        }

        /// <summary>
        /// Decodes state as bit 0 auto, bit 1 photo, bit 2 smooth and bits 5 to 7 speed. For
        /// example, state 101 (0b01100101) gives auto and smooth on, photo off and speed 3. index
        /// and nearest are zero-based and shown plus one, so index 2 with total 5 reads 3/5.
        /// </summary>
        public void ShowAutoMovementStatus(byte state, byte index, byte total, byte nearest)
        {
            UI_locked = true;

            // The preset list is rebuilt only when its length differs from total, with items
            // labelled Position 1 through Position total.
            if(preset_combobox.Items.Count != total)
            {
                preset_combobox.Items.Clear();
                for (int i = 0; i < total; i++)
                {
                    preset_combobox.Items.Add("Position " + (i + 1).ToString());
                }
            }

            nearest_field.Text = (nearest + 1).ToString();

            status_field.Text = (index + 1).ToString() + "/" + total.ToString();

            bool auto_enabled = ((state >> 0) & 1) == 1;
            bool photo_enabled = ((state >> 1) & 1) == 1;
            bool smooth_enabled = ((state >> 2) & 1) == 1;
            byte speed = (byte)((state >> 5) & 0b111);
            set_auto_checkbox.IsChecked = auto_enabled;
            set_photo_checkbox.IsChecked = photo_enabled;
            set_smooth_checkbox.IsChecked = smooth_enabled;

            speed_combobox.SelectedIndex = speed;

            try
            {
                preset_combobox.SelectedIndex = index;
            }
            catch
            {

            }

            
            // Unlocked only after every control has been set, so the whole update raises no
            // outgoing command.
            UI_locked = false;
        }
    }


}
