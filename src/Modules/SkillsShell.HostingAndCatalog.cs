/*
 * Builds the skill catalog for the skills shell and manages the one module it hosts at a time.
 * doInit stores the main window, moves the skill rail into the main window's column and pushes the
 * shell's composer parameters into the hosted module. SetHostedModule and ClearHostedModule swap
 * that module, rewire its event subscriptions and raise a fixed list of property-change
 * notifications so bound visibilities recompute. BuildSkillCatalog fills SkillGroups and
 * hiddenSkillItems, and FindSkillByAction searches those two collections; popular items, action
 * lookups and selection all resolve through it, so the catalog has to exist before they run.
 * OnLanguageChanged rebuilds every list whose text is captured as strings and re-raises the
 * localized bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Services;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using UserControl = System.Windows.Controls.UserControl;

namespace AIDesktopTools.Modules;

public partial class SkillsShell : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Handles a language switch by re-raising localized bindings and rebuilding lists whose text
    /// was fixed when they were built. The work is passed to SysUtils.RunOnMain, so the property
    /// notifications and collection changes are made from the main thread.
    /// </summary>
    private void OnLanguageChanged()
    {
        SysUtils.RunOnMain(() =>
        {
            OnPropertyChanged(nameof(PromptPlaceholder));
            OnPropertyChanged(nameof(ExampleTitle));
            OnPropertyChanged(nameof(EmptyStateTitle));

            // Example titles and prompts are stored as plain strings when the example objects are
            // created, so the examples are recreated here rather than just re-notified.
            RefreshUtilityExamples();
            OnPropertyChanged(nameof(SelectedDxfExampleName));

            // 刷新风格迁移槽位标签
            RefreshStyleTransferSlotLabels();

            // 刷新物体替换槽位标签
            RefreshObjectReplaceSlotLabels();

            // 刷新室内重新设计选项
            BuildInteriorRedesignOptions();

            // 刷新热门技能和技能目录
            BuildPopularSkillItems();
            RefreshSkillCatalogLocalization();

            // 刷新室内重新设计的 prompt 前缀后缀
            OnPropertyChanged(nameof(InteriorPromptPrefix));
            OnPropertyChanged(nameof(InteriorPromptDesignPrefix));
            OnPropertyChanged(nameof(InteriorPromptStyleSuffix));
            OnPropertyChanged(nameof(InteriorPromptRequirementPrefix));
            OnPropertyChanged(nameof(InteriorPrimarySlotLabel));
            OnPropertyChanged(nameof(InteriorReferenceSlotLabel));
            OnPropertyChanged(nameof(InteriorRequirementsPlaceholder));
            OnPropertyChanged(nameof(CurrentSkillChipTitle));
            // Rebuilds the collage render-type parameters for the current skill without keeping
            // the current selection.
            RefreshCollageRenderTypeComposerParamsForCurrentSkill(preserveSelection: false);
        });
    }

    /// <summary>
    /// Attaches the shell to its main window and brings the hosted module up to date with the
    /// shell's state. The main window is stored first because EnsureSkillRailInChrome returns early
    /// while it is null. Each Apply call afterwards copies one group of composer parameters from
    /// the shell into the hosted module, so a module that exists before doInit runs still receives
    /// the current settings.
    /// </summary>
    public void doInit(MainWindow mainWindow)
    {
        this.mainWindow = mainWindow;
        EnsureSkillRailInChrome();
        UpdateSkillRailVisibility();

        // When a skill is already selected but nothing is hosted yet, the host is configured first
        // so that InitHostedModule and the Apply calls below have a module to act on.
        if (HostedModule == null && CurrentSkill != null)
        {
            ConfigureCurrentSkillInHost();
        }

        InitHostedModule();
        RefreshLocalScreenRenderPanelForCurrentSkill();
        ApplyAttachedImagesToHostedModule();
        ApplyPromptFirstStateToHostedModule();
        ApplyRenderEngineComposerParamsToHostedModule();
        ApplyCollageRenderTypeComposerParamsToHostedModule();
        ApplyNanoBananaComposerParamsToHostedModule();
        ApplyGptImage2ComposerParamsToHostedModule();
        ApplyStyleTransferComposerParamsToHostedModule();
        ApplyImg2VideoComposerParamsToHostedModule();
        ApplyObjectReplaceComposerParamsToHostedModule();
        ApplyLayoutComposerParamsToHostedModule();
        ApplyInteriorRedesignParametersToHostedModule();
    }

    /// <summary>
    /// Replaces the hosted module and resets the shell's view of it. The input-image subscription
    /// is cleared and the old module leaves hosted mode before the field changes, so events from
    /// the old module stop reaching the shell. The new subscriptions rely on casts: only a
    /// WindowRender gets the render-result subscription and only a MoreDetail gets the input-image
    /// subscription; any other type passes null, which clears them. The module is then initialized
    /// and every composer parameter group is pushed into it.
    /// </summary>
    public void SetHostedModule(UserControl module)
    {
        SubscribeHostedInputImageChanges(null);
        SetHostedMode(HostedModule, false);
        HostedModule = module;
        SetHostedMode(HostedModule, true);
        SubscribeLocalScreenRenderResult(HostedModule as WindowRender);
        SubscribeHostedInputImageChanges(HostedModule as MoreDetail);
        InitHostedModule();
        // Every newly hosted module starts on the input face with comparison turned off, and
        // ApplyFaceToHostedModule below pushes that face into it.
        isOutputFace = false;
        IsCompareActive = false;
        ApplyFaceToHostedModule();
        ApplyRenderEngineComposerParamsToHostedModule();
        ApplyCollageRenderTypeComposerParamsToHostedModule();
        ApplyNanoBananaComposerParamsToHostedModule();
        ApplyGptImage2ComposerParamsToHostedModule();
        ApplyStyleTransferComposerParamsToHostedModule();
        ApplyImg2VideoComposerParamsToHostedModule();
        ApplyObjectReplaceComposerParamsToHostedModule();
        ApplyLayoutComposerParamsToHostedModule();
        ApplyInteriorRedesignParametersToHostedModule();
        // These notifications let bindings recompute from the new HostedModule. A new computed
        // property that depends on the hosted module must be raised here and in ClearHostedModule,
        // or its binding keeps the old value.
        OnPropertyChanged(nameof(HostedModule));
        OnPropertyChanged(nameof(EmptyStateVisibility));
        OnPropertyChanged(nameof(HostedContentVisibility));
        OnPropertyChanged(nameof(ShellInputPreviewVisibility));
        OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
        RefreshMultiViewInteractiveInput();
        NotifyShellInputPreviewLayoutChanged();
        NotifyResultActionStateChanged();
        OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
        OnPropertyChanged(nameof(ExampleStripVisibility));
        OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
        OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
        OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
        OnPropertyChanged(nameof(Img2VideoExampleVisibility));
        OnPropertyChanged(nameof(FaceToggleVisibility));
        OnPropertyChanged(nameof(ComposerVisibility));
        OnPropertyChanged(nameof(IsInputFaceActive));
        OnPropertyChanged(nameof(IsOutputFaceActive));
        OnPropertyChanged(nameof(CanRunCurrentSkill));
    }

    /// <summary>
    /// Detaches the hosted module and returns the shell to its empty state. It does nothing when no
    /// module is hosted. SkillRouter is asked to cancel the module's work before the subscriptions
    /// and hosted mode are removed. The running state is then forced to false, so the shell does
    /// not keep showing a run that belonged to the removed module.
    /// </summary>
    public void ClearHostedModule()
    {
        if (HostedModule == null)
            return;

        SkillRouter.CancelHostedModule(HostedModule);

        SubscribeHostedInputImageChanges(null);
        SetHostedMode(HostedModule, false);
        SubscribeLocalScreenRenderResult(null);
        HostedModule = null;
        IsCompareActive = false;
        UpdateHostedModuleRunningState(false);
        OnPropertyChanged(nameof(HostedModule));
        OnPropertyChanged(nameof(EmptyStateVisibility));
        OnPropertyChanged(nameof(HostedContentVisibility));
        OnPropertyChanged(nameof(ShellInputPreviewVisibility));
        OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
        RefreshMultiViewInteractiveInput();
        NotifyShellInputPreviewLayoutChanged();
        NotifyResultActionStateChanged();
        OnPropertyChanged(nameof(LocalScreenRenderResultVisibility));
        OnPropertyChanged(nameof(ExampleStripVisibility));
        OnPropertyChanged(nameof(LocalScreenRenderExamplesVisibility));
        OnPropertyChanged(nameof(MultiViewGeneratorExamplesVisibility));
        OnPropertyChanged(nameof(DefaultComparisonExamplesVisibility));
        OnPropertyChanged(nameof(Img2VideoExampleVisibility));
        OnPropertyChanged(nameof(FaceToggleVisibility));
        OnPropertyChanged(nameof(ComposerVisibility));
        OnPropertyChanged(nameof(CanRunCurrentSkill));
    }

    /// <summary>
    /// Flips the drawer by passing the opposite of IsSkillRailDrawerOpen to SetSkillRailDrawerOpen.
    /// </summary>
    public void ToggleSkillRailDrawer()
    {
        SetSkillRailDrawerOpen(!IsSkillRailDrawerOpen);
    }

    /// <summary>
    /// Opening and closing is handed to the main window's parameter panel. The rail is first placed
    /// into the main window's column so the panel has the rail to show. Visibility is updated
    /// afterwards so it reflects the new panel state.
    /// </summary>
    public void SetSkillRailDrawerOpen(bool isOpen)
    {
        EnsureSkillRailInChrome();
        mainWindow?.openParamPanel(isOpen, false);
        UpdateSkillRailVisibility();
    }

    /// <summary>
    /// Marking the event handled stops the click from bubbling up to parent elements' handlers.
    /// </summary>
    private void RailToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SetSkillRailDrawerOpen(!IsSkillRailDrawerOpen);
        e.Handled = true;
    }

    private void B_ViewAllSkills_Click(object sender, RoutedEventArgs e)
    {
        SetSkillRailDrawerOpen(true);
        e.Handled = true;
    }

    /// <summary>
    /// Toggles the skill picker open or closed each time the current-skill chip is clicked.
    /// </summary>
    private void SkillChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        IsSkillPickerOpen = !IsSkillPickerOpen;
        e.Handled = true;
    }

    /// <summary>
    /// Clips a border's child to the rounded area inside the border's stroke. The radius is taken
    /// from the top-left corner only and reduced by the thicker of the two opposite stroke sides.
    /// Example: a 200×100 border with thickness 2 on every side and radius 12 gives a clip of
    /// 196×96 with both radii 10. A child with no room left gets no clip at all.
    /// </summary>
    private void RoundedClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border border)
            return;

        // The clip goes on the child, not the border, so any clip on the border itself is cleared.
        border.Clip = null;
        if (border.Child is FrameworkElement child)
        {
            var radius = border.CornerRadius.TopLeft;
            var innerWidth = Math.Max(0, e.NewSize.Width - border.BorderThickness.Left - border.BorderThickness.Right);
            var innerHeight = Math.Max(0, e.NewSize.Height - border.BorderThickness.Top - border.BorderThickness.Bottom);
            var innerRadiusX = Math.Max(0, radius - Math.Max(border.BorderThickness.Left, border.BorderThickness.Right));
            var innerRadiusY = Math.Max(0, radius - Math.Max(border.BorderThickness.Top, border.BorderThickness.Bottom));
            child.Clip = innerWidth <= 0 || innerHeight <= 0
                ? null
                : new RectangleGeometry
                {
                    Rect = new Rect(0, 0, innerWidth, innerHeight),
                    RadiusX = innerRadiusX,
                    RadiusY = innerRadiusY
                };
        }

        // The preview frame's size feeds several derived layout properties, so a resize of that
        // frame re-raises them and refreshes the comparison slider.
        if (border == B_SkillsPreviewFrame)
        {
            OnPropertyChanged(nameof(MultiViewDefaultCompareSize));
            OnPropertyChanged(nameof(DefaultComparisonSurfaceHeight));
            OnPropertyChanged(nameof(DefaultComparisonContainerHeight));
            NotifyShellInputPreviewLayoutChanged();
            NotifyPopularSkillsLayoutChanged();
            UpdateMultiViewComparisonSlider();
        }
    }

    private void HostedContentClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHostedContentClip();
    }

    /// <summary>
    /// Clips the hosted content to its own bounds so the hosted module cannot draw outside the
    /// content area. Before layout has given the control a size, its width and height are zero, and
    /// the clip is removed instead of being set to an empty rectangle.
    /// </summary>
    private void UpdateHostedContentClip()
    {
        if (CC_SkillsContent == null)
            return;

        var width = CC_SkillsContent.ActualWidth;
        var height = CC_SkillsContent.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            CC_SkillsContent.Clip = null;
            return;
        }

        CC_SkillsContent.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 0, 0);
    }

    private void Face_Input_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SetContentFace(false);
        e.Handled = true;
    }

    private void Face_Output_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SetContentFace(true);
        e.Handled = true;
    }

    /// <summary>
    /// Switches between the input face and the output face. Going to the input face always turns
    /// comparison off. For local screen render skills the face is not pushed into the hosted
    /// module, but the shell's own bindings still update. Switching to the output face also
    /// schedules a refresh of how the output is presented.
    /// </summary>
    private void SetContentFace(bool output)
    {
        isOutputFace = output;
        if (!output)
            IsCompareActive = false;
        if (!IsLocalScreenRenderSkill(CurrentSkill))
            ApplyFaceToHostedModule();
        OnPropertyChanged(nameof(HostedContentVisibility));
        OnPropertyChanged(nameof(ShellInputPreviewVisibility));
        OnPropertyChanged(nameof(MultiViewInteractiveInputVisibility));
        RefreshMultiViewInteractiveInput();
        NotifyShellInputPreviewLayoutChanged();
        NotifyResultActionStateChanged();
        OnPropertyChanged(nameof(FaceToggleVisibility));
        OnPropertyChanged(nameof(IsInputFaceActive));
        OnPropertyChanged(nameof(IsOutputFaceActive));
        OnPropertyChanged(nameof(HostedOutputLoadingVisibility));
        OnPropertyChanged(nameof(ContinueEditingVisibility));

        if (output)
            ScheduleHostedOutputPresentationRefresh();
    }

    /// <summary>
    /// Sends the face to the hosted module, where true means the input face. Only WindowRender and
    /// MoreDetail receive it; any other module type is left unchanged.
    /// </summary>
    private void ApplyFaceToHostedModule()
    {
        (HostedModule as WindowRender)?.SetHostedFace(!isOutputFace);
        (HostedModule as MoreDetail)?.SetHostedFace(!isOutputFace);
    }

    /// <summary>
    /// Restores the hosted module's presentation after full screen is left. Calls from other
    /// threads are re-posted to the dispatcher. The restore runs once at once, again at Loaded
    /// priority and once more at ContextIdle, so it also applies after later layout passes. The
    /// guard is checked again before each pass, because the hosted module may be replaced, or full
    /// screen entered again, between passes.
    /// </summary>
    public void RestoreHostedPresentationAfterFullScreenExit(System.Windows.Controls.UserControl expectedModule)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
                RestoreHostedPresentationAfterFullScreenExit(expectedModule)));
            return;
        }

        if (!CanRestoreHostedPresentationAfterFullScreenExit(expectedModule))
            return;

        RestoreHostedPresentationAfterFullScreenExitCore(expectedModule);

        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (!CanRestoreHostedPresentationAfterFullScreenExit(expectedModule))
                return;

            RestoreHostedPresentationAfterFullScreenExitCore(expectedModule);

            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (CanRestoreHostedPresentationAfterFullScreenExit(expectedModule))
                    RestoreHostedPresentationAfterFullScreenExitCore(expectedModule);
            }), DispatcherPriority.ContextIdle);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The guard holds only while the given module is still the hosted one and the main window is
    /// not in full screen. A null main window counts as not in full screen, because the test is
    /// against true.
    /// </summary>
    private bool CanRestoreHostedPresentationAfterFullScreenExit(System.Windows.Controls.UserControl expectedModule)
    {
        return expectedModule != null &&
               ReferenceEquals(expectedModule, HostedModule) &&
               mainWindow?.isEnterFullScreen != true;
    }

    /// <summary>
    /// Puts the module back into hosted mode and pushes the face again, then invalidates and forces
    /// a layout pass. The synchronous UpdateLayout runs before UpdateHostedContentClip so that the
    /// clip reads the real ActualWidth and ActualHeight, not zero or stale values.
    /// </summary>
    private void RestoreHostedPresentationAfterFullScreenExitCore(System.Windows.Controls.UserControl expectedModule)
    {
        SetHostedMode(expectedModule, true);
        ApplyFaceToHostedModule();
        NotifyPreviewStateChanged();

        CC_SkillsContent?.InvalidateMeasure();
        CC_SkillsContent?.InvalidateArrange();
        expectedModule.InvalidateMeasure();
        expectedModule.InvalidateArrange();
        CC_SkillsContent?.UpdateLayout();

        UpdateHostedContentClip();
        ScheduleHostedOutputPresentationRefresh();
    }

    /// <summary>
    /// Moves the skill rail out of this control and into the main window's column. A WPF element
    /// can have only one parent, so the rail is first removed from a Panel parent, or from a
    /// ContentControl parent that is not the main window's column host. The DataContext is set to
    /// the shell so the rail's bindings still resolve after the move. The local rail column is then
    /// shrunk to zero width. The method returns early until the main window and the rail both
    /// exist.
    /// </summary>
    public void EnsureSkillRailInChrome()
    {
        if (mainWindow == null || B_LeftSkillRail == null)
            return;

        if (B_LeftSkillRail.Parent is System.Windows.Controls.Panel panel)
            panel.Children.Remove(B_LeftSkillRail);
        else if (B_LeftSkillRail.Parent is ContentControl contentControl &&
                 !ReferenceEquals(contentControl, mainWindow.GetColWindowHost()))
            contentControl.Content = null;

        B_LeftSkillRail.DataContext = this;
        // Content is set only when the rail is not already there, so repeat calls do not reset the
        // column.
        if (!ReferenceEquals(mainWindow.GetColWindowContent(), B_LeftSkillRail))
            mainWindow.SetColWindowContent(B_LeftSkillRail);
        if (CD_SkillRail != null)
            CD_SkillRail.Width = new GridLength(0);
    }

    public void SelectSkillByAction(string action)
    {
        SelectSkillByAction(action, keepDesignToolsetOpen: false);
    }

    /// <summary>
    /// Accepts only the three architecture actions, compared without regard to case. Any other
    /// action, or one not found in the catalog, is ignored. The architecture toolset is opened
    /// first, and the skill is then selected with the toolset kept open.
    /// </summary>
    public void SelectArchitecturalSkillByAction(string action)
    {
        if (!string.Equals(action, "ArchPlanDesign", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "ArchAerialRender", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(action, "ArchDetailRender", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var nestedSkill = FindSkillByAction(action);
        if (nestedSkill == null)
            return;

        OpenDesignToolset("architecture");
        SelectSkill(nestedSkill, keepDesignToolsetOpen: true);
    }

    /// <summary>
    /// Does nothing for a null or empty action or an unknown action, so the current selection stays
    /// as it is.
    /// </summary>
    private void SelectSkillByAction(string action, bool keepDesignToolsetOpen)
    {
        if (string.IsNullOrEmpty(action))
            return;

        var skill = FindSkillByAction(action);
        if (skill != null)
            SelectSkill(skill, keepDesignToolsetOpen);
    }

    /// <summary>
    /// Looks up a skill by action without regard to case. Design-toolset entries are skipped, so an
    /// action that names a toolset entry returns null. The visible groups are searched before the
    /// hidden items, and the first match wins.
    /// </summary>
    private SkillDescriptor FindSkillByAction(string action)
    {
        if (string.IsNullOrEmpty(action))
            return null;

        return EnumerateAllSkillItems()
            .FirstOrDefault(item => !item.OpensDesignToolset && string.Equals(item.Action, action, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<SkillDescriptor> EnumerateAllSkillItems()
    {
        return SkillGroups.SelectMany(g => g.Items).Concat(hiddenSkillItems);
    }

    /// <summary>
    /// Returns false for null or empty input. Any other action counts as known only if
    /// KnownSkillActions contains it.
    /// </summary>
    public static bool IsKnownSkillAction(string action)
    {
        return !string.IsNullOrEmpty(action) && KnownSkillActions.Contains(action);
    }

    /// <summary>
    /// Rebuilds the whole catalog. Both collections are cleared first, so calling it again does not
    /// leave duplicate entries. Three groups are added to SkillGroups: design toolset entries plus
    /// local render, image-editing skills, and utilities. The design-specific skills go into
    /// hiddenSkillItems, which is not part of any group, but FindSkillByAction can still find them
    /// by action.
    /// </summary>
    private void BuildSkillCatalog()
    {
        SkillGroups.Clear();
        hiddenSkillItems.Clear();

        var localRender = CreateSkill(
            "WindowCapRender",
            L("Skills_LocalRender", "Local Screen Render"),
            "Screen Render",
            SkillInputMode.CaptureFirst);
        // Local render is flagged as a navigation entry, which sets it apart from the two toolset
        // entries listed beside it.
        localRender.IsNavigationEntry = true;

        SkillGroups.Add(new SkillCategory
        {
            Title = L("Skills_DesignToolset", "Design Toolset"),
            Items = new List<SkillDescriptor>
            {
                CreateDesignToolsetEntry("interior", L("Skills_InteriorAIRender", "Interior AI Render"), "Interior", IconHouse),
                CreateDesignToolsetEntry("architecture", L("Skills_ArchitecturalAIRender", "Architectural AI Render"), "Architecture", IconBuilding),
                localRender
            }
        });

        // These fifteen skills are not in any group, so they are not listed with the groups, but
        // FindSkillByAction and the architecture selection path can still reach them.
        hiddenSkillItems.AddRange(new[]
        {
            CreateSkill("MaoPiAutoRender", L("Skills_InteriorRedesign", IsEnglish() ? "Interior Redesign" : "室内重新设计"), IsEnglish() ? "Redesign" : "重新设计", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("EmptyRoomNSoftDesign", L("Skills_RoomDecor", "Room+Decor"), "Room+Decor", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("MaoPi", L("Skills_RoomRenovation", "Room Renovation"), "Renovation", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("TiKuai", L("Skills_WhiteModel", "3D White Model Rendering"), "White Model", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("3Ddetailedrender", L("Skills_Interior3DRender", "3D Detailed Model Rendering"), "Detailed Model", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("SuRender", L("Skills_TwoDCollage", "2D Collage Rendering"), "Collage", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("ArchPlanDesign", L("Skills_ArchitectureDesign", "Massing White Model Rendering"), L("Skills_ArchitectureDesignShort", "Massing White Model"), SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("ArchAerialRender", L("Skills_AerialRender", "Aerial Model Rendering"), L("Skills_AerialRenderShort", "Aerial Model"), SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("ArchDetailRender", L("Skills_DetailRender", "Detailed Mode Rendering"), L("Skills_DetailRenderShort", "Detailed Mode"), SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("ReplicateAIRedraw", L("Skills_AIRedraw", "AI Redraw"), "Redraw", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("WindowRender", L("Skills_WindowRender", "Window Render"), "Window", SkillInputMode.CaptureFirst, isFeatured: true),
            CreateSkill("RoomFurnRemove", L("Skills_RoomFurnitureRemove", "Room Furniture Remove"), "Remove", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("FurnitureList", L("Skills_FurnitureList", "Furniture List"), "Furniture", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("LayoutGeneration", L("Skills_LayoutGeneration", "Layout Generation"), "Layout", SkillInputMode.UploadFirst, isFeatured: true),
            CreateSkill("LayoutRender", L("Skills_LayoutRender", "Layout Render"), "Render", SkillInputMode.UploadFirst, isFeatured: true)
        });

        // Each hidden skill is passed to ApplyDesignToolsetLocalization once it is created, which
        // can adjust its text beyond what was passed to CreateSkill.
        foreach (var hiddenSkill in hiddenSkillItems)
            ApplyDesignToolsetLocalization(hiddenSkill);

        SkillGroups.Add(new SkillCategory
        {
            Title = LanguageManager.GetString("Skills_ImageEditFunctions"),
            Items = new List<SkillDescriptor>
            {
                CreateSkill("NanoBananaPro", L("Skills_NanoBananaPro", "Nano Banana Pro"), "Banana Pro", SkillInputMode.MultiImage, isFeatured: true),
                CreateSkill("NanoBanana", L("Skills_NanoBanana", "Nano Banana 1.0"), "Banana", SkillInputMode.MultiImage, isFeatured: true),
                CreateSkill("GptImage2", L("Skills_GptImage2", "GPT Image 2"), "GPT Image 2", SkillInputMode.MultiImage, isFeatured: true),
                CreateSkill("RoomMultiAngleGen", L("Skills_RoomMultiAngle", "Multi-View Generator"), "Multi-View", SkillInputMode.UploadFirst, isFeatured: true),
                CreateSkill("ObjMultiView", L("Skills_Object6View", "Object Multi-Views"), "Multi-Views", SkillInputMode.UploadFirst, isFeatured: true),
                CreateSkill("Image4KUpscaler", L("Skills_Image4KUpscaler", "Image 4K Upscaler"), "4K Upscale", SkillInputMode.UploadFirst, isFeatured: true),
                CreateSkill("RemoveBg", L("Skills_RemoveBackground", "Remove Background"), "Remove BG", SkillInputMode.UploadFirst, isFeatured: true),
                CreateSkill("ReplaceBg", L("Skills_ObjectReplace", "Object Replace/Add"), "Replace", SkillInputMode.ReferencePair, isFeatured: true),
                CreateSkill("FengGeZhuanHuan", L("Skills_StyleTransfer", "Style Transfer"), "Style", SkillInputMode.ReferencePair, isFeatured: true),
                CreateSkill("RemoveWatermark", L("Skills_RemoveWatermark", "Remove Watermark"), "Watermark", SkillInputMode.UploadFirst, isFeatured: true),
                CreateSkill("Img2Video", L("Skills_ImageToVideo", "Image to Video"), "Video", SkillInputMode.UploadFirst, isFeatured: true)
            }
        });

        SkillGroups.Add(new SkillCategory
        {
            Title = LanguageManager.GetString("Skills_Utilities"),
            Items = BuildUtilitySkills()
        });
    }

    /// <summary>
    /// Creates the three utility skills in their display order. The DXF skill is marked as
    /// producing a file rather than an image. Each skill gets its examples before the list is
    /// returned.
    /// </summary>
    private List<SkillDescriptor> BuildUtilitySkills()
    {
        var textToImage = CreateSkill(
            "AIText2Image",
            L("Skills_TextToImage", "Text to Image"),
            "Text to Image",
            SkillInputMode.PromptFirst);
        var dxf = CreateSkill(
            "Img2DXF",
            L("Skills_Img2DXF", "Image to DXF"),
            "DXF",
            SkillInputMode.UploadFirst);
        // The same localized key is used for both the title and the short title, so both labels
        // show the same text.
        var reversePrompt = CreateSkill(
            "Img2Desc",
            L("Skills_ReversePrompt", "Image to Prompt"),
            L("Skills_ReversePrompt", "Image to Prompt"),
            SkillInputMode.UploadFirst);
        dxf.OutputKind = SkillOutputKind.File;

        PopulateUtilityExamples(textToImage);
        PopulateUtilityExamples(dxf);
        PopulateUtilityExamples(reversePrompt);

        return new List<SkillDescriptor>
        {
            textToImage,
            dxf,
            reversePrompt
        };
    }

    /// <summary>
    /// Rebuilds the examples of every utility skill found in the catalog, visible or hidden, and
    /// then refreshes the examples on display.
    /// </summary>
    private void RefreshUtilityExamples()
    {
        foreach (var skill in EnumerateAllSkillItems().Where(IsUtilitySkill))
            PopulateUtilityExamples(skill);

        RefreshExamples();
    }

    /// <summary>
    /// Matches the text-to-image and DXF actions without regard to case, and leaves image-to-prompt
    /// detection to IsImageToPromptSkill.
    /// </summary>
    private static bool IsUtilitySkill(SkillDescriptor? skill)
    {
        return string.Equals(skill?.Action, "AIText2Image", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(skill?.Action, "Img2DXF", StringComparison.OrdinalIgnoreCase) ||
               IsImageToPromptSkill(skill);
    }

    /// <summary>
    /// Replaces a skill's examples with four built-in ones, chosen by action. Text-to-image gets
    /// prompt examples with preview images, and DXF gets example files. Every other skill falls
    /// through to the image-example branch, so calling this with a non-utility skill swaps its
    /// examples for those four images. A null skill is ignored.
    /// </summary>
    private static void PopulateUtilityExamples(SkillDescriptor? skill)
    {
        if (skill == null)
            return;

        skill.Examples.Clear();
        if (string.Equals(skill.Action, "AIText2Image", StringComparison.OrdinalIgnoreCase))
        {
            skill.Examples.AddRange(new[]
            {
                CreatePromptExample("Skills_ExampleInterior", "Interior", "/Resource/room_design.png", "Skills_TextToImagePromptInterior"),
                CreatePromptExample("Skills_ExampleArchitecture", "Architecture", "/Resource/fluxpro_after.jpg", "Skills_TextToImagePromptArchitecture"),
                CreatePromptExample("Skills_ExampleProduct", "Product", "/Resource/objreplace_before.jpg", "Skills_TextToImagePromptProduct"),
                CreatePromptExample("Skills_ExampleLandscape", "Landscape", "/Resource/gpt_image2_after.png", "Skills_TextToImagePromptLandscape")
            });
            return;
        }

        if (string.Equals(skill.Action, "Img2DXF", StringComparison.OrdinalIgnoreCase))
        {
            skill.Examples.AddRange(new[]
            {
                CreateDxfExample("Skills_ExampleFloorPlan", "Floor Plan", "floor-plan.dxf"),
                CreateDxfExample("Skills_ExampleFurniture", "Furniture", "lounge-chair.dxf"),
                CreateDxfExample("Skills_ExampleArchitecture", "Architecture", "architecture.dxf"),
                CreateDxfExample("Skills_ExampleInteriorObject", "Interior Object", "interior-object.dxf")
            });
            return;
        }

        skill.Examples.AddRange(new[]
        {
            CreateImageExample("Skills_ExampleInterior", "Interior", "/Resource/room_design.png"),
            CreateImageExample("Skills_ExampleArchitecture", "Architecture", "/Resource/building_design.png"),
            CreateImageExample("Skills_ExampleLandscape", "Landscape", "/Resource/gpt_image2_after.png"),
            CreateImageExample("Skills_ExampleProduct", "Product", "/Resource/objreplace_before.jpg")
        });
    }

    /// <summary>
    /// Builds an example with a preview image and a prompt. The prompt key is given an empty
    /// fallback.
    /// </summary>
    private static SkillExample CreatePromptExample(
        string titleKey,
        string titleFallback,
        string previewImagePath,
        string promptKey)
    {
        return new SkillExample
        {
            Title = L(titleKey, titleFallback),
            PreviewImagePath = previewImagePath,
            Prompt = L(promptKey, "")
        };
    }

    private static SkillExample CreateImageExample(
        string titleKey,
        string titleFallback,
        string imagePath)
    {
        return new SkillExample
        {
            Title = L(titleKey, titleFallback),
            ImagePath = imagePath
        };
    }

    /// <summary>
    /// Example DXF files are expected under tools/examples in the application base directory. Only
    /// the path is built here, and whether the file exists is not checked.
    /// </summary>
    private static SkillExample CreateDxfExample(
        string titleKey,
        string titleFallback,
        string fileName)
    {
        return new SkillExample
        {
            Title = L(titleKey, titleFallback),
            DxfPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "examples", fileName)
        };
    }

    /// <summary>
    /// Rebuilds the popular-skills strip in a fixed order. Any action that FindSkillByAction cannot
    /// find is skipped without an error, so the catalog must be built before this runs or the strip
    /// ends up short. Layout notifications are raised after the list is complete.
    /// </summary>
    private void BuildPopularSkillItems()
    {
        PopularSkillItems.Clear();

        AddPopularSkill("NanoBananaPro", "/Resource/banana_pro_after.jpg");
        AddPopularSkill("GptImage2", "/Resource/gpt_image2_after.png");
        AddPopularSkill("RoomMultiAngleGen", "/Resource/ai_multi_angle_gen_after.png");
        AddPopularSkill("NanoBanana", "/Resource/banana1_after.png");
        AddPopularSkill("Image4KUpscaler", "/Resource/upscale1_after.jpg");
        AddPopularSkill("WindowCapRender", "/Resource/room_multi_angle_gen_after.png");
        AddPopularSkill("RoomFurnRemove", "/Resource/clearfurniture_after.png");
        AddPopularSkill("RemoveWatermark", "/Resource/watermark_after.jpg");
        AddPopularSkill("FengGeZhuanHuan", "/Resource/int-restyle_after.jpg");

        NotifyPopularSkillsLayoutChanged();
    }

    /// <summary>
    /// Each entry refers to the catalog's own descriptor instance, so choosing a popular item
    /// selects the same object the catalog holds.
    /// </summary>
    private void AddPopularSkill(string action, string previewImagePath)
    {
        var skill = FindSkillByAction(action);
        if (skill == null)
            return;

        PopularSkillItems.Add(new SkillOverviewItem
        {
            Skill = skill,
            Title = GetPopularSkillTitle(action, skill.Title),
            PreviewImagePath = previewImagePath
        });
    }

    /// <summary>
    /// Maps the nine popular actions to the localization keys also used by the catalog, passing the
    /// skill's current title as the fallback. Any other action returns that fallback unchanged.
    /// </summary>
    private static string GetPopularSkillTitle(string action, string fallback)
    {
        return action switch
        {
            "NanoBananaPro" => L("Skills_NanoBananaPro", fallback),
            "GptImage2" => L("Skills_GptImage2", fallback),
            "RoomMultiAngleGen" => L("Skills_RoomMultiAngle", fallback),
            "NanoBanana" => L("Skills_NanoBanana", fallback),
            "Image4KUpscaler" => L("Skills_Image4KUpscaler", fallback),
            "WindowCapRender" => L("Skills_LocalRender", fallback),
            "RoomFurnRemove" => L("Skills_RoomFurnitureRemove", fallback),
            "RemoveWatermark" => L("Skills_RemoveWatermark", fallback),
            "FengGeZhuanHuan" => L("Skills_StyleTransfer", fallback),
            _ => fallback
        };
    }
}
