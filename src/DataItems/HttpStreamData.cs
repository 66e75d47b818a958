/*
 * Carries one piece of a streamed HTTP result: a status code from HttpStreamStatus, a text or
 * object payload, and a name and end-flag tag.
 */
namespace AIDesktopTools.DataItems
{
    public class HttpStreamData
    {
        public int Status { get; set; } = HttpStreamStatus.Success;

        public string StringData { get; set; } = "";
        public object? ObjectData { get; set; }
        public HttpStreamTagData Tag { get; set; } = new HttpStreamTagData();

        /// <summary>
        /// Writes both values into the existing Tag object rather than replacing it.
        /// </summary>
        public void SetTag(string name, string endFlag)
        {
            Tag.Name = name;
            Tag.EndFlag = endFlag;
        }
    }
}
