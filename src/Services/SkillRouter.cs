using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Services
{
    /// <summary>
    /// Hands a skill action to the module that runs it inside the skills shell: WindowRender for the
    /// render toolsets, screen capture and text to image, MoreDetail for the image edit tools,
    /// Img2Desc for image to prompt. Each button of the shell goes to the hosted module's own method.
    /// </summary>
    public static partial class SkillRouter
    {
        /// <summary>
        /// Action -> hosted module and what the module is switched to: a MoreDetail server api name
        /// (or top panel); for WindowRender window capture, text to image, the architecture toolset
        /// (whose example is the action) or an interior toolset example.
        /// </summary>
        private static readonly Dictionary<string, (string Module, string Target)> Routes = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["WindowCapRender"] = ("WindowRender", "windowcap"),
            ["WindowRender"] = ("WindowRender", "windowcap"),
            ["AIText2Image"] = ("WindowRender", "text2image"),
            ["MaoPiAutoRender"] = ("WindowRender", CloudExampleMaps.MaoPiAutoRender),
            ["EmptyRoomNSoftDesign"] = ("WindowRender", CloudExampleMaps.EmptyRoomNSoftDesign),
            ["MaoPi"] = ("WindowRender", CloudExampleMaps.MaoPi),
            ["TiKuai"] = ("WindowRender", CloudExampleMaps.TiKuai),
            ["3Ddetailedrender"] = ("WindowRender", CloudExampleMaps.Render3DDetailed),
            ["SuRender"] = ("WindowRender", CloudExampleMaps.SuRender),
            ["ArchPlanDesign"] = ("WindowRender", "architecture"),
            ["ArchAerialRender"] = ("WindowRender", "architecture"),
            ["ArchDetailRender"] = ("WindowRender", "architecture"),
            ["Image4KUpscaler"] = ("MoreDetail", "ReplicateAPI"),
            ["RemoveBg"] = ("MoreDetail", "RemoveBgAPI"),
            ["ReplaceBg"] = ("MoreDetail", "ReplaceBgAPI"),
            ["RoomFurnRemove"] = ("MoreDetail", "RoomFurnRemoveAPI"),
            ["RemoveWatermark"] = ("MoreDetail", "RemoveWatermarkAPI"),
            ["ReplicateAIRedraw"] = ("MoreDetail", "ReplicateAIRedrawAPI"),
            ["RoomMultiAngleGen"] = ("MoreDetail", "AIMultiAngleGenAPI"),
            ["ObjMultiView"] = ("MoreDetail", "ObjMultiViewAPI"),
            ["NanoBananaPro"] = ("MoreDetail", "NanoBananaProAPI"),
            ["NanoBanana"] = ("MoreDetail", "NanoBananaV1API"),
            ["GptImage2"] = ("MoreDetail", "GptImage2API"),
            ["FengGeZhuanHuan"] = ("MoreDetail", "MD_Top_InteriorStyleTransfer"),
            ["Img2Video"] = ("MoreDetail", "ReplicateImg2VideoAPI"),
            ["FurnitureList"] = ("MoreDetail", "WinFalEditAPI_SoftDecoration"),
            ["LayoutGeneration"] = ("MoreDetail", "LayoutGenerationAPI"),
            ["LayoutRender"] = ("MoreDetail", "LayoutRenderAPI"),
            ["Img2DXF"] = ("MoreDetail", "Img2DXF"),
            ["Img2Desc"] = ("Img2Desc", "")
        };

        /// <summary>
        /// The hosted module and target for an action; (null, null) when no module hosts it.
        /// </summary>
        public static (string Module, string Target) GetRoute(string action)
        {
            return !string.IsNullOrEmpty(action) && Routes.TryGetValue(action, out var route) ? route : (null, null);
        }

        public static bool IsHostedAction(string action)
        {
            return GetRoute(action).Module != null;
        }
    }
}
