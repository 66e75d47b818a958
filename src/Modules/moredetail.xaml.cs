/*
 * Hosts the image-editing workspace: a top input panel, a main result component and a mid-right
 * parameter panel, each swapped in by name for the tool entry picked from the catalogue that
 * initMoreDetailServers builds. Selecting an entry from the combo box, the function sidebar or by
 * api_name or top-component name ends in switchMoreDetailServer, which creates each component on
 * first use, caches it by type name and lets the property setters call its doInit(this). doRun
 * sends the run to the active tool, and Update_Btn_Run_Status passes the running state to the
 * mid-right panel and to HostedRunStatusChanged. When IsHostedInSkills is set, the control hides
 * its own chrome, flips between an input face and a result face, and offers Apply/Clear methods
 * that push images, prompts and parameters into the active component, mostly through reflection on
 * members with fixed names. doInit must be called before anything else, because it stores
 * mainWindow, builds the catalogue and makes the first selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Utils;
using System.Diagnostics;
using System.IO;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// MoreDetail.xaml 的交互逻辑
    /// </summary>
    public partial class MoreDetail : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static copy of the primary input path, updated alongside selected_upfile wherever the
        /// input image changes, so it is shared by every instance of this control.
        /// </summary>
        public static string from_selected_upfile = "";
        /// <summary>
        /// Chooses the hosted face: true shows row 0 and the top input container, false shows row 2
        /// and the main result container; it has no effect unless the control is hosted.
        /// </summary>
        private bool hostedShowInput = true;
        /// <summary>
        /// Run and save buttons collapsed while hosted, mapped to the visibility they had before,
        /// so that leaving hosted mode can put each one back exactly as it was.
        /// </summary>
        private readonly Dictionary<FrameworkElement, Visibility> hostedSuppressedOperationVisibility = new Dictionary<FrameworkElement, Visibility>();

        /// <summary>
        /// One shared open/closed flag for the column window, flipped by both the parameter-panel
        /// button and the function-sidebar button, so either button can close what the other
        /// opened.
        /// </summary>
        private bool isColWindowOpen = false;
        private bool isDragging = false;
        private bool redrawWorking = false;
        /// <summary>
        /// Path of the primary input image; doRun refuses to start tools that need an uploaded file
        /// unless this path exists on disk.
        /// </summary>
        public string selected_upfile = "";
        /// <summary>
        /// Second input path used by object replace (the object image); written by
        /// ApplyObjectReplaceSkillInputImages and reset by ClearSkillInputImages.
        /// </summary>
        public string param_upfile = "";
        /// <summary>
        /// Static result path read as the last fallback by GetGeneratedImageFromCompareResult when
        /// the main component's target image path is empty or missing.
        /// </summary>
        public static string from_result_file = "";
        /// <summary>
        /// Re-entry guard for doRun; Update_Btn_Run_Status sets it through SetApiWorkingState, and
        /// cancelCurrentTask clears it directly.
        /// </summary>
        public bool isAPIWorking = false;
        /// <summary>
        /// Backing flag for IsHostedInSkills; most of the hosted-only layout paths check it first
        /// and return early when it is false.
        /// </summary>
        private bool isHostedInSkills = false;
        /// <summary>
        /// True while enterFullScreen has collapsed rows 0 and 1; Escape in triggerKeyDown checks
        /// this before isTopFullScreen.
        /// </summary>
        private bool isFullScreen = false;
        private bool isShowUploadImagePreview = false;
        /// <summary>
        /// Raised around programmatic SelectedIndex changes (language refresh, switching by name)
        /// so the combo handler does not run switchMoreDetailServer a second time.
        /// </summary>
        private bool isSuppressSelectionChanged = false;  // 标记是否正在抑制 SelectionChanged 事件
        private double p1_width;
        private double p1_height;
        private double initLeft_Btn_Move;
        private double initLeft_Img_Result;
        private double ctrlWidth;
        private double ImgWindowDiff;
        private RenderTargetBitmap renderBitmap;
        /// <summary>
        /// Set by doInit; full-screen, column-window and parameter-panel code calls it without a
        /// null check, so those paths need doInit to have run first.
        /// </summary>
        public MainWindow mainWindow;
        /// <summary>
        /// Catalogue entry of the active tool; null until the first selection, and doRun reads its
        /// api_name without a null check.
        /// </summary>
        public MoreDetailServerData moreDetailServerData;
        /// <summary>
        /// True while enterTopFullScreen has collapsed rows 1 and 2, leaving only the top input
        /// row.
        /// </summary>
        private bool isTopFullScreen = false;
        /// <summary>
        /// Setting this re-applies the hosted chrome even when the value does not change, so
        /// assigning the same value again forces a refresh of the row heights and button
        /// visibility.
        /// </summary>
        public bool IsHostedInSkills
        {
            get { return isHostedInSkills; }
            set
            {
                if (isHostedInSkills == value)
                {
                    UpdateHostedChromeVisibility();
                    return;
                }

                isHostedInSkills = value;
                UpdateHostedChromeVisibility();
            }
        }

        /// <summary>
        /// Raised with the filtered list of existing input paths whenever the hosted input changes;
        /// an empty list means the input was cleared.
        /// </summary>
        public event Action<IList<string>> HostedInputImagesChanged;
        /// <summary>
        /// Raised on the UI thread with the running state each time SetApiWorkingState runs.
        /// </summary>
        public event Action<bool> HostedRunStatusChanged;

        /// <summary>
        /// Does nothing unless hosted; keeps only paths that exist, drops case-insensitive
        /// duplicates and turns a null sequence into an empty list, e.g. ["a.png","A.PNG",missing]
        /// gives ["a.png"].
        /// </summary>
        public void NotifyHostedInputImagesChanged(IEnumerable<string> imagePaths)
        {
            if (!isHostedInSkills) return;
            var paths = imagePaths?.Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            HostedInputImagesChanged?.Invoke(paths);
        }
        /// <summary>
        /// Makes sure the language subscription and init run only on the first doInit, even though
        /// doInit can be called again to rebind mainWindow.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Each C_ property holds the one cached instance of its component type; it stays null
        /// until loadComponent, loadComponentTop or loadMidRightComponent first creates that type.
        /// </summary>
        public AIDesktopTools.Modules.Components.MD_Params C_MD_Params { get; set; }
        public AIDesktopTools.Modules.Components.MD_MoreDetail C_MD_MoreDetail { get; set; }
        public AIDesktopTools.Modules.Components.MD_RemoveBg C_MD_RemoveBg { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_Default C_MD_Top_Default { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_Default_Prompt C_MD_Top_Default_Prompt { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_ReplaceBg C_MD_Top_ReplaceBg { get; set; }
        public AIDesktopTools.Modules.Components.MD_RoomFurnRemove C_MD_RoomFurnRemove { get; set; }
        public AIDesktopTools.Modules.Components.MD_RemoveWatermark C_MD_RemoveWatermark { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_ReplicateAIRedraw C_MD_Top_ReplicateAIRedraw { get; set; }
        public AIDesktopTools.Modules.Components.MD_NanoBananaPro C_MD_NanoBananaPro { get; set; }
        public AIDesktopTools.Modules.Components.MD_GptImage2 C_MD_GptImage2 { get; set; }
        public Img2Desc C_Img2Desc { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_Default C_MD_MidRight_Default { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_Img2Desc C_MD_MidRight_Img2Desc { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_NanoBanana C_MD_MidRight_NanoBanana { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_GptImage2 C_MD_MidRight_GptImage2 { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_ObjReplace C_MD_MidRight_ObjReplace { get; set; }
        public AIDesktopTools.Modules.Components.MD_Img2Video C_MD_Img2Video { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_Img2Video C_MD_MidRight_Img2Video { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_ArchFacadeTransfer C_MD_MidRight_ArchFacadeTransfer { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_ArchFacadeTransfer C_MD_Top_ArchFacadeTransfer { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_InteriorStyleTransfer C_MD_Top_InteriorStyleTransfer { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_Text2Image C_MD_Top_Text2Image { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_Text2Image C_MD_MidRight_Text2Image { get; set; }
        public AIDesktopTools.Modules.Components.MD_SoftDecoration C_MD_SoftDecoration { get; set; }
        public AIDesktopTools.Modules.Components.MD_Img2DXF C_MD_Img2DXF { get; set; }
        public AIDesktopTools.Modules.Components.MD_DxfPreview C_MD_DxfPreview { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_LayoutGeneration C_MD_Top_LayoutGeneration { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_LayoutGeneration C_MD_MidRight_LayoutGeneration { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_LayoutRender C_MD_Top_LayoutRender { get; set; }
        public AIDesktopTools.Modules.Components.MD_MidRight_LayoutRender C_MD_MidRight_LayoutRender { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_AIMultiAngle C_MD_Top_AIMultiAngle { get; set; }
        public AIDesktopTools.Modules.Components.MD_Top_ObjMultiView C_MD_Top_ObjMultiView { get; set; }
        /// <summary>
        /// Falls back to "1K" when the NanoBanana mid-right panel has not been created yet.
        /// </summary>
        public string GetNanoBananaResolution()
        {
            return C_MD_MidRight_NanoBanana != null ? C_MD_MidRight_NanoBanana.GetSelectedResolution() : "1K";
        }

        /// <summary>
        /// Pushes skill parameters into the NanoBanana panels; the resolution is applied only for
        /// the non-V1 entry, while the aspect ratio goes to the cached top panel and to any
        /// different top instance.
        /// </summary>
        public void ApplyNanoBananaSkillParameters(string resolution, string aspectRatio)
        {
            if (C_MD_MidRight_NanoBanana != null && !IsCurrentNanoBananaV1())
            {
                C_MD_MidRight_NanoBanana.SetSelectedResolution(resolution);
            }

            C_MD_NanoBananaPro?.SetSkillAspectRatio(aspectRatio);

            // ReferenceEquals skips the second call when the active top panel is the same object
            // as the cached one, which is the usual case because loadComponentTop caches one
            // instance per name.
            if (CurrentComponentTop is AIDesktopTools.Modules.Components.MD_NanoBananaPro topNanoBrush
                && !ReferenceEquals(topNanoBrush, C_MD_NanoBananaPro))
            {
                topNanoBrush.SetSkillAspectRatio(aspectRatio);
            }
        }

        /// <summary>
        /// Null-conditional falls back to "1K" both when the panel is missing and when it returns
        /// null.
        /// </summary>
        public string GetGptImage2Resolution()
        {
            return C_MD_MidRight_GptImage2?.GetSelectedResolution() ?? "1K";
        }

        public string GetGptImage2Quality()
        {
            return C_MD_MidRight_GptImage2?.GetSelectedQuality() ?? "medium";
        }

        /// <summary>
        /// Each setter is skipped when its component has not been created; the aspect ratio reaches
        /// the active top panel too if it is a different GptImage2 instance.
        /// </summary>
        public void ApplyGptImage2SkillParameters(string resolution, string quality, string aspectRatio)
        {
            C_MD_MidRight_GptImage2?.SetSelectedResolution(resolution);
            C_MD_MidRight_GptImage2?.SetSelectedQuality(quality);
            C_MD_GptImage2?.SetSkillAspectRatio(aspectRatio);

            if (CurrentComponentTop is AIDesktopTools.Modules.Components.MD_GptImage2 topGpt
                && !ReferenceEquals(topGpt, C_MD_GptImage2))
            {
                topGpt.SetSkillAspectRatio(aspectRatio);
            }
        }

        /// <summary>
        /// A blank or whitespace mode is replaced by "accurate" before it reaches the
        /// style-transfer panel.
        /// </summary>
        public void ApplyStyleTransferSkillParameters(string constraintMode)
        {
            C_MD_MidRight_ArchFacadeTransfer?.SetSelectedConstraintMode(
                string.IsNullOrWhiteSpace(constraintMode) ? "accurate" : constraintMode);
        }

        /// <summary>
        /// Returns at once when the image-to-video component has not been created, so these
        /// parameters are lost until it exists.
        /// </summary>
        public void ApplyImg2VideoSkillParameters(string duration, string resolution)
        {
            if (C_MD_Img2Video == null)
            {
                return;
            }

            // TrimEnd strips every trailing s or S, so "10s" becomes "10" and a blank value
            // becomes "5"; the duration is not checked against a list.
            var cleanDuration = string.IsNullOrWhiteSpace(duration) ? "5" : duration.TrimEnd('s', 'S');
            // Trailing p or P is stripped the same way: "1080p" becomes "1080", and a blank value
            // becomes "720".
            var cleanResolution = string.IsNullOrWhiteSpace(resolution) ? "720" : resolution.TrimEnd('p', 'P');
            // Any resolution other than 720 or 1080 falls back to 720, e.g. "4K" stays "4K" after
            // trimming and is then replaced.
            if (cleanResolution != "720" && cleanResolution != "1080")
            {
                cleanResolution = "720";
            }

            // Titles are rebuilt from the cleaned values, e.g. "10" becomes "10s" and "1080"
            // becomes "1080P".
            C_MD_Img2Video.setDuration(new DurationItem { Duration = cleanDuration, Title = cleanDuration + "s" });
            C_MD_Img2Video.setResolution(new ResolutionItem { Resolution = cleanResolution, Title = cleanResolution + "P" });
        }

        /// <summary>
        /// Defaults to "2K" here, unlike the "1K" default of the other resolution getters.
        /// </summary>
        public string GetText2ImageResolution()
        {
            return C_MD_MidRight_Text2Image != null ? C_MD_MidRight_Text2Image.GetSelectedResolution() : "2K";
        }

        /// <summary>
        /// Reads the panel's SelectedResolution property directly and falls back to "1K" when the
        /// panel is absent.
        /// </summary>
        public string GetObjReplaceResolution()
        {
            return C_MD_MidRight_ObjReplace != null ? C_MD_MidRight_ObjReplace.SelectedResolution : "1K";
        }

        /// <summary>
        /// Mode and resolution go to different components; either call is skipped when its
        /// component has not been created.
        /// </summary>
        public void ApplyObjectReplaceSkillParameters(string mode, string resolution)
        {
            C_MD_Top_ReplaceBg?.SetSkillParameters(mode);
            C_MD_MidRight_ObjReplace?.SetSelectedResolution(resolution);
        }

        /// <summary>
        /// Comparing with true turns the null from a missing component into false, so callers get
        /// false both when the tool is absent and when it refuses.
        /// </summary>
        public bool SetObjectReplaceMaskTool(string tool, bool isActive)
        {
            return C_MD_Top_ReplaceBg?.SetHostedMaskTool(tool, isActive) == true;
        }

        public void ClearObjectReplaceMask()
        {
            C_MD_Top_ReplaceBg?.ClearHostedMask();
        }

        /// <summary>
        /// Paths that do not exist (or are null) become empty strings rather than causing a
        /// failure, and the method still returns true with both images missing once the replace
        /// panel is active.
        /// </summary>
        public bool ApplyObjectReplaceSkillInputImages(string sceneImagePath, string objectImagePath)
        {
            sceneImagePath = File.Exists(sceneImagePath) ? sceneImagePath : "";
            objectImagePath = File.Exists(objectImagePath) ? objectImagePath : "";

            // Switching looks up the "ReplaceBgAPI" entry, which loads MD_Top_ReplaceBg into the
            // top slot.
            if (!(CurrentComponentTop is MD_Top_ReplaceBg))
            {
                switchMoreDetailServer("ReplaceBgAPI");
            }

            // Checked again after the switch: if the catalogue had no matching entry, the top slot
            // is still something else and the method reports false.
            if (!(CurrentComponentTop is MD_Top_ReplaceBg topUi))
            {
                return false;
            }

            // The scene becomes the primary input used by doRun, and the object path is kept in
            // param_upfile; the list handed to the panel is always two items long, blanks
            // included.
            selected_upfile = sceneImagePath;
            param_upfile = objectImagePath;
            from_selected_upfile = sceneImagePath;
            topUi.SetSkillInputImages(new List<string> { sceneImagePath, objectImagePath });

            // The interactive surface is redrawn only when a real scene image is present.
            if (!string.IsNullOrEmpty(sceneImagePath))
            {
                RestoreHostedInteractiveInputSurface();
            }

            return true;
        }

        public void ApplyLayoutGenerationSkillParameters(string layoutStyle)
        {
            C_MD_MidRight_LayoutGeneration?.SetSelectedStyle(layoutStyle);
        }

        public void ApplyLayoutRenderSkillParameters(string planType)
        {
            C_MD_MidRight_LayoutRender?.SetSelectedPlanType(planType);
        }

        /// <summary>
        /// Switches to the multi-angle tool when it is not already in the top slot, then goes
        /// through the common image-application path.
        /// </summary>
        public bool ApplyMultiViewSkillInputImages(IList<string> imagePaths)
        {
            if (!(CurrentComponentTop is MD_Top_AIMultiAngle))
            {
                switchMoreDetailServer("AIMultiAngleGenAPI");
            }

            var applied = ApplySkillInputImages(imagePaths);
            return applied;
        }

        /// <summary>
        /// Ignored when the multi-angle component has not been created yet.
        /// </summary>
        public void ApplyMultiViewCameraView(double horizontalAngle, double verticalAngle, double zoom)
        {
            C_MD_Top_AIMultiAngle?.SetSkillCameraView(horizontalAngle, verticalAngle, zoom);
        }

        /// <summary>
        /// Both NanoBanana entries share the same top and mid-right components, so the api_name of
        /// the selected entry is the only thing that tells V1 apart.
        /// </summary>
        public bool IsCurrentNanoBananaV1()
        {
            return moreDetailServerData != null &&
                   moreDetailServerData.api_name.Equals("NanoBananaV1API");
        }

        /// <summary>
        /// Returns "banana1" for the V1 entry and "banana2" for anything else, including when no
        /// entry is selected.
        /// </summary>
        public string GetCurrentNanoBananaMode()
        {
            return IsCurrentNanoBananaV1() ? "banana1" : "banana2";
        }

        /// <summary>
        /// initMoreDetailServers clears and refills this same collection, so the setter, and with
        /// it the change notification, runs only when a caller assigns a new collection.
        /// </summary>
        public ObservableCollection<MoreDetailServerData> MoreDetailItems
        {
            get { return moreDetailItems; }
            set
            {
                moreDetailItems = value;
                OnPropertyChanged("MoreDetailItems");
            }
        }

        private UserControl currentComponent;

        /// <summary>
        /// Main result slot; assigning a different instance raises PropertyChanged for bindings and
        /// then runs OnComponentChanged, so a cached component gets doInit again each time it
        /// becomes active.
        /// </summary>
        public UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged("CurrentComponent");
                    OnComponentChanged();
                }
            }
        }

        private UserControl currentComponentModel;

        /// <summary>
        /// Records which slot holds the current tool's inputs; it raises no notification and is
        /// read by GetGeneratedImage and by the Apply and Clear fallbacks.
        /// </summary>
        public UserControl CurrentComponentModel
        {
            get { return currentComponentModel; }
            set
            {
                if (currentComponentModel != value)
                {
                    currentComponentModel = value;
                }
            }
        }

        private UserControl currentComponentTop;

        /// <summary>
        /// Top input slot; like CurrentComponent, a change notifies bindings and then runs
        /// OnComponentTopChanged to re-initialise the incoming component.
        /// </summary>
        public UserControl CurrentComponentTop
        {
            get { return currentComponentTop; }
            set
            {
                if (currentComponentTop != value)
                {
                    currentComponentTop = value;
                    OnPropertyChanged("CurrentComponentTop");
                    OnComponentTopChanged();
                }
            }
        }

        private UserControl midRightComponent;

        /// <summary>
        /// Mid-right panel slot; a change notifies and then runs OnMidRightComponentChanged, which
        /// has no init-counter guard.
        /// </summary>
        public UserControl MidRightComponent
        {
            get { return midRightComponent; }
            set
            {
                if (midRightComponent != value)
                {
                    midRightComponent = value;
                    OnPropertyChanged("MidRightComponent");
                    OnMidRightComponentChanged();
                }
            }
        }

        /// <summary>
        /// The three caches are keyed by component type name, so each type is constructed at most
        /// once and reused on later switches.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();
        private Dictionary<string, UserControl> componentsTop = new Dictionary<string, UserControl>();
        private Dictionary<string, UserControl> componentsMidRight = new Dictionary<string, UserControl>();
        /// <summary>
        /// Public backing field of MoreDetailItems; code that adds to it directly raises no
        /// MoreDetailItems property change.
        /// </summary>
        public ObservableCollection<MoreDetailServerData> moreDetailItems = new ObservableCollection<MoreDetailServerData>();
        /// <summary>
        /// While these counters are zero, OnComponentChanged and OnComponentTopChanged return
        /// without calling doInit; init raises both to one after its first selection.
        /// </summary>
        private int component_init_idx = 0;
        private int component_top_init_idx = 0;

        //function sidebar
        private AIDesktopTools.Modules.Components.FunctionListSidebar functionSidebar;

        //history panel
        private AIDesktopTools.Modules.Components.MD_EditHistory editHistoryPanel;

        /// <summary>
        /// DataContext is set to the control itself, so bindings without an explicit source resolve
        /// against properties such as MoreDetailItems and CurrentComponent.
        /// </summary>
        public MoreDetail()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Takes over Ctrl+V only inside an editable TextBox: when the clipboard holds an image,
        /// the image becomes a skill input and the text paste is stopped; otherwise the key goes on
        /// to the TextBox.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The bitwise test only requires Control to be among the modifiers, so Ctrl+Shift+V is
            // caught as well.
            if (e.Key == Key.V &&
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                e.OriginalSource is System.Windows.Controls.TextBox textBox &&
                !textBox.IsReadOnly)
            {
                // The remove-background entry also accepts .avif; every other tool gets the same
                // list without it.
                var openDialogFilter = string.Equals(moreDetailServerData?.api_name, "RemoveBgAPI", StringComparison.Ordinal)
                    ? "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp,*.avif|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.avif"
                    : "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";
                // Handled is set only when an image was read and actually added, so a failed add
                // still lets the normal paste run.
                if (ImageInputSourcePicker.TryGetClipboardImage(openDialogFilter, out var clipboardImagePath) &&
                    AddSkillInputImage(clipboardImagePath))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// mainWindow is replaced on every call; the first call also subscribes to language changes
        /// and builds the catalogue through init.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // LanguageChanged is subscribed only here, behind isFirstInit, so repeated doInit
            // calls do not add duplicate handlers.
            if (isFirstInit)
            {
                isFirstInit = false;
                AIDesktopTools.Utils.LanguageManager.LanguageChanged += OnLanguageChanged;
                init();
            }

            // Setup function sidebar — reuse already-initialized moreDetailItems
            if (!isHostedInSkills && functionSidebar == null)
            {
                // The sidebar is created only outside hosted mode; its item keys are catalogue
                // indexes that SelectEditFunctionByKey turns back into combo indexes.
                functionSidebar = new AIDesktopTools.Modules.Components.FunctionListSidebar();
                functionSidebar.Setup(
                    Utils.LanguageManager.GetString("Edit_FunctionsTitle"),
                    BuildEditFunctionCategories(),
                    key => {
                        SelectEditFunctionByKey(key);
                    }
                );
            }

            // Register sidebar as the column window content (but don't show the panel)
            if (!isHostedInSkills)
            {
                // The sidebar is placed as column-window content without opening the window; the
                // column-window button opens it later.
                mainWindow.SetColWindowContent(functionSidebar);
                SyncFunctionSidebarSelection();
            }

            // Called last so the row heights match the hosted state after initialisation.
            UpdateHostedChromeVisibility();
        }

        /// <summary>
        /// Lays out the three rows: outside hosting, rows 0 and 2 share the space around a 50-pixel
        /// row 1; when hosted, row 1 is removed and ApplyHostedFace shows only one of rows 0 and 2.
        /// </summary>
        private void UpdateHostedChromeVisibility()
        {
            // Returns until the XAML grid exists with at least three rows, which makes early calls
            // from the IsHostedInSkills setter harmless.
            if (MainContent == null || MainContent.RowDefinitions.Count < 3) return;

            // Each already created component that has its own hosted styling is told the current
            // state; components not yet created get it at creation or on a later call.
            C_MD_MoreDetail?.ApplyHostedResultChrome(isHostedInSkills);
            C_MD_RemoveBg?.ApplyHostedChrome(isHostedInSkills);
            C_MD_Img2Video?.ApplyHostedChrome(isHostedInSkills);
            C_MD_Top_LayoutRender?.ApplyHostedChrome(isHostedInSkills);

            if (isHostedInSkills)
            {
                // Row 1 holds the model/function picker bar, which has no place in hosted mode.
                MainContent.RowDefinitions[1].Height = new GridLength(0);
                if (G_ModelOpBtn != null) G_ModelOpBtn.Visibility = Visibility.Collapsed;
                if (G_LegacyFunctionPicker != null) G_LegacyFunctionPicker.Visibility = Visibility.Collapsed;
                if (CC_MidRight != null) CC_MidRight.Visibility = Visibility.Visible;
                ApplyHostedMidRightChromeVisibility(true);
                ApplyHostedFace();
                FlattenHostedFramesDeferred();
                return;
            }

            // Buttons hidden during hosting are restored before the rows and pickers are made
            // visible again.
            ApplyHostedMidRightChromeVisibility(false);
            MainContent.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            MainContent.RowDefinitions[1].Height = new GridLength(50);
            MainContent.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

            if (G_ModelOpBtn != null) G_ModelOpBtn.Visibility = Visibility.Visible;
            if (CC_ModuleContainer_Top != null) CC_ModuleContainer_Top.Visibility = Visibility.Visible;
            if (CC_ModuleContainer != null) CC_ModuleContainer.Visibility = Visibility.Visible;
            if (G_LegacyFunctionPicker != null) G_LegacyFunctionPicker.Visibility = Visibility.Visible;
            if (CC_MidRight != null) CC_MidRight.Visibility = Visibility.Visible;
            if (B_ServerDropdown != null) B_ServerDropdown.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Stores the face and applies it at once; outside hosted mode only the flag changes, and
        /// it takes effect when hosting starts.
        /// </summary>
        public void SetHostedFace(bool showInput)
        {
            hostedShowInput = showInput;
            ApplyHostedFace();
        }

        /// <summary>
        /// Forces the result component to lay out and redraw when the hosted result face is shown,
        /// because a component that was collapsed may not yet have a real size.
        /// </summary>
        public void RefreshHostedResultPresentation()
        {
            // Called back on the UI thread when invoked from another thread, since all of the work
            // below touches WPF elements.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshHostedResultPresentation));
                return;
            }
            // Does nothing outside hosted mode or while the input face is showing, because the
            // result row then has zero height.
            if (!isHostedInSkills || hostedShowInput) return;

            ApplyHostedFace();
            // A full measure, arrange and UpdateLayout pass runs before the component-specific
            // refresh so the result views see their final size.
            MainContent?.InvalidateMeasure();
            MainContent?.InvalidateArrange();
            InvalidateMeasure();
            InvalidateArrange();
            MainContent?.UpdateLayout();
            CC_ModuleContainer?.InvalidateMeasure();
            CC_ModuleContainer?.InvalidateArrange();
            CurrentComponent?.ApplyTemplate();
            CurrentComponent?.InvalidateMeasure();
            CurrentComponent?.InvalidateArrange();

            // Only these five component types have a RefreshResultPresentation hook; any other
            // main component just gets the generic invalidation.
            if (CurrentComponent is MD_RemoveBg removeBg)
            {
                removeBg.RefreshResultPresentation();
            }
            else if (CurrentComponent is MD_MoreDetail moreDetail)
            {
                moreDetail.RefreshResultPresentation();
            }
            else if (CurrentComponent is MD_DxfPreview preview)
            {
                preview.RefreshResultPresentation();
            }
            else if (CurrentComponent is Img2Desc img2Desc)
            {
                img2Desc.RefreshResultPresentation();
            }
            else if (CurrentComponent is MD_Img2Video img2Video)
            {
                img2Video.RefreshResultPresentation();
            }
            // A second layout and visual invalidation after the component refresh picks up any
            // size or content change the refresh made.
            CC_ModuleContainer?.UpdateLayout();
            CurrentComponent?.InvalidateVisual();
            CC_ModuleContainer?.InvalidateVisual();
        }

        public event Action<string> HostedResultImageChanged;

        /// <summary>
        /// Empty or missing paths are dropped, so listeners get only files that exist at the moment
        /// of the call.
        /// </summary>
        public void NotifyHostedResultImageChanged(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return;
            HostedResultImageChanged?.Invoke(imagePath);
        }

        /// <summary>
        /// The two faces are exclusive: input gives row 0 a star height with the top container
        /// shown, result gives row 2 a star height with the main container shown.
        /// </summary>
        private void ApplyHostedFace()
        {
            if (!isHostedInSkills || MainContent == null || MainContent.RowDefinitions.Count < 3) return;

            // Row 1 is not touched here; UpdateHostedChromeVisibility sets it to zero height
            // before calling this method.
            MainContent.RowDefinitions[0].Height = hostedShowInput
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            MainContent.RowDefinitions[2].Height = hostedShowInput
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);

            if (CC_ModuleContainer_Top != null)
            {
                CC_ModuleContainer_Top.Visibility = hostedShowInput ? Visibility.Visible : Visibility.Collapsed;
            }
            if (CC_ModuleContainer != null)
            {
                CC_ModuleContainer.Visibility = hostedShowInput ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Deferred to Loaded priority so the components have built their visual trees before the
        /// walk, and checks hosting again because it may have changed in between.
        /// </summary>
        private void FlattenHostedFramesDeferred()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!isHostedInSkills) return;
                FlattenHostedFrames(CurrentComponentTop);
                FlattenHostedFrames(CurrentComponent);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Removes the drop shadow and border thickness from every Border that carries a
        /// DropShadowEffect, giving the hosted panels a flat look; nothing in this control puts
        /// these values back later.
        /// </summary>
        private static void FlattenHostedFrames(object component)
        {
            var root = component as DependencyObject;
            if (root == null) return;

            foreach (var element in EnumerateVisualElements(root))
            {
                if (element is Border border && border.Effect is System.Windows.Media.Effects.DropShadowEffect)
                {
                    border.Effect = null;
                    border.BorderThickness = new System.Windows.Thickness(0);
                }
            }
        }

        /// <summary>
        /// Hides the mid-right Btn_Run and Btn_SaveImage buttons while hosted and restores them
        /// when suppressOperationButtons is false; UpdateHostedChromeVisibility calls it on every
        /// tool switch, so each new panel gets the same treatment.
        /// </summary>
        private void ApplyHostedMidRightChromeVisibility(bool suppressOperationButtons)
        {
            // The restore branch replays every recorded visibility, for panels that are no longer
            // shown as well, and then empties the map.
            if (!suppressOperationButtons)
            {
                foreach (var pair in hostedSuppressedOperationVisibility.ToList())
                {
                    pair.Key.Visibility = pair.Value;
                }
                hostedSuppressedOperationVisibility.Clear();
                return;
            }

            // With no mid-right panel there is nothing to hide, and nothing is recorded.
            if (MidRightComponent == null) return;

            foreach (var element in EnumerateVisualElements(MidRightComponent))
            {
                if (!IsHostedOperationButton(element)) continue;

                // Only the first visibility seen is recorded, so a second suppression pass does
                // not overwrite it with Collapsed.
                if (!hostedSuppressedOperationVisibility.ContainsKey(element))
                {
                    hostedSuppressedOperationVisibility[element] = element.Visibility;
                }
                element.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive element name, and only on Button instances.
        /// </summary>
        private static bool IsHostedOperationButton(FrameworkElement element)
        {
            return element is Button &&
                   (string.Equals(element.Name, "Btn_Run", StringComparison.Ordinal) ||
                    string.Equals(element.Name, "Btn_SaveImage", StringComparison.Ordinal));
        }

        /// <summary>
        /// Walks the realised visual tree depth first, parent before children; elements whose
        /// templates are not built yet are not found.
        /// </summary>
        private static IEnumerable<FrameworkElement> EnumerateVisualElements(DependencyObject root)
        {
            if (root == null) yield break;

            // Visuals that are not FrameworkElements are not returned but are still descended
            // into, so their FrameworkElement children are found.
            var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement element)
                {
                    yield return element;
                }
                // Recursion goes through nested iterators, one per tree level, so the walk is lazy
                // and stops when the caller stops enumerating.
                foreach (var descendant in EnumerateVisualElements(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Build categorised lists for the function sidebar from moreDetailItems.
        /// </summary>
        private List<FunctionListSidebar.FuncCategory> BuildEditFunctionCategories()
        {
            // Category titles come from the current language; OnLanguageChanged rebuilds them by
            // calling this method again.
            var editCat = new FunctionListSidebar.FuncCategory { Title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_Cat_ImageEdit") };
            var videoCat = new FunctionListSidebar.FuncCategory { Title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_Cat_Video") };

            // Each entry's key is its index in MoreDetailItems, so keys match combo indexes only
            // while the combo lists this same collection in the same order.
            for (int i = 0; i < this.MoreDetailItems.Count; i++)
            {
                var item = new FunctionListSidebar.FuncItem { Key = i.ToString(), Title = this.MoreDetailItems[i].title };
                // Only the "ReplicateImg2VideoAPI" entry goes into the video category; every other
                // entry is listed under image editing.
                if (this.MoreDetailItems[i].api_name == "ReplicateImg2VideoAPI")
                    videoCat.Items.Add(item);
                else
                    editCat.Items.Add(item);
            }

            // Empty categories are left out, so the result may hold zero, one or two categories.
            var cats = new List<FunctionListSidebar.FuncCategory>();
            if (editCat.Items.Count > 0) cats.Add(editCat);
            if (videoCat.Items.Count > 0) cats.Add(videoCat);
            return cats;
        }

        /// <summary>
        /// Called when user selects a function from the sidebar.
        /// </summary>
        private void SelectEditFunctionByKey(string key)
        {
            // Returns quietly before the XAML combo exists.
            if (CB_MoreDetailServer == null) return;
            // Changing SelectedIndex fires CB_MoreDetailServer_SelectionChanged, which does the
            // actual tool switch; keys that are not numbers or are out of range are ignored.
            if (int.TryParse(key, out int idx) && idx >= 0 && idx < CB_MoreDetailServer.Items.Count)
                CB_MoreDetailServer.SelectedIndex = idx;
        }

        /// <summary>
        /// Sync the sidebar selection highlight with the current server item.
        /// </summary>
        private void SyncFunctionSidebarSelection()
        {
            // Nothing is highlighted until both the sidebar and a selected entry exist.
            if (functionSidebar == null || moreDetailServerData == null) return;
            // An entry not found in the collection gives -1, which is sent as null to clear the
            // highlight.
            int idx = this.MoreDetailItems.IndexOf(moreDetailServerData);
            functionSidebar.SetSelected(idx >= 0 ? idx.ToString() : null);
        }


        /// <summary>
        /// Builds the catalogue, makes the first selection, then turns on the init counters and
        /// runs doInit for the main slot.
        /// </summary>
        private void init()
        {
            initMoreDetailServers();
            // Index 8 is the "NanoBananaProAPI" entry in the order initMoreDetailServers adds them
            // (0 "ReplicateAPI", 1 "RemoveBgAPI", ..., 8 "NanoBananaProAPI").
            CB_MoreDetailServer.SelectedIndex = 8;
            var bmp = ThemeUtils.getBitmapImage("boot_bg2");
            // Counters are raised only after the first selection, so any component loaded during
            // that selection got no doInit from the slot-change handlers.
            component_init_idx++;
            component_top_init_idx++;
            // Makes sure the MD_MoreDetail instance is in place; the explicit OnComponentChanged
            // then runs its doInit even when the setter saw no change.
            loadComponent(typeof(MD_MoreDetail).Name);
            OnComponentChanged();
        }

        /// <summary>
        /// Rebuilds the catalogue with translated titles and keeps the same index selected, without
        /// switching tools again.
        /// </summary>
        private void OnLanguageChanged()
        {
            // RunOnMain lets a language change raised on another thread still update the combo and
            // sidebar safely.
            Utils.SysUtils.RunOnMain(() =>
            {
                int selectedIndex = CB_MoreDetailServer.SelectedIndex;
                // Suppression covers both the Clear inside initMoreDetailServers and the index
                // restore, so neither fires a tool switch.
                isSuppressSelectionChanged = true;
                try
                {
                    initMoreDetailServers();
                    // The saved index is restored only when it still falls inside the rebuilt
                    // list.
                    if (selectedIndex >= 0 && selectedIndex < MoreDetailItems.Count)
                        CB_MoreDetailServer.SelectedIndex = selectedIndex;
                }
                finally
                {
                    isSuppressSelectionChanged = false;
                }
                // The sidebar is rebuilt only if it was created, which does not happen while
                // hosted unless the column-window button created it.
                if (functionSidebar != null)
                {
                    functionSidebar.Setup(
                        Utils.LanguageManager.GetString("Edit_FunctionsTitle"),
                        BuildEditFunctionCategories(),
                        key => {
                            SelectEditFunctionByKey(key);
                        }
                    );
                    SyncFunctionSidebarSelection();
                }
            });
        }

        /// <summary>
        /// Each entry maps an api_name (the key doRun uses) to the type names of its main, top and
        /// mid-right components; an entry's index here is its combo index and sidebar key, so
        /// reordering changes both.
        /// </summary>
        private void initMoreDetailServers()
        {
            // clear
            MoreDetailItems.Clear();
            // An entry without componentName keeps MD_MoreDetail in the main slot and one without
            // topComponent keeps MD_Top_Default, because switchMoreDetailServer loads those two
            // first; one without midRightComponentName leaves the previous mid-right panel in
            // place.
            MoreDetailServerData item;
            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_DetailEnhance"), DataItems.APICost.ReplicateAPI);
            item.api_name = "ReplicateAPI";
            item.componentName = typeof(MD_MoreDetail).Name;
            MoreDetailItems.Add(item);
            
            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_RemoveBg"), DataItems.APICost.PixelcutRemoveBgAPI);
            item.api_name = "RemoveBgAPI";
            item.componentName = typeof(MD_RemoveBg).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_ObjReplace");
            item.api_name = "ReplaceBgAPI";
            // Written as a literal here; it has to match typeof(MD_Top_ReplaceBg).Name, since
            // loadComponentTop compares against type names.
            item.topComponent = "MD_Top_ReplaceBg";
            item.midRightComponentName = typeof(MD_MidRight_ObjReplace).Name;
            MoreDetailItems.Add(item);
            
            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_RoomFurnRemove"), DataItems.APICost.RoomFurnRemoveAPI);
            item.api_name = "RoomFurnRemoveAPI";
            item.topComponent = "MD_RoomFurnRemove";
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_RemoveWatermark");
            item.api_name = "RemoveWatermarkAPI";
            item.topComponent = "MD_RemoveWatermark";
            item.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_ImageEdit_FluxPro"), DataItems.APICost.ReplicateAIRedrawAPI);
            item.api_name = "ReplicateAIRedrawAPI";
            item.topComponent = "MD_Top_ReplicateAIRedraw";
            item.midRightComponentName = typeof(MD_MidRight_Default).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_AIMultiAngle"), DataItems.APICost.AIMultiAngleGenAPI);
            item.api_name = "AIMultiAngleGenAPI";
            item.topComponent = "MD_Top_AIMultiAngle";
            item.midRightComponentName = typeof(MD_MidRight_Default).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_ObjMultiView"), "18");
            item.api_name = "ObjMultiViewAPI";
            item.topComponent = "MD_Top_ObjMultiView";
            item.midRightComponentName = typeof(MD_MidRight_Default).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_NanoBananaPro"), DataItems.APICost.NanoBananaProAPI);
            item.api_name = "NanoBananaProAPI";
            item.topComponent = "MD_NanoBananaPro";
            item.midRightComponentName = typeof(MD_MidRight_NanoBanana).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_NanoBananaV1"), DataItems.APICost.NanoBananaV1API);
            // Shares the top component and mid-right panel with the Pro entry just above;
            // switchMoreDetailServer calls SetMode on the panel to tell them apart.
            item.api_name = "NanoBananaV1API";
            item.topComponent = "MD_NanoBananaPro";
            item.midRightComponentName = typeof(MD_MidRight_NanoBanana).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_GptImage2"), DataItems.APICost.GptImage2API);
            item.api_name = "GptImage2API";
            item.topComponent = "MD_GptImage2";
            item.midRightComponentName = typeof(MD_MidRight_GptImage2).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_ReversePrompt");
            item.api_name = "QwenVLImg2PromptAPI";
            item.topComponent = typeof(MD_Top_Default).Name;
            item.componentName = typeof(Img2Desc).Name;
            item.midRightComponentName = typeof(MD_MidRight_Img2Desc).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_ArchFacadeTransfer"), DataItems.APICost.ArchFacadeTransferAPI);
            item.api_name = "ArchFacadeTransferAPI";
            item.topComponent = "MD_Top_ArchFacadeTransfer";
            item.midRightComponentName = typeof(MD_MidRight_ArchFacadeTransfer).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_InteriorStyleTransfer"), DataItems.APICost.InteriorStyleTransferAPI);
            // Reuses the facade entry's api_name, so every lookup by api_name resolves to the
            // facade entry above; doRun tells the two apart by the top component type.
            item.api_name = "ArchFacadeTransferAPI";
            item.topComponent = "MD_Top_InteriorStyleTransfer";
            item.midRightComponentName = typeof(MD_MidRight_ArchFacadeTransfer).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_Img2Video"), DataItems.APICost.KlingImg2VideoAPI.getScoreRange());
            // The only entry put into the video category by BuildEditFunctionCategories.
            item.api_name = "ReplicateImg2VideoAPI";
            item.componentName = typeof(MD_Img2Video).Name;
            item.midRightComponentName = typeof(MD_MidRight_Img2Video).Name;
            item.topComponent = typeof(MD_Top_Default_Prompt).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_SoftDecoration"), "18");
            item.api_name = "WinFalEditAPI_SoftDecoration";
            item.topComponent = typeof(MD_SoftDecoration).Name;
            item.midRightComponentName = typeof(MD_MidRight_Default).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_Img2DXF");
            // Pairs the DXF top panel with a DXF preview in the main slot; doRun handles this
            // api_name before the running state or any upload check.
            item.api_name = "Img2DXF";
            item.topComponent = typeof(MD_Img2DXF).Name;
            item.componentName = typeof(MD_DxfPreview).Name;
            item.midRightComponentName = typeof(MD_MidRight_Default).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_LayoutGeneration");
            item.api_name = "LayoutGenerationAPI";
            item.topComponent = typeof(MD_Top_LayoutGeneration).Name;
            item.midRightComponentName = typeof(MD_MidRight_LayoutGeneration).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = AIDesktopTools.Utils.LanguageManager.GetString("Edit_LayoutRender");
            item.api_name = "LayoutRenderAPI";
            item.topComponent = typeof(MD_Top_LayoutRender).Name;
            item.midRightComponentName = typeof(MD_MidRight_LayoutRender).Name;
            MoreDetailItems.Add(item);

            item = new MoreDetailServerData();
            item.title = string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_Text2Image"), DataItems.APICost.NanoBananaText2ImageAPI);
            item.api_name = "NanoBananaText2ImageAPI";
            item.topComponent = typeof(MD_Top_Text2Image).Name;
            item.midRightComponentName = typeof(MD_MidRight_Text2Image).Name;
            MoreDetailItems.Add(item);
        }

        /// <summary>
        /// Passes the running state to whichever mid-right panel type is active; a panel type not
        /// listed, such as MD_MidRight_Img2Desc, only sees the isAPIWorking flag and the hosted
        /// event.
        /// </summary>
        public void Update_Btn_Run_Status(bool isRunning)
        {
            SetApiWorkingState(isRunning);
            // The image-to-video panel, at the end of this chain, uses updateDoGenBtnStatus
            // instead of Trigger_Update_Btn_Run_Status.
            if (MidRightComponent is MD_MidRight_Default defaultComponent)
            {
                defaultComponent.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_NanoBanana nanoBanana)
            {
                nanoBanana.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_GptImage2 gptImage2)
            {
                gptImage2.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_Text2Image text2Image)
            {
                text2Image.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_ArchFacadeTransfer archFacadeTransfer)
            {
                archFacadeTransfer.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_ObjReplace objReplace)
            {
                objReplace.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_LayoutGeneration layoutGenerationPanel)
            {
                layoutGenerationPanel.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_LayoutRender layoutRenderPanel)
            {
                layoutRenderPanel.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_Img2Video img2VideoPanel)
            {
                img2VideoPanel.updateDoGenBtnStatus(isRunning);
            }
        }

        /// <summary>
        /// Funnels the flag and the hosted event through RunOnMain so HostedRunStatusChanged
        /// handlers run on the UI thread.
        /// </summary>
        private void SetApiWorkingState(bool isRunning)
        {
            Utils.SysUtils.RunOnMain(() =>
            {
                isAPIWorking = isRunning;
                HostedRunStatusChanged?.Invoke(isRunning);
            });
        }

        /// <summary>
        /// Cancels every component that has been created, not only the active one; null-conditional
        /// calls skip components never loaded.
        /// </summary>
        public void cancelCurrentTask()
        {
            // Cleared directly, before the button update, so doRun's guard is released as soon as
            // this line runs.
            isAPIWorking = false;
            C_MD_MoreDetail?.stopProgress();
            Update_Btn_Run_Status(false);
            // Layout generation and layout render are cancelled through their API objects'
            // CancelQuery rather than a CancelGen method.
            C_MD_Top_LayoutGeneration?.layoutGenAPI?.CancelQuery();
            C_MD_Top_LayoutRender?.layoutRenderAPI?.CancelQuery();
            C_MD_MoreDetail?.CancelGen();
            C_MD_RemoveBg?.CancelGen();
            C_MD_Top_AIMultiAngle?.CancelGen();
            C_MD_Top_ObjMultiView?.CancelGen();
            C_MD_RoomFurnRemove?.CancelGen();
            C_MD_RemoveWatermark?.CancelGen();
            C_MD_Top_ReplicateAIRedraw?.CancelGen();
            C_MD_NanoBananaPro?.CancelGen();
            C_MD_GptImage2?.CancelGen();
            C_MD_Top_Text2Image?.CancelGen();
            C_Img2Desc?.CancelGeneration();
            C_MD_Top_ReplaceBg?.CancelGen();
            C_MD_Top_InteriorStyleTransfer?.CancelGen();
            C_MD_SoftDecoration?.CancelGen();
            C_MD_Img2Video?.CancelGen();
            C_MD_Img2DXF?.CancelGen();
        }

        /// <summary>
        /// Sends a run request to the active tool by api_name; moreDetailServerData must already be
        /// set, because it is read without a null check.
        /// </summary>
        public void doRun()
        {
            // Ignores a run request while a run is already in progress.
            if (isAPIWorking) return;

            string api_name = moreDetailServerData.api_name;
            // DXF conversion returns before the running state is set and before the upload check;
            // MD_Img2DXF handles its own inputs and status.
            if (api_name.Equals("Img2DXF"))
            {
                C_MD_Img2DXF.doGen();
                return;
            }
            // Both style-transfer entries share this api_name, so the active top component decides
            // which panel runs; they also skip the shared running state and upload check.
            if (api_name.Equals("ArchFacadeTransferAPI"))
            {
                if (CurrentComponentTop is MD_Top_InteriorStyleTransfer)
                {
                    C_MD_Top_InteriorStyleTransfer.doRun();
                }
                else
                {
                    C_MD_Top_ArchFacadeTransfer.doRun();
                }
                return;
            }

            // Tools in this list read their inputs from their own panels, so the selected_upfile
            // check below applies only to the others.
            var needUploadImg = true;
            if (api_name.Equals("NanoBananaV1API") || api_name.Equals("NanoBananaProAPI")) needUploadImg = false;
            if (api_name.Equals("GptImage2API")) needUploadImg = false;
            if (api_name.Equals("RoomFurnRemoveAPI") || api_name.Equals("RemoveWatermarkAPI")) needUploadImg = false;
            if (api_name.Equals("WinFalEditAPI_SoftDecoration")) needUploadImg = false;
            if (api_name.Equals("LayoutRenderAPI")) needUploadImg = false;
            if (api_name.Equals("AIMultiAngleGenAPI")) needUploadImg = false;
            if (api_name.Equals("ObjMultiViewAPI")) needUploadImg = false;
            // File.Exists is false for an empty path, so with no image selected the run stops here
            // with an error tip.
            if (needUploadImg && !System.IO.File.Exists(selected_upfile))
            {
                Utils.MessageBoxUtils.UCError("请先选择图片文件", this);
                return;
            }

            // Set before dispatch so the buttons show the running state and a second doRun returns
            // at the guard.
            Update_Btn_Run_Status(true);
            if (api_name.Equals("ReplicateAPI"))
            {
                C_MD_MoreDetail.doGen(selected_upfile);
            }
            else if (api_name.Equals("RemoveBgAPI"))
            {
                C_MD_RemoveBg.doGen(selected_upfile);
            }
            else if (api_name.Equals("ReplaceBgAPI"))
            {
                C_MD_Top_ReplaceBg.doGen();
            }
            else if (api_name.Equals("RoomFurnRemoveAPI"))
            {
                C_MD_RoomFurnRemove.doGen();
            }
            else if (api_name.Equals("RemoveWatermarkAPI"))
            {
                C_MD_RemoveWatermark.doGen();
            }
            else if (api_name.Equals("WinFalEditAPI_SoftDecoration"))
            {
                C_MD_SoftDecoration.doGen();
            }
            else if (api_name.Equals("ReplicateAIRedrawAPI"))
            {
                // The redraw panel gets the api_name passed in; the other top panels take no
                // argument.
                C_MD_Top_ReplicateAIRedraw.doGen(api_name);
            }
            else if (api_name.Equals("AIMultiAngleGenAPI"))
            {
                C_MD_Top_AIMultiAngle.doGen();
            }
            else if (api_name.Equals("ObjMultiViewAPI"))
            {
                C_MD_Top_ObjMultiView.doGen();
            }
            else if (api_name.Equals("ReplicateImg2VideoAPI"))
            {
                C_MD_Img2Video.doGen(selected_upfile);
            }
            else if (api_name.Equals("QwenVLImg2PromptAPI"))
            {
                // The input image is set on the describer before its generation starts, because
                // GenerateExternally works on the image already set.
                C_Img2Desc.SetInputImage(selected_upfile);
                C_Img2Desc.GenerateExternally();
            }
            else if (api_name.Equals("NanoBananaProAPI") || api_name.Equals("NanoBananaV1API"))
            {
                C_MD_NanoBananaPro.doGen();
            }
            else if (api_name.Equals("GptImage2API"))
            {
                C_MD_GptImage2.doGen();
            }
            else if (api_name.Equals("NanoBananaText2ImageAPI"))
            {
                C_MD_Top_Text2Image.doGen();
            }
            else if (api_name.Equals("LayoutGenerationAPI"))
            {
                C_MD_Top_LayoutGeneration.doGen();
            }
            else if (api_name.Equals("LayoutRenderAPI"))
            {
                C_MD_Top_LayoutRender.doGen();
            }
        }

        private void Btn_SaveImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doSaveImage(true);
        }

        /// <summary>
        /// Saves the current result to the configured folder under a generated PNG name and adds it
        /// to the main window's saved-images list; with isShowResultTips false, success and failure
        /// are both silent.
        /// </summary>
        public void doSaveImage(bool isShowResultTips = true)
        {
            // The DXF tool's result is a drawing, not a bitmap: it is saved through its own dialog.
            if (CurrentComponentTop is MD_Img2DXF img2Dxf)
            {
                img2Dxf.SaveDxfAs();
                return;
            }
            // Marshalled to the UI thread because it reads bitmaps owned by the component
            // controls.
            Utils.SysUtils.RunOnMain(() =>
            {
                // Names come from FileUtils.genImageName with a .png extension, so each save
                // writes a new file instead of overwriting.
                string filename = Utils.FileUtils.genImageName(".png", "", "");
                string fullpath = Utils.Config.get().SaveImgPath + "\\" + filename;
                // GetGeneratedImage can return null when nothing was generated, which sends the
                // flow to the failure tip.
                var img = GetGeneratedImage();
                if (img != null && Utils.ImageUtils.saveImageFromBitmapImage(img, fullpath))
                {
                    // The saved-images panel is updated only after the file was written.
                    mainWindow?.M_SaveImages?.AddImageItem(fullpath);
                    if (isShowResultTips) Utils.MessageBoxUtils.UCSuccess((AIDesktopTools.Utils.LanguageManager.CurrentLanguage == "en-US" ? "Saved to: " : "已保存至:") + fullpath, this);
                }
                else if (isShowResultTips)
                {
                    Utils.MessageBoxUtils.UCError(AIDesktopTools.Utils.LanguageManager.CurrentLanguage == "en-US" ? "Save failed. Please generate an image first." : "保存失败，请确认已生成", null);
                }
            });
        }

        /// <summary>
        /// Video and text results take their own copy paths; everything else is copied as the
        /// bitmap from GetGeneratedImage.
        /// </summary>
        public void copyGeneratedImageToClipboard()
        {
            if (CurrentComponent is MD_Img2Video img2Video)
            {
                img2Video.CopyGeneratedVideoToClipboard();
                return;
            }
            if (CurrentComponent is Img2Desc img2Desc)
            {
                img2Desc.CopyResult();
                return;
            }

            // Runs on the UI thread, which clipboard access in WPF needs.
            Utils.SysUtils.RunOnMain(() =>
            {
                var isEn = Utils.LanguageManager.CurrentLanguage == "en-US";
                var img = GetGeneratedImage();
                if (img == null)
                {
                    Utils.MessageBoxUtils.UCError(isEn ? "Please generate an image first before copying" : "请先生成图片后再复制", this);
                    return;
                }

                if (Utils.SysUtils.TrySetImageToClipboard(img))
                {
                    Utils.MessageBoxUtils.UCSuccess(isEn ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    Utils.MessageBoxUtils.UCError(isEn ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            });
        }

        /// <summary>
        /// Asks for a target path and writes the current result there as PNG; video and DXF results
        /// use their own save dialogs.
        /// </summary>
        public void downloadImageAs()
        {
            if (CurrentComponent is MD_Img2Video img2VideoForSave)
            {
                img2VideoForSave.DownloadGeneratedVideoAs();
                return;
            }
            if (CurrentComponentTop is MD_Img2DXF img2DxfForSave)
            {
                img2DxfForSave.SaveDxfAs();
                return;
            }
            Utils.SysUtils.RunOnMain(() =>
            {
                var isEn = Utils.LanguageManager.CurrentLanguage == "en-US";
                var img = GetGeneratedImage();
                if (img == null)
                {
                    Utils.MessageBoxUtils.UCError(isEn ? "Please generate an image first before downloading" : "请先生成图片后再下载", this);
                    return;
                }

                string defaultName = Utils.FileUtils.genImageName(".png", "", "");
                string selectedPath = null;
                bool userConfirmed = false;

                string filterText = isEn ? "Image(*.png)" : "图片(*.png)";
                // The flags are read right after this call, so this depends on SaveFileSelect
                // calling the callback before it returns.
                Utils.FileUtils.SaveFileSelect((isOk, path) => { userConfirmed = isOk; selectedPath = path; }, filterText + "|*.png", defaultName);

                // A cancelled dialog or an empty path ends the method quietly, with no tip.
                if (!userConfirmed || string.IsNullOrEmpty(selectedPath))
                {
                    return;
                }

                Utils.FileUtils.CreateDirectory(selectedPath, true);

                if (Utils.ImageUtils.saveImageFromBitmapImage(img, selectedPath))
                {
                    Utils.MessageBoxUtils.UCSuccess((isEn ? "Saved to: " : "已保存至:") + selectedPath, this);
                }
                else
                {
                    Utils.MessageBoxUtils.UCError(isEn ? "Save failed. Please try again." : "保存失败，请重试", this);
                }
            });
        }

        /// <summary>
        /// Compare mode exists only on MD_MoreDetail; when that component has not been created, the
        /// toggle returns false.
        /// </summary>
        public bool toggleCompareMode()
        {
            return C_MD_MoreDetail?.ToggleCompareMode() == true;
        }

        public bool isCompareModeActive()
        {
            return C_MD_MoreDetail?.IsCompareModeActive == true;
        }

        /// <summary>
        /// Picks the result bitmap by the tool that holds the inputs; when the matching component
        /// returns null, the compare-result files are tried next.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource GetGeneratedImage()
        {
            System.Windows.Media.Imaging.BitmapSource img = null;

            // For "ReplicateAPI", which has only componentName, CurrentComponentModel is the
            // MD_MoreDetail instance in the main slot.
            if (CurrentComponentModel is MD_MoreDetail)
            {
                img = C_MD_MoreDetail?.getGenImage();
            }
            else if (currentComponent is MD_RemoveBg)
            {
                // This branch tests the main slot rather than CurrentComponentModel; for the
                // remove-background entry both refer to the same MD_RemoveBg.
                img = C_MD_RemoveBg?.getGenImage();
            }
            else if (CurrentComponentModel is MD_Top_ReplaceBg)
            {
                img = C_MD_Top_ReplaceBg?.getGenImage();
            }
            else if (CurrentComponentModel is MD_RoomFurnRemove)
            {
                img = C_MD_RoomFurnRemove?.getGenImage();
            }
            else if (CurrentComponentModel is MD_RemoveWatermark)
            {
                img = C_MD_RemoveWatermark?.getGenImage();
            }
            else if (CurrentComponentModel is MD_SoftDecoration)
            {
                img = C_MD_SoftDecoration?.getGenImage();
            }
            else if (CurrentComponentModel is MD_Top_ReplicateAIRedraw)
            {
                // The redraw entry has no componentName, so its result is read from the
                // MD_MoreDetail instance that stays in the main slot for it.
                img = C_MD_MoreDetail?.getGenImage();
            }
            else if (CurrentComponentModel is MD_NanoBananaPro)
            {
                img = C_MD_NanoBananaPro?.getGenImage();
            }
            else if (CurrentComponentModel is MD_GptImage2)
            {
                img = C_MD_GptImage2?.getGenImage();
            }
            // Tools not listed above, like layout or text-to-image, get their bitmap only through
            // the file fallback.
            return img ?? GetGeneratedImageFromCompareResult();
        }

        /// <summary>
        /// Loads the result from disk: first MD_MoreDetail.targetImagePath, then the static
        /// from_result_file; returns null when neither exists or loading throws.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource GetGeneratedImageFromCompareResult()
        {
            var imagePath = C_MD_MoreDetail?.targetImagePath;
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                imagePath = from_result_file;
            }
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return null;
            }
            // A load failure is logged to Trace and reported as null, so callers show their tip
            // instead of throwing.
            try
            {
                return Utils.ImageUtils.getImageSource(imagePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[MoreDetail] failed to load generated result image: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The parameter has the same name as the field, so this. is needed to update the field; a
        /// null path is stored as an empty string.
        /// </summary>
        public void showUploadPreview(string selected_upfile)
        {
            // Both copies of the path are updated before any component sees it, so later doRun
            // calls use the new file.
            this.selected_upfile = selected_upfile ?? "";
            from_selected_upfile = this.selected_upfile;
            if (!string.IsNullOrEmpty(this.selected_upfile) && File.Exists(this.selected_upfile))
                NotifyHostedInputImagesChanged(new[] { this.selected_upfile });
            else
                NotifyHostedInputImagesChanged(Array.Empty<string>());

            // Only four main component types get the preview; other tools get the path only
            // through the fields and the hosted event.
            if (currentComponent is MD_MoreDetail)
            {
                C_MD_MoreDetail.handleUploadPreview(this.selected_upfile);
            }
            else if (currentComponent is MD_RemoveBg)
            {
                C_MD_RemoveBg.handleUploadPreview(this.selected_upfile);
            }
            else if (currentComponent is MD_RoomFurnRemove)
            {
                C_MD_RoomFurnRemove.handleUploadPreview(this.selected_upfile);
            }
            else if (currentComponent is MD_Img2Video)
            {
                C_MD_Img2Video.handleUploadPreview(this.selected_upfile);
            }
        }

        /// <summary>
        /// Rejects empty or missing paths with false before building a one-item list for
        /// ApplySkillInputImages.
        /// </summary>
        public bool ApplySkillInputImage(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return false;
            }

            return ApplySkillInputImages(new List<string> { imagePath });
        }

        /// <summary>
        /// Skill 模式：在当前输入图的基础上再追加一张图片。
        /// 组件带有 source_image / ref_image 字段时按双图规则组合后走 ApplySkillInputImages；
        /// 否则把新图追加到组件已选图片列表；都拿不到时退回 ApplySkillInputImage 的单图路径。
        /// </summary>
        public bool AddSkillInputImage(string imagePath)
        {
            // Missing files are rejected before the target component is looked at.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return false;

            // The top panel is preferred; the model slot is used only when there is no top
            // component.
            var target = CurrentComponentTop ?? (UserControl)CurrentComponentModel;
            if (target == null)
            {
                return ApplySkillInputImage(imagePath);
            }

            // Private fields named source_image and ref_image mark a two-image tool; both have to
            // exist for the two-image rules to apply.
            var type = target.GetType();
            var sourceField = type.GetField("source_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var refField = type.GetField("ref_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            // Example: source a.png and ref b.png with c.png added gives [c.png, b.png], so the
            // new image replaces the source; with only a.png set, adding c.png gives [a.png,
            // c.png].
            if (sourceField != null && refField != null)
            {
                var currentSource = sourceField.GetValue(target) as string;
                var currentRef = refField.GetValue(target) as string;
                List<string> newList;
                // With no source yet, the new image becomes the source and an existing ref file is
                // kept in second place.
                if (string.IsNullOrEmpty(currentSource))
                {
                    newList = new List<string> { imagePath };
                    if (!string.IsNullOrEmpty(currentRef) && File.Exists(currentRef))
                        newList.Add(currentRef);
                }
                else if (string.IsNullOrEmpty(currentRef))
                {
                    newList = new List<string> { currentSource, imagePath };
                }
                else
                {
                    newList = new List<string> { imagePath, currentRef };
                }
                return ApplySkillInputImages(newList);
            }

            // Null means the component has neither GetSelectedImageFiles nor selectedImageFiles,
            // so the new image replaces the input through the single-image path.
            var selectedList = GetAppendableComponentImages(target);
            if (selectedList == null)
            {
                return ApplySkillInputImage(imagePath);
            }

            // Duplicates are checked without regard to case, e.g. adding A.PNG to [a.png] leaves
            // the list as it is, and it is then re-applied unchanged.
            if (!selectedList.Contains(imagePath, StringComparer.OrdinalIgnoreCase))
            {
                selectedList.Add(imagePath);
            }

            return ApplySkillInputImages(selectedList);
        }

        /// <summary>
        /// Filters the paths, makes the first one the primary input, and writes the list into the
        /// top component or, failing that, the model component; it returns whether the active tool
        /// took the images.
        /// </summary>
        public bool ApplySkillInputImages(IList<string> imagePaths)
        {
            // Blank and missing paths are dropped and case-insensitive duplicates removed, so
            // ["a.png","A.PNG","gone.png"] becomes ["a.png"].
            var distinctPaths = imagePaths?
                .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // When nothing valid is left, no field changes and the call reports failure.
            if (distinctPaths.Count == 0)
            {
                return false;
            }

            // The first valid path becomes the primary input for doRun, even when the component
            // receives several.
            var primaryPath = distinctPaths[0];
            selected_upfile = primaryPath;
            from_selected_upfile = primaryPath;

            // The top slot is tried first; if it accepts nothing, the model slot is tried, which
            // can be the same object again.
            var applied = ApplyImagesToComponent(CurrentComponentTop, distinctPaths);
            if (!applied)
            {
                applied = ApplyImagesToComponent(CurrentComponentModel, distinctPaths);
            }

            // The describer keeps its image in the main slot while its model slot is the top
            // component, so it is fed here directly and counts as applied.
            if (CurrentComponent is Img2Desc img2Desc)
            {
                img2Desc.SetInputImage(primaryPath);
                applied = true;
            }

            // Multi-angle and style-transfer tops skip the shared upload preview; they are fed
            // only through the component calls above.
            if (!(CurrentComponentTop is MD_Top_AIMultiAngle) &&
                !(CurrentComponentTop is MD_Top_ArchFacadeTransfer) &&
                !(CurrentComponentTop is MD_Top_InteriorStyleTransfer))
            {
                showUploadPreview(primaryPath);
            }

            // Tools whose input surface is drawn interactively need a redraw after new images; for
            // them, failing to apply is logged and reported.
            var needsInteractiveInputSurface = CurrentComponentTop is MD_Top_AIMultiAngle
                || CurrentComponentTop is MD_Top_ReplaceBg;
            if (applied && needsInteractiveInputSurface)
            {
                RestoreHostedInteractiveInputSurface();
            }
            else if (!applied && needsInteractiveInputSurface)
            {
                Trace.WriteLine("[MoreDetail] Failed to apply image to hosted interactive input: " + CurrentComponentTop?.GetType().Name);
            }
            // Example: a default top that accepts nothing still returns true because the primary
            // file exists, while a multi-angle top that accepts nothing returns false.
            return applied || (!needsInteractiveInputSurface && File.Exists(primaryPath));
        }

        /// <summary>
        /// Redraws the hosted input surface of the active top component now and once more after
        /// rendering, so a surface that was laid out while hidden gets correct sizes.
        /// </summary>
        private void RestoreHostedInteractiveInputSurface()
        {
            // Does nothing outside hosted mode, while the result face is showing, or without a top
            // component.
            if (!isHostedInSkills || !hostedShowInput || CurrentComponentTop == null) return;

            // The top component is captured so the deferred pass can tell whether the tool changed
            // in between.
            var expectedComponent = CurrentComponentTop;
            // Each pass checks hosting, the face and the captured component again, so a tool
            // switch between the two passes cancels the second.
            void restore()
            {
                if (!isHostedInSkills || !hostedShowInput || !ReferenceEquals(CurrentComponentTop, expectedComponent)) return;
                ApplyHostedFace();
                expectedComponent.Visibility = Visibility.Visible;
                if (expectedComponent is MD_Top_AIMultiAngle multiAngle)
                {
                    multiAngle.RefreshSkillInputSurface();
                }
                else if (expectedComponent is MD_Top_ReplaceBg replaceBg)
                {
                    replaceBg.RefreshSkillInputSurface();
                }
                CC_ModuleContainer_Top?.InvalidateMeasure();
                CC_ModuleContainer_Top?.InvalidateArrange();
                expectedComponent.InvalidateVisual();
            }

            // Restore once now and once after the top container has rendered.
            restore();
            // Render priority runs the second pass after the top container's current layout and
            // render work.
            Dispatcher.BeginInvoke(new Action(restore), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Clears this control's paths and the images of the top and model components, resets
        /// MD_MoreDetail to single-result mode and reports an empty input to hosted listeners.
        /// </summary>
        public bool ClearSkillInputImages()
        {
            selected_upfile = "";
            param_upfile = "";
            from_selected_upfile = "";

            // The paths above are cleared unconditionally; the result only reports whether any
            // component member was found and reset.
            var cleared = ClearImagesFromComponent(CurrentComponentTop);
            // The model slot usually points at the top component, and this check keeps the same
            // object from being cleared twice.
            if (!ReferenceEquals(CurrentComponentTop, CurrentComponentModel))
            {
                cleared |= ClearImagesFromComponent(CurrentComponentModel);
            }

            if (CurrentComponent is Img2Desc img2Desc)
            {
                img2Desc.SetInputImage("");
                cleared = true;
            }

            // Single-result mode goes back on even when no component had anything to clear.
            C_MD_MoreDetail?.SetSingleResultMode(true);
            NotifyHostedInputImagesChanged(Array.Empty<string>());
            return cleared;
        }

        /// <summary>
        /// A null prompt becomes an empty string; the top component is tried first, then the model
        /// component.
        /// </summary>
        public bool ApplySkillPrompt(string prompt)
        {
            var applied = ApplyPromptToComponent(CurrentComponentTop, prompt ?? "");
            if (!applied)
            {
                applied = ApplyPromptToComponent(CurrentComponentModel, prompt ?? "");
            }

            return applied;
        }

        /// <summary>
        /// Tries, in order: a public SetSkillInputImages with one parameter, the private
        /// source_image/ref_image pair when two or more paths exist, a private selectedImageFiles
        /// list, and finally the single-image path with the first entry.
        /// </summary>
        private static bool ApplyImagesToComponent(UserControl component, IList<string> imagePaths)
        {
            if (component == null || imagePaths == null || imagePaths.Count == 0)
            {
                return false;
            }

            var type = component.GetType();
            // Matched only by name and parameter count; the parameter must accept a List<string>,
            // or Invoke throws.
            var applyImagesMethod = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method => method.Name == "SetSkillInputImages" && method.GetParameters().Length == 1);
            if (applyImagesMethod != null)
            {
                // A fresh list is passed, so later changes to the caller's list do not reach the
                // component.
                applyImagesMethod.Invoke(component, new object[] { imagePaths.ToList() });
                return true;
            }

            var sourceField = type.GetField("source_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var refField = type.GetField("ref_image", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // With only one path, the pair rule is skipped even when both fields exist, and the
            // code falls through to the list or single-image rules.
            if (sourceField != null && refField != null && imagePaths.Count >= 2)
            {
                sourceField.SetValue(component, imagePaths[0]);
                refField.SetValue(component, imagePaths[1]);

                var showSourcePreviewMethod = type.GetMethod("showSourcePreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                var showRefPreviewMethod = type.GetMethod("showRefPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                showSourcePreviewMethod?.Invoke(component, new object[] { true });
                showRefPreviewMethod?.Invoke(component, new object[] { true });
                return true;
            }

            // The list field is found only when it is non-public and of type List<string>; other
            // collection types fall through.
            var selectedImageFilesField = type.GetField("selectedImageFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var selectedImageFiles = selectedImageFilesField?.GetValue(component) as List<string>;
            if (selectedImageFiles != null)
            {
                // The component's own list is refilled in place instead of being replaced, so
                // other code holding that list sees the new paths.
                selectedImageFiles.Clear();
                selectedImageFiles.AddRange(imagePaths);

                var selectedUpfileField = type.GetField("selected_upfile", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // selected_upfile is set only when the component has that field; the grid refresh
                // runs only if UpdateImageGrid exists.
                selectedUpfileField?.SetValue(component, imagePaths[0]);

                var updateImageGridMethod = type.GetMethod("UpdateImageGrid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                updateImageGridMethod?.Invoke(component, null);
                return true;
            }

            // Reached only when none of the multi-image members exist.
            return ApplyImageToComponent(component, imagePaths[0]);
        }

        /// <summary>
        /// Returns a new filtered list of the component's current images, or null when it exposes
        /// neither the getter nor the field; changing the returned list does not change the
        /// component.
        /// </summary>
        private static List<string> GetAppendableComponentImages(UserControl component)
        {
            if (component == null)
            {
                return null;
            }

            var type = component.GetType();
            // A public GetSelectedImageFiles() with no parameters takes precedence over reading
            // the private field.
            var getImagesMethod = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method => method.Name == "GetSelectedImageFiles" && method.GetParameters().Length == 0);
            var methodImages = getImagesMethod?.Invoke(component, null) as IEnumerable<string>;
            if (methodImages != null)
            {
                return methodImages
                    .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // The field is read as any IEnumerable<string> here, while the writers above need an
            // actual List<string>.
            var selectedImageFilesField = type.GetField("selectedImageFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var fieldImages = selectedImageFilesField?.GetValue(component) as IEnumerable<string>;
            if (fieldImages != null)
            {
                return fieldImages
                    .Where(path => !string.IsNullOrEmpty(path) && File.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Null, not an empty list, tells AddSkillInputImage to use the single-image path.
            return null;
        }

        /// <summary>
        /// Unlike the apply helpers, this runs every clearing step it finds instead of stopping at
        /// the first; it returns true if any of them was present.
        /// </summary>
        private static bool ClearImagesFromComponent(UserControl component)
        {
            if (component == null)
            {
                return false;
            }

            var cleared = false;
            var type = component.GetType();

            // A public ClearSkillInputImage() runs first, if present, and the steps below still
            // run after it.
            var clearSkillInputImageMethod = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method => method.Name == "ClearSkillInputImage" && method.GetParameters().Length == 0);
            if (clearSkillInputImageMethod != null)
            {
                clearSkillInputImageMethod.Invoke(component, null);
                cleared = true;
            }

            // SetSkillInputImages gets an empty list, which clears components that accept images
            // only through that method.
            var setSkillInputImagesMethod = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method => method.Name == "SetSkillInputImages" && method.GetParameters().Length == 1);
            if (setSkillInputImagesMethod != null)
            {
                setSkillInputImagesMethod.Invoke(component, new object[] { new List<string>() });
                cleared = true;
            }

            // Each listed field is reset to an empty string only when it exists and is declared as
            // string; fields of other types are left alone.
            foreach (var fieldName in new[] { "selected_upfile", "source_image", "ref_image", "constraint_image", "img_file", "gened_img_file" })
            {
                var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    field.SetValue(component, "");
                    cleared = true;
                }
            }

            // The list is emptied in place and the grid redrawn, matching how
            // ApplyImagesToComponent fills it.
            var selectedImageFiles = type.GetField("selectedImageFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(component) as List<string>;
            if (selectedImageFiles != null)
            {
                selectedImageFiles.Clear();
                var updateImageGridMethod = type.GetMethod("UpdateImageGrid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                updateImageGridMethod?.Invoke(component, null);
                cleared = true;
            }

            // The private preview toggles take false here to hide previews; the apply paths call
            // them with true.
            var showUploadPreviewMethod = type.GetMethod("showUploadPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            if (showUploadPreviewMethod != null)
            {
                showUploadPreviewMethod.Invoke(component, new object[] { false });
                cleared = true;
            }

            var showSourcePreviewMethod = type.GetMethod("showSourcePreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            if (showSourcePreviewMethod != null)
            {
                showSourcePreviewMethod.Invoke(component, new object[] { false });
                cleared = true;
            }

            var showRefPreviewMethod = type.GetMethod("showRefPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            if (showRefPreviewMethod != null)
            {
                showRefPreviewMethod.Invoke(component, new object[] { false });
                cleared = true;
            }

            // False means the component has none of these members, which tells
            // ClearSkillInputImages that nothing was cleared.
            return cleared;
        }

        /// <summary>
        /// Feeds one image through the first single-image hook found; when none exists, it writes
        /// the fields directly and calls the private refresh hooks.
        /// </summary>
        private static bool ApplyImageToComponent(UserControl component, string imagePath)
        {
            if (component == null)
            {
                return false;
            }

            var type = component.GetType();

            // Found by name alone, so an overloaded renGenToTop would make GetMethod throw an
            // ambiguity error.
            var renGenToTopMethod = type.GetMethod("renGenToTop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (renGenToTopMethod != null)
            {
                renGenToTopMethod.Invoke(component, new object[] { imagePath });
                return true;
            }

            // Both this and the handleUploadPreview fallback require exactly one string parameter.
            var showUploadPreviewMethod = type.GetMethod("showUploadPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (showUploadPreviewMethod != null)
            {
                showUploadPreviewMethod.Invoke(component, new object[] { imagePath });
                return true;
            }

            // Compatibility: some modules only expose a public single-image input handler.
            var handleUploadPreviewMethod = type.GetMethod("handleUploadPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (handleUploadPreviewMethod != null)
            {
                handleUploadPreviewMethod.Invoke(component, new object[] { imagePath });
                return true;
            }

            // From here on, several members may be set together; none of them alone ends the
            // method.
            var selectedUpfileField = type.GetField("selected_upfile", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (selectedUpfileField != null)
            {
                selectedUpfileField.SetValue(component, imagePath);
            }

            var selectedImageFilesField = type.GetField("selectedImageFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var selectedImageFiles = selectedImageFilesField?.GetValue(component) as List<string>;
            if (selectedImageFiles != null)
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(imagePath);
            }

            // The grid refresh runs whether or not the list field was found, but it does not count
            // toward the result.
            var updateImageGridMethod = type.GetMethod("UpdateImageGrid", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            updateImageGridMethod?.Invoke(component, null);

            var showUploadPreviewNonPublicMethod = type.GetMethod("showUploadPreview", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            showUploadPreviewNonPublicMethod?.Invoke(component, new object[] { true });

            // Reports success if the component had any of these three members, even when only the
            // preview toggle ran.
            return selectedUpfileField != null || selectedImageFilesField != null || showUploadPreviewNonPublicMethod != null;
        }

        /// <summary>
        /// Fills the prompt through a public SetSkillPrompt(string), or else writes a TextBox field
        /// named TB_Prompt; false when neither exists.
        /// </summary>
        private static bool ApplyPromptToComponent(UserControl component, string prompt)
        {
            if (component == null)
            {
                return false;
            }

            // The lookup requires exactly one string parameter.
            var setSkillPromptMethod = component.GetType().GetMethod("SetSkillPrompt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (setSkillPromptMethod != null)
            {
                setSkillPromptMethod.Invoke(component, new object[] { prompt ?? "" });
                return true;
            }

            // Non-public flags are included because elements named in XAML appear as internal
            // fields by default.
            var promptTextBoxField = component.GetType().GetField("TB_Prompt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (promptTextBoxField?.GetValue(component) is TextBox promptTextBox)
            {
                promptTextBox.Text = prompt ?? "";
                return true;
            }

            return false;
        }
        /// <summary>
        /// Runs when the user picks an entry in the combo box; programmatic changes made under
        /// suppression are ignored.
        /// </summary>
        private void CB_MoreDetailServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 如果正在抑制事件（例如切换语言时），则忽略
            if (isSuppressSelectionChanged)
            {
                return;
            }
            // The handler assumes its sender is the ComboBox, since the cast result is used
            // without a check.
            var s = sender as ComboBox;
            var item = s.SelectedItem as MoreDetailServerData;

            // A null selection, e.g. while the catalogue is being cleared, leaves the current tool
            // unchanged.
            if (item == null)
            {
                return;
            }
            // The field is set before the switch, which sets it again from its own argument.
            moreDetailServerData = item;

            switchMoreDetailServer(moreDetailServerData);
        }

        /// <summary>
        /// Selects the first entry whose topComponent matches exactly; e.g. "MD_NanoBananaPro"
        /// finds the Pro entry at index 8, never the V1 entry at index 9.
        /// </summary>
        public void switchMoreDetailServerByTop(string topComponentName)
        {
            if (string.IsNullOrEmpty(topComponentName))
            {
                return;
            }
            MoreDetailServerData foundItem = null;
            int foundIndex = -1;
            // An unknown or empty name leaves everything unchanged, with no error.
            for (var i = 0; i < MoreDetailItems.Count; i++)
            {
                var item = MoreDetailItems[i];
                if (!string.IsNullOrEmpty(item.topComponent) && item.topComponent.Equals(topComponentName))
                {
                    foundItem = item;
                    foundIndex = i;
                    break;
                }
            }
            if (foundItem != null)
            {
                moreDetailServerData = foundItem;
                if (CB_MoreDetailServer != null && foundIndex >= 0)
                {
                    // Suppression keeps the combo handler from switching a second time; the switch
                    // below runs once.
                    isSuppressSelectionChanged = true;
                    try { CB_MoreDetailServer.SelectedIndex = foundIndex; }
                    finally { isSuppressSelectionChanged = false; }
                }
                switchMoreDetailServer(foundItem);
            }
        }

        /// <summary>
        /// Looks up the first entry with this api_name, so "ArchFacadeTransferAPI" always reaches
        /// the facade entry and not the interior entry that shares it.
        /// </summary>
        public void switchMoreDetailServer(string server_api_name)
        {
            MoreDetailServerData foundItem = null;
            int foundIndex = -1;
            for (var i = 0; i < MoreDetailItems.Count; i++)
            {
                var item = MoreDetailItems[i];
                // The comparison is ordinal and case-sensitive, so the name must match the
                // catalogue exactly.
                if (item.api_name.Equals(server_api_name))
                {
                    foundItem = item;
                    foundIndex = i;
                    break;
                }
            }
            if (foundItem != null)
            {
                moreDetailServerData = foundItem;
                if (CB_MoreDetailServer != null && foundIndex >= 0)
                {
                    isSuppressSelectionChanged = true;
                    try { CB_MoreDetailServer.SelectedIndex = foundIndex; }
                    finally { isSuppressSelectionChanged = false; }
                }
                switchMoreDetailServer(foundItem);
            }
        }

        /// <summary>
        /// Loads the entry's components in a fixed order, sets which slot holds the inputs, resets
        /// the run state and save mode, and finishes with the hosted chrome so it also covers the
        /// new mid-right panel.
        /// </summary>
        public void switchMoreDetailServer(MoreDetailServerData moreDetailServerData)
        {
            System.Diagnostics.Trace.WriteLine("[MoreDetail] switchMoreDetailServer - api_name=" + moreDetailServerData.api_name + ", topComponent=" + moreDetailServerData.topComponent + ", componentName=" + moreDetailServerData.componentName);
            // The parameter shares the field's name, so this. is needed to store the new entry.
            this.moreDetailServerData = moreDetailServerData;

            // Loading the defaults first makes sure C_MD_Top_Default and C_MD_MoreDetail exist and
            // fills both slots for entries that leave one of them empty.
            loadComponentTop("MD_Top_Default"); //init deps
            loadComponent("MD_MoreDetail"); //init deps
            C_MD_MoreDetail?.resetCompareImage();
            
            // Empty names make these calls return, so the defaults loaded just above stay in their
            // slots.
            loadComponent(moreDetailServerData.componentName);
            loadComponentTop(moreDetailServerData.topComponent);

            // Tell MoreDetail which slot the current tool's inputs live in.
            if (!string.IsNullOrEmpty(moreDetailServerData.topComponent))
            {
                // Example: the "NanoBananaProAPI" entry has a topComponent, so the model is
                // MD_NanoBananaPro; "RemoveBgAPI" has only componentName, so the model is
                // MD_RemoveBg.
                CurrentComponentModel = CurrentComponentTop;
            }
            else if (!string.IsNullOrEmpty(moreDetailServerData.componentName))
            {
                CurrentComponentModel = CurrentComponent;
            }

            // An entry without a mid-right name leaves the previous panel in place, e.g.
            // "ReplicateAPI" keeps whatever panel was shown before.
            loadMidRightComponent(moreDetailServerData.midRightComponentName);

            // The shared NanoBanana panel is switched to V1 or Pro mode to match the entry.
            if (MidRightComponent is MD_MidRight_NanoBanana nanoBanana)
            {
                bool isV1 = moreDetailServerData.api_name.Equals("NanoBananaV1API");
                nanoBanana.SetMode(isV1);
            }

            // Switching tools resets the running flag and run buttons; it does not cancel a task
            // that is still going.
            this.Update_Btn_Run_Status(false);

            // The top row is restored to a star height, undoing any collapse from earlier layout
            // changes.
            if (RD_Top != null)
            {
                RD_Top.Height = new GridLength(1, GridUnitType.Star);
            }
            if (CC_MidRight != null)
            {
                CC_MidRight.Visibility = Visibility.Visible;
            }
            if (B_ServerDropdown != null)
            {
                B_ServerDropdown.Visibility = Visibility.Visible;
            }

            // Keeps the sidebar highlight in step when the switch came from the combo box or an
            // API call rather than the sidebar.
            SyncFunctionSidebarSelection();

            bool isAi360 = moreDetailServerData.topComponent == "MD_Img2Video";
            bool isDxf = moreDetailServerData.api_name == "Img2DXF";
            // The shared broadcaster gets false for the DXF entry, so that tool's result view
            // hides its go-edit action.
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(!isAi360 && !isDxf);

            // The DXF tool's result is a drawing, so the default panel's save button is redirected
            // to SaveDxfAs; any other tool puts the normal save back.
            if (MidRightComponent is MD_MidRight_Default mdMidRightDefault)
            {
                if (isDxf)
                {
                    mdMidRightDefault.SetDxfSaveMode(() => { C_MD_Img2DXF?.SaveDxfAs(); });
                }
                else
                {
                    mdMidRightDefault.ResetSaveMode();
                }
            }
            UpdateHostedChromeVisibility();
        }

        /// <summary>
        /// Forwards the request only to the default and NanoBanana panels; other panel types ignore
        /// it.
        /// </summary>
        private void hideSaveImgBtn(bool isHide)
        {
            if (MidRightComponent is MD_MidRight_Default mdMidRightDefault)
                mdMidRightDefault.triggerHideSaveImgBtn(isHide);
            else if (MidRightComponent is MD_MidRight_NanoBanana mdMidRightNanoBanana)
                mdMidRightNanoBanana.triggerHideSaveImgBtn(isHide);
        }

        /// <summary>
        /// Swaps the combo arrow icon to its open state; the closed handler below switches it back.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            Img_MoreDetailServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_MoreDetailServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// Collapses rows 0 and 1 so only the result row stays, then asks the main window to enter
        /// its own full-screen mode.
        /// </summary>
        public void enterFullScreen()
        {
            var gridHeight = new GridLength(0);
            MainContent.RowDefinitions[0].Height = gridHeight;
            MainContent.RowDefinitions[1].Height = gridHeight;
            // mainWindow is used without a null check, so this needs doInit to have run.
            mainWindow.moduleEnterFullScreen();
            isFullScreen = true;
        }

        /// <summary>
        /// 触发快捷键
        /// </summary>
        /// <param name="key"></param>
        public void triggerKeyDown(System.Windows.Input.KeyEventArgs key)
        {
            // Only Escape is handled: full-screen is exited before top full-screen, and any other
            // key does nothing.
            if (key.Key == Key.Escape)
            {
                if (this.isFullScreen)
                {
                    exitFullScreen();
                    return;
                }
                if (isTopFullScreen)
                {
                    exitTopFullScreen();
                    return;
                }
            }
        }

        /// <summary>
        /// Outside hosted mode, rows 0 and 1 go back to their normal heights; row 2 was never
        /// changed by enterFullScreen.
        /// </summary>
        public void exitFullScreen()
        {
            if (!isHostedInSkills)
            {
                MainContent.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                MainContent.RowDefinitions[1].Height = new GridLength(50);
            }
            mainWindow.moduleExitFullScreen();
            isFullScreen = false;
            // When hosted, the rows are rebuilt by the hosted layout now and again at Loaded
            // priority, after the main window has changed its own layout.
            if (isHostedInSkills)
            {
                UpdateHostedChromeVisibility();
                Dispatcher.BeginInvoke(new Action(UpdateHostedChromeVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
                mainWindow?.M_SkillsShell?.RestoreHostedPresentationAfterFullScreenExit(this);
            }
        }

        /// <summary>
        /// Also exits when the main window reports full-screen on its own, so a state started from
        /// top full-screen or from elsewhere can be left with this toggle.
        /// </summary>
        public void toggleFullScreen()
        {
            if (isFullScreen || (mainWindow?.isEnterFullScreen == true))
            {
                exitFullScreen();
            }
            else
            {
                enterFullScreen();
            }
        }

        /// <summary>
        /// Flips between the top-only full-screen layout and the normal layout, using
        /// isTopFullScreen to decide.
        /// </summary>
        public void toggleTopFullScreen()
        {
            if (isTopFullScreen)
            {
                exitTopFullScreen();
            }
            else
            {
                enterTopFullScreen();
            }
        }

        /// <summary>
        /// Collapses rows 1 and 2 so only the top input row stays.
        /// </summary>
        public void enterTopFullScreen()
        {
            var gridHeight = new GridLength(0);
            MainContent.RowDefinitions[1].Height = gridHeight;
            MainContent.RowDefinitions[2].Height = gridHeight;
            mainWindow.moduleEnterFullScreen();
            isTopFullScreen = true;
        }

        /// <summary>
        /// Restores row 1 to 50 pixels and row 2 to a star height; row 0 keeps the height it had.
        /// </summary>
        public void exitTopFullScreen()
        {
            var gridHeight = new GridLength(50);
            MainContent.RowDefinitions[1].Height = gridHeight;
            MainContent.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            mainWindow.moduleExitFullScreen();
            isTopFullScreen = false;
        }

        /// <summary>
        /// Loads the mid-right panel of the selected entry, or the default panel when no entry or
        /// name exists; isInit is passed so a newly created panel also gets doInit here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (moreDetailServerData != null && !string.IsNullOrEmpty(moreDetailServerData.midRightComponentName))
            {
                loadMidRightComponent(moreDetailServerData.midRightComponentName, true);
            }
            else
            {
                loadMidRightComponent(typeof(MD_MidRight_Default).Name, true);
            }
        }

        private void Btn_OpenParamPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleColWindowStatus();
        }

        /// <summary>
        /// The parameter panel is offered only while MD_MoreDetail is the main component; other
        /// tools get an error tip.
        /// </summary>
        private void toggleColWindowStatus()
        {
            if (currentComponent is MD_MoreDetail)
            {
                // MD_Params is never placed in the main slot; loadComponent puts it into the
                // column window instead.
                loadComponent(typeof(MD_Params).Name);
                // The flag is shared with the sidebar button, so this toggles the same column
                // window.
                isColWindowOpen = !isColWindowOpen;
                mainWindow.openParamPanel(isColWindowOpen, true);
            }
            else
            {
                Utils.MessageBoxUtils.UCError("暂不支持当前选择的模块");
            }
        }

        /// <summary>
        /// Hosted mode opens the skill parameter drawer instead; otherwise it shows the function
        /// sidebar in the column window and toggles that window.
        /// </summary>
        private void Btn_OpenEditHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isHostedInSkills)
            {
                mainWindow.OpenSkillParamDrawer(true);
                e.Handled = true;
                return;
            }

            // Reuse the function sidebar in the column window
            if (functionSidebar == null)
            {
                // The sidebar is created here when doInit ran while hosted and therefore skipped
                // it.
                functionSidebar = new AIDesktopTools.Modules.Components.FunctionListSidebar();
                functionSidebar.Setup(
                    Utils.LanguageManager.GetString("Edit_FunctionsTitle"),
                    BuildEditFunctionCategories(),
                    key => SelectEditFunctionByKey(key)
                );
            }
            mainWindow.SetColWindowContent(functionSidebar);
            SyncFunctionSidebarSelection();

            // Toggle the column window open/closed
            isColWindowOpen = !isColWindowOpen;
            // The same flag drives both column-window buttons, so this can close a window the
            // other button opened.
            mainWindow.openParamPanel(isColWindowOpen, true);
        }

        /// <summary>
        /// 从编辑历史记录项恢复参数：设置工具、图片和 Prompt
        /// </summary>
        public void ApplyEditHistoryItem(AIDesktopTools.DataItems.EditHistoryItem item)
        {
            // Restores a history item in four steps: input image, tool, compare images, prompt;
            // missing files and empty fields skip their step.
            if (item == null) return;

            // 1. 设置输入图片
            if (!string.IsNullOrEmpty(item.InputImagePath) && File.Exists(item.InputImagePath))
            {
                // The input is set before the tool switch, so the preview goes to the main
                // component that was active at that moment; selected_upfile survives the switch
                // and is what doRun uses.
                selected_upfile = item.InputImagePath;
                from_selected_upfile = item.InputImagePath;
                showUploadPreview(item.InputImagePath);
            }

            // 2. 切换工具
            if (!string.IsNullOrEmpty(item.ToolApiName))
            {
                // Resolves through the api_name lookup, so an item saved from the interior style
                // tool returns to the facade entry that shares its api_name.
                switchMoreDetailServer(item.ToolApiName);
            }

            // 3. 设置对比图（输入图和结果图）
            if (C_MD_MoreDetail != null && !string.IsNullOrEmpty(item.OutputImagePath) && File.Exists(item.OutputImagePath))
            {
                // Compare images are set only when the output file still exists.
                C_MD_MoreDetail.setCompareImages(item.InputImagePath, item.OutputImagePath, C_MD_MoreDetail);
            }

            // 4. 填入 Prompt
            if (!string.IsNullOrEmpty(item.Prompt))
            {
                // Only these four top panel types receive the prompt; for any other tool it is
                // left unused.
                if (CurrentComponentTop is MD_Top_ReplicateAIRedraw redrawPanel)
                {
                    redrawPanel.TB_Prompt.Text = item.Prompt;
                }
                else if (CurrentComponentTop is MD_Top_Text2Image txt2ImgPanel)
                {
                    txt2ImgPanel.TB_Prompt.Text = item.Prompt;
                }
                else if (CurrentComponentTop is MD_Top_Default_Prompt promptTopPanel)
                {
                    promptTopPanel.TB_Prompt.Text = item.Prompt;
                }
                else if (CurrentComponentTop is MD_NanoBananaPro nanoBrushPanel)
                {
                    nanoBrushPanel.TB_Prompt.Text = item.Prompt;
                }
            }
        }

        /// <summary>
        /// Empty names keep the current panel; a cached panel is switched in directly; a name that
        /// matches no branch below changes nothing.
        /// </summary>
        private void loadMidRightComponent(string componentName, bool isInit = false)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // 如果组件已经存在，直接切换到该组件
            if (componentsMidRight.ContainsKey(componentName))
            {
                // A cached panel returns here, before the isInit handling below, so its
                // re-initialisation relies only on the setter noticing a change.
                MidRightComponent = componentsMidRight[componentName];
                return;
            }


            // Each branch creates the panel, caches it, keeps a typed reference and then assigns
            // the slot, which runs doInit through the setter.
            if (componentName.Equals(typeof(MD_MidRight_Default).Name))
            {
                MD_MidRight_Default c = new MD_MidRight_Default();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_Default = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_Img2Desc).Name))
            {
                MD_MidRight_Img2Desc c = new MD_MidRight_Img2Desc();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_Img2Desc = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_NanoBanana).Name))
            {
                MD_MidRight_NanoBanana c = new MD_MidRight_NanoBanana();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_NanoBanana = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_GptImage2).Name))
            {
                var c = new MD_MidRight_GptImage2();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_GptImage2 = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_Img2Video).Name))
            {
                MD_MidRight_Img2Video c = new MD_MidRight_Img2Video();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_Img2Video = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_ArchFacadeTransfer).Name))
            {
                MD_MidRight_ArchFacadeTransfer c = new MD_MidRight_ArchFacadeTransfer();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_ArchFacadeTransfer = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_ObjReplace).Name))
            {
                MD_MidRight_ObjReplace c = new MD_MidRight_ObjReplace();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_ObjReplace = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_LayoutGeneration).Name))
            {
                MD_MidRight_LayoutGeneration c = new MD_MidRight_LayoutGeneration();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_LayoutGeneration = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_LayoutRender).Name))
            {
                MD_MidRight_LayoutRender c = new MD_MidRight_LayoutRender();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_LayoutRender = c;
                MidRightComponent = c;
            }
            else if (componentName.Equals(typeof(MD_MidRight_Text2Image).Name))
            {
                MD_MidRight_Text2Image c = new MD_MidRight_Text2Image();
                componentsMidRight[componentName] = c;

                C_MD_MidRight_Text2Image = c;
                MidRightComponent = c;
            }

            // Runs doInit again for the panel just created, in addition to the call the setter
            // made.
            if (isInit)
            {
                OnMidRightComponentChanged();
            }
        }

        /// <summary>
        /// Places a component in the main slot, creating and caching it on first use; MD_Params is
        /// special and goes to the column window, never into CurrentComponent.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // 如果组件已经存在，直接切换到该组件
            if (components.ContainsKey(componentName))
            {
                // A cached MD_Params is put into the column window again; mainWindow must be set
                // for this.
                if (componentName.Equals(typeof(MD_Params).Name))
                {
                    mainWindow.SetColWindowContent(C_MD_Params);
                }
                else
                {
                    CurrentComponent = components[componentName];
                }
                return;
            }


            // MD_Params is cached like the others but is not initialised through
            // OnComponentChanged, because it never becomes CurrentComponent.
            if (componentName.Equals(typeof(MD_Params).Name))
            {
                MD_Params c = new MD_Params();
                components[componentName] = c;

                C_MD_Params = c;
                mainWindow.SetColWindowContent(C_MD_Params);

            }
            else if (componentName.Equals(typeof(MD_MoreDetail).Name))
            {
                MD_MoreDetail c = new MD_MoreDetail();
                components[componentName] = c;

                C_MD_MoreDetail = c;
                CurrentComponent = c;
            }
            else if (componentName.Equals(typeof(MD_RemoveBg).Name))
            {
                MD_RemoveBg c = new MD_RemoveBg();
                components[componentName] = c;

                C_MD_RemoveBg = c;
                CurrentComponent = c;
            }
            else if (componentName.Equals(typeof(MD_Img2Video).Name))
            {
                MD_Img2Video c = new MD_Img2Video();
                components[componentName] = c;

                C_MD_Img2Video = c;
                // Hosted styling is applied before the component is shown, so it appears with the
                // right chrome.
                c.ApplyHostedChrome(isHostedInSkills);
                CurrentComponent = c;
            }
            else if (componentName.Equals(typeof(MD_DxfPreview).Name))
            {
                MD_DxfPreview c = new MD_DxfPreview();
                components[componentName] = c;

                C_MD_DxfPreview = c;
                CurrentComponent = c;
            }
            else if (componentName.Equals(typeof(Img2Desc).Name))
            {
                // The describer is set up here, not in OnComponentChanged, which has no branch for
                // it.
                Img2Desc c = new Img2Desc();
                // Marked as a sub-tool and initialised with the main window before it is shown.
                c.HostedAsSubTool = true;
                c.doInit(mainWindow);
                // Its generation state drives Update_Btn_Run_Status, so the shared run buttons and
                // isAPIWorking follow its progress.
                c.GenerationStateChanged += (Action<bool>)Update_Btn_Run_Status;
                components[componentName] = c;

                C_Img2Desc = c;
                CurrentComponent = c;
            }
        }

        /// <summary>
        /// Fills the top input slot by type name, creating and caching on first use; empty or
        /// unknown names leave the slot as it is.
        /// </summary>
        private void loadComponentTop(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // 如果组件已经存在，直接切换到该组件
            if (componentsTop.ContainsKey(componentName))
            {
                // Switching back to a cached panel still runs its doInit through the setter,
                // because the slot value changes.
                CurrentComponentTop = componentsTop[componentName];
                return;
            }


            // Each branch caches the new panel and sets its C_ property before assigning the slot,
            // so doInit in OnComponentTopChanged can already reach the typed reference.
            if (componentName.Equals(typeof(MD_Top_Default).Name))
            {
                MD_Top_Default c = new MD_Top_Default();
                componentsTop[componentName] = c;

                C_MD_Top_Default = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_ReplaceBg).Name))
            {
                MD_Top_ReplaceBg c = new MD_Top_ReplaceBg();
                componentsTop[componentName] = c;

                C_MD_Top_ReplaceBg = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_RoomFurnRemove).Name))
            {
                MD_RoomFurnRemove c = new MD_RoomFurnRemove();
                componentsTop[componentName] = c;

                C_MD_RoomFurnRemove = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_RemoveWatermark).Name))
            {
                MD_RemoveWatermark c = new MD_RemoveWatermark();
                componentsTop[componentName] = c;

                C_MD_RemoveWatermark = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_SoftDecoration).Name))
            {
                MD_SoftDecoration c = new MD_SoftDecoration();
                componentsTop[componentName] = c;

                C_MD_SoftDecoration = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_ReplicateAIRedraw).Name))
            {
                MD_Top_ReplicateAIRedraw c = new MD_Top_ReplicateAIRedraw();
                componentsTop[componentName] = c;

                C_MD_Top_ReplicateAIRedraw = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_Default_Prompt).Name))
            {
                MD_Top_Default_Prompt c = new MD_Top_Default_Prompt();
                componentsTop[componentName] = c;

                C_MD_Top_Default_Prompt = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_NanoBananaPro).Name))
            {
                MD_NanoBananaPro c = new MD_NanoBananaPro();
                componentsTop[componentName] = c;

                C_MD_NanoBananaPro = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_GptImage2).Name))
            {
                var c = new MD_GptImage2();
                componentsTop[componentName] = c;
                C_MD_GptImage2 = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_ArchFacadeTransfer).Name))
            {
                MD_Top_ArchFacadeTransfer c = new MD_Top_ArchFacadeTransfer();
                componentsTop[componentName] = c;

                C_MD_Top_ArchFacadeTransfer = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_InteriorStyleTransfer).Name))
            {
                MD_Top_InteriorStyleTransfer c = new MD_Top_InteriorStyleTransfer();
                componentsTop[componentName] = c;

                C_MD_Top_InteriorStyleTransfer = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Img2DXF).Name))
            {
                MD_Img2DXF c = new MD_Img2DXF();
                componentsTop[componentName] = c;

                C_MD_Img2DXF = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_LayoutGeneration).Name))
            {
                MD_Top_LayoutGeneration c = new MD_Top_LayoutGeneration();
                componentsTop[componentName] = c;

                C_MD_Top_LayoutGeneration = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_LayoutRender).Name))
            {
                MD_Top_LayoutRender c = new MD_Top_LayoutRender();
                componentsTop[componentName] = c;

                C_MD_Top_LayoutRender = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_Text2Image).Name))
            {
                MD_Top_Text2Image c = new MD_Top_Text2Image();
                componentsTop[componentName] = c;

                C_MD_Top_Text2Image = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_AIMultiAngle).Name))
            {
                MD_Top_AIMultiAngle c = new MD_Top_AIMultiAngle();
                componentsTop[componentName] = c;

                C_MD_Top_AIMultiAngle = c;
                CurrentComponentTop = c;
            }
            else if (componentName.Equals(typeof(MD_Top_ObjMultiView).Name))
            {
                MD_Top_ObjMultiView c = new MD_Top_ObjMultiView();
                componentsTop[componentName] = c;

                C_MD_Top_ObjMultiView = c;
                CurrentComponentTop = c;
            }
        }

        /// <summary>
        /// Calls doInit(this) on the new main component when its type has a branch below; types
        /// without one, such as MD_DxfPreview and Img2Desc, get no call here.
        /// </summary>
        private void OnComponentChanged()
        {
            // Skipped until init has made the first selection; init then calls this method once
            // itself.
            if (component_init_idx == 0)
            {
                return;
            }
            // Handle the component change based on your requirements
            if (CurrentComponent is MD_Params)
            {
                ((MD_Params)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_MoreDetail)
            {
                ((MD_MoreDetail)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_RemoveBg)
            {
                ((MD_RemoveBg)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_Top_Default)
            {
                ((MD_Top_Default)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_Top_ReplaceBg)
            {
                ((MD_Top_ReplaceBg)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_RoomFurnRemove)
            {
                ((MD_RoomFurnRemove)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is MD_Img2Video)
            {
                ((MD_Img2Video)CurrentComponent).doInit(this);
            }
        }

        /// <summary>
        /// Re-initialises the incoming top panel with doInit(this) each time it becomes active,
        /// once the init counter is non-zero.
        /// </summary>
        private void OnComponentTopChanged()
        {
            // While the counter is zero, the top panel chosen during the first selection is shown
            // without this doInit call.
            if (component_top_init_idx == 0)
            {
                return;
            }
            // Handle the component change based on your requirements
            if (CurrentComponentTop is MD_Top_Default)
            {
                ((MD_Top_Default)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ReplaceBg)
            {
                ((MD_Top_ReplaceBg)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_RoomFurnRemove)
            {
                ((MD_RoomFurnRemove)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_RemoveWatermark)
            {
                ((MD_RemoveWatermark)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_SoftDecoration)
            {
                ((MD_SoftDecoration)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ReplicateAIRedraw)
            {
                ((MD_Top_ReplicateAIRedraw)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_Default_Prompt)
            {
                ((MD_Top_Default_Prompt)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ArchFacadeTransfer)
            {
                ((MD_Top_ArchFacadeTransfer)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_NanoBananaPro)
            {
                ((MD_NanoBananaPro)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_GptImage2)
            {
                ((MD_GptImage2)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_Text2Image)
            {
                ((MD_Top_Text2Image)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_InteriorStyleTransfer)
            {
                ((MD_Top_InteriorStyleTransfer)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Img2DXF)
            {
                ((MD_Img2DXF)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_LayoutGeneration)
            {
                ((MD_Top_LayoutGeneration)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_LayoutRender)
            {
                ((MD_Top_LayoutRender)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_AIMultiAngle)
            {
                ((MD_Top_AIMultiAngle)CurrentComponentTop).doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ObjMultiView)
            {
                ((MD_Top_ObjMultiView)CurrentComponentTop).doInit(this);
            }
        }

        /// <summary>
        /// Has no init-counter guard, so every change of the mid-right panel, including the first
        /// from UserControl_Loaded, runs its doInit.
        /// </summary>
        private void OnMidRightComponentChanged()
        {
            if (MidRightComponent is MD_MidRight_Default)
            {
                ((MD_MidRight_Default)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Img2Desc)
            {
                ((MD_MidRight_Img2Desc)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_NanoBanana)
            {
                ((MD_MidRight_NanoBanana)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_GptImage2)
            {
                ((MD_MidRight_GptImage2)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Text2Image)
            {
                ((MD_MidRight_Text2Image)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Img2Video)
            {
                ((MD_MidRight_Img2Video)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_ArchFacadeTransfer)
            {
                ((MD_MidRight_ArchFacadeTransfer)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_ObjReplace)
            {
                ((MD_MidRight_ObjReplace)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_LayoutGeneration)
            {
                ((MD_MidRight_LayoutGeneration)MidRightComponent).doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_LayoutRender)
            {
                ((MD_MidRight_LayoutRender)MidRightComponent).doInit(this);
            }
        }


        /// <summary>
        /// Raised by OnPropertyChanged for MoreDetailItems and the three slot properties;
        /// CurrentComponentModel raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied by the null-conditional call, so an unsubscribe between the check
        /// and the call cannot cause a null reference.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
