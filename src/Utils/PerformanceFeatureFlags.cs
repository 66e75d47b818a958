namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Switches for the lighter ways of drawing long lists.
    /// </summary>
    public static class PerformanceFeatureFlags
    {
        /// <summary>
        /// The history page shows its thumbnails in virtualized rows of three.
        /// </summary>
        public static bool HistoryVirtualizationEnabled { get; set; } = true;
    }
}
