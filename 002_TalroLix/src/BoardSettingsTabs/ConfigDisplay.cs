/*
 * Declares two plain data holders with public fields and no behaviour of their own. The first
 * gathers many display, output, overlay, cropping, field-of-view and video-mode settings in one
 * object. The second pairs a mode string with a number.
 */
namespace TalroLix.BoardSettingsTabs
{
    public class ConfigDisplay
    {
        public byte ntsc;
        public byte enabled;
        public byte all;
        public byte dualhdmi;
        public byte dsi_disp;
        public byte dsi_fl;
        public byte dsi_ign;
        public byte hdmi_fl;
        public byte hdmi_ntv;
        public byte vflip;
        public byte hflip;
        public byte rot;
        public byte osd;
        public byte osd_borders;
        public byte tft_dsp;
        public byte tft_dsp_rot;
        public byte tft_model;
        public byte daspect;
        public byte dletter;
        public byte dsmooth;
        public byte lastframe;
        public string dcrop;
        public uint state;
        public string output;
        public string aspect;
        public string family;
        public byte code;
        public string size;
        public int rate;
        public string scan;
        /// <summary>
        /// Both mode lists are int arrays that default to null until something assigns them, so
        /// readers must allow for a missing list.
        /// </summary>
        public int[] cea_modes;
        public int[] dmt_modes;
        public int ts_en;
        public int ts_id;
        public int fov_en;
        public int fov_h;
        public int fov_w;
        public int fov_o;
        public string cur;
        public string cur2;
        public int show_apptype;
        public int show_conn;
        public int vpp;
        public string n1;
        public string n2;
    }

    public class HdmiMode
    {
        public string mode;
        public int number;

        /// <summary>
        /// This constructor is the only place in this code that sets the two fields, but both stay
        /// public and writable afterwards.
        /// </summary>
        public HdmiMode(string mode, int number)
        {
            this.mode = mode;
            this.number = number;
        }
    }
}
