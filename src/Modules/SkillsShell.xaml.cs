/*
 * Supplies the bindable state of a WPF skills panel: computed Visibility, text, image-path and
 * size properties that the XAML reads, plus setters that raise PropertyChanged for every dependent
 * property when a backing field changes. Most visibility getters are derived from CurrentSkill,
 * AttachedImages, hasSubmittedCurrentSkill and the two local screen render images, so changing one
 * of these inputs must be followed by notices for the properties that read it. Layout sizes come
 * from the measured size of B_SkillsPreviewFrame or Root, with fixed fallbacks before layout has
 * run. Because those size getters have no backing field, the NotifyPopularSkillsLayoutChanged and
 * NotifyShellInputPreviewLayoutChanged helpers must be called whenever size or content changes.
 * Changes to the interior redesign selection are pushed into the hosted module from the property
 * setters.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Interfaces;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// SkillsShell.xaml 的交互逻辑
    /// </summary>
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// WPF path markup strings for the skill icons, using coordinates that stay within roughly
        /// a 20-unit square so one icon box size fits all of them.
        /// </summary>
        private const string IconHouse = "M3,10 L10,3 L17,10 M5,8.5 V16 H15 V8.5";
        private const string IconBuilding = "M4,17 V4 H11 V17 M11,9 H16 V17 M6,7 H9 M6,10 H9 M6,13 H9 M13,12 H14 M13,15 H14";
        private const string IconType = "M4,5 H16 M10,5 V16";
        private const string IconMonitor = "M3,4 H17 V13 H3 Z M7,16 H13 M10,13 V16";
        private const string IconCube = "M10,3 L17,7 V14 L10,18 L3,14 V7 Z M3,7 L10,11 L17,7 M10,11 V18";
        private const string IconCamera = "M3,7 H6 L7.5,5 H12.5 L14,7 H17 V16 H3 Z M10,10 A3,3 0 1,0 10,16 A3,3 0 1,0 10,10 M15,9 H15.01";
        private const string IconWand = "M4,16 L12,8 M12,3 L12.9,5.1 L15,6 L12.9,6.9 L12,9 L11.1,6.9 L9,6 L11.1,5.1 Z";
        private const string IconBanana = "M4,13 C7.5,15 12,14 14.5,11.5 C17,9 18,5 16,3 C14.6,1.6 11.5,3 8,6.5 C4.5,10 2.6,11.6 4,13 Z M5.5,14.5 C8,15 11,14 13.5,11.5 C16,9 17,5.8 16,3";
        private const string IconImage = "M3,4 H17 V16 H3 Z M3,13 L8,8 L12,12 L14,10 L17,13 M13,7 A1.2,1.2 0 1,0 13,7.01";
        private const string IconReplace = "M3,4 H11 V12 H3 Z M9,8 H17 V16 H9 Z M4,16 H7 M5.5,14.5 L7,16 L5.5,17.5";
        private const string IconEraser = "M3,13 L9,7 L15,13 L12,16 H6 Z M8,16 H16";
        private const string IconDroplet = "M10,3 C10,3 4,10 4,13 A6,6 0 0,0 16,13 C16,10 10,3 10,3 Z";
        private const string IconVideo = "M3,5 H17 V15 H3 Z M8,8 L13,10 L8,12 Z";
        private const string IconList = "M4,6 H16 M4,10 H16 M4,14 H11";
        private const string IconLayout = "M3,3 H17 V17 H3 Z M3,8 H17 M9,8 V17";
        private const string IconPen = "M4,16 L6,10 L12,4 L16,8 L10,14 Z M12,4 L16,8";
        private const string IconChat = "M3,4 H17 V13 H8 L4,17 V13 H3 Z";
        private MainWindow mainWindow;
        private SkillDescriptor currentSkill;
        private int promptTextLength;
        private bool isSkillPickerOpen;
        private bool hasSubmittedCurrentSkill;
        private bool isNarrowMode;
        private bool isOutputFace;
        private bool isLocalScreenRenderPanelOpen;
        private UserControl localScreenRenderParameterPanel;
        private ImageSource localScreenRenderResultImage;
        private ImageSource localScreenRenderInputImage;
        private WindowRender subscribedLocalScreenRender;
        private bool isSyncingAttachedImagesToHostedModule;
        private int hostedInputRestoreVersion;
        private int hostedInputPresentationRefreshVersion;
        private bool isRefreshingCollageRenderTypeOptions;
        private bool isDraggingMultiViewComparisonSlider;
        private bool isHostedModuleRunning;
        private bool isCompareActive;
        private bool isObjectReplaceBrushActive;
        private bool isObjectReplaceRectangleActive;
        private bool hasStartedObjectReplaceInputSession;
        private int hostedOutputPresentationRefreshVersion;
        private int previewSurfaceVisibilityRefreshVersion;
        private string selectedDxfExamplePath;
        private InteriorRedesignModeItem selectedInteriorRedesignMode;
        private string selectedInteriorRoomType;
        private string selectedInteriorStyle;
        private MoreDetail subscribedMoreDetailInputImages;
        /// <summary>
        /// Readable from outside but assigned only inside this class; HostedContentVisibility and
        /// HostedOutputLoadingVisibility treat null as no module to show.
        /// </summary>
        public UserControl HostedModule { get; private set; }
        /// <summary>
        /// Keeps one mode selected. The item IsSelected flags are updated before the notices go
        /// out, so bound items and the comparison images agree when the view refreshes. The host is
        /// switched last.
        /// </summary>
        public InteriorRedesignModeItem SelectedInteriorRedesignMode
        {
            get => selectedInteriorRedesignMode;
            set
            {
                // Null and the same instance are both ignored, so the mode cannot be cleared
                // through this setter, and reassigning the current mode does not switch the host
                // again.
                if (!ReferenceEquals(selectedInteriorRedesignMode, value) && value != null)
                {
                    selectedInteriorRedesignMode = value;
                    // Only the item that is reference-equal to value is marked selected. If value
                    // is not in InteriorRedesignModes, every item ends up deselected.
                    foreach (var item in InteriorRedesignModes)
                        item.IsSelected = ReferenceEquals(item, value);
                    OnPropertyChanged(nameof(SelectedInteriorRedesignMode));
                    // The before/after paths read selectedInteriorRedesignMode when the interior
                    // redesign skill is active, so they must be re-read after every mode change.
                    OnPropertyChanged(nameof(DefaultComparisonBeforeImagePath));
                    OnPropertyChanged(nameof(DefaultComparisonAfterImagePath));
                    SwitchInteriorRedesignModeInHost();
                }
            }
        }
        public string SelectedInteriorRoomType
        {
            get => selectedInteriorRoomType;
            set
            {
                // Ordinal comparison is case-sensitive, and null and "" count as different. A
                // repeated identical value raises no notice and is not re-applied to the hosted
                // module.
                if (!string.Equals(selectedInteriorRoomType, value, StringComparison.Ordinal))
                {
                    selectedInteriorRoomType = value;
                    OnPropertyChanged(nameof(SelectedInteriorRoomType));
                    ApplyInteriorRedesignParametersToHostedModule();
                }
            }
        }
        public string SelectedInteriorStyle
        {
            get => selectedInteriorStyle;
            set
            {
                // Same rule as the room type: the hosted module is updated only when the style
                // string actually changes.
                if (!string.Equals(selectedInteriorStyle, value, StringComparison.Ordinal))
                {
                    selectedInteriorStyle = value;
                    OnPropertyChanged(nameof(SelectedInteriorStyle));
                    ApplyInteriorRedesignParametersToHostedModule();
                }
            }
        }
        /// <summary>
        /// These three properties are keyed on the same predicate. The interior composer and mode
        /// strip show together, and the default prompt composer shows in every other case,
        /// including when no skill is selected.
        /// </summary>
        public Visibility InteriorRedesignComposerVisibility => IsInteriorRedesignSkill(CurrentSkill)
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility DefaultPromptComposerVisibility => IsInteriorRedesignSkill(CurrentSkill)
            ? Visibility.Collapsed
            : Visibility.Visible;
        public Visibility InteriorRedesignModeStripVisibility => IsInteriorRedesignSkill(CurrentSkill)
            ? Visibility.Visible
            : Visibility.Collapsed;
        /// <summary>
        /// Attached image 0 is the space photo and image 1 is the optional reference. The path
        /// properties give "" when a slot is empty, while the image-source properties give null.
        /// </summary>
        public string InteriorPrimaryImagePath => AttachedImages.Count > 0 ? AttachedImages[0].FilePath : "";
        public string InteriorReferenceImagePath => AttachedImages.Count > 1 ? AttachedImages[1].FilePath : "";
        public ImageSource InteriorPrimaryImageSource => AttachedImages.Count > 0 ? AttachedImages[0].PreviewImage : null;
        public ImageSource InteriorReferenceImageSource => AttachedImages.Count > 1 ? AttachedImages[1].PreviewImage : null;
        /// <summary>
        /// These fragments are joined in the view into one sentence around the room-type, style and
        /// requirement inputs. The Chinese fragments carry their own punctuation, and the English
        /// ones rely on the surrounding layout.
        /// </summary>
        public string InteriorPromptPrefix => IsEnglish() ? "This space is" : "这个空间是";
        public string InteriorPromptDesignPrefix => IsEnglish() ? "and I want to redesign it as a" : "，我希望重新设计为";
        public string InteriorPromptStyleSuffix => IsEnglish() ? "style" : "风格的";
        public string InteriorPromptRequirementPrefix => IsEnglish() ? "Additional requirements:" : "。其他要求如下：";
        public string InteriorPrimarySlotLabel => IsEnglish() ? "Space" : "空间图";
        public string InteriorReferenceSlotLabel => IsEnglish() ? "Reference (optional)" : "参考图（可选）";
        public string InteriorRequirementsPlaceholder => IsEnglish()
            ? "Describe materials, lighting, furniture, or other requirements... (Ctrl+V to add an image)"
            : "输入材质、灯光、家具或其他要求……（可按 Ctrl+V 添加图片）";
        /// <summary>
        /// Public read, private write; a notice is raised only on a real change, so repeated
        /// assignments do not refresh bindings.
        /// </summary>
        public bool IsCompareActive
        {
            get => isCompareActive;
            private set
            {
                if (isCompareActive != value)
                {
                    isCompareActive = value;
                    OnPropertyChanged(nameof(IsCompareActive));
                }
            }
        }
        /// <summary>
        /// An open local screen render panel hides both the rail and the toolset panel. Otherwise
        /// the rail shows while activeDesignToolsetMode is null or empty, and the toolset panel
        /// shows once a mode is set.
        /// </summary>
        public Visibility RootSkillRailVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(activeDesignToolsetMode) || isLocalScreenRenderPanelOpen)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility DesignToolsetPanelVisibility
        {
            get
            {
                if (string.IsNullOrEmpty(activeDesignToolsetMode) || isLocalScreenRenderPanelOpen)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility LocalScreenRenderPanelVisibility => isLocalScreenRenderPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Compared by reference, so assigning the same control instance again raises no notice.
        /// </summary>
        public UserControl LocalScreenRenderParameterPanel
        {
            get => localScreenRenderParameterPanel;
            private set
            {
                if (!ReferenceEquals(localScreenRenderParameterPanel, value))
                {
                    localScreenRenderParameterPanel = value;
                    OnPropertyChanged(nameof(LocalScreenRenderParameterPanel));
                }
            }
        }
        /// <summary>
        /// Besides the image itself, this notifies the visibility properties bound near the result
        /// area, including the empty state and result actions. Any new property that reads this
        /// image must be added here to stay in sync.
        /// </summary>
        public ImageSource LocalScreenRenderResultImage
        {
            get => localScreenRenderResultImage;
            private set
            {
                if (!ReferenceEquals(localScreenRenderResultImage, value))
                {
                    localScreenRenderResultImage = value;
                    OnPropertyChanged(nameof(LocalScreenRenderResultImage));
                    OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
                    OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
                    OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
                    OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
                    OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
                    OnPropertyChanged(nameof(Img2VideoExampleVisibility));
                    OnPropertyChanged(nameof(EmptyStateVisibility));
                    OnPropertyChanged(nameof(ResultActionsVisibility));
                }
            }
        }
        /// <summary>
        /// Mirrors the result-image setter, except that it does not notify the result visibility or
        /// result actions, because those do not depend on the input image.
        /// </summary>
        public ImageSource LocalScreenRenderInputImage
        {
            get => localScreenRenderInputImage;
            private set
            {
                if (!ReferenceEquals(localScreenRenderInputImage, value))
                {
                    localScreenRenderInputImage = value;
                    OnPropertyChanged(nameof(LocalScreenRenderInputImage));
                    OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
                    OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
                    OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
                    OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
                    OnPropertyChanged(nameof(Img2VideoExampleVisibility));
                    OnPropertyChanged(nameof(EmptyStateVisibility));
                }
            }
        }
        /// <summary>
        /// Shown only for the local screen render skill, and only after a result exists.
        /// </summary>
        public Visibility LocalScreenRenderResultVisibility
        {
            get
            {
                if (!IsLocalScreenRenderSkill(CurrentSkill) || LocalScreenRenderResultImage == null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Together with LocalScreenRenderInputVisibility and LocalScreenRenderResultVisibility,
        /// this forms three exclusive states. With no images, examples show; with an input and no
        /// result, the input shows; with a result, the result shows whether or not an input exists.
        /// </summary>
        public Visibility LocalScreenRenderExamplesVisibility
        {
            get
            {
                if (!IsLocalScreenRenderSkill(CurrentSkill) || LocalScreenRenderResultImage != null || LocalScreenRenderInputImage != null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility MultiViewGeneratorExamplesVisibility
        {
            get
            {
                // The examples disappear as soon as an image is attached or a submission has
                // happened for the current skill, and they stay hidden after the attachments are
                // removed until hasSubmittedCurrentSkill is reset.
                if (!IsMultiViewGeneratorSkill(CurrentSkill) || AttachedImages.Count > 0 || hasSubmittedCurrentSkill)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility DefaultComparisonExamplesVisibility
        {
            get
            {
                // Image-to-video is excluded even if it passes the comparison-skill test, because
                // it has its own example panel (Img2VideoExampleVisibility) with the same hide
                // rules.
                if (!IsDefaultComparisonExampleSkill(CurrentSkill) || IsImg2VideoSkill(CurrentSkill) || AttachedImages.Count > 0 || hasSubmittedCurrentSkill)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility Img2VideoExampleVisibility
        {
            get
            {
                if (!IsImg2VideoSkill(CurrentSkill) || AttachedImages.Count > 0 || hasSubmittedCurrentSkill)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// The first matching test wins, so the order matters for any skill that satisfies more
        /// than one predicate. Action names are compared case-insensitively. The interior redesign
        /// case takes its path from the selected mode and yields null when no mode is selected, and
        /// every other skill yields null.
        /// </summary>
        public string DefaultComparisonBeforeImagePath => IsMultiViewGeneratorSkill(CurrentSkill) ? "/Resource/ai_multi_angle_gen_before.png"
            : IsObject6ViewSkill(CurrentSkill) ? "/Resource/multiview_before.jpg"
            : IsNanoBananaSkill(CurrentSkill) ? "/Resource/banana1_before.png"
            : IsNanoBananaProSkill(CurrentSkill) ? "/Resource/banana_pro_before.jpg"
            : IsGptImage2Skill(CurrentSkill) ? "/Resource/gpt_image2_before.png"
            : IsImage4KUpscalerSkill(CurrentSkill) ? "/Resource/upscale1_before.jpg"
            : IsRemoveBackgroundSkill(CurrentSkill) ? "/Resource/replacebg_before.jpg"
            : IsObjectReplaceSkill(CurrentSkill) ? "/Resource/objreplace_before.jpg"
            : IsRoomFurnitureRemoveSkill(CurrentSkill) ? "/Resource/clearfurniture_before.png"
            : IsRemoveWatermarkSkill(CurrentSkill) ? "/Resource/watermark_before.jpg"
            : IsStyleTransferSkill(CurrentSkill) ? "/Resource/int-restyle_before.jpg"
            : IsFurnitureListSkill(CurrentSkill) ? "/Resource/furlist_before.jpg"
            : string.Equals(CurrentSkill?.Action, "LayoutGeneration", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_layout_generation_before.jpg"
            : string.Equals(CurrentSkill?.Action, "LayoutRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_layout_render_before.jpg"
            : string.Equals(CurrentSkill?.Action, "TiKuai", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_white_model_before.jpg"
            : string.Equals(CurrentSkill?.Action, "3Ddetailedrender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_3d_render_before.jpg"
            : string.Equals(CurrentSkill?.Action, "SuRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_2d_collage_before.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_white_before.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_aerial_before.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_detail_before.jpg"
            : IsInteriorRedesignSkill(CurrentSkill) ? selectedInteriorRedesignMode?.BeforeImagePath
            : null;
        /// <summary>
        /// Must keep the same order and cases as DefaultComparisonBeforeImagePath, so each before
        /// image is paired with its matching after image.
        /// </summary>
        public string DefaultComparisonAfterImagePath => IsMultiViewGeneratorSkill(CurrentSkill) ? "/Resource/ai_multi_angle_gen_after.png"
            : IsObject6ViewSkill(CurrentSkill) ? "/Resource/multiview_after.jpg"
            : IsNanoBananaSkill(CurrentSkill) ? "/Resource/banana1_after.png"
            : IsNanoBananaProSkill(CurrentSkill) ? "/Resource/banana_pro_after.jpg"
            : IsGptImage2Skill(CurrentSkill) ? "/Resource/gpt_image2_after.png"
            : IsImage4KUpscalerSkill(CurrentSkill) ? "/Resource/upscale1_after.jpg"
            : IsRemoveBackgroundSkill(CurrentSkill) ? "/Resource/replacebg_after.jpg"
            : IsObjectReplaceSkill(CurrentSkill) ? "/Resource/objreplace_after.jpg"
            : IsRoomFurnitureRemoveSkill(CurrentSkill) ? "/Resource/clearfurniture_after.png"
            : IsRemoveWatermarkSkill(CurrentSkill) ? "/Resource/watermark_after.jpg"
            : IsStyleTransferSkill(CurrentSkill) ? "/Resource/int-restyle_after.jpg"
            : IsFurnitureListSkill(CurrentSkill) ? "/Resource/furlist_after.jpg"
            : string.Equals(CurrentSkill?.Action, "LayoutGeneration", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_layout_generation_after.jpg"
            : string.Equals(CurrentSkill?.Action, "LayoutRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_layout_render_after.jpg"
            : string.Equals(CurrentSkill?.Action, "TiKuai", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_white_model_after.jpg"
            : string.Equals(CurrentSkill?.Action, "3Ddetailedrender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_3d_render_after.jpg"
            : string.Equals(CurrentSkill?.Action, "SuRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/interior_2d_collage_after.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_white_after.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_aerial_after.jpg"
            : string.Equals(CurrentSkill?.Action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase) ? "/Resource/arch_exterior_detail_after.jpg"
            : IsInteriorRedesignSkill(CurrentSkill) ? selectedInteriorRedesignMode?.AfterImagePath
            : null;
        public Visibility LocalScreenRenderInputVisibility
        {
            get
            {
                if (!IsLocalScreenRenderSkill(CurrentSkill) || LocalScreenRenderResultImage != null || LocalScreenRenderInputImage == null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Only "architecture", ignoring case, picks the architectural title. Any other value,
        /// including null or empty, falls back to the interior title. L takes a resource key and an
        /// English fallback.
        /// </summary>
        public string DesignToolsetSelectedTitle => string.Equals(activeDesignToolsetMode, "architecture", StringComparison.OrdinalIgnoreCase)
            ? L("Skills_ArchitecturalAIRender", "Architectural AI Render")
            : L("Skills_InteriorAIRender", "Interior AI Render");
        /// <summary>
        /// With no skill selected, the header shows the explore text, and SkillsOverviewVisibility
        /// shows the overview instead of a skill.
        /// </summary>
        public string SkillHeaderTitle => CurrentSkill?.Title ?? L("Skills_ExploreMore", "Explore more skills");
        public Visibility SkillsOverviewVisibility => CurrentSkill == null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The column count is fixed. The row count and card size derive from it, and it is still
        /// raised in the layout notices so bindings re-read it.
        /// </summary>
        public int PopularSkillColumnCount => 3;
        public int PopularSkillRowCount
        {
            get
            {
                // An empty list is treated as one item, so the grid always has at least one row.
                // For example, 7 items gives ceil(7/3) = 3 rows, and 0 items gives 1 row.
                var count = Math.Max(1, PopularSkillItems.Count);
                return Math.Max(1, (int)Math.Ceiling((double)count / PopularSkillColumnCount));
            }
        }
        public double PopularSkillCardHeight => PopularSkillCardSize;
        public double PopularSkillCardWidth => PopularSkillCardSize;
        /// <summary>
        /// Cards are square: the side is the smaller of the per-column width and the per-row height
        /// after a 12-unit gap per cell, clamped to 118..184. Example with the 760x560 fallbacks
        /// and 3 rows: width (692-36)/3 ≈ 218.7, height (468-36)/3 = 144, so the side is 144.
        /// </summary>
        private double PopularSkillCardSize
        {
            get
            {
                var columns = PopularSkillColumnCount;
                var rows = PopularSkillRowCount;
                var availableWidth = GetPopularSkillAvailableWidth();
                var availableHeight = GetPopularSkillAvailableHeight();
                var widthByGrid = (availableWidth - columns * 12) / columns;
                var heightByGrid = (availableHeight - rows * 12) / rows;
                var maxSquareCard = Math.Min(widthByGrid, heightByGrid);
                return Clamp(maxSquareCard, 118d, 184d);
            }
        }
        /// <summary>
        /// Three cards plus three 12-unit gaps; this uses the same gap as the card-size
        /// calculation, so the grid fits its computed width.
        /// </summary>
        public double PopularSkillsMaxWidth => PopularSkillColumnCount * PopularSkillCardWidth + PopularSkillColumnCount * 12;
        public Visibility EmptyStateVisibility => ShouldShowEmptyState() ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DxfExamplePreviewVisibility => IsImageToDxfSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DxfExampleStripVisibility => Visibility.Collapsed;
        public string SelectedDxfExamplePath
        {
            // Null is exposed as "", while the setter compares the raw field case-insensitively.
            // Changing only the letter case of a path therefore raises no notice and keeps the old
            // casing.
            get => selectedDxfExamplePath ?? "";
            private set
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(selectedDxfExamplePath, value))
                {
                    selectedDxfExamplePath = value;
                    OnPropertyChanged(nameof(SelectedDxfExamplePath));
                    OnPropertyChanged(nameof(SelectedDxfExampleName));
                }
            }
        }
        public string SelectedDxfExampleName
        {
            get
            {
                // Looks up the example whose DxfPath matches, ignoring case. With no skill or no
                // match, only the file name is shown. For example, a matched example titled "Plan"
                // with path C:\a\b.dxf shows "Plan  ·  b.dxf".
                var example = CurrentSkill?.Examples.FirstOrDefault(item => string.Equals(item.DxfPath, selectedDxfExamplePath, StringComparison.OrdinalIgnoreCase));
                var fileName = string.IsNullOrEmpty(selectedDxfExamplePath) ? "" : Path.GetFileName(selectedDxfExamplePath);
                return example == null ? fileName : example.Title + "  ·  " + fileName;
            }
        }
        public Visibility HostedContentVisibility
        {
            get
            {
                // Order of precedence: the local screen render skill always hides hosted content,
                // then the shell input preview or the multi-view interactive input hides it, and
                // only then does a hosted module without an empty state show.
                if (IsLocalScreenRenderSkill(CurrentSkill)) return Visibility.Collapsed;
                if (ShouldShowShellInputPreview() || ShouldShowMultiViewInteractiveInput()) return Visibility.Collapsed;
                return HostedModule != null && !ShouldShowEmptyState() ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The loading overlay needs all three conditions: a hosted module, the output face
        /// showing, and the module running.
        /// </summary>
        public Visibility HostedOutputLoadingVisibility => HostedModule != null && isOutputFace && isHostedModuleRunning
            ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility ShellInputPreviewVisibility => ShouldShowShellInputPreview() ? Visibility.Visible : Visibility.Collapsed;
        public Visibility MultiViewInteractiveInputVisibility => ShouldShowMultiViewInteractiveInput() ? Visibility.Visible : Visibility.Collapsed;
        public int ShellInputPreviewColumnCount
        {
            get
            {
                // The tile count is the number of attached images, at least 1 and capped by
                // GetCurrentMaxImages. More than one tile means two columns. For example, with a
                // cap of 4 and 3 images: 2 columns, ceil(3/2) = 2 rows; with a cap of 1, it is
                // always 1x1.
                var count = Math.Max(1, Math.Min(GetCurrentMaxImages(), Math.Max(1, AttachedImages.Count)));
                return count > 1 ? 2 : 1;
            }
        }
        public int ShellInputPreviewRowCount
        {
            get
            {
                var count = Math.Max(1, Math.Min(GetCurrentMaxImages(), Math.Max(1, AttachedImages.Count)));
                return Math.Max(1, (int)Math.Ceiling((double)count / ShellInputPreviewColumnCount));
            }
        }
        public double ShellInputPreviewWidth => GetShellInputPreviewAvailableSize().Width;
        public double ShellInputPreviewHeight => GetShellInputPreviewAvailableSize().Height;
        /// <summary>
        /// Before layout, ActualWidth and ActualHeight are 0, so 760x380 is assumed. Chrome margins
        /// of 52 and 92 are then removed, with floors of 240 and 220. For example, a 600x300 frame
        /// gives 548 by max(220, 208) = 220.
        /// </summary>
        private Size GetShellInputPreviewAvailableSize()
        {
            var width = B_SkillsPreviewFrame?.ActualWidth ?? Root?.ActualWidth ?? 0;
            var height = B_SkillsPreviewFrame?.ActualHeight ?? Root?.ActualHeight ?? 0;
            if (width <= 0) width = 760;
            if (height <= 0) height = 380;
            var previewWidth = System.Math.Max(240, width - 52);
            var previewHeight = System.Math.Max(220, height - 92);
            return new Size(previewWidth, previewHeight);
        }
        /// <summary>
        /// The preview grid and size getters are computed on demand and have no backing field. Call
        /// this after attachments, the image cap or the frame size change, or the bindings keep
        /// stale values.
        /// </summary>
        private void NotifyShellInputPreviewLayoutChanged()
        {
            OnPropertyChanged(nameof(ShellInputPreviewColumnCount));
            OnPropertyChanged(nameof(ShellInputPreviewRowCount));
            OnPropertyChanged(nameof(ShellInputPreviewWidth));
            OnPropertyChanged(nameof(ShellInputPreviewHeight));
        }
        /// <summary>
        /// The width fallback is 760, and the usable width after 68 units of margin is held to
        /// 320..1040, so very wide frames do not stretch the cards past the card-size clamp.
        /// </summary>
        private double GetPopularSkillAvailableWidth()
        {
            var width = B_SkillsPreviewFrame?.ActualWidth ?? Root?.ActualWidth ?? 0;
            if (width <= 0) width = 760;
            return Clamp(width - 68, 320, 1040);
        }
        private double GetPopularSkillAvailableHeight()
        {
            // The fallback here is 560, not the 380 used for the input preview, and the result
            // never drops below 360.
            var height = B_SkillsPreviewFrame?.ActualHeight ?? Root?.ActualHeight ?? 0;
            if (height <= 0) height = 560;
            return Math.Max(360, height - 92);
        }
        /// <summary>
        /// Raise this after a resize or a change to PopularSkillItems, since none of these
        /// properties notify on their own.
        /// </summary>
        private void NotifyPopularSkillsLayoutChanged()
        {
            OnPropertyChanged(nameof(PopularSkillColumnCount));
            OnPropertyChanged(nameof(PopularSkillRowCount));
            OnPropertyChanged(nameof(PopularSkillCardWidth));
            OnPropertyChanged(nameof(PopularSkillCardHeight));
            OnPropertyChanged(nameof(PopularSkillsMaxWidth));
        }
    }
}
