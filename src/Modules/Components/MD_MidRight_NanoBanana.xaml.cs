/*
 * Manages a resolution picker and a run button for an image panel that works in two modes. In V1
 * mode a single fixed 1K entry is shown and the picker is locked; otherwise 1K, 2K and 4K are
 * offered. The mode comes from SetMode once it has been called, and otherwise from the owner's
 * IsCurrentNanoBananaV1. ApplyModeSettings rebuilds the list only when the mode changes or has not
 * yet been applied. doInit should run before the run button or Trigger_Update_Btn_Run_Status is
 * used, since both use the owner without a null check.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_NanoBanana.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_NanoBanana : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The mode the list was last built for; ApplyModeSettings compares the newly resolved mode
        /// with it to decide whether to rebuild.
        /// </summary>
        private bool isV1Mode;
        /// <summary>
        /// While false, the next ApplyModeSettings builds the list even if the resolved mode equals
        /// isV1Mode's default of false. SetMode clears it to force a rebuild.
        /// </summary>
        private bool hasAppliedMode;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private MoreDetail moreDetail;
        /// <summary>
        /// Null until SetMode is called; after that it overrides the owner's mode for all later
        /// calls.
        /// </summary>
        private bool? forcedMode;
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // The first call builds the list; later doInit calls rebuild it only if the resolved
            // mode has changed.
            ApplyModeSettings();

            if (isFirstInit)
            {
                isFirstInit = false;
            }
            
        }

        private bool isFirstInit = true;

        public MD_MidRight_NanoBanana()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        // 获取选中的分辨率
        public string GetSelectedResolution()
        {
            // 使用ComboBox的SelectedItem直接获取分辨率值
            if (CB_Resolution.SelectedItem != null)
            {
                // Returns the Tag text, such as "2K", rather than the localized label.
                return ((ComboBoxItem)CB_Resolution.SelectedItem).Tag.ToString();
            }
            return "1K"; // 默认值
        }

        public void SetSelectedResolution(string resolution)
        {
            // Blank input returns without touching the mode or the selection.
            if (string.IsNullOrWhiteSpace(resolution))
            {
                return;
            }

            // The mode is re-resolved before matching so the items reflect the current mode. In V1
            // mode a request for "4K" finds no match and leaves the single 1K entry selected.
            ApplyModeSettings();

            foreach (var item in CB_Resolution.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    comboBoxItem.Tag != null &&
                    string.Equals(comboBoxItem.Tag.ToString(), resolution, StringComparison.OrdinalIgnoreCase))
                {
                    CB_Resolution.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }

        // 点击运行按钮
        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        public void triggerHideSaveImgBtn(bool isHide)
        {

        }

        // 当ComboBox下拉框打开时
        private void CB_Resolution_DropDownOpened(object sender, EventArgs e)
        {
            // 设置图片方向
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        // 当ComboBox下拉框关闭时
        private void CB_Resolution_DropDownClosed(object sender, EventArgs e)
        {
            // 设置图片方向
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        // 当ComboBox选择发生变化时
        private void CB_Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_Resolution.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    // After a run the picker is re-enabled only outside V1 mode, so the V1 lock
                    // survives a run.
                    CB_Resolution.IsEnabled = !isV1Mode;
                    moreDetail.isAPIWorking = false;
                }
            });
        }

        public void SetMode(bool isV1ModeValue)
        {
            // A rebuild is forced even when the mode is unchanged, so calling SetMode also resets
            // the selection to 1K.
            forcedMode = isV1ModeValue;
            hasAppliedMode = false;
            ApplyModeSettings();
        }

        private ComboBoxItem CreateResolutionItem(string content, string tag, bool isSelected = false)
        {
            var item = new ComboBoxItem
            {
                Content = content,
                Tag = tag,
                Foreground = Brushes.Black,
                FontSize = 12
            };

            if (isSelected)
            {
                item.IsSelected = true;
            }

            return item;
        }

        private void ApplyModeSettings()
        {
            // forcedMode wins. Without it, a missing owner resolves to false, which is the
            // multi-resolution list.
            bool resolvedMode = forcedMode ?? (moreDetail != null && moreDetail.IsCurrentNanoBananaV1());
            if (!hasAppliedMode || resolvedMode != isV1Mode)
            {
                isV1Mode = resolvedMode;
                hasAppliedMode = true;
                // Rebuilding discards the previous selection, and each branch then reselects index
                // 0.
                CB_Resolution.Items.Clear();
                if (isV1Mode)
                {
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_8pts"), "1K", true));
                    CB_Resolution.SelectedIndex = 0;
                    CB_Resolution.IsEnabled = false;
                    Img_Resolution_Arrow.Visibility = Visibility.Collapsed;
                    CB_Resolution.IsHitTestVisible = false;
                }
                else
                {
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_15pts"), "1K", true));
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_2K_15pts"), "2K"));
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_4K_30pts"), "4K"));
                    CB_Resolution.SelectedIndex = 0;
                    CB_Resolution.IsEnabled = true;
                    CB_Resolution.IsHitTestVisible = true;
                    Img_Resolution_Arrow.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Reads moreDetail when it is set; this branch is reached only after a mode has been
                // applied, which happens from doInit or SetMode. It keeps the combo locked during
                // a run.
                CB_Resolution.IsEnabled = !isV1Mode && (moreDetail == null || !moreDetail.isAPIWorking);
                // Hit-testing is refreshed together with the arrow visibility, so the picker in V1
                // mode stays unclickable and without an arrow.
                CB_Resolution.IsHitTestVisible = !isV1Mode;
                Img_Resolution_Arrow.Visibility = isV1Mode ? Visibility.Collapsed : Visibility.Visible;
            }
        }

    }
}
