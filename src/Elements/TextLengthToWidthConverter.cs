/*
 * Measures how wide a string renders in SimHei at size 13 and returns that width, so a binding can
 * size an element to fit its text.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    public class TextLengthToWidthConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text)
            {
                // The DPI's X scale is passed as pixels per DIP so the measurement matches the
                // display; the brush has no effect on the width.
                DPIScaleData dpi = SysUtils.getDefaultDPI();
                Typeface typeface = new Typeface("SimHei");
                FormattedText f = new FormattedText(
                    text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    13,
                    Brushes.Black,
                    dpi.dpiX
                );
                return f.Width;
            }
            // Any value that is not a string, including null, falls back to a width of 10.
            return 10;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: pushing a value back through this converter throws.
            throw new NotImplementedException();
        }
    }
}
