using System.Windows.Controls;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The default top panel with a prompt beside the input image.
    /// </summary>
    public partial class MD_Top_Default_Prompt : UserControl
    {
        public MD_Top_Default_Prompt()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            C_Upload.doInit(moreDetail);
        }

        public void renGenToTop(string img_file)
        {
            C_Upload.renGenToTop(img_file);
        }
    }
}
