/*
 * A settings tab for voice alerts. Init reads the enabled flag and the ping threshold, and decodes
 * bits 1 to 5 of the Alerts bitmask into five checkboxes. Save encodes the checkboxes back into
 * those same bits, parses the threshold and persists everything through Status.SaveConfig. Bits
 * outside 1 to 5 are never changed by this tab.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System;
using cvcal = TalroLix;

namespace TalroLix.SettingsTabs
{
    public partial class VoiceAlerts : UserControl
    {
        AppSettings owner;

        public VoiceAlerts(AppSettings owner)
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

        public void Init(string tab)
        {
            save_status.Content = "";
            enable_voice_alerts_option.IsChecked = cvcal.VoiceAlerts.Enabled;
            // Bit n of Alerts drives alert_n_option. For example, Alerts = 6 (binary 110) checks
            // alert 1 and alert 2, while bit 0 is ignored.
            alert_1_option.IsChecked = (cvcal.VoiceAlerts.Alerts >> 1 & 0x1) == 1;
            alert_2_option.IsChecked = (cvcal.VoiceAlerts.Alerts >> 2 & 0x1) == 1;
            alert_3_option.IsChecked = (cvcal.VoiceAlerts.Alerts >> 3 & 0x1) == 1;
            alert_4_option.IsChecked = (cvcal.VoiceAlerts.Alerts >> 4 & 0x1) == 1;
            alert_5_option.IsChecked = (cvcal.VoiceAlerts.Alerts >> 5 & 0x1) == 1;
            // A threshold of zero or less is replaced with 300 in the shared static field before
            // it is shown, even if the user never saves.
            if (cvcal.VoiceAlerts.pingAlertMs <= 0)
            {
                cvcal.VoiceAlerts.pingAlertMs = 300;
            }
            max_ping_value.Text = cvcal.VoiceAlerts.pingAlertMs.ToString();
        }

        private void Save()
        {
            save_status.Content = "";

            // save option
            cvcal.VoiceAlerts.Enabled = (bool)enable_voice_alerts_option.IsChecked;
            // Each checkbox sets or clears only its own bit: 2, 4, 8, 16 or 32, which is 1 shifted
            // left by the alert number. Other bits keep their values; for example, Alerts 7 with
            // alert 1 unchecked becomes 7 & ~2 = 5.
            if ((bool)alert_1_option.IsChecked)
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts | Convert.ToUInt32(2);
            }
            else
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts & ~Convert.ToUInt32(2);
            }
            if ((bool)alert_2_option.IsChecked)
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts | Convert.ToUInt32(4);
            }
            else
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts & ~Convert.ToUInt32(4);
            }
            if ((bool)alert_3_option.IsChecked)
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts | Convert.ToUInt32(8);
            }
            else
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts & ~Convert.ToUInt32(8);
            }
            if ((bool)alert_4_option.IsChecked)
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts | Convert.ToUInt32(16);
            }
            else
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts & ~Convert.ToUInt32(16);
            }
            if ((bool)alert_5_option.IsChecked)
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts | Convert.ToUInt32(32);
            }
            else
            {
                cvcal.VoiceAlerts.Alerts = cvcal.VoiceAlerts.Alerts & ~Convert.ToUInt32(32);
            }
            // Empty, non-numeric or out-of-range text makes Convert.ToInt32 throw, and the
            // threshold falls back to 300. Zero or negative numbers are stored here as typed; the
            // next Init replaces them with 300.
            try
            {
                cvcal.VoiceAlerts.pingAlertMs = Convert.ToInt32(max_ping_value.Text);
            }
            catch
            {
                cvcal.VoiceAlerts.pingAlertMs = 300;
            }
            // The label shows only whether the save succeeded; nothing is restarted afterwards.
            if (Status.SaveConfig())
            {
                save_status.Content = "success";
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
    }
}
