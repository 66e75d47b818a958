namespace AIDesktopTools.Modules.sub_modules
{
    public class SubModuleBase { }

    public class TDM_Tripo3d : SubModuleBase
    {
        /// <summary>
        /// Holds the window passed at construction.
        /// </summary>
        private ThreeDModel parentWindow;

        public TDM_Tripo3d(ThreeDModel threeDModel)
        {
            parentWindow = threeDModel;
        }
    }
}
