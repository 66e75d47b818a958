/*
 * Bottom bar for the image-to-description module with a generate button and a copy button, both
 * forwarding to moreDetail.C_Img2Desc; doInit binds the MoreDetail once and ignores later calls.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Img2Desc.xaml 逻辑交互
    /// </summary>
    public partial class MD_MidRight_Img2Desc : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;

        public void doInit(MoreDetail moreDetail)
        {
            if (!this.isFirstInit)
            {
                return;
            }
            this.moreDetail = moreDetail;
            isFirstInit = false;
        }

        #region 辅助功能
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private bool isFirstInit = true;

        public MD_MidRight_Img2Desc()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void Btn_Generate_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The selected upload is read from the static MoreDetail.from_selected_upfile and
            // passed in before generating, so the description uses the current selection; if
            // moreDetail or C_Img2Desc is null, both calls are skipped.
            moreDetail?.C_Img2Desc?.SetInputImage(MoreDetail.from_selected_upfile);
            moreDetail?.C_Img2Desc?.GenerateExternally();
        }

        private void Btn_Copy_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.C_Img2Desc?.CopyResult();
        }
    }
}
