/*
 * A settings window for a camera that goes two ways: Parse takes a parameter name and a value and
 * shows that state by painting the matching button yellow and its siblings light gray, while the
 * click and selection handlers turn user input into command strings sent through
 * NetworkHelper.SendString. Handlers pick the command by the sender control's Name, so each case
 * label must match a control name exactly. The locked flag is shared between Parse and
 * ComboSelectionChanged so that UI changes made by Parse are not sent back to the camera. Closing
 * the window raises onClosed so a subscriber can react.
 */
namespace TalroLix.CameraControl
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using TalroLix.CameraControl;

    /// <summary>
    /// Логика взаимодействия для DJI_Pocket2_SettingsWindow.xaml
    /// </summary>
    public partial class DJI_Pocket2_SettingsWindow : Window
    {
        public DJI_Pocket2_SettingsWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// True only while Parse is running; ComboSelectionChanged checks it so a selection change
        /// caused by Parse does not produce a video_resolution command.
        /// </summary>
        private bool locked = false;


        public delegate void MethodOnClosed();
        /// <summary>
        /// Raised with no arguments from Window_Closed; subscribers get no information about the
        /// window beyond the fact that it closed.
        /// </summary>
        public event MethodOnClosed onClosed;

        void Window_Closed(object sender, EventArgs e)
        {
            // The null check is needed because invoking an event with no subscribers would throw a
            // NullReferenceException.
            if (onClosed != null)
                onClosed();
        }
        /// <summary>
        /// Each known param maps to a group of buttons, and a known value highlights one button and
        /// grays the rest of its group; an unknown param or value leaves every button unchanged.
        /// For example, Parse("antiflicker", "50 Hz") paints antiflicker_50 yellow and
        /// antiflicker_auto and antiflicker_60 light gray. Matching is exact and case-sensitive, so
        /// "50" or "jpg" would change nothing.
        /// </summary>
        public void Parse(string param, string value)
        {
            // Set before any control is touched so that handlers raised by these changes can see
            // that the change did not come from the user.
            locked = true;
            switch (param)
            {
                case "resolution":
                    // If setting the combo raises SelectionChanged, ComboSelectionChanged returns
                    // early because locked is still true, so no command goes out.
                    Common.SetComboValue(ComboVideoresolution, value);
                    break;
                case "shotmode":
                    // The incoming strings here are upper case and use "JPG+RAW", while
                    // SettingsButton_Click sends lower-case "jpg", "raw" and "jpg+raw"; each side
                    // has to keep its own spelling.
                    switch (value)
                    {
                        case "JPG":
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
                case "sensor":
                    switch (value)
                    {
                        case "16":
                            sensor_16.Background = Brushes.Yellow;
                            sensor_64.Background = Brushes.LightGray;
                            break;

                        case "64":
                            sensor_64.Background = Brushes.Yellow;
                            sensor_16.Background = Brushes.LightGray;
                            break;
                    }
                    break;
                case "histogram":
                    switch (value)
                    {
                        // Histogram state arrives as "1" or "0", the same strings that
                        // histogram_enable and histogram_disable send.
                        case "1":
                            histogram_enable.Background = Brushes.Yellow;
                            histogram_disable.Background = Brushes.LightGray;
                            break;

                        case "0":
                            histogram_enable.Background = Brushes.LightGray;
                            histogram_disable.Background = Brushes.Yellow;
                            break;
                    }
                    break;
            }
            // Cleared at the end so that later selection changes made by the user are sent again.
            locked = false;
        }

        /// <summary>
        /// Only the ComboVideoresolution combo is handled; selection changes on any other combo
        /// name do nothing.
        /// </summary>
        private void ComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (locked)
                return;

            var t = (ComboBox)sender;
            // The selected item is expected to be a ComboBoxItem, and its Content text is sent to
            // the camera unchanged as the resolution value.
            var value = ((ComboBoxItem)t.SelectedItem).Content.ToString();


            switch (t.Name)
            {

                case "ComboVideoresolution":  // Разрешение видео
                    // Answering No returns before anything is sent.
                    if (MessageBox.Show("Are you sure?", "Change video resolution to " + value, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    // The command is a "!" prefix followed by JSON built by concatenation; a
                    // selected item whose content is 1080p gives
                    // !{"cmd":"video_resolution","param":"1080p"}.
                    NetworkHelper.SendString("!{\"cmd\":\"video_resolution\",\"param\":\"" + value + "\"}");
                    break;

            }
        }

        /// <summary>
        /// Each case sends one fixed command for the clicked button; a name with no case does
        /// nothing. The buttons are not recolored here, so their highlight changes only when Parse
        /// is later called with the new state.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {

            switch (((Button)sender).Name)
            {
                case "horizont_calibrate":
                    // Calibration, SD formatting and camera reset are the only buttons that ask
                    // for confirmation; answering No returns before sending.
                    if (MessageBox.Show("Are you sure?", "Gimbal auto calibrate?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"horizont\",\"param\":\"calibrate\"}");
                    break;

                case "aspect_4_3":
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"4:3\"}");
                    break;

                case "aspect_16_9":
                    NetworkHelper.SendString("!{\"cmd\":\"video_aspect\",\"param\":\"16:9\"}");
                    break;

                
                case "sensor_16":
                    NetworkHelper.SendString("!{\"cmd\":\"sensor_res\",\"param\":\"16\"}");
                    break;

                case "sensor_64": 
                    NetworkHelper.SendString("!{\"cmd\":\"sensor_res\",\"param\":\"64\"}");
                    break;

                case "video_std_pal":
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"PAL\"}");
                    break;

                case "video_std_ntsc":
                    NetworkHelper.SendString("!{\"cmd\":\"video_std\",\"param\":\"NTSC\"}");
                    break;

                case "antiflicker_auto":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"auto\"}");
                    break;

                // The value sent is "50" or "60", while Parse expects "50 Hz" or "60 Hz" when the
                // state comes back.
                case "antiflicker_50":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"50\"}");
                    break;

                case "antiflicker_60":
                    NetworkHelper.SendString("!{\"cmd\":\"antiflicker\",\"param\":\"60\"}");
                    break;

                // These lower-case values differ from the upper-case strings that Parse matches
                // for the same setting.
                case "shotmode_RAW":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"raw\"}");
                    break;

                case "shotmode_JPG":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg\"}");
                    break;

                case "shotmode_JPGRAW":
                    NetworkHelper.SendString("!{\"cmd\":\"shotmode\",\"param\":\"jpg+raw\"}");
                    break;

                case "histogram_enable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"1\"}");
                    break;

                case "histogram_disable":
                    NetworkHelper.SendString("!{\"cmd\":\"histogram\",\"param\":\"0\"}");
                    break;

                case "microsd_format":// Форматирование карты памяти камеры
                    // The dialog warns that all data on the camera SD card will be erased; only a
                    // Yes answer reaches the format command.
                    if (MessageBox.Show("Camera SD card will be formatted, all data will be erased", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;

                    NetworkHelper.SendString("!{\"cmd\":\"format\",\"param\":\"sd\"}");
                    break;

                case "camera_reset":// Перезапуск камеры
                    if (MessageBox.Show("Reset camera?", "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;
                    // This command has only a cmd field and no param.
                    NetworkHelper.SendString("!{\"cmd\":\"resetcamera\"}");
                    break;

                case "enterplayback_button":// Войти в режим воспроизведения
                    // Entering and leaving playback use the same camera/mode command and differ
                    // only in the value field, playback or video.
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"playback\"}");
                    break;

                case "exitplayback_button":// Выйти из режима воспроизведения
                    NetworkHelper.SendString("!{\"cmd\":\"camera\",\"param\":\"mode\",\"value\":\"video\"}");
                    break;

                case "play_button":// Воспроизведение видео с камеры
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"play\"}");
                    break;

                case "pause_button":// Пауза во время воспроизведения
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"pause\"}");
                    break;

                case "resume_button": // Возобновить воспроизведение после остановки
                    NetworkHelper.SendString("!{\"cmd\":\"playback\",\"param\":\"resume\"}");
                    break;

            }

        }
        /// <summary>
        /// Sends the checkbox's new state as "1" when checked and "0" otherwise, under the
        /// control's name. Unlike ComboSelectionChanged, this handler does not check locked.
        /// </summary>
        private void SettingsOption_Click(object sender, RoutedEventArgs e)
        {
            var t = (CheckBox)sender;
            int v = (bool)t.IsChecked ? 1 : 0;
            switch (t.Name)
            {

                case "auto_focus_assistant":// Автоматическая фокусировка
                    // Each of the three focus options sends cmd focus and tells them apart by
                    // param: afa, mfa or realtime.
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"afa\",\"value\":\"" + v.ToString() + "\"}");
                     break;
                
                case "manual_focus_assistant": // Режим с использованием фокусировки
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"mfa\",\"value\":\"" + v.ToString() + "\"}");
                    break;
                case "realtime_af": // Автофокус в реальном времени 
                    NetworkHelper.SendString("!{\"cmd\":\"focus\",\"param\":\"realtime\",\"value\":\"" + v.ToString() + "\"}");
                    break;

                case "zoom_adjusted_smothtrack": // Управление через зум корректировка на стабилизаторе
                    // Unlike the focus options, this command carries its state only in the value
                    // field and puts nothing in param.
                    NetworkHelper.SendString("!{\"cmd\":\"zoomadjustedsmoothtrack\",\"param\":\"\",\"value\":\"" + v.ToString() + "\"}");
                    break;

            }
        }

    }
}
