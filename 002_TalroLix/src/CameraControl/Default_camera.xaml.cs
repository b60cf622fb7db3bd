/*
 * Turns mouse drags and movement keys into pan, tilt and zoom speed commands, which it sends
 * through NetworkHelper.SendBinaryCommand with 5 as the first argument. A drag begins in
 * onMouseDownUniversal, which records the origin in startX and startY. onMouseMoveUniversal turns
 * the offset from that origin into signed 16-bit speeds and sends them when they change, and
 * onMouseUpUniversal clears the origin and sends zero speeds. These three methods share startX,
 * startY and the last sent speeds, and a pointer event right of the overlay width minus the right
 * control block's width cancels the drag. ParseKey keeps its own pan and tilt speeds for keys and
 * always sends both together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
namespace TalroLix.CameraControl
{
    public partial class Default_camera : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Host window; the only use here is setting its cursor on load.
        /// </summary>
        public PlayerWindow player;

        private System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Drag origin in pointer coordinates. A value of 0 in either field means no drag is in
        /// progress, so a press at exactly 0 on an axis leaves that axis unset and moves send
        /// nothing.
        /// </summary>
        double startX = 0;
        double startY = 0;
        /// <summary>
        /// Last speeds sent by a drag, compared on each move so unchanged speeds are not resent; a
        /// release over the right panel zeroes them when it sends the stop.
        /// </summary>
        Int16 prev_value1 = 0;
        Int16 prev_value2 = 0;

        /// <summary>
        /// Keyboard speeds as fractions of 65535. They are held across key events, so a pan key and
        /// a tilt key pressed together both stay in every sent command.
        /// </summary>
        double pan_speed_keyboard = 0;
        double tilt_speed_keyboard = 0;

        public Default_camera(PlayerWindow player)
        {
            this.player = player;
            InitializeComponent();

        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the host window's cursor, not this control's, to SizeAll while the panel is
            // loaded.
            player.Cursor = Cursors.SizeAll;
            
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void Parse (byte[] data)
        {
            
        }

        public void ParseBinary(byte[] data)
        {
        }


        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            Image b = (Image)sender;
            

        }
        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }
        private void ToggleSettingsWindow()
        {
        
        }
        private void SettingsWindow_onClosed()
        {
            
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            string action = b.Name;

            
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox b = (ComboBox)sender;
            string id = string.Empty;
            // A null selection or an item that is not a ComboBoxItem throws here, and the empty
            // catch then leaves id as string.Empty.
            try
            {
                ComboBoxItem item = (ComboBoxItem)b.SelectedItem;
                id = item.Content.ToString();
            }
            catch { }
            string action = b.Name;
            
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
                Slider b = (Slider)sender;
                string action = b.Name;
            
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
        }


        private void ShowMainGrid(bool state)
        {
                    // Dispatcher.Invoke runs the change synchronously on the UI thread, so a
                    // caller on another thread can toggle maingrid and waits until it is done.
                    Application.Current.Dispatcher.Invoke((System.Action)(() =>
                    {
                        maingrid.Visibility = state == true ? Visibility.Visible : Visibility.Collapsed;
                    }));
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public void Close()
        {
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }





        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // Pointer over the right control block: the drag origin is dropped, so later moves
            // send nothing until a new press outside it.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            if (button != 0)
            {

                // Both coordinates must have been set by onMouseDownUniversal; otherwise the move
                // is ignored.
                if ((startX != 0) && (startY != 0))
                {
                    double dX = (X - startX);
                    double dY = (Y - startY);

                    // Offsets under 5 pixels are a dead zone and become 0. Larger offsets are
                    // shifted toward zero by 5, so speed starts from 0 just past the dead zone; a
                    // 125-pixel drag becomes 120.
                    double delta = 5;
                    if (Math.Abs(dX) < delta)
                    {
                        dX = 0;
                    }
                    if (Math.Abs(dY) < delta)
                    {
                        dY = 0;
                    }
                    if (dX > 0)
                    {
                        dX = dX - delta;
                    }
                    if (dX < 0)
                    {
                        dX = dX + delta;
                    }
                    if (dY > 0)
                    {
                        dY = dY - delta;
                    }
                    if (dY < 0)
                    {
                        dY = dY + delta;
                    }

                    // Scaling turns 120 px into 120*0.5/200 = 0.3. The clamp to ±0.5 is reached at
                    // 205 px of raw offset.
                    double value1_d = ((dX * 0.5) / 200.0);

                    double value2_d = ((dY * 0.5) / 200.0);
                    if (value1_d > 0.5)
                    {
                        value1_d = 0.5;
                    }
                    if (value1_d < -0.5)
                    {
                        value1_d = -0.5;
                    }
                    if (value2_d > 0.5)
                    {
                        value2_d = 0.5;
                    }
                    if (value2_d < -0.5)
                    {
                        value2_d = -0.5;
                    }


                    // Multiplying by 65535 maps ±0.5 to ±32767.5, which the cast truncates to
                    // ±32767, still within Int16; 0.3 gives 19660. Y is negated, so dragging up to
                    // a smaller Y gives a positive tilt value.
                    Int16 value1 = (Int16)(value1_d * 65535.0);
                    Int16 value2 = (Int16)(-value2_d * 65535.0);




                    // Only changed speeds go out, so holding the button with a still or barely
                    // moving mouse does not resend the same command.
                    if ((prev_value1 != value1) || (prev_value2 != value2))
                    {
                        prev_value1 = value1;
                        prev_value2 = value2;
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);

                    }
                }
            }
        }

        public void onMouseDownUniversal(int X, int Y, uint button)
        {
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }
            
            // Only the first press sets the origin. Later presses before a release keep it, since
            // only a release or the right-panel check clears these fields.
            if (startX == 0)
            {
                startX = X;
            }
            if (startY == 0)
            {
                startY = Y;
            }
            

        }
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            // A release over the right panel clears the drag and sends a stop command if a
            // mouse speed was sent, so movement does not continue at the last speed.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                if ((prev_value1 != 0) || (prev_value2 != 0))
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
                return;
            }

            // Outside the panel a stop is sent on every release, whether or not a drag speed was
            // sent.
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);


        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        /// <summary>
        /// Key repeats are ignored, so each movement key sends once on press and once on release. A
        /// press sets its axis to ±0.1, which the cast makes ±6553, and a release sets that axis to
        /// 0; the other axis's current speed goes in the same command. Releasing either key of an
        /// axis zeroes that axis even while the opposite key is held.
        /// </summary>
        public void ParseKey(CustomKey key, KeyEventArgs args)
        {

            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            pan_speed_keyboard = -0.1;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        Int16 value1 = (Int16)(pan_speed_keyboard * 65535.0);
                        Int16 value2 = (Int16)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;

                case CustomKey.MOVE_RIGHT:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            pan_speed_keyboard = 0.1;
                        }
                        else
                        {
                            pan_speed_keyboard = 0;
                        }
                        Int16 value1 = (Int16)(pan_speed_keyboard * 65535.0);
                        Int16 value2 = (Int16)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            tilt_speed_keyboard = 0.1;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        Int16 value1 = (Int16)(pan_speed_keyboard * 65535.0);
                        Int16 value2 = (Int16)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            tilt_speed_keyboard = -0.1;
                        }
                        else
                        {
                            tilt_speed_keyboard = 0;
                        }
                        Int16 value1 = (Int16)(pan_speed_keyboard * 65535.0);
                        Int16 value2 = (Int16)(tilt_speed_keyboard * 65535.0);
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                // Zoom uses 2 as the command's second argument, with direction +1 or -1 while the
                // key is held and 0 on release; the keyboard pan and tilt speeds are left
                // unchanged.
                case CustomKey.ZOOM_IN:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, 1, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                        }

                    }
                    break;

                case CustomKey.ZOOM_OUT:
                    if (args.IsRepeat == false)
                    {
                        if (args.IsDown == true)
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, -1, 0, 0);
                        }
                        else
                        {
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                        }

                    }
                    break;

                case CustomKey.REC_SHOT:
                    break;
            }
        }
    }
}
