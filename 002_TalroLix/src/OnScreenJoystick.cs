/*
 * A WPF user control that turns a left-button drag of the knob into an angle and a distance
 * percentage, and raises Moved when either changes by more than its step setting. The down handler
 * records the start point and captures the mouse, the move handler computes values only while that
 * capture holds, and the up handler starts the centering storyboard. When that storyboard
 * completes, all values are reset and Released is raised. The arrow paths report press and release
 * by name through onButton, and Set places the knob from outside coordinates unless a drag or an
 * arrow press is active.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TalroLix
{
    public class VirtualJoystickEventArgs : EventArgs
    {
        public double Angle { get; set; }

        public double Distance { get; set; }
    }

    public partial class OnScreenJoystick : UserControl
    {
        public delegate void OnScreenJoystickEventHandler(OnScreenJoystick sender, VirtualJoystickEventArgs args);
        public delegate void EmptyJoystickEventHandler(OnScreenJoystick sender);
        public delegate void OnButton(string name, Boolean state);

        // dependency properties

        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register("Angle", typeof(double), typeof(OnScreenJoystick));

        public static readonly DependencyProperty DistanceProperty = DependencyProperty.Register("Distance", typeof(double), typeof(OnScreenJoystick));

        public static readonly DependencyProperty AngleStepProperty = DependencyProperty.Register("AngleStep", typeof(double), typeof(OnScreenJoystick), new PropertyMetadata((double)1));

        public static readonly DependencyProperty DistanceStepProperty = DependencyProperty.Register("DistanceStep", typeof(double), typeof(OnScreenJoystick), new PropertyMetadata((double)1));

        public double Angle
        {
            get { return (System.Convert.ToDouble(GetValue(AngleProperty))); }
            private set { SetValue(AngleProperty, value); }
        }

        public double Distance
        {
            get { return (System.Convert.ToDouble(GetValue(DistanceProperty))); }
            private set { SetValue(DistanceProperty, value); }
        }

        public double AngleStep
        {
            get { return ((double)GetValue(AngleStepProperty)); }
            set
            {
                // Clamped to 1..90 and then rounded to a whole degree, so 0.4 becomes 1 and 12.6
                // becomes 13.
                if (value < 1) value = 1;
                else if (value > 90) value = 90;
                SetValue(AngleStepProperty, Math.Round(value));
            }
        }

        public double DistanceStep
        {
            get { return ((double)GetValue(DistanceStepProperty)); }
            set
            {
                // Clamped to 1..50 but, unlike AngleStep, not rounded.
                if (value < 1) value = 1;
                else if (value > 50) value = 50;
                SetValue(DistanceStepProperty, value);
            }
        }

        public event OnScreenJoystickEventHandler Moved;

        public event EmptyJoystickEventHandler Released;

        public event EmptyJoystickEventHandler Captured;

        public event OnButton onButton;

        /// <summary>
        /// Storyboard taken from the knob's resources. It is stopped before the knob is moved by a
        /// drag or by Set, and it is started on release.
        /// </summary>
        private readonly Storyboard centerKnob;

        public OnScreenJoystick()
        {
            InitializeComponent();

            this.Knob.MouseLeftButtonDown += new MouseButtonEventHandler(Knob_MouseLeftButtonDown);
            this.Knob.MouseLeftButtonUp += new MouseButtonEventHandler(Knob_MouseLeftButtonUp);
            this.Knob.MouseMove += new MouseEventHandler(Knob_MouseMove);

            //Get StoryBoard instance from resources
            centerKnob = this.Knob.Resources["CenterKnob"] as Storyboard;
        }

        #region Manager code
        private Point _startPos;
        private double _prevAngle, _prevDistance;

        private void Knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is measured against Base, and every later move is taken relative to
            // it. Zeroing the previous values lets the first move that exceeds a step raise Moved.
            _startPos = e.GetPosition(this.Base);
            _prevAngle = _prevDistance = 0;

            if (Captured != null)
                Captured(this);

            //Capture mouse so parent controls will not receive event as the same as here
            this.Knob.CaptureMouse();

            //Stop animate knob from previous execution
            centerKnob.Stop();
        }

        private void Knob_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.Knob.IsMouseCaptured)
            {
                Point mousePos = e.GetPosition(this.Base);
                Point mousePosRelative = new Point(mousePos.X - _startPos.X, mousePos.Y - _startPos.Y);

                //Calculate angle based on vector and positive OX vector
                double currAngle = Math.Atan2(mousePosRelative.Y, mousePosRelative.X) * 180 / Math.PI;
                //transform value and place in reguired interval from 0 do 360
                if (currAngle > 0) currAngle += 90;
                else
                {
                    currAngle = 270 + (180 + currAngle);
                    if (currAngle >= 360)
                        currAngle -= 360;
                }

                //calculate distance based on vector length
                //transform value to percent
                double currDistance = Math.Round(Math.Sqrt(mousePosRelative.X * mousePosRelative.X + mousePosRelative.Y * mousePosRelative.Y) / 135 * 100);
                // Moves beyond 100 percent are ignored, so the knob and the values stay at the
                // last point inside the range.
                if (currDistance <= 100)
                {
                    this.Angle = currAngle;
                    this.Distance = currDistance;
                    knobPosition.X = mousePosRelative.X;
                    knobPosition.Y = mousePosRelative.Y;
                    // The change must be strictly greater than the step. With AngleStep 1, a
                    // change from 10 to 11 degrees does not fire, but a change to 11.5 does.
                    if (Moved != null && (Math.Abs(_prevAngle - currAngle) > this.AngleStep || Math.Abs(_prevDistance - currDistance) > DistanceStep))
                    {
                        Moved(this, new VirtualJoystickEventArgs { Angle = this.Angle, Distance = this.Distance });
                        _prevAngle = this.Angle;
                        _prevDistance = this.Distance;
                    }
                }
                //else cannot do more
            }
         }

        private void Knob_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Knob.ReleaseMouseCapture();
            centerKnob.Begin();
            if (Moved != null)
                Moved(this, new VirtualJoystickEventArgs { Angle = 0, Distance = 0 });
        }

        private void centerKnob_Completed(object sender, EventArgs e)
        {
            // The stored previous values are cleared along with Angle and Distance, so the next
            // drag starts from rest.
            this.Angle = this.Distance = _prevAngle = _prevDistance = 0;

            //currently it is better to place this event code here rather than exeternal place
            //place reset animation code here and call event for outside
            if(Released != null)
                Released(this);
        }

        private Boolean arrowPressed;

        private void Arrow_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Path p = (Path)sender;
            onButton?.Invoke(p.Name, true);

            // While this flag is set, Set leaves the knob where it is.
            arrowPressed = true;
        }

        private void Arrow_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Path p = (Path)sender;
            onButton?.Invoke(p.Name, false);

            arrowPressed = false;
        }

        private void Arrow_MouseEnter(object sender, MouseEventArgs e)
        {
            Path p = (Path)sender;
            p.Fill = System.Windows.Media.Brushes.White;
        }

        private void Arrow_MouseLeave(object sender, MouseEventArgs e)
        {
            Path p = (Path)sender;
            p.Fill = System.Windows.Media.Brushes.Gray;

            // Leaving an arrow counts as a release, and onButton reports false even if the arrow
            // was not pressed.
            arrowPressed = false;

            onButton?.Invoke(p.Name, false);
        }

        public void Set(int x, int y)
        {
            // Set is ignored during a drag or while an arrow is held, so the user's input wins.
            if (this.Knob.IsMouseCaptured) return;

            if (arrowPressed) return;

            // Stopping the centering storyboard first means the animation no longer drives the
            // knob offset.
            centerKnob.Stop();
		    // The range 0..100 maps to -100..100. For example, x = 75 gives 50.
		    knobPosition.X = -100 + (2 * x);
		    // Y is inverted, so y = 100 gives -100 (up) and y = 0 gives 100 (down).
		    knobPosition.Y = (-100 + (2 * y)) * -1;
        }

        #endregion
    }
}
