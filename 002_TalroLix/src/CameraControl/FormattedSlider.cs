using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TalroLix
{
    public class FormattedSlider: Slider
    {
        public string ValueFormat { get; set; } = "F0";

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            FormatAutoToolTipContent();
        }

        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            FormatAutoToolTipContent();
        }

        /// <summary>
        /// The slider's built-in drag tooltip is overwritten to show the value in ValueFormat, with
        /// no decimals unless the XAML sets another format.
        /// Failures are swallowed so a drag is never interrupted.
        /// </summary>
        private void FormatAutoToolTipContent()
        {
            try
            {
                this.AutoToolTip.Content = this.Value.ToString(ValueFormat);
            }
            catch (Exception e)
            {

            }
        }

        private ToolTip _autoToolTip;
        private ToolTip AutoToolTip
        {
            get
            {
                if (_autoToolTip == null)
                {
                    // This reads Slider's private _autoToolTip field through reflection. It stays
                    // null until the base drag handler has created it, and it is cached once it is
                    // found.
                    FieldInfo fi = typeof(Slider).GetField("_autoToolTip", BindingFlags.NonPublic | BindingFlags.Instance);
                    _autoToolTip = (ToolTip)fi.GetValue(this);
                }
                return _autoToolTip;
            }
        }
    }
}
