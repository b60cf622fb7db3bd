/*
 * Shows up to four servo channels as sliders and an on-screen joystick, and sends each user move
 * to the device as a signed 16-bit channel value through NetworkHelper.SendBinaryCommand. Status
 * from the packet parser is applied on the UI dispatcher: the layout type and the bitmask of
 * active channels are reapplied only when they change. Slider positions are copied in with a lock
 * flag set, so the value-changed handler does not echo them back. Each slider addresses one
 * channel, while the joystick and its arrow buttons drive channels 0 and 1.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalroLix
{
    /// <summary>
    /// Interaction logic for ServoScreenJoystick.xaml
    /// </summary>
    public partial class ServoScreenJoystick : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Starts at 255, so the first status carrying any other type runs SetJoystickType.
        /// </summary>
        byte current_joystick_type = 255;
        byte current_active_channels=0;
        Slider[] sliders;
        /// <summary>
        /// True while remote values are written into the sliders; Slider_ValueChanged then returns
        /// early so those writes are not sent back as commands.
        /// </summary>
        bool sliders_locked = false;

        public ServoScreenJoystick()
        {
            InitializeComponent();
            sliders = new Slider[4];
            sliders[0] = slider_servo1;
            sliders[1] = slider_servo2;
            sliders[2] = slider_servo3;
            sliders[3] = slider_servo4;
            onScreenJoystick.Moved += OnScreenJoystick_Moved;
            onScreenJoystick.onButton += OnScreenJoystick_onButton;
        }

        /// <summary>
        /// values must have at most four entries, one per slider; the packet parser always passes
        /// four.
        /// </summary>
        public void ShowServoControlJoystick(bool state,byte active_bits,byte type,byte[] values)
        {
            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (current_joystick_type!= type)
                {
                    SetJoystickType(type);
                }
                
                // Runs after SetJoystickType and overrides the main grid visibility it set. The
                // panel shows only when state is on, at least one channel bit is set and the type
                // is nonzero.
                if (state == true && active_bits > 0 && type > 0)
                {
                    if (main_grid.Visibility != Visibility.Visible) main_grid.Visibility = Visibility.Visible;
                }
                else
                {
                    if (main_grid.Visibility != Visibility.Collapsed) main_grid.Visibility = Visibility.Collapsed;
                }

                if (current_active_channels != active_bits)
                {
                    SetActiveChannels(type, active_bits);
                }

                //apply channel values
                sliders_locked = true;
                
                for (int n = 0; n < values.Length; n++)
                {
                    sliders[n].Value = (double)values[n];
                }
                // The joystick receives the channel 1 value as its first argument and the channel
                // 0 value as its second.
                onScreenJoystick.Set(values[1], values[0]);
                
                sliders_locked = false;

            }));
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sliders_locked) return;
            Slider itemx = (Slider)sender;
            // Maps the slider value around a midpoint of 50 to a signed 16-bit value: 50 gives 0,
            // 100 gives 32767 and 0 gives -32767. For example, 75 gives 0.5 * 32767 = 16383.5,
            // truncated to 16383.
            short val = (short)(((itemx.Value-50)/50) * 32767);
            // Stays -1 for a slider with any other name, and -1 is then sent as the channel.
            short channel = -1;
            switch(itemx.Name)
            {
                case "slider_servo1":
                    channel = 0;
                    break;
                case "slider_servo2":
                    channel = 1;
                    break;
                case "slider_servo3":
                    channel = 2;
                    break;
                case "slider_servo4":
                    channel = 3;
                    break;
            }
            NetworkHelper.SendBinaryCommand(5, 10, channel, val,0);
        }

        void SetJoystickType(byte type)
        { 
            current_joystick_type = type;

            // Any other type only records the value and leaves the areas as they were.
            switch (type)
            {
                case 0: //hidden by default
                    main_grid.Visibility = Visibility.Collapsed;
                    break;

                case 1: //sliders1 + onscreen joystick
                    main_grid.Visibility = Visibility.Visible;
                    servo_sliders1_area.Visibility = Visibility.Visible;
                    servo_sliders2_area.Visibility = Visibility.Visible;
                    servo_joystick_area.Visibility = Visibility.Collapsed;
                    break;

                case 2: //onscreen joystick joystick
                    main_grid.Visibility = Visibility.Visible;
                    servo_sliders1_area.Visibility = Visibility.Collapsed;
                    servo_sliders2_area.Visibility = Visibility.Visible;
                    servo_joystick_area.Visibility = Visibility.Visible;
                    break;
            }
        }

        void SetActiveChannels(byte type, byte active_bits)
        {
            current_active_channels = active_bits;

            for(int n=0;n< sliders.Length;n++)
            {
                if (sliders[n] != null)
                {
                    // Bit n controls slider n. active_bits 5 (binary 0101) shows sliders at
                    // indices 0 and 2 and collapses indices 1 and 3.
                    if (((active_bits >> n) & 0x1) == 1) sliders[n].Visibility = Visibility.Visible; else sliders[n].Visibility= Visibility.Collapsed;
                }
            }            
        }

        private void Servo_sliders_area_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a right click reacts; it opens the box settings window with "menu15" as its
            // argument.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                Status.overlay.ShowBoxSettingsWindow(true, "menu15","");
                return;
            }
        }

        private void OnScreenJoystick_Moved(OnScreenJoystick sender, VirtualJoystickEventArgs args)
        {
            // Converts the polar joystick reading (angle in degrees, distance) to two axes, scaled
            // so a distance of 100 gives ±32765. Angle 90 and distance 50 give cosine 0, so
            // channel 0 gets 0, and sine 1, so channel 1 gets 0.5 * 32765 = 16382.5, truncated to
            // 16382.
            double value2 = System.Math.Sin(args.Angle * System.Math.PI / 180) * args.Distance;
            short value1 = (short)((System.Math.Cos(args.Angle * System.Math.PI / 180) * args.Distance / 100) * 32765);
            short value2_16 = (short)((value2 / 100) * 32765);
            NetworkHelper.SendBinaryCommand(5, 10, 0, value1, 0);
            NetworkHelper.SendBinaryCommand(5, 10, 1, value2_16, 0);            
        }

        private void OnScreenJoystick_onButton(string name, bool state)
        {
            // Up and down drive channel 0, left and right drive channel 1. Each goes to ±32765
            // while pressed and back to 0 on release, and any other button name sends nothing.
            short value2 = 0;
            short value3 = 0;
            bool setValue2 = false;
            bool setValue3 = false;
            switch (name)
            {
                case "arrow_up":
                    if (state)
                    {
                        value2 = (short)(32765);
                        setValue2 = true;
                    }
                    else
                    {
                        value2 = (short)(0);
                        setValue2 = true;
                    }
                    break;
                case "arrow_down":
                    if (state)
                    {
                        value2 = (short)(-32765);
                        setValue2 = true;
                    }
                    else
                    {
                        value2 = (short)(0);
                        setValue2 = true;
                    }
                    break;
                case "arrow_left":
                    if (state)
                    {
                        value3 = (short)(-32765);
                        setValue3 = true;
                    }
                    else
                    {
                        value3 = (short)(0);
                        setValue3 = true;
                    }
                    break;
                case "arrow_right":
                    if (state)
                    {
                        value3 = (short)(32765);
                        setValue3 = true;
                    }
                    else
                    {
                        value3 = (short)(0);
                        setValue3 = true;
                    }
                    break;
            }
            if (setValue2)
            {
                NetworkHelper.SendBinaryCommand(5, 10, 0, value2, 0);
            }
            if (setValue3)
            {
                NetworkHelper.SendBinaryCommand(5, 10, 1, value3, 0);
            }
        }
    }
}
