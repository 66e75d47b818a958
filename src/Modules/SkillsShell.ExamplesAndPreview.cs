/*
 * Localizes the skill catalog and design-toolset titles, rebuilds the interior redesign mode, room
 * and style lists, and fills the example strip with real examples and placeholders. Mouse handlers
 * route clicks on skills, toolset items, examples and DXF examples into SelectSkill, ApplyExample
 * or the matching selected-value properties, and each sets Handled so parent elements do not also
 * react. ApplyExample resolves embedded example images to files in a temp cache before attaching
 * them and pushing composer state to the hosted module. NotifyPreviewStateChanged raises change
 * events for every preview-related visibility, then writes three surface visibilities directly,
 * now and again in two later dispatcher passes guarded by a version counter. The rest drives the
 * comparison slider drag and loops the image-to-video example clip while it is visible.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Services;
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// SkillsShell.xaml 的交互逻辑
    /// </summary>
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Finds each group by what it contains, not by its position: the group holding a skill
        /// with OpensDesignToolset, the one holding "NanoBananaPro", and the one holding
        /// "AIText2Image". A group that is not found keeps its current title. Every skill's title
        /// and credit text is then re-read. Finally the toolset titles and the Img2Video credit are
        /// refreshed, and the chip title is re-raised so bound text picks up the new language.
        /// </summary>
        private void RefreshSkillCatalogLocalization()
        {
            var designToolsetGroup = SkillGroups.FirstOrDefault(group =>
                group.Items.Any(skill => skill.OpensDesignToolset));
            var imageEditGroup = SkillGroups.FirstOrDefault(group =>
                group.Items.Any(skill => string.Equals(skill.Action, "NanoBananaPro", StringComparison.OrdinalIgnoreCase)));
            var utilitiesGroup = SkillGroups.FirstOrDefault(group =>
                group.Items.Any(skill => string.Equals(skill.Action, "AIText2Image", StringComparison.OrdinalIgnoreCase)));

            if (designToolsetGroup != null)
                designToolsetGroup.Title = L("Skills_DesignToolset", "Design Toolset");
            if (imageEditGroup != null)
                imageEditGroup.Title = L("Skills_ImageEditFunctions", "Image Edit Functions");
            if (utilitiesGroup != null)
                utilitiesGroup.Title = L("Skills_Utilities", "Utilities");

            // SelectMany flattens all groups, so a skill object listed in two groups is processed
            // twice, with the same result.
            foreach (var skill in SkillGroups.SelectMany(group => group.Items))
            {
                ApplySkillCatalogLocalization(skill);
                skill.CreditText = GetSkillCreditText(skill.Action);
            }

            RefreshDesignToolsetLocalization();
            RefreshImg2VideoSelectedCredit();
            OnPropertyChanged(nameof(CurrentSkillChipTitle));
        }

        /// <summary>
        /// Sets Title from L(key, English fallback) by an exact, case-sensitive match on Action.
        /// Actions that are not listed keep the Title they already have. Only Img2Desc also sets
        /// ShortTitle, and it copies the freshly localized Title into it.
        /// </summary>
        private static void ApplySkillCatalogLocalization(SkillDescriptor skill)
        {
            if (skill == null)
                return;

            switch (skill.Action)
            {
                case "DesignToolset:interior":
                    skill.Title = L("Skills_InteriorAIRender", "Interior AI Render");
                    break;
                case "DesignToolset:architecture":
                    skill.Title = L("Skills_ArchitecturalAIRender", "Architectural AI Render");
                    break;
                case "WindowCapRender":
                    skill.Title = L("Skills_LocalRender", "Local Screen Render");
                    break;
                case "NanoBananaPro":
                    skill.Title = L("Skills_NanoBananaPro", "Nano Banana Pro");
                    break;
                case "NanoBanana":
                    skill.Title = L("Skills_NanoBanana", "Nano Banana 1.0");
                    break;
                case "GptImage2":
                    skill.Title = L("Skills_GptImage2", "GPT Image 2");
                    break;
                case "RoomMultiAngleGen":
                    skill.Title = L("Skills_RoomMultiAngle", "Multi-View Generator");
                    break;
                case "ObjMultiView":
                    skill.Title = L("Skills_Object6View", "Object Multi-Views");
                    break;
                case "Image4KUpscaler":
                    skill.Title = L("Skills_Image4KUpscaler", "Image 4K Upscaler");
                    break;
                case "RemoveBg":
                    skill.Title = L("Skills_RemoveBackground", "Remove Background");
                    break;
                case "ReplaceBg":
                    skill.Title = L("Skills_ObjectReplace", "Object Replace/Add");
                    break;
                case "FengGeZhuanHuan":
                    skill.Title = L("Skills_StyleTransfer", "Style Transfer");
                    break;
                case "RemoveWatermark":
                    skill.Title = L("Skills_RemoveWatermark", "Remove Watermark");
                    break;
                case "Img2Video":
                    skill.Title = L("Skills_ImageToVideo", "Image to Video");
                    break;
                case "AIText2Image":
                    skill.Title = L("Skills_TextToImage", "Text to Image");
                    break;
                case "Img2DXF":
                    skill.Title = L("Skills_Img2DXF", "Image to DXF");
                    break;
                case "Img2Desc":
                    skill.Title = L("Skills_ReversePrompt", "Image to Prompt");
                    skill.ShortTitle = skill.Title;
                    break;
            }
        }

        /// <summary>
        /// Counterpart for design-toolset entries, setting both Title and ShortTitle. Actions that
        /// are not listed, including the three interior redesign modes, are left unchanged.
        /// </summary>
        private void ApplyDesignToolsetLocalization(SkillDescriptor skill)
        {
            if (skill == null)
                return;

            switch (skill.Action)
            {
                case "MaoPiAutoRender":
                    skill.Title = L("Skills_InteriorRedesign", "Interior Redesign");
                    skill.ShortTitle = L("Skills_InteriorRedesignShort", "Redesign");
                    break;
                case "TiKuai":
                    skill.Title = L("Skills_WhiteModel", "3D White Model Rendering");
                    skill.ShortTitle = L("Skills_WhiteModelShort", "White Model");
                    break;
                case "3Ddetailedrender":
                    skill.Title = L("Skills_Interior3DRender", "3D Detailed Model Rendering");
                    skill.ShortTitle = L("Skills_Interior3DRenderShort", "Detailed Model");
                    break;
                case "SuRender":
                    skill.Title = L("Skills_TwoDCollage", "2D Collage Rendering");
                    skill.ShortTitle = L("Skills_TwoDCollageShort", "Collage");
                    break;
                case "RoomFurnRemove":
                    skill.Title = L("Skills_RoomFurnitureRemove", "Room Furniture Remove");
                    skill.ShortTitle = L("Skills_RoomFurnitureRemoveShort", "Remove");
                    break;
                case "FurnitureList":
                    skill.Title = L("Skills_FurnitureList", "Furniture List");
                    skill.ShortTitle = L("Skills_FurnitureListShort", "Furniture");
                    break;
                case "LayoutGeneration":
                    skill.Title = L("Skills_LayoutGeneration", "Layout Generation");
                    skill.ShortTitle = L("Skills_LayoutGenerationShort", "Layout");
                    break;
                case "LayoutRender":
                    skill.Title = L("Skills_LayoutRender", "Layout Render");
                    skill.ShortTitle = L("Skills_LayoutRenderShort", "Render");
                    break;
                case "ArchPlanDesign":
                    skill.Title = L("Skills_ArchitectureDesign", "Massing White Model Rendering");
                    skill.ShortTitle = L("Skills_ArchitectureDesignShort", "Massing White Model");
                    break;
                case "ArchAerialRender":
                    skill.Title = L("Skills_AerialRender", "Aerial Model Rendering");
                    skill.ShortTitle = L("Skills_AerialRenderShort", "Aerial Model");
                    break;
                case "ArchDetailRender":
                    skill.Title = L("Skills_DetailRender", "Detailed Mode Rendering");
                    skill.ShortTitle = L("Skills_DetailRenderShort", "Detailed Mode");
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the three lists in the current language while keeping the user's choices. The
        /// mode is remembered by Action. Room and style are remembered by index, because their
        /// localized text changes and could not be matched afterwards. IndexOf gives -1 for a null
        /// or missing selection, and Math.Max turns that into 0, the first entry.
        /// </summary>
        private void BuildInteriorRedesignOptions()
        {
            var previousAction = selectedInteriorRedesignMode?.Action ?? "MaoPiAutoRender";
            var roomIndex = Math.Max(0, InteriorRoomTypes.IndexOf(selectedInteriorRoomType));
            var styleIndex = Math.Max(0, InteriorStyles.IndexOf(selectedInteriorStyle));

            // The modes are added in a fixed order, and the first one, MaoPiAutoRender, is the
            // fallback when the previous action is gone.
            InteriorRedesignModes.Clear();
            InteriorRedesignModes.Add(new InteriorRedesignModeItem
            {
                Action = "MaoPiAutoRender",
                Title = L("Skills_AutoRender", IsEnglish() ? "Auto Render" : "自动渲染"),
                SourceTitle = L("Interior_Mode_RoughShell", "Rough shell"),
                BeforeImagePath = "/Resource/interior_redesign_rough_before.jpg",
                AfterImagePath = "/Resource/interior_redesign_rough_after.jpg"
            });
            InteriorRedesignModes.Add(new InteriorRedesignModeItem
            {
                Action = "EmptyRoomNSoftDesign",
                Title = L("Skills_RoomDecor", IsEnglish() ? "Room+Decor" : "空房软装"),
                SourceTitle = L("Interior_Mode_EmptyRoom", "Empty room"),
                BeforeImagePath = "/Resource/interior_redesign_empty_before.jpg",
                AfterImagePath = "/Resource/interior_redesign_empty_after.jpg"
            });
            InteriorRedesignModes.Add(new InteriorRedesignModeItem
            {
                Action = "MaoPi",
                Title = L("Skills_RoomRenovation", IsEnglish() ? "Renovation" : "旧房改造"),
                SourceTitle = L("Interior_Mode_ExistingRoom", "Existing room"),
                BeforeImagePath = "/Resource/interior_redesign_renew_before.jpg",
                AfterImagePath = "/Resource/interior_redesign_renew_after.jpg"
            });

            InteriorRoomTypes.Clear();
            // The keys and English labels are read by the same index, so the label array must be
            // at least as long as the key array.
            for (int i = 0; i < InteriorRoomTypeResourceKeys.Length; i++)
                InteriorRoomTypes.Add(L(InteriorRoomTypeResourceKeys[i], InteriorRoomTypeEnglishLabels[i]));

            InteriorStyles.Clear();
            for (int i = 0; i < InteriorStyleResourceKeys.Length; i++)
                InteriorStyles.Add(L(InteriorStyleResourceKeys[i], InteriorStyleEnglishLabels[i]));

            // The backing fields are nulled first, so each property setter below starts from null
            // rather than from the old item.
            selectedInteriorRedesignMode = null;
            selectedInteriorRoomType = null;
            selectedInteriorStyle = null;
            SelectedInteriorRedesignMode = InteriorRedesignModes.FirstOrDefault(item =>
                string.Equals(item.Action, previousAction, StringComparison.OrdinalIgnoreCase)) ?? InteriorRedesignModes.FirstOrDefault();
            // Clamps the saved index to the new list length. Example: a saved style index 7 with 5
            // styles selects index 4. The list must not be empty, because Count - 1 would then be
            // -1.
            SelectedInteriorRoomType = InteriorRoomTypes[Math.Min(roomIndex, InteriorRoomTypes.Count - 1)];
            SelectedInteriorStyle = InteriorStyles[Math.Min(styleIndex, InteriorStyles.Count - 1)];
        }

        /// <summary>
        /// Does nothing when MaoPiAutoRender is not in the list, for example before
        /// BuildInteriorRedesignOptions has run. Otherwise it writes only the backing field rather
        /// than the SelectedInteriorRedesignMode setter. It marks exactly the matching item, by
        /// reference, as IsSelected, and raises the mode and both comparison-image properties
        /// itself.
        /// </summary>
        private void ResetInteriorRedesignModeToDefault()
        {
            var defaultMode = InteriorRedesignModes.FirstOrDefault(item =>
                string.Equals(item.Action, "MaoPiAutoRender", StringComparison.OrdinalIgnoreCase));
            if (defaultMode == null)
                return;

            selectedInteriorRedesignMode = defaultMode;
            foreach (var item in InteriorRedesignModes)
                item.IsSelected = ReferenceEquals(item, defaultMode);
            OnPropertyChanged(nameof(SelectedInteriorRedesignMode));
            OnPropertyChanged(nameof(DefaultComparisonBeforeImagePath));
            OnPropertyChanged(nameof(DefaultComparisonAfterImagePath));
        }

        private void InteriorRedesignMode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked card's DataContext is the mode item. Clicks on anything else fall
            // through without being handled.
            if (sender is FrameworkElement element &&
                element.DataContext is InteriorRedesignModeItem item)
            {
                SelectedInteriorRedesignMode = item;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs only while an interior redesign skill is current, a main window exists and a mode
        /// is selected. ConfigureInHost comes first because the steps after it push images, the
        /// requirements text and the room and style into whatever module the host holds once it is
        /// configured. A null requirements box sends an empty prompt.
        /// </summary>
        private void SwitchInteriorRedesignModeInHost()
        {
            if (!IsInteriorRedesignSkill(CurrentSkill) || mainWindow == null || selectedInteriorRedesignMode == null)
                return;

            SkillRouter.ConfigureInHost(mainWindow, selectedInteriorRedesignMode.Action);
            ApplyAttachedImagesToHostedModule();
            ApplyPromptToHostedModule(TB_InteriorRequirements?.Text ?? "");
            ApplyInteriorRedesignParametersToHostedModule();
            NotifyPreviewStateChanged();
        }

        /// <summary>
        /// Sends the localized strings for the resource keys through LanguageManager.GetString,
        /// which has no English fallback, rather than the displayed list text. The displayed index
        /// is clamped to 0 or more and then to the key array's last entry. The call only happens
        /// when the hosted module is a WindowRender.
        /// </summary>
        private void ApplyInteriorRedesignParametersToHostedModule()
        {
            if (!IsInteriorRedesignSkill(CurrentSkill) || HostedModule is not WindowRender windowRender)
                return;

            var roomIndex = Math.Max(0, InteriorRoomTypes.IndexOf(selectedInteriorRoomType));
            var styleIndex = Math.Max(0, InteriorStyles.IndexOf(selectedInteriorStyle));
            var room = LanguageManager.GetString(InteriorRoomTypeResourceKeys[Math.Min(roomIndex, InteriorRoomTypeResourceKeys.Length - 1)]);
            var style = LanguageManager.GetString(InteriorStyleResourceKeys[Math.Min(styleIndex, InteriorStyleResourceKeys.Length - 1)]);
            windowRender.ApplyInteriorRedesignParameters(room, style);
        }

        /// <summary>
        /// Chooses the preview image for a design-toolset action. The three Arch actions resolve to
        /// file paths under the app root, while all other actions use "/Resource" paths. Unknown
        /// actions fall back to room_design.png.
        /// </summary>
        private static string GetDesignToolsetPreviewPath(string action)
        {
            switch (action)
            {
                case "MaoPiAutoRender":
                    return "/Resource/interior_redesign_rough_before.jpg";
                case "EmptyRoomNSoftDesign":
                    return "/Resource/clearfurniture_before.png";
                case "MaoPi":
                    return "/Resource/partmask_gen_after.png";
                case "TiKuai":
                    return "/Resource/interior_tool_white_model.png";
                case "SuRender":
                    return "/Resource/interior_tool_2d_collage.png";
                case "3Ddetailedrender":
                    return "/Resource/interior_tool_3d_render.png";
                case "RoomFurnRemove":
                    return "/Resource/clearfurniture_after.png";
                case "FurnitureList":
                    return "/Resource/interior_tool_furniture_list.png";
                case "LayoutGeneration":
                    return "/Resource/interior_tool_layout_generation.png";
                case "LayoutRender":
                    return "/Resource/interior_tool_layout_render.png";
                case "ArchPlanDesign":
                    return GetLegacyArchitecturePreviewPath("archi-massing.jpg");
                case "ArchAerialRender":
                    return GetLegacyArchitecturePreviewPath("archi-aerialview.jpg");
                case "ArchDetailRender":
                    return GetLegacyArchitecturePreviewPath("archi-detailed.jpg");
                default:
                    return "/Resource/room_design.png";
            }
        }

        /// <summary>
        /// Builds root/sys/imgs/CloudService/examples/fileName. It does not check that the file
        /// exists.
        /// </summary>
        private static string GetLegacyArchitecturePreviewPath(string fileName)
        {
            var root = SysUtils.GetAppRootPath();
            return Path.Combine(root, "sys", "imgs", "CloudService", "examples", fileName);
        }

        /// <summary>
        /// Rebuilds the example strip for CurrentSkill. It shows at most four real examples, and
        /// View More is visible only when there are more. Example: 6 examples show 4 cards and turn
        /// View More on, while exactly 4 examples leave it collapsed.
        /// </summary>
        private void RefreshExamples()
        {
            ExampleItems.Clear();
            ViewMoreVisibility = Visibility.Collapsed;

            // With no current skill the strip stays empty, and only the two visibilities that can
            // change here are raised before returning.
            if (CurrentSkill == null)
            {
                OnPropertyChanged(nameof(ViewMoreVisibility));
                OnPropertyChanged(nameof(ExampleStripVisibility));
                return;
            }

            if (CurrentSkill.Examples.Count > 0)
            {
                foreach (var item in CurrentSkill.Examples.Take(4))
                    ExampleItems.Add(item);

                ViewMoreVisibility = CurrentSkill.Examples.Count > 4 ? Visibility.Visible : Visibility.Collapsed;
            }

            // For Img2DXF, the DXF selection is kept if some example still has that DxfPath
            // (compared case-insensitively). Otherwise the first example's DxfPath is used, or
            // null when there are no examples.
            if (IsImageToDxfSkill(CurrentSkill))
            {
                var selectedItem = CurrentSkill.Examples.FirstOrDefault(item =>
                    string.Equals(item.DxfPath, selectedDxfExamplePath, StringComparison.OrdinalIgnoreCase));
                if (selectedItem == null)
                    SelectedDxfExamplePath = CurrentSkill.Examples.FirstOrDefault()?.DxfPath;

                OnPropertyChanged(nameof(SelectedDxfExampleName));
            }

            // Placeholders pad the strip only when the skill allows them, it is not local screen
            // render, and at most one real example is shown.
            if (CurrentSkill.ShowExamplePlaceholders &&
                !IsLocalScreenRenderSkill(CurrentSkill) &&
                ExampleItems.Count <= 1)
            {
                // Fills up to the target count. Example: a PromptFirst skill has a target of 3, so
                // 0 real examples give 3 placeholders and 1 real example gives 2. Other skills
                // have a target of 4, giving 4 or 3 placeholders.
                var placeholderCount = ExampleItems.Count == 0 ? GetExamplePlaceholderTargetCount() : GetExamplePlaceholderTargetCount() - 1;

                for (int i = 0; i < placeholderCount; i++)
                {
                    ExampleItems.Add(new SkillExample
                    {
                        Title = LanguageManager.GetString("Skills_ExampleComingSoon"),
                        IsPlaceholder = true
                    });
                }
            }

            OnPropertyChanged(nameof(ViewMoreVisibility));
            OnPropertyChanged(nameof(ExampleStripVisibility));
            OnPropertyChanged(nameof(DxfExampleStripVisibility));
        }

        /// <summary>
        /// A PromptFirst skill gets a target of 3 cards. A null skill and every other input mode
        /// get 4.
        /// </summary>
        private int GetExamplePlaceholderTargetCount()
        {
            if (CurrentSkill == null || CurrentSkill.InputMode != SkillInputMode.PromptFirst)
                return 4;

            return 3;
        }

        private void SkillItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is SkillDescriptor item)
            {
                SelectSkill(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Popular entries wrap a SkillDescriptor. An entry with a null Skill is ignored and the
        /// click keeps bubbling.
        /// </summary>
        private void PopularSkillItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is SkillOverviewItem item &&
                item.Skill != null)
            {
                SelectSkill(item.Skill);
                e.Handled = true;
            }
        }

        private void DesignToolsetBack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseDesignToolset();
            e.Handled = true;
        }

        /// <summary>
        /// Closes the local screen render panel by clearing the flag directly, then refreshes the
        /// bindings that depend on it.
        /// </summary>
        private void LocalScreenRenderBack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isLocalScreenRenderPanelOpen = false;
            NotifyLocalScreenRenderPanelStateChanged();
            e.Handled = true;
        }

        /// <summary>
        /// Same as SkillItem_MouseLeftButtonDown, except keepDesignToolsetOpen is true for items
        /// chosen inside the toolset.
        /// </summary>
        private void DesignToolsetItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is SkillDescriptor item)
            {
                SelectSkill(item, keepDesignToolsetOpen: true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clicks on disabled examples are left unhandled, so they bubble on.
        /// </summary>
        private void ExampleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.DataContext is not SkillExample item ||
                !item.IsEnabled)
                return;

            ApplyExample(item);
            e.Handled = true;
        }

        /// <summary>
        /// Only examples that carry a DxfPath can be picked as the DXF selection.
        /// </summary>
        private void DxfExampleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is SkillExample item &&
                !string.IsNullOrEmpty(item.DxfPath))
            {
                SelectedDxfExamplePath = item.DxfPath;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A blank prompt leaves the existing prompt text alone. Otherwise the caret moves to the
        /// end of the new text. The image and reference image are resolved to real files, and any
        /// that cannot be found are dropped. Composer state is pushed to the hosted module even
        /// when nothing was attached.
        /// </summary>
        private void ApplyExample(SkillExample example)
        {
            if (example == null || !example.IsEnabled)
                return;

            if (!string.IsNullOrWhiteSpace(example.Prompt))
            {
                TB_SkillsPrompt.Text = example.Prompt;
                TB_SkillsPrompt.CaretIndex = TB_SkillsPrompt.Text.Length;
            }

            var paths = new[] { example.ImagePath, example.ReferenceImagePath }
                .Select(ResolveExampleInputPath)
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .ToList();

            if (paths.Count > 0)
                AttachImages(paths);

            ApplyComposerStateToHostedModule();
        }

        /// <summary>
        /// An existing file path, or a blank value, is returned unchanged. Any other path is
        /// treated as a resource compiled into this assembly. Example: "/Resource/x.jpg" becomes
        /// the relative URI "/AssemblyName;component/Resource/x.jpg" and is copied to
        /// GetTempPath()/DesignToolbox/skill_examples/x.jpg. Any exception returns null, which the
        /// caller then filters out.
        /// </summary>
        private static string ResolveExampleInputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path))
                return path;

            try
            {
                var resourcePath = path.TrimStart('/', '\\');
                var assemblyName = typeof(SkillsShell).Assembly.GetName().Name;
                var resource = Application.GetResourceStream(new Uri($"/{assemblyName};component/{resourcePath}", UriKind.Relative));
                if (resource?.Stream == null)
                    return null;

                var cacheDirectory = Path.Combine(Path.GetTempPath(), "DesignToolbox", "skill_examples");
                Directory.CreateDirectory(cacheDirectory);

                // The cache file is named only by the resource's file name. Resources with the
                // same name in different folders therefore share one file, and a file that is
                // already there is reused without comparing contents.
                var fileName = Path.GetFileName(resourcePath);
                var targetPath = Path.Combine(cacheDirectory, fileName);
                if (File.Exists(targetPath))
                {
                    // The stream is disposed on the early return too, because the using block
                    // below is skipped.
                    resource.Stream.Dispose();
                    return targetPath;
                }

                using (resource.Stream)
                using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    resource.Stream.CopyTo(output);
                }

                return targetPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clicking the empty-state area behaves exactly like the upload button.
        /// </summary>
        private void EmptyUpload_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            B_Upload_Click(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Raises every binding that depends on preview state, and refreshes the multi-view input,
        /// the input preview layout and the result actions. It then forces the three main surfaces'
        /// visibility in case their bindings have not re-evaluated yet.
        /// </summary>
        private void NotifyPreviewStateChanged()
        {
            OnPropertyChanged(nameof(ExampleStripVisibility));
            OnPropertyChanged(nameof(DxfExampleStripVisibility));
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(HostedContentVisibility));
            OnPropertyChanged(nameof(ShellInputPreviewVisibility));
            OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
            RefreshMultiViewInteractiveInput();
            NotifyShellInputPreviewLayoutChanged();
            NotifyResultActionStateChanged();
            OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
            OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
            OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
            OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
            OnPropertyChanged(nameof(Img2VideoExampleVisibility));
            OnPropertyChanged(nameof(FaceToggleVisibility));
            OnPropertyChanged(nameof(ComposerVisibility));
            OnPropertyChanged(nameof(ContinueEditingVisibility));

            SchedulePreviewSurfaceVisibilityRefresh();
        }

        /// <summary>
        /// Applies the visibilities now, again at Loaded priority, and again at ContextIdle
        /// priority. Each call bumps the version, so callbacks queued by an earlier call see a
        /// mismatch and stop. Example: two quick calls set the version to 1 and then 2, and only
        /// version 2's deferred passes run.
        /// </summary>
        private void SchedulePreviewSurfaceVisibilityRefresh()
        {
            var refreshVersion = ++previewSurfaceVisibilityRefreshVersion;
            ApplyPreviewSurfaceVisibility();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (refreshVersion != previewSurfaceVisibilityRefreshVersion)
                    return;

                ApplyPreviewSurfaceVisibility();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (refreshVersion != previewSurfaceVisibilityRefreshVersion)
                        return;

                    ApplyPreviewSurfaceVisibility();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// SetCurrentValue changes the visible value without removing any binding on Visibility. A
        /// null named element is skipped.
        /// </summary>
        private void ApplyPreviewSurfaceVisibility()
        {
            G_EmptyState?.SetCurrentValue(VisibilityProperty, EmptyStateVisibility);
            G_MultiViewDefaultCompare?.SetCurrentValue(VisibilityProperty, DefaultComparisonExamplesVisibility);
            CC_SkillsContent?.SetCurrentValue(VisibilityProperty, HostedContentVisibility);
        }

        /// <summary>
        /// Records a result for "continue editing" only after a submit, while the output face is
        /// showing, and only for a supported image. A path equal to the first attached input
        /// (ignoring case) leaves the stored result unchanged.
        /// </summary>
        private void CaptureContinueEditingResult(string imagePath)
        {
            if (!hasSubmittedCurrentSkill || !isOutputFace || !IsSupportedImageFile(imagePath))
                return;

            var existingInputPath = GetExistingAttachedImagePaths().FirstOrDefault();
            if (!string.IsNullOrEmpty(existingInputPath) &&
                string.Equals(existingInputPath, imagePath, StringComparison.OrdinalIgnoreCase))
                return;

            continueEditingResultPath = imagePath;
            OnPropertyChanged(nameof(ContinueEditingVisibility));
        }

        /// <summary>
        /// A pure check with no side effects. It returns false for a null skill, for outputs that
        /// are neither Image nor ImageGrid, and for Img2Video. Otherwise all five flags must agree:
        /// showing output, not running, submitted, a supported image result, and not showing the
        /// default example.
        /// </summary>
        internal static bool ShouldShowContinueEditing(
            SkillDescriptor skill,
            bool isOutput,
            bool isRunning,
            bool hasSubmitted,
            bool hasSupportedImageResult,
            bool isShowingDefaultExample)
        {
            if (skill == null ||
                (skill.OutputKind != SkillOutputKind.Image && skill.OutputKind != SkillOutputKind.ImageGrid) ||
                IsImg2VideoSkill(skill))
                return false;

            return isOutput && !isRunning && hasSubmitted && hasSupportedImageResult && !isShowingDefaultExample;
        }

        private void MultiViewCompareSurface_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMultiViewComparisonSlider();
        }

        /// <summary>
        /// Stops playback when the element is hidden. When it is shown, the clip is taken from
        /// Resource/img-to-video.mp4 under the base directory. Source is assigned only once, and
        /// the clip then restarts from zero. If the file is missing, nothing plays.
        /// </summary>
        private void Img2VideoExampleMedia_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not MediaElement media)
                return;

            if (!media.IsVisible)
            {
                media.Stop();
                return;
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "img-to-video.mp4");
            if (!File.Exists(path))
                return;

            if (media.Source == null)
                media.Source = new Uri(path, UriKind.Absolute);

            media.Position = TimeSpan.Zero;
            media.Play();
        }

        /// <summary>
        /// Loops the clip by rewinding and replaying, but only while it is still visible.
        /// </summary>
        private void Img2VideoExampleMedia_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media && media.IsVisible)
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
        }

        /// <summary>
        /// Captures the mouse so move and up events still arrive when the pointer leaves the
        /// surface during a drag.
        /// </summary>
        private void MultiViewCompareSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDraggingMultiViewComparisonSlider = true;
            if (sender is UIElement element)
                element.CaptureMouse();

            UpdateMultiViewComparisonFromMouse(e);
            e.Handled = true;
        }

        private void MultiViewCompareSurface_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDraggingMultiViewComparisonSlider)
                return;

            // If the button was released without an up event reaching this element, the drag ends
            // on the next move instead of continuing.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ReleaseMultiViewComparisonSlider(sender as UIElement);
                return;
            }

            UpdateMultiViewComparisonFromMouse(e);
            e.Handled = true;
        }

        private void MultiViewCompareSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ReleaseMultiViewComparisonSlider(sender as UIElement);
            e.Handled = true;
        }

        private void ReleaseMultiViewComparisonSlider(UIElement element)
        {
            isDraggingMultiViewComparisonSlider = false;
            element?.ReleaseMouseCapture();
        }

        /// <summary>
        /// Puts the ratio back to 0.5 and redraws the slider at that position.
        /// </summary>
        private void ResetMultiViewComparisonSlider()
        {
            multiViewComparisonSliderRatio = 0.5;
            UpdateMultiViewComparisonSlider();
        }
    }
}
