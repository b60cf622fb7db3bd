/*
 * Enumerations for source app, local server, gimbal and remote-control state, plus display-name
 * arrays indexed by enum value and small id/name and command records. AppTypes holds one name per
 * AppType value from 0 to 38, GimbalTypes one per GimbalType, and RC_State_Strings one per
 * RC_STATE. Each array position matches the enum's numeric value, so enum and array must change
 * together.
 */
using System;

namespace TalroLix
{
    public static class Types
    {
        public enum AppType
        {
            APP_CS_DJI_OSMO = 0,
            APP_CS_DJI_OSMO_WIRED_USB = 1,
            APP_CS_DJI_ZENMUSE = 2,
            APP_CS_DJI_POCKET_USB = 3,
            APP_CS_DJI_POCKET_WIRELESS = 4,
            APP_CS_DJI_ACTION_WIRELESS = 5,
            APP_CS_GOPRO = 6,
            APP_CS_XIAOMI_YI_WIRELESS = 7,
            APP_CS_PHANTOM_USB = 8,
            APP_CS_STEREOPI = 9, // app stereopi stream, raspberrypi
            APP_CS_INSTA360 = 10,
            APP_CS_OCULUS = 11,
            APP_CS_OBSBOTTAIL = 12,
            APP_CS_RTSP = 13,
            APP_CS_DJI_POCKET2_USB = 14,
            APP_CS_DJI_POCKET2_WIRELESS = 15,
            APP_CS_REMOTE_CLIENT = 16,
            APP_CS_DJI_FPV_GOGGLES = 17,
            APP_CS_NDI_RECEIVER = 18,
            APP_CS_RTMP_RECEIVER = 19,
            APP_CS_DJI_RENROTEC = 20,
            APP_CS_WEBCAM = 21,
            APP_CS_DJI_MINI2 = 22,
            APP_CS_DJI_AVATA = 23,
            APP_CS_JETSON_CAMERA = 24,
            APP_CS_DJI_ACTION234 = 25,
            APP_CS_DJI_POCKET3 = 26,
            APP_CS_AIRPLAY = 27,
            APP_CS_DJI_PILOT = 28,
            APP_CS_DJI_SKYPORT = 29,
            APP_CS_DJI_GOGGLES3_WIRELESS = 30,
            APP_CS_DJI_SDR = 31,
            APP_CS_DJI_MINI2_PRO = 32,
            APP_CS_DJI_AVATA_PRO = 33,
            APP_CS_DJI_WEBCAM = 34,
            APP_CS_ZHIYUN_RIDER_M = 35,
            APP_CS_DJI_RONIN_SC = 36,
            APP_CS_YOUTUBE = 37,
            APP_CS_DJI_RCPRO = 38
        };

        public enum LocalServerType
        {
            None = 0,
            OsmoAction = 1,
            PocketOsmo = 2,
            Osmo = 3,
            Pocket2 = 4,
            RenroTec = 5,
            FpvGoggles = 6,
            Insta360 = 7,
            Goggles3Usba = 8
        }

        /// <summary>
        /// Looked up by AppType's numeric value; the 39 entries line up with values 0–38, so a new
        /// AppType needs its name added at the same position.
        /// </summary>
        public static string[] AppTypes = { "DJI Osmo/Osmo+/Pro/RAW Wi-Fi", "DJI Osmo Pro/RAW with Wired video adapter",
                "DJI Zenmuse", "DJI Pocket Osmo USB", "DJI Pocket Osmo Wi-Fi",
                "DJI Osmo Action", "GoPro", "Xiaomi Yi", "DJI Go4 drones", 
                "StereoPi/Raspberry Pi", "Insta360", "Meta Quest (Android screen capture)" , "OBSBOT Tail", "RTSP/ONVIF camera", 
                "DJI Pocket 2 USB", "DJI Pocket 2 Wi-Fi", "Melbevik Remote Client", "DJI FPV Goggles V1/V2",  "NDI receiver", "RTMP receiver", "DJI RenroTec",
                "Webcam", "DJI RC-N1,RC-N2,RC-N3", "DJI Goggles3/Goggles2/Integra/N3","Jetson Nano Camera",
                "DJI Action 2/3/4", "DJI Pocket 3", "AirPlay", "DJI Pilot drones", "DJI Skyport cams",
                "DJI Goggles3 USB-A", "DJI SDR", "DJI RC-N1,RC-N2,RC-N3 Pro", "DJI Goggles3/Goggles2/Integra/N3 Pro", "DJI Webcam",
                "Zhiyun Rider M", "DJI Ronin", "Youtube Receiver", "DJI RC Pro/Pro2" };

        /// <summary>
        /// Entry 0 is empty, matching APP_GIMBAL_NONE.
        /// </summary>
        public static string[] GimbalTypes = { "",  "Zhiyun Rider M", "DJI Ronin S/S2/SC/SC2" };

        public enum GimbalType
        {
            APP_GIMBAL_NONE = 0,
            APP_GIMBAL_ZHIYUN_RIDER_M = 1,
            APP_GIMBAL_DJI_RONIN_SC = 2,
        }

        public enum RC_STATE
        {
            NONE = 0, 
            ACTIVE = 1,
            CALIBRATION_MINMAX = 2, 
            CALIBRATION_MINMAX_FINISH = 3, 
            CALIBRATION_CENTER = 4
        }

        /// <summary>
        /// NONE and ACTIVE map to empty strings; only the three calibration states have text.
        /// </summary>
        public static string[] RC_State_Strings = { "", "", "Calibration min/max", "Calibration min/max finished", "Calibration center"};
    }

    /// <summary>
    /// Pairs a numeric id with a display name; the parameterless constructor allows creation
    /// through the property setters alone.
    /// </summary>
    public class ApptypeItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public ApptypeItem() { }
        public ApptypeItem(int id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }

    public class GimbalTypeItem
    {
        public int id { get; set; }
        public string name { get; set; }
        public GimbalTypeItem() { }
    }

    /// <summary>
    /// Three strings: a command, its parameter and its value.
    /// </summary>
    public class BoardConfig
    {
        public string cmd;
        public string param;
        public string value;

        public BoardConfig()
        {
        }
    }
}
