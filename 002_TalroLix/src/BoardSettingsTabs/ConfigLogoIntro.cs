/*
 * Holds splash, intro, background-audio and logo settings as plain public fields with no behaviour
 * of its own, so other code fills and reads it directly. The intro and background-audio groups
 * mirror each other: switches, a path and mask, plus current file, current index and total.
 */
using System.Net.Security;
using System.Security.Policy;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

namespace TalroLix.BoardSettingsTabs
{
    public class ConfigLogoIntro
    {
        public int splash_disabled;
        public int intro_enabled;
        public int intro_audio_enabled;
        public int intro_multi_enabled;
        public int intro_multi_random;
        public string intro_multi_path;
        public string intro_multi_mask;
        public string intro_multi_current_file;
        public int intro_multi_current_index;
        public int intro_multi_total;
        public int bgaudio_enabled;
        public int bgaudio_volume;
        public int bgaudio_multi_enabled;
        public int bgaudio_multi_random;
        public string bgaudio_multi_path;
        public string bgaudio_multi_mask;
        public string bgaudio_multi_current_file;
        public int bgaudio_multi_current_index;
        public int bgaudio_multi_total;
        /// <summary>
        /// These three logo outputs are bool, unlike every other switch-like field in the class,
        /// which is int.
        /// </summary>
        public bool logo_hdmi0_enabled;
        public bool logo_hdmi1_enabled;
        public bool logo_dsi_enabled;
    }
}
