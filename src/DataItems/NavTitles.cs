using System.ComponentModel;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// Titles of the main window's tabs and pages, in the current language. The main window maps
    /// each title to its module.
    /// </summary>
    public class NavTitles : INotifyPropertyChanged
    {
        public static string T_ExeNavs => LanguageManager.GetString("Nav_ExeNavs");
        public static string T_WindowRender => LanguageManager.GetString("Nav_WindowRender");
        public static string T_SaveImages => LanguageManager.GetString("Nav_SaveImages");
        public static string T_Img2Desc => LanguageManager.GetString("Nav_Img2Desc");
        public static string T_MoreDetail => LanguageManager.GetString("Nav_MoreDetail");
        public static string T_SkillsShell => LanguageManager.GetString("Nav_SkillsShell");
        public static string T_ThreeDModel => LanguageManager.GetString("Nav_ThreeDModel");
        public static string T_AIAssist => LanguageManager.GetString("Nav_AIAssist");
        public static string T_SetCenter => LanguageManager.GetString("Nav_SetCenter");
        public static string T_UserCenter => LanguageManager.GetString("Nav_UserCenter");
        public static string T_MatLibs => LanguageManager.GetString("Nav_MatLibs");

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the bindings that every title may have changed with the language.
        /// </summary>
        public void RefreshAllTitles()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }
}
