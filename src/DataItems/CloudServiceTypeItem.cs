using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A cloud render service in the render panel's list; FromArch marks one that the architecture
    /// panel handles.
    /// </summary>
    public class CloudServiceTypeItem
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public bool FromArch { get; set; } = false;

        /// <summary>
        /// The interior room service comes first, as the panel selects item 0 on start.
        /// </summary>
        public static List<CloudServiceTypeItem> GetCloudServiceTypeItems()
        {
            return new List<CloudServiceTypeItem>
            {
                new CloudServiceTypeItem { Name = "RoomSpaceDesign", Title = LanguageManager.GetString("CloudService_RoomSpaceDesign") },
                new CloudServiceTypeItem { Name = "ArchDesign", Title = LanguageManager.GetString("CloudService_ArchDesign"), FromArch = true }
            };
        }
    }
}
