namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// The aspect ratio picked on an ImgSizeRateItem tile, such as "16:9".
    /// </summary>
    public class RateItem
    {
        public string Title { get; set; }

        public RateItem(string title)
        {
            Title = title;
        }
    }
}
