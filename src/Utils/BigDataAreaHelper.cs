namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The range of frame areas, in pixels, that the local render sizes its workflow for; 0 while
    /// no range is known.
    /// </summary>
    public static class BigDataAreaHelper
    {
        public static int AreaMin { get; set; }
        public static int AreaMax { get; set; }
    }
}
