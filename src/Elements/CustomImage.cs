using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// An Image the history view uses for its large preview.
    /// </summary>
    public class CustomImage : Image
    {
    }
}
