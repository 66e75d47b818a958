using System.Collections.ObjectModel;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// The home page's cards of one category, under its title.
    /// </summary>
    public class ExeNavCategoryGroup
    {
        public string Title { get; set; } = "";
        public ObservableCollection<ExeNavItem> Items { get; } = new ObservableCollection<ExeNavItem>();
    }
}
