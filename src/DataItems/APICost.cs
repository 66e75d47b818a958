/*
 * Keeps static, process-wide per-API cost strings with built-in defaults, which the rest of the
 * program reads, and overwrites them from a JSON document through parseAPICost. That method looks
 * up each simple cost by its API key via getValue and hands the whole parsed object to the
 * parseData methods of the four nested cost objects. Values are kept as text, so ranges such as
 * 18-30 survive unchanged. Several properties, including the Fal, GptImage2, text-to-image and
 * style-transfer costs, are never assigned by parseAPICost and keep their initial values.
 */
using AIDesktopTools.APIScoreParser;
using Newtonsoft.Json.Linq;
using System;

namespace AIDesktopTools.DataItems
{
    public class APICost
    {
        public static string RemoveBgAPI { get; set; } = "0";
        public static string PixelcutRemoveBgAPI { get; set; } = "2";
        public static string ReplicateAPI { get; set; } = "0";
        public static string ReplicateLlava13BAPI { get; set; } = "0";
        public static string ReplicateMeshAPI { get; set; } = "0";
        public static string StableFast3DAPI { get; set; } = "0";
        public static string Tripo3dAPI { get; set; } = "0";
        public static string RunpodComfyAPI { get; set; } = "0";
        public static string RunpodarchAPI { get; set; } = "0";
        public static string ReplaceBgAPI { get; set; } = "0";
        public static string RoomFurnRemoveAPI { get; set; } = "0";
        public static string RemoveWatermarkAPI { get; set; } = "0";
        public static string HouseRenewAPI { get; set; } = "0";
        public static string AIMultiAngleGenAPI { get; set; } = "0";
        public static string ReplicateAIRedrawAPI { get; set; } = "0";
        public static string NanoBananaProAPI { get; set; } = "18-30";
        public static string NanoBananaV1API { get; set; } = "8";
        public static string NanoBananaText2ImageAPI { get; set; } = "18";
        public static string GptImage2API { get; set; } = "14-50";

        public static string FalTrellisAPI { get; set; } = "10";
        public static string FalTrellis2API { get; set; } = "35";
        public static string FalSamBodyAPI { get; set; } = "10";
        public static string FalTrellisMultiAPI { get; set; } = "10";
        public static string MultiObjectsAPI { get; set; } = "10";
        public static string RunpodAPI_Run { get; set; } = "0";

        public static string RunpodComfyAPI_Comfy { get; set; } = "0";
        public static string RunpodComfyAPI_PartMaskMod { get; set; } = "0";
        public static string RunpodComfyAPI_MaoPiAutoRender { get; set; } = "0";
        /// <summary>
        /// Costs with more structure than a single string live in their own objects, which fill
        /// themselves from the full JSON object when parseAPICost calls parseData.
        /// </summary>
        public static RunpodComfyAPI_SuRender RunpodComfyAPI_SuRender { get; set; } = new RunpodComfyAPI_SuRender();
        public static string RunpodComfyAPI_EmptyRoomNSoftDesign { get; set; } = "0";
        public static string RunpodComfyArchAPI_FormRefine { get; set; } = "0";
        public static string RunpodComfyArchAPI_MatRefine { get; set; } = "0";
        public static RunpodComfyArchAPI_HighModRender RunpodComfyArchAPI_HighModRender { get; set; } = new RunpodComfyArchAPI_HighModRender();

        public static string ArchFacadeTransferAPI { get; set; } = "8";
        public static string InteriorStyleTransferAPI { get; set; } = "8";

        public static Replicate_Img2VideoAPI Replicate_Img2VideoAPI { get; set; } = new Replicate_Img2VideoAPI();
        public static KlingImg2VideoAPI KlingImg2VideoAPI { get; set; } = new KlingImg2VideoAPI();

        /// <summary>
        /// JObject.Parse throws on malformed JSON before any property is touched. Most properties
        /// take getValue's result directly, so a key missing from the JSON resets them to "0",
        /// replacing defaults such as NanoBananaProAPI's "18-30".
        /// </summary>
        public static void parseAPICost(string jsonStr)
        {
            JObject jobj = JObject.Parse(jsonStr);

            RemoveBgAPI = getValue(jobj, "RemoveBgAPI");
            string pixelcutValue = getValue(jobj, "PixelcutRemoveBgAPI");
            // A missing, empty or "0" entry falls back to "2", so a response with no
            // PixelcutRemoveBgAPI node gives "2" rather than "0".
            PixelcutRemoveBgAPI = (!string.IsNullOrEmpty(pixelcutValue) && !pixelcutValue.Equals("0")) ? pixelcutValue : "2";
            ReplicateAPI = getValue(jobj, "ReplicateAPI");
            ReplicateLlava13BAPI = getValue(jobj, "ReplicateLlava13BAPI");
            ReplicateMeshAPI = getValue(jobj, "ReplicateMeshAPI");
            StableFast3DAPI = getValue(jobj, "StableFast3DAPI");
            Tripo3dAPI = getValue(jobj, "Tripo3dAPI");
            RunpodComfyAPI = getValue(jobj, "RunpodComfyAPI");
            ReplaceBgAPI = getValue(jobj, "ReplaceBgAPI");
            RoomFurnRemoveAPI = getValue(jobj, "RoomFurnRemoveAPI");
            RemoveWatermarkAPI = getValue(jobj, "RemoveWatermarkAPI");
            AIMultiAngleGenAPI = getValue(jobj, "AIMultiAngleGenAPI");
            ReplicateAIRedrawAPI = getValue(jobj, "ReplicateAIRedrawAPI");
            string nanoBananaFallback = getValue(jobj, "NanoBananaV1API");
            // Unlike the other keys, a missing or "0" entry leaves the current value (initially
            // "8") in place instead of overwriting it.
            if (!string.IsNullOrEmpty(nanoBananaFallback) && !nanoBananaFallback.Equals("0"))
            {
                NanoBananaV1API = nanoBananaFallback;
            }
            RunpodComfyArchAPI_FormRefine = getValue(jobj, "RunpodComfyArchAPI_FormRefine");
            RunpodComfyArchAPI_MatRefine = getValue(jobj, "RunpodComfyArchAPI_MatRefine");
            RunpodComfyArchAPI_HighModRender.parseData(jobj);
            RunpodarchAPI = getValue(jobj, "RunpodarchAPI");
            RunpodAPI_Run = getValue(jobj, "RunpodAPI_Run");
            RunpodComfyAPI_Comfy = getValue(jobj, "RunpodComfyAPI_Comfy");
            RunpodComfyAPI_PartMaskMod = getValue(jobj, "RunpodComfyAPI_PartMaskMod");
            RunpodComfyAPI_MaoPiAutoRender = getValue(jobj, "RunpodComfyAPI_MaoPiAutoRender");
            RunpodComfyAPI_SuRender.parseData(jobj);
            RunpodComfyAPI_EmptyRoomNSoftDesign = getValue(jobj, "RunpodComfyAPI_EmptyRoomNSoftDesign");
            HouseRenewAPI = getValue(jobj, "HouseRenewAPI");
            Replicate_Img2VideoAPI.parseData(jobj);
            KlingImg2VideoAPI.parseData(jobj);
            NanoBananaProAPI = getValue(jobj, "NanoBananaProAPI");
        }

        // sample：
        //{
        //  "En3D3DMesh": {
        //    "value": "4",
        //    "pc": "ReplicateMeshAPI"
        //  },
        //  "En3DComfy": {
        //    "value": "4",
        //    "pc": "RunpodComfyAPI"
        //  },
        //  "En3DVoidErase": {
        //    "value": "2",
        //    "pc": "ReplaceBgAPI"
        //  },
        //}
        static string getValue(JObject jobj, string key)
        {
            // Searches by the pc field, not by the top-level name. Each top-level property must
            // hold a JSON object, and the first one in document order whose pc equals key supplies
            // its value text. With the sample above, key ReplaceBgAPI matches En3DVoidErase and
            // returns "2"; if two nodes share a pc, the earlier one wins.
            foreach(var p in jobj.Properties())
            {
                JObject jobj1 = (JObject)p.Value;
                string nodeName = p.Name;
                foreach(var p1 in jobj1.Properties())
                {
                    if (p1.Name.Equals("pc") && p1.Value.ToString().Equals(key))
                        return jobj[nodeName]["value"].ToString();
                }
            }

            // When no node names the key, the cost reads as "0".
            return "0";
        }
    }
}
