/*
 * Builds and drives the render module's left column and applies inputs handed in by skills. A
 * lazily built root grid holds a function sidebar and a detail view in the same cell, and the two
 * are swapped by Visibility. Sidebar and port clicks are routed to the model RadioButtons through
 * key maps that derive from selectedModelType. Skill entry points set the input image, prompt,
 * engine and aspect on whichever cloud component is current. Preview updates keep cropImageFile
 * (input) apart from hostedResultPath (result) so the hosted view can flip between them. Nothing
 * here touches the main window's column while hosted in skills.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Modules.Dialogs;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace AIDesktopTools.Modules {
    public partial class WindowRender : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Turns both prompt boxes back on. Each box is checked for null on its own, so a missing
        /// negative box does not stop the positive one from being enabled.
        /// </summary>
        private void EnsureText2ImagePromptInputEnabled() {
            if (TB_PosText != null) {
                TB_PosText.IsEnabled = true;
            }
            if (TB_NegText != null) {
                TB_NegText.IsEnabled = true;
            }
        }

        /// <summary>
        /// Despite the name, this puts the preview in its default layout and shows the
        /// text-to-image port list. It opens the column window only when it is hidden. While hosted
        /// in skills, it marks the column closed and leaves the main window alone.
        /// </summary>
        void closeParamPanelForTextToImage() {
            if (mainWindow == null) {
                return;
            }
            switchImgPreviewLayout("default");
            ShowText2ImageDetail();
            if (isHostedInSkills) {
                isColWindowOpen = false;
                return;
            }
            if (!mainWindow.IsColWindowVisible()) {
                isColWindowOpen = true;
                mainWindow.openParamPanel(true, true);
            }
        }

        /// <summary>
        /// Creates the history panel on first use and keeps that instance for every later call.
        /// </summary>
        private void ensureRenderHistoryPanel() {
            if (renderHistoryPanel != null) {
                return;
            }

            renderHistoryPanel = new WR_RenderHistory();
        }

        /// <summary>
        /// Builds the one-time port list with three entries. The untitled category has no group
        /// heading. The entry keys must match the cases in SelectText2ImagePort, which is called
        /// back on every click.
        /// </summary>
        private void EnsureText2ImagePortsPanel() {
            if (renderText2ImagePorts != null) {
                return;
            }
            renderText2ImagePorts = new FunctionListSidebar();
            var cat = new FunctionListSidebar.FuncCategory { Title = null };
            cat.Items.Add(new FunctionListSidebar.FuncItem { Key = "zimage", Title = LanguageManager.GetString("Render_Text2ImageZimage") });
            cat.Items.Add(new FunctionListSidebar.FuncItem { Key = ModelTypeWan, Title = LanguageManager.GetString("Render_Text2ImageWan") });
            cat.Items.Add(new FunctionListSidebar.FuncItem { Key = "bananapro", Title = LanguageManager.GetString("Render_Text2ImageBananaPro") });
            renderText2ImagePorts.Setup(null, new List<FunctionListSidebar.FuncCategory> { cat }, SelectText2ImagePort);
        }

        /// <summary>
        /// Shows the port list inside the shared detail view and highlights the entry for the
        /// current model type. It relies on EnsureRenderLeftRoot to create the title, sidebar and
        /// host first.
        /// </summary>
        private void ShowText2ImageDetail() {
            if (mainWindow == null || isHostedInSkills) {
                return;
            }
            EnsureRenderLeftRoot();
            EnsureText2ImagePortsPanel();
            mainWindow.SetColWindowContent(renderLeftRoot);
            renderPanelHost.Content = renderText2ImagePorts;
            if (renderDetailTitle != null) {
                renderDetailTitle.Text = GetRenderDetailTitle();
            }
            // A type with no port of its own falls back to the Wan key. For example, "banana" maps
            // to ModelTypeWan, so the Wan entry is highlighted.
            renderText2ImagePorts.SetSelected(Text2ImageKeyForType(selectedModelType));
            if (renderFuncSidebar != null) {
                renderFuncSidebar.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (renderDetailView != null) {
                renderDetailView.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Maps a port key to its model RadioButton. An unknown key leaves rb null, and the call
        /// does nothing.
        /// </summary>
        private void SelectText2ImagePort(string key) {
            RadioButton rb = null;
            switch (key) {
                case "zimage":
                    rb = RB_Model_Zimage;
                    break;
                case ModelTypeWan:
                    rb = RB_Model_Wan;
                    break;
                case "bananapro":
                    rb = RB_Model_BananaPro;
                    break;
            }

            if (rb == null) {
                return;
            }

            // Setting IsChecked on a button that is already checked raises no Checked event. In
            // that case the detail view is refreshed here directly instead.
            if (rb.IsChecked == true) {
                ShowText2ImageDetail();
            } else {
                rb.IsChecked = true;
            }
        }

        /// <summary>
        /// Only "zimage" and "bananapro" map to themselves. Every other value, including null,
        /// "banana" and toolset types, maps to ModelTypeWan.
        /// </summary>
        private string Text2ImageKeyForType(string t) {
            switch (t) {
                case "zimage":
                    return "zimage";
                case "bananapro":
                    return "bananapro";
                default:
                    return ModelTypeWan;
            }
        }

        /// <summary> 当前 selectedModelType 对应的一级菜单 Key（toolset / arch_toolset / text2image / windowcap） </summary>
        private string FuncListKeyForType(string t) {
            // Every text-to-image model collapses into the single "text2image" sidebar entry.
            // Other types such as "toolset" or "windowcap" are already sidebar keys and pass
            // through unchanged.
            if (t == "banana" || t == "zimage" || t == ModelTypeWan || t == "bananapro") {
                return "text2image";
            }
            return t;
        }

        /// <summary>
        /// Builds the left column once and caches it in renderLeftRoot. The same instance is reused
        /// on every later call, so controls added here persist.
        /// </summary>
        private void EnsureRenderLeftRoot() {
            if (renderLeftRoot != null) {
                return;
            }

            renderFuncSidebar = new FunctionListSidebar();
            renderFuncSidebar.Setup(
                LanguageManager.GetString("Render_FunctionsTitle"),
                BuildRenderFunctionCategories(),
                key => SelectRenderFunctionByKey(key));

            // Left-pointing chevron for the back button, drawn as an open stroke with round caps.
            var backArrow = new System.Windows.Shapes.Path {
                Data = System.Windows.Media.Geometry.Parse("M9,2 L3,8 L9,14"),
                StrokeThickness = 2.0,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 6, 0)
            };
            backArrow.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x59, 0x59, 0x59));

            var backText = new TextBlock {
                Text = LanguageManager.GetString("Render_Back"),
                FontSize = 13.0,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            backText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x59, 0x59, 0x59));

            var backInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            backInner.Children.Add(backArrow);
            backInner.Children.Add(backText);

            var backBtn = new Border {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(20, 16, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = backInner
            };

            // Clicking back hides the detail view and shows the sidebar again. It keeps the
            // current selection and content.
            backBtn.MouseLeftButtonDown += (s, e) => {
                ShowRenderFunctionList();
            };

            renderDetailTitle = new TextBlock {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 16, 0, 0),
                FontSize = 14.0,
                FontWeight = FontWeights.Bold
            };
            // Uses a dynamic resource reference rather than a fixed brush, so the title colour
            // follows theme changes.
            renderDetailTitle.SetResourceReference(TextBlock.ForegroundProperty, "SCB_9");

            var detailTop = new Grid();
            // The back button is added after the title in the same cell. Later children draw on
            // top, so the button stays clickable over the centred title.
            detailTop.Children.Add(renderDetailTitle);
            detailTop.Children.Add(backBtn);

            var detailDivider = new Grid {
                Width = 100,
                Height = 3,
                Margin = new System.Windows.Thickness(0, 3, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            detailDivider.SetResourceReference(Panel.BackgroundProperty, "SCB_11");

            renderPanelHost = new ContentControl();

            // Starts collapsed, so the sidebar is what a new column shows first. Its rows are the
            // header, a 3-pixel divider and a star row that gives the remaining height to
            // renderPanelHost.
            renderDetailView = new Grid { Visibility = System.Windows.Visibility.Collapsed };
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            Grid.SetRow(detailTop, 0);
            Grid.SetRow(detailDivider, 1);
            Grid.SetRow(renderPanelHost, 2);
            renderDetailView.Children.Add(detailTop);
            renderDetailView.Children.Add(detailDivider);
            renderDetailView.Children.Add(renderPanelHost);

            // The sidebar and the detail view share the grid's single cell. The Show methods keep
            // exactly one of them visible.
            renderLeftRoot = new Grid();
            renderLeftRoot.Children.Add(renderFuncSidebar);
            renderLeftRoot.Children.Add(renderDetailView);
        }

        /// <summary>
        /// Puts a panel into the detail host, or shows the function list when panel is null. When
        /// hosted in skills, only the SD web UI connection panel is placed, and the method then
        /// returns.
        /// </summary>
        private void ShowRenderLeft(UIElement panel) {
            // Inside skills the SD web UI's connection panel shows above the window capture panel.
            if (isHostedInSkills && panel is BootSDWebUI && hostedWindowCaptureParameterPanel != null) {
                hostedWindowCaptureParameterPanel.CC_Connect.Content = panel;
            }
            if (mainWindow == null || isHostedInSkills) {
                return;
            }

            EnsureRenderLeftRoot();
            mainWindow.SetColWindowContent(renderLeftRoot);

            if (panel == null) {
                ShowRenderFunctionList();
            } else {
                renderPanelHost.Content = panel;
                if (renderDetailTitle != null) {
                    renderDetailTitle.Text = GetRenderDetailTitle();
                }
                renderFuncSidebar.Visibility = System.Windows.Visibility.Collapsed;
                renderDetailView.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void ShowRenderFunctionList() {
            EnsureRenderLeftRoot();
            if (renderDetailView != null) {
                renderDetailView.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (renderFuncSidebar != null) {
                renderFuncSidebar.Visibility = System.Windows.Visibility.Visible;
                renderFuncSidebar.SetSelected(FuncListKeyForType(selectedModelType));
            }
        }

        /// <summary>
        /// The text-to-image cases here list "wan21" as a literal. The other methods in this file
        /// use ModelTypeWan instead. Any other type, including null, gets the design toolset title.
        /// </summary>
        private string GetRenderDetailTitle() {
            switch (selectedModelType) {
                case "windowcap": return LanguageManager.GetString("Render_WindowCapRender");
                case "banana":
                case "zimage":
                case "wan21":
                case "bananapro":
                    return LanguageManager.GetString("Render_Cat_Text2Image");
                default: return LanguageManager.GetString("Render_DesignToolset");
            }
        }

        /// <summary> 二级菜单分类 + 条目 </summary>
        private List<FunctionListSidebar.FuncCategory> BuildRenderFunctionCategories() {
            // The item keys built here are the keys that SelectRenderFunctionByKey and
            // FuncListKeyForType switch on. Renaming one means changing all three places.
            var toolset = new FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Toolset") };
            toolset.Items.Add(new FunctionListSidebar.FuncItem { Key = "toolset", Title = LanguageManager.GetString("Render_InteriorToolset") });
            toolset.Items.Add(new FunctionListSidebar.FuncItem { Key = "arch_toolset", Title = LanguageManager.GetString("Render_ArchToolset") });

            var text2image = new FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Text2Image") };
            text2image.Items.Add(new FunctionListSidebar.FuncItem { Key = "text2image", Title = LanguageManager.GetString("Render_Cat_Text2Image") });

            var local = new FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Local") };
            local.Items.Add(new FunctionListSidebar.FuncItem { Key = "windowcap", Title = LanguageManager.GetString("Render_WindowCapRender") });

            return new List<FunctionListSidebar.FuncCategory> { toolset, text2image, local };
        }

        /// <summary> 二级：点击条目切换为对应 RadioButton </summary>
        private void SelectRenderFunctionByKey(string key) {
            // Text-to-image has no RadioButton of its own. It re-selects the port for the current
            // type, which defaults to Wan, and then shows the port list.
            if (key == "text2image") {
                SelectText2ImagePort(Text2ImageKeyForType(selectedModelType));
                ShowText2ImageDetail();
                return;
            }

            RadioButton rb = null;
            switch (key) {
                case "toolset": rb = RB_Model_Toolset; break;
                case "arch_toolset": rb = RB_Model_ArchToolset; break;
                case "windowcap": rb = RB_Model_WindowCap; break;
            }

            if (rb == null) {
                return;
            }

            // Read before the assignment. When the button was already checked, setting it raises
            // no Checked event, so the detail view is opened by hand below.
            bool alreadySelected = rb.IsChecked == true;
            rb.IsChecked = true;

            bool showPanel = key == "toolset" || key == "arch_toolset" || key == "windowcap";
            if (alreadySelected && showPanel && renderDetailView != null && renderFuncSidebar != null) {
                if (renderDetailTitle != null) {
                    renderDetailTitle.Text = GetRenderDetailTitle();
                }
                renderFuncSidebar.Visibility = System.Windows.Visibility.Collapsed;
                renderDetailView.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Adopts the given window only when none is set yet, then reopens the matching left view.
        /// With no last module, ShowRenderLeft falls back to the function list.
        /// </summary>
        public void RestoreRenderLeftPanel(MainWindow mw) {
            if (mainWindow == null) {
                mainWindow = mw;
            }

            if (IsText2ImageMode()) {
                ShowText2ImageDetail();
                return;
            }

            ShowRenderLeft(LastCCModule);
        }

        internal void ApplyRenderHistoryItem(RenderHistoryItem item) {
            if (item == null) {
                return;
            }

            // A blank prompt keeps the current text, and an output file that no longer exists is
            // skipped. Each part of the history item is therefore applied independently.
            if (!string.IsNullOrWhiteSpace(item.Prompt) && TB_PosText != null) {
                TB_PosText.Text = item.Prompt;
            }

            if (!string.IsNullOrEmpty(item.OutputImagePath) && File.Exists(item.OutputImagePath)) {
                SetPreviewImageFromPath(item.OutputImagePath);
            }
        }

        /// <summary>
        /// Reads the Tag of the selected aspect item. "auto", a missing selection or a null Tag all
        /// give "1:1", while a Tag of "16:9" is returned as is.
        /// </summary>
        private string GetTextPromptAspectRatio() {
            string aspect = "1:1";
            if (CB_TextPromptAspect != null) {
                var selected = CB_TextPromptAspect.SelectedItem as ComboBoxItem;
                if (selected != null && selected.Tag != null) {
                    aspect = selected.Tag.ToString();
                    if (aspect == "auto") {
                        aspect = "1:1";
                    }
                }
            }
            return aspect;
        }

        /// <summary>
        /// Adds a language-dependent prefix. For example, displayName "Wan" in en-US gives
        /// "Text2Image: Wan". The model menu is closed even when the label is missing.
        /// </summary>
        void updateModelSelectorLabel(string displayName, bool useTextPrefix = true) {
            if (TBL_SelectedModel != null) {
                string prefix = LanguageManager.CurrentLanguage == "en-US" ? "Text2Image:" : "文生图:";
                TBL_SelectedModel.Text = useTextPrefix ? prefix + " " + displayName : displayName;
            }

            hideModelSelectorMenu();
        }

        /// <summary>
        /// Calls Equals on selectedModelType, so the field must not be null here.
        /// </summary>
        public bool IsText2ImageMode() {
            return selectedModelType.Equals("banana")
                || selectedModelType.Equals("zimage")
                || selectedModelType.Equals("wan21")
                || selectedModelType.Equals("bananapro");
        }

        public string GetSelectedModelType() {
            return selectedModelType;
        }

        public void ShowTextToImage() {
            SelectText2ImagePort(Text2ImageKeyForType(selectedModelType));
            ShowText2ImageDetail();
            UpdateHostedChromeVisibility();
        }

        /// <summary>
        /// Stores the type before resetting the prompt and checking the button. Handlers that fire
        /// from the check then see "toolset".
        /// </summary>
        public void SwitchToToolsetMode() {
            selectedModelType = "toolset";
            ResetTextToImagePromptForToolset();
            if (TBL_SelectedModel != null) {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_SelectedModel.Text = isEnglish ? "Interior Design Toolset" : "室内设计工具集";
            }

            if (RB_Model_Toolset != null) {
                RB_Model_Toolset.IsChecked = true;
            }

            // The interior example is applied through the Safe helper, because the cloud control
            // may not be loaded yet.
            SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
            UpdateText2ImagePromptEditorVisibility();
        }

        public void SwitchToArchToolsetMode() {
            selectedModelType = "arch_toolset";
            ResetTextToImagePromptForToolset();
            if (TBL_SelectedModel != null) {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_SelectedModel.Text = isEnglish ? "Architecture Design Toolset" : "建筑设计工具集";
            }

            if (RB_Model_ArchToolset != null) {
                RB_Model_ArchToolset.IsChecked = true;
            }

            UpdateText2ImagePromptEditorVisibility();
        }

        /// <summary>
        /// Replaces the prompt only when it still holds a built-in text-to-image prompt. Text the
        /// user has written is kept.
        /// </summary>
        private void ResetTextToImagePromptForToolset() {
            if (TB_PosText != null && IsBuiltInTextToImagePrompt(TB_PosText.Text)) {
                TB_PosText.Text = defaultPosPrompt ?? string.Empty;
            }
        }

        private void UpdateText2ImagePromptEditorVisibility() {
        }

        private void Btn_PromptFullScreen_Click(object sender, MouseButtonEventArgs e) {
            // Opens a modal editor seeded with the current prompt and the Z-Image default. The
            // prompt is copied back only when the dialog returns true.
            var win = new Text2ImagePromptWindow(TB_PosText?.Text ?? string.Empty, DefaultZImagePrompt) {
                Owner = Window.GetWindow(this),
                WindowState = WindowState.Normal,
                Width = 800,
                Height = 600
            };
            if (win.ShowDialog() == true && TB_PosText != null) {
                TB_PosText.Text = win.PromptText;
            }
        }

        /// <summary>
        /// Applies the example now if the control is loaded. Otherwise it defers the call to a
        /// one-shot Loaded handler that unsubscribes itself. handler is declared first so the
        /// lambda can refer to itself.
        /// </summary>
        public void SetCloudExampleSafe(string exampleName) {
            if (C_WR_CloudService == null) {
                return;
            }
            if (C_WR_CloudService.IsLoaded) {
                C_WR_CloudService.setCloudExampleChecked(exampleName);
                return;
            }

            RoutedEventHandler handler = null;
            handler = (s, args) => {
                C_WR_CloudService.Loaded -= handler;
                C_WR_CloudService.setCloudExampleChecked(exampleName);
            };
            C_WR_CloudService.Loaded += handler;
        }

        /// <summary>
        /// Same deferral pattern as SetCloudExampleSafe, used for the architecture control.
        /// </summary>
        public void SetCloudExampleArchSafe(string exampleName) {
            if (C_WR_CloudService_Arch == null) {
                return;
            }
            if (C_WR_CloudService_Arch.IsLoaded) {
                C_WR_CloudService_Arch.SetCloudExample(exampleName);
                return;
            }

            RoutedEventHandler handler = null;
            handler = (s, args) => {
                C_WR_CloudService_Arch.Loaded -= handler;
                C_WR_CloudService_Arch.SetCloudExample(exampleName);
            };
            C_WR_CloudService_Arch.Loaded += handler;
        }

        private void G_ShowAICloudRender_Selector_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ShowAICloudRender(true);
        }

        /// <summary>
        /// Without a main window, it only loads the interior cloud component, selects layout 0 and
        /// sets the example. Showing with a main window also switches to toolset mode and opens the
        /// column unless hosted. Hiding unloads only when a cloud component is current.
        /// </summary>
        public void ShowAICloudRender(bool isShow) {
            if (isShow) {
                ResetTextToImagePromptForToolset();
            }
            if (mainWindow == null) {
                if (isShow) {
                    curSelectedCloudService = "WR_CloudService";
                    loadComponent(curSelectedCloudService);
                    switchOpLayout(0);
                    SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
                }
                return;
            }

            if (isShow) {
                SwitchToToolsetMode();
                isParamOpened = true;
                curSelectedCloudService = "WR_CloudService";
                loadComponent(curSelectedCloudService);
                switchOpLayout(0);
                SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
                if (isHostedInSkills) {
                    isColWindowOpen = false;
                    return;
                }
                // isColWindowOpen ends up true in both branches. The panel is opened only if it is
                // not already visible.
                if (!mainWindow.IsColWindowVisible()) {
                    isColWindowOpen = true;
                    mainWindow.openParamPanel(true, true);
                } else {
                    isColWindowOpen = true;
                }
            } else if (CurrentComponent is WR_CloudService || CurrentComponent is WR_CloudService_Arch) {
                isParamOpened = false;
                isColWindowOpen = false;
                loadComponent("WR_MainPanel");
                if (mainWindow.IsColWindowVisible()) {
                    mainWindow.openParamPanel(false, true);
                }
            }
        }

        /// <summary>
        /// Architecture counterpart of ShowAICloudRender, using layout 4 and no example. Hiding
        /// here only reacts when the architecture component is current.
        /// </summary>
        public void ShowAICloudRenderArch(bool isShow) {
            if (isShow) {
                ResetTextToImagePromptForToolset();
            }
            if (mainWindow == null) {
                if (isShow) {
                    curSelectedCloudService = "WR_CloudService_Arch";
                    loadComponent(curSelectedCloudService);
                    switchOpLayout(4);
                }
                return;
            }

            if (isShow) {
                SwitchToArchToolsetMode();
                isParamOpened = true;
                curSelectedCloudService = "WR_CloudService_Arch";
                loadComponent(curSelectedCloudService);
                switchOpLayout(4);
                if (isHostedInSkills) {
                    isColWindowOpen = false;
                    return;
                }
                if (!mainWindow.IsColWindowVisible()) {
                    isColWindowOpen = true;
                    mainWindow.openParamPanel(true, true);
                } else {
                    isColWindowOpen = true;
                }
            } else if (CurrentComponent is WR_CloudService_Arch) {
                isParamOpened = false;
                isColWindowOpen = false;
                loadComponent("WR_MainPanel");
                if (mainWindow.IsColWindowVisible()) {
                    mainWindow.openParamPanel(false, true);
                }
            }
        }

        /// <summary>
        /// Passes isForce false, so the preview visibility toggles and the isShow argument has no
        /// effect.
        /// </summary>
        private void Img_HideCapPreviewWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            toggleCapPreviewWindow(true, false);
        }

        /// <summary>
        /// Ignores empty or missing paths. Any path other than the input image, compared
        /// case-insensitively, becomes the stored result. The hosted result event is raised only
        /// for such a result while hosted, showing the result face and not restoring.
        /// </summary>
        public void SetPreviewImageFromPath(string imagePath) {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) {
                return;
            }

            bool notifyHosted = isHostedInSkills
                && !hostedShowInput
                && !isRestoringHostedFace
                && !string.Equals(imagePath, cropImageFile, StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(imagePath, cropImageFile, StringComparison.OrdinalIgnoreCase)) {
                hostedResultPath = imagePath;
            }

            var imageSource = ImageUtils.getImageSource(imagePath);
            SetPreviewImage(imageSource, imagePath);
            if (notifyHosted) {
                HostedResultImageChanged?.Invoke(imagePath);
            }
        }

        /// <summary>
        /// 承载面二级页只调用路由改变镜头，不把原图或结果扩散到预览区以外。
        /// </summary>
        public void SetHostedFace(bool showInput) {
            bool restoreCompareMode = !showInput && isCompareMode && HasCompareImages();
            hostedShowInput = showInput;
            OnPropertyChanged(nameof(HostedInputDeleteVisibility));

            string path = showInput ? cropImageFile : hostedResultPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                // The flag suppresses the result-changed event while the face is swapped. finally
                // clears it even if loading throws.
                isRestoringHostedFace = true;
                try {
                    SetPreviewImageFromPath(path);
                } finally {
                    isRestoringHostedFace = false;
                }
            }

            if (restoreCompareMode && HasCompareImages()) {
                isCompareMode = true;
                SyncCompareImageSources();
                CS_PreviewCompare.Visibility = Visibility.Visible;
                Img_CapImgPreview.Visibility = Visibility.Collapsed;
                ScheduleComparePresentationRefresh();
            }
        }

        /// <summary>
        /// Used after a route change while hosted and showing the input face. It puts the input
        /// image into both the preview and the compare-before slot.
        /// </summary>
        private void RestoreHostedInputPreviewAfterRoute() {
            if (!isHostedInSkills || !hostedShowInput
                || string.IsNullOrEmpty(cropImageFile) || !File.Exists(cropImageFile)) {
                return;
            }

            SetPreviewImageFromPath(cropImageFile);
            SetCompareBeforeImageFromPath(cropImageFile);
        }

        /// <summary>
        /// cropImageFile is set before the preview update, so SetPreviewImageFromPath treats this
        /// path as input. It then neither overwrites hostedResultPath nor raises the result event.
        /// Returns true whenever the file still exists, even if no component accepted it.
        /// </summary>
        public bool ApplySkillInputImage(string imagePath) {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) {
                return false;
            }

            bool applied = false;
            // The image is shown inside the cloud component only when not hosted. When hosted,
            // this control's preview shows it instead.
            bool showInputWhenHosted = !isHostedInSkills;
            if (CurrentComponent is WR_CloudService) {
                applied = C_WR_CloudService?.ApplySkillInputImage(imagePath, showInputWhenHosted) ?? false;
            } else if (CurrentComponent is WR_CloudService_Arch) {
                applied = C_WR_CloudService_Arch?.ApplySkillInputImage(imagePath, showInputWhenHosted) ?? false;
            }

            cropImageFile = imagePath;
            OnPropertyChanged(nameof(HostedInputDeleteVisibility));
            SetPreviewImageFromPath(imagePath);
            SetCompareBeforeImageFromPath(imagePath);
            return applied || File.Exists(imagePath);
        }

        public bool ApplySkillInputImages(IList<string> imagePaths) {
            // Only the first path is validated and used as the input. The architecture component
            // receives just that first image.
            if (imagePaths == null || imagePaths.Count == 0 || string.IsNullOrEmpty(imagePaths[0]) || !File.Exists(imagePaths[0])) {
                return false;
            }

            bool applied = false;
            bool showInputWhenHosted = !isHostedInSkills;
            if (CurrentComponent is WR_CloudService) {
                applied = C_WR_CloudService?.ApplySkillInputImages(imagePaths, showInputWhenHosted) ?? false;
            } else if (CurrentComponent is WR_CloudService_Arch) {
                applied = C_WR_CloudService_Arch?.ApplySkillInputImage(imagePaths[0], showInputWhenHosted) ?? false;
            }

            cropImageFile = imagePaths[0];
            OnPropertyChanged(nameof(HostedInputDeleteVisibility));
            SetPreviewImageFromPath(imagePaths[0]);
            SetCompareBeforeImageFromPath(imagePaths[0]);
            return applied || File.Exists(imagePaths[0]);
        }

        public bool ClearSkillInputImage() {
            // Computed before the fields are cleared, so the result reports whether anything was
            // actually there.
            bool changed = !string.IsNullOrEmpty(cropImageFile) || !string.IsNullOrEmpty(hostedResultPath)
                           || CompareBeforeImage != null || CompareAfterImage != null;
            cropImageFile = "";
            OnPropertyChanged(nameof(HostedInputDeleteVisibility));
            hostedResultPath = "";
            // Resets the hosted face to input, so the next image starts from the input side.
            hostedShowInput = true;
            previewImgPath = "";
            CompareBeforeImage = null;
            CompareAfterImage = null;
            DisableCompareMode();

            bool cleared = false;
            if (CurrentComponent is WR_CloudService) {
                cleared = C_WR_CloudService?.ClearSkillInputImages() ?? false;
            } else if (CurrentComponent is WR_CloudService_Arch) {
                cleared = C_WR_CloudService_Arch?.ClearSkillInputImage() ?? false;
            }

            // A hosted view falls back to the default preview image instead of staying blank.
            if (isHostedInSkills) {
                TrySetDefaultPreviewImage();
            }

            return changed || cleared;
        }

        public void ApplySkillPrompt(string prompt) {
            if (TB_PosText != null) {
                TB_PosText.Text = prompt ?? "";
            }
        }

        public void ApplyCollageSkillPrompt(string prompt) {
            if (TB_PosText != null) {
                TB_PosText.Text = prompt ?? "";
            }
            C_WR_CloudService?.ApplyCollageSkillPrompt(prompt);
        }

        public void ApplyInteriorRedesignParameters(string roomType, string designStyle) {
            if (CurrentComponent is WR_CloudService) {
                C_WR_CloudService?.ApplyInteriorRedesignParameters(roomType, designStyle);
            }
        }

        /// <summary>
        /// Anything other than "interior2.0" (any case) becomes the default engine. The value and
        /// flag are stored, and the engine is also pushed at once to whichever cloud component is
        /// current.
        /// </summary>
        public void ApplySkillRenderEngine(string renderEngine) {
            pendingSkillRenderEngine = string.Equals(renderEngine, "interior2.0", StringComparison.OrdinalIgnoreCase)
                ? "interior2.0"
                : DefaultSkillRenderEngine;
            hasPendingSkillRenderEngine = true;

            if (CurrentComponent is WR_CloudService) {
                C_WR_CloudService?.ApplySkillRenderEngine(pendingSkillRenderEngine);
                return;
            }

            if (CurrentComponent is WR_CloudService_Arch) {
                C_WR_CloudService_Arch?.ApplySkillRenderEngine(pendingSkillRenderEngine);
            }
        }

        /// <summary>
        /// Only "EffectFirst" (any case) is kept, and every other value becomes the default. Only
        /// the interior component receives it immediately.
        /// </summary>
        public void ApplySkillCollageRenderType(string renderType) {
            pendingSkillCollageRenderType = string.Equals(renderType, "EffectFirst", StringComparison.OrdinalIgnoreCase)
                ? "EffectFirst"
                : DefaultSkillCollageRenderType;
            hasPendingSkillCollageRenderType = true;

            if (CurrentComponent is WR_CloudService) {
                C_WR_CloudService?.ApplySkillCollageRenderType(pendingSkillCollageRenderType);
            }
        }

        /// <summary>
        /// A blank aspect selects the "auto" item. A tag that matches no item selects the first
        /// entry, so a bad value never leaves the previous choice in place.
        /// </summary>
        public void ApplySkillTextAspect(string aspect) {
            if (CB_TextPromptAspect == null) {
                return;
            }
            string tag = string.IsNullOrWhiteSpace(aspect) ? "auto" : aspect;
            foreach (var item in CB_TextPromptAspect.Items) {
                if (item is ComboBoxItem ci && ci.Tag != null && ci.Tag.ToString() == tag) {
                    CB_TextPromptAspect.SelectedItem = ci;
                    return;
                }
            }
            CB_TextPromptAspect.SelectedIndex = 0;
        }

        /// <summary>
        /// A null source is ignored. Otherwise the progress timer stops, the processing overlay
        /// hides and compare mode turns off. When hosted, the cloud image strip is replaced by the
        /// preview. The path is recorded only if given.
        /// </summary>
        public void SetPreviewImage(ImageSource imageSource, string imagePath = null) {
            if (imageSource == null) {
                return;
            }
            if (progressTimer != null && progressTimer.IsEnabled) {
                progressTimer.Stop();
            }

            G_Processing.Visibility = System.Windows.Visibility.Collapsed;
            DisableCompareMode();

            if (isHostedInSkills) {
                C_CloudImages.AutoRun = false;
                C_CloudImages.Visibility = System.Windows.Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = System.Windows.Visibility.Visible;
                Img_CapImgPreview.Visibility = System.Windows.Visibility.Visible;
            }

            Img_CapImgPreview.Source = imageSource;
            Img_CapImgPreview.ResetZoom();
            if (!string.IsNullOrEmpty(imagePath)) {
                previewImgPath = imagePath;
                NotifyPreviewImagePathChanged();
            }
            SetCompareAfterImage(imageSource);
        }

        /// <summary>
        /// With isForce the visibility is set to isShow, and without it the current state flips.
        /// Showing inverts whatever bitmap the eye image holds, and hiding restores the "eye"
        /// resource.
        /// </summary>
        void toggleCapPreviewWindow(bool isShow = true, bool isForce = false) {
            if (isForce) {
                isShowCapWindowPreview = isShow;
            } else {
                isShowCapWindowPreview = !isShowCapWindowPreview;
            }

            B_CapWindowPreview.Visibility = isShowCapWindowPreview ? Visibility.Visible : Visibility.Collapsed;

            if (isShowCapWindowPreview) {
                if (Img_ShowPreview.Source is BitmapSource originalImage) {
                    Img_ShowPreview.Source = InvertBitmap(originalImage);
                }
            } else {
                Img_ShowPreview.Source = (ImageSource)FindResource("eye");
            }
        }

    }
}
