/*
 * Holds the static lookup tables for the SkillsShell control: a set of recognised skill action
 * names, paired resource-key and English-label arrays for interior room types and styles, a fixed
 * debounce interval, and a map from action names to icon path data. All members are static and
 * readonly, so every instance of the control shares one copy. The set of action names and the keys
 * of the icon map hold the same thirty names. When a skill action is added or removed, update both
 * tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AIDesktopTools.Elements;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Uses an ordinal, case-insensitive comparer, so a lookup for "maopi" matches "MaoPi". The
        /// collection initializer calls Add, which returns false on a repeated name instead of
        /// throwing. A duplicate entry would therefore be dropped without any error.
        /// </summary>
        private static readonly HashSet<string> KnownSkillActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MaoPiAutoRender",
            "MaoPi",
            "TiKuai",
            "ArchPlanDesign",
            "ArchAerialRender",
            "ArchDetailRender",
            "EmptyRoomNSoftDesign",
            "3Ddetailedrender",
            "SuRender",
            "WindowCapRender",
            "WindowRender",
            "AIText2Image",
            "ReplicateAIRedraw",
            "RoomMultiAngleGen",
            "ObjMultiView",
            "Image4KUpscaler",
            "RemoveBg",
            "ReplaceBg",
            "RoomFurnRemove",
            "RemoveWatermark",
            "FengGeZhuanHuan",
            "NanoBanana",
            "NanoBananaPro",
            "GptImage2",
            "Img2Video",
            "FurnitureList",
            "LayoutGeneration",
            "LayoutRender",
            "Img2DXF",
            "Img2Desc"
        };
        /// <summary>
        /// These keys pair by position with InteriorRoomTypeEnglishLabels. Both arrays hold seven
        /// entries, so index 0 gives "Room_LivingRoom" and "Living Room". Inserting into one array
        /// without the other shifts every later pairing.
        /// </summary>
        private static readonly string[] InteriorRoomTypeResourceKeys =
        {
            "Room_LivingRoom",
            "Room_Bedroom",
            "Room_DiningRoom",
            "Room_Study",
            "Room_ChildrenRoom",
            "Room_Kitchen",
            "Room_Bathroom"
        };
        /// <summary>
        /// Same length and order as InteriorRoomTypeResourceKeys, so index 6 is "Bathroom" in this
        /// array and "Room_Bathroom" in the other.
        /// </summary>
        private static readonly string[] InteriorRoomTypeEnglishLabels =
        {
            "Living Room",
            "Bedroom",
            "Dining Room",
            "Study",
            "Children's Room",
            "Kitchen",
            "Bathroom"
        };
        /// <summary>
        /// These keys pair by position with InteriorStyleEnglishLabels, and both arrays have nine
        /// entries. Index 8 gives "Style_LightLuxury" here and "Light Luxury" there. Keep the two
        /// arrays the same length and order when editing.
        /// </summary>
        private static readonly string[] InteriorStyleResourceKeys =
        {
            "Style_Nordic",
            "Style_ModernMinimalist",
            "Style_JapaneseWabiSabi",
            "Style_AmericanCountry",
            "Style_FrenchVintage",
            "Style_Industrial",
            "Style_NewChinese",
            "Style_Cream",
            "Style_LightLuxury"
        };
        /// <summary>
        /// Same length and order as InteriorStyleResourceKeys, so each label sits at the same index
        /// as its resource key.
        /// </summary>
        private static readonly string[] InteriorStyleEnglishLabels =
        {
            "Nordic",
            "Modern Minimalist",
            "Japanese Wabi-Sabi",
            "American Country",
            "French Vintage",
            "Industrial",
            "New Chinese",
            "Cream",
            "Light Luxury"
        };
        /// <summary>
        /// A fixed interval of 650 milliseconds, held as a TimeSpan so it can be compared directly
        /// against elapsed times.
        /// </summary>
        private static readonly TimeSpan FullscreenToggleDebounce = TimeSpan.FromMilliseconds(650);
        /// <summary>
        /// Maps each action name to a string in WPF path markup syntax, using the move, line,
        /// horizontal, vertical, cubic, arc and close commands. The coordinates lie roughly within
        /// 0 to 20 on both axes. Several actions share an identical string; for example, MaoPi,
        /// MaoPiAutoRender and EmptyRoomNSoftDesign all use the same outline. Lookups ignore case.
        /// The index initializer uses the indexer, so a repeated key would overwrite the earlier
        /// entry rather than throw.
        /// </summary>
        private static readonly Dictionary<string, string> ActionIconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["MaoPiAutoRender"] = "M3,10 L10,3 L17,10 M5,8.5 V16 H15 V8.5",
            ["EmptyRoomNSoftDesign"] = "M3,10 L10,3 L17,10 M5,8.5 V16 H15 V8.5",
            ["MaoPi"] = "M3,10 L10,3 L17,10 M5,8.5 V16 H15 V8.5",
            ["TiKuai"] = "M10,3 L17,7 V14 L10,18 L3,14 V7 Z M3,7 L10,11 L17,7 M10,11 V18",
            ["3Ddetailedrender"] = "M10,3 L17,7 V14 L10,18 L3,14 V7 Z M3,7 L10,11 L17,7 M10,11 V18",
            ["SuRender"] = "M10,3 L17,7 V14 L10,18 L3,14 V7 Z M3,7 L10,11 L17,7 M10,11 V18",
            ["ArchPlanDesign"] = "M4,17 V4 H11 V17 M11,9 H16 V17 M6,7 H9 M6,10 H9 M6,13 H9 M13,12 H14 M13,15 H14",
            ["ArchAerialRender"] = "M4,17 V4 H11 V17 M11,9 H16 V17 M6,7 H9 M6,10 H9 M6,13 H9 M13,12 H14 M13,15 H14",
            ["ArchDetailRender"] = "M4,17 V4 H11 V17 M11,9 H16 V17 M6,7 H9 M6,10 H9 M6,13 H9 M13,12 H14 M13,15 H14",
            ["WindowCapRender"] = "M3,4 H17 V13 H3 Z M7,16 H13 M10,13 V16",
            ["WindowRender"] = "M3,4 H17 V13 H3 Z M7,16 H13 M10,13 V16",
            ["AIText2Image"] = "M4,5 H16 M10,5 V16",
            ["ReplicateAIRedraw"] = "M4,16 L12,8 M12,3 L12.9,5.1 L15,6 L12.9,6.9 L12,9 L11.1,6.9 L9,6 L11.1,5.1 Z",
            ["RoomMultiAngleGen"] = "M3,7 H6 L7.5,5 H12.5 L14,7 H17 V16 H3 Z M10,10 A3,3 0 1,0 10,16 A3,3 0 1,0 10,10 M15,9 H15.01",
            ["ObjMultiView"] = "M10,3 L17,7 V14 L10,18 L3,14 V7 Z M3,7 L10,11 L17,7 M10,11 V18",
            ["Image4KUpscaler"] = "M3,4 H17 V16 H3 Z M3,13 L8,8 L12,12 L14,10 L17,13 M13,7 A1.2,1.2 0 1,0 13,7.01",
            ["RemoveBg"] = "M3,13 L9,7 L15,13 L12,16 H6 Z M8,16 H16",
            ["ReplaceBg"] = "M3,4 H11 V12 H3 Z M9,8 H17 V16 H9 Z M4,16 H7 M5.5,14.5 L7,16 L5.5,17.5",
            ["RoomFurnRemove"] = "M3,13 L9,7 L15,13 L12,16 H6 Z M8,16 H16",
            ["RemoveWatermark"] = "M10,3 C10,3 4,10 4,13 A6,6 0 0,0 16,13 C16,10 10,3 10,3 Z",
            ["FengGeZhuanHuan"] = "M4,16 L12,8 M12,3 L12.9,5.1 L15,6 L12.9,6.9 L12,9 L11.1,6.9 L9,6 L11.1,5.1 Z",
            ["NanoBanana"] = "M4,13 C7.5,15 12,14 14.5,11.5 C17,9 18,5 16,3 C14.6,1.6 11.5,3 8,6.5 C4.5,10 2.6,11.6 4,13 Z M5.5,14.5 C8,15 11,14 13.5,11.5 C16,9 17,5.8 16,3",
            ["NanoBananaPro"] = "M4,13 C7.5,15 12,14 14.5,11.5 C17,9 18,5 16,3 C14.6,1.6 11.5,3 8,6.5 C4.5,10 2.6,11.6 4,13 Z M5.5,14.5 C8,15 11,14 13.5,11.5 C16,9 17,5.8 16,3",
            ["GptImage2"] = "M4,16 L12,8 M12,3 L12.9,5.1 L15,6 L12.9,6.9 L12,9 L11.1,6.9 L9,6 L11.1,5.1 Z",
            ["Img2Video"] = "M3,5 H17 V15 H3 Z M8,8 L13,10 L8,12 Z",
            ["FurnitureList"] = "M4,6 H16 M4,10 H16 M4,14 H11",
            ["LayoutGeneration"] = "M3,3 H17 V17 H3 Z M3,8 H17 M9,8 V17",
            ["LayoutRender"] = "M3,3 H17 V17 H3 Z M3,8 H17 M9,8 V17",
            ["Img2DXF"] = "M4,16 L6,10 L12,4 L16,8 L10,14 Z M12,4 L16,8",
            ["Img2Desc"] = "M3,4 H17 V13 H8 L4,17 V13 H3 Z"
        };
    }
}
