/*
 * Drives a pan-tilt-zoom webcam from the player window and shows its state. Text telemetry arrives
 * in Parse, which fills the camera labels on the UI thread and passes the same key=value pieces to
 * an open settings window. Binary telemetry in ParseBinary shows or hides the left control block.
 * Mouse drags and direction keys become speed commands sent through
 * NetworkHelper.SendBinaryCommand, with startX/startY holding the press point between
 * onMouseDownUniversal, onMouseMoveUniversal and onMouseUpUniversal. UI_locked mutes the combo and
 * slider handlers until the control has loaded and while telemetry is written into the controls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalroLix.CameraControl
{
    public partial class Webcam : UserControl, CameraControlInterface
    {
        /// <summary>
        /// Values of byte 1 in a binary telemetry packet; ParseBinary acts only on
        /// BINARY_TELEMETRY1, which is 0.
        /// </summary>
        public enum TelemetryTypes
        {
            BINARY_TELEMETRY1,
            BINARY_TELEMETRY2
        }

        /// <summary>
        /// The open settings window, or null; it is cleared when the window closes, so
        /// ToggleSettingsWindow knows to create a new one.
        /// </summary>
        private Webcam_SettingsWindow settingsWindow;
        /// <summary>
        /// Copied from Status.overlay's onboard recording state on each bank-1 binary packet.
        /// </summary>
        public bool recordActive = false;
        /// <summary>
        /// The slider currently under the mouse pointer, set on enter and cleared on leave.
        /// </summary>
        private FormattedSlider Slider_locked;
        /// <summary>
        /// Number format whose decimal separator is forced to '.' in the constructor, whatever the
        /// user's culture.
        /// </summary>
        private NumberFormatInfo nfi = new NumberFormatInfo();
        /// <summary>
        /// Starts true so control events raised while the XAML is built are ignored; Loaded clears
        /// it, and Parse sets it again while it writes telemetry into controls.
        /// </summary>
        private bool UI_locked = true;
        /// <summary>
        /// Press point of the current drag; 0 in either coordinate means no drag is in progress.
        /// </summary>
        private double startX = 0;
        private double startY = 0;
        /// <summary>
        /// Last pan and tilt values sent by a drag, so moves that produce the same values send
        /// nothing.
        /// </summary>
        private short prev_value1 = 0;
        private short prev_value2 = 0;
        /// <summary>
        /// Keyboard pan and tilt speeds are kept separately so a horizontal and a vertical key held
        /// together send both axes in one command.
        /// </summary>
        private double pan_speed_keyboard = 0;
        private double tilt_speed_keyboard = 0;

        public PlayerWindow player;

        public Webcam(PlayerWindow player)
        {
            this.player = player;

            InitializeComponent();
            nfi.NumberDecimalSeparator = ".";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UI_locked = false;
            // Switches the player's cursor to the four-way arrow while this control is loaded,
            // matching the drag-to-pan input.
            player.Cursor = System.Windows.Input.Cursors.SizeAll;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void Parse(byte[] data)
        {
            // Records the time of the last camera telemetry on the calling thread, before the UI
            // work.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            // Invoke runs synchronously on the UI thread, so controls can be written here and
            // Parse returns only after the update.
            Application.Current.Dispatcher.Invoke(delegate
            {
                UI_locked = true;
                // Byte 0 is skipped and the rest is read as ASCII text.
                string strText = System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1);
                string[] pieces;
                // Text with newlines is split into lines, otherwise on commas; for example
                // "device=X,fps=0" gives two pieces.
                if (strText.Contains('\n'))
                    pieces = strText.Split('\n');
                else
                    pieces = strText.Split(',');
                foreach (string piece in pieces)
                {
                    string[] subpieces = piece?.Split('=');
                    // Pieces without '=' are ignored, and only the first two '=' segments are used
                    // here, so a value that contains '=' is cut at that point.
                    if (subpieces.Length >= 2)
                    {
                        string param = subpieces[0];
                        string value = subpieces[1];
                        switch (param)
                        {
                            case "device":
                                value_camera_model.Text = value;
                                break;
                            case "resolution":
                                value_resolution.Text = value;
                                break;
                            case "format":
                                value_format.Text = value;
                                break;
                            case "fps":
                                // An fps of "0" is shown as "FPS auto", any other value as "FPS "
                                // followed by the value.
                                value_fps.Text = "FPS " + ((value == "0") ? "auto" : value);
                                break;
                        }
                    }
                }
                UI_locked = false;
                // The settings window receives every piece, including keys handled above; its
                // exceptions are discarded so they don't leave the dispatcher callback.
                if (settingsWindow != null)
                {
                    try
                    {
                        settingsWindow.Parse(pieces);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void ParseBinary(byte[] data)
        {
            // The timestamp is refreshed for every binary packet, including banks that are not
            // handled below.
            Status.cameraTelemetryTimestamp = Network.GetTimestamp();
            Boolean camera_active;
            if (data[1] == (byte)TelemetryTypes.BINARY_TELEMETRY1) //Telemetry bank 1
            {
                // Byte 2 equal to 1 means the camera is active, and the left control block is
                // visible only then.
                camera_active = (data[2] == 1);
                byte rec_state = data.Length > 4 ? data[4] : (byte)0;
                recordActive = Status.overlay.onboardRecordingState.Active;

                Application.Current.Dispatcher.Invoke(delegate
                {
                    if (camera_active)
                    {
                        ControlBlockLeft.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        ControlBlockLeft.Visibility = System.Windows.Visibility.Collapsed;
                    }
                });
            }
        }

        private void ImageButtonMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dispatches by the Image's XAML name; each case sends a JSON record command as a
            // string prefixed with '!'.
            var name = ((Image)sender).Name;
            switch (name)
            {
                case "record_start_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"start\"}");
                    break;
                case "record_stop_image":
                    NetworkHelper.SendString("!{\"cmd\":\"record\",\"param\":\"stop\"}");
                    break;
            }
        }

        public void ShowCameraSettings()
        {
            ToggleSettingsWindow();
        }

        void ToggleSettingsWindow()
        {
            // Creates an owned, topmost window when none is open, otherwise closes it; the
            // onClosed subscription clears the reference when the user closes the window too.
            if (settingsWindow == null)
            {
                settingsWindow = new Webcam_SettingsWindow();
                settingsWindow.Owner = player;
                settingsWindow.Topmost = true;
                settingsWindow.onClosed += SettingsWindow_onClosed;
                settingsWindow.Show();
            }
            else
            {
                // Close raises onClosed, which already clears the field through
                // SettingsWindow_onClosed.
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        void SettingsWindow_onClosed()
        {
            settingsWindow = null;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            var name = ((Button)sender).Name;
            switch (name)
            {
                default: break;
            }
        }

        private void ActionComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while UI_locked, so selections set from code trigger no actions; if no item
            // is selected, the value stays empty.
            if (UI_locked) return;
            var cob = (ComboBox)sender;
            string value = "";
            try { value = ((ComboBoxItem)cob.SelectedItem).Content.ToString(); } catch { }
            var name = cob.Name;
            switch (name)
            {
                default: break;
            }
        }

        private void ActionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UI_locked) return;
            var name = ((Slider)sender).Name;
            switch (name)
            {
                default: break;
            }
        }

        private void ActionSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            Slider_locked = (FormattedSlider)sender;
        }

        private void ActionSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            Slider_locked = null;
        }

        private void ShowMainGrid(bool state)
        {
            // Marshals to the UI thread so callers on other threads can show or hide the grid.
            Application.Current.Dispatcher.Invoke(delegate
            {
                maingrid.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change, shown or hidden, closes the settings window.
            if (settingsWindow != null)
            {
                settingsWindow.Close();
                settingsWindow = null;
            }
        }

        public void Close()
        {
        }

        public void ShowAutoMovementStatus(bool state, byte index, byte total, byte nearest)
        {
        }

        /// <summary>
        /// Drag-to-pan. The speed is proportional to the distance from the press point, so holding
        /// still away from the start keeps the camera moving. Over the right control strip an
        /// active drag is ended and the camera is stopped.
        /// </summary>
        public void onMouseMoveUniversal(int X, int Y, uint button)
        {
            // The right control strip starts at the overlay width minus ControlBlockRight's width;
            // moving into it ends any drag.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                // A stop goes out only if a drag was in progress; prev values are zeroed so the
                // next drag's first value is always sent.
                if (startX != 0 || startY != 0)
                {
                    prev_value1 = 0;
                    prev_value2 = 0;
                    NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
                }
                startX = 0;
                startY = 0;
                return;
            }

            // Moves count only while a button is held and both start coordinates are set.
            if (button != 0)
            {
                if (startX != 0 && startY != 0)
                {
                    // Speed comes from the distance to the press point, not the last move, so
                    // holding still keeps the camera moving.
                    double speedX = (X - startX);
                    double speedY = (Y - startY);
                    double dead = 5;
                    // A 5-pixel dead zone: smaller offsets become 0 and larger ones shrink by 5,
                    // so speed rises from 0 at the zone's edge; for example 105 becomes 100 and -7
                    // becomes -2.
                    if (Math.Abs(speedX) < dead)
                        speedX = 0;
                    if (Math.Abs(speedY) < dead)
                        speedY = 0;
                    if (speedX > 0)
                        speedX -= dead;
                    if (speedX < 0)
                        speedX += dead;
                    if (speedY > 0)
                        speedY -= dead;
                    if (speedY < 0)
                        speedY += dead;

                    // 200 pixels beyond the dead zone map to 0.5, the clamp limit; continuing the
                    // example, 100 gives 0.25.
                    double speed1 = speedX * 0.5 / 200;
                    double speed2 = speedY * 0.5 / 200;
                    if (speed1 > +0.5) speed1 = +0.5;
                    if (speed1 < -0.5) speed1 = -0.5;

                    if (speed2 > +0.5) speed2 = +0.5;
                    if (speed2 < -0.5) speed2 = -0.5;

                    // Scaled to short: 0.25 * 65535 = 16383.75, truncated to 16383; the 0.5 clamp
                    // gives 32767, the short maximum, so the cast can't wrap. Tilt is negated, so
                    // dragging up (smaller Y) gives positive tilt.
                    short value1 = (short)(speed1 * 65535);
                    short value2 = (short)((-speed2 * 65535));
                    // Sent only when either value changed, which avoids resending on moves that
                    // change nothing.
                    if (prev_value1 != value1 || prev_value2 != value2)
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
            // Any press first closes an open settings window.
            if (settingsWindow != null)
            {
                ToggleSettingsWindow();
            }

            // Presses on the right strip don't start a drag.
            if (X > Status.overlay.Width - ControlBlockRight.ActualWidth)
            {
                startX = 0;
                startY = 0;
                return;
            }

            // An existing start point is kept, so a second press during a drag keeps the first
            // point.
            if (startX == 0)
                startX = X;
            if (startY == 0)
                startY = Y;
        }

        /// <summary>
        /// Release ends the drag and sends zero pan and tilt to stop motion. A release over the
        /// right strip also resets the start point and sends the stop.
        /// </summary>
        public void onMouseUpUniversal(int X, int Y, uint button)
        {
            startX = 0;
            startY = 0;
            NetworkHelper.SendBinaryCommand(5, 0, 0, 0, 0);
        }

        public void onMouseWheelUniversal(int Rotation)
        {
        }

        public void ParseKey(CustomKey key, KeyEventArgs args)
        {
            // Each direction key sets one axis and resends both current axis speeds; auto-repeat
            // events are ignored, so a held key sends once on press and once on release.
            switch (key)
            {
                case CustomKey.MOVE_LEFT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            pan_speed_keyboard = -0.1;
                        else
                            pan_speed_keyboard = 0;
                        // 0.1 * 65535 = 6553.5, cast to 6553; tilt isn't negated here, so
                        // MOVE_UP's +0.1 has the same sign as dragging up.
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)((tilt_speed_keyboard * 65535));
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.MOVE_RIGHT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            pan_speed_keyboard = +0.1;
                        else
                            pan_speed_keyboard = 0;
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)((tilt_speed_keyboard * 65535));
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.MOVE_UP:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            tilt_speed_keyboard = +0.1;
                        else
                            tilt_speed_keyboard = 0;
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)((tilt_speed_keyboard * 65535));
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                case CustomKey.MOVE_DOWN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            tilt_speed_keyboard = -0.1;
                        else
                            tilt_speed_keyboard = 0;
                        short value1 = (short)(pan_speed_keyboard * 65535);
                        short value2 = (short)((tilt_speed_keyboard * 65535));
                        NetworkHelper.SendBinaryCommand(5, 0, value1, value2, 0);
                    }
                    break;
                // Zoom uses sub-command 2 with +1 (in), -1 (out), or 0 on release in the third
                // argument.
                case CustomKey.ZOOM_IN:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            NetworkHelper.SendBinaryCommand(5, 2, 1, 0, 0);
                        else
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                    }
                    break;
                case CustomKey.ZOOM_OUT:
                    if (!args.IsRepeat)
                    {
                        if (args.IsDown)
                            NetworkHelper.SendBinaryCommand(5, 2, -1, 0, 0);
                        else
                            NetworkHelper.SendBinaryCommand(5, 2, 0, 0, 0);
                    }
                    break;
                case CustomKey.REC_SHOT:
                    break;
                default: break;
            }
        }
    }
}
