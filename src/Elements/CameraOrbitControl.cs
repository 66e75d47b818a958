using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// The ranges of a camera orbiting a picture, in degrees: horizontal runs round the circle in
    /// [0,360) (0 in front, 90 to the right), vertical from -90 (below) to 90 (straight above),
    /// zoom from 0 to 10.
    /// </summary>
    public static class CameraAngles
    {
        public const double DefaultZoom = 5;

        /// <summary>
        /// Folds any angle into [0,360), e.g. -45 gives 315 and 370 gives 10.
        /// </summary>
        public static double WrapHorizontal(double angle)
        {
            return ((angle % 360) + 360) % 360;
        }

        public static double ClampVertical(double angle)
        {
            return Math.Max(-90, Math.Min(90, angle));
        }

        public static double ClampZoom(double zoom)
        {
            return Math.Max(0, Math.Min(10, zoom));
        }
    }

    /// <summary>
    /// Shows the picture with a camera marker on an orbit round it. Dragging turns the camera
    /// (left-right: horizontal angle, up-down: vertical angle), the wheel zooms; every change
    /// raises AngleChanged.
    /// </summary>
    public class CameraOrbitControl : FrameworkElement
    {
        private const double DegreesPerPixel = 0.5;
        private static readonly Pen OrbitPen = new Pen(Brushes.Gray, 1);

        private ImageSource thumbnail;
        private Point? dragLast;

        public event Action AngleChanged;

        public double HorizontalAngle { get; private set; }
        public double VerticalAngle { get; private set; }
        public double Zoom { get; private set; } = CameraAngles.DefaultZoom;

        public void SetThumbnail(ImageSource source)
        {
            thumbnail = source;
            InvalidateVisual();
        }

        public void SetAngles(double horizontal, double vertical)
        {
            SetViewState(horizontal, vertical, Zoom);
        }

        public void SetViewState(double horizontal, double vertical, double zoom)
        {
            HorizontalAngle = CameraAngles.WrapHorizontal(horizontal);
            VerticalAngle = CameraAngles.ClampVertical(vertical);
            Zoom = CameraAngles.ClampZoom(zoom);
            InvalidateVisual();
            AngleChanged?.Invoke();
        }

        public void Reset()
        {
            SetViewState(0, 0, CameraAngles.DefaultZoom);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            dragLast = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragLast.HasValue) return;
            Point p = e.GetPosition(this);
            Vector d = p - dragLast.Value;
            dragLast = p;
            SetAngles(HorizontalAngle + d.X * DegreesPerPixel, VerticalAngle - d.Y * DegreesPerPixel);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            dragLast = null;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            SetViewState(HorizontalAngle, VerticalAngle, Zoom + (e.Delta > 0 ? 0.5 : -0.5));
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            Point c = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
            double radius = Math.Min(RenderSize.Width, RenderSize.Height) * 0.4;
            if (radius <= 0) return;
            if (thumbnail != null && thumbnail.Width > 0 && thumbnail.Height > 0)
            {
                double scale = radius * 1.1 / Math.Max(thumbnail.Width, thumbnail.Height);
                Size s = new Size(thumbnail.Width * scale, thumbnail.Height * scale);
                dc.DrawImage(thumbnail, new Rect(new Point(c.X - s.Width / 2, c.Y - s.Height / 2), s));
            }
            // The orbit is drawn as an ellipse seen from slightly above; the marker rises with the
            // vertical angle and comes nearer the picture as zoom grows.
            double h = HorizontalAngle * Math.PI / 180, v = VerticalAngle * Math.PI / 180;
            double r = radius * (1.2 - Zoom / 20);
            dc.DrawEllipse(null, OrbitPen, c, radius, radius * 0.35);
            Point cam = new Point(c.X + r * Math.Sin(h) * Math.Cos(v), c.Y + r * 0.35 * Math.Cos(h) * Math.Cos(v) - r * Math.Sin(v));
            dc.DrawLine(OrbitPen, cam, c);
            dc.DrawEllipse(Brushes.OrangeRed, null, cam, 6, 6);
            var text = new FormattedText(string.Format(CultureInfo.InvariantCulture, "H {0:0}°  V {1:0}°  Zoom {2:0.0}", HorizontalAngle, VerticalAngle, Zoom),
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(c.X - text.Width / 2, RenderSize.Height - text.Height - 4));
        }
    }
}
