/*
 * Holds what the program knows about one device: address, timestamp, app type, firmware version,
 * status flags, client count and measured answer latency. Read-only properties turn these raw
 * values into display text such as host:port, a dotted version, latency in milliseconds, time
 * since the timestamp and the app type's name. PreviewImage uses a stream supplied for the device
 * if there is one. Otherwise it loads a bundled picture that GetImageFilename picks from the app
 * type code.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Globalization;
using System.IO;

namespace TalroLix
{
    //Connected device
    public class Device
    {
        /// <summary>
        /// Backing field for Name; the value is trimmed both when stored and when read.
        /// </summary>
        string _Name;
        public bool Connected { get; set; } = false;
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Subtracted from Network.GetTimestamp() in TimeDelta.
        /// </summary>
        public double Timestamp { get; set; }
        /// <summary>
        /// Numeric type code, used as the key into Types.AppTypes and as the case value in
        /// GetImageFilename.
        /// </summary>
        public byte AppType { get; set; }
        public bool LocalApp { get; set; } = false;
        public bool BoardSupported { get; set; }
        public bool LicenseOk { get; set; }
        public bool BoardOk { get; set; }
        public byte ClientsCount { get; set; }

        public byte FirmwareVersionMajor { get; set; }
        public byte FirmwareVersionMinor { get; set; }
        public byte FirmwareVersionBuild { get; set; }
        public string FirmwareVersionStr
        {
            get
            {
                // All three parts zero means no version is known, so the text is empty; otherwise,
                // for example, 1, 4 and 12 give "1.4.12".
                if (FirmwareVersionMajor == 0 && FirmwareVersionMinor == 0 && FirmwareVersionBuild == 0) return "";
                return FirmwareVersionMajor.ToString() + "." + FirmwareVersionMinor.ToString() + "." + FirmwareVersionBuild.ToString();
            }
        }

        public double AnswerLatency { get; set; }
        public string AnswerLatencyString
        {
            get
            {
                // A fresh format info with "." as the separator keeps the text the same under any
                // culture: 3.5 gives "3.50 ms".
                NumberFormatInfo nfi = new NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";
                return AnswerLatency.ToString("F2", nfi) + " ms";
            }
        }

        public string Addr
        {
            get { return Host + ":" + Port.ToString(); }
        }
        public string TimeDelta
        {
            // Elapsed value since Timestamp, rounded to a whole number by F0.
            get { return (Network.GetTimestamp() - Timestamp).ToString("F0") + "ms"; }
        }
        public string AppTypeStr
        {
            get
            {
                string result = "";
                // Any exception from the lookup, such as a code with no entry, yields an empty
                // string.
                try
                {
                    result = Types.AppTypes[AppType];
                }
                catch { }
                return result;
            }
        }
        public string Name
        {
            // A null name stays null on both get and set.
            get { return _Name?.Trim(); }
            set { _Name = value?.Trim(); }
        }
        /// <summary>
        /// When set, this stream replaces the bundled picture in PreviewImage.
        /// </summary>
        public MemoryStream PreviewImageMS;
        public BitmapImage PreviewImage
        {
            get
            {
                if(PreviewImageMS == null)
                {
                    // Unlisted types have no bundled file, so no image is returned for them.
                    string filename = GetImageFilename(AppType);
                    if (filename == null) return null;
                    // Pack URI into the application's Resources/cams folder; a new BitmapImage is
                    // created on each get.
                    return new BitmapImage(new Uri("pack://application:,,,/Resources/cams/" + filename));
                }

                // Rewinds the shared stream and decodes a new BitmapImage from it on every read.
                return Common.MakeBitmapImageFromMemoryStream(PreviewImageMS);
            }
        }

        /// <summary>
        /// Maps an app type code to a bundled image filename. Codes with no case, which are 35, 36,
        /// negatives and anything above 38, return null. The order of the cases does not matter to
        /// the switch. Several codes share a picture, for example 14 and 15; 22 and 32; 23, 30 and
        /// 33; and 26 and 34.
        /// </summary>
        public static string GetImageFilename(int type)
        {
            string filename = null;
            switch (type)
            {
                case 0: filename = "dji_osmo.png";                      break;      //Osmo
                case 1: filename = "dji_wired_adapter.png";             break;      //Adapter
                case 2: filename = "dji_zenmuse.png";                   break;      //Zenmuse
                case 3: filename = "dji_osmo_pocket.png";               break;      //OsmoPocket
                case 4: filename = "dji_osmo_pocket_wireless.png";      break;      //Pocket+Transmission
                case 5: filename = "dji_osmo_action.png";               break;      //Action
                case 6: filename = "gopro.jpg";                         break;      //GoPro
                case 7: filename = "xiaomi_yi_4k.jpg";                  break;      //XiaomiYi 4k
                case 8: filename = "dji_mavicpro2.png"; filename = "dji_mavicpro2.png"; break;     //DJI mavic pro 2
                case 9: filename = "stereopi.jpg";                      break;      //Raspberry StereoPi
                case 10: filename = "insta360_x4.png";                  break;      //Insta360 X4
                case 11: filename = "oculus_quest.jpg";                 break;      //Oculus quest
                case 12: filename = "obsbot_tail.jpg";                  break;      //OBSBOT Tail
                case 13: filename = "rtsp_camera.jpg";                  break;      //RTSP Camera
                case 18: filename = "ndi_client.png";                   break;      //NDI Client
                case 19: filename = "rtmp_client.png";                  break;      //RTMP Client
                case 14: filename = "dji_pocket2.png";                  break;      //DJI Pocket2
                case 15: filename = "dji_pocket2.png";                  break;      //DJI Pocket2+
                case 16: filename = "remote_client.png";                break;      //Remote client
                case 17: filename = "dji_fpv_goggles.jpg";              break;      //DJI FPV goggles
                case 20: filename = "dji_renrotec.png";                 break;      //DJI HR Camera
                case 21: filename = "webcam.jpg";                       break;      //Webcam
                case 22: filename = "djimini3pro.png";                  break;      //DJI Mini3 Pro
                case 23: filename = "dji_goggles3.png";                 break;      //DJI Goggles3
                case 24: filename = "jetson_nano_cam.png";              break;      //Jetson Nano
                case 25: filename = "djiaction4.jpg";                   break;      //Action 4
                case 26: filename = "dji_pocket3.png";                  break;      //Pocket 3
                case 29: filename = "dji_h20t.jpg";                     break;      //H20t
                case 28: filename = "dji_pilot.png";                    break;      //Mavic Pilot
                case 30: filename = "dji_goggles3.png";                 break;      //Goggles 2
                case 31: filename = "dji_sdr.png";                      break;      //DJI SDR
                case 32: filename = "djimini3pro.png";                  break;      //Figure 8 (DJI Mini3 Pro)
                case 33: filename = "dji_goggles3.png";                 break;      //Figure 8 (DJI Goggles3)
                case 27: filename = "airplay.png";                      break;      //AirPlay
                case 34: filename = "dji_pocket3.png";                  break;      //Action 5 Pro
                case 37: filename = "youtube.png";                      break;      //YouTube
                case 38: filename = "djircpro2.png";                    break;      //DJI RC
            }
            return filename;
        }
    }
}
