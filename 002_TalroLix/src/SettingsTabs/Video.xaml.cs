/*
 * A settings tab for video. Init copies Status fields into the controls and fills the H.264 and
 * H.265 hardware decoder lists. Some handlers apply a change at once to MediaHelper.camera: aspect
 * ratio, sync, flip, the image sliders and lens correction. Save writes every control back to
 * Status, checks the recording folder, persists the settings through Status.SaveConfig and
 * rebuilds the camera pipelines. Each slider is paired with a text box, and the sliderLocked flag
 * stops the two from updating each other in a loop.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TalroLix.SettingsTabs
{
    public partial class Video : UserControl
    {
        AppSettings owner;

        public Video(AppSettings owner)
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

            disable_video_option.IsChecked = Status.disable_video_decoding;
            disable_video2_option.IsChecked = Status.disable_video2_decoding;
            force_aspect_ratio_option.IsChecked = Status.force_aspect_ratio;
            sync_option.IsChecked = Status.video_sync;

            local_rec_dir.Text = Status.local_rec_dir;

            // If setting the stored flip index throws, the combo falls back to its first item,
            // index 0.
            try
            {
                flip_method.SelectedIndex = Status.flip_method;
            }
            catch
            {
                flip_method.SelectedIndex = 0;
            }

            audio_mute_option.IsChecked = Status.mute_audio;

            auto_flip_upsidedown.IsChecked = Status.auto_flip_upsidedown;

            lens_correction_enabled.IsChecked = Status.lense_correction_enabled;
            // The value is formatted with six decimals using Status.nfi, the same format provider
            // TextBox_TextChanged uses to parse the text back.
            lense_correction_value.Text = Status.lense_correction_value.ToString("F6", Status.nfi);

            // image settings
            image_brightness_slider.Value = Status.image_brightness;
            // Setting a slider value fires Slider_ValueChanged if the value changed, which also
            // pushes it to the camera and its text box.
            image_contrast_slider.Value = Status.image_contrast;
            image_saturation_slider.Value = Status.image_saturation;

            // Each list shows the decoder's LongName, but the stored selection is matched by Name.
            // Item i lines up with index i of the Status list, and Save relies on this to map the
            // selection back. If no Name matches, the SelectedIndex is left as it was.
            for (int i = 0; i < Status.h264hardwareVideoDecodersList.Count; i++)
            {
                VideoDecoderInfo decoder = Status.h264hardwareVideoDecodersList[i];
                h264_hw_decoders_list.Items.Add(decoder.LongName);
                if (Status.h264hardwareVideoDecoderName == decoder.Name)
                {
                    h264_hw_decoders_list.SelectedIndex = i;
                }
            }

            for (int i = 0; i < Status.h265hardwareVideoDecodersList.Count; i++)
            {
                VideoDecoderInfo decoder = Status.h265hardwareVideoDecodersList[i];
                h265_hw_decoders_list.Items.Add(decoder.LongName);
                if (Status.h265hardwareVideoDecoderName == decoder.Name)
                {
                    h265_hw_decoders_list.SelectedIndex = i;
                }
            }

            // All three options are cleared before the one matching the stored type is checked. A
            // type outside the three cases leaves none of them checked.
            h264_decoder_auto_option.IsChecked = false;
            h264_decoder_sw_option.IsChecked = false;
            h264_decoder_hw_option.IsChecked = false;
            switch (Status.h264videoDecoderType)
            {
                case MediaHelper.DecoderType.Auto:
                    h264_decoder_auto_option.IsChecked = true;
                    break;
                case MediaHelper.DecoderType.SW:
                    h264_decoder_sw_option.IsChecked = true;
                    break;
                case MediaHelper.DecoderType.HW:
                    h264_decoder_hw_option.IsChecked = true;
                    break;
            };

            h265_decoder_auto_option.IsChecked = false;
            h265_decoder_sw_option.IsChecked = false;
            h265_decoder_hw_option.IsChecked = false;
            switch (Status.h265videoDecoderType)
            {
                case MediaHelper.DecoderType.Auto:
                    h265_decoder_auto_option.IsChecked = true;
                    break;
                case MediaHelper.DecoderType.SW:
                    h265_decoder_sw_option.IsChecked = true;
                    break;
                case MediaHelper.DecoderType.HW:
                    h265_decoder_hw_option.IsChecked = true;
                    break;
            };
        }

        /// <summary>
        /// This handler dispatches on the checkbox Name. Aspect ratio and sync change only the
        /// camera here and reach Status only on Save. Auto-flip and lens correction update Status
        /// immediately. The camera calls sit in empty catch blocks, so an exception, including one
        /// from a null MediaHelper.camera, is ignored and the UI carries on.
        /// </summary>
        private void checkbox_Click(object sender, RoutedEventArgs e)
        {
            var chbox = (CheckBox)sender;
            var name = chbox.Name;
            switch (name)
            {
                case "force_aspect_ratio_option":
                    try
                    {
                        MediaHelper.camera.SetForceAspectRatio((bool)chbox.IsChecked);
                    }
                    catch { }
                    break;
                case "sync_option":
                    try
                    {
                        MediaHelper.camera.SetSync((bool)chbox.IsChecked);
                    }
                    catch { }
                    break;
                case "auto_flip_upsidedown":
                    Status.auto_flip_upsidedown = (bool)chbox.IsChecked;
                    break;
                case "lens_correction_enabled":
                    Status.lense_correction_enabled = (bool)chbox.IsChecked;
                    try
                    {
                        MediaHelper.camera.UpdatePipelines();
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// The flip method is applied live by its combo index. Status.flip_method is written only
        /// in Save.
        /// </summary>
        private void combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;
            var value = Common.GetComboValue(combo);
            switch (combo.Name)
            {
                case "flip_method":
                    try
                    {
                        MediaHelper.camera.SetFlipMethod(combo.SelectedIndex);
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// This flag is true while Slider_ValueChanged rewrites its text box. The TextChanged event
        /// that follows then returns early instead of parsing the text and setting the slider
        /// again.
        /// </summary>
        private bool sliderLocked = false;
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = (Slider)sender;
            TextBox tbox = null;
            sliderLocked = true;
            switch (slider.Name)
            {
                case "image_brightness_slider":
                    tbox = image_brightness_textbox;
                    // The null-conditional call skips the camera when none exists, instead of
                    // relying on try/catch.
                    MediaHelper.camera?.SetBrightness(slider.Value);
                    break;
                case "image_contrast_slider":
                    tbox = image_contrast_textbox;
                    MediaHelper.camera?.SetContrast(slider.Value);
                    break;
                case "image_saturation_slider":
                    tbox = image_saturation_textbox;
                    MediaHelper.camera?.SetSaturation(slider.Value);
                    break;
                case "lens_correction_value_slider":
                    tbox = lense_correction_value;
                    // Lens correction is the one slider that also updates its Status field at
                    // once, not only on Save.
                    Status.lense_correction_value = slider.Value;
                    MediaHelper.camera?.SetDefisheyeParam(slider.Value);
                    break;
            }
            if (tbox != null)
            {
                // The text box gets six decimals in the Status.nfi format; for example, 1.25 is
                // shown with six digits after the separator.
                tbox.Text = slider.Value.ToString("F6", Status.nfi);
            }
            sliderLocked = false;
        }

        /// <summary>
        /// The text is parsed with Status.nfi. Text that cannot be parsed, such as an empty box or
        /// a lone "-" while typing, throws and is ignored, leaving the slider as it was. A parsed
        /// value goes to the slider, which limits it to its Minimum and Maximum. The resulting
        /// ValueChanged then rewrites the text box with the accepted value.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sliderLocked)
            {
                return;
            }
            var tbox = (TextBox)sender;
            Slider slider = null;
            switch (tbox.Name)
            {
                case "image_brightness_textbox":
                    slider = image_brightness_slider;
                    break;
                case "image_contrast_textbox":
                    slider = image_contrast_slider;
                    break;
                case "image_saturation_textbox":
                    slider = image_saturation_slider;
                    break;
                case "lense_correction_value":
                    slider = lens_correction_value_slider;
                    break;
            }
            if (slider != null)
            {
                try
                {
                    double number = Convert.ToDouble(tbox.Text, Status.nfi);
                    slider.Value = number;
                }
                catch { }
            }
        }

        private void Save()
        {
            save_status.Content = "";
            // An index of -1 means nothing is selected. The list indexer then throws, the
            // exception is caught, and the stored decoder name stays unchanged.
            int h264decoder = h264_hw_decoders_list.SelectedIndex;
            int h265decoder = h265_hw_decoders_list.SelectedIndex;

            try
            {
                Status.h264hardwareVideoDecoderName = Status.h264hardwareVideoDecodersList[h264decoder].Name;
            }
            catch { }
            try
            {
                Status.h265hardwareVideoDecoderName = Status.h265hardwareVideoDecodersList[h265decoder].Name;
            }
            catch { }

            // Auto is the default, and each checked option overrides the one before. If more than
            // one were checked, HW would win over SW, and SW over Auto.
            Status.h264videoDecoderType = MediaHelper.DecoderType.Auto;
            if (h264_decoder_auto_option.IsChecked == true)
            {
                Status.h264videoDecoderType = MediaHelper.DecoderType.Auto;
            }
            if (h264_decoder_sw_option.IsChecked == true)
            {
                Status.h264videoDecoderType = MediaHelper.DecoderType.SW;
            }
            if (h264_decoder_hw_option.IsChecked == true)
            {
                Status.h264videoDecoderType = MediaHelper.DecoderType.HW;
            }

            Status.h265videoDecoderType = MediaHelper.DecoderType.Auto;
            if (h265_decoder_auto_option.IsChecked == true)
            {
                Status.h265videoDecoderType = MediaHelper.DecoderType.Auto;
            }
            if (h265_decoder_sw_option.IsChecked == true)
            {
                Status.h265videoDecoderType = MediaHelper.DecoderType.SW;
            }
            if (h265_decoder_hw_option.IsChecked == true)
            {
                Status.h265videoDecoderType = MediaHelper.DecoderType.HW;
            }

            // These casts need each checkbox to be true or false, not null.
            Status.disable_video_decoding = (bool)disable_video_option.IsChecked;
            Status.disable_video2_decoding = (bool)disable_video2_option.IsChecked;
            Status.force_aspect_ratio = (bool)force_aspect_ratio_option.IsChecked;
            Status.flip_method = flip_method.SelectedIndex;
            Status.auto_flip_upsidedown = (bool)auto_flip_upsidedown.IsChecked;
            Status.video_sync = (bool)sync_option.IsChecked;
            Status.mute_audio = (bool)audio_mute_option.IsChecked;
            Status.lense_correction_enabled = (bool)lens_correction_enabled.IsChecked;

            // image settings
            Status.image_brightness = image_brightness_slider.Value;
            Status.image_contrast = image_contrast_slider.Value;
            Status.image_saturation = image_saturation_slider.Value;

            try
            {
                Status.lense_correction_value = lens_correction_value_slider.Value;
            }
            catch { }

            Status.local_rec_dir = local_rec_dir.Text;
            // An empty path is accepted. A non-empty path must already exist; otherwise an error
            // box appears and the method returns before SaveConfig. By then every Status field
            // above has already been changed in memory.
            if (!string.IsNullOrEmpty(Status.local_rec_dir) && !Directory.Exists(Status.local_rec_dir))
            {
                MessageBox.Show("Directory " + Status.local_rec_dir + " doesn't exists", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                save_status.Content = "";
                return;
            }

            // After a successful save, the camera pipelines are rebuilt so decoder and lens
            // settings take effect. Any exception from the rebuild is ignored.
            if (Status.SaveConfig())
            {
                save_status.Content = "success";
                try
                {
                    MediaHelper.camera.UpdatePipelines();
                }
                catch { }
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

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var name = ((Button)sender).Name;
            switch (name)
            {
                // The folder dialog opens at the current text. Only OK with a non-blank path
                // replaces the text box, and the path reaches Status only when Save runs.
                case "local_rec_dir_choose_button":
                    string path = local_rec_dir.Text;
                    System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                    dialog.SelectedPath = path;

                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                        && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    {
                        local_rec_dir.Text = dialog.SelectedPath;
                    }
                    break;
                case "local_rec_dir_open_button":
                    if (!string.IsNullOrEmpty(local_rec_dir.Text))
                    {
                        try
                        {
                            // Starting a process with a folder path opens it in the shell. Any
                            // exception is reported as a missing directory.
                            System.Diagnostics.Process.Start(local_rec_dir.Text);
                        }
                        catch
                        {
                            MessageBox.Show("Directory " + local_rec_dir.Text + " doesn't exists", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    break;
            }
        }
    }
}
