using System.Windows.Media;

namespace AIDesktopTools.Utils;

public class ColorUtils
{
    /// <summary>
    /// A brush from a colour string such as "#0f9ed5" or "#800f9ed5"; throws on an invalid string.
    /// </summary>
    public static SolidColorBrush getBrush(string color)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
