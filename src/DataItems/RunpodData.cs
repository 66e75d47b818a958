namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One Runpod 3D result: its file name and the folders its downloads were saved in.
    /// </summary>
    public class RunpodData
    {
        public string filename { get; set; }
        public string mp4_path { get; set; }
        public string glb_path { get; set; }
        public string png_path { get; set; }
    }
}
