using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// The room boxes of layout rendering, drawn over a floor plan: at most MaxRooms rooms, each
    /// with a camera looking from its centre in one of four directions, turned a quarter at a time.
    /// </summary>
    public class LayoutRenderCanvas : MultiBoxCanvas
    {
        public const int MaxRooms = 4;
        private static readonly Pen CameraPen = new Pen(Brushes.OrangeRed, 2);
        private readonly Dictionary<BoundingBoxData, int> cameraAngles = new Dictionary<BoundingBoxData, int>();
        private CanvasToolMode toolMode = CanvasToolMode.Select;

        public void SetToolMode(CanvasToolMode mode)
        {
            toolMode = mode;
            SetDrawingMode(mode == CanvasToolMode.DrawRect);
        }

        public void RotateSelectedCamera()
        {
            if (boxList.SelectedIndex < 0) return;
            var box = boxList.Boxes[boxList.SelectedIndex];
            cameraAngles[box] = (GetAngle(box) + 90) % 360;
            InvalidateVisual();
        }

        /// <summary>
        /// The rooms in pixels of an image of the given size, numbered as drawn, with their camera
        /// angles in degrees (0 looks right, 90 down).
        /// </summary>
        public string ExportRoomCoordsJSON(int imageWidth, int imageHeight)
        {
            return new JArray(boxList.Boxes.Select(b => new JObject
            {
                ["room_id"] = b.ObjectId,
                ["x1"] = (int)Math.Round(b.X1 * imageWidth),
                ["y1"] = (int)Math.Round(b.Y1 * imageHeight),
                ["x2"] = (int)Math.Round(b.X2 * imageWidth),
                ["y2"] = (int)Math.Round(b.Y2 * imageHeight),
                ["camera_angle"] = GetAngle(b)
            })).ToString(Newtonsoft.Json.Formatting.None);
        }

        private int GetAngle(BoundingBoxData box)
        {
            return cameraAngles.TryGetValue(box, out int angle) ? angle : 0;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // No new room is started once the limit is reached; selecting still works.
            if (toolMode == CanvasToolMode.DrawRect && GetBoxCount() >= MaxRooms) return;
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            foreach (var box in boxList.Boxes)
            {
                Rect r = ToView(box);
                Point c = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
                double a = GetAngle(box) * Math.PI / 180;
                double len = Math.Min(r.Width, r.Height) / 3;
                dc.DrawEllipse(Brushes.OrangeRed, null, c, 4, 4);
                dc.DrawLine(CameraPen, c, new Point(c.X + Math.Cos(a) * len, c.Y + Math.Sin(a) * len));
            }
        }
    }
}
