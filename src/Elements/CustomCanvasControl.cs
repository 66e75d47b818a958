/*
 * Lets the user draw freehand or rectangular selections over a displayed picture and turns them
 * into a crop, a black-and-white mask or an outlined copy at the picture's pixel size. Mouse
 * events on a transparent overlay canvas build Path or Rectangle children. _startPoint, _points,
 * _currentPath and _currentRect track the shape being drawn. The export methods read those overlay
 * children back and map overlay coordinates to bitmap pixels through scale factors, in some
 * methods after removing the Uniform letterbox offset from GetContentRect. Crops are stored in
 * selectedBitmap and masks in maskBitmap, and SetBaseImage must be called before the crop and mask
 * methods, which read _baseImage directly. A floating hint near the pointer shows the text for the
 * current drawing mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AIDesktopTools.Utils;
using Path = System.Windows.Shapes.Path;

namespace AIDesktopTools.Elements;

public class CustomCanvasControl : Canvas
{
	/// <summary>
	/// Chooses what a drag draws: Random builds a freehand Path from sampled pointer positions, and
	/// Rect builds an axis-aligned Rectangle spanning from the press point to the current point.
	/// </summary>
	public enum OperationMethod
	{
		Random,
		Rect
	}

	/// <summary>
	/// When true, a finished shape keeps only its stroke; when false, OnMouseUp gives it the
	/// semi-transparent _fillBrush.
	/// </summary>
	public static readonly DependencyProperty OutlineOnlyProperty = DependencyProperty.Register("OutlineOnly", typeof(bool), typeof(CustomCanvasControl), new PropertyMetadata(false));

	/// <summary>
	/// Shares the hint callback with the two hint-text properties, so switching modes updates the
	/// visible hint text at once while the pointer is over the control.
	/// </summary>
	public static readonly DependencyProperty OpMethodProperty = DependencyProperty.Register("OpMethod", typeof(OperationMethod), typeof(CustomCanvasControl), new PropertyMetadata(OperationMethod.Random, OnCursorHintPropertyChanged));

	/// <summary>
	/// When false, every mouse press clears the overlay first, so at most one shape exists; when
	/// true, shapes accumulate and GetMaskImageRTB merges all of them into one mask.
	/// </summary>
	public static readonly DependencyProperty EnableMultiCountProperty = DependencyProperty.Register("EnableMultiCount", typeof(bool), typeof(CustomCanvasControl), new PropertyMetadata(false));

	/// <summary>
	/// Hint text for each mode; an empty or whitespace-only value hides the hint instead of showing
	/// an empty box.
	/// </summary>
	public static readonly DependencyProperty FreehandCursorHintProperty = DependencyProperty.Register("FreehandCursorHint", typeof(string), typeof(CustomCanvasControl), new PropertyMetadata(string.Empty, OnCursorHintPropertyChanged));

	public static readonly DependencyProperty RectangleCursorHintProperty = DependencyProperty.Register("RectangleCursorHint", typeof(string), typeof(CustomCanvasControl), new PropertyMetadata(string.Empty, OnCursorHintPropertyChanged));

	/// <summary>
	/// Child canvas that receives all mouse input and holds every drawn shape. Its Transparent
	/// background makes its whole area hit-testable, which a null background would not be.
	/// </summary>
	private Canvas _overlayCanvas;
	private Border _cursorHintBorder;
	private TextBlock _cursorHintText;
	/// <summary>
	/// Set on enter and move and cleared on leave. The last position lets RefreshCursorHint
	/// re-place the hint after a property change that arrives without a mouse event.
	/// </summary>
	private bool _isPointerInside;
	private Point _lastPointerPosition;
	/// <summary>
	/// Press position in overlay coordinates. It is the fixed corner of a rectangle and the first
	/// sample of a freehand stroke, and it is remapped on resize together with _points.
	/// </summary>
	private Point _startPoint;
	private List<Point> _points = new List<Point>();
	private Path _currentPath;
	private Rectangle _currentRect;
	/// <summary>
	/// Alpha 128 of 255 makes the fill about half opaque, so the picture stays visible under a
	/// filled selection.
	/// </summary>
	private Brush _fillBrush = new SolidColorBrush(Color.FromArgb(128, 15, 158, 213));
	private Brush _strokeBrush = ColorUtils.getBrush("#0f9ed5");
	private Image _baseImage;
	/// <summary>
	/// The latest crop and the latest mask. Each SaveImage call replaces one of them with a new
	/// frozen BitmapImage.
	/// </summary>
	private BitmapImage selectedBitmap;
	private BitmapImage maskBitmap;

	public bool OutlineOnly
	{
		get
		{
			return (bool)GetValue(OutlineOnlyProperty);
		}
		set
		{
			SetValue(OutlineOnlyProperty, value);
		}
	}

	public OperationMethod OpMethod
	{
		get
		{
			return (OperationMethod)GetValue(OpMethodProperty);
		}
		set
		{
			SetValue(OpMethodProperty, value);
		}
	}

	public bool EnableMultiCount
	{
		get
		{
			return (bool)GetValue(EnableMultiCountProperty);
		}
		set
		{
			SetValue(EnableMultiCountProperty, value);
		}
	}

	public string FreehandCursorHint
	{
		get
		{
			return (string)GetValue(FreehandCursorHintProperty);
		}
		set
		{
			SetValue(FreehandCursorHintProperty, value);
		}
	}

	public string RectangleCursorHint
	{
		get
		{
			return (string)GetValue(RectangleCursorHintProperty);
		}
		set
		{
			SetValue(RectangleCursorHintProperty, value);
		}
	}

	public CustomCanvasControl()
	{
		// The overlay is added before the hint border, and its mouse handlers are attached to the
		// overlay, not to this control, so all drawing coordinates come from the overlay.
		_overlayCanvas = new Canvas();
		Children.Add(_overlayCanvas);
		_overlayCanvas.Background = Brushes.Transparent;
		_overlayCanvas.MouseEnter += OnMouseEnter;
		_overlayCanvas.MouseLeave += OnMouseLeave;
		_overlayCanvas.MouseDown += OnMouseDown;
		_overlayCanvas.MouseMove += OnMouseMove;
		_overlayCanvas.MouseUp += OnMouseUp;
		_cursorHintText = new TextBlock
		{
			Foreground = Brushes.White,
			FontSize = 13.0,
			MaxWidth = 260.0,
			TextWrapping = TextWrapping.Wrap
		};
		// IsHitTestVisible is false so the hint box never takes mouse events from the overlay
		// beneath it, even when the pointer moves onto the box.
		_cursorHintBorder = new Border
		{
			Padding = new Thickness(9.0, 5.0, 9.0, 5.0),
			Background = new SolidColorBrush(Color.FromArgb(225, 45, 45, 45)),
			CornerRadius = new CornerRadius(5.0),
			Child = _cursorHintText,
			IsHitTestVisible = false,
			Visibility = Visibility.Collapsed
		};
		// The maximum ZIndex keeps the hint above the overlay and every shape drawn on it.
		System.Windows.Controls.Panel.SetZIndex(_cursorHintBorder, int.MaxValue);
		Children.Add(_cursorHintBorder);

		// 当控件尺寸发生变化时，重映射现有笔迹
		this.SizeChanged += OnCanvasSizeChanged;
	}

	/// <summary>
	/// Static callback used by the dependency properties; it forwards to the owning instance and
	/// ignores any other object.
	/// </summary>
	private static void OnCursorHintPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
	{
		(dependencyObject as CustomCanvasControl)?.RefreshCursorHint();
	}

	private void OnMouseEnter(object sender, MouseEventArgs e)
	{
		_isPointerInside = true;
		// The hint is shown only when the left button is up, so entering the control mid-drag
		// leaves it hidden.
		UpdateCursorHint(e.GetPosition(this), e.LeftButton != MouseButtonState.Pressed);
	}

	private void OnMouseLeave(object sender, MouseEventArgs e)
	{
		_isPointerInside = false;
		HideCursorHint();
	}

	/// <summary>
	/// Last valid control size. Both values stay zero until the first size change with a positive
	/// width and height.
	/// </summary>
	private double _prevWidth;
	private double _prevHeight;
	private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
	{
		double newW = ActualWidth;
		double newH = ActualHeight;
		// Sizes that are NaN or not positive are ignored, so a collapsed layout pass neither
		// resizes the overlay nor distorts the shapes.
		if (double.IsNaN(newW) || double.IsNaN(newH) || newW <= 0 || newH <= 0)
			return;

		// A Canvas child without an explicit size measures to zero, so the overlay gets the full
		// size here to cover, and catch input across, the whole control.
		_overlayCanvas.Width = newW;
		_overlayCanvas.Height = newH;

		// The first valid size is only recorded; there is nothing to remap yet.
		if (_prevWidth <= 0 || _prevHeight <= 0)
		{
			_prevWidth = newW;
			_prevHeight = newH;
			return;
		}

		double oldW = _prevWidth;
		double oldH = _prevHeight;
		double scaleX = newW / oldW;
		double scaleY = newH / oldH;
		// Ratios within one millionth of 1 are treated as unchanged, so layout passes that report
		// the same size do not run the remap.
		if (Math.Abs(scaleX - 1.0) < 1e-6 && Math.Abs(scaleY - 1.0) < 1e-6)
		{
			_prevWidth = newW;
			_prevHeight = newH;
			return;
		}

		// 将图形数据一次性从旧尺寸映射到新尺寸
		ScaleExistingShapes(oldW, oldH, newW, newH);

		// 更新缓存尺寸
		_prevWidth = newW;
		_prevHeight = newH;
	}

	// 按旧 -> 新尺寸映射现有图形（路径/矩形/起点和采样点）
	private void ScaleExistingShapes(double oldW, double oldH, double newW, double newH)
	{
		// 为显示画笔计算一个矩阵：考虑尺寸变化和 Stretch="Uniform" 的适应
		var transform = ComputeRemapMatrix(oldW, oldH, newW, newH, (_baseImage?.Source as BitmapSource));

		// 检查覆盖层上的绘图路径并转换它们
		foreach (UIElement child in _overlayCanvas.Children)
		{
			// Only the start point and LineSegment points of a PathGeometry are mapped, which
			// covers the segments built by the mouse handlers. A Path with other Data falls
			// through to the Rectangle test, fails it, and is left as is.
			if (child is Path p)
			{
				if (p.Data is PathGeometry pg)
				{
					foreach (var pathFigure in pg.Figures)
					{
						pathFigure.StartPoint = transform.Transform(pathFigure.StartPoint);
						foreach (var seg in pathFigure.Segments)
						{
							if (seg is LineSegment ls)
							{
								ls.Point = transform.Transform(ls.Point);
							}
						}
					}
					continue;
				}
			}
			if (child is Rectangle r)
			{
				double left = Canvas.GetLeft(r);
				double top = Canvas.GetTop(r);
				// Canvas.GetLeft and GetTop return NaN when no position was set, and Width is NaN
				// when it was never assigned, so such rectangles are left untouched.
				if (!double.IsNaN(left) && !double.IsNaN(top) && !double.IsNaN(r.Width) && !double.IsNaN(r.Height))
				{
					// 将矩形左上角映射为点并根据缩放系数更新宽高
					var p1 = transform.Transform(new Point(left, top));
					var p2 = transform.Transform(new Point(left + r.Width, top + r.Height));
					Canvas.SetLeft(r, p1.X);
					Canvas.SetTop(r, p1.Y);
					// Max(0) keeps the new size non-negative, since a negative Width or Height is
					// rejected by WPF.
					r.Width = Math.Max(0, p2.X - p1.X);
					r.Height = Math.Max(0, p2.Y - p1.Y);
				}
			}
		}

		// 更新起始点和临时采样点
		_startPoint = transform.Transform(_startPoint);
		for (int i = 0; i < _points.Count; i++)
		{
			_points[i] = transform.Transform(_points[i]);
		}
	}

	// 构建一个将坐标（与 _overlayCanvas 对齐）从旧 -> 新适配进互动显示区域的矩阵
	private static Matrix ComputeRemapMatrix(double oldW, double oldH, double newW, double newH, BitmapSource baseImg)
	{
		Matrix m = Matrix.Identity;
		// Any non-positive size gives the identity matrix, so shapes stay where they are.
		if (oldW <= 0 || oldH <= 0 || newW <= 0 || newH <= 0) return m;

		// 如果没有提供图像，则退回简单缩放（相当于缩放坐标系）
		if (baseImg == null || baseImg.PixelWidth <= 0 || baseImg.PixelHeight <= 0)
		{
			// Without a picture, each axis is stretched on its own; going from 800 by 400 to 400
			// by 400 halves X and keeps Y.
			m.Scale(newW / oldW, newH / oldH);
			return m;
		}

		// 与 XAML 中 Stretch="Uniform" 的计算保持一致
		double imgW = baseImg.PixelWidth;
		double imgH = baseImg.PixelHeight;
		double imgAspect = imgW / imgH;

		// 计算旧内容原点/宽高（相对于覆盖层坐标）
		double oldOffsetX, oldOffsetY, oldContentW, oldContentH;
		GetContentRect(oldW, oldH, imgAspect, out oldOffsetX, out oldOffsetY, out oldContentW, out oldContentH);

		// 计算新内容原点/宽高
		double newOffsetX, newOffsetY, newContentW, newContentH;
		GetContentRect(newW, newH, imgAspect, out newOffsetX, out newOffsetY, out newContentW, out newContentH);

		// 防止除以零
		if (oldContentW <= 0 || oldContentH <= 0 || newContentW <= 0 || newContentH <= 0)
		{
			// 退回简单缩放
			m.Scale(newW / oldW, newH / oldH);
			return m;
		}

		// 通过先平移到原点应用缩放，然后平移到新原点
		m.Translate(-oldOffsetX, -oldOffsetY);
		// Matrix.Scale and Translate append, so a point is moved to the old content origin, scaled
		// and moved to the new origin. Example with a 1.5 aspect picture: an 800 by 400 cell has
		// content 600 by 400 at offset (100, 0), and a 400 by 400 cell has 400 by 266.67 at (0,
		// 66.67); the scale is 0.667, and the old content corner (100, 0) maps to (0, 66.67).
		double scaleX = newContentW / oldContentW;
		double scaleY = newContentH / oldContentH;
		m.Scale(scaleX, scaleY);
		m.Translate(newOffsetX, newOffsetY);

		return m;
	}

	// 计算容纳宽高比为 imgAspect 的内容在 cell 中的原点与尺寸（Uniform）
	private static void GetContentRect(double cellW, double cellH, double imgAspect, out double offsetX, out double offsetY, out double contentW, out double contentH)
	{
		// Matches Uniform stretch: a picture wider than the cell fills the width, otherwise the
		// height. Example: a cell of 800 by 400 has aspect 2, a 1.5 aspect picture is narrower, so
		// content is 600 by 400 with offsetX 100 and offsetY 0.
		double cellAspect = cellW / cellH;
		if (imgAspect >= cellAspect)
		{
			contentW = cellW;
			contentH = cellW / imgAspect;
		}
		else
		{
			contentH = cellH;
			contentW = cellH * imgAspect;
		}
		offsetX = (cellW - contentW) / 2.0;
		offsetY = (cellH - contentH) / 2.0;
	}

	/// <summary>
	/// The given Image supplies the Source bitmap and, in the mask and outline methods, the
	/// ActualWidth and ActualHeight used for scaling.
	/// </summary>
	public void SetBaseImage(Image baseImage)
	{
		_baseImage = baseImage;
	}

	/// <summary>
	/// Starts a new shape. In single-shape mode the overlay is cleared first, so the new Path or
	/// Rectangle becomes the only child.
	/// </summary>
	private void OnMouseDown(object sender, MouseButtonEventArgs e)
	{
		HideCursorHint();
		if (!EnableMultiCount)
		{
			ResetCanvas();
		}
		// Taken relative to the overlay, the same space in which shapes are positioned and later
		// mapped to pixels.
		_startPoint = e.GetPosition(_overlayCanvas);
		_points.Clear();
		_points.Add(_startPoint);

		if (OpMethod == OperationMethod.Random) // 自由
		{
			_currentPath = new Path
			{
				Stroke = _strokeBrush,
				StrokeThickness = 2,
				Data = new PathGeometry()
			};
			_overlayCanvas.Children.Add(_currentPath);
		}
		else if (OpMethod == OperationMethod.Rect) // 矩形
		{
			_currentRect = new Rectangle
			{
				Stroke = _strokeBrush,
				StrokeThickness = 2,
				Fill = Brushes.Transparent
			};
			// The rectangle starts with no size at the press point; OnMouseMove gives it width and
			// height.
			Canvas.SetLeft(_currentRect, _startPoint.X);
			Canvas.SetTop(_currentRect, _startPoint.Y);
			_overlayCanvas.Children.Add(_currentRect);
		}
	}

	private void OnMouseMove(object sender, MouseEventArgs e)
	{
		_isPointerInside = true;
		Point currentPoint = e.GetPosition(_overlayCanvas);
		UpdateCursorHint(currentPoint, e.LeftButton != MouseButtonState.Pressed);
		// While hovering with the button up, only the hint moves and no shape changes.
		if (e.LeftButton != MouseButtonState.Pressed)
		{
			return;
		}
		if (OpMethod == OperationMethod.Random && _currentPath != null) // 自由
		{
			_points.Add(currentPoint);
			// The whole open figure is rebuilt from all samples on every move: with three samples
			// it has the first as start point and two line segments. The work grows with the
			// stroke length.
			PathGeometry geometry = (PathGeometry)_currentPath.Data;
			PathFigure figure = new PathFigure
			{
				StartPoint = _points[0],
				IsClosed = false
			};
			for (int i = 1; i < _points.Count; i++)
			{
				figure.Segments.Add(new LineSegment(_points[i], isStroked: true));
			}
			geometry.Figures.Clear();
			geometry.Figures.Add(figure);
		}
		else if (OpMethod == OperationMethod.Rect && _currentRect != null) // 矩形
		{
			// Min and Abs normalize the box so a drag in any direction has a non-negative size.
			// Start (100, 50) and current (40, 80) give left 40, top 50, width 60, height 30.
			double x = Math.Min(_startPoint.X, currentPoint.X);
			double y = Math.Min(_startPoint.Y, currentPoint.Y);
			double width = Math.Abs(currentPoint.X - _startPoint.X);
			double height = Math.Abs(currentPoint.Y - _startPoint.Y);
			_currentRect.Width = width;
			_currentRect.Height = height;
			Canvas.SetLeft(_currentRect, x);
			Canvas.SetTop(_currentRect, y);
		}
	}

	private void OnMouseUp(object sender, MouseButtonEventArgs e)
	{
		// A press without movement leaves a single sample, so the path stays empty and gets no
		// fill.
		if (OpMethod == OperationMethod.Random && _currentPath != null && _points.Count > 1) // 自由
		{
			e.GetPosition(_overlayCanvas);
			PathGeometry geometry = (PathGeometry)_currentPath.Data;
			// The finished figure is closed, and its segments go through every sample and back to
			// the first, so FillContains and filled drawing treat the stroke as a polygon.
			PathFigure figure = new PathFigure
			{
				StartPoint = _points[0],
				IsClosed = true
			};
			foreach (Point point in _points)
			{
				figure.Segments.Add(new LineSegment(point, isStroked: true));
			}
			figure.Segments.Add(new LineSegment(_points[0], isStroked: true));
			geometry.Figures.Clear();
			geometry.Figures.Add(figure);
			if (!OutlineOnly)
			{
				_currentPath.Fill = _fillBrush;
			}
		}
		else if (OpMethod == OperationMethod.Rect && _currentRect != null) // 矩形
		{
			// Rectangles get their final fill only on release, so they stay transparent while
			// being dragged.
			_currentRect.Fill = (OutlineOnly ? Brushes.Transparent : _fillBrush);
		}
		// Release shows the hint again at the pointer, since the button is now up.
		UpdateCursorHint(e.GetPosition(_overlayCanvas), true);
	}

	private void RefreshCursorHint()
	{
		if (_isPointerInside)
		{
			// Mouse.LeftButton reads the live button state because no event arguments exist here.
			UpdateCursorHint(_lastPointerPosition, Mouse.LeftButton != MouseButtonState.Pressed);
		}
	}

	private void UpdateCursorHint(Point pointerPosition, bool shouldShow)
	{
		_lastPointerPosition = pointerPosition;
		// The hint text follows the current mode; the Rect mode uses RectangleCursorHint.
		string hint = ((OpMethod == OperationMethod.Random) ? FreehandCursorHint : RectangleCursorHint);
		// The hint is hidden during a drag, outside the control, with no text, and before layout
		// has given the control a size.
		if (!shouldShow || !_isPointerInside || string.IsNullOrWhiteSpace(hint) || ActualWidth <= 0.0 || ActualHeight <= 0.0)
		{
			HideCursorHint();
			return;
		}

		_cursorHintText.Text = hint;
		// Measuring with unlimited space yields DesiredSize, which MaxWidth 260 and wrapping
		// bound, before the box is positioned.
		_cursorHintBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		Size size = _cursorHintBorder.DesiredSize;
		double left = pointerPosition.X + 16.0;
		// The box sits 16 units right of the pointer unless it would come within 8 units of the
		// right edge; then it flips to the left. Width 500, pointer X 400 and box width 120: 416
		// plus 120 exceeds 492, so left becomes 264.
		if (left + size.Width > ActualWidth - 8.0)
		{
			left = Math.Max(8.0, pointerPosition.X - 16.0 - size.Width);
		}
		double top = pointerPosition.Y - size.Height / 2.0;
		// The box is vertically centered on the pointer and clamped to an 8-unit margin; pointer Y
		// 10 with height 30 gives -5, raised to 8.
		top = Math.Max(8.0, Math.Min(top, Math.Max(8.0, ActualHeight - 8.0 - size.Height)));
		Canvas.SetLeft(_cursorHintBorder, left);
		Canvas.SetTop(_cursorHintBorder, top);
		_cursorHintBorder.Visibility = Visibility.Visible;
	}

	private void HideCursorHint()
	{
		if (_cursorHintBorder != null)
		{
			_cursorHintBorder.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Removes every drawn shape; the hint border lives on the outer canvas and stays.
	/// </summary>
	public void ResetCanvas()
	{
		_overlayCanvas.Children.Clear();
	}

	/// <summary>
	/// Crops the picture to the current shape's bounds at full pixel resolution and stores the
	/// result in selectedBitmap. Freehand crops also make pixels outside the shape transparent.
	/// When nothing is cropped, selectedBitmap keeps its previous value.
	/// </summary>
	public void CropSelectedArea()
	{
		if (_baseImage.Source == null)
		{
			return;
		}
		BitmapSource fullImage = _baseImage.Source as BitmapSource;
		if (fullImage == null)
		{
			return;
		}
		SysUtils.getDefaultDPI();
		// Scale runs from the picture's displayed size to the bitmap's pixel size, after the
		// Uniform letterbox offset is removed. For
		// example, 2000 pixels shown across 500 units gives 4, so a bound at X = 100 maps to pixel
		// 400.
		GetContentRect(base.ActualWidth, base.ActualHeight, (double)fullImage.PixelWidth / fullImage.PixelHeight, out double offsetX, out double offsetY, out double contentW, out double contentH);
		double scaleX = (double)fullImage.PixelWidth / contentW;
		double scaleY = (double)fullImage.PixelHeight / contentH;
		Int32Rect cropRect = Int32Rect.Empty;
		if (OpMethod == OperationMethod.Random && _currentPath != null) // 自由
		{
			PathGeometry pathGeometry = (PathGeometry)_currentPath.Data;
			Rect bounds = pathGeometry.Bounds;
			// Intersecting with the bitmap bounds clips a selection that extends into the
			// letterbox or past the picture's edge to real pixels.
			Rect pixelBounds = Rect.Intersect(new Rect((bounds.X - offsetX) * scaleX, (bounds.Y - offsetY) * scaleY, bounds.Width * scaleX, bounds.Height * scaleY), new Rect(0, 0, fullImage.PixelWidth, fullImage.PixelHeight));
			// The casts truncate, so a selection less than one pixel wide or tall after scaling
			// produces no crop.
			if (pixelBounds.IsEmpty || (int)pixelBounds.Width <= 0 || (int)pixelBounds.Height <= 0)
			{
				return;
			}
			cropRect = new Int32Rect((int)pixelBounds.X, (int)pixelBounds.Y, (int)pixelBounds.Width, (int)pixelBounds.Height);
			CroppedBitmap cropped = new CroppedBitmap(fullImage, cropRect);
			// The crop is copied into a WriteableBitmap because ApplyMask rewrites its pixels in
			// place.
			WriteableBitmap opaqueBitmap = new WriteableBitmap(cropped.PixelWidth, cropped.PixelHeight, cropped.DpiX, cropped.DpiY, PixelFormats.Pbgra32, null);
			opaqueBitmap.Lock();
			// The stride assumes 4 bytes per pixel, matching the Pbgra32 target. The source is
			// converted to Pbgra32 before copying, so the copied bytes line up with the target.
			opaqueBitmap.WritePixels(new Int32Rect(0, 0, cropped.PixelWidth, cropped.PixelHeight), GetPixelsFromBitmapSource(new FormatConvertedBitmap(cropped, PixelFormats.Pbgra32, null, 0)), cropped.PixelWidth * 4, 0);
			opaqueBitmap.Unlock();
			PathGeometry scaledGeometry2 = pathGeometry.Clone();
			// Maps overlay coordinates straight into crop-local pixels: x becomes (x minus
			// offsetX) times scaleX minus the crop's X. With offset 50, scale 4 and crop X 400, an
			// overlay X of 150 maps to pixel 0.
			scaledGeometry2.Transform = new MatrixTransform(scaleX, 0, 0, scaleY, -offsetX * scaleX - cropRect.X, -offsetY * scaleY - cropRect.Y);
			ApplyMask(opaqueBitmap, scaledGeometry2);
			SaveCroppedImage(opaqueBitmap);
		}
		else if (OpMethod == OperationMethod.Rect && _currentRect != null) // 矩形
		{
			double left = Canvas.GetLeft(_currentRect);
			double top = Canvas.GetTop(_currentRect);
			double width = _currentRect.Width;
			double height = _currentRect.Height;
			// Uses the same overlay-to-pixel mapping as the freehand branch, but saves the
			// rectangle's pixels unchanged, with no mask.
			Rect pixelRect = Rect.Intersect(new Rect((left - offsetX) * scaleX, (top - offsetY) * scaleY, width * scaleX, height * scaleY), new Rect(0, 0, fullImage.PixelWidth, fullImage.PixelHeight));
			cropRect = pixelRect.IsEmpty ? Int32Rect.Empty : new Int32Rect((int)pixelRect.X, (int)pixelRect.Y, (int)pixelRect.Width, (int)pixelRect.Height);
			if (cropRect.Width > 0 && cropRect.Height > 0)
			{
				CroppedBitmap sourceImage = new CroppedBitmap(fullImage, cropRect);
				SaveCroppedImage(sourceImage);
			}
		}
	}

	/// <summary>
	/// Returns a scaled clone and leaves the original geometry unchanged. With isZeroAlign the
	/// scaled bounds are moved to the origin: bounds left 10 at scale 2 are shifted by -20 so the
	/// shape starts at X 0.
	/// </summary>
	private PathGeometry ScalePathGeometry(PathGeometry originalGeometry, double scaleX, double scaleY, bool isZeroAlign = true)
	{
		PathGeometry scaledGeometry = originalGeometry.Clone();
		Rect bounds = originalGeometry.Bounds;
		Matrix scaleMatrix = default(Matrix);
		scaleMatrix.Scale(scaleX, scaleY);
		if (isZeroAlign)
		{
			scaleMatrix.Translate(-bounds.Left * scaleX, -bounds.Top * scaleY);
		}
		scaledGeometry.Transform = new MatrixTransform(scaleMatrix);
		return scaledGeometry;
	}

	private byte[] GetPixelsFromBitmapSource(BitmapSource source)
	{
		// Assumes 4 bytes per pixel; every caller in this class passes a Pbgra32 source.
		int stride = source.PixelWidth * 4;
		byte[] pixels = new byte[source.PixelHeight * stride];
		source.CopyPixels(pixels, stride, 0);
		return pixels;
	}

	private void SaveCroppedImage(BitmapSource bitmap)
	{
		// Type 1 stores the result in selectedBitmap.
		SaveImage(bitmap, 1);
	}

	private void SaveMaskImage(BitmapSource bitmap)
	{
		// Type 2 stores the result in maskBitmap.
		SaveImage(bitmap, 2);
	}

	/// <summary>
	/// Encodes the bitmap to PNG in memory and decodes it into a fresh BitmapImage. OnLoad makes
	/// the image read the whole stream during EndInit, so the stream can be disposed when the
	/// method returns. Freeze makes the image read-only and usable from other threads.
	/// </summary>
	private void SaveImage(BitmapSource bitmap, int type)
	{
		BitmapImage result = null;
		if (type == 1)
		{
			selectedBitmap = new BitmapImage();
			result = selectedBitmap;
		}
		else if (type == 2)
		{
			maskBitmap = new BitmapImage();
			result = maskBitmap;
		}
		using MemoryStream memoryStream = new MemoryStream();
		PngBitmapEncoder encoder = new PngBitmapEncoder
		{
			Frames = { BitmapFrame.Create(bitmap) }
		};
		encoder.Save(memoryStream);
		memoryStream.Position = 0L;
		result.BeginInit();
		result.CacheOption = BitmapCacheOption.OnLoad;
		result.StreamSource = memoryStream;
		result.EndInit();
		result.Freeze();
	}

	/// <summary>
	/// Tests each pixel's integer coordinate, its top-left corner, against the geometry. Pixels
	/// outside get color bytes of 255 and alpha 0, so they are transparent. This costs one
	/// FillContains call per pixel.
	/// </summary>
	private void ApplyMask(WriteableBitmap bitmap, PathGeometry pathGeometry)
	{
		int width = bitmap.PixelWidth;
		int height = bitmap.PixelHeight;
		int stride = width * 4;
		byte[] pixels = new byte[height * stride];
		bitmap.CopyPixels(pixels, stride, 0);
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				Point point = new Point(x, y);
				int index = y * stride + x * 4;
				if (!pathGeometry.FillContains(point))
				{
					pixels[index] = byte.MaxValue;
					pixels[index + 1] = byte.MaxValue;
					pixels[index + 2] = byte.MaxValue;
					pixels[index + 3] = 0;
				}
			}
		}
		bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
	}

	private BitmapSource ApplyMaskRect(BitmapSource source, Int32Rect cropRect)
	{
		// Only the source's size and DPI are used. The new array starts with every byte at zero,
		// so everything outside the rectangle is transparent, and pixels inside become opaque
		// white.
		WriteableBitmap bitmap = new WriteableBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Pbgra32, null);
		int stride = bitmap.PixelWidth * 4;
		byte[] pixels = new byte[stride * bitmap.PixelHeight];
		for (int y = cropRect.Y; y < cropRect.Y + cropRect.Height; y++)
		{
			for (int x = cropRect.X; x < Math.Min(cropRect.X + cropRect.Width, bitmap.PixelWidth); x++)
			{
				int index = y * stride + x * 4;
				// This guards writes that would run past the end of the array. Rows past the last
				// one are skipped, and the loop above stops at the row width.
				if (index + 3 < pixels.Length)
				{
					pixels[index] = byte.MaxValue;
					pixels[index + 1] = byte.MaxValue;
					pixels[index + 2] = byte.MaxValue;
					pixels[index + 3] = byte.MaxValue;
				}
			}
		}
		bitmap.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight), pixels, stride, 0);
		return bitmap;
	}

	public BitmapImage GetSelectedAreaImage()
	{
		// Runs the crop first, so the return value is the new crop, or the previous one (possibly
		// null) when the crop exits early.
		CropSelectedArea();
		return selectedBitmap;
	}

	// 生成清晰的掩膜图（自由/矩形），导出为 PNG 并返回
	public BitmapImage GetMaskImage()
	{
		// Any exception inside the block is swallowed and the method returns null.
		try
		{
			BitmapSource fullImage = _baseImage.Source as BitmapSource;
			if (fullImage == null)
			{
				return null;
			}
			Int32Rect cropRect = Int32Rect.Empty;
			// Scale factors divide by the Image element's rendered size, and overlay coordinates
			// are scaled directly with no letterbox offset subtracted.
			double scaleX = (double)fullImage.PixelWidth / _baseImage.ActualWidth;
			double scaleY = (double)fullImage.PixelHeight / _baseImage.ActualHeight;
			if (OpMethod == OperationMethod.Random && _currentPath != null) // Random自由
			{
				PathGeometry returnPathGeometry = (PathGeometry)_currentPath.Data;
				Rect bounds = returnPathGeometry.Bounds;
				cropRect = new Int32Rect((int)(bounds.X * scaleX), (int)(bounds.Y * scaleY),
					(int)(bounds.Width * scaleX), (int)(bounds.Height * scaleY));
				PathGeometry scaledGeometry = ScalePathGeometry(returnPathGeometry, scaleX, scaleY, false);

				int pixelWidth = fullImage.PixelWidth;
				int pixelHeight = fullImage.PixelHeight;
				double dpiX = fullImage.DpiX;
				double dpiY = fullImage.DpiY;

				WriteableBitmap bitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, PixelFormats.Pbgra32, null);
				int stride = pixelWidth * 4;
				byte[] pixels = new byte[stride * pixelHeight];

				// 背景全黑
				uint black = 0xFF000000;
				Span<byte> pixelsSpan = pixels.AsSpan();
				// Writing 0xFF000000 as 32-bit values on a little-endian machine gives bytes B, G,
				// R = 0 and A = 255, which is opaque black in Pbgra32.
				MemoryMarshal.Cast<byte, uint>(pixelsSpan).Fill(black);
				bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), pixels, stride, 0);

				// 高清逐像素填充路径区域
				for (int y = 0; y < pixelHeight; y++)
				{
					for (int x = 0; x < pixelWidth; x++)
					{
						Point point = new Point(x, y);
						// One FillContains test per pixel of the full picture, so the cost grows
						// with the picture's pixel count, not with the selection size.
						if (scaledGeometry.FillContains(point))
						{
							// 内部白色
							int idx = y * stride + x * 4;
							pixels[idx] = byte.MaxValue;
							pixels[idx + 1] = byte.MaxValue;
							pixels[idx + 2] = byte.MaxValue;
							pixels[idx + 3] = byte.MaxValue;
						}
					}
				}

				// 一次性写入像素
				bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), pixels, stride, 0);

				SaveMaskImage(bitmap);
				return maskBitmap;
			}

			if (OpMethod == OperationMethod.Rect && _currentRect != null)
			{
				double left = Canvas.GetLeft(_currentRect);
				double top = Canvas.GetTop(_currentRect);
				double width = _currentRect.Width;
				double height = _currentRect.Height;
				// The casts truncate to whole pixels; a rectangle narrower or shorter than one
				// pixel after scaling gives no mask.
				cropRect = new Int32Rect((int)(left * scaleX), (int)(top * scaleY), (int)(width * scaleX), (int)(height * scaleY));
				if (cropRect.Width > 0 && cropRect.Height > 0)
				{
					// Outside the rectangle this mask is fully transparent, with all bytes zero,
					// rather than the opaque black of the freehand branch.
					BitmapSource maskBitmap = ApplyMaskRect(fullImage, cropRect);
					SaveMaskImage(maskBitmap);
					// this. is needed because the local variable above shadows the field.
					return this.maskBitmap;
				}
			}
		}
		catch (Exception)
		{
		}
		return null;
	}

	public BitmapImage GetSelectedBitmap()
	{
		// Returns the last stored crop without cropping again.
		return selectedBitmap;
	}

	// RTB 掩膜：根据 _baseImage 尺寸等比缩放路径并用高质量填充
	public BitmapImage GetMaskImageRTB()
	{
		// Builds the mask by drawing white shapes on black with a DrawingVisual rendered into a
		// bitmap, which replaces the per-pixel loop of GetMaskImage.
		BitmapSource fullImage = _baseImage.Source as BitmapSource;
		if (fullImage == null)
		{
			return null;
		}

		// 比例因子保持与 CropSelectedArea 一致
		double scaleX = (double)fullImage.PixelWidth / _baseImage.ActualWidth;
		double scaleY = (double)fullImage.PixelHeight / _baseImage.ActualHeight;
		Rect rect;

		double dpiScale = fullImage.DpiX / 96.0;
		double dpiScaleY = fullImage.DpiY / 96.0;
		// The render target has the image's pixel size and is drawn at 96 DPI, so one drawing
		// unit is one pixel and matches the geometry scaled to pixels.
		int rtWidth = fullImage.PixelWidth;
		int rtHeight = fullImage.PixelHeight;

		RenderTargetBitmap renderTarget = new RenderTargetBitmap(rtWidth, rtHeight, 96, 96, PixelFormats.Pbgra32);
		if (EnableMultiCount)
		{
			// 多个图形处理
			if (OpMethod == OperationMethod.Random && _overlayCanvas.Children.Count > 0)
			{
				// 多个路径合并为一个 Mask
				DrawingVisual drawingVisual = new DrawingVisual();
				using (DrawingContext drawingContext = drawingVisual.RenderOpen())
				{
					// 背景填充：黑色
					drawingContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, rtWidth, rtHeight));

					// 内部白色
					foreach (UIElement child in _overlayCanvas.Children)
					{
						if (child is not Path pathElement)
						{
							continue;
						}
						// Scaling without zero alignment keeps each path at its own position
						// within the picture.
						PathGeometry scaledGeometry = ScalePathGeometry((PathGeometry)pathElement.Data, scaleX, scaleY, false);
						drawingContext.DrawGeometry(Brushes.White, null, scaledGeometry);
					}
				}

				renderTarget.Render(drawingVisual);
				SaveMaskImage(renderTarget);
			}
			else if (OpMethod == OperationMethod.Rect && _currentRect != null)
			{
				// 多个矩形合并为一个 Mask
				DrawingVisual drawingVisual = new DrawingVisual();
				using (DrawingContext drawingContext = drawingVisual.RenderOpen())
				{
					// 背景填充：黑色
					drawingContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, rtWidth, rtHeight));

					// 矩形绘制
					foreach (UIElement child in _overlayCanvas.Children)
					{
						if (child is not Rectangle rectElement)
						{
							continue;
						}
						double originLeft = Canvas.GetLeft(rectElement);
						double originTop = Canvas.GetTop(rectElement);
						double originWidth = rectElement.Width;
						double originHeight = rectElement.Height;

						// Each rectangle is truncated to whole pixels; any that end up with no
						// width or height are skipped.
						var left = (int)(originLeft * scaleX);
						var top = (int)(originTop * scaleY);
						var width = (int)(originWidth * scaleX);
						var height = (int)(originHeight * scaleY);
						rect = new Rect(left, top, width, height);
						if (rect.Width > 0 && rect.Height > 0)
						{
							drawingContext.DrawRectangle(Brushes.White, null, rect);
						}
					}
				}

				renderTarget.Render(drawingVisual);
				SaveMaskImage(renderTarget);
			}
		}
		else if (OpMethod == OperationMethod.Random && _currentPath != null)
		{
			// 画笔为单次路径处理
			// 只取最后一个元素
			PathGeometry geometry = (PathGeometry)_currentPath.Data;
			PathGeometry scaledGeometry = ScalePathGeometry(geometry, scaleX, scaleY, false);
			DrawingVisual drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
			{
				// 背景填充：黑色
				drawingContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, rtWidth, rtHeight));

				// 内部白色
				drawingContext.DrawGeometry(Brushes.White, null, scaledGeometry);
			}
			renderTarget.Render(drawingVisual);
			SaveMaskImage(renderTarget);
		}
		else if (OpMethod == OperationMethod.Rect && _currentRect != null)
		{
			// 矩形处理
			// 只取最后一个元素
			double left = Canvas.GetLeft(_currentRect);
			double top = Canvas.GetTop(_currentRect);
			double width = _currentRect.Width;
			double height = _currentRect.Height;

			// Scale rectangle coordinates to match crop scaling
			var originLeft = (int)(left * scaleX);
			var originTop = (int)(top * scaleY);
			var originWidth = (int)(width * scaleX);
			var originHeight = (int)(height * scaleY);

			rect = new Rect(originLeft, originTop, originWidth, originHeight);
			if (rect.Width > 0 && rect.Height > 0)
			{
				DrawingVisual drawingVisual = new DrawingVisual();
				using (DrawingContext drawingContext = drawingVisual.RenderOpen())
				{
					// 背景填充：黑色
					drawingContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, rtWidth, rtHeight));

					// 内部白色
					drawingContext.DrawRectangle(Brushes.White, null, rect);
				}
				renderTarget.Render(drawingVisual);
				SaveMaskImage(renderTarget);
			}
		}
		// When no branch renders, for example for a rectangle under one pixel, the earlier
		// maskBitmap value, or null, is returned.
		return maskBitmap;
	}

	public BitmapImage GetMergedImageWithOutline()
	{
		// Returns null with no picture, with a Source that is not a BitmapSource, or with nothing
		// drawn.
		if (_baseImage?.Source == null)
		{
			return null;
		}
		BitmapSource fullImage = _baseImage.Source as BitmapSource;
		if (fullImage == null)
		{
			return null;
		}
		if (_overlayCanvas.Children.Count == 0)
		{
			return null;
		}

		// 比例因子保持与 CropSelectedArea 一致
		double scaleX = (double)fullImage.PixelWidth / _baseImage.ActualWidth;
		double scaleY = (double)fullImage.PixelHeight / _baseImage.ActualHeight;
		GetContentRect(base.ActualWidth, base.ActualHeight, (double)fullImage.PixelWidth / fullImage.PixelHeight, out double offsetX, out double offsetY, out _, out _);

		int width = fullImage.PixelWidth;
		int height = fullImage.PixelHeight;

		// 创建一个 RenderTargetBitmap
		RenderTargetBitmap renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

		DrawingVisual drawingVisual = new DrawingVisual();
		using (DrawingContext drawingContext = drawingVisual.RenderOpen())
		{
			// 绘制底图
			drawingContext.DrawImage(fullImage, new Rect(0, 0, width, height));

			// 自适应描边宽度
			double strokeWidth = Math.Max(4, Math.Min(width, height) / 200.0);
			var pen = new Pen(Brushes.Blue, strokeWidth);

			// 遍历所有轮廓元素
			if (OpMethod == OperationMethod.Random) // 自由描边
			{
				foreach (UIElement el in _overlayCanvas.Children)
				{
					if (el is Path path)
					{
						PathGeometry geometry = (PathGeometry)path.Data;
						PathGeometry scaledGeometry = geometry.Clone();
						// Same mapping as the crop transform but without the crop shift: x becomes
						// (x minus offsetX) times scaleX in full-picture pixels.
						scaledGeometry.Transform = new MatrixTransform(scaleX, 0, 0, scaleY, -offsetX * scaleX, -offsetY * scaleY);
						drawingContext.DrawGeometry(null, pen, scaledGeometry);
					}
				}
			}
			else if (OpMethod == OperationMethod.Rect) // 矩形描边
			{
				foreach (UIElement el in _overlayCanvas.Children)
				{
					if (el is Rectangle rectEl)
					{
						double originLeft = Canvas.GetLeft(rectEl);
						double originTop = Canvas.GetTop(rectEl);
						double originWidth = rectEl.Width;
						double originHeight = rectEl.Height;

						// Each rectangle is mapped corner and size alike, so its outline lands on
						// the same picture area that was selected on screen.
						Rect rect = new Rect(
							(originLeft - offsetX) * scaleX,
							(originTop - offsetY) * scaleY,
							originWidth * scaleX,
							originHeight * scaleY
						);
						drawingContext.DrawRectangle(null, pen, rect);
					}
				}
			}
		}

		// 渲染到位图
		renderTarget.Render(drawingVisual);

		// 转换为 BitmapImage
		BitmapImage resultImage = new BitmapImage();
		// The PNG round trip produces a frozen BitmapImage, and OnLoad lets the stream be disposed
		// when the using block ends.
		using (MemoryStream stream = new MemoryStream())
		{
			PngBitmapEncoder encoder = new PngBitmapEncoder
			{
				Frames = { BitmapFrame.Create(renderTarget) }
			};
			encoder.Save(stream);
			stream.Seek(0L, SeekOrigin.Begin);
			resultImage.BeginInit();
			resultImage.CacheOption = BitmapCacheOption.OnLoad;
			resultImage.StreamSource = stream;
			resultImage.EndInit();
			resultImage.Freeze();
		}

		return resultImage;
	}
}
