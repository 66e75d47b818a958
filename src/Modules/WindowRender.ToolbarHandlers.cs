/*
 * Drives the render module's toolbar and preview area: which preview layer is visible, which
 * left-side parameter component is shown, what the Run button submits, manual versus continuous
 * run mode, full-screen entry and exit, copying and saving the result, and the model selector
 * popup. loadComponent creates each parameter component once and caches it by type name in
 * components and components_cc; OnComponentChanged then calls that component's doInit. doRun
 * chooses a path in a fixed order: text-to-image first, then window capture through the cloud or a
 * connected local ComfyUI, then the two cloud service panels, and finally the SD web UI submit
 * queue. Pending skill render-engine and collage settings are pushed into the cloud panels both
 * when those panels are created and each time they are reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules.Components;
using Newtonsoft.Json;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using System.Windows.Media.Animation;
using System.Text;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml 的交互逻辑
    /// </summary>
    public partial class WindowRender : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Hides all three preview layers, then makes visible again only the layers whose Name
        /// matches an element in buts. Matching is by Name, so elements with any other name are
        /// ignored. A null array leaves every layer hidden; so does an empty one.
        /// </summary>
        private void HideAllPreviewWindow(FrameworkElement[] buts = null)
        {
            Img_CapImgPreview.Visibility = Visibility.Hidden;
            G_DefCapLayout.Visibility = Visibility.Hidden;
            G_Processing.Visibility = Visibility.Hidden;

            // Compare mode is switched off and its after-image is dropped on every call, even when
            // Img_CapImgPreview is one of the layers being shown again.
            DisableCompareMode();
            CompareAfterImage = null;

            if (buts == null)
                return;

            foreach (FrameworkElement but in buts)
            {
                if (but.Name.Equals(nameof(Img_CapImgPreview)))
                {
                    Img_CapImgPreview.Visibility = Visibility.Visible;
                    EnsurePreviewImageVisible();
                }
                else if (but.Name.Equals(nameof(G_DefCapLayout)))
                {
                    G_DefCapLayout.Visibility = Visibility.Visible;
                }
                else if (but.Name.Equals(nameof(G_Processing)))
                {
                    G_Processing.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Handled stops parent elements from also reacting to the click. Nothing else happens
        /// while isNeedOpenConnectPanel reports true for WR_MainPanel; otherwise the main panel is
        /// loaded, the side column is toggled and the panel switches its windows.
        /// </summary>
        private void G_CapScr_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (isNeedOpenConnectPanel(nameof(WR_MainPanel)))
                return;

            loadComponent(nameof(WR_MainPanel));
            toggleColWindowStatus();
            C_WR_MainPanel.switchWindows();
        }

        /// <summary>
        /// Setting RB_Model_WindowCap.IsChecked below raises RB_Model_WindowCap_Checked, which
        /// calls this method again; the isShowingWindowCapture flag makes that nested call return
        /// at once. The flag is reset at the end.
        /// </summary>
        public void ShowWindowCapture()
        {
            if (isShowingWindowCapture)
            {
                return;
            }

            isShowingWindowCapture = true;
            selectedModelType = "windowcap";
            updateModelSelectorLabel(LanguageManager.GetString("Render_WindowCapRender"), false);
            if (RB_Model_WindowCap != null && !RB_Model_WindowCap.IsChecked.GetValueOrDefault())
            {
                RB_Model_WindowCap.IsChecked = true;
            }

            isParamOpened = true;
            WR_MainPanel panel;
            // When hosted in skills, the panel is a separate instance owned by this control and is
            // not stored in the components dictionary. Outside that host, the shared
            // C_WR_MainPanel comes from loadComponent.
            if (isHostedInSkills)
            {
                panel = GetOrCreateHostedWindowCaptureParameterPanel();
                // It becomes the current component, so Run no longer goes to an earlier cloud panel.
                CurrentComponent = panel;
            }
            else
            {
                loadComponent(nameof(WR_MainPanel));
                panel = C_WR_MainPanel;
            }

            // The hosted case only marks the side column closed. Otherwise the column is toggled
            // only when it is not already visible, so calling this twice does not close it again.
            if (isHostedInSkills)
            {
                isColWindowOpen = false;
            }
            else if (!mainWindow.IsColWindowVisible())
            {
                toggleColWindowStatus();
            }

            panel?.switchWindows();
            isShowingWindowCapture = false;
        }

        /// <summary>
        /// Returns the window-capture parameter panel for embedding elsewhere. The hosted case
        /// returns the single hosted instance; otherwise loadComponent makes C_WR_MainPanel the
        /// current component before it is returned.
        /// </summary>
        public UserControl GetWindowCaptureParameterPanel()
        {
            if (isHostedInSkills)
            {
                return GetOrCreateHostedWindowCaptureParameterPanel();
            }

            loadComponent(nameof(WR_MainPanel));
            C_WR_MainPanel?.switchWindows();
            return C_WR_MainPanel;
        }

        /// <summary>
        /// Creates the hosted panel on first use and calls doInit(this) only then. switchWindows
        /// and ApplySkillsHostAppearance run on every call, so a reused panel is refreshed each
        /// time it is fetched.
        /// </summary>
        private WR_MainPanel GetOrCreateHostedWindowCaptureParameterPanel()
        {
            if (hostedWindowCaptureParameterPanel == null)
            {
                hostedWindowCaptureParameterPanel = new WR_MainPanel();
                hostedWindowCaptureParameterPanel.doInit(this);
            }

            hostedWindowCaptureParameterPanel.switchWindows();
            hostedWindowCaptureParameterPanel.ApplySkillsHostAppearance();
            return hostedWindowCaptureParameterPanel;
        }

        /// <summary>
        /// Stops if either cloud panel still needs its connection panel. Otherwise it loads
        /// whichever name curSelectedCloudService holds. If that name is null or empty,
        /// loadComponent does nothing, but the side column is still toggled.
        /// </summary>
        private void G_CloudModeSet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (isNeedOpenConnectPanel(nameof(WR_CloudService)) || isNeedOpenConnectPanel(nameof(WR_CloudService_Arch)))
                return;

            loadComponent(curSelectedCloudService);
            toggleColWindowStatus();
        }

        /// <summary>
        /// Single-element form: wraps the element in a one-item array. Null maps to a null array,
        /// so every layer stays hidden.
        /// </summary>
        private void HideAllPreviewWindow(FrameworkElement but = null)
        {
            HideAllPreviewWindow(but == null ? null : new FrameworkElement[] { but });
        }

        /// <summary>
        /// Does nothing for a null or empty name. A cached component is reused: it becomes current,
        /// pending skill settings are applied to it again, its components_cc entry is shown, and
        /// the method returns early without calling OnComponentChanged. As a result, doInit only
        /// runs right after a component is created. For each known type name the creation path
        /// builds the component, stores it in components and in its typed C_ field, makes it
        /// current, shows it, and records it as LastCCModule and in components_cc. An unknown name
        /// creates nothing but still reaches OnComponentChanged, which then acts on whatever
        /// CurrentComponent already was.
        /// </summary>
        public void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
                return;

            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                
                // 如果是云端服务模块且有待处理的引擎设置，立即应用
                if (hasPendingSkillRenderEngine && CurrentComponent is WR_CloudService)
                {
                    C_WR_CloudService?.ApplySkillRenderEngine(pendingSkillRenderEngine);
                }
                else if (hasPendingSkillRenderEngine && CurrentComponent is WR_CloudService_Arch)
                {
                    C_WR_CloudService_Arch?.ApplySkillRenderEngine(pendingSkillRenderEngine);
                }
                
                // 对于云端服务模块，如果有待处理的拼贴效果类型设置，立即应用
                if (hasPendingSkillCollageRenderType && CurrentComponent is WR_CloudService)
                {
                    C_WR_CloudService?.ApplySkillCollageRenderType(pendingSkillCollageRenderType);
                }
                
                // components_cc[componentName] is the same object that was stored in components
                // when the component was created.
                ShowRenderLeft(components_cc[componentName]);
                return;
            }
            else
            {
                if (componentName.Equals(typeof(WR_MainPanel).Name))
                {
                    WR_MainPanel com = new WR_MainPanel();
                    components[componentName] = com;
                    C_WR_MainPanel = com;
                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(WR_APISD3).Name))
                {
                    WR_APISD3 com = new WR_APISD3();
                    components[componentName] = com;
                    C_WR_APISD3 = com;
                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(WR_Windows).Name))
                {
                    WR_Windows com = new WR_Windows();
                    components[componentName] = com;
                    C_WR_Windows = com;
                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(BootSDWebUI).Name))
                {
                    BootSDWebUI com = new BootSDWebUI();
                    components[componentName] = com;
                    C_BootSDWebUI = com;
                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(WR_CloudService).Name))
                {
                    WR_CloudService com = new WR_CloudService();
                    components[componentName] = com;
                    C_WR_CloudService = com;
                    
                    // 如果有待处理的引擎设置，立即应用
                    if (hasPendingSkillRenderEngine)
                    {
                        C_WR_CloudService.ApplySkillRenderEngine(pendingSkillRenderEngine);
                    }
                    
                    // 如果有待处理的拼贴效果类型设置，立即应用
                    if (hasPendingSkillCollageRenderType)
                    {
                        C_WR_CloudService.ApplySkillCollageRenderType(pendingSkillCollageRenderType);
                    }

                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(WR_CloudService_Arch).Name))
                {
                    WR_CloudService_Arch com = new WR_CloudService_Arch();
                    components[componentName] = com;
                    C_WR_CloudService_Arch = com;
                    
                    // 如果有待处理的引擎设置，立即应用
                    if (hasPendingSkillRenderEngine)
                    {
                        C_WR_CloudService_Arch.ApplySkillRenderEngine(pendingSkillRenderEngine);
                    }

                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
                else if (componentName.Equals(typeof(WR_AILocalRender_Selector).Name))
                {
                    WR_AILocalRender_Selector com = new WR_AILocalRender_Selector();
                    components[componentName] = com;
                    C_WR_AILocalRender_Selector = com;
                    CurrentComponent = com;
                    ShowRenderLeft(CurrentComponent);
                    LastCCModule = CurrentComponent;
                    components_cc[componentName] = LastCCModule;
                }
            }

            OnComponentChanged();
        }

        /// <summary>
        /// Does nothing while component_init_idx is 0. Otherwise it calls doInit on the current
        /// component according to its runtime type. Every type receives this control except
        /// BootSDWebUI, which is initialised with mainWindow.
        /// </summary>
        private void OnComponentChanged()
        {
            if (0 == component_init_idx)
                return;

            if (CurrentComponent is WR_MainPanel)
            {
                ((WR_MainPanel)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_APISD3)
            {
                ((WR_APISD3)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_Windows)
            {
                ((WR_Windows)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is BootSDWebUI)
            {
                ((BootSDWebUI)CurrentComponent).doInit(mainWindow);
            }
            else if (CurrentComponent is WR_CloudService)
            {
                ((WR_CloudService)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_CloudService_Arch)
            {
                ((WR_CloudService_Arch)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_AILocalRender_Selector)
            {
                ((WR_AILocalRender_Selector)CurrentComponent).doInit(this);
            }
        }

        /// <summary>
        /// Same check as replaceGenModelIfEnable, with the matched title thrown away.
        /// </summary>
        public bool isEnableExtModel(string action = null)
        {
            string title = "";

            return replaceGenModelIfEnable(ref title, action);
        }

        /// <summary>
        /// Returns true only when the pre-config combo's selected item has type "action" and a
        /// title equal to the requested action. When action is null or empty, the default is
        /// "API-SD3". For example, with no action given and a selected item {type "action", title
        /// "API-SD3"}, title becomes "API-SD3" and the result is true. With no selection, the
        /// result is false and title is left unchanged.
        /// </summary>
        public bool replaceGenModelIfEnable(ref string title, string action = null)
        {
            string[] actions;
            if (!string.IsNullOrEmpty(action))
                actions = new string[] { action };
            else
                actions = new string[] { "API-SD3" };

            foreach (string i in actions)
            {
                var sel_md = (PreConfigData)CB_PreConfigs.SelectedItem;
                if (null != sel_md && 
                    sel_md.type.Equals("action") && 
                    sel_md.title.Equals(i))
                {
                    title = sel_md.title;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The Run button's content area goes straight to doRun.
        /// </summary>
        private void Btn_Run_Content_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doRun();
        }

        /// <summary>
        /// Text-to-image mode takes priority. Otherwise the capture module decides the target: the
        /// cloud API if it is set, else local ComfyUI if it is connected. Either way, this only
        /// happens while the current component is not one of the two cloud service panels. If no
        /// case matches, nothing is submitted.
        /// </summary>
        public void triggerWindowRenderGenerate()
        {
            if (IsText2ImageMode())
            {
                SubmitText2ImageTask();
                return;
            }

            if (C_WR_Windows != null && C_WR_Windows.isCloudAPI && !(CurrentComponent is WR_CloudService) && !(CurrentComponent is WR_CloudService_Arch))
            {
                SubmitCloudWindowRenderTask();
                return;
            }
            else if(C_WR_Windows != null && !C_WR_Windows.isCloudAPI && C_WR_Windows.isLocalConnected && !(CurrentComponent is WR_CloudService) && !(CurrentComponent is WR_CloudService_Arch))
            {
                SubmitLocalComfyUITask();
                return;
            }
        }

        /// <summary>
        /// Order matters here. Text-to-image is checked first, then window capture, then the cloud
        /// panels, then the connection check, and last the SD web UI queue. Each branch that
        /// handles the run returns at once.
        /// </summary>
        public void doRun()
        {
            if (IsText2ImageMode())
            {
                SubmitText2ImageTask();
                return;
            }

            // The window-capture skill renders the capture as the capture panel chooses: in the
            // cloud, or on the user's connected ComfyUI; else the SD web UI's path below runs.
            if (selectedModelType == "windowcap" && C_WR_Windows != null && (C_WR_Windows.isCloudAPI || C_WR_Windows.isLocalConnected))
            {
                triggerWindowRenderGenerate();
                return;
            }

            // 检查是否是WR_CloudService或WR_CloudService_Arch，如果是则触发其doGen方法
            if (CurrentComponent is WR_CloudService)
            {
                // When hosted, an existing cropped capture file is passed to the cloud panel as
                // its input before doGen. A missing file is skipped, and the panel generates with
                // whatever input it already has.
                if (isHostedInSkills && !string.IsNullOrEmpty(cropImageFile) && File.Exists(cropImageFile))
                {
                    C_WR_CloudService?.ApplySkillInputImage(cropImageFile, false);
                }

                C_WR_CloudService?.doGen(null);
                return;
            }
            else if (CurrentComponent is WR_CloudService_Arch)
            {
                if (isHostedInSkills && !string.IsNullOrEmpty(cropImageFile) && File.Exists(cropImageFile))
                {
                    C_WR_CloudService_Arch?.ApplySkillInputImage(cropImageFile, false);
                }

                C_WR_CloudService_Arch?.doGen(null);
                return;
            }

            // While the API-SD3 action pre-config is selected, the connection panel check is
            // skipped.
            if (!isEnableExtModel() &&
                isNeedOpenConnectPanel())
            {
                return;
            }

            // In continuous mode, and while a submission is already running, the request is only
            // queued. Otherwise submitQueueWorking is set before the direct submit, so runs
            // arriving meanwhile are queued.
            if (auto_render)
            {
                enqueueNew();
                return;
            }

            if (submitQueueWorking)
            {
                enqueueNew();
                return;
            }
            
            submitQueueWorking = true;
            submitPreview(cropImageFile);
            // The crop is cleared after it is submitted, so the next direct run passes null unless
            // a new crop has been set.
            cropImageFile = null;
        }

        /// <summary>
        /// Checks the box whose Name equals runModeName and unchecks the other one. A name matching
        /// neither box unchecks both.
        /// </summary>
        private void switchRunModeIcon(string runModeName)
        {
            CB_RunModeManual.IsChecked = runModeName.Equals(CB_RunModeManual.Name);
            CB_RunModeAuto.IsChecked = runModeName.Equals(CB_RunModeAuto.Name);
        }

        /// <summary>
        /// The button has three states, in this order of precedence: capture-module auto-run
        /// (orange, "AutoRun"), continuous render (red, "Rendering"), and idle (SCB_17, "Run").
        /// Labels are English only for en-US and Chinese otherwise.
        /// </summary>
        public void updateBtnRunStyle()
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            if (C_WR_Windows?.IsAutoRunEnabled == true)
            {
                var orangeBrush = ThemeUtils.getSolidColorBrush("SCB_Orange");
                TBL_Run_Content.Background = orangeBrush;
                TBL_Run_Content.Foreground = Brushes.White;
                TBL_Run_Content.Text = isEnglish ? "AutoRun" : "自动运行";
                B_RunBorderBg.Background = orangeBrush;
            }
            else if (auto_render)
            {
                TBL_Run_Content.Background = Brushes.Red;
                TBL_Run_Content.Foreground = Brushes.White;
                TBL_Run_Content.Text = isEnglish ? "Rendering" : "渲染中";
            }
            else
            {
                TBL_Run_Content.Background = ThemeUtils.getSolidColorBrush("SCB_17");
                TBL_Run_Content.Foreground = Brushes.White;
                TBL_Run_Content.Text = isEnglish ? "Run" : "运行";
            }

            // In the auto-run state the border brush was already set to orange above. Here it
            // follows auto_render instead: SCB_Red while rendering continuously, SCB_17 when idle.
            if (C_WR_Windows?.IsAutoRunEnabled != true)
            {
                B_RunBorderBg.Background = ThemeUtils.getSolidColorBrush(auto_render ? "SCB_Red" : "SCB_17");
            }
        }

        /// <summary>
        /// Swaps the pre-config arrow icon to the variant GetArrowImageDownUp(true) returns when
        /// the dropdown opens.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            Img_PreConfigs_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void toggleRunModeMenu()
        {
            isShowRunModeMenu = !isShowRunModeMenu;
            B_RunModeMenu.Visibility = isShowRunModeMenu ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Manual mode stops the periodic submit timer. Requests already queued are not touched
        /// here.
        /// </summary>
        private void CB_RunModeManual_Checked(object sender, RoutedEventArgs e)
        {
            switchRunModeIcon(CB_RunModeManual.Name);

            auto_render = false;
            submitTimer?.Stop();
            updateBtnRunStyle();
        }

        /// <summary>
        /// The capture module's own auto-run is switched off first, looked up directly or through
        /// the main panel. updateBtnRunStyle ranks auto-run above continuous render, so leaving it
        /// on would hide the red continuous state.
        /// </summary>
        private void CB_RunModeAuto_Checked(object sender, RoutedEventArgs e)
        {
            var windowsModule = C_WR_Windows ?? C_WR_MainPanel?.C_WR_Windows;
            windowsModule?.disableAutoRun();
            switchRunModeIcon(CB_RunModeAuto.Name);

            auto_render = true;
            startSubmitTimer();
            updateBtnRunStyle();
        }

        /// <summary>
        /// Does nothing in manual mode. Checking CB_RunModeManual raises its Checked handler, which
        /// updates the checkboxes and the button style.
        /// </summary>
        public void disableContinuousMode()
        {
            if (!auto_render)
                return;

            auto_render = false;
            submitTimer?.Stop();

            if (CB_RunModeManual != null)
                CB_RunModeManual.IsChecked = true;
        }

        /// <summary>
        /// Manual mode is selected at load. The combo's dropdown popup is placed above the box. The
        /// width and default prompts are captured here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CB_RunModeManual.IsChecked = true;

            // make the Popup upwards
            var popup = ElementController.FindChild<Popup>(CB_PreConfigs);
            if (popup != null)
            {
                popup.Placement = PlacementMode.Top;
            }

            PreviewWidth = ActualWidth;
            defaultNegPrompt = TB_NegText.Text;
            defaultPosPrompt = LanguageManager.GetString("Render_PromptPlaceholder");

            // If the lookup returns blank text or the key itself, the key is treated as having no
            // translation, and the default positive prompt becomes empty.
            if (string.IsNullOrWhiteSpace(defaultPosPrompt) ||
                defaultPosPrompt.Equals("Render_PromptPlaceholder", StringComparison.Ordinal))
            {
                defaultPosPrompt = string.Empty;
            }

            this.PreviewMouseDown += UserControl_PreviewMouseDown;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            submitTimer?.Stop();
            sdWebUITimer?.Stop();
            isSubmitWorkerExit = true;
            isSDWebUIQueryWorkerExit = true;
        }

        /// <summary>
        /// Closes the open model selector popup when the mouse is pressed anywhere outside both the
        /// selector and the menu border. The border test uses the click position relative to the
        /// menu. For example, (-3, 10) lies outside, while (20, 10) lies inside a menu that is 100
        /// wide and 50 tall.
        /// </summary>
        private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                DependencyObject originalSource = e.OriginalSource as DependencyObject;
                if (IsDescendantOf(originalSource, G_ModelSelector))
                {
                    return;
                }
                
                if (B_ModelSelectorMenu != null && B_ModelSelectorMenu.IsVisible)
                {
                    Point popupPoint = e.GetPosition(B_ModelSelectorMenu);
                    if (popupPoint.X >= 0 && popupPoint.Y >= 0 && 
                        popupPoint.X <= B_ModelSelectorMenu.ActualWidth && 
                        popupPoint.Y <= B_ModelSelectorMenu.ActualHeight)
                    {
                        return;
                    }
                }
                
                hideModelSelectorMenu();
            }
        }
        
        /// <summary>
        /// Walks up the visual tree from element. It returns true when element is parent or any of
        /// its ancestors is parent, and false for a null argument or once the root is passed.
        /// </summary>
        private bool IsDescendantOf(DependencyObject element, DependencyObject parent)
        {
            if (element == null || parent == null) return false;
            if (element == parent) return true;
            
            DependencyObject current = element;
            while (current != null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current == parent) return true;
            }
            return false;
        }

        private void Img_PreConfigs_Arrow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CB_PreConfigs.IsDropDownOpen = !CB_PreConfigs.IsDropDownOpen;
        }

        /// <summary>
        /// True only when the main window has an SD web UI server object and that server reports
        /// being connected.
        /// </summary>
        private bool chkServerConnect()
        {
            if (mainWindow.sdWebUIServer != null && mainWindow.sdWebUIServer.isConnected)
                return true;

            return false;
        }

        /// <summary>
        /// Same gate as the capture tile, but the main panel's windows are not switched.
        /// </summary>
        private void G_ShowPreConfigs_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isNeedOpenConnectPanel(nameof(WR_MainPanel)))
                return;

            loadComponent(nameof(WR_MainPanel));
            toggleColWindowStatus();
        }

        private void B_ShowPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleCapPreviewWindow(true, false);
        }

        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            downloadImageAs();
        }

        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            copyPreviewImageToClipboard();
        }

        public void downloadImageAs()
        {
            doSaveImage(true, null, true);
        }

        /// <summary>
        /// Existence of previewImgPath on disk is only the gate. What gets copied is the bitmap
        /// currently shown in Img_CapImgPreview. A conversion or clipboard exception is caught and
        /// shown as an error message.
        /// </summary>
        public void copyPreviewImageToClipboard()
        {
            if (string.IsNullOrEmpty(previewImgPath) || !File.Exists(previewImgPath))
            {
                MessageBoxUtils.UCError(
                    LanguageManager.CurrentLanguage == "en-US" 
                        ? "Please generate an image first before copying" 
                        : "请先生成图片后再复制", 
                    this);
                return;
            }

            try
            {
                var bitmap = ImageUtils.ImageControlSourceToBitmap(Img_CapImgPreview);
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                if (SysUtils.TrySetImageToClipboard(ImageUtils.Bitmap2BitmapSource(bitmap)))
                {
                    MessageBoxUtils.UCSuccess(
                        isEnglish ? "Image copied to clipboard" : "图像已复制到剪贴板",
                        this);
                }
                else
                {
                    MessageBoxUtils.UCError(
                        isEnglish ? "Failed to copy image, please retry" : "复制图片失败，请重试",
                        this);
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError(
                    (LanguageManager.CurrentLanguage == "en-US" ? "Failed to copy image: " : "复制图片失败: ") + ex.Message, 
                    this);
            }
        }

        private void B_ComparePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToggleCompareMode();
        }

        /// <summary>
        /// Raises HostedInputClearRequested for any subscriber. Handled stops the click from
        /// bubbling further.
        /// </summary>
        private void B_HostedInputDelete_Click(object sender, RoutedEventArgs e)
        {
            HostedInputClearRequested?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// isParamOpened is set before the local render selector is loaded and the side column is
        /// toggled.
        /// </summary>
        private void G_AILocalRender_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isParamOpened = true;
            loadComponent(nameof(WR_AILocalRender_Selector));
            toggleColWindowStatus();
        }

        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleFullScreen();
        }

        /// <summary>
        /// Does nothing without a main window. Otherwise the main window's full-screen flag decides
        /// which way to toggle.
        /// </summary>
        public void toggleFullScreen()
        {
            if (mainWindow == null)
                return;

            if (!mainWindow.isEnterFullScreen)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }

        /// <summary>
        /// Collapses rows 1 and 2 of MainContent to zero height and marks the side column closed.
        /// Wheel zoom is enabled only in full screen.
        /// </summary>
        public void enterFullScreen()
        {
            MainContent.RowDefinitions[1].Height = new GridLength(0);
            MainContent.RowDefinitions[2].Height = new GridLength(0);
            isColWindowOpen = false;
            mainWindow.moduleEnterFullScreen();
            Img_CapImgPreview.IsWheelZoomEnabled = true;
        }

        public void exitFullScreen()
        {
            // Row heights are restored by host mode. Row 1 is 0 when hosted and 210 otherwise. Row
            // 2 is 0 only when hosted without legacy chrome, and 40 otherwise.
            MainContent.RowDefinitions[1].Height = isHostedInSkills ? new GridLength(0) : new GridLength(210);
            MainContent.RowDefinitions[2].Height = isHostedInSkills && !useHostedLegacyChrome ? new GridLength(0) : new GridLength(40);
            mainWindow.moduleExitFullScreen();
            UpdateHostedChromeVisibility();
            // Zoom is reset immediately, then again at Loaded priority once the restored layout
            // has been measured and arranged.
            Img_CapImgPreview.ResetZoom();
            Img_CapImgPreview.IsWheelZoomEnabled = false;

            // Ensure layout and rendering are fully complete
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Img_CapImgPreview.ResetZoom();

            }), DispatcherPriority.Loaded);

            RestoreCloudPreviewLayoutAfterFullScreen();
            
            ScheduleComparePresentationRefresh();

            // enterFullScreen cleared isColWindowOpen, so leaving full screen reopens the
            // parameter panel. In text-to-image mode its detail is shown first.
            if (!isColWindowOpen)
            {
                if (IsText2ImageMode())
                {
                    ShowText2ImageDetail();
                }

                isColWindowOpen = true;
                mainWindow.openParamPanel(true, true);
            }

            if (isHostedInSkills)
            {
                mainWindow?.M_SkillsShell?.RestoreHostedPresentationAfterFullScreenExit(this);
            }
        }

        /// <summary>
        /// Keeps PreviewWidth equal to the control's width. A compare refresh that is still pending
        /// is rescheduled against the new size.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PreviewWidth = e.NewSize.Width;
            if (isCompareMode && comparePresentationRefreshPending)
            {
                ScheduleComparePresentationRefresh();
            }
        }

        /// <summary>
        /// Handled keeps the click from bubbling, so toggling the menu here is the only effect of
        /// the click.
        /// </summary>
        private void G_ModelSelector_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleModelSelectorMenu();
            e.Handled = true;
        }

        private void G_ModelSelector_MouseEnter(object sender, MouseEventArgs e)
        {
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                stopModelSelectorAutoHideTimer();
            }
        }

        private void G_ModelSelector_MouseLeave(object sender, MouseEventArgs e)
        {
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                startModelSelectorAutoHideTimer();
            }
        }

        /// <summary>
        /// Keeps isShowModelSelectorMenu and the popup's IsOpen in step. Closing also cancels any
        /// pending auto-hide.
        /// </summary>
        private void toggleModelSelectorMenu()
        {
            isShowModelSelectorMenu = !isShowModelSelectorMenu;
            if (P_ModelSelectorMenu != null)
            {
                P_ModelSelectorMenu.IsOpen = isShowModelSelectorMenu;
            }
            if (!isShowModelSelectorMenu)
            {
                stopModelSelectorAutoHideTimer();
            }
        }

        private void B_ModelSelectorMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            isMouseInModelSelectorMenu = true;
            stopModelSelectorAutoHideTimer();
        }

        private void B_ModelSelectorMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            isMouseInModelSelectorMenu = false;
            startModelSelectorAutoHideTimer();
        }

        /// <summary>
        /// Replaces any running timer with a new 2-second DispatcherTimer. On a tick, the menu
        /// hides only if the pointer is not over it; hiding stops the timer, so it hides at most
        /// once. While the pointer stays over the menu, the timer keeps ticking every 2 seconds.
        /// </summary>
        private void startModelSelectorAutoHideTimer()
        {
            stopModelSelectorAutoHideTimer();

            modelSelectorAutoHideTimer = new DispatcherTimer();
            modelSelectorAutoHideTimer.Interval = TimeSpan.FromSeconds(2);
            modelSelectorAutoHideTimer.Tick += (s, e) =>
            {
                if (!isMouseInModelSelectorMenu)
                {
                    hideModelSelectorMenu();
                }
            };
            modelSelectorAutoHideTimer.Start();
        }
        
        private void stopModelSelectorAutoHideTimer()
        {
            if (modelSelectorAutoHideTimer != null)
            {
                modelSelectorAutoHideTimer.Stop();
                modelSelectorAutoHideTimer = null;
            }
        }
        
        private void hideModelSelectorMenu()
        {
            stopModelSelectorAutoHideTimer();
            isShowModelSelectorMenu = false;
            if (P_ModelSelectorMenu != null)
            {
                P_ModelSelectorMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// Resets the flags when the popup closes by any route, so the next toggle opens it instead
        /// of "closing" a popup that is already shut.
        /// </summary>
        private void P_ModelSelectorMenu_Closed(object sender, EventArgs e)
        {
            isShowModelSelectorMenu = false;
            isMouseInModelSelectorMenu = false;
            stopModelSelectorAutoHideTimer();
        }

        /// <summary>
        /// Aligns the popup's left edge with the target and places its bottom edge 5 units above
        /// the target's top. For example, a popup 200 high gets y = -205.
        /// </summary>
        private CustomPopupPlacement[] ModelSelectorPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            double x = 0;
            double y = -popupSize.Height - 5;
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Vertical)
            };
        }

        /// <summary>
        /// Once the toolset view is shown, the cloud panel's prompt is reset to its example
        /// default. If the panel is not loaded yet, a handler removes itself and does the reset on
        /// the first Loaded event.
        /// </summary>
        private void RB_Model_Toolset_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "toolset";
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            updateModelSelectorLabel(isEnglish ? "Interior Design Toolset" : "室内设计工具集", false);
            ShowAICloudRender(true);
            SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
            updateText2ImageBtnTips();
            if (C_WR_CloudService != null)
            {
                if (C_WR_CloudService.IsLoaded)
                {
                    C_WR_CloudService.ResetPromptToDefaultForCurrentExample(true);
                }
                else
                {
                    RoutedEventHandler handler = null;
                    handler = (s, args) =>
                    {
                        C_WR_CloudService.Loaded -= handler;
                        C_WR_CloudService.ResetPromptToDefaultForCurrentExample(true);
                    };
                    C_WR_CloudService.Loaded += handler;
                }
            }
        }

        private void RB_Model_ArchToolset_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "arch_toolset";
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            updateModelSelectorLabel(isEnglish ? "Architecture Design Toolset" : "建筑设计工具集", false);
            ShowAICloudRenderArch(true);
            updateText2ImageBtnTips();
        }

        /// <summary>
        /// Sets the same model type, label and prompt state as RB_Model_Zimage_Checked, but leaves
        /// the text in TB_PosText unchanged.
        /// </summary>
        private void RB_Model_Banana_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "zimage";
            updateModelSelectorLabel("Z-image-turbo", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
        }

        private void RB_Model_Zimage_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "zimage";
            updateModelSelectorLabel("Z-image-turbo", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultZImagePrompt;
            }
        }

        /// <summary>
        /// Uses ModelTypeWan and the "Wan-image" label, but fills the prompt with the Z-image
        /// default prompt.
        /// </summary>
        private void RB_Model_Wan_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = ModelTypeWan;
            updateModelSelectorLabel("Wan-image", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultZImagePrompt;
            }
        }

        /// <summary>
        /// Selects Banana Pro as a text-to-image model and replaces the prompt with its own
        /// default.
        /// </summary>
        private void RB_Model_BananaPro_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "bananapro";
            updateModelSelectorLabel("Banana Pro", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultBananaProPrompt;
            }
        }

        /// <summary>
        /// Window capture is set up through ShowWindowCapture, whose reentrancy flag absorbs the
        /// Checked event it raises itself.
        /// </summary>
        private void RB_Model_WindowCap_Checked(object sender, RoutedEventArgs e)
        {
            ShowWindowCapture();
            updateText2ImageBtnTips();
        }
    }
}
