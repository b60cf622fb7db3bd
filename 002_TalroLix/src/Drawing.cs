/*
 * Renders a HUD layer into a single DrawingVisual that this element hosts as its only visual
 * child. A 100 ms DispatcherTimer and every UpdateBorders call run DrawLayer, which reopens the
 * visual and, while isEnabled is set, draws a translucent ring at the element's center; a disabled
 * layer renders empty. The attitude setters take degrees, store radians and cache the roll and
 * pitch sine and cosine that the attitude routines use to rotate their points. All layouts are
 * written in a 1280x720 reference space and mapped to the real size through the center and scale
 * fields that UpdateBorders sets, so it needs calling whenever the element is resized.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Reflection;
using System.IO;
using System.Windows.Media.TextFormatting;

namespace TalroLix
{
    public class Drawing : FrameworkElement
    {
        private const string hud_fontname = "arial";

        /// <summary>
        /// Holds the one DrawingVisual; the VisualChildrenCount and GetVisualChild overrides below
        /// expose it, and without them WPF would neither render nor hit-test it.
        /// </summary>
        private VisualCollection children;
        private DrawingVisual visual;
        /// <summary>
        /// Context of the frame being drawn; it is valid only inside the using block in DoLayer,
        /// after which it is closed.
        /// </summary>
        private DrawingContext dc;
        private Typeface typeface;
        private Brush brush;

        /// <summary>
        /// graybrush is black at half opacity; the white and black brushes are the shared system
        /// brushes.
        /// </summary>
        private Brush whitebrush, blackbrush, graybrush;
        /// <summary>
        /// The black pens are wider than the white pens of matching weight (3 against 2, 6 against
        /// 4), so DrawLine leaves a dark rim around the light stroke.
        /// </summary>
        Pen whitepen, blackpen, greenpen, boldgreenpen, redpen, boldredpen, pen, boldwhitepen, boldblackpen;
        public double Deg2Rad = Math.PI / 180.0;
        public double Rad2Deg = 180.0 / Math.PI;
        /// <summary>
        /// Multiplies every requested text size before the height scale is applied.
        /// </summary>
        public double fontSizeCoef = 1.0;
        /// <summary>
        /// Last opacity passed to SetOpacity; the same value is written to the visual.
        /// </summary>
        public double maxOpacity = 1.0;
        /// <summary>
        /// Cached by setRoll and setPitch so the drawing routines can rotate many points without
        /// calling Math.Cos or Math.Sin per point.
        /// </summary>
        double roll_cos, roll_sin, pitch_cos, pitch_sin;

        const int pitch_coeff = 3;
        /// <summary>
        /// Reference units per compass degree used by DrawTopCompass; the pitch ladder in
        /// DrawPitchRoad uses its own literal factor of 3.
        /// </summary>
        const int compass_coeff = 3;

        /// <summary>
        /// Center of the element and its ratio to the 1280x720 reference layout; all six stay zero
        /// until UpdateBorders runs, so frames drawn before that are placed at the origin.
        /// </summary>
        double width, x_center, x_scale, height, y_center, y_scale;

        /// <summary>
        /// Stored in radians; the setters convert from degrees and the text readouts convert back
        /// with Rad2Deg.
        /// </summary>
        double pitch, roll, yaw;

        byte[] histagramValues;

        /// <summary>
        /// Checked on every frame in DoLayer; clearing it makes the next frame render empty rather
        /// than keep the last picture.
        /// </summary>
        public bool isEnabled = false;

        private System.Windows.Threading.DispatcherTimer timer;

        /// <summary>
        /// Pens are built before any drawing can happen, and the visual must exist before
        /// SetOpacity because that call writes visual.Opacity.
        /// </summary>
        public Drawing()
        {
            brush = Brushes.White;
            whitebrush = Brushes.White;
            blackbrush = Brushes.Black;

            graybrush = new SolidColorBrush(Colors.Black);
            graybrush.Opacity = 0.5;

            whitepen = new Pen(whitebrush, 2);
            blackpen = new Pen(blackbrush, 3);

            greenpen = new Pen(Brushes.Green, 3);
            boldgreenpen = new Pen(Brushes.Green, 5);
            redpen = new Pen(Brushes.Red, 3);
            boldredpen = new Pen(Brushes.Red, 5);
            boldwhitepen = new Pen(whitebrush, 4);
            boldblackpen = new Pen(blackbrush, 6);

            // Round caps make the wider black backing stroke extend past both ends of the front
            // stroke, closing the outline at the line ends.
            whitepen.EndLineCap =
            whitepen.StartLineCap =
            blackpen.EndLineCap =
            blackpen.StartLineCap =
            greenpen.EndLineCap =
            greenpen.StartLineCap =
            boldgreenpen.EndLineCap =
            boldgreenpen.StartLineCap =
            redpen.EndLineCap =
            redpen.StartLineCap =
            boldredpen.EndLineCap =
            boldredpen.StartLineCap =
            boldwhitepen.EndLineCap =
            boldwhitepen.StartLineCap =
            boldblackpen.EndLineCap =
            boldblackpen.StartLineCap = PenLineCap.Round;

            // Passing this as parent makes the collection attach each added visual as a child of
            // this element.
            children = new VisualCollection(this);
            visual = new DrawingVisual();
            visual.Opacity = 1.0;

            children.Add(visual);

            SetOpacity(maxOpacity);
            SetFontSize(1.0);
            // Zero angles give cos 1 and sin 0, so the rotations leave points unchanged until real
            // attitude values arrive.
            setRoll(0.0);
            setPitch(0.0);
            setYaw(0.0);

            Enable();

            // A DispatcherTimer raises Tick on the dispatcher thread that created it, which owns
            // the visual, so DrawLayer can call RenderOpen directly; the interval gives about ten
            // redraws a second.
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            timer.Start();
        }

        ~Drawing()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= new EventHandler(timer_Tick);
                timer = null;
            }
        }

        void timer_Tick(object sender, EventArgs e)
        {
            DrawLayer();
        }

        public void Enable()
        {
            isEnabled = true;
        }

        public void Disable()
        {
            isEnabled = false;
        }

        protected override int VisualChildrenCount
        {
            get { return children.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            // With one visual held, index 0 is the only valid index.
            if (index < 0 || index >= children.Count)
                throw new ArgumentOutOfRangeException();

            return children[index];
        }

        /// <summary>
        /// Example: 1920x1080 gives center (960, 540) and scales of 1.5 on both axes, so a
        /// reference offset of 200 lands 300 units from center; the layer is redrawn at once
        /// instead of waiting for the next tick.
        /// </summary>
        public void UpdateBorders(double width, double height)
        {
            this.width = width;
            this.height = height;

            x_center = this.width / 2.0;
            y_center = this.height / 2.0;

            x_scale = this.width / 1280.0;
            y_scale = this.height / 720.0;

            DrawLayer();
        }

        /// <summary>
        /// Any exception raised while drawing is swallowed, so a failing frame does not escape into
        /// the timer tick or the resize caller, and the next tick tries again.
        /// </summary>
        public void DrawLayer()
        {
            try
            {
                DoLayer(visual);
            }
            catch (Exception)
            {
            }
        }

        private void DoLayer(DrawingVisual visual)
        {
            // RenderOpen discards the visual's previous content; whatever is drawn before the
            // context is closed becomes the new frame.
            dc = visual.RenderOpen();

            using (dc)
            {
                if (isEnabled)
                {
                    DrawVirtualJoystick(dc);
                }
            }
        }

        public void setPitch(double value)
        {
            // Input is in degrees; for example 30 becomes about 0.5236 rad, with cos about 0.866
            // and sin 0.5.
            pitch = value * Deg2Rad;
            pitch_cos = Math.Cos(pitch);
            pitch_sin = Math.Sin(pitch);
        }

        public void setRoll(double value)
        {
            roll = value * Deg2Rad;
            roll_cos = Math.Cos(roll);
            roll_sin = Math.Sin(roll);
        }

        public void setYaw(double value)
        {
            // Only the radian value is kept; no sine or cosine is cached for yaw.
            yaw = value * Deg2Rad;
        }

        /// <summary>
        /// Draws the backing pen first and the front pen over it on the same segment, so the
        /// backing shows only where it is wider.
        /// </summary>
        private void DrawLine(DrawingContext dc, Pen frontPen, Pen backPen, double x1, double y1, double x2, double y2)
        {
            dc.DrawLine(backPen, new Point(x1, y1), new Point(x2, y2));
            dc.DrawLine(frontPen, new Point(x1, y1), new Point(x2, y2));
        }

        private void DrawText(DrawingContext dc, string text, int size, TextAlignment align, FontWeight thickness, double x, double y)
        {
            // Final em size is size * fontSizeCoef * y_scale; for example 18 at coefficient 1 on a
            // 1080-high element gives 27.
            double SmartFont = size * fontSizeCoef;
            FormattedText formattedText = new FormattedText(text,
                          System.Globalization.CultureInfo.GetCultureInfo("ru-ru"),
                          System.Windows.FlowDirection.LeftToRight,
                          typeface, SmartFont * y_scale, blackbrush);

            formattedText.TextAlignment = align;

            // Four black copies shifted diagonally by 1.5 units form an outline, and the colored
            // copy drawn last sits on top at the exact position.
            const double c_OUTLINE_DIST = 1.5;
            dc.DrawText(formattedText, new Point(x - c_OUTLINE_DIST, y - c_OUTLINE_DIST));
            dc.DrawText(formattedText, new Point(x + c_OUTLINE_DIST, y - c_OUTLINE_DIST));
            dc.DrawText(formattedText, new Point(x - c_OUTLINE_DIST, y + c_OUTLINE_DIST));
            dc.DrawText(formattedText, new Point(x + c_OUTLINE_DIST, y + c_OUTLINE_DIST));

            FormattedText formattedText2 = new FormattedText(text,
                          System.Globalization.CultureInfo.GetCultureInfo("ru-ru"),
                          System.Windows.FlowDirection.LeftToRight,
                          typeface, SmartFont * y_scale, brush);

            formattedText2.TextAlignment = align;

            dc.DrawText(formattedText2, new Point(x, y));
        }
        /// <summary>
        /// Same outline scheme as the overload above, but with a 1-unit offset and a caller-chosen
        /// front brush instead of the brush field.
        /// </summary>
        private void DrawText(DrawingContext dc, string text, Brush frontbrush, int size, TextAlignment align, FontWeight thickness, double x, double y)
        {
            double SmartFont = size * fontSizeCoef;
            FormattedText formattedText = new FormattedText(text,
                          System.Globalization.CultureInfo.GetCultureInfo("ru-ru"),
                          System.Windows.FlowDirection.LeftToRight,
                          typeface, SmartFont * y_scale, blackbrush);

            formattedText.TextAlignment = align;

            dc.DrawText(formattedText, new Point(x - 1, y - 1));
            dc.DrawText(formattedText, new Point(x + 1, y - 1));
            dc.DrawText(formattedText, new Point(x - 1, y + 1));
            dc.DrawText(formattedText, new Point(x + 1, y + 1));

            FormattedText formattedText2 = new FormattedText(text,
                          System.Globalization.CultureInfo.GetCultureInfo("ru-ru"),
                          System.Windows.FlowDirection.LeftToRight,
                          typeface, SmartFont * y_scale, frontbrush);

            formattedText2.TextAlignment = align;

            dc.DrawText(formattedText2, new Point(x, y));
        }

        public void LoadFont(string fontName)
        {
            // Fonts are read from a fonts folder beside the executing assembly; the "./#Name"
            // family string selects the family of that name among the font files in that folder.
            string modulePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string fontPath = modulePath + "/fonts/";

            FontFamily ffont = new FontFamily(new Uri(fontPath), "./#" + fontName);
            // Replaces the typeface shared by every later DrawText call.
            typeface = new Typeface(ffont, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
        }

        public void SetFontSize(double value)
        {
            fontSizeCoef = value;
        }

        public void SetOpacity(double value)
        {
            maxOpacity = value;
            // Sets the opacity of the whole layer; the PushOpacity in DrawVirtualJoystick
            // multiplies with it, so 0.5 here gives the ring 0.15.
            visual.Opacity = value;
        }

        /// <summary>
        /// Rotates (x, y) in place about (centerX, centerY) in screen coordinates where y grows
        /// downward, so a positive angle turns clockwise on screen: a point 10 right of center
        /// turned by pi/2 ends 10 below center.
        /// </summary>
        private void Rotate(ref double x, ref double y, double centerX, double centerY, double angle)
        {
            double sinA = Math.Sin(angle);
            double cosA = Math.Cos(angle);

            double newX = (centerX + ((x - centerX) * cosA) + ((centerY - y) * sinA));
            double newY = (centerY + ((x - centerX) * sinA) + ((y - centerY) * cosA));

            x = newX;
            y = newY;
        }

        private void DrawVirtualJoystick(DrawingContext dc)
        {
            // The pushed opacity applies only until the matching Pop; without the Pop every later
            // drawing in this frame would stay translucent.
            dc.PushOpacity(0.3);
            // Radius 100 is in device-independent units and is not multiplied by the scale fields.
            dc.DrawEllipse(Brushes.Transparent, new Pen(Brushes.White, 5), new Point(x_center, y_center), 100, 100);
            dc.Pop();
        }

        /// <summary>
        /// Draws the aircraft symbol as two wing polylines and a short vertical mark, each point
        /// shifted down by pitch times the scale factor and then rotated by the cached roll about
        /// the element's center. The pitch argument is used as given, with no degree conversion.
        /// </summary>
        private void DrawPlane(DrawingContext dc, double pitch)
        {
            int[,] centerLeft = { {-7,  0 },
                                  {-50,  0 },
                                  {-60, 20 },
                                  {-70,  0 },
                                  {-190, 0 },
                                };

            int[,] centerRight = { {  7,  0},
                                   { 50,  0},
                                   { 60, 20},
                                   { 70,  0},
                                   {190,  0}
                                 };

            int[,] centerUpDown = { { 0, -7},
                                    { 0, -22}
                                  };

            int i;
            // Length counts every element of the 5x2 array, so halving it gives 5 points and the
            // loop draws 4 segments per wing.
            int arraySize = centerLeft.Length / 2;
            double x1, y1, x2, y2, x3, y3, x4, y4;

            // The smaller of the two scales keeps the symbol's proportions on a non-16:9 element;
            // for example 1280x1080 uses 1.0, not 1.5.
            double scaleFactor = x_scale < y_scale ? x_scale : y_scale;
            for (i = 0; i < arraySize - 1; i++)
            {
                double _x1, _y1, _x2, _y2;

                _x1 = centerLeft[i, 0] * scaleFactor;
                _y1 = centerLeft[i, 1] * scaleFactor;

                _x2 = centerLeft[i + 1, 0] * scaleFactor;
                _y2 = centerLeft[i + 1, 1] * scaleFactor;

                x1 = _x1;
                // The pitch offset is applied before rotation, so the whole symbol slides along
                // the rolled vertical axis.
                y1 = _y1 + pitch * scaleFactor;

                x2 = _x2;
                y2 = _y2 + pitch * scaleFactor;

                // Plain 2-D rotation by the roll angle around the origin, which becomes the screen
                // center after the translation below.
                x3 = x1 * roll_cos - y1 * roll_sin;
                y3 = y1 * roll_cos + x1 * roll_sin;

                x4 = x2 * roll_cos - y2 * roll_sin;
                y4 = y2 * roll_cos + x2 * roll_sin;

                x3 = x1 * roll_cos - y1 * roll_sin;
                y3 = y1 * roll_cos + x1 * roll_sin;

                x1 = x_center + x3;
                y1 = y_center + y3;

                x2 = x_center + x4;
                y2 = y_center + y4;

                DrawLine(dc, boldwhitepen, boldblackpen, x1, y1, x2, y2);

                _x1 = centerRight[i, 0] * scaleFactor;
                _y1 = centerRight[i, 1] * scaleFactor;

                _x2 = centerRight[i + 1, 0] * scaleFactor;
                _y2 = centerRight[i + 1, 1] * scaleFactor;

                x1 = _x1;
                y1 = _y1 + pitch * scaleFactor;

                x2 = _x2;
                y2 = _y2 + pitch * scaleFactor;

                x3 = x1 * roll_cos - y1 * roll_sin;
                y3 = y1 * roll_cos + x1 * roll_sin;

                x4 = x2 * roll_cos - y2 * roll_sin;
                y4 = y2 * roll_cos + x2 * roll_sin;

                x1 = x_center + x3;
                y1 = y_center + y3;

                x2 = x_center + x4;
                y2 = y_center + y4;

                DrawLine(dc, boldwhitepen, boldblackpen, x1, y1, x2, y2);
            }

            x1 = centerUpDown[0, 0];
            y1 = centerUpDown[0, 1] + pitch * scaleFactor;

            x2 = centerUpDown[1, 0];
            y2 = centerUpDown[1, 1] + pitch * scaleFactor;

            // Rotated with the same roll terms as the wings so the mark stays perpendicular to
            // them.
            x3 = x1 * roll_cos - y1 * roll_sin;
            y3 = y1 * roll_cos + x1 * roll_sin;

            x4 = x2 * roll_cos - y2 * roll_sin;
            y4 = y2 * roll_cos + x2 * roll_sin;

            DrawLine(dc, boldwhitepen, boldblackpen, x_center + x3, y_center + y3, x_center + x4, y_center + y4);
        }

        /// <summary>
        /// Draws fixed horizontal stubs 200 to 230 reference units either side of center, plus
        /// right-aligned readouts near the right stub: roll 10 units below the stub line and pitch
        /// 30 units above it. Each axis is scaled separately, so the layout stretches with the
        /// width.
        /// </summary>
        private void DrawPitchRoll(DrawingContext dc)
        {
            int[,] Right = { { 200,  0 },
                             { 230,  0 },
                            };
            int[,] Left = { { -200,  0 },
                             { -230,  0 },
                            };
            int[,] someTextR = { { 230,  10 },
                                 };
            int[,] someTextL = { { 230,  -30 },
                                 };
            DrawLine(dc, boldwhitepen, boldblackpen, x_center + Right[0, 0] * x_scale, y_center + Right[0, 1] * y_scale, x_center + Right[1, 0] * x_scale, y_center + Right[1, 1] * y_scale);
            DrawLine(dc, boldwhitepen, boldblackpen, x_center + Left[0, 0] * x_scale, y_center + Left[0, 1] * y_scale, x_center + Left[1, 0] * x_scale, y_center + Left[1, 1] * y_scale);
            // The fields hold radians; converting back gives degrees printed with one decimal, so
            // 0.2618 rad shows as 15.0.
            double roll2Deg = roll * Rad2Deg;
            DrawText(dc, roll2Deg.ToString("F1"), 18, TextAlignment.Right, FontWeights.Normal, x_center + someTextR[0, 0] * x_scale, y_center + someTextR[0, 1] * y_scale);
            double pitch2Deg = pitch * Rad2Deg;
            DrawText(dc, pitch2Deg.ToString("F1"), 18, TextAlignment.Right, FontWeights.Normal, x_center + someTextL[0, 0] * x_scale, y_center + someTextL[0, 1] * y_scale);

        }

        /// <summary>
        /// Draws four corner brackets around the center whose color reflects the current attitude.
        /// </summary>
        private void DrawCenterRect(DrawingContext dc)
        {
            int[,] topLeft = { { -90, -70 },
                               { -90, -80 },
                               { -70, -85 },
                             };
            int[,] topRight = { {  90, -70 },
                                {  90, -80 },
                                {  70, -85 },
                              };
            int[,] bottomLeft = { { -90,  70 },
                                  { -90,  80 },
                                  { -70,  85 },
                                };
            int[,] bottomRight = { {  90,  70 },
                                    {  90,  80 },
                                    {  70,  85 },
                                  };

            int i;
            // Each bracket has 3 points, so Length/2 is 3 and each corner gets 2 segments.
            int arraySize = topLeft.Length / 2;
            double pitch2Deg = Math.Abs(pitch * Rad2Deg);
            double roll2Deg = Math.Abs(roll * Rad2Deg);
            // Green needs both magnitudes under 5 degrees; otherwise roll alone decides, red above
            // 35 and white below that. For example roll 40 with pitch 2 is red, roll 3 with pitch
            // 7 is white, and roll -4 with pitch -4 is green.
            if (roll2Deg < 5 && pitch2Deg < 5)
            {
                pen = greenpen;
            }
            else
            {
                if (roll2Deg > 35)
                {
                    pen = redpen;
                }
                else
                {
                    pen = whitepen;
                }
            }
            for (i = 0; i < arraySize - 1; i++)
            {
                DrawLine(dc, pen, blackpen, x_center + topLeft[i, 0] * x_scale, y_center + topLeft[i, 1] * y_scale, x_center + topLeft[i + 1, 0] * x_scale, y_center + topLeft[i + 1, 1] * y_scale);
                DrawLine(dc, pen, blackpen, x_center + topRight[i, 0] * x_scale, y_center + topRight[i, 1] * y_scale, x_center + topRight[i + 1, 0] * x_scale, y_center + topRight[i + 1, 1] * y_scale);
                DrawLine(dc, pen, blackpen, x_center + bottomLeft[i, 0] * x_scale, y_center + bottomLeft[i, 1] * y_scale, x_center + bottomLeft[i + 1, 0] * x_scale, y_center + bottomLeft[i + 1, 1] * y_scale);
                DrawLine(dc, pen, blackpen, x_center + bottomRight[i, 0] * x_scale, y_center + bottomRight[i, 1] * y_scale, x_center + bottomRight[i + 1, 0] * x_scale, y_center + bottomRight[i + 1, 1] * y_scale);
            }

        }

        /// <summary>
        /// Draws a pitch ladder with a rung every 10 degrees, rotated by the cached roll.
        /// pitch_grad is in degrees, unlike the pitch field, and shifts every rung by 3 reference
        /// units per degree.
        /// </summary>
        private void DrawPitchRoad(DrawingContext dc, double pitch_grad)
        {
            const double range = 180;
            double i = -range;

            double x1, x2, y1, y2;
            double xx1, yy1, xx2, yy2;
            do
            {
                // Incrementing at the top makes the first rung -170, and the do-while stops once i
                // reaches pitch_grad + 180; for pitch_grad 0 the last rung is 180.
                i += 10;
                if (i != 0)
                {

                    int delta;
                    // Multiples of 30 get a 20-unit half-width and a label; the other rungs are
                    // 5-unit ticks.
                    if ((i % 30) == 0)
                    {
                        delta = 20;
                    }
                    else
                    {
                        delta = 5;
                    }

                    x1 = -delta * x_scale;
                    // Example: i = 30 with pitch_grad -20 and y_scale 1 gives y = 30 before
                    // rotation, 30 units below center.
                    y1 = (i + pitch_grad) * 3f * y_scale;
                    x2 = delta * x_scale;
                    y2 = (i + pitch_grad) * 3f * y_scale;

                    xx1 = x1 * roll_cos - y1 * roll_sin;
                    yy1 = y1 * roll_cos + x1 * roll_sin;

                    xx2 = x2 * roll_cos - y2 * roll_sin;
                    yy2 = y2 * roll_cos + x2 * roll_sin;

                    // A rung is kept only if its rotated left end lies no more than 210 scaled
                    // units below center and both ends lie at or below absolute y 170*y_scale; on
                    // a 720-high element that window runs from 190 above to 210 below center.
                    if ((y_center + yy1 > (y_center + 210 * y_scale)) || (y_center + yy1 < (170 * y_scale)) || (y_center + yy2 < (170 * y_scale)))
                    {
                        continue;
                    }
                    // Because i steps by 10 from -180, only -10 falls in this range.
                    if ((i < 0) && (i > -12)) //To prevent intersection with center line
                    {
                        continue;
                    }

                    DrawLine(dc, whitepen, blackpen, x_center + xx1, y_center + yy1, x_center + xx2, y_center + yy2);
                    if ((i % 30) == 0)
                    {
                        // The label is the raw rung angle i, placed 20 units right of and 10 above
                        // the rotated right end.
                        DrawText(dc, i.ToString(), 20, TextAlignment.Center, FontWeights.Normal, x_center + xx2 + 20 * x_scale, y_center + yy2 - 10 * y_scale);
                    }
                }

            } while (i < (pitch_grad + range));
        }

        /// <summary>
        /// Draws a heading tape across the top: ticks for headings within about 60 degrees of
        /// compass_grad, spaced 3 reference units per degree so that the current heading sits on
        /// the center line, then a fixed center pointer and a numeric readout.
        /// </summary>
        private void DrawTopCompass(DrawingContext dc, double compass_grad)
        {
            const int range = 60;

            int[,] topPosition = { { 0,  range } };

            string txt;
            int txtSize = 0;

            int delta;
            // step keeps the fractional part of compass_grad; for example heading 45.7 steps from
            // -15.3 through 105.7.
            for (double step = compass_grad - (range + 1); step < compass_grad + range + 1; step++)
            {
                // The cast truncates toward zero, turning each step into the integer heading that
                // is tested below.
                int i = (int)step;
                // Half-height 6 at multiples of 30 and 3 at other multiples of 10; all other
                // degrees draw nothing.
                if (i % 30 == 0)
                {
                    delta = 6;
                }
                else
                {
                    if ((i % 10) == 0)
                    {
                        delta = 3;
                    }
                    else
                    {
                        continue;
                    }
                }

                // Offset from center: for example i = 60 at heading 45.7 with x_scale 1 gives 3 *
                // 14.3 = 42.9 units to the right.
                double x1 = compass_coeff * (i - compass_grad) * x_scale;
                double y1 = -delta * y_scale;

                double y2 = delta * y_scale;

                // Each tick is centered on reference y 110, which is 50 plus the 60 stored in
                // topPosition.
                DrawLine(dc, whitepen, blackpen,
                        x_center + topPosition[0, 0] * x_scale + x1,
                        (50 + topPosition[0, 1]) * y_scale + y1,
                        x_center + topPosition[0, 0] * x_scale + x1,
                        (50 + topPosition[0, 1]) * y_scale + y2
                        );

                if (i % 30 == 0)
                {
                    // Labels within 12 degrees of the heading are skipped so they do not crowd the
                    // center readout drawn after the loop.
                    if (Math.Abs(compass_grad - i) > 12)
                    {
                        txt = i.ToString();
                        txtSize = 16;
                        DrawText(dc, txt, txtSize, TextAlignment.Center, FontWeights.Normal,
                        x_center + topPosition[0, 0] * x_scale + x1, (topPosition[0, 1] + 15) * y_scale);
                    }
                }
            }

            // Fixed pointer at the center running from reference y 100 up to 90, just above the
            // tick row centered at 110.
            DrawLine(dc, whitepen, blackpen, x_center + topPosition[0, 0] * x_scale, (topPosition[0, 1] + 50 - 10) * y_scale, x_center + topPosition[0, 0] * x_scale, (topPosition[0, 1] + 50 - 20) * y_scale);
            // The heading readout is truncated to an integer and drawn at reference y 50, above
            // the tape labels at 75.
            DrawText(dc, ((int)compass_grad).ToString(), 20, TextAlignment.Center, FontWeights.Bold, x_center + topPosition[0, 0] * x_scale, (topPosition[0, 1] - 10) * y_scale);
        }

    }
}
