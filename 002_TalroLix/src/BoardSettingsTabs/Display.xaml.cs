using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalroLix.BoardSettingsTabs
{
    /// <summary>
    /// Interaction logic for Display.xaml
    /// </summary>
    public partial class Display : UserControl
    {
        private BoxSettings owner;

        /// <summary>
        /// Starts as an empty instance so Save has values to fall back on before the first config
        /// arrives.
        /// </summary>
        ConfigDisplay config = new ConfigDisplay();

        /// <summary>
        /// The modes the box reports, in the order of the hdmi_mode_field items.
        /// </summary>
        List<HdmiMode> hdmi_modes = new List<HdmiMode>();

        public Display(BoxSettings owner)
        {
            this.owner = owner;
            InitializeComponent();
        }


        public void Init(string tab)
        {
            save_status.Content = "";
        }


        /// <summary>
        /// Parse errors leave the fields unchanged. The mode list is rebuilt from cea_modes and
        /// dmt_modes, and family and code select the current entry, e.g. "CEA 16".
        /// </summary>
        public void ParseConfig(string json_string)
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                config = JsonConvert.DeserializeObject<ConfigDisplay>(json_string, settings);
            }
            catch (Exception)
            {
                return;
            }

            hdmi_modes.Clear();
            hdmi_mode_field.Items.Clear();
            if (config.cea_modes != null)
            {
                foreach (int number in config.cea_modes) hdmi_modes.Add(new HdmiMode("CEA", number));
            }
            if (config.dmt_modes != null)
            {
                foreach (int number in config.dmt_modes) hdmi_modes.Add(new HdmiMode("DMT", number));
            }
            foreach (HdmiMode mode in hdmi_modes)
            {
                hdmi_mode_field.Items.Add(new ComboBoxItem { Content = mode.mode + " " + mode.number.ToString() });
            }
            Common.SetComboValue(hdmi_mode_field, config.family + " " + config.code.ToString());

            enabled_field.IsChecked = (config.enabled == 1);
            all_field.IsChecked = (config.all == 1);
            dualhdmi_field.IsChecked = (config.dualhdmi == 1);
            hdmi_fl_field.IsChecked = (config.hdmi_fl == 1);
            hdmi_ntv_field.IsChecked = (config.hdmi_ntv == 1);
            ntsc_field.IsChecked = (config.ntsc == 1);

            // Read-only state of the output as the box reports it.
            output_field.Text = config.output;
            state_field.Text = "0x" + config.state.ToString("X");
            size_field.Text = config.size;
            rate_field.Text = config.rate.ToString() + " Hz";
            scan_field.Text = config.scan;
            aspect_field.Text = config.aspect;
            display1_field.Text = config.n1 + " " + config.cur;
            display2_field.Text = config.n2 + " " + config.cur2;

            dsi_disp_field.IsChecked = (config.dsi_disp == 1);
            dsi_fl_field.IsChecked = (config.dsi_fl == 1);
            dsi_ign_field.IsChecked = (config.dsi_ign == 1);

            tft_dsp_field.IsChecked = (config.tft_dsp == 1);
            tft_model_field.Text = config.tft_model.ToString();
            // Rotations are indexes 0 to 3 (0, 90, 180, 270 degrees); an index outside the items
            // leaves the combo with no selection.
            tft_dsp_rot_field.SelectedIndex = config.tft_dsp_rot;
            ts_en_field.IsChecked = (config.ts_en == 1);
            ts_id_field.Text = config.ts_id.ToString();

            vflip_field.IsChecked = (config.vflip == 1);
            hflip_field.IsChecked = (config.hflip == 1);
            rot_field.SelectedIndex = config.rot;
            daspect_field.IsChecked = (config.daspect == 1);
            dletter_field.IsChecked = (config.dletter == 1);
            dsmooth_field.IsChecked = (config.dsmooth == 1);
            lastframe_field.IsChecked = (config.lastframe == 1);
            dcrop_field.Text = config.dcrop;
            vpp_field.Text = config.vpp.ToString();

            osd_field.IsChecked = (config.osd == 1);
            osd_borders_field.IsChecked = (config.osd_borders == 1);
            show_apptype_field.IsChecked = (config.show_apptype == 1);
            show_conn_field.IsChecked = (config.show_conn == 1);
            fov_en_field.IsChecked = (config.fov_en == 1);
            fov_w_field.Text = config.fov_w.ToString();
            fov_h_field.Text = config.fov_h.ToString();
            fov_o_field.Text = config.fov_o.ToString();
        }


        private static string Flag(CheckBox checkbox)
        {
            return checkbox.IsChecked.Value ? "1" : "0";
        }


        /// <summary>
        /// SelectedIndex -1 (nothing chosen) is sent as 0.
        /// </summary>
        private static string Index(ComboBox combo)
        {
            return Math.Max(combo.SelectedIndex, 0).ToString();
        }


        /// <summary>
        /// Sends the editable fields of ConfigDisplay in the order they are declared there, as
        /// value, value2 ... value33. With no mode chosen, the family and code last received are
        /// sent back.
        /// </summary>
        private void Save()
        {
            string family = config.family;
            string code = config.code.ToString();
            if (hdmi_mode_field.SelectedIndex >= 0)
            {
                family = hdmi_modes[hdmi_mode_field.SelectedIndex].mode;
                code = hdmi_modes[hdmi_mode_field.SelectedIndex].number.ToString();
            }

            string[] values =
            {
                Flag(ntsc_field),
                Flag(enabled_field),
                Flag(all_field),
                Flag(dualhdmi_field),
                Flag(dsi_disp_field),
                Flag(dsi_fl_field),
                Flag(dsi_ign_field),
                Flag(hdmi_fl_field),
                Flag(hdmi_ntv_field),
                Flag(vflip_field),
                Flag(hflip_field),
                Index(rot_field),
                Flag(osd_field),
                Flag(osd_borders_field),
                Flag(tft_dsp_field),
                Index(tft_dsp_rot_field),
                tft_model_field.Text,
                Flag(daspect_field),
                Flag(dletter_field),
                Flag(dsmooth_field),
                Flag(lastframe_field),
                dcrop_field.Text,
                family,
                code,
                Flag(ts_en_field),
                ts_id_field.Text,
                Flag(fov_en_field),
                fov_h_field.Text,
                fov_w_field.Text,
                fov_o_field.Text,
                Flag(show_apptype_field),
                Flag(show_conn_field),
                vpp_field.Text
            };

            string message = "{\"cmd\":\"updateconfig\",\"param\":\"display\"";
            for (int i = 0; i < values.Length; i++)
            {
                string key = (i == 0) ? "value" : "value" + (i + 1).ToString();
                message += ",\"" + key + "\":" + JsonConvert.ToString(values[i] ?? "");
            }
            message += "}";
            NetworkHelper.SendString(message);

            save_status.Content = "changes sent";
        }


        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
    }
}
