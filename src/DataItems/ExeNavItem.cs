/*
 * A home-page card whose only change-notifying property is BorderColor; Title, Thumb, Desc, Action
 * and Bg are plain auto-properties, so changing them after binding raises no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A card of the home page; Action names the tool it opens.
    /// </summary>
    public class ExeNavItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the BorderColor setter raises
        /// "BorderColor".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Title { get; set; } = "";
        public string Thumb { get; set; } = "";
        public string Desc { get; set; } = "";
        public string Action { get; set; } = "";
        public Brush Bg { get; set; }

        private Brush borderColor = Brushes.Transparent;
        public Brush BorderColor
        {
            get { return borderColor; }
            set
            {
                // Brushes are compared by reference, so assigning the same brush raises nothing.
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
