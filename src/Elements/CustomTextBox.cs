using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// A TextBox the result views use for their text.
    /// </summary>
    public class CustomTextBox : TextBox
    {
    }
}
