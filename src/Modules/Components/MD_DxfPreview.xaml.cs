/*
 * Reads a DXF text file and draws its LINE, ARC, CIRCLE, LWPOLYLINE and POLYLINE entities as a
 * single black stroked path on a canvas that the user can pan and zoom. LoadDxf parses the
 * entities, computes their bounding box and builds a frozen StreamGeometry on a background task.
 * Back on the UI thread it adds the geometry, sizes the canvas to the drawing's extent and
 * schedules a fit-to-view refresh. A load counter drops results from loads that a newer call has
 * replaced, and a refresh counter plus a pending flag defer fitting while the control is not
 * loaded or not visible. Fitting, the mouse wheel, dragging and the zoom buttons all drive the
 * shared ScaleT and TranslateT transforms, and each scale change resets stroke thickness to
 * 1/scale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_DxfPreview : UserControl
    {
        /// <summary>
        /// Defaults to an empty string; every change is routed through OnDxfPathChanged.
        /// </summary>
        public static readonly DependencyProperty DxfPathProperty =
            DependencyProperty.Register(nameof(DxfPath), typeof(string), typeof(MD_DxfPreview), new PropertyMetadata("", OnDxfPathChanged));

        public static readonly DependencyProperty ControlsVisibilityProperty =
            DependencyProperty.Register(nameof(ControlsVisibility), typeof(Visibility), typeof(MD_DxfPreview), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// panStart is the mouse position in G_Root when a drag begins, and panOrigin is TranslateT
        /// at that moment; a move sets the translation to origin plus mouse delta.
        /// </summary>
        private Point panOrigin;
        private Point panStart;
        private bool isPanning = false;
        /// <summary>
        /// Incremented by every ScheduleResultPresentationRefresh call; queued dispatcher callbacks
        /// compare against it so that only the most recent schedule does any work.
        /// </summary>
        private int resultPresentationRefreshVersion;
        /// <summary>
        /// Set when a refresh could not run because the control was unloaded or hidden;
        /// MD_DxfPreview_IsVisibleChanged uses it to replay the refresh.
        /// </summary>
        private bool resultPresentationRefreshPendingOnLoad;
        /// <summary>
        /// Incremented at the start of each LoadDxf call; a load whose captured value no longer
        /// matches after its background task returns discards its result.
        /// </summary>
        private int dxfLoadVersion;

        /// <summary>
        /// Extent of the last successfully rendered drawing in DXF units; they start at inverted
        /// extremes and are overwritten only when a load produces geometry.
        /// </summary>
        private double dxfMinX = double.MaxValue, dxfMinY = double.MaxValue;
        private double dxfMaxX = double.MinValue, dxfMaxY = double.MinValue;

        public MD_DxfPreview()
        {
            InitializeComponent();
            // Loaded picks up a path set before the control entered the tree, and IsVisibleChanged
            // replays refreshes deferred while the control was hidden.
            Loaded += MD_DxfPreview_Loaded;
            IsVisibleChanged += MD_DxfPreview_IsVisibleChanged;
        }

        public string DxfPath
        {
            get => (string)GetValue(DxfPathProperty);
            set => SetValue(DxfPathProperty, value);
        }

        public Visibility ControlsVisibility
        {
            get => (Visibility)GetValue(ControlsVisibilityProperty);
            set => SetValue(ControlsVisibilityProperty, value);
        }

        private static void OnDxfPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Changes while not loaded only clear the canvas here; the Loaded handler reads
            // DxfPath at that point, so the value is not lost.
            if (d is MD_DxfPreview control)
            {
                if (control.IsLoaded)
                    control.LoadDxf(e.NewValue as string);
                else
                    control.DxfCanvas?.Children.Clear();
            }
        }

        private void MD_DxfPreview_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the tree; an already populated
            // canvas is kept. A path change made while unloaded cleared the canvas, so that new
            // path is loaded here.
            if (DxfCanvas.Children.Count == 0)
            {
                string path = DxfPath;
                // Falls back to a template file in the tools folder next to the executable when no
                // path is set.
                if (string.IsNullOrEmpty(path))
                {
                    // 기본 템플릿: exe 위치 기준 tools 폴더
                    path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "dxf.dxf");
                }
                LoadDxf(path);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or observe failures; errors thrown after the
        /// first await are caught and traced below. The version bump comes before the early
        /// returns, so even a call with a missing file invalidates any load still in flight.
        /// </summary>
        public async void LoadDxf(string dxfPath)
        {
            int loadVersion = ++dxfLoadVersion;
            DxfCanvas.Children.Clear();
            
            // Null, empty or nonexistent paths leave the canvas empty without an error.
            if (string.IsNullOrEmpty(dxfPath) || !File.Exists(dxfPath))
                return;

            try
            {
                // 파싱 + 지오메트리 빌드를 백그라운드 스레드에서 수행 (UI 프리즈 방지)
                var parseResult = await Task.Run(() =>
                {
                    // The whole file is read into memory as UTF-8 lines; the DXF group codes and
                    // values then alternate line by line.
                    string[] lines = File.ReadAllLines(dxfPath, Encoding.UTF8);
                    var entities = ParseDxfEntities(lines);
                    
                    // No supported entities yields null, which leaves the canvas empty.
                    if (entities.Count == 0) return null;

                    // 모든 엔티티의 바운딩 박스 계산
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;

                    foreach (var entity in entities)
                    {
                        ExpandBoundsStatic(entity, ref minX, ref minY, ref maxX, ref maxY);
                    }

                    // Degenerate extents are forced to 1 so that FitToView's ratios stay finite;
                    // for example, entities that all lie on the line x = 5 give width 0, which
                    // becomes 1.
                    double dxfWidth = maxX - minX;
                    double dxfHeight = maxY - minY;
                    if (dxfWidth < 0.000001) dxfWidth = 1;
                    if (dxfHeight < 0.000001) dxfHeight = 1;

                    // StreamGeometry 빌드 (들쭉날쭉한 곡선 방지)
                    var pathGeometry = new StreamGeometry();
                    // All entities go into one StreamGeometry, so the canvas holds a single Path
                    // element however many entities the file has.
                    using (StreamGeometryContext ctx = pathGeometry.Open())
                    {
                        foreach (var entity in entities)
                        {
                            // Each entity is shifted so that minX maps to canvas x 0 and maxY maps
                            // to canvas y 0, which flips DXF's upward Y into WPF's downward Y.
                            RenderEntityToContext(ctx, entity, minX, minY, maxX, maxY);
                        }
                    }
                    pathGeometry.Freeze(); // UI 스레드에서 사용할 수 있도록 고정

                    return new { Geometry = (Geometry)pathGeometry, Width = dxfWidth, Height = dxfHeight, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
                });

                // A newer LoadDxf started while this one was parsing; its result must not
                // overwrite the canvas.
                if (loadVersion != dxfLoadVersion) return;
                if (parseResult == null) return;

                dxfMinX = parseResult.MinX;
                dxfMinY = parseResult.MinY;
                dxfMaxX = parseResult.MaxX;
                dxfMaxY = parseResult.MaxY;

                // UI 스레드: 캔버스에 결과 추가
                var pathElement = new System.Windows.Shapes.Path
                {
                    Data = parseResult.Geometry,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.0 / ScaleT.ScaleX,
                    StrokeLineJoin = PenLineJoin.Round
                };
                // The initial stroke thickness uses the scale that is current now; FitToView later
                // corrects it through UpdateStrokeThickness once the new scale is known.
                DxfCanvas.Children.Add(pathElement);

                // The canvas size equals the drawing extent in DXF units; FitToView divides the
                // view size by these values to pick the scale.
                DxfCanvas.Width = parseResult.Width;
                DxfCanvas.Height = parseResult.Height;

                ScheduleResultPresentationRefresh();
            }
            catch (Exception ex)
            {
                // IO or parse failures are only written to Trace; the canvas stays cleared from
                // the start of the call.
                Trace.WriteLine("[MD_DxfPreview] LoadDxf error: " + ex.Message);
            }
        }

        public void RefreshResultPresentation()
        {
            // Callable from any thread; off the UI thread it re-posts itself through the
            // dispatcher and returns at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshResultPresentation));
                return;
            }

            ScheduleResultPresentationRefresh();
        }

        private void ScheduleResultPresentationRefresh()
        {
            // Taking a new version makes every callback queued by earlier calls return without
            // acting.
            int refreshVersion = ++resultPresentationRefreshVersion;

            // Nothing can be measured while unloaded or hidden, so the refresh is only flagged for
            // MD_DxfPreview_IsVisibleChanged to replay.
            if (!IsLoaded || !IsVisible)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            resultPresentationRefreshPendingOnLoad = false;

            // 저장 프레젠테이션은 초기 Grid 크기가 0일 수 있으므로 두 번 갱신
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This first pass runs at Loaded priority, after pending layout work; the
                // visibility check repeats because the state may change between queuing and
                // running.
                if (refreshVersion != resultPresentationRefreshVersion) return;
                if (!IsLoaded || !IsVisible)
                {
                    resultPresentationRefreshPendingOnLoad = true;
                    return;
                }

                // First fit; G_Root may still report a zero size here, in which case FitToView
                // returns without changing the transforms.
                RefreshResultPresentationCore();

                // The second pass is queued at ContextIdle, which runs after the current layout
                // work has drained, so a Grid that was still zero-sized during the first pass has
                // its real size by now.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (refreshVersion == resultPresentationRefreshVersion && IsLoaded && IsVisible)
                    {
                        RefreshResultPresentationCore();
                    }
                    else if (refreshVersion == resultPresentationRefreshVersion)
                    {
                        // Hidden again before the second pass ran, so the refresh is flagged to
                        // replay once the control is visible.
                        resultPresentationRefreshPendingOnLoad = true;
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void MD_DxfPreview_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) return;
            // Refreshes only on becoming visible, and only when a refresh is owed or the canvas
            // has content; an empty, never-loaded control does nothing.
            if (!resultPresentationRefreshPendingOnLoad && !(DxfCanvas?.Children.Count > 0)) return;
            ScheduleResultPresentationRefresh();
        }

        private void RefreshResultPresentationCore()
        {
            // Layout is invalidated and then run synchronously with UpdateLayout so that
            // G_Root.ActualWidth and ActualHeight are current before FitToView reads them.
            ApplyTemplate();
            G_Root?.InvalidateMeasure();
            G_Root?.InvalidateArrange();
            DxfCanvas?.InvalidateMeasure();
            DxfCanvas?.InvalidateArrange();
            G_Root?.UpdateLayout();
            FitToView();
            DxfCanvas?.InvalidateVisual();
            G_Root?.InvalidateVisual();
        }

        #region DXF Parser

        // Base Entity Class
        private abstract class DxfEntity { }

        /// <summary>
        /// Start point (codes 10/20) and end point (11/21) in DXF units; Z coordinates are not
        /// read.
        /// </summary>
        private class DxfLine : DxfEntity { public double X1, Y1, X2, Y2; }
        /// <summary>
        /// ExtrusionZ defaults to 1, a +Z normal; it is kept on the entity because
        /// RenderArcToContext mirrors the angles when it is negative.
        /// </summary>
        private class DxfArc : DxfEntity { public double CenterX, CenterY, Radius, StartAngle, EndAngle; public double ExtrusionZ = 1.0; }
        /// <summary>
        /// POLYLINE and LWPOLYLINE have the same fields and are rendered in the same way; they
        /// differ only in how their vertices are parsed.
        /// </summary>
        private class DxfPolylineEntity : DxfEntity { public List<Point> Points = new List<Point>(); public bool Closed; }
        private class DxfLwPolyline : DxfEntity { public List<Point> Points = new List<Point>(); public bool Closed; }
        private class DxfCircle : DxfEntity { public double CenterX, CenterY, Radius; }

        /// <summary>
        /// The DXF is treated as alternating group-code and value lines. Each entity starts at a
        /// "0" code whose value names its type. Each Parse method starts at the first tag after the
        /// type and leaves i on the next "0" code.
        /// </summary>
        private List<DxfEntity> ParseDxfEntities(string[] lines)
        {
            List<DxfEntity> entities = new List<DxfEntity>();
            int i = 0;

            // ENTITIES 섹션 찾기
            while (i + 3 < lines.Length)
            {
                // Searches for the four-line header that opens the ENTITIES section. If the header
                // is missing, the scan stops within the last three lines, so the entity loop below
                // has almost nothing left to read.
                if (lines[i].Trim() == "0" && lines[i + 1].Trim() == "SECTION" &&
                    lines[i + 2].Trim() == "2" && lines[i + 3].Trim() == "ENTITIES")
                {
                    i += 4;
                    break;
                }
                i++;
            }

            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0")
                {
                    string entityType = lines[i + 1].Trim();
                    // ENDSEC ends the ENTITIES section, so BLOCKS and the other later sections are
                    // never parsed.
                    if (entityType == "ENDSEC" || entityType == "EOF")
                        break;

                    // Steps past the "0" line and the type line so the entity parser starts on its
                    // first tag.
                    i += 2;
                    switch (entityType)
                    {
                        case "LINE":
                            {
                                var line = ParseLine(lines, ref i);
                                if (line != null) entities.Add(line);
                                break;
                            }
                        case "ARC":
                            {
                                var arc = ParseArc(lines, ref i);
                                if (arc != null) entities.Add(arc);
                                break;
                            }
                        case "CIRCLE":
                            {
                                var circle = ParseCircle(lines, ref i);
                                if (circle != null) entities.Add(circle);
                                break;
                            }
                        case "LWPOLYLINE":
                            {
                                var lwpoly = ParseLwPolyline(lines, ref i);
                                if (lwpoly != null) entities.Add(lwpoly);
                                break;
                            }
                        case "POLYLINE":
                            {
                                var poly = ParsePolyline(lines, ref i);
                                if (poly != null) entities.Add(poly);
                                break;
                            }
                        default:
                            // 미지원 엔티티: 다음 엔티티로 스킵
                            SkipToNextEntity(lines, ref i);
                            break;
                    }
                    // The parsers have already moved i to the next "0" code, so the loop must not
                    // advance it again.
                    continue;
                }
                // A line that is not a "0" code at this point is skipped one line at a time until
                // a "0" code is found.
                i++;
            }
            return entities;
        }

        /// <summary>
        /// Walks tag pairs until the next "0" code; at the end of the file it stops with i near the
        /// last line.
        /// </summary>
        private void SkipToNextEntity(string[] lines, ref int i)
        {
            while (i + 1 < lines.Length)
            {
                if (lines[i].Trim() == "0")
                    break;
                i += 2;
            }
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same under every locale; text that fails to
        /// parse yields 0 because TryParse sets its out value to 0.
        /// </summary>
        private double ParseDouble(string s)
        {
            double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out double result);
            return result;
        }

        /// <summary>
        /// Never returns null; a LINE with missing coordinate tags keeps 0 for them.
        /// </summary>
        private DxfLine ParseLine(string[] lines, ref int i)
        {
            var line = new DxfLine();
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string value = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": line.X1 = ParseDouble(value); break;
                    case "20": line.Y1 = ParseDouble(value); break;
                    case "11": line.X2 = ParseDouble(value); break;
                    case "21": line.Y2 = ParseDouble(value); break;
                }
                i += 2;
            }
            return line;
        }

        private DxfArc ParseArc(string[] lines, ref int i)
        {
            var arc = new DxfArc();
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string value = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": arc.CenterX = ParseDouble(value); break;
                    case "20": arc.CenterY = ParseDouble(value); break;
                    case "40": arc.Radius = ParseDouble(value); break;
                    case "50": arc.StartAngle = ParseDouble(value); break;
                    case "51": arc.EndAngle = ParseDouble(value); break;
                    case "230": arc.ExtrusionZ = ParseDouble(value); break;
                }
                i += 2;
            }
            // A negative extrusion Z means the arc lies in a mirrored plane, so the center's X is
            // negated here (for example (5, 2) becomes (-5, 2)); the angles are mirrored later, at
            // render time.
            if (arc.ExtrusionZ < 0) arc.CenterX = -arc.CenterX;
            return arc;
        }

        private DxfCircle ParseCircle(string[] lines, ref int i)
        {
            var circle = new DxfCircle();
            // Circles do not store extrusion, so the mirroring is applied here during parsing.
            double extrusionZ = 1.0;
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string value = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": circle.CenterX = ParseDouble(value); break;
                    case "20": circle.CenterY = ParseDouble(value); break;
                    case "40": circle.Radius = ParseDouble(value); break;
                    case "230": extrusionZ = ParseDouble(value); break;
                }
                i += 2;
            }
            if (extrusionZ < 0) circle.CenterX = -circle.CenterX;
            return circle;
        }

        private DxfLwPolyline ParseLwPolyline(string[] lines, ref int i)
        {
            var lwpoly = new DxfLwPolyline();
            double currentX = 0;
            bool hasX = false;
            double extrusionZ = 1.0;

            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string value = lines[i + 1].Trim();

                switch (code)
                {
                    case "70":
                        int flags = 0;
                        // Bit 1 of the 70 flags marks the polyline as closed; a value that fails
                        // to parse leaves flags at 0, which means open.
                        int.TryParse(value, out flags);
                        lwpoly.Closed = (flags & 1) != 0;
                        break;
                    // X is held until the matching 20 tag arrives; a 20 with no preceding 10 is
                    // dropped. Bulge (42) and width tags are not read, so every segment is drawn
                    // as a straight line.
                    case "10":
                        currentX = ParseDouble(value);
                        hasX = true;
                        break;
                    case "20":
                        double currentY = ParseDouble(value);
                        if (hasX)
                        {
                            lwpoly.Points.Add(new Point(currentX, currentY));
                            hasX = false;
                        }
                        break;
                    case "230": extrusionZ = ParseDouble(value); break;
                }
                i += 2;
            }
            // With a negative extrusion Z, every vertex X is negated, matching the mirroring that
            // arcs and circles get.
            if (extrusionZ < 0)
                for (int k = 0; k < lwpoly.Points.Count; k++) lwpoly.Points[k] = new Point(-lwpoly.Points[k].X, lwpoly.Points[k].Y);
            // Fewer than two vertices cannot form a segment, so such a polyline is left out.
            return lwpoly.Points.Count >= 2 ? lwpoly : null;
        }

        /// <summary>
        /// A POLYLINE's vertices follow it as separate VERTEX entities and end with SEQEND, so this
        /// method consumes that whole sequence.
        /// </summary>
        private DxfPolylineEntity ParsePolyline(string[] lines, ref int i)
        {
            var poly = new DxfPolylineEntity();
            
            // POLYLINE 뒤의 VERTEX 엔티티들 파싱
            // 먼저 정점 엔티티를 찾을 때까지 헤더 태그 건너뛰기
            while (i + 1 < lines.Length)
            {
                if (lines[i].Trim() == "0")
                    break;
                // The closed flag comes from the POLYLINE header's 70 tag, not from any vertex.
                if (lines[i].Trim() == "70" && int.TryParse(lines[i + 1].Trim(), out int polyFlags))
                    poly.Closed = (polyFlags & 1) != 0;
                i += 2;
            }
            
            while (i + 1 < lines.Length)
            {
                // VERTEX 엔티티 찾기
                if (lines[i].Trim() == "0" && lines[i + 1].Trim() == "VERTEX")
                {
                    i += 2;
                    double vx = 0, vy = 0;
                    while (i + 1 < lines.Length)
                    {
                        string code = lines[i].Trim();
                        if (code == "0") break;
                        string value = lines[i + 1].Trim();
                        switch (code)
                        {
                            case "10": vx = ParseDouble(value); break;
                            case "20": vy = ParseDouble(value); break;
                        }
                        i += 2;
                    }
                    // A vertex that lacks 10 or 20 still adds a point, at 0 for the missing
                    // coordinate.
                    poly.Points.Add(new Point(vx, vy));
                    continue;
                }
                
                // SEQEND 또는 다른 엔티티 = 폴리라인 끝
                if (lines[i].Trim() == "0" && lines[i + 1].Trim() == "SEQEND")
                {
                    i += 2;
                    // SEQEND의 태그들도 건너뛰기
                    while (i + 1 < lines.Length)
                    {
                        if (lines[i].Trim() == "0")
                            break;
                        i += 2;
                    }
                }
                // After SEQEND, or at any other entity, i sits on a "0" code that the outer loop
                // in ParseDxfEntities will parse.
                break;
            }
            
            return poly.Points.Count >= 2 ? poly : null;
        }

        #endregion

        /// <summary>
        /// Arcs and circles expand the box by their full circle, whatever the arc's sweep, so a
        /// short arc can leave empty margin in the fitted view.
        /// </summary>
        private static void ExpandBoundsStatic(DxfEntity entity, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (entity is DxfLine line)
            {
                ExpandPointStatic(line.X1, line.Y1, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(line.X2, line.Y2, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfArc arc)
            {
                ExpandPointStatic(arc.CenterX - arc.Radius, arc.CenterY - arc.Radius, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(arc.CenterX + arc.Radius, arc.CenterY + arc.Radius, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfCircle circle)
            {
                ExpandPointStatic(circle.CenterX - circle.Radius, circle.CenterY - circle.Radius, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(circle.CenterX + circle.Radius, circle.CenterY + circle.Radius, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfPolylineEntity poly)
            {
                foreach (var p in poly.Points)
                    ExpandPointStatic(p.X, p.Y, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfLwPolyline lwpoly)
            {
                foreach (var p in lwpoly.Points)
                    ExpandPointStatic(p.X, p.Y, ref minX, ref minY, ref maxX, ref maxY);
            }
        }

        private static void ExpandPointStatic(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
        }

        /// <summary>
        /// Dispatches on the entity's runtime type; other entity types add nothing to the geometry.
        /// </summary>
        private static void RenderEntityToContext(StreamGeometryContext ctx, DxfEntity entity, double minX, double minY, double maxX, double maxY)
        {
            if (entity is DxfLine line)
            {
                RenderLineToContext(ctx, line, minX, maxY);
            }
            else if (entity is DxfArc arc)
            {
                RenderArcToContext(ctx, arc, minX, maxY);
            }
            else if (entity is DxfCircle circle)
            {
                RenderCircleToContext(ctx, circle, minX, maxY);
            }
            else if (entity is DxfPolylineEntity poly)
            {
                RenderPolylineToContext(ctx, poly, minX, maxY);
            }
            else if (entity is DxfLwPolyline lwpoly)
            {
                RenderLwPolylineToContext(ctx, lwpoly, minX, maxY);
            }
        }

        private static void RenderLineToContext(StreamGeometryContext ctx, DxfLine line, double minX, double maxY)
        {
            // Example: with minX = 10 and maxY = 50, the DXF point (12, 40) maps to canvas (2,
            // 10). Figures are neither filled nor closed.
            ctx.BeginFigure(new Point(line.X1 - minX, maxY - line.Y1), false, false);
            ctx.LineTo(new Point(line.X2 - minX, maxY - line.Y2), true, false);
        }

        private static void RenderArcToContext(StreamGeometryContext ctx, DxfArc arc, double minX, double maxY)
        {
            // DXF 각도: 반시계방향 양의 방향 (동쪽 0°)
            // WPF Y축이 반전됨(아래가 양수)으로 인해 각도도 미러링됨
            // Z 법선 벡터가 음수인 경우 각도를 반전
            double startAngle = arc.StartAngle;
            double endAngle = arc.EndAngle;
            
            // DXF: 230(Z)이 음수면 평면 반전
            if (arc.ExtrusionZ < 0)
            {
                // A negative extrusion Z means the arc lies in a mirrored plane. 180 - angle
                // reflects each angle across the vertical axis, so 30° becomes 150°. The
                // reflection also reverses direction, so start and end swap.
                startAngle = 180 - arc.EndAngle;
                endAngle = 180 - arc.StartAngle;
            }

            // The angles are brought into 0 to 360 so the sweep below can be computed by simple
            // subtraction.
            startAngle = NormalizeAngleStatic(startAngle);
            endAngle = NormalizeAngleStatic(endAngle);

            // Example: start 350 and end 10 give -340, which wraps to a 20 degree sweep. Equal
            // angles give a 360 degree sweep, whose start and end points coincide.
            double sweepAngle = endAngle - startAngle;
            if (sweepAngle <= 0) sweepAngle += 360;

            // 호의 시작점과 끝점을 극좌표로 계산
            double startRad = startAngle * Math.PI / 180.0;
            // The end angle is taken as start plus sweep, so it agrees with the wrapped sweep
            // rather than the raw end angle.
            double endRad = (startAngle + sweepAngle) * Math.PI / 180.0;

            double startX = arc.CenterX + arc.Radius * Math.Cos(startRad);
            double startY = arc.CenterY + arc.Radius * Math.Sin(startRad);
            double endX = arc.CenterX + arc.Radius * Math.Cos(endRad);
            double endY = arc.CenterY + arc.Radius * Math.Sin(endRad);

            ctx.BeginFigure(new Point(startX - minX, maxY - startY), false, false);
            // Flipping Y turns DXF's counterclockwise direction into clockwise on screen; the
            // large-arc flag picks the longer of the two possible arcs when the sweep exceeds 180
            // degrees.
            ctx.ArcTo(new Point(endX - minX, maxY - endY),
                      new Size(arc.Radius, arc.Radius),
                      0, sweepAngle > 180,
                      SweepDirection.Clockwise, true, false);
        }

        /// <summary>
        /// A full circle is drawn as two half arcs, from the top point to the bottom point and
        /// back, because a single arc's start and end points must differ.
        /// </summary>
        private static void RenderCircleToContext(StreamGeometryContext ctx, DxfCircle circle, double minX, double maxY)
        {
            double cx = circle.CenterX - minX;
            double cy = maxY - circle.CenterY;
            double r = circle.Radius;

            // DXF 원은 두 개의 반원 호로 그림
            var start = new Point(cx, cy - r);
            var end = new Point(cx, cy + r);
            var size = new Size(r, r);

            // The figure is closed and unfilled, so only its outline is stroked.
            ctx.BeginFigure(start, false, true);
            ctx.ArcTo(end, size, 0, true, SweepDirection.Clockwise, true, false);
            ctx.ArcTo(start, size, 0, true, SweepDirection.Clockwise, true, false);
        }

        private static void RenderPolylineToContext(StreamGeometryContext ctx, DxfPolylineEntity polyline, double minX, double maxY)
        {
            if (polyline.Points.Count < 2) return;
            // The figure's closed flag comes from the entity, so WPF itself draws the segment back
            // to the first vertex.
            ctx.BeginFigure(new Point(polyline.Points[0].X - minX, maxY - polyline.Points[0].Y), false, polyline.Closed);
            for (int i = 1; i < polyline.Points.Count; i++)
            {
                ctx.LineTo(new Point(polyline.Points[i].X - minX, maxY - polyline.Points[i].Y), true, false);
            }
        }

        private static void RenderLwPolylineToContext(StreamGeometryContext ctx, DxfLwPolyline lwpoly, double minX, double maxY)
        {
            if (lwpoly.Points.Count < 2) return;
            ctx.BeginFigure(new Point(lwpoly.Points[0].X - minX, maxY - lwpoly.Points[0].Y), false, lwpoly.Closed);
            for (int i = 1; i < lwpoly.Points.Count; i++)
            {
                ctx.LineTo(new Point(lwpoly.Points[i].X - minX, maxY - lwpoly.Points[i].Y), true, false);
            }
        }

        private static double NormalizeAngleStatic(double angle)
        {
            // Example: -90 % 360 is -90 in C#, which becomes 270; 450 becomes 90.
            angle = angle % 360.0;
            if (angle < 0) angle += 360.0;
            return angle;
        }

        #region View Controls

        private void FitToView()
        {
            // Before layout, ActualWidth and ActualHeight are 0 and the fit is skipped, which is
            // why ScheduleResultPresentationRefresh fits twice.
            double viewW = G_Root.ActualWidth;
            double viewH = G_Root.ActualHeight;
            if (viewW <= 0 || viewH <= 0) return;

            double dxfW = DxfCanvas.Width;
            double dxfH = DxfCanvas.Height;
            if (dxfW <= 0 || dxfH <= 0) return;

            double wRatio = viewW / dxfW;
            double hRatio = viewH / dxfH;
            // The 0.9 factor leaves a 5% margin on each side of the limiting axis. Example: an
            // 800x600 view and a 400x100 drawing give ratios 2 and 6, so the scale is 1.8.
            double scale = Math.Min(wRatio, hRatio) * 0.9;

            ScaleT.ScaleX = scale;
            ScaleT.ScaleY = scale;
            UpdateStrokeThickness();

            // This centers the scaled drawing; in the example above, offsetX = (800 - 720) / 2 =
            // 40 and offsetY = (600 - 180) / 2 = 210.
            double offsetX = (viewW - (dxfW * scale)) / 2;
            double offsetY = (viewH - (dxfH * scale)) / 2;

            TranslateT.X = offsetX;
            TranslateT.Y = offsetY;
        }

        /// <summary>
        /// Dividing by the scale keeps lines the same on-screen width at every zoom level.
        /// </summary>
        private void UpdateStrokeThickness()
        {
            foreach (var child in DxfCanvas.Children)
            {
                if (child is System.Windows.Shapes.Shape shape)
                    shape.StrokeThickness = 1.0 / ScaleT.ScaleX;
            }
        }

        private void DxfCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event zooms by a fixed step of 1.15, however large the Delta is.
            double zoomFactor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            Point mousePoint = e.GetPosition(G_Root);
            double oldScale = ScaleT.ScaleX;
            double newScale = oldScale * zoomFactor;
            
            if (newScale < 0.01) newScale = 0.01;
            if (newScale > 100.0) newScale = 100.0;
            
            // The factor is recomputed after clamping so that the point under the cursor stays
            // fixed even when a limit is hit.
            double actualZoomFactor = newScale / oldScale;
            // A canvas point p appears at T + s·p, so the new T = m - (m - T)·k keeps the point
            // under the mouse fixed; for example, m = 100, T = 20 and k = 2 give T = -60.
            TranslateT.X = mousePoint.X - (mousePoint.X - TranslateT.X) * actualZoomFactor;
            TranslateT.Y = mousePoint.Y - (mousePoint.Y - TranslateT.Y) * actualZoomFactor;

            ScaleT.ScaleX = newScale;
            ScaleT.ScaleY = newScale;
            UpdateStrokeThickness();
            e.Handled = true;
        }

        private void DxfCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isPanning = true;
            panStart = e.GetPosition(G_Root);
            panOrigin = new Point(TranslateT.X, TranslateT.Y);
            // Capturing the mouse keeps move and up events coming to the canvas when the cursor
            // leaves it during a drag.
            DxfCanvas.CaptureMouse();
            DxfCanvas.Cursor = Cursors.Hand;
            e.Handled = true;
        }

        private void DxfCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isPanning) return;
            Point pos = e.GetPosition(G_Root);
            // The translation is set from the values saved at drag start rather than accumulated,
            // so rounding errors do not build up over a long drag.
            TranslateT.X = panOrigin.X + (pos.X - panStart.X);
            TranslateT.Y = panOrigin.Y + (pos.Y - panStart.Y);
        }

        private void DxfCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The up handler ignores clicks that did not start a pan on this canvas.
            if (!isPanning) return;
            isPanning = false;
            DxfCanvas.ReleaseMouseCapture();
            DxfCanvas.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Each click zooms by 1.3 about the view center; marking the event handled keeps the
        /// canvas from starting a pan.
        /// </summary>
        private void Btn_ZoomIn_Click(object sender, MouseButtonEventArgs e)
        {
            ZoomByFactor(1.3);
            e.Handled = true;
        }

        private void Btn_ZoomOut_Click(object sender, MouseButtonEventArgs e)
        {
            ZoomByFactor(1.0 / 1.3);
            e.Handled = true;
        }

        private void Btn_FitView_Click(object sender, MouseButtonEventArgs e)
        {
            FitToView();
            e.Handled = true;
        }

        /// <summary>
        /// Same anchor formula as the wheel handler, with the center of G_Root as the fixed point
        /// and the same clamp to the 0.01–100 range.
        /// </summary>
        private void ZoomByFactor(double factor)
        {
            double viewW = G_Root.ActualWidth;
            double viewH = G_Root.ActualHeight;
            double cx = viewW / 2.0;
            double cy = viewH / 2.0;

            double oldScale = ScaleT.ScaleX;
            double newScale = oldScale * factor;
            
            if (newScale < 0.01) newScale = 0.01;
            if (newScale > 100.0) newScale = 100.0;

            double actualZoomFactor = newScale / oldScale;
            TranslateT.X = cx - (cx - TranslateT.X) * actualZoomFactor;
            TranslateT.Y = cy - (cy - TranslateT.Y) * actualZoomFactor;

            ScaleT.ScaleX = newScale;
            ScaleT.ScaleY = newScale;
            UpdateStrokeThickness();
        }

        #endregion
    }
}
