/*
 * Draws a histogram as vertical bars into a single DrawingVisual, which this element exposes as
 * its only visual child. Callers load data with SetHistagram and then call DrawLayer, which
 * marshals to the UI thread and rebuilds the drawing from the stored buffer. Clear zeroes the
 * buffer and redraws an empty picture. Each bar is a black outline under a coloured line, white up
 * to a threshold and red above it.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TalroLix.CameraControl
{
    public class Histogram : FrameworkElement
    {
        /// <summary>
        /// Holds the one DrawingVisual; VisualChildrenCount and GetVisualChild report it so WPF
        /// renders it as this element's content.
        /// </summary>
        private VisualCollection children;
        private DrawingVisual visual = null;
        private DrawingContext dc = null;

        System.Windows.Media.Pen whitepen;
        System.Windows.Media.Pen blackpen;
        System.Windows.Media.Pen redpen;

        double width;
        double height;

        public Histogram(double width, double height)
        {
            this.width = width;
            this.height = height;

            whitepen = new System.Windows.Media.Pen(Brushes.White, 2);
            blackpen = new System.Windows.Media.Pen(Brushes.Black, 3);
            redpen = new System.Windows.Media.Pen(Brushes.Red, 2);

            whitepen.EndLineCap = PenLineCap.Round;
            whitepen.StartLineCap = PenLineCap.Round;

            blackpen.EndLineCap = PenLineCap.Round;
            blackpen.StartLineCap = PenLineCap.Round;

            redpen.EndLineCap = PenLineCap.Round;
            redpen.StartLineCap = PenLineCap.Round;

            children = new VisualCollection(this);

            visual = new DrawingVisual();

            children.Add(visual);
        }

        ~Histogram()
        {

        }

        protected override int VisualChildrenCount
        {
            get
            {
                return children.Count;
            }
        }
        /// <summary>
        /// Throws for an index outside the collection instead of returning null.
        /// </summary>
        protected override Visual GetVisualChild(Int32 index)
        {
            if (index < 0 || index >= children.Count) throw new ArgumentOutOfRangeException();
            return children[index];
        }
        /// <summary>
        /// Runs synchronously on the UI thread through the dispatcher, and any exception raised
        /// while drawing is caught here.
        /// </summary>
        public void DrawLayer()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (visual != null) DoLayer(visual);
                }
                catch { }
            }));
        }

        private void DoLayer(DrawingVisual visual)
        {
            if (visual == null) return;

            // RenderOpen replaces the visual's previous content, and disposing the context at the
            // end of the using block commits the new drawing.
            dc = visual.RenderOpen();
            using (dc)
            {
                DrawHistagram(dc);
            }
        }

        private byte[] histagramValues;
        private int histagramValuesLength;

        /// <summary>
        /// Copies the values into a buffer that is reallocated only when the incoming array length
        /// changes, and len sets how many entries are drawn. A null array drops the buffer and
        /// redraws at once, while new data appears only at the next DrawLayer call.
        /// </summary>
        public void SetHistagram(byte[] values, int len)
        {
            if (values == null)
            {
                histagramValues = null;
                DrawLayer();
                return;
            }

            if (histagramValues == null) histagramValues = new byte[values.Length];
            if (histagramValues.Length != values.Length) histagramValues = new byte[values.Length];

            histagramValuesLength = len;

            try
            {
                values.CopyTo(histagramValues, 0);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Bars start at index 2 and step 4 units to the right, so index 2 sits at x = 8. A byte
        /// value maps to value/256 of the height, and the part above height - 30 is drawn in red.
        /// With height 100, the cut is 70, and a value of 200 gives 78: white from y 100 to 30,
        /// then red from 30 to 22.
        /// </summary>
        public void DrawHistagram(DrawingContext dc)
        {
            if (histagramValues == null) return;

            double x_start = 0;
            double y_start = height;

            double y_step = height;



            double cut = height - 30;

            int xstep = 4;

            for (int i = 2; i < histagramValuesLength; i++)
            {
                int y_value = (int)(((double)histagramValues[i] / 256.0) * y_step);

                if (y_value >= cut)
                {
                    DrawLine(dc, whitepen, blackpen, x_start + i * xstep, y_start, x_start + i * xstep, y_start - cut);
                    DrawLine(dc, redpen, blackpen, x_start + i * xstep, y_start - cut, x_start + i * xstep, y_start - y_value);
                }
                else
                {
                    DrawLine(dc, whitepen, blackpen, x_start + i * xstep, y_start, x_start + i * xstep, y_start - y_value);
                }

            }
        }

        /// <summary>
        /// With a length of zero the drawing loop draws nothing, so the redraw leaves an empty
        /// visual.
        /// </summary>
        public void Clear()
        {
            histagramValuesLength = 0;
            if (histagramValues != null)
            {
                for (int i = 0; i < histagramValues.Length; i++) histagramValues[i] = 0;
            }
            DrawLayer();
        }

        /// <summary>
        /// Draws the wider black pen first, so the coloured line sits on top with a dark edge.
        /// </summary>
        private void DrawLine(DrawingContext dc, Pen frontPen, Pen backPen, double x1, double y1, double x2, double y2)
        {
            dc.DrawLine(backPen, new Point(x1, y1), new Point(x2, y2));
            dc.DrawLine(frontPen, new Point(x1, y1), new Point(x2, y2));
        }

    }
}
