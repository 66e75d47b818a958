/*
 * Bottom bar for the image-to-video module: duration and resolution combo boxes filled from the
 * cost table in APICost.KlingImg2VideoAPI, and a generate button whose label shows the price of
 * the current pair. doInit binds the MoreDetail once and then runs init, which builds both lists,
 * picks defaults and sets the first price. Each selection change stores the chosen item, forwards
 * it to moreDetail.C_MD_Img2Video and refreshes the price. updateDoGenBtnStatus swaps the label to
 * a generating message, and isGenerating suppresses price updates meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.FileUtils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Img2Video.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_Img2Video : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// curResolutionItem and curDurationItem are the pair priced by UpdateDisplayedPrice; they
        /// are set by init and by the selection handlers.
        /// </summary>
        private ResolutionItem curResolutionItem;
        private DurationItem curDurationItem;
        /// <summary>
        /// True between updateDoGenBtnStatus(true) and updateDoGenBtnStatus(false); while it is
        /// set, UpdateDisplayedPrice leaves the generating label in place.
        /// </summary>
        private bool isGenerating;

        #region 辅助功能
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region 成员变量
        private bool isFirstInit = true;

        private ObservableCollection<DurationItem> durationItems = new ObservableCollection<DurationItem>();
        public ObservableCollection<DurationItem> DurationItems
        {
            get { return this.durationItems; }
            set
            {
                this.durationItems = value;
                OnPropertyChanged("DurationItems");
            }
        }

        private ObservableCollection<ResolutionItem> resolutionItems = new ObservableCollection<ResolutionItem>();
        public ObservableCollection<ResolutionItem> ResolutionItems
        {
            get { return this.resolutionItems; }
            set
            {
                this.resolutionItems = value;
                OnPropertyChanged("ResolutionItems");
            }
        }
        #endregion
        public MD_MidRight_Img2Video()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            if (!this.isFirstInit)
            {
                return;
            }
            // moreDetail is set before init runs, because init changes SelectedIndex and the
            // SelectionChanged handlers that may fire then read moreDetail.
            this.moreDetail = moreDetail;
            isFirstInit = false;
            init();

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            this.toggleCBArrawImage(comboBox.Name, true);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            this.toggleCBArrawImage(comboBox.Name, false);
        }

        /// <summary>
        /// Chooses the arrow image by the combo box name's suffix: a name ending in "Duration"
        /// updates Img_Duration_Arrow, and one ending in "Resolution" updates Img_Resolution_Arrow;
        /// any other name changes nothing.
        /// </summary>
        private void toggleCBArrawImage(string cb_name, bool isExpend)
        {
            BitmapImage imageSource = ModuleUtils.GetArrowImageDownUp(isExpend);
            if (cb_name.EndsWith("Duration"))
            {
                this.Img_Duration_Arrow.Source = imageSource;
            }
            else if (cb_name.EndsWith("Resolution"))
            {
                this.Img_Resolution_Arrow.Source = imageSource;
            }
        }

        private void init()
        {
            List<Dictionary<string, string>> values = APICost.KlingImg2VideoAPI.getValues();
            foreach (Dictionary<string, string> item in values)
            {
                // Rows lacking either key are skipped, as are rows whose trimmed resolution is not
                // an integer or is neither 720 nor 1080.
                if (item.ContainsKey("resolution") && item.ContainsKey("duration"))
                {
                    int resInt;
                    string resVal = (item["resolution"] ?? "").Trim();
                    if (!int.TryParse(resVal, out resInt))
                    {
                        continue;
                    }
                    if (resInt != 720 && resInt != 1080)
                    {
                        continue;
                    }

                    // Each list keeps one entry per distinct value, so a table with rows (720, 5),
                    // (1080, 5) and (720, 10) yields durations 5s and 10s and resolutions 720P and
                    // 1080P, in first-seen order.
                    bool isExit = false;
                    foreach (DurationItem existDuration in this.DurationItems)
                    {
                        if (existDuration.Duration.Equals(item["duration"].ToString()))
                        {
                            isExit = true;
                            break;
                        }
                    }
                    if (!isExit)
                    {
                        DurationItem duration = new DurationItem();
                        // Duration keeps the raw table string and its title appends "s";
                        // resolution below is stored from the parsed integer and titled with "P".
                        duration.Duration = item["duration"].ToString();
                        duration.Title = item["duration"].ToString() + "s";
                        this.DurationItems.Add(duration);
                    }

                    isExit = false;
                    foreach (ResolutionItem existResolution in ResolutionItems)
                    {
                        if (existResolution.Resolution.Equals(item["resolution"].ToString()))
                        {
                            isExit = true;
                            break;

                        }
                    }
                    if (!isExit)
                    {
                        ResolutionItem resolution = new ResolutionItem();
                        resolution.Resolution = resInt.ToString();
                        resolution.Title = resInt.ToString() + "P";
                        this.ResolutionItems.Add(resolution);
                    }
                }
            }

            // Defaults to the duration "5" if present, otherwise to the first entry; with
            // durations [10, 5] the index is 1. An empty list leaves curDurationItem null.
            if (this.DurationItems.Count > 0)
            {
                int defaultIndex = 0;
                for (var i = 0; i < this.DurationItems.Count; i++)
                {
                    if (this.DurationItems[i].Duration == "5")
                    {
                        defaultIndex = i;
                        break;
                    }
                }
                this.curDurationItem = DurationItems[defaultIndex];
                this.CB_Duration.SelectedIndex = defaultIndex;
            }
            // Same rule for resolution, with "720" as the preferred default.
            if (this.ResolutionItems.Count > 0)
            {
                int defaultIndex = 0;
                for (var i = 0; i < this.ResolutionItems.Count; i++)
                {
                    if (this.ResolutionItems[i].Resolution == "720")
                    {
                        defaultIndex = i;
                        break;
                    }
                }
                this.curResolutionItem = ResolutionItems[defaultIndex];
                this.CB_Resolution.SelectedIndex = defaultIndex;
            }

            // Called once after both defaults are set, so the button shows a price before any user
            // selection.
            this.UpdateDisplayedPrice();
        }

        public void updateDoGenBtnStatus(bool isGening)
        {
            // isGenerating is updated before the branch so that, when generation ends,
            // UpdateDisplayedPrice is no longer blocked and restores the price label in place of
            // the generating text.
            this.isGenerating = isGening;
            if (isGening)
            {
                this.Btn_DoGen.IsEnabled = false;
                this.Btn_DoGen.Content = LanguageManager.GetString("Cloud_Generating");
            }
            else
            {
                this.Btn_DoGen.IsEnabled = true;
                this.UpdateDisplayedPrice();
            }
        }

        private void Btn_DoGen_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        private void CB_Duration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the choice, forwards it to the video module if one is present, then reprices
            // with the new pair.
            DurationItem durationItem = ((ComboBox)sender).SelectedItem as DurationItem;
            this.curDurationItem = durationItem;
            moreDetail?.C_MD_Img2Video?.setDuration(durationItem);
            this.UpdateDisplayedPrice();
        }

        private void CB_Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResolutionItem resolutionItem = ((ComboBox)sender).SelectedItem as ResolutionItem;
            this.curResolutionItem = resolutionItem;
            moreDetail?.C_MD_Img2Video?.setResolution(resolutionItem);
            this.UpdateDisplayedPrice();
        }

        private void UpdateDisplayedPrice()
        {
            // Skipped while generating so the generating label is not overwritten, and skipped
            // when Btn_DoGen does not exist yet.
            if (this.isGenerating || this.Btn_DoGen == null)
            {
                return;
            }
            // getValue prices the current duration and resolution pair, and the result fills the
            // Edit_Img2Video_RunWithPts string.
            string priceText = APICost.KlingImg2VideoAPI.getValue(this.curDurationItem, this.curResolutionItem);
            this.Btn_DoGen.Content = LanguageManager.GetString("Edit_Img2Video_RunWithPts", priceText);
        }
    }
}
