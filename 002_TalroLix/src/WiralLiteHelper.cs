/*
 * Tracks a remote control unit through status packets and sends it movement commands. ParseStatus
 * decodes a packet into the shared wiralStatus, marks the link live, and pushes the status to two
 * dialogs. A 1-second timer declares the link lost when no packet has arrived recently, and hides
 * the window. A second timer polls the joystick, every 50 ms when one is found, and sends Move
 * commands when the scaled stick value changes. Init must run before the other members, since it
 * creates Window and the timers.
 */
using System;
using System.Threading;
using System.Timers;

namespace TalroLix
{
    /// <summary>
    /// Filled by ParseStatus; multi-byte fields are read little-endian from fixed packet offsets.
    /// </summary>
    public class WiralStatus
    {
        public bool remote_connected;
        public bool mainunit_connected;
        public bool startpoint_ready;
        public bool endpoint_ready;

        public UInt16 current_distance;
        public UInt16 max_distance;

        /// <summary>
        /// Bytes 8–9, read as a two's-complement value, so the sign carries the direction.
        /// </summary>
        public Int16 current_speed;     // знаковый
        public byte max_speed;          // максимальная абсолютная скорость

        public UInt16 last_set_speed;

        // Дополнительные поля устройства
        public bool tictac;
        public byte tictac_speed;
        public UInt16 tictac_next_distance;
        public UInt16 tictac_counter;
        public UInt32 tictac_tic_time;     // мс
        public UInt32 tictac_prev_tic_time;

        public byte default_speed;
        public byte battery_level;
    }

    public static class WiralLiteHelper
    {
        /// <summary>
        /// A single instance that ParseStatus overwrites in place and passes to both dialogs.
        /// </summary>
        public static WiralStatus wiralStatus = new WiralStatus();
        /// <summary>
        /// Value of Network.GetTimestamp at the last packet; 0 means no live link, which
        /// Timer_Elapsed skips.
        /// </summary>
        private static double statusTimestamp = 0;

        public static WiralLiteWindow Window = null;

        private static System.Timers.Timer? timer;
        private static System.Timers.Timer? joystickTimer;



        public static void Init()
        {
            Log.Show("Wiral Lite Init");
            Window = new WiralLiteWindow();
            // The owner is Status.overlay cast to a WPF Window.
            Window.Owner = (System.Windows.Window?)Status.overlay;

            // Starting from 0 makes the first packet count as a new connection to the loss timer.
            statusTimestamp = 0; // Сброс счетчика статуса

            // Таймер контроля состояния связи 1 Гц
            timer = new System.Timers.Timer(1000);
            timer.Elapsed += Timer_Elapsed;
            timer.Enabled = true;
            timer.Start();

            // Таймер проверки джойстика раз в секунду
            joystickTimer = new System.Timers.Timer(1000);
            joystickTimer.Elapsed += JoystickTimer_Elapsed;
            joystickTimer.Enabled = true;
            joystickTimer.Start();            
        }

        /// <summary>
        /// Stops and disposes both timers, clears the link timestamp and hides the window.
        /// remote_connected is left as it is.
        /// </summary>
        public static void End()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
                timer = null;
            }

            if (joystickTimer != null)
            {
                joystickTimer.Stop();
                joystickTimer.Elapsed -= JoystickTimer_Elapsed;
                joystickTimer.Dispose();
                joystickTimer = null;
            }

            statusTimestamp = 0;
            HideWindow();
        }

        /// <summary>
        /// Runs on the UI dispatcher so it can be called from timer threads; Clear runs before
        /// Show, and any exception is swallowed.
        /// </summary>
        public static void ShowWindow()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke((ThreadStart)(() =>
            {
                try
                {
                    Window.Clear();
                    Window.Show();
                }
                catch { }
            }), Array.Empty<object>());
        }





        public static void HideWindow()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke((ThreadStart)(() =>
            {
                try
                {
                    Window.Clear();
                    Window.Hide();
                }
                catch { }
            }), Array.Empty<object>());
        }






        /// <summary>
        /// Example: last packet at 5000 and now 6200 gives 1200 &gt; 1000, so the link is marked
        /// lost once and the timestamp is cleared to stop further checks.
        /// </summary>
        private static void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (statusTimestamp != 0 && Network.GetTimestamp() - statusTimestamp > 1000)
            {
                statusTimestamp = 0;
                onLost();
            }
        }
        /// <summary>
        /// Called on the first packet after a loss or at startup.
        /// </summary>
        private static void onFound()
        {
            Log.Show("Wiral Lite control found");
            wiralStatus.remote_connected = true;

            ShowWindow();               
        }
        /// <summary>
        /// Both dialogs get the status with remote_connected false before the window is hidden.
        /// </summary>
        private static void onLost()
        {
            Log.Show("Wiral Lite control lost");
            wiralStatus.remote_connected = false;

            try { Status.overlay.boxSettingsWindow.wirallite_dialog.ShowStatus(wiralStatus); }
            catch { }
            try { Window.ShowStatus(wiralStatus); }
            catch { }

            HideWindow();
        }

        


        /// <summary>
        /// Layout: bytes 1–3 are flags, 4–11 are distances, speed and limits, 12–25 are the tic-tac
        /// block, and 26–28 are optional battery and last-set speed. Byte 0 is not read.
        /// </summary>
        public static void ParseStatus(byte[] data)
        {
            // Packets shorter than 26 bytes are dropped without touching the status or the
            // timestamp.
            if (data.Length < 26) return;

            // onFound runs only on the transition to connected; it shows the window.
            if (wiralStatus.remote_connected == false)
                onFound();

            statusTimestamp = Network.GetTimestamp();
            wiralStatus.remote_connected = true;
            wiralStatus.mainunit_connected = data[1] == 1;

            wiralStatus.startpoint_ready = data[2] == 1;
            wiralStatus.endpoint_ready = data[3] == 1;
            // Example: data[4]=0x10, data[5]=0x02 gives 0x0210 = 528.
            wiralStatus.current_distance = (UInt16)(data[4] + (data[5] << 8));
            wiralStatus.max_distance = (UInt16)(data[6] + (data[7] << 8));
            // Example: bytes 0x38, 0xFF give 0xFF38, which casts to -200.
            wiralStatus.current_speed = (Int16)(data[8] + (data[9] << 8));
            wiralStatus.max_speed = data[10];
            wiralStatus.default_speed = data[11];


            // A packet of exactly 26 bytes has no byte 26, so the indexer throws and battery_level
            // falls back to 0; last_set_speed does the same for bytes 27–28.
            try { wiralStatus.battery_level = data[26]; } catch { wiralStatus.battery_level = 0; }
            try { wiralStatus.last_set_speed = (UInt16)(data[27] + (data[28] << 8));} catch { wiralStatus.last_set_speed = 0; }

           

            // Доп. блок
            wiralStatus.tictac = data[12] == 1;
            wiralStatus.tictac_speed = data[13];
            wiralStatus.tictac_next_distance = (UInt16)(data[14] + (data[15] << 8));
            wiralStatus.tictac_counter = (UInt16)(data[16] + (data[17] << 8));

            // The shifted int can be negative when data[21] ≥ 0x80, but the unchecked UInt32 cast
            // keeps the same bit pattern.
            wiralStatus.tictac_tic_time =
                (UInt32)(
                    (data[18]) +
                    (data[19] << 8) +
                    (data[20] << 16) +
                    (data[21] << 24)
                );

            wiralStatus.tictac_prev_tic_time =
                (UInt32)(
                    (data[22]) +
                    (data[23] << 8) +
                    (data[24] << 16) +
                    (data[25] << 24)
                );

            // Each dialog update is wrapped in its own try, so a missing dialog does not stop the
            // other update.
            try { Status.overlay.boxSettingsWindow.wirallite_dialog.ShowStatus(wiralStatus); }
            catch { }
            try { Window.ShowStatus(wiralStatus); }
            catch { }
        }








        public static void Move(Int16 position, Int32 speed)
        {
            // Sends a JSON text prefixed with "!". Example: Move(5, 100) gives
            // !{"cmd":"wiral","param":"position","value":"set","value2":"5","value3":"100"}.
            NetworkHelper.SendString("!{\"cmd\":\"wiral\",\"param\":\"position\",\"value\":\"set\",\"value2\":\"" + position.ToString() + "\",\"value3\":\"" + speed.ToString() + "\"}");
        }

        public static void SetTicTacMode(bool state, int speed)
        {
            // The state is sent as "1" or "0".
            NetworkHelper.SendString("!{\"cmd\":\"wiral\",\"param\":\"mode\",\"value\":\"tic-tac\",\"value2\":\"" + (state ? 1 : 0).ToString() + "\",\"value3\":\"" + speed.ToString() + "\"}");
        }

        public static void SetSpeed(int speed)
        {
            NetworkHelper.SendString("!{\"cmd\":\"wiral\",\"param\":\"speed\",\"value\":\"set\",\"value2\":\"" + speed.ToString() + "\"}");
        }





        /// <summary>
        /// Speeds up polling to 50 ms when a joystick is found and falls back to 1000 ms otherwise;
        /// it skips a tick while Joystick.Busy is set.
        /// </summary>
        private static void JoystickTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (Joystick.Found)
            {
                joystickTimer.Interval = 50;
                if (Joystick.Busy == false) ParseJoystick();
            }
            else
                joystickTimer.Interval = 1000;
        }
        /// <summary>
        /// Last scaled value sent, so Move is sent only when the stick's integer speed changes.
        /// </summary>
        private static int joystick_prev_value1 = 0;
        private static void ParseJoystick()
        {
            double value1 = Joystick.Channels[(int)Joystick.Actions.WIRAL_MOVE].value;
            // Example: stick 0.5 with max_speed 200 gives 100, and -0.5 gives -100; the int cast
            // truncates toward zero.
            int value1I = (int)(value1 * wiralStatus.max_speed);

            if (joystick_prev_value1 != value1I)
            {
                joystick_prev_value1 = value1I;

                int direction = 0;
                // Positive input selects direction 65535 and everything else selects 0; a stick at
                // 0 sends direction 0 with speed 0.
                if (value1 > 0) direction = 65535;
                if (value1 < 0) direction = 0;

                // (Int16)65535 is -1 under unchecked conversion, so the positive direction reaches
                // Move as position -1.
                Move((Int16)direction, (Int16)(Math.Abs(value1I)));
            }
        }
    }
}
