using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// A turning arc shown while something loads.
    /// </summary>
    public class Loading : FrameworkElement
    {
        /// <summary>
        /// One pen shared by every instance. Its thickness also insets the arc's radius.
        /// </summary>
        private static readonly Pen ArcPen = new Pen(Brushes.Gray, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        public Loading()
        {
            Width = 32;
            Height = 32;
            var rotate = new RotateTransform();
            RenderTransform = rotate;
            RenderTransformOrigin = new Point(0.5, 0.5);
            // One full turn per second, forever. The centred origin makes it spin in place.
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Inset by the pen thickness so the stroke stays inside the bounds; for example, 32×32
            // gives r = 16 − 3 = 13.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - ArcPen.Thickness;
            // Nothing is drawn before layout gives a usable size.
            if (r <= 0) return;
            Point c = new Point(ActualWidth / 2, ActualHeight / 2);
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                // Three quarters of a circle, from the top round to the left.
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                // isLargeArc is true because the sweep is 270°. With a null brush only the stroke
                // shows.
                ctx.ArcTo(new Point(c.X - r, c.Y), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, ArcPen, arc);
        }
    }
}
