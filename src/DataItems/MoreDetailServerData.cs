namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One tool of the image edit module: its title, the API it runs, and the names of the panels
    /// it shows in the bottom, top and mid-right slots (empty when it uses the defaults).
    /// </summary>
    public class MoreDetailServerData
    {
        public string title { get; set; }
        public string api_name { get; set; }
        public string componentName { get; set; }
        public string topComponent { get; set; }
        public string midRightComponentName { get; set; }
    }
}
