using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils;

public class ModuleUtils
{
    /// <summary>
    /// The combo box arrow from the theme: pointing up while the drop-down is open, down otherwise.
    /// Null (no arrow shown) when the theme lacks the image.
    /// </summary>
    public static BitmapImage GetArrowImageDownUp(bool isUp)
    {
        return ThemeUtils.getBitmapImage(isUp ? "arrow_up" : "arrow_down");
    }
}
