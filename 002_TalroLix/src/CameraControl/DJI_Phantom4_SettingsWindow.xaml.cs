/*
 * A WPF settings window for a camera that works in two directions. Incoming camera state arrives
 * as name/value pairs through Parse, which picks a combo box item or highlights one option button
 * in a group. User actions go the other way: the combo, button and checkbox handlers switch on the
 * sender's Name and send a command string through NetworkHelper.SendString, some only after a
 * Yes/No prompt. The locked flag is shared between Parse and the combo handler, and closing the
 * window raises onClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    /// <summary>
    /// Логика взаимодействия для DJI_Phantom4_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Phantom4_SettingsWindow : Window
    {
        /// <summary>
        /// True only while Parse runs. If Parse's call to Common.SetComboValue raises
        /// SelectionChanged, ComboSelectionChanged sees the flag and returns, so showing the
        /// camera's state does not send a command back to the camera.
        /// </summary>
        bool locked = false;

        public delegate void MethodOnClosed();      //делегат для описания метода 
        /// <summary>
        /// Raised from Window_Closed with no arguments, so a subscriber learns only that the window
        /// has closed.
        /// </summary>
        public event MethodOnClosed onClosed;       // событие которое будет вызывть методы с определенной сигнатурой


        public DJI_Phantom4_SettingsWindow()
        {
            InitializeComponent();          
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The null check skips the call when nothing has subscribed, because invoking an event
            // with no handlers would throw.
            if (onClosed != null) onClosed();
        }

        /// <summary>
        /// Applies one reported setting to the controls. An unknown param or value falls through
        /// every case and changes nothing. For example, Parse("antiflicker", "50 Hz") paints
        /// antiflicker_50 yellow and antiflicker_auto and antiflicker_60 light gray. The value
        /// strings matched here ("50 Hz", "RAW") are not the same as the ones SettingsButton_Click
        /// sends ("50", "raw").
        /// </summary>
        public void Parse(string param, string value)
        {
            locked = true;

            switch (param)
            {
                case "resolution":
                    // This is the only branch that changes a selection, so it is the one the
                    // locked flag exists for.
                    Common.SetComboValue(ComboVideoresolution, value);
                break;
                
                case "shotmode":
                    switch (value)
                    {
                        case "JPG":
                            // Yellow marks the active choice. Every other button in the group is
                            // reset to light gray so that only one stays highlighted.
                            shotmode_JPG.Background = Brushes.Yellow;
                            shotmode_RAW.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
                        break;

                        case "RAW":
                            shotmode_RAW.Background = Brushes.Yellow;
                            shotmode_JPG.Background = shotmode_JPGRAW.Background = Brushes.LightGray;
                        break;

                        case "JPG+RAW":
                            shotmode_JPGRAW.Background = Brushes.Yellow;
                            shotmode_JPG.Background = shotmode_RAW.Background = Brushes.LightGray;
                        break;
                    }
                break;

                case "antiflicker":
                    switch (value)
                    {
                        case "auto":
                            antiflicker_auto.Background = Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_60.Background = Brushes.LightGray;
                        break;

                        case "50 Hz":
                            antiflicker_50.Background = Brushes.Yellow;
                            antiflicker_auto.Background = antiflicker_60.Background = Brushes.LightGray;
                        break;

                        case "60 Hz":
                            antiflicker_60.Background = Brushes.Yellow;
                            antiflicker_50.Background = antiflicker_auto.Background = Brushes.LightGray;
                        break;
                    }
                break;

                case "video_std":
                    switch (value)
                    {
                        case "PAL":
                            video_std_pal.Background = Brushes.Yellow;
                            video_std_ntsc.Background = Brushes.LightGray;
                        break;

                        case "NTSC":
                            video_std_ntsc.Background = Brushes.Yellow;
                            video_std_pal.Background = Brushes.LightGray;
                        break;
                    }
                break;

                case "aspect":
                    switch (value)
                    {
                        case "4:3":
                            aspect_4_3.Background = Brushes.Yellow;
                            aspect_16_9.Background = Brushes.LightGray;
                        break;

                        case "16:9":
                            aspect_16_9.Background = Brushes.Yellow;
                            aspect_4_3.Background = Brushes.LightGray;
                        break;
                    }
                break;
            }

            locked = false;
        }

        /// <summary>
        /// Shared by both combo boxes and dispatched on the control's Name. A combo with any other
        /// name sends nothing.
        /// </summary>
        void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked) return;

            ComboBox cb = (ComboBox)sender;
            // The item's displayed text is sent unchanged as the parameter. For example, picking
            // an item whose content is X sends !{"cmd":"video_resolution","param":"X"}.
            string value = ((ComboBoxItem)cb.SelectedItem).Content.ToString();

            switch (cb.Name)
            {
                case "ComboVideoresolution":
                    // Choosing No returns before anything is sent.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    // Each command is a "!" followed by a JSON-style object built by string
                    // concatenation.
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                    break;

                case "ComboImageTransmissionMode":
                    if (MessageBox.Show("Are you sure?", "Change image transmission mode to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_transmission\",\"param\":\"" + value + "\"}");
                    break;
            }
        }

        /// <summary>
        /// Shared by many buttons and dispatched on their Name. Calibration, aspect ratio, video
        /// standard, format and reset ask for confirmation first, while antiflicker, shot mode and
        /// histogram send at once. This handler never changes button colours, so the highlight
        /// moves only when Parse receives the new state.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            switch (((Button)sender).Name)
            {
                case "horizont_calibrate":
                    if (MessageBox.Show("Are you sure?", "Gimbal auto calibrate?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}");
                    break;

                case "aspect_4_3":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;

                case "aspect_16_9":
                    if (MessageBox.Show("Are you sure?", "Change video aspect ratio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;

                case "video_std_pal":
                    if (MessageBox.Show("Are you sure?", "Change video standard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;

                case "video_std_ntsc":
                    if (MessageBox.Show("Are you sure?", "Change video standard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
                    break;

                case "antiflicker_auto":
                    // The antiflicker values are sent in lower case and without the "Hz" suffix
                    // that Parse matches.
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"auto\"}");
                    break;

                case "antiflicker_50":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"50\"}");
                    break;

                case "antiflicker_60":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"60\"}");
                    break;

                case "shotmode_RAW":
                    // Shot modes go out in lower case ("raw", "jpg", "jpg+raw"), while Parse
                    // compares against upper-case text.
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"raw\"}");
                    break;

                case "shotmode_JPG":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg\"}");
                    break;

                case "shotmode_JPGRAW":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg+raw\"}");
                    break;

                case "histogram_enable":
                    // The histogram is switched with "1" and "0". Parse has no histogram case, so
                    // these buttons are never highlighted.
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"1\"}");
                    break;

                case "histogram_disable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"0\"}");
                    break;

                case "microsd_format":
                    // Here the warning is the message body and "Are you sure?" is the caption, the
                    // reverse of the other prompts.
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;

                case "camera_reset":
                    if (MessageBox.Show("Reset camera?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    // The reset command carries no "param" field, unlike every other command in
                    // this window.
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;
            }
        }

        /// <summary>
        /// Sends the checkbox's new state as "1" or "0". For example, checking realtime_af sends
        /// !{"cmd":"focus","param":"realtime","value":"1"}.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            
            // IsChecked.Value reads the nullable state. For a two-state checkbox it is always true
            // or false here.
            int enable = cb.IsChecked.Value ? 1 : 0;
            
            switch (cb.Name)
            {
                case "auto_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + enable + "\"}");
                    break;

                case "manual_focus_assistant":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + enable + "\"}");
                    break;

                case "realtime_af":
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + enable + "\"}");
                    break;

                case "zoom_adjusted_smothtrack":
                    // This command sends an empty param and carries the on/off state only in
                    // value.
                    NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + enable + "\"}");
                    break;
            }
        }
    }
}
