/*
 * Carries a message payload of any type together with the name of the model it belongs to and a
 * type string such as the two constants below.
 */
namespace AIDesktopTools.DataItems
{
    public class ModelMsgData
    {
        public string ModelName { get; set; }
        public object Msg { get; set; }
        public string MsgType { get; set; }

        public const string MsgType_ShowImage = "show_image";
        public const string MsgType_JsonParser = "json_parser";

        /// <summary>
        /// Starts every property as an empty string so none is null on a new instance.
        /// </summary>
        public ModelMsgData()
        {
            this.Msg = string.Empty;
            this.MsgType = string.Empty;
            this.ModelName = string.Empty;
        }
    }
}
