using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One example of a cloud render service: its picture, title, name (sent as example_type) and
    /// cost.
    /// </summary>
    public class CloudExampleItem : INotifyPropertyChanged
    {
        private bool isChecked = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Image { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public string Score { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        public CloudExampleItem(string image, string title, string name, string score)
        {
            Image = image;
            Title = title;
            Name = name;
            Score = score;
        }

        /// <summary>
        /// Passing the list clears every example first, so a single one stays checked.
        /// </summary>
        public void setChecked(ObservableCollection<CloudExampleItem> items, bool isChecked)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    item.IsChecked = false;
                }
            }
            IsChecked = isChecked;
        }
    }
}
