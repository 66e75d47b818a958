using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// A TextBlock the main window uses for its column toggle label.
    /// </summary>
    public class CustomTextBlock : TextBlock
    {
    }
}
