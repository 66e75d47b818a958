// Stand-in for HandyControl's InfoElement (Placeholder), written from the program's calls.
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace HandyControl.Controls
{
    /// <summary>
    /// Placeholder attached property: while a TextBox is visible and empty, its placeholder text is
    /// drawn over it by an adorner.
    /// </summary>
    public static class InfoElement
    {
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null, OnPlaceholderChanged));

        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

        /// <summary>
        /// Here any TextBox shows the placeholder through an adorner; in HandyControl the
        /// placeholder is drawn by HandyControl's own TextBox styles, so a TextBox without such a
        /// style shows none.
        /// </summary>
        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not System.Windows.Controls.TextBox textBox)
            {
                return;
            }
            if (e.OldValue == null)
            {
                textBox.Loaded += (s, a) => Refresh(textBox);
                textBox.IsVisibleChanged += (s, a) => Refresh(textBox);
                textBox.TextChanged += (s, a) => Refresh(textBox);
            }
            Refresh(textBox);
        }

        private static void Refresh(System.Windows.Controls.TextBox textBox)
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
            {
                return;
            }
            Adorner adorner = layer.GetAdorners(textBox)?.OfType<PlaceholderAdorner>().FirstOrDefault();
            if (adorner == null)
            {
                adorner = new PlaceholderAdorner(textBox);
                layer.Add(adorner);
            }
            adorner.Visibility = textBox.IsVisible && string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            adorner.InvalidateVisual();
        }

        private sealed class PlaceholderAdorner : Adorner
        {
            public PlaceholderAdorner(UIElement adornedElement) : base(adornedElement)
            {
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var textBox = (System.Windows.Controls.TextBox)AdornedElement;
                var origin = new Point(textBox.BorderThickness.Left + textBox.Padding.Left + 2, textBox.BorderThickness.Top + textBox.Padding.Top + 1);
                var text = new FormattedText(GetPlaceholder(textBox) ?? "", CultureInfo.CurrentUICulture, textBox.FlowDirection,
                    new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch),
                    textBox.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                text.MaxTextWidth = Math.Max(1, textBox.ActualWidth - 2 * origin.X);
                drawingContext.DrawText(text, origin);
            }
        }
    }
}
