/*
 * Tracks a Bluetooth gimbal from status packets and sends it JSON text commands. ParseStatus
 * decodes each packet into the shared btGimbalStatus, copies pan, tilt and roll into Status and
 * passes the result to the window. The first packet after a loss shows the window. A one-second
 * timer started by Init calls onLost once no packet has arrived for more than 1000
 * Network.GetTimestamp units, which clears the timestamp and hides the window.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;

namespace TalroLix
{
    public static class BtGimbalHelper
    {
		public static BtGimbalWindow Window;
		private static System.Timers.Timer timer;
		public static BtGimbalStatus btGimbalStatus = new BtGimbalStatus();
		/// <summary>
		/// Time of the last accepted packet; 0 means no gimbal is currently seen, so ParseStatus
		/// fires onFound once per appearance.
		/// </summary>
		private static double statusTimestamp = 0;

        public static void Init()
        {
            Log.Show("Gimbal Init");
          	Window = new BtGimbalWindow();
          	Window.Owner = Status.overlay;
			statusTimestamp = 0;
			timer = new System.Timers.Timer(1000);
			timer.Elapsed += Timer_Elapsed;
			timer.Enabled = true;
			timer.Start();
        }

        public static void End()
        {
			if (timer != null)
			{
				timer.Stop();
				timer.Elapsed -= Timer_Elapsed;
				timer.Dispose();
				timer = null;
			}
 			statusTimestamp = 0;
            HideWindow();
        }

		public static void ShowWindow()
		{
			// Timer_Elapsed runs on a thread-pool thread, so window calls are queued to the UI
			// dispatcher, and any exception from Window is dropped.
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
			{
				try
				{
					Window.Show();
				}
				catch
				{
				}
			} ));
		}

		public static void HideWindow()
		{
			Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
			{
				try
				{
					Window.Hide();
				}
				catch
				{
				}
			} ));
		}

		private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (statusTimestamp != 0)
			{
				if (Network.GetTimestamp() - statusTimestamp > 1000)
				{
					onLost();
				}
			}
		}

		private static void onFound()
		{
			Log.Show("BT gimbal control found");
			ShowWindow();
		}

		private static void onLost()
		{
			Log.Show("BT gimbal control lost");
			statusTimestamp = 0;
			try
			{
				// Sends the last decoded values so the window shows them before it is hidden.
				Window.ShowStatus(BtGimbalHelper.btGimbalStatus);
			}
			catch
			{
			}
			HideWindow();
		}


		public static void ParseStatus(byte[] data)
		{
			int n = 1;
			// Index 0 is skipped (n = 1) and 36 bytes follow, so packets shorter than 37 bytes are
			// ignored and do not refresh the timestamp.
			if (data == null || data.Length < n + 36) return;
			if (statusTimestamp == 0)
			{
				onFound();
			}
			statusTimestamp = Network.GetTimestamp();
			btGimbalStatus.gimbal_app_type = data[n];
			btGimbalStatus.device_connected = data[n+1] == 0x01;
			btGimbalStatus.device_model = data[n+2];
			btGimbalStatus.device_model_str = Encoding.ASCII.GetString(data, n+3, 20);
			// Byte n+23 packs the mode in its low four bits and the orientation lock in bit 7.
			btGimbalStatus.mode = (byte)(data[n+23] & 0x0f);
			btGimbalStatus.orientation_lock = ((data[n+23] >> 7) & 0x0F) == 0x01;
			
			// Each pair is a little-endian signed 16-bit value. Bytes 0x2C,0x01 give 300, so pan
			// is 30.0, and bytes 0xF6,0xFF give -10 through the short cast, so pan is -1.0.
			// Current and voltage divide by 100 instead.
			btGimbalStatus.pan =  (short)((data[n+24]) + (data[n+25] << 8))/10.0;
			btGimbalStatus.tilt = (short)((data[n+26]) + (data[n+27] << 8))/10.0;
			btGimbalStatus.roll = (short)((data[n+28]) + (data[n+29] << 8))/10.0;
			btGimbalStatus.current = (short)((data[n+30]) + (data[n+31] << 8))/100.0;
			btGimbalStatus.voltage = (short)((data[n+32]) + (data[n+33] << 8))/100.0;
			btGimbalStatus.battery_level = data[n+34];
			btGimbalStatus.battery_charging = data[n+35] == 0x01;
			
			Status.current_pan = btGimbalStatus.pan;
			Status.current_tilt = btGimbalStatus.tilt;
			Status.current_dutch = btGimbalStatus.roll;
			try
			{
				Window.ShowStatus(BtGimbalHelper.btGimbalStatus);
			}
			catch
			{
			}
		}
		
		public static void GimbalRecenter()
		{
			NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"normal\"}");
		}
		
		public static void GimbalSelfie()
		{
			NetworkHelper.SendString("!{\"cmd\":\"position\",\"param\":\"selfie\"}");
		}
		
		public static void GimbalSetMode(string mode)
		{
			NetworkHelper.SendString("!{\"cmd\":\"gimbal\",\"param\":\"mode\",\"value\":\"" + mode + "\"}");
		}
		
		public static void GimbalSetOrientationLock(string state)
		{
			NetworkHelper.SendString("!{\"cmd\":\"orientation\",\"param\":\"" + state + "\",\"value\":\"\"}");
		}
    }

	public class BtGimbalStatus
	{
		public bool device_connected;
		public byte gimbal_app_type;
		public byte device_model;
		public string device_model_str;
		public byte mode;
		public double pan;
		public double tilt;
		public double roll;
		public bool orientation_lock;
		public double current;
		public double voltage;
		public byte battery_level;
		public bool battery_charging;
	}
}
