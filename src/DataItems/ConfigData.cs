namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// Settings held by the main window; it keeps no value of its own yet.
    /// </summary>
    public class ConfigData
    {
    }
}
