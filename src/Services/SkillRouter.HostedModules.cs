/*
 * Resolves an action through GetRoute to a module name and target, has MainWindow get or create
 * that legacy module and host it in the skills shell, then switches the module to the target. The
 * other methods send each shell button (run, copy, download, save, compare, full screen, cancel)
 * to the hosted module's own method by testing its runtime type. A module type with no matching
 * case, or a null module, gives false.
 */
using System;
using System.Windows.Controls;
using AIDesktopTools.Modules;

namespace AIDesktopTools.Services
{
    public static partial class SkillRouter
    {
        /// <summary>
        /// Puts the action's module into the skills shell first (so it knows it is hosted), then
        /// switches it to the action.
        /// </summary>
        public static bool ConfigureInHost(MainWindow mainWindow, string action)
        {
            var route = GetRoute(action);
            // A null or empty action and any action missing from Routes both give a null Module,
            // so nothing is hosted.
            if (mainWindow == null || route.Module == null)
                return false;

            switch (route.Module)
            {
                case "WindowRender":
                    var windowRender = mainWindow.GetOrCreateWindowRender();
                    mainWindow.HostLegacyModuleInSkills(windowRender);
                    // Targets are compared case-sensitively against the literals in the Routes
                    // table.
                    if (route.Target == "windowcap")
                        windowRender.ShowWindowCapture();
                    else if (route.Target == "text2image")
                        windowRender.ShowTextToImage();
                    else if (route.Target == "architecture")
                    {
                        // All three Arch actions share the "architecture" target, so the action
                        // itself picks the example, e.g. "ArchAerialRender".
                        windowRender.ShowAICloudRenderArch(true);
                        windowRender.SetCloudExampleArchSafe(action);
                    }
                    else
                    {
                        // Any other target is an interior toolset example, e.g. "MaoPi" routes to
                        // CloudExampleMaps.MaoPi and that value is set here.
                        windowRender.ShowAICloudRender(true);
                        windowRender.SetCloudExampleSafe(route.Target);
                    }
                    return true;
                case "MoreDetail":
                    var moreDetail = mainWindow.GetOrCreateMoreDetail();
                    mainWindow.HostLegacyModuleInSkills(moreDetail);
                    // A target such as "MD_Top_InteriorStyleTransfer" opens a top panel; others,
                    // such as "RemoveBgAPI", select a server api.
                    if (route.Target.StartsWith("MD_Top_", StringComparison.Ordinal))
                        moreDetail.switchMoreDetailServerByTop(route.Target);
                    else
                        moreDetail.switchMoreDetailServer(route.Target);
                    return true;
                // Any module name besides the two above, including "Img2Desc", hosts Img2Desc; its
                // empty target is not used.
                default:
                    mainWindow.HostLegacyModuleInSkills(mainWindow.GetOrCreateImg2Desc());
                    return true;
            }
        }

        public static bool RunHostedModule(UserControl module)
        {
            switch (module)
            {
                // Img2Desc runs through GenerateExternally rather than a doRun method.
                case WindowRender windowRender: windowRender.doRun(); return true;
                case MoreDetail moreDetail: moreDetail.doRun(); return true;
                case Img2Desc img2Desc: img2Desc.GenerateExternally(); return true;
            }
            return false;
        }

        public static bool CopyHostedModule(UserControl module)
        {
            switch (module)
            {
                case WindowRender windowRender: windowRender.copyPreviewImageToClipboard(); return true;
                case MoreDetail moreDetail: moreDetail.copyGeneratedImageToClipboard(); return true;
                case Img2Desc img2Desc: img2Desc.CopyResult(); return true;
            }
            return false;
        }

        /// <summary>
        /// Img2Desc has no download case, so it returns false here.
        /// </summary>
        public static bool DownloadHostedModule(UserControl module)
        {
            switch (module)
            {
                case WindowRender windowRender: windowRender.downloadImageAs(); return true;
                case MoreDetail moreDetail: moreDetail.downloadImageAs(); return true;
            }
            return false;
        }

        /// <summary>
        /// Only WindowRender and MoreDetail can save; Img2Desc gives false.
        /// </summary>
        public static bool SaveHostedModule(UserControl module)
        {
            switch (module)
            {
                case WindowRender windowRender: windowRender.doSaveImage(); return true;
                case MoreDetail moreDetail: moreDetail.doSaveImage(); return true;
            }
            return false;
        }

        public static bool ToggleCompareHostedModule(UserControl module)
        {
            switch (module)
            {
                // The module's own result is returned, so false can also come from a module that
                // refused the toggle.
                case WindowRender windowRender: return windowRender.ToggleHostedCompareMode();
                case MoreDetail moreDetail: return moreDetail.toggleCompareMode();
            }
            return false;
        }

        public static bool IsCompareHostedModuleActive(UserControl module)
        {
            switch (module)
            {
                // WindowRender reports compare state through a property, MoreDetail through a
                // method.
                case WindowRender windowRender: return windowRender.IsCompareModeActive;
                case MoreDetail moreDetail: return moreDetail.isCompareModeActive();
            }
            return false;
        }

        public static bool SetFullScreenHostedModule(UserControl module, bool isFullScreen)
        {
            switch (module)
            {
                case WindowRender windowRender:
                    // The flag picks enter or exit; either way a handled module returns true.
                    if (isFullScreen) windowRender.enterFullScreen(); else windowRender.exitFullScreen();
                    return true;
                case MoreDetail moreDetail:
                    if (isFullScreen) moreDetail.enterFullScreen(); else moreDetail.exitFullScreen();
                    return true;
            }
            return false;
        }

        public static bool CancelHostedModule(UserControl module)
        {
            switch (module)
            {
                // Each of the three module types has its own cancel method.
                case WindowRender windowRender: windowRender.CancelCurrentSkillTask(); return true;
                case MoreDetail moreDetail: moreDetail.cancelCurrentTask(); return true;
                case Img2Desc img2Desc: img2Desc.CancelGeneration(); return true;
            }
            return false;
        }
    }
}
