using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// The examples each cloud render service offers. An example's name is what the panels route
    /// on and send as example_type; its title comes from the language tables.
    /// </summary>
    public static class CloudExampleMaps
    {
        public const string Render3DDetailed = "Render3DDetailed";
        public const string SuRender = "SuRender";
        public const string MaoPiAutoRender = "MaoPiAutoRender";
        public const string EmptyRoomNSoftDesign = "EmptyRoomNSoftDesign";
        public const string MaoPi = "MaoPi";
        public const string TiKuai = "TiKuai";
        public const string Pub = "Pub";

        /// <summary>
        /// Each example has "image", "title", "name" and "score"; an unknown service has none.
        /// </summary>
        public static List<Dictionary<string, string>> getExamples(string serviceName)
        {
            var examples = new List<Dictionary<string, string>>();
            if (serviceName != "RoomSpaceDesign")
            {
                return examples;
            }
            var scores = new Dictionary<string, string>
            {
                { Render3DDetailed, APICost.RunpodComfyAPI },
                { SuRender, APICost.RunpodComfyAPI_SuRender.getStructFirstValue() },
                { MaoPiAutoRender, APICost.RunpodComfyAPI_MaoPiAutoRender },
                { EmptyRoomNSoftDesign, APICost.RunpodComfyAPI_EmptyRoomNSoftDesign },
                { MaoPi, APICost.HouseRenewAPI },
                { TiKuai, APICost.RunpodComfyAPI_Comfy }
            };
            foreach (var score in scores)
            {
                examples.Add(new Dictionary<string, string>
                {
                    { "image", "" },
                    { "title", LanguageManager.GetString("CloudExample_" + score.Key) },
                    { "name", score.Key },
                    { "score", score.Value }
                });
            }
            return examples;
        }
    }
}
