/*
 * Plays short voice WAV files for device, camera, connection, power and temperature events. Init
 * opens one MediaPlayer per AlertType from the voice folder next to the assembly. Play maps the
 * type to a group, checks the master Enabled flag and that group's bit in Alerts, then restarts
 * the sound on the WPF dispatcher.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace TalroLix
{
    public static class VoiceAlerts
    {
        /// <summary>
        /// Master switch; Play returns at once while it is false, whatever Alerts holds.
        /// </summary>
        public static bool Enabled = false;
        /// <summary>
        /// Bit n enables AlertGroup n: Camera = 2 needs bit 2 (value 4), so Alerts = 4 allows only
        /// the camera sounds.
        /// </summary>
        public static UInt32 Alerts = 0; // Битовая маска
        public static Int64 pingAlertMs = 0;

        /// <summary>
        /// Null until Init runs; indexed by the int value of AlertType.
        /// </summary>
        private static MediaPlayer[]? voiceAlerts;

        /// <summary>
        /// Each value is used as a bit position in Alerts, not as a flag value.
        /// </summary>
        public enum AlertGroup
        {
            None = 0,
            Device = 1,
            Camera = 2,
            Connection = 3,
            Power = 4,
            Temperature = 5
        };

        /// <summary>
        /// Values 0..7 index voiceAlerts; LastItem is the array length, not a sound.
        /// </summary>
        public enum AlertType
        {
             DeviceConnected = 0,
             DeviceDisconnected = 1,
             CameraConnected = 2,
             CameraDisconnected = 3,
             ConnectionUnstable = 4,
             PowerBad = 5,
             PowerGood = 6,
             TemperatureDanger = 7,
             LastItem = 8
         }

        /// <summary>
        /// Shifts the mask right by the group number and tests bit 0; None tests bit 0 of Alerts.
        /// </summary>
        public static bool isEnabled(AlertGroup group)
        {
            int bit_index = (int)group;
            return ((Alerts >> bit_index) & 1) == 1;           
        }


        public static void Init()
        {
            Log.Show("Voice alerts Init");

            // Sound paths are built from the folder that holds the executing assembly.
            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

            // LastItem is 8, so there are eight slots, one per sound.
            voiceAlerts = new MediaPlayer[(int)AlertType.LastItem];

            voiceAlerts[(int)AlertType.DeviceConnected] = new MediaPlayer();
            // Every player is opened with volume 0; Play sets it to 1 just before playing.
            voiceAlerts[(int)AlertType.DeviceConnected].Volume = 0;
            voiceAlerts[(int)AlertType.DeviceConnected].Open(new Uri(appDir + "/voice/device_connected.wav"));

            voiceAlerts[(int)AlertType.DeviceDisconnected] = new MediaPlayer();
            voiceAlerts[(int)AlertType.DeviceDisconnected].Volume = 0;
            voiceAlerts[(int)AlertType.DeviceDisconnected].Open(new Uri(appDir + "/voice/device_disconnected.wav"));

            voiceAlerts[(int)AlertType.CameraConnected] = new MediaPlayer();
            voiceAlerts[(int)AlertType.CameraConnected].Volume = 0;
            voiceAlerts[(int)AlertType.CameraConnected].Open(new Uri(appDir + "/voice/camera_connected.wav"));

            voiceAlerts[(int)AlertType.CameraDisconnected] = new MediaPlayer();
            voiceAlerts[(int)AlertType.CameraDisconnected].Volume = 0;
            voiceAlerts[(int)AlertType.CameraDisconnected].Open(new Uri(appDir + "/voice/camera_disconnected.wav"));

            voiceAlerts[(int)AlertType.ConnectionUnstable] = new MediaPlayer();
            voiceAlerts[(int)AlertType.ConnectionUnstable].Volume = 0;
            voiceAlerts[(int)AlertType.ConnectionUnstable].Open(new Uri(appDir + "/voice/unstable_connection.wav"));

            voiceAlerts[(int)AlertType.PowerBad] = new MediaPlayer();
            voiceAlerts[(int)AlertType.PowerBad].Volume = 0;
            voiceAlerts[(int)AlertType.PowerBad].Open(new Uri(appDir + "/voice/bad_power.wav"));

            voiceAlerts[(int)AlertType.PowerGood] = new MediaPlayer();
            voiceAlerts[(int)AlertType.PowerGood].Volume = 0;
            voiceAlerts[(int)AlertType.PowerGood].Open(new Uri(appDir + "/voice/power_good.wav"));

            voiceAlerts[(int)AlertType.TemperatureDanger] = new MediaPlayer();
            voiceAlerts[(int)AlertType.TemperatureDanger].Volume = 0;
            voiceAlerts[(int)AlertType.TemperatureDanger].Open(new Uri(appDir + "/voice/danger_temperature.wav"));
        }

        /// <summary>
        /// Can be called from any thread, because the work is queued to the application dispatcher,
        /// where the MediaPlayer objects belong.
        /// </summary>
        public static void Play(AlertType type)
        {
            if (Enabled == false) return;

            // A type not in the switch would stay None and be checked against bit 0.
            AlertGroup group = AlertGroup.None;
            switch (type) 
            {
                case AlertType.CameraConnected:
                case AlertType.CameraDisconnected: group = AlertGroup.Camera; break;

                case AlertType.DeviceConnected:
                case AlertType.DeviceDisconnected: group = AlertGroup.Device; break;

                case AlertType.ConnectionUnstable: group = AlertGroup.Connection; break;
                
                case AlertType.PowerBad:
                case AlertType.PowerGood: group = AlertGroup.Power; break;

                case AlertType.TemperatureDanger: group = AlertGroup.Temperature; break;
            }

            if(isEnabled(group) == false) return;

            System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Threading.ThreadStart)delegate
            {
                try
                {
                    // Stops first and then rewinds to zero, so repeating an alert restarts it from
                    // the beginning. Any exception is swallowed, including the null array before
                    // Init.
                    voiceAlerts![(int)type].Stop();
                }
                catch (Exception)
                {
                }
                try
                {
                    voiceAlerts![(int)type].Position = new TimeSpan(0);
                    voiceAlerts[(int)type].Volume = 1;
                    voiceAlerts[(int)type].Play();
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
