namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A generation job's status line, broadcast to the views by the API that runs the job.
    /// </summary>
    public class GeningStatusData
    {
        public string api_name { get; set; }
        public string status { get; set; }
    }
}
