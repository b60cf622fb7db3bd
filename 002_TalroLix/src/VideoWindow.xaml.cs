/*
 * Shows two embedded WinForms video panels on one canvas. One fills the canvas and the other
 * floats on top as a small window that can be dragged, and double-clicking it swaps the two roles.
 * Mouse events from the big panel are converted from device pixels to WPF units and passed to
 * Status.overlay. Presses on the small panel start a drag that follows the global cursor and is
 * clamped to the canvas. The fields bigContainer/smallContainer and bigPanel/smallPanel always
 * point at the current pair, and every handler decides what to do by comparing its sender with
 * them. The small window's position is saved to Status.camera2_left/top after each clamp or drag
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalroLix
{
    /// <summary>
    /// Логика взаимодействия для VideoWindow.xaml
    /// </summary>
    public partial class VideoWindow : UserControl
    {
        /// <summary>
        /// Cursor position at the start of a drag, taken from the screen position and converted to
        /// WPF units; only differences from it are used, so its screen-based origin cancels out.
        /// </summary>
        private System.Windows.Point _startMouseWpf;

        /// <summary>
        /// Canvas.Left/Top of the small host when the drag began; OnMouseMove adds the cursor
        /// offset to these values.
        /// </summary>
        private double _startLeft;
        private double _startTop;

        // Две "боксовые" области под видео: большая и маленькая
        private System.Windows.Forms.Integration.WindowsFormsHost bigContainer;
        /// <summary>
        /// These hold whichever of container/container2 currently fills the canvas or floats;
        /// SetBigSmall reassigns them on every swap, so layout code must use these fields rather
        /// than the XAML names.
        /// </summary>
        private System.Windows.Forms.Integration.WindowsFormsHost smallContainer;

        // WinForms-панели, в которых будет GstVideoWidget
        private System.Windows.Forms.Panel bigPanel;
        /// <summary>
        /// Reassigned together with the hosts, so a double-click or drag always acts on the panel
        /// that is currently small.
        /// </summary>
        private System.Windows.Forms.Panel smallPanel;

        // Текущее состояние раскладки
        private bool _container2IsSmall = true;

        // Геометрия маленького окна в десктоп-пикселях (задаётся кодом, перетаскивается пользователем)
        private double _smallLeft = 100;
        /// <summary>
        /// Fallback position, used when Canvas.Left/Top of the small host is still NaN.
        /// </summary>
        private double _smallTop = 50;
        /// <summary>
        /// Applied to a host only in SetBigSmall, so before the first swap the small host keeps
        /// whatever size it already has.
        /// </summary>
        private double _smallWidth = 320;
        private double _smallHeight = 200;

        private PlayerWindow player;

        /// <summary>
        /// True from a left press on the small panel until StopDragging; while false, moves over
        /// the small panel only set the cursor.
        /// </summary>
        bool _dragging = false;

        public VideoWindow(PlayerWindow player)
        {
            // Stored here and not read anywhere else in this class.
            this.player = player;

            // Must run first, because container, container2, videoPanel and videoPanel2 exist only
            // after it.
            InitializeComponent();

            bigContainer = container;
            smallContainer = container2;

            bigPanel = videoPanel;
            smallPanel = videoPanel2;

            // Restores the saved small-window position, which KeepSmallContainerInsideBounds and
            // the drag code write back.
            _smallLeft = Status.camera2_left;
            _smallTop = Status.camera2_top;
        }

        /// <summary>
        /// Runs once the grid has a real ActualWidth/Height, so the big host can be stretched over
        /// it; the small host is placed without clamping.
        /// </summary>
        private void rootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Первичная инициализация через Canvas.SetLeft/SetTop
            bigContainer.Width = rootGrid.ActualWidth;
            bigContainer.Height = rootGrid.ActualHeight;

            Canvas.SetLeft(smallContainer, _smallLeft);
            Canvas.SetTop(smallContainer, _smallTop);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The null checks let this handler run safely if it fires before the fields are set.
            if (bigContainer != null)
            {
                // Большое окно всегда на весь канвас
                bigContainer.Width = rootGrid.ActualWidth;
                bigContainer.Height = rootGrid.ActualHeight;
                Canvas.SetLeft(bigContainer, 0);
                Canvas.SetTop(bigContainer, 0);
            }
            if (smallContainer != null)
            {
                KeepSmallContainerInsideBounds();
            }
        }

        /// <summary>
        /// Updates the NaN fallbacks as well as the canvas position, but does not clamp or persist;
        /// call KeepSmallContainerInsideBounds for that.
        /// </summary>
        public void SetSmallWindowPosition(double left, double top)
        {
            _smallLeft = left;
            _smallTop = top;
            Canvas.SetLeft(smallContainer, left);
            Canvas.SetTop(smallContainer, top);
        }

        // Гарантируем, что маленькое окно полностью лежит внутри канваса

        public void KeepSmallContainerInsideBounds()
        {
            // Does nothing when the small host is hidden or collapsed, so a hidden window keeps
            // its stored position.
            if (smallContainer == null) return;

            // Репозиционируем только маленькое окно
            if (smallContainer.Visibility != Visibility.Visible)
                return;
            
            double left = Canvas.GetLeft(smallContainer);
            double top = Canvas.GetTop(smallContainer);

            // An unset Canvas.Left/Top reads as NaN and is treated as 0 here.
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            double w = smallContainer.ActualWidth;
            double h = smallContainer.ActualHeight;

            // Если вдруг ещё не посчитана геометрия — используем заданные размеры
            if (w <= 0) w = smallContainer.Width;
            if (h <= 0) h = smallContainer.Height;

            // Example: canvas 600 wide, small host 320 wide at left 400 gives maxLeft 280, so left
            // becomes 280; if the canvas is narrower than the host, maxLeft is 0 and the host is
            // pinned to the left edge.
            double maxLeft = Math.Max(0, rootCanvas.ActualWidth - w);
            double maxTop = Math.Max(0, rootCanvas.ActualHeight - h);

            left = Math.Max(0, Math.Min(maxLeft, left));
            top = Math.Max(0, Math.Min(maxTop, top));

            Canvas.SetLeft(smallContainer, left);
            Canvas.SetTop(smallContainer, top);

            // The int cast truncates, so a left of 12.7 is saved as 12.
            Status.camera2_left = (int)left;
            Status.camera2_top = (int)top;
        }

        // Меняем местами большое и маленькое окна (каждый вызов – смена очередности)
        public void SwapVideoContainers()
        {
            // Reads the current position of the host that is about to become big, so the other
            // host appears exactly where the small window was.
            if (_container2IsSmall)
            {
                // Берём текущее положение маленького окна
                var smallLeft = Canvas.GetLeft(container2);
                var smallTop = Canvas.GetTop(container2);
                // NaN means Canvas.Left was never set on that host, so the saved fallback position
                // is used instead.
                if (double.IsNaN(smallLeft)) smallLeft = _smallLeft;
                if (double.IsNaN(smallTop)) smallTop = _smallTop;

                // container2 - большое, container - маленькое
                SetBigSmall(container2, container, smallLeft, smallTop);
                _container2IsSmall = false;
            }
            else
            {
                var smallLeft = Canvas.GetLeft(container);
                var smallTop = Canvas.GetTop(container);
                if (double.IsNaN(smallLeft)) smallLeft = _smallLeft;
                if (double.IsNaN(smallTop)) smallTop = _smallTop;

                // container - большое, container2 - маленькое
                SetBigSmall(container, container2, smallLeft, smallTop);
                _container2IsSmall = true;
            }
        }
        /// <summary>
        /// Stretches bigHost over the grid at (0,0), gives smallHost the fixed 320x200 size at the
        /// given point, raises it, then remaps the container and panel fields.
        /// </summary>
        private void SetBigSmall(
            System.Windows.Forms.Integration.WindowsFormsHost bigHost,
            System.Windows.Forms.Integration.WindowsFormsHost smallHost,
            double smallLeft,
            double smallTop)
        {
            // Большое окно на весь канвас
            bigHost.Width = rootGrid.ActualWidth;
            bigHost.Height = rootGrid.ActualHeight;
            Canvas.SetLeft(bigHost, 0);
            Canvas.SetTop(bigHost, 0);

            // Маленькое окно — фиксированного размера, только меняется позиция
            smallHost.Width = _smallWidth;
            smallHost.Height = _smallHeight;
            Canvas.SetLeft(smallHost, smallLeft);
            Canvas.SetTop(smallHost, smallTop);

            // Z-order: маленькое окно всегда сверху
            Panel.SetZIndex(bigHost, 0);
            Panel.SetZIndex(smallHost, 1);
            // Besides ZIndex, removes the small host from the canvas and adds it back so that it
            // is also last in the child order.
            BringHostToFront(smallHost);

            bigContainer = bigHost;
            smallContainer = smallHost;

            // The panels are paired by identity with their hosts, so the mouse handlers' sender
            // comparisons follow the swap.
            if (bigContainer == container)
            {
                bigPanel = videoPanel;
                smallPanel = videoPanel2;
            }
            if (bigContainer == container2)
            {
                bigPanel = videoPanel2;
                smallPanel = videoPanel;
            }
        }

        /// <summary>
        /// Works only when the host sits directly in a Canvas; otherwise it does nothing.
        /// </summary>
        private void BringHostToFront(System.Windows.Forms.Integration.WindowsFormsHost host)
        {
            if (host.Parent is Canvas canvas)
            {
                canvas.Children.Remove(host);
                canvas.Children.Add(host);
            }
        }

        /// <summary>
        /// A double-click on the big panel is ignored; a double-click on the small one swaps the
        /// layout.
        /// </summary>
        private void OnDoubleClick(object? sender, EventArgs e)
        {
            if (sender != bigPanel) SwapVideoContainers();
        }
        /// <summary>
        /// Wheel delta from the big panel goes to the overlay without change; wheel events on the
        /// small panel are dropped.
        /// </summary>
        private void OnMouseWheel(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (sender == bigPanel)
            {
                if (Status.overlay is not null)
                    Status.overlay.onMouseWheelUniversal(e.Delta);
            }
        }
        /// <summary>
        /// Leaving the big panel sends the overlay a release with zero coordinates and button, so a
        /// press that started there is ended even when the button is let go elsewhere.
        /// </summary>
        private void OnMouseLeave(object? sender, EventArgs e)
        {
            System.Windows.Forms.Panel panel = (System.Windows.Forms.Panel)sender;

            if (panel != bigPanel && _dragging == false)
                this.Cursor = System.Windows.Input.Cursors.Hand;

            if (panel == bigPanel)
            {
                if (Status.overlay is not null)
                    Status.overlay.onMouseUpUniversal(0, 0, 0);
            }
        }

        /// <summary>
        /// If the small panel loses capture during a drag (for example, to another window), the
        /// drag state is reset.
        /// </summary>
        private void OnMouseCaptureChanged(object? sender, EventArgs e)
        {
            if (_dragging && !smallPanel.Capture)
            {
                StopDragging(smallPanel);
            }
        }

        /// <summary>
        /// A press on the big panel is forwarded to the overlay; a left press on the small panel
        /// starts a drag; other buttons on the small panel are ignored.
        /// </summary>
        private void OnMouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            System.Windows.Forms.Panel panel = (System.Windows.Forms.Panel)sender;

            if (panel == bigPanel)
            {
                // M11 is the horizontal device scale: at 144 DPI it is 1.5, so e.X = 300 becomes
                // 200. The same factor is also applied to Y.
                double scale = System.Windows.PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;

                int eventX = (int)(e.X / scale);
                int eventY = (int)(e.Y / scale);
                // Passes the raw WinForms MouseButtons value, for example 0x100000 for Left, not a
                // 0/1/2 index.
                UInt32 button = (UInt32)e.Button;

                if (Status.overlay is not null)
                    Status.overlay.onMouseDownUniversal(eventX, eventY, button);
            }

            if (panel != bigPanel)
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Left) return;

                _dragging = true;
                // Capturing the panel keeps move and up events arriving while the cursor is
                // outside it.
                smallPanel.Capture = true;

                // Control.MousePosition is in screen pixels; TransformFromDevice converts it to
                // WPF units so the deltas match canvas units. Without a composition target, raw
                // pixels are used.
                var source = System.Windows.PresentationSource.FromVisual(rootCanvas);
                var dpMouse = System.Windows.Forms.Control.MousePosition;
                if (source?.CompositionTarget != null)
                {
                    _startMouseWpf = source.CompositionTarget.TransformFromDevice
                        .Transform(new System.Windows.Point(dpMouse.X, dpMouse.Y));
                }
                else
                {
                    _startMouseWpf = new System.Windows.Point(dpMouse.X, dpMouse.Y);
                }

                // Берём координаты в WPF-пикселях
                _startLeft = Canvas.GetLeft(smallContainer);
                _startTop = Canvas.GetTop(smallContainer);
                // NaN means the host was never positioned, so it is treated as 0.
                if (double.IsNaN(_startLeft)) _startLeft = 0;
                if (double.IsNaN(_startTop)) _startTop = 0;

                this.Cursor = System.Windows.Input.Cursors.SizeAll;
            }
        }

        /// <summary>
        /// A release on the small panel always ends a drag, whichever button it was.
        /// </summary>
        private void OnMouseUp(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            System.Windows.Forms.Panel panel = (System.Windows.Forms.Panel)sender;

            if (panel == bigPanel)
            {
                double scale = System.Windows.PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;

                int eventX = (int)(e.X / scale);
                int eventY = (int)(e.Y / scale);
                UInt32 button = (UInt32)e.Button;

                if (Status.overlay is not null)
                    Status.overlay.onMouseUpUniversal(eventX, eventY, button);
            }

            if (panel != bigPanel)
            {
                StopDragging(smallPanel);
            }
        }

        public void OnMouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            System.Windows.Forms.Panel panel = (System.Windows.Forms.Panel)sender;

            if (panel == bigPanel)
            {
                double scale = System.Windows.PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;

                int eventX = (int)(e.X / scale);
                int eventY = (int)(e.Y / scale);
                UInt32 button = (UInt32)e.Button;

                if (Status.overlay is not null)
                    Status.overlay.onMouseMoveUniversal(eventX, eventY, button);
            }

            if (panel != bigPanel)
            {
                // Hovering over the small panel without dragging only shows the move cursor.
                if (!_dragging)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeAll;
                    return;
                }
                // Checks the live button state, so a release that produced no MouseUp still ends
                // the drag.
                if ((System.Windows.Forms.Control.MouseButtons &
                    System.Windows.Forms.MouseButtons.Left) == 0)
                {
                    StopDragging(smallPanel);
                    return;
                }

                var source = System.Windows.PresentationSource.FromVisual(rootCanvas);
                var dpMouse = System.Windows.Forms.Control.MousePosition;
                System.Windows.Point currMouseWpf;
                if (source?.CompositionTarget != null)
                {
                    currMouseWpf = source.CompositionTarget.TransformFromDevice
                        .Transform(new System.Windows.Point(dpMouse.X, dpMouse.Y));
                }
                else
                {
                    currMouseWpf = new System.Windows.Point(dpMouse.X, dpMouse.Y);
                }

                // Example: drag started at x=500 with left=100; cursor now at 560 gives 160.
                // Canvas 800 wide with a host 320 wide gives maxLeft 480, so 160 stays.
                double newLeft = _startLeft + (currMouseWpf.X - _startMouseWpf.X);
                double newTop = _startTop + (currMouseWpf.Y - _startMouseWpf.Y);

                // Uses ActualWidth directly, without the Width fallback used in
                // KeepSmallContainerInsideBounds.
                double maxLeft = Math.Max(0, rootCanvas.ActualWidth - smallContainer.ActualWidth);
                double maxTop = Math.Max(0, rootCanvas.ActualHeight - smallContainer.ActualHeight);

                newLeft = Math.Max(0, Math.Min(maxLeft, newLeft));
                newTop = Math.Max(0, Math.Min(maxTop, newTop));

                Canvas.SetLeft(smallContainer, newLeft);
                Canvas.SetTop(smallContainer, newTop);

                // Saved on every move step, truncated to int.
                Status.camera2_left = (int)newLeft;
                Status.camera2_top = (int)newTop;
            }
        }

        /// <summary>
        /// Called from mouse-up, capture loss and move-without-button; it is safe to call more than
        /// once.
        /// </summary>
        private void StopDragging(System.Windows.Forms.Panel panel)
        {
            _dragging = false;
            panel.Capture = false;
        }
    }
}
