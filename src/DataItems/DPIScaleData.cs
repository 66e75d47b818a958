namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A horizontal and vertical scale pair: raw DPI values or ratios, as the maker says.
    /// </summary>
    public class DPIScaleData
    {
        public double dpiX { get; set; }
        public double dpiY { get; set; }

        public DPIScaleData(double dpiX, double dpiY)
        {
            this.dpiX = dpiX;
            this.dpiY = dpiY;
        }
    }
}
