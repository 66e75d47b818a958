/*
 * A WPF user control that acts as its own binding source and turns the selected skill into the
 * shell's layout and visibility state. Almost every public property is computed on each read from
 * CurrentSkill together with flags such as narrow mode, the output-face toggle and whether a
 * hosted module is running. Because these values are not stored, they reach the UI only when a
 * PropertyChanged for them is raised. The CurrentSkill setter is the central point that does this.
 * It first refreshes each composer parameter set, then notifies every dependent property, and
 * finally reloads the input image, clip, comparison slider and examples. Loaded and Unloaded pair
 * up to keep exactly one language-change subscription while the control is in the visual tree.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Modules
{
    public partial class SkillsShell : UserControl, INotifyPropertyChanged
    {
        private string activeDesignToolsetMode = "";
        private readonly List<SkillDescriptor> hiddenSkillItems = new List<SkillDescriptor>();
        /// <summary>
        /// Starts at DateTime.MinValue, the earliest representable time, so any interval measured
        /// from it before the first toggle is as large as possible.
        /// </summary>
        private DateTime lastFullscreenToggleUtc = DateTime.MinValue;
        private string continueEditingResultPath = "";
        /// <summary>
        /// Fractional position of the multi-view comparison divider; 0.5 starts it halfway across.
        /// </summary>
        private double multiViewComparisonSliderRatio = 0.5;

        /// <summary>
        /// The collection properties here have plain setters that raise no PropertyChanged.
        /// Bindings follow changes to their items, so they should be changed in place rather than
        /// replaced.
        /// </summary>
        public ObservableCollection<SkillCategory> SkillGroups { get; set; } = new ObservableCollection<SkillCategory>();

        public ObservableCollection<SkillDescriptor> DesignToolsetItems { get; set; } = new ObservableCollection<SkillDescriptor>();

        public ObservableCollection<SkillExample> ExampleItems { get; set; } = new ObservableCollection<SkillExample>();

        public ObservableCollection<SkillComparisonExample> LocalScreenRenderExamples { get; set; } = new ObservableCollection<SkillComparisonExample>();

        public ObservableCollection<SkillOverviewItem> PopularSkillItems { get; set; } = new ObservableCollection<SkillOverviewItem>();

        /// <summary>
        /// Its Count feeds AttachedImagesVisibility, ExampleStripVisibility and
        /// ComposerAddImageSlotVisibility. Those are computed, so they refresh only when a
        /// notification for them is raised after the collection changes.
        /// </summary>
        public ObservableCollection<SkillAttachmentItem> AttachedImages { get; set; } = new ObservableCollection<SkillAttachmentItem>();

        public ObservableCollection<InteriorRedesignModeItem> InteriorRedesignModes { get; set; } = new ObservableCollection<InteriorRedesignModeItem>();

        public ObservableCollection<string> InteriorRoomTypes { get; set; } = new ObservableCollection<string>();

        public ObservableCollection<string> InteriorStyles { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// There are two fixed slots with zero-based SlotIndex values 0 and 1 and one-based labels
        /// "1" and "2". The constructor calls RefreshStyleTransferSlotLabels after these
        /// initializers have run.
        /// </summary>
        public ObservableCollection<SkillAttachmentSlotItem> StyleTransferAttachmentSlots { get; set; } = new ObservableCollection<SkillAttachmentSlotItem>
        {
            new SkillAttachmentSlotItem { SlotIndex = 0, IndexText = "1" },
            new SkillAttachmentSlotItem { SlotIndex = 1, IndexText = "2" }
        };

        public ObservableCollection<SkillAttachmentSlotItem> ObjectReplaceAttachmentSlots { get; set; } = new ObservableCollection<SkillAttachmentSlotItem>
        {
            new SkillAttachmentSlotItem { SlotIndex = 0, IndexText = "1" },
            new SkillAttachmentSlotItem { SlotIndex = 1, IndexText = "2" }
        };

        public Visibility ViewMoreVisibility { get; private set; } = Visibility.Collapsed;

        /// <summary>
        /// DataContext is set to the control itself so the XAML binds directly to these properties.
        /// AngleChanged is hooked after InitializeComponent because the camera control is created
        /// there. The option lists and slot labels are built before the skill catalog and popular
        /// items.
        /// </summary>
        public SkillsShell()
        {
            InitializeComponent();
            DataContext = this;
            SkillsMultiViewCameraControl.AngleChanged += SkillsMultiViewCameraControl_AngleChanged;
            BuildInteriorRedesignOptions();
            RefreshStyleTransferSlotLabels();
            RefreshObjectReplaceSlotLabels();
            BuildLocalScreenRenderExamples();
            BuildSkillCatalog();
            BuildPopularSkillItems();
        }

        /// <summary>
        /// Loaded can fire more than once, for example when the control is re-parented. Removing
        /// the handler before adding it keeps a single subscription. The catalog is then
        /// re-localized to pick up any language switch that happened while the control was
        /// unloaded.
        /// </summary>
        private void SkillsShell_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
            LanguageManager.LanguageChanged += OnLanguageChanged;
            RefreshSkillCatalogLocalization();
        }

        /// <summary>
        /// Detaching here stops LanguageManager from holding a reference to this control and
        /// calling it while it is out of the tree.
        /// </summary>
        private void SkillsShell_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Has three states: Collapsed frees the layout space, Hidden keeps the space but draws
        /// nothing, and Visible shows the actions. Space is reserved first and visibility is
        /// decided second.
        /// </summary>
        public Visibility ResultActionsVisibility => ShouldReserveResultActions() ? (ShouldShowResultActions() ? Visibility.Visible : Visibility.Hidden) : Visibility.Collapsed;

        /// <summary>
        /// The compare action is dropped for image-to-video and image-to-prompt skills. The
        /// download action is dropped only for image-to-prompt.
        /// </summary>
        public Visibility CompareActionVisibility => (IsImg2VideoSkill(CurrentSkill) || IsImageToPromptSkill(CurrentSkill)) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility DownloadActionVisibility => IsImageToPromptSkill(CurrentSkill) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Mask tools appear only for object-replace skills while the input face is shown.
        /// DefaultResultActionButtonsVisibility is their exact complement, so only one of the two
        /// button sets is ever visible.
        /// </summary>
        public Visibility ObjectReplaceMaskToolsVisibility => IsObjectReplaceSkill(CurrentSkill) && !isOutputFace ? Visibility.Visible : Visibility.Collapsed;

        public Visibility DefaultResultActionButtonsVisibility => ObjectReplaceMaskToolsVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// None of these five values is stored, so all of them are re-announced together whenever
        /// the skill, face or run state they read from changes.
        /// </summary>
        private void NotifyResultActionStateChanged()
        {
            OnPropertyChanged(nameof(ResultActionsVisibility));
            OnPropertyChanged(nameof(CompareActionVisibility));
            OnPropertyChanged(nameof(DownloadActionVisibility));
            OnPropertyChanged(nameof(ObjectReplaceMaskToolsVisibility));
            OnPropertyChanged(nameof(DefaultResultActionButtonsVisibility));
        }

        public bool IsObjectReplaceBrushActive => isObjectReplaceBrushActive;

        public bool IsObjectReplaceRectangleActive => isObjectReplaceRectangleActive;

        /// <summary>
        /// Six conditions are passed to ShouldShowContinueEditing, including whether
        /// continueEditingResultPath is a supported image file and whether the default comparison
        /// examples are currently shown.
        /// </summary>
        public Visibility ContinueEditingVisibility => ShouldShowContinueEditing(CurrentSkill, isOutputFace, isHostedModuleRunning, hasSubmittedCurrentSkill, IsSupportedImageFile(continueEditingResultPath), DefaultComparisonExamplesVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility ComposerVisibility => CurrentSkill != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The count is combined with the fixed limit text, so a promptTextLength of 150 displays
        /// as "150 / 2000".
        /// </summary>
        public string PromptLengthText => promptTextLength + " / 2000";

        public bool CanRunCurrentSkill => CanRunCurrentSkillCore();

        /// <summary>
        /// Interior-redesign skills skip CanRunCurrentSkillCore. For them the button is enabled
        /// whenever a skill is selected and nothing is running.
        /// </summary>
        public bool IsRunButtonEnabled => IsInteriorRedesignSkill(CurrentSkill)
            ? CurrentSkill != null && !isHostedModuleRunning
            : CanRunCurrentSkill;

        /// <summary>
        /// A notification is raised only on an actual change, so assigning the same value through a
        /// two-way binding does not trigger redundant updates.
        /// </summary>
        public bool IsSkillPickerOpen
        {
            get { return isSkillPickerOpen; }
            set
            {
                if (isSkillPickerOpen != value)
                {
                    isSkillPickerOpen = value;
                    OnPropertyChanged(nameof(IsSkillPickerOpen));
                }
            }
        }

        public Visibility AttachedImagesVisibility => AttachedImages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility NarrowSkillPickerVisibility => isNarrowMode ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// These are path-geometry strings. The open drawer draws a three-point chevron and the
        /// closed drawer draws three horizontal lines.
        /// </summary>
        public string RailToggleIcon => IsSkillRailDrawerOpen
            ? "M11,4 L6,9 L11,14"
            : "M2,4 H16 M2,9 H16 M2,14 H16";

        public Thickness ContentMargin => new Thickness(0, 6, 0, 6);

        /// <summary>
        /// Collapsed when there is no hosted module, or when none of the hosted content, shell
        /// input preview or multi-view input is visible. A WindowRender host shows the toggle
        /// unless the skill is local screen render. A MoreDetail host always shows it, and any
        /// other host type hides it.
        /// </summary>
        public Visibility FaceToggleVisibility =>
            HostedModule == null || (HostedContentVisibility != Visibility.Visible && ShellInputPreviewVisibility != Visibility.Visible && MultiViewInteractiveInputVisibility != Visibility.Visible)
                ? Visibility.Collapsed
                : HostedModule is WindowRender
                    ? IsLocalScreenRenderSkill(CurrentSkill) ? Visibility.Collapsed : Visibility.Visible
                    : HostedModule is MoreDetail
                        ? Visibility.Visible
                        : Visibility.Collapsed;

        /// <summary>
        /// IsInputFaceActive and IsOutputFaceActive are always opposites, derived from the single
        /// isOutputFace flag.
        /// </summary>
        public bool IsInputFaceActive => !isOutputFace;

        public bool IsOutputFaceActive => isOutputFace;

        /// <summary>
        /// Reads false until mainWindow is assigned.
        /// </summary>
        public bool IsSkillRailDrawerOpen => mainWindow != null && mainWindow.IsColWindowVisible();

        /// <summary>
        /// The counter is hidden in narrow mode, for read-only editors and for interior redesign,
        /// which uses its own composer.
        /// </summary>
        public Visibility PromptCounterVisibility =>
            isNarrowMode || IsPromptEditorReadOnly || IsInteriorRedesignSkill(CurrentSkill)
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility ComposerImageStripVisibility
        {
            get
            {
                if (!ShouldShowComposerImageStrip())
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Style-transfer and object-replace skills use the fixed two-slot strips instead, and
        /// interior redesign also suppresses the default strip.
        /// </summary>
        public Visibility DefaultComposerImageStripVisibility
        {
            get
            {
                if (!ShouldShowComposerImageStrip() ||
                    IsStyleTransferSkill(CurrentSkill) ||
                    IsObjectReplaceSkill(CurrentSkill) ||
                    IsInteriorRedesignSkill(CurrentSkill))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public Visibility StyleTransferFixedSlotsVisibility => IsStyleTransferSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ObjectReplaceFixedSlotsVisibility => IsObjectReplaceSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The add slot disappears once the attached count reaches GetCurrentMaxImages(). With a
        /// maximum of 3, two attachments keep it visible and three hide it.
        /// </summary>
        public Visibility ComposerAddImageSlotVisibility
        {
            get
            {
                if (!ShouldShowComposerImageStrip() || AttachedImages.Count >= GetCurrentMaxImages())
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Falls back to Root when the preview frame is unavailable, and returns 560 before layout
        /// has given either a size. In landscape mode a 1000x700 viewport with the upload button
        /// (66) and no interior reserve gives a width of 948 and a height limit of 700-70-66=564.
        /// That yields min(948, 564/(2/3)=846)*0.94 = 795.24, which is then passed to Clamp with
        /// bounds 280 and 720.
        /// </summary>
        public double MultiViewDefaultCompareSize
        {
            get
            {
                double viewportWidth = B_SkillsPreviewFrame?.ActualWidth ?? Root?.ActualWidth ?? 0;
                double viewportHeight = B_SkillsPreviewFrame?.ActualHeight ?? Root?.ActualHeight ?? 0;
                if (viewportWidth <= 0 || viewportHeight <= 0)
                {
                    return 560;
                }

                double horizontalReserve = 52;
                double uploadReserve = ExampleUploadButtonVisibility == Visibility.Visible ? 66 : 0;
                double verticalReserve = 92 + uploadReserve;
                double availableWidth = Math.Max(0, viewportWidth - horizontalReserve);
                double availableHeight = Math.Max(0, viewportHeight - verticalReserve);

                // Landscape examples use a 3:2 surface, so the height limit is divided by 2/3 to
                // express it as a width before comparing. In wide mode interior redesign also
                // subtracts 124 for its mode strip.
                if (IsLandscapeComparisonExampleSkill(CurrentSkill))
                {
                    const double landscapeSurfaceRatio = 2.0 / 3.0;
                    double interiorModeReserve = IsInteriorRedesignSkill(CurrentSkill) && !isNarrowMode ? 124 : 0;
                    double landscapeHeightLimit = Math.Max(0, viewportHeight - interiorModeReserve - 70 - uploadReserve);
                    double compareSize = Math.Min(availableWidth, landscapeHeightLimit / landscapeSurfaceRatio) * 0.94;
                    return Clamp(compareSize, 280, 720);
                }

                // In square mode an 800x600 viewport without the upload button leaves 748 by 508,
                // so square=508 and the size is 457.2 before Clamp(280, 860). If the reserves
                // consume the whole viewport, 360 is returned instead.
                double square = Math.Min(availableWidth, availableHeight);
                if (square <= 0)
                {
                    return 360;
                }

                double size = square * 0.90;
                // Below 280 the 0.90 scale still applies but the floor drops to 160. For example,
                // square=250 gives 225.
                if (square < 280)
                {
                    return Math.Max(160, size);
                }

                return Clamp(size, 280, 860);
            }
        }

        /// <summary>
        /// A landscape surface is two thirds as tall as it is wide, so a compare size of 720 gives
        /// a height of 480. Square skills use the size unchanged.
        /// </summary>
        public double DefaultComparisonSurfaceHeight
        {
            get
            {
                if (IsLandscapeComparisonExampleSkill(CurrentSkill))
                {
                    return MultiViewDefaultCompareSize * (2.0 / 3.0);
                }

                return MultiViewDefaultCompareSize;
            }
        }

        /// <summary>
        /// Uniform keeps the whole image inside the 3:2 surface, while UniformToFill crops to fill
        /// the square one.
        /// </summary>
        public Stretch DefaultComparisonImageStretch =>
            IsLandscapeComparisonExampleSkill(CurrentSkill)
                ? Stretch.Uniform
                : Stretch.UniformToFill;

        public double DefaultComparisonContainerHeight => DefaultComparisonSurfaceHeight;

        public Visibility InteriorToolPromptTemplateVisibility
        {
            get
            {
                if (!SupportsInteriorToolPromptTemplate(CurrentSkill))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The four tiers are 168 for interior redesign, 138 for fixed-slot skills, 122 when the
        /// image strip shows and 64 otherwise.
        /// </summary>
        public double PromptEditorMinHeight =>
            IsInteriorRedesignSkill(CurrentSkill)
                ? 168
                : (IsObjectReplaceSkill(CurrentSkill) || IsStyleTransferSkill(CurrentSkill)
                    ? 138
                    : (ShouldShowComposerImageStrip() ? 122 : 64));

        /// <summary>
        /// The top inset is 88 for fixed-slot skills and 72 when the image strip shows.
        /// PromptPlaceholderMargin uses matching top values of 90 and 76, which keeps the
        /// placeholder aligned with where the text starts.
        /// </summary>
        public Thickness PromptEditorPadding
        {
            get
            {
                if (IsObjectReplaceSkill(CurrentSkill) || IsStyleTransferSkill(CurrentSkill))
                {
                    return new Thickness(4, 88, 4, 6);
                }

                return ShouldShowComposerImageStrip()
                    ? new Thickness(4, 72, 4, 6)
                    : new Thickness(4, 6, 4, 6);
            }
        }

        public Thickness PromptPlaceholderMargin
        {
            get
            {
                if (IsObjectReplaceSkill(CurrentSkill) || IsStyleTransferSkill(CurrentSkill))
                {
                    return new Thickness(6, 90, 0, 0);
                }

                return ShouldShowComposerImageStrip()
                    ? new Thickness(6, 76, 0, 0)
                    : new Thickness(6, 6, 0, 0);
            }
        }

        public double RunButtonMinWidth => isNarrowMode ? 70 : 88;

        /// <summary>
        /// The chip width matches its title source: 144 for the fixed style-transfer label, 176 for
        /// the full layout-generation Title, and 112 for a ShortTitle.
        /// </summary>
        public double CurrentSkillChipWidth => IsStyleTransferSkill(CurrentSkill)
            ? 144
            : (IsLayoutGenerationSkill(CurrentSkill) ? 176 : 112);

        public string CurrentSkillChipTitle =>
            IsStyleTransferSkill(CurrentSkill)
                ? L("Skills_StyleTransfer", "Style Transfer")
                : (IsLayoutGenerationSkill(CurrentSkill)
                    ? CurrentSkill?.Title ?? L("Skills_LayoutGeneration", "Layout Generation")
                    : CurrentSkill?.ShortTitle ?? "");

        /// <summary>
        /// With no skill selected this returns Visible, because the MaxImages test applies only to
        /// a non-null skill. ExampleUploadButtonVisibility returns Collapsed in that same case.
        /// </summary>
        public Visibility ImageAttachButtonVisibility => IsInteriorRedesignSkill(CurrentSkill)
            ? Visibility.Collapsed
            : CurrentSkill != null && CurrentSkill.MaxImages <= 0 ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ExampleUploadButtonVisibility => CurrentSkill == null || CurrentSkill.MaxImages <= 0 ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The reference comparison means that reassigning the same instance does nothing, even if
        /// its fields have changed. The composer parameter sets are refreshed before any
        /// notification so that bindings read the new values. Any new property that depends on
        /// CurrentSkill has to be added to this notification list, or the UI will keep its old
        /// value.
        /// </summary>
        public SkillDescriptor CurrentSkill
        {
            get { return currentSkill; }
            set
            {
                if (!ReferenceEquals(currentSkill, value))
                {
                    currentSkill = value;
                    RefreshRenderEngineComposerParamsForCurrentSkill();
                    RefreshCollageRenderTypeComposerParamsForCurrentSkill(false);
                    RefreshNanoBananaComposerParamsForCurrentSkill();
                    RefreshGptImage2ComposerParamsForCurrentSkill();
                    RefreshStyleTransferComposerParamsForCurrentSkill();
                    RefreshImg2VideoComposerParamsForCurrentSkill();
                    RefreshLayoutComposerParamsForCurrentSkill();


                    OnPropertyChanged(nameof(CurrentSkill));
                    OnPropertyChanged(nameof(CurrentSkillChipWidth));
                    OnPropertyChanged(nameof(CurrentSkillChipTitle));
                    OnPropertyChanged(nameof(SkillHeaderTitle));
                    OnPropertyChanged(nameof(SkillsOverviewVisibility));
                    OnPropertyChanged(nameof(UploadFirstVisibility));
                    OnPropertyChanged(nameof(PromptFirstVisibility));
                    OnPropertyChanged(nameof(EmptyStateTitle));
                    OnPropertyChanged(nameof(DxfExamplePreviewVisibility));
                    OnPropertyChanged(nameof(DxfExampleStripVisibility));
                    OnPropertyChanged(nameof(AspectSelectorVisibility));
                    OnPropertyChanged(nameof(RenderEngineComposerParamsVisibility));
                    OnPropertyChanged(nameof(CollageRenderTypeComposerParamsVisibility));
                    OnPropertyChanged(nameof(NanoBananaProComposerParamsVisibility));
                    OnPropertyChanged(nameof(GptImage2ComposerParamsVisibility));
                    OnPropertyChanged(nameof(StyleTransferComposerParamsVisibility));
                    OnPropertyChanged(nameof(ObjectReplaceComposerParamsVisibility));
                    OnPropertyChanged(nameof(Img2VideoComposerParamsVisibility));
                    OnPropertyChanged(nameof(LayoutGenerationComposerParamsVisibility));
                    OnPropertyChanged(nameof(LayoutRenderComposerParamsVisibility));
                    OnPropertyChanged(nameof(NanoBananaResolutionSelectorEnabled));
                    OnPropertyChanged(nameof(ParameterDrawerVisibility));
                    OnPropertyChanged(nameof(ImageAttachButtonVisibility));
                    OnPropertyChanged(nameof(ExampleUploadButtonVisibility));
                    OnPropertyChanged(nameof(ComposerImageStripVisibility));
                    OnPropertyChanged(nameof(DefaultComposerImageStripVisibility));
                    OnPropertyChanged(nameof(StyleTransferFixedSlotsVisibility));
                    OnPropertyChanged(nameof(ObjectReplaceFixedSlotsVisibility));
                    OnPropertyChanged(nameof(ComposerAddImageSlotVisibility));
                    OnPropertyChanged(nameof(PromptEditorMinHeight));
                    OnPropertyChanged(nameof(PromptEditorPadding));
                    OnPropertyChanged(nameof(PromptPlaceholderMargin));
                    OnPropertyChanged(nameof(PromptPlaceholder));
                    OnPropertyChanged(nameof(IsPromptEditorReadOnly));
                    OnPropertyChanged(nameof(PromptCounterVisibility));
                    OnPropertyChanged(nameof(InteriorRedesignComposerVisibility));
                    OnPropertyChanged(nameof(DefaultPromptComposerVisibility));
                    OnPropertyChanged(nameof(InteriorRedesignModeStripVisibility));
                    OnPropertyChanged(nameof(ExampleTitle));
                    OnPropertyChanged(nameof(ExampleStripVisibility));
                    OnPropertyChanged(nameof(EmptyStateVisibility));
                    OnPropertyChanged(nameof(HostedContentVisibility));
                    OnPropertyChanged(nameof(ShellInputPreviewVisibility));
                    OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
                    // The multi-view input, the preview layout and the result actions are
                    // refreshed after the visibility notifications they sit alongside.
                    RefreshMultiViewInteractiveInput();
                    NotifyShellInputPreviewLayoutChanged();
                    NotifyResultActionStateChanged();
                    OnPropertyChanged(nameof(ContinueEditingVisibility));
                    OnPropertyChanged(nameof(SelectedDxfExampleName));
                    OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
                    OnPropertyChanged(nameof(LocalScreenRenderInputVisibility));
                    OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
                    OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
                    OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
                    OnPropertyChanged(nameof(Img2VideoExampleVisibility));
                    OnPropertyChanged(nameof(DefaultComparisonBeforeImagePath));
                    OnPropertyChanged(nameof(DefaultComparisonAfterImagePath));
                    OnPropertyChanged(nameof(MultiViewDefaultCompareSize));
                    OnPropertyChanged(nameof(DefaultComparisonImageStretch));
                    OnPropertyChanged(nameof(DefaultComparisonSurfaceHeight));
                    OnPropertyChanged(nameof(DefaultComparisonContainerHeight));
                    OnPropertyChanged(nameof(InteriorToolPromptTemplateVisibility));
                    OnPropertyChanged(nameof(FaceToggleVisibility));
                    OnPropertyChanged(nameof(ComposerVisibility));
                    OnPropertyChanged(nameof(CanRunCurrentSkill));

                    // These steps run last. They reload the input image, update the hosted-content
                    // clip, reset the comparison slider and reload the examples for the new skill.
                    RefreshLocalScreenRenderInputImage();
                    UpdateHostedContentClip();
                    ResetMultiViewComparisonSlider();
                    RefreshExamples();
                }
            }
        }

        /// <summary>
        /// Visible only for a selected skill that is not prompt-first, local screen render, a
        /// default-comparison example skill or image-to-DXF. With a null skill it is Collapsed.
        /// </summary>
        public Visibility UploadFirstVisibility => CurrentSkill != null &&
                                                  CurrentSkill.InputMode != SkillInputMode.PromptFirst &&
                                                  !IsLocalScreenRenderSkill(CurrentSkill) &&
                                                  !IsDefaultComparisonExampleSkill(CurrentSkill) &&
                                                  !IsImageToDxfSkill(CurrentSkill)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility PromptFirstVisibility => CurrentSkill != null && CurrentSkill.InputMode == SkillInputMode.PromptFirst
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// The Action is matched case-insensitively. A null skill gives a null Action, which fails
        /// the comparison and falls through to the later checks.
        /// </summary>
        public string EmptyStateTitle => string.Equals(CurrentSkill?.Action, "Img2DXF", StringComparison.OrdinalIgnoreCase)
            ? LanguageManager.GetString("Skills_ImageToDxfUploadTitle")
            : (IsImageToPromptSkill(CurrentSkill)
                ? LanguageManager.GetString("Skills_ImageToPromptUploadTitle")
                : LanguageManager.GetString("Skills_ImagePreview"));

        /// <summary>
        /// The strip hides as soon as an image is attached or the skill has been submitted, and it
        /// never appears for default-comparison or image-to-DXF skills.
        /// </summary>
        public Visibility ExampleStripVisibility =>
            CurrentSkill != null && ExampleItems.Count > 0 && AttachedImages.Count == 0 && !hasSubmittedCurrentSkill && !IsDefaultComparisonExampleSkill(CurrentSkill) && !IsImageToDxfSkill(CurrentSkill)
                ? Visibility.Visible
                : Visibility.Collapsed;

        public Visibility AspectSelectorVisibility => CurrentSkill != null && CurrentSkill.InputMode == SkillInputMode.PromptFirst
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Each parameter panel follows one skill predicate. LayoutRender is matched directly on
        /// its Action string.
        /// </summary>
        public Visibility NanoBananaProComposerParamsVisibility => IsNanoBananaFamilySkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility RenderEngineComposerParamsVisibility => SupportsRenderEngineSelection(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility CollageRenderTypeComposerParamsVisibility => IsCollageRenderSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility GptImage2ComposerParamsVisibility => IsGptImage2Skill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility StyleTransferComposerParamsVisibility => IsStyleTransferSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ObjectReplaceComposerParamsVisibility => IsObjectReplaceSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility Img2VideoComposerParamsVisibility => IsImg2VideoSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility LayoutGenerationComposerParamsVisibility => IsLayoutGenerationSkill(CurrentSkill) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility LayoutRenderComposerParamsVisibility => CurrentSkill != null &&
                                                              string.Equals(CurrentSkill.Action, "LayoutRender", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// The resolution selector is enabled only for the Pro variant, even though the parameter
        /// panel shows for the whole family.
        /// </summary>
        public bool NanoBananaResolutionSelectorEnabled => IsNanoBananaProSkill(CurrentSkill);

        /// <summary>
        /// This is a constant Collapsed, so the drawer never becomes visible through this binding,
        /// even though the CurrentSkill setter notifies it.
        /// </summary>
        public Visibility ParameterDrawerVisibility => Visibility.Collapsed;

        /// <summary>
        /// The first matching check wins, so the order decides the result for any skill that
        /// matches more than one predicate. Otherwise prompt-first skills get the text-prompt hint,
        /// and all other cases, including a null skill, get the generic placeholder.
        /// </summary>
        public string PromptPlaceholder =>
            IsRemoveBackgroundSkill(CurrentSkill)
                ? LanguageManager.GetString("Skills_RemoveBackgroundImageHint")
                : IsRemoveWatermarkSkill(CurrentSkill)
                    ? LanguageManager.GetString("Skills_RemoveWatermarkImageHint")
                    : IsRoomFurnitureRemoveSkill(CurrentSkill)
                        ? LanguageManager.GetString("Skills_RoomFurnitureRemoveImageHint")
                        : IsStyleTransferSkill(CurrentSkill)
                            ? LanguageManager.GetString("Skills_StyleTransferImageHint")
                            : IsFurnitureListSkill(CurrentSkill)
                                ? LanguageManager.GetString("Skills_FurnitureListImageHint")
                                : IsObject6ViewSkill(CurrentSkill)
                                    ? LanguageManager.GetString("Skills_Object6ViewImageHint")
                                    : IsImg2VideoSkill(CurrentSkill)
                                        ? LanguageManager.GetString("Edit_PromptPlaceholder_Img2Video")
                                    : IsObjectReplaceSkill(CurrentSkill)
                                        ? LanguageManager.GetString("Skills_ObjectReplacePromptHint")
                                    : IsImageToPromptSkill(CurrentSkill)
                                        ? LanguageManager.GetString("Skills_ImageToPromptImageHint")
                                    : CurrentSkill != null && CurrentSkill.InputMode == SkillInputMode.PromptFirst
                                        ? LanguageManager.GetString("Skills_TextPromptPlaceholder")
                                        : LanguageManager.GetString("Skills_PromptPlaceholder");

        /// <summary>
        /// This covers the same skills that receive image-hint placeholders, except image-to-video,
        /// whose prompt stays editable.
        /// </summary>
        public bool IsPromptEditorReadOnly =>
            IsRemoveBackgroundSkill(CurrentSkill) ||
            IsRemoveWatermarkSkill(CurrentSkill) ||
            IsObjectReplaceSkill(CurrentSkill) ||
            IsObject6ViewSkill(CurrentSkill) ||
            IsImageToPromptSkill(CurrentSkill) ||
            IsRoomFurnitureRemoveSkill(CurrentSkill) ||
            IsStyleTransferSkill(CurrentSkill) ||
            IsFurnitureListSkill(CurrentSkill);

        /// <summary>
        /// Inputs are locked exactly while the hosted module is running.
        /// </summary>
        public bool CanEditSkillInputs => !isHostedModuleRunning;

        /// <summary>
        /// Prompt-first skills label their examples as prompt ideas, and every other case shows the
        /// try-an-example title.
        /// </summary>
        public string ExampleTitle => CurrentSkill != null && CurrentSkill.InputMode == SkillInputMode.PromptFirst
            ? LanguageManager.GetString("Skills_PromptIdeas")
            : LanguageManager.GetString("Skills_TryExample");
    }
}
