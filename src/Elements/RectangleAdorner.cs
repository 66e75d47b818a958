/*
 * Draws a rectangle over another element and, once made editable, lets the user move it or drag
 * its four corners to resize it within the adorned element's bounds. A mouse press picks a drag
 * mode from where it lands and records the start point and the start rectangle. Each mouse move
 * rebuilds rect from that snapshot plus the pointer offset. Releasing the button ends the drag and
 * fires the callback given to the constructor. Update sets the size from outside, optionally
 * locked to a width:height ratio.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    public class RectangleAdorner : Adorner
    {
        private static readonly SolidColorBrush HandleFillBrush = Brushes.White;
        /// <summary>
        /// HandleSize sets the size of the drawn square, while a press counts as hitting a corner
        /// within 6 units on each axis (see GetDragMode).
        /// </summary>
        private static readonly Pen HandleBorderPen = new Pen(Brushes.Red, 1.5);
        private const double HandleSize = 8;
        private const double HandleHitSize = 12;

        /// <summary>
        /// Public, and changed in place by dragging and by Update. Its coordinates are in the
        /// adorned element's space.
        /// </summary>
        public Rect rect;
        public SolidColorBrush fillBrush;
        public Pen borderPen;

        // 拖拽状态
        private enum DragMode
        {
            None, Move, ResizeTopLeft, ResizeTopRight, ResizeBottomLeft, ResizeBottomRight
        }

        private DragMode currentDragMode = DragMode.None;
        private Point dragStartPoint;
        private Rect dragStartRect;
        private bool isEditable = false;

        /// <summary>
        /// Called once per finished drag, not on every mouse move, and not by Update.
        /// </summary>
        private Action onRectChanged;

        public bool IsEditable
        {
            get { return isEditable; }
        }

        public RectangleAdorner(UIElement adornedElement, Rect rect, SolidColorBrush fillBrush, Pen borderPen, Action action = null)
            : base(adornedElement)
        {
            this.rect = rect;
            this.fillBrush = fillBrush;
            this.borderPen = borderPen;
            this.onRectChanged = action;
            // Starts read-only, so events pass through to the element beneath. SetEditable
            // switches hit testing together with the editable flag.
            this.IsHitTestVisible = false; // 默认不拦截事件
        }

        public void SetEditable(bool editable)
        {
            this.isEditable = editable;
            this.IsHitTestVisible = editable;
            // Redraws so the handles appear or disappear at once.
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // 1. 绘制主体裁剪框
            drawingContext.DrawRectangle(fillBrush, borderPen, rect);

            // 2. 仅在编辑模式下绘制拖拽手柄
            if (isEditable && rect.Width > 5 && rect.Height > 5)
            {
                DrawHandle(drawingContext, rect.TopLeft);
                DrawHandle(drawingContext, rect.TopRight);
                DrawHandle(drawingContext, rect.BottomLeft);
                DrawHandle(drawingContext, rect.BottomRight);
            }
        }


        private void DrawHandle(DrawingContext dc, Point center)
        {
            // Centres the square on the corner: an 8-unit handle at (100, 50) spans 96 to 104
            // horizontally and 46 to 54 vertically.
            double alpha = HandleSize / 2;
            dc.DrawRectangle(HandleFillBrush, HandleBorderPen, new Rect(center.X - alpha, center.Y - alpha, HandleSize, HandleSize));
        }

        // --- 以下为鼠标交互逻辑 ---

        private DragMode GetDragMode(Point point)
        {
            double tolerance = 6; // 点击容差

            // Corners are checked before the interior, so a press near a corner resizes rather
            // than moves. The order among the corners matters only when the rectangle is 12 units
            // or less in width or height, because their zones then overlap.
            if (IsNear(point, rect.TopLeft, tolerance)) return DragMode.ResizeTopLeft;
            if (IsNear(point, rect.TopRight, tolerance)) return DragMode.ResizeTopRight;
            if (IsNear(point, rect.BottomLeft, tolerance)) return DragMode.ResizeBottomLeft;
            if (IsNear(point, rect.BottomRight, tolerance)) return DragMode.ResizeBottomRight;

            if (rect.Contains(point)) return DragMode.Move;
            return DragMode.None;
        }

        private bool IsNear(Point p, Point target, double tolerance)
        {
            // The zone is a square, not a circle: both axis distances must be within the
            // tolerance.
            return Math.Abs(p.X - target.X) <= tolerance && Math.Abs(p.Y - target.Y) <= tolerance;
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Hit testing succeeds only on the rectangle or near its corners, so clicks elsewhere
            // reach the elements underneath even in edit mode.
            if (!isEditable) return null;

            Point p = hitTestParameters.HitPoint;
            if (GetDragMode(p) != DragMode.None)
            {
                return new PointHitTestResult(this, p);
            }
            return null;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!isEditable) return;

            // Positions are taken relative to AdornedElement so they share coordinates with rect.
            Point pos = e.GetPosition(AdornedElement);
            DragMode mode = GetDragMode(pos);

            if (mode != DragMode.None)
            {
                currentDragMode = mode;
                dragStartPoint = pos;
                dragStartRect = rect;
                // Capturing the mouse keeps move and release events coming here even when the
                // pointer leaves the adorner during a drag.
                CaptureMouse();
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!isEditable) return;

            Point currentPos = e.GetPosition(AdornedElement);

            // When no drag is active, only the cursor shape is updated, to show which mode is
            // under the pointer.
            if (currentDragMode == DragMode.None)
            {
                UpdateCursor(GetDragMode(currentPos));
                return;
            }

            // Offsets are measured from the press point and applied to dragStartRect rather than
            // added up per event, so the rectangle does not drift.
            double dx = currentPos.X - dragStartPoint.X;
            double dy = currentPos.Y - dragStartPoint.Y;

            // Casts the adorned element to FrameworkElement; its current size bounds the
            // rectangle.
            double maxW = ((FrameworkElement)AdornedElement).ActualWidth;
            double maxH = ((FrameworkElement)AdornedElement).ActualHeight;

            switch (currentDragMode)
            {
                case DragMode.Move:
                    // Move keeps the size and clamps the top-left corner. For example, a 100-wide
                    // rectangle in a 300-wide element can sit anywhere from x 0 to x 200.
                    double nx = Clamp(dragStartRect.X + dx, 0, maxW - dragStartRect.Width);
                    double ny = Clamp(dragStartRect.Y + dy, 0, maxH - dragStartRect.Height);
                    rect = new Rect(nx, ny, dragStartRect.Width, dragStartRect.Height);
                    break;

                case DragMode.ResizeTopLeft:
                    // Dragged edges stop 10 units short of the opposite edge, so corner resizing
                    // never makes the rectangle smaller than 10 by 10.
                    double l = Clamp(dragStartRect.Left + dx, 0, dragStartRect.Right - 10);
                    double t = Clamp(dragStartRect.Top + dy, 0, dragStartRect.Bottom - 10);
                    rect = new Rect(l, t, dragStartRect.Right - l, dragStartRect.Bottom - t);
                    break;

                case DragMode.ResizeTopRight:
                    double r = Clamp(dragStartRect.Right + dx, dragStartRect.Left + 10, maxW);
                    double tr = Clamp(dragStartRect.Top + dy, 0, dragStartRect.Bottom - 10);
                    rect = new Rect(dragStartRect.Left, tr, r - dragStartRect.Left, dragStartRect.Bottom - tr);
                    break;

                case DragMode.ResizeBottomLeft:
                    double lb = Clamp(dragStartRect.Left + dx, 0, dragStartRect.Right - 10);
                    double bb = Clamp(dragStartRect.Bottom + dy, dragStartRect.Top + 10, maxH);
                    rect = new Rect(lb, dragStartRect.Top, dragStartRect.Right - lb, bb - dragStartRect.Top);
                    break;

                case DragMode.ResizeBottomRight:
                    double brx = Clamp(dragStartRect.Right + dx, dragStartRect.Left + 10, maxW);
                    double bby = Clamp(dragStartRect.Bottom + dy, dragStartRect.Top + 10, maxH);
                    rect = new Rect(dragStartRect.Left, dragStartRect.Top, brx - dragStartRect.Left, bby - dragStartRect.Top);
                    break;
            }

            // Asks the adorner layer to re-render this element's adorners so the new rect shows
            // while the drag is in progress.
            AdornerLayer.GetAdornerLayer(AdornedElement)?.Update(AdornedElement);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (currentDragMode != DragMode.None)
            {
                currentDragMode = DragMode.None;
                ReleaseMouseCapture();
                Cursor = Cursors.Arrow;

                // Fires only if a drag actually started.
                onRectChanged?.Invoke();

                e.Handled = true;
            }
        }

        private void UpdateCursor(DragMode mode)
        {
            switch (mode)
            {
                case DragMode.Move: Cursor = Cursors.SizeAll; break;
                case DragMode.ResizeTopLeft:
                case DragMode.ResizeBottomRight: Cursor = Cursors.SizeNWSE; break;
                case DragMode.ResizeTopRight:
                case DragMode.ResizeBottomLeft: Cursor = Cursors.SizeNESW; break;
                default: Cursor = Cursors.Arrow; break;
            }
        }

        private double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(value, max));
        }

        public RectAdornerUpdateData Update(Rect newRect, string scale_text)
        {
            // Only offsetHeight is filled in, and only in ratio mode.
            RectAdornerUpdateData rectAdornerUpdateData = new RectAdornerUpdateData();
            // Any value other than "free" is split as "w:h", and both parts are parsed with
            // double.Parse.
            if (!scale_text.ToLower().Equals("free"))
            {
                string[] _scale_text = scale_text.Split(':');
                double w = double.Parse(_scale_text[0]);
                double h = double.Parse(_scale_text[1]);
                double wh = w / h;
                rect.Width = newRect.Width;
                // The height follows the new width and the ratio; for example, width 160 with
                // "16:9" gives 90. With a requested height of 100, offsetHeight is then 10.
                rect.Height = newRect.Width / wh;
                rectAdornerUpdateData.offsetHeight = newRect.Height - rect.Height;
            }
            else 
            {
                rect.Width = newRect.Width;
                rect.Height = newRect.Height;
            }
            // Only the right and bottom edges are clamped; the rectangle's position is kept as it
            // is.
            double maxW = ((FrameworkElement)AdornedElement).ActualWidth;
            double maxH = ((FrameworkElement)AdornedElement).ActualHeight;

            if (rect.Right > maxW) rect.Width = maxW - rect.Left;
            if (rect.Bottom > maxH) rect.Height = maxH - rect.Top;
            AdornerLayer.GetAdornerLayer(AdornedElement).Update(AdornedElement);
            return rectAdornerUpdateData;
        }
    }
}
