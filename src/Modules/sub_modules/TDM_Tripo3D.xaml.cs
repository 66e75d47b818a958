namespace AIDesktopTools.Modules.sub_modules
{
    /// <summary>
    /// Shows and saves the Tripo3D models kept in the history; the shell starts no new jobs of
    /// this kind.
    /// </summary>
    public partial class TDM_Tripo3D : SubModuleBase
    {
        public TDM_Tripo3D(ThreeDModel threeDModel)
        {
            parentWindow = threeDModel;
            InitializeComponent();
        }
    }
}
