/*
 * Reads channel values from a serial device and forwards them to the connected network device. A 1
 * s timer watches the link. While the Enabled flag is set and a port name is given, it opens the
 * port at 115200 baud when not active, and drops the link once no data has arrived for 1000 by
 * Network.GetTimestamp. Each received line starting with "$RM," is parsed into integers and sent
 * in the same custom-joystick packet layout Joystick uses. Enable and Disable do not change the
 * Enabled flag; Restart reads it to choose between them.
 */
using Newtonsoft.Json;
using System;
using System.IO.Ports;

namespace TalroLix
{
    public static class JoystickCustom
    {
        /// <summary>
        /// Holds the latest parsed values; its 32 slots limit how many values are taken from one
        /// line.
        /// </summary>
        private static int[] channels = new int[32];

        private static double rx_timestamp = 0;
        private static bool active = false;

        public static string ComPort;
        public static bool Enabled;
        private static SerialReader serialReader;
        private static System.Timers.Timer timer;

        public static void Init()
        {
			Log.Show("Custom Joystick Init");

            serialReader = new SerialReader();

			// The timer runs from Init on, but its ticks do nothing until Enabled is true and
			// ComPort is set.
			timer = new System.Timers.Timer(1000);
			timer.Enabled = true;
			timer.Elapsed += Timer_Elapsed;
		}

        public static void Close()
        {
            if (timer != null)
            {
				timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
				timer.Dispose();
                timer = null;
			}

            Log.Show("Custom Joystick Closed");
		}
		public static void Restart()
        {
			if (Enabled)
            {
                Enable();
            }
            else
            {
                Disable();
            }
		}

        public static void Enable()
        {
			Log.Show("Custom Joystick Enabled");

            // Handlers are detached from the old reader before it is closed, and the new reader is
            // opened on a later timer tick rather than here.
            if (serialReader != null)
            {
                serialReader.onReceive -= SerialReader_onReceive;
                serialReader.onError -= SerialReader_onError;
                serialReader.onClose -= SerialReader_onClose;
                serialReader.Close();
            }
            active = false;
            rx_timestamp = 0;

            serialReader = new SerialReader();
			serialReader.onReceive += SerialReader_onReceive;
			serialReader.onError += SerialReader_onError;
			serialReader.onClose += SerialReader_onClose;

			timer?.Start();
        }

        public static void Disable()
        {
            Log.Show("Custom Joystick Disabled");

			timer?.Stop();
			if (serialReader != null)
            {
                serialReader.Close();
                // After Disable the reader is gone until Enable creates a new one.
                serialReader = null;
            }
        }

        private static void TryOpen()
        {
            if (string.IsNullOrEmpty(ComPort))
            {
                return;
            }
            Log.Show($"Custom Joystick: Trying to open port {ComPort}");
            if (!serialReader.Open(ComPort, 115200))
            {
                active = false;
                return;
            }
            active = true;
        }

        private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!Enabled)
            {
                return;
            }

            if (string.IsNullOrEmpty(ComPort))
            {
                return;
            }

            // An rx_timestamp of 0 means nothing has been received since the last reset, so a port
            // that opens but never sends is not treated as lost.
            if (rx_timestamp != 0 && Network.GetTimestamp() - rx_timestamp >= 1000)
            {
                rx_timestamp = 0;
                onLost();
                return;
            }

            if (!active)
            {
                TryOpen();
            }
        }

        private static void onLost()
        {
            // Runs once per opened link. The reader is kept, and TryOpen reopens it on a later
            // tick.
            if (!active)
            {
                return;
            }

			Log.Show("Custom Joystick Lost");
            active = false;

			if (serialReader != null)
            {
                serialReader.Close();

			}
		}

		private static void SerialReader_onClose()
        {
            onLost();
        }

		private static void SerialReader_onError()
        {
            onLost();
        }

		private static void SerialReader_onReceive(string data)
        {
            // Any line, even one that is not an $RM sentence, counts as activity for the loss
            // check.
            rx_timestamp = Network.GetTimestamp();

			data = data.Trim();

			if (!data.StartsWith("$RM,"))
            {
                return;
            }

			// Parsing starts after the four-character prefix.
			var CHANNON_COUNT = ParseCsvInts(data, 4, channels);

			SendBuffer(channels, CHANNON_COUNT, 0);
		}

		private static void SendBuffer(int[] channels, int axis_count, int buttons_count)
        {
            const int header_size = 8;
            // Variable-size packet: 8 header bytes, then 2 little-endian bytes per channel, with
            // the button mask always zero. Example: a value of 1500 is written as DC 05.
            int buffer_size = header_size + (axis_count * 2);

            var buffer = new byte[buffer_size];

            UInt32 buttons = 0;
            buffer[0] = 0x05; // VelocityAckbuffer
            buffer[1] = 0x16; // VelocityJoystickCustomData
            buffer[2] = (byte)axis_count;
            buffer[3] = (byte)buttons_count;
            buffer[4] = (byte)((buttons >> 0) & 0xFF);
            buffer[5] = (byte)((buttons >> 8) & 0xFF);
            buffer[6] = (byte)((buttons >> 16) & 0xFF);
            buffer[7] = (byte)((buttons >> 24) & 0xFF);

            for (int i = 0; i < axis_count; i++)
            {
                // Values go out as parsed, without the offset that Joystick.SendBuffer adds.
                ushort converted_u16 = (ushort)channels[i];
                buffer[header_size + (i*2) + 0] = (byte)(converted_u16 & 0xFF);
                buffer[header_size + (i*2) + 1] = (byte)((converted_u16 >> 8) & 0xFF);
            }

            if (NetworkHelper.currentDevice != null && NetworkHelper.currentDevice.Connected)
            {
                NetworkHelper.SendBinaryBuffer(buffer);
            }
        }
        public static int ParseCsvInts(string line, int offset, int[] output)
        {
            int value = 0;
            int index = 0;

            for (int i = offset; i < line.Length; i++)
            {
                char c = line[i];
                if (c == ',')
                {
                    // Stops before the last slot so the final write after the loop still fits. At
                    // most output.Length values are stored, and the rest of the line is ignored.
                    if (index >= output.Length - 1)
                    {
                        break;
                    }
                    output[index++] = value;
                    value = 0;
                }
                else
                {
                    // Digits accumulate as decimal with no sign handling. Example: "1500,1600"
                    // stores 1500 at the comma and 1600 after the loop, returning 2; a trailing
                    // comma adds a final 0.
                    value = (value * 10) + (c - '0');
                }
            }

            output[index++] = value;

            return index;
        }
    }
}
