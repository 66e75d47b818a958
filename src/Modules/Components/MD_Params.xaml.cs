/*
 * Reads the detail-enhancement settings from their controls as strings. Seed and scheduler come as
 * trimmed text; the sliders and the scale factor come as numbers in text form.
 */
using System.Globalization;
using System.Windows.Controls;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Parameters of detail enhancement, shown in the side column; the values go into its request
    /// as text.
    /// </summary>
    public partial class MD_Params : UserControl
    {
        public MD_Params()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
        }

        public string getSeed()
        {
            return TB_Seed.Text.Trim();
        }

        public string getScheduler()
        {
            return TB_Scheduler.Text.Trim();
        }

        public string getCreativity()
        {
            // The invariant culture keeps a dot separator in every locale. "0.##" keeps at most
            // two decimals, so 0.5 gives "0.5" and 1 gives "1".
            return Slider_Creativity.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public string getResemblance()
        {
            return Slider_Resemblance.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public string getScale_Factor()
        {
            // With nothing selected, the scale factor falls back to "2".
            return (CB_ScaleFactor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "2";
        }
    }
}
