using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The default top panel: picks the input image of the tools that have no top panel of their
    /// own and hands it to the module.
    /// </summary>
    public partial class MD_Top_Default : UserControl
    {
        private MoreDetail moreDetail;

        public MD_Top_Default()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The shared input is shown again; the module already holds it, so it is not handed on.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            if (File.Exists(MoreDetail.from_selected_upfile))
            {
                showPreview(MoreDetail.from_selected_upfile);
            }
        }

        /// <summary>
        /// Makes the given image (for example a result) the module's new input.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            SysUtils.RunOnMain(() =>
            {
                showPreview(img_file);
                moreDetail?.showUploadPreview(img_file);
            });
        }

        private void showPreview(string img_file)
        {
            Img_UploadPreview.Source = ImageUtils.getImageSource(img_file);
            Img_UploadPreview.Visibility = Visibility.Visible;
            SP_Select.Visibility = Visibility.Hidden;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    renGenToTop(filename);
                }
            });
        }

        private void Btn_Paste_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imgPath = SysUtils.PasteImage();
            if (imgPath != null && File.Exists(imgPath))
            {
                renGenToTop(imgPath);
            }
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                renGenToTop(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
            }
        }
    }
}
