using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// An Image the history view and the render preview use: it reports double clicks and, while
    /// IsWheelZoomEnabled, zooms about the pointer on the mouse wheel until ResetZoom.
    /// </summary>
    public class CustomImage : Image
    {
        private readonly ScaleTransform zoom = new ScaleTransform();

        public event EventHandler DoubleClick;

        public bool IsWheelZoomEnabled { get; set; }

        public CustomImage()
        {
            RenderTransform = zoom;
        }

        public void ResetZoom()
        {
            zoom.ScaleX = 1;
            zoom.ScaleY = 1;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ClickCount == 2)
            {
                DoubleClick?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each notch scales by a tenth; the image never shrinks below its fitted size.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!IsWheelZoomEnabled)
            {
                return;
            }
            var point = e.GetPosition(this);
            zoom.CenterX = point.X;
            zoom.CenterY = point.Y;
            zoom.ScaleX = zoom.ScaleY = Math.Max(1, zoom.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1));
            e.Handled = true;
        }
    }
}
