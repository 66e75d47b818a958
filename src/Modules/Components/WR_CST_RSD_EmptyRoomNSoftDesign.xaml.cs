using System;
using System.Collections.Generic;
using System.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Empty room and bare room (MaoPi) redesign: the room photo goes to the house renew service with
    /// the chosen room type and design style, the same choices as the bare room auto render.
    /// </summary>
    public partial class WR_CST_RSD_EmptyRoomNSoftDesign : WR_CloudJobPanel
    {
        private readonly HouseRenewAPI houseRenewAPI = new HouseRenewAPI();

        public WR_CST_RSD_EmptyRoomNSoftDesign() : base("Cloud_RenovationPromptHint")
        {
            InitializeComponent();
            RefreshChoices();
        }

        /// <summary>
        /// Rebuilds the localized choices, keeping the selections by position.
        /// </summary>
        public override void RefreshLanguage()
        {
            RefreshChoices();
            base.RefreshLanguage();
        }

        private void RefreshChoices()
        {
            int typeIndex = Math.Max(0, CB_RoomType.SelectedIndex);
            int styleIndex = Math.Max(0, CB_RoomStyle.SelectedIndex);
            CB_RoomType.ItemsSource = WR_CST_RSD_MaoPiAutoRender.EmptyRoomTypeKeys.Select(key => new EmptyRoomTypeItem { Title = LanguageManager.GetString(key) }).ToList();
            CB_RoomStyle.ItemsSource = WR_CST_RSD_MaoPiAutoRender.EmptyRoomStyleKeys.Select(key => new EmptyRoomStyleItem { Title = LanguageManager.GetString(key) }).ToList();
            CB_RoomType.SelectedIndex = typeIndex;
            CB_RoomStyle.SelectedIndex = styleIndex;
        }

        /// <summary>
        /// Names are matched against the localized titles; one not found leaves that choice as it is.
        /// </summary>
        public void ApplySkillSelections(string roomType, string designStyle)
        {
            var type = CB_RoomType.Items.Cast<EmptyRoomTypeItem>().FirstOrDefault(item => item.Title == roomType);
            if (type != null) CB_RoomType.SelectedItem = type;
            var style = CB_RoomStyle.Items.Cast<EmptyRoomStyleItem>().FirstOrDefault(item => item.Title == designStyle);
            if (style != null) CB_RoomStyle.SelectedItem = style;
        }

        public bool doGen(Action action = null)
        {
            var form = new Dictionary<string, object>
            {
                { "prompt", UserPrompt() },
                { "example_type", wr_CloudService.curCloudExampleItem?.Name ?? CloudExampleMaps.EmptyRoomNSoftDesign },
                { "space_type", ((EmptyRoomTypeItem)CB_RoomType.SelectedItem).Title },
                { "design_style", ((EmptyRoomStyleItem)CB_RoomStyle.SelectedItem).Title },
                { "_FILE_", new Dictionary<string, object> { { "input_image", constraint_image } } }
            };
            houseRenewAPI.resetQueryCount();
            return Run(action, form, houseRenewAPI.predictions, houseRenewAPI.query, HouseRenewAPI.ExtractGeneratedImageUrl, houseRenewAPI.downloadImg);
        }
    }
}
