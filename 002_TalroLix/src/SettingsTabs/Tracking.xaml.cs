/*
 * A settings tab for tracking. Init copies the static settings of the TalroLix.Tracking class into
 * the tab's controls, and Save writes the control values back to those settings. Save then
 * persists them through Status.SaveConfig and restarts tracking if it is already running. Links in
 * the tab open in the system's default handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Navigation;
using System.Diagnostics;
using cvcal = TalroLix;

namespace TalroLix.SettingsTabs
{
    public partial class Tracking : UserControl
    {
        AppSettings owner;

        public Tracking(AppSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }

        private bool loaded = false;
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded == true) { return; }
            loaded = true;
        }

        /// <summary>
        /// The two combo boxes store their SelectedIndex directly as the dead-zone size and the
        /// speed, so the order of items in each combo defines what each stored integer means.
        /// </summary>
        public void Init(string tab)
        {
            save_status.Content = "";
            show_debug_option.IsChecked = cvcal.Tracking.configShowDebug;
            skip_frames_option.IsChecked = cvcal.Tracking.configFrameSkip;
            deadzone_size_option.SelectedIndex = cvcal.Tracking.configDeadZoneSize;
            follow_speed_option.SelectedIndex = cvcal.Tracking.configSpeed;
            pan_inverse_option.IsChecked = cvcal.Tracking.inversePan;
            tilt_inverse_option.IsChecked = cvcal.Tracking.inverseTilt;
        }

        private void Save()
        {
            save_status.Content = "";
            // The (bool) casts need each checkbox to hold true or false; a null IsChecked would
            // throw here.
            cvcal.Tracking.configShowDebug = (bool)show_debug_option.IsChecked;
            cvcal.Tracking.configFrameSkip = (bool)skip_frames_option.IsChecked;
            cvcal.Tracking.configDeadZoneSize = deadzone_size_option.SelectedIndex;
            cvcal.Tracking.configSpeed = follow_speed_option.SelectedIndex;
            cvcal.Tracking.inversePan = (bool)pan_inverse_option.IsChecked;
            cvcal.Tracking.inverseTilt = (bool)tilt_inverse_option.IsChecked;
            // Tracking restarts only after a successful save, and only if it has started, so a
            // running tracker picks up the new values. If the save fails, the static fields keep
            // the new values in memory and the label shows "failed".
            if (Status.SaveConfig())
            {
                save_status.Content = "success";
                if (cvcal.Tracking.IsStarted())
                {
                    cvcal.Tracking.Restart();
                }
            }
            else
            {
                save_status.Content = "failed";
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // This opens the link's absolute URI with the shell's default handler. Setting Handled
            // stops the Hyperlink from also trying to navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
