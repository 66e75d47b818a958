using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// One box drawn over an image, in 0–1 coordinates of the image: X1,Y1 its top-left corner,
    /// X2,Y2 its bottom-right one.
    /// </summary>
    public class BoundingBoxData
    {
        public int ObjectId { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }

    /// <summary>
    /// The boxes of a MultiBoxCanvas: at most MaxCount, at most one selected. Drawn boxes are
    /// numbered 1..n in list order, and renumbered when one is removed.
    /// </summary>
    public class BoxList
    {
        public const int MaxCount = 6;
        public readonly List<BoundingBoxData> Boxes = new List<BoundingBoxData>();
        public int SelectedIndex = -1;

        /// <summary>
        /// Adds the box and selects it; refused (false) once MaxCount boxes are there.
        /// </summary>
        public bool Add(BoundingBoxData box)
        {
            if (Boxes.Count >= MaxCount) return false;
            Boxes.Add(box);
            SelectedIndex = Boxes.Count - 1;
            Renumber();
            return true;
        }

        public bool RemoveSelected()
        {
            if (SelectedIndex < 0 || SelectedIndex >= Boxes.Count) return false;
            Boxes.RemoveAt(SelectedIndex);
            SelectedIndex = -1;
            Renumber();
            return true;
        }

        /// <summary>
        /// Keeps the given boxes and their ids, the first MaxCount of them.
        /// </summary>
        public void Replace(IEnumerable<BoundingBoxData> boxes)
        {
            Boxes.Clear();
            Boxes.AddRange((boxes ?? Enumerable.Empty<BoundingBoxData>()).Take(MaxCount));
            SelectedIndex = -1;
        }

        public void Clear()
        {
            Boxes.Clear();
            SelectedIndex = -1;
        }

        /// <summary>
        /// Index of the last drawn box holding the point (0–1 coordinates), or -1.
        /// </summary>
        public int IndexAt(double x, double y)
        {
            for (int i = Boxes.Count - 1; i >= 0; i--)
            {
                var b = Boxes[i];
                if (x >= b.X1 && x <= b.X2 && y >= b.Y1 && y <= b.Y2) return i;
            }
            return -1;
        }

        private void Renumber()
        {
            for (int i = 0; i < Boxes.Count; i++) Boxes[i].ObjectId = i + 1;
        }
    }

    /// <summary>
    /// Lies over an image and lets the user drag boxes on it while drawing mode is on; out of
    /// drawing mode a click selects a box. Boxes are kept in 0–1 coordinates of the image area
    /// given by SetImageRenderRect, so they follow the image when it is resized.
    /// </summary>
    public class MultiBoxCanvas : FrameworkElement
    {
        private const double MinBoxSize = 4;
        private static readonly Pen BoxPen = new Pen(Brushes.DeepSkyBlue, 2);
        private static readonly Pen SelectedPen = new Pen(Brushes.OrangeRed, 2);

        protected readonly BoxList boxList = new BoxList();
        private Rect imageRect = Rect.Empty;
        private bool isDrawingMode;
        private Point? dragStart;
        private Point dragEnd;
        private Point? pointer;

        /// <summary>
        /// Raised after every change of the boxes (drawn, deleted, cleared, replaced).
        /// </summary>
        public event Action BoxesChanged;
        public event Action<int> BoxCountChanged;

        /// <summary>
        /// Shown beside the pointer while drawing mode is on.
        /// </summary>
        public string DrawingHintText { get; set; }

        public void SetImageRenderRect(double left, double top, double width, double height)
        {
            imageRect = new Rect(left, top, Math.Max(0, width), Math.Max(0, height));
            InvalidateVisual();
        }

        public void SetDrawingMode(bool enabled)
        {
            isDrawingMode = enabled;
            dragStart = null;
            Cursor = enabled ? Cursors.Cross : null;
            InvalidateVisual();
        }

        public List<BoundingBoxData> GetBoxes()
        {
            return new List<BoundingBoxData>(boxList.Boxes);
        }

        public int GetBoxCount()
        {
            return boxList.Boxes.Count;
        }

        public void ReplaceBoxes(IEnumerable<BoundingBoxData> boxes)
        {
            boxList.Replace(boxes);
            OnBoxesChanged();
        }

        public void DeleteSelected()
        {
            if (boxList.RemoveSelected()) OnBoxesChanged();
        }

        public void ClearAll()
        {
            boxList.Clear();
            OnBoxesChanged();
        }

        private void OnBoxesChanged()
        {
            InvalidateVisual();
            BoxesChanged?.Invoke();
            BoxCountChanged?.Invoke(boxList.Boxes.Count);
        }

        private Point Clamp(Point p)
        {
            return new Point(Math.Max(imageRect.Left, Math.Min(p.X, imageRect.Right)), Math.Max(imageRect.Top, Math.Min(p.Y, imageRect.Bottom)));
        }

        private Point ToImage(Point p)
        {
            return new Point((p.X - imageRect.Left) / imageRect.Width, (p.Y - imageRect.Top) / imageRect.Height);
        }

        protected Rect ToView(BoundingBoxData b)
        {
            return new Rect(new Point(imageRect.Left + b.X1 * imageRect.Width, imageRect.Top + b.Y1 * imageRect.Height),
                new Point(imageRect.Left + b.X2 * imageRect.Width, imageRect.Top + b.Y2 * imageRect.Height));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (imageRect.IsEmpty || imageRect.Width <= 0 || imageRect.Height <= 0) return;
            Point p = e.GetPosition(this);
            if (isDrawingMode)
            {
                if (!imageRect.Contains(p)) return;
                dragStart = p;
                dragEnd = p;
                CaptureMouse();
            }
            else
            {
                Point ip = ToImage(p);
                boxList.SelectedIndex = boxList.IndexAt(ip.X, ip.Y);
                InvalidateVisual();
            }
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            pointer = e.GetPosition(this);
            if (dragStart.HasValue) dragEnd = Clamp(pointer.Value);
            if (isDrawingMode) InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            pointer = null;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!dragStart.HasValue) return;
            Point start = dragStart.Value;
            dragStart = null;
            ReleaseMouseCapture();
            // A click without a real drag draws nothing.
            if (Math.Abs(dragEnd.X - start.X) >= MinBoxSize && Math.Abs(dragEnd.Y - start.Y) >= MinBoxSize)
            {
                Rect r = new Rect(ToImage(start), ToImage(dragEnd));
                if (boxList.Add(new BoundingBoxData { X1 = r.Left, Y1 = r.Top, X2 = r.Right, Y2 = r.Bottom }))
                {
                    OnBoxesChanged();
                }
            }
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole area take mouse input.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (imageRect.IsEmpty) return;
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (int i = 0; i < boxList.Boxes.Count; i++)
            {
                Rect r = ToView(boxList.Boxes[i]);
                Pen pen = i == boxList.SelectedIndex ? SelectedPen : BoxPen;
                dc.DrawRectangle(null, pen, r);
                dc.DrawText(MakeText(boxList.Boxes[i].ObjectId.ToString(), pen.Brush, pixelsPerDip), new Point(r.Left + 3, r.Top + 1));
            }
            if (dragStart.HasValue)
            {
                dc.DrawRectangle(null, BoxPen, new Rect(dragStart.Value, dragEnd));
            }
            if (isDrawingMode && pointer.HasValue && !dragStart.HasValue && !string.IsNullOrEmpty(DrawingHintText))
            {
                var text = MakeText(DrawingHintText, Brushes.White, pixelsPerDip);
                var at = new Point(pointer.Value.X + 14, pointer.Value.Y + 14);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(225, 45, 45, 45)), null, new Rect(at.X - 6, at.Y - 3, text.Width + 12, text.Height + 6));
                dc.DrawText(text, at);
            }
        }

        private static FormattedText MakeText(string text, Brush brush, double pixelsPerDip)
        {
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, brush, pixelsPerDip);
        }
    }
}
