namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// What RectangleAdorner.Update reports back: how far the height it set differs from the one
    /// asked for (0 when no ratio is locked).
    /// </summary>
    public class RectAdornerUpdateData
    {
        public double offsetHeight;
    }
}
