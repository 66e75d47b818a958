/*
 * Hosts the image-to-3D workspace inside the main window. It builds a localized list of selectable
 * generation modes from ThreeDModeRegistry and shows it in a function sidebar and a combo box.
 * Mode choices and run, save, history and full-screen requests go either to NativeWorkspace or to
 * per-mode component controls cached in a dictionary. Per-mode run states and display states are
 * kept by mode id, and UpdateShellPresentation turns them, plus whether input exists, into tab,
 * surface and text visibility. doInit must run first, because OnComponentChanged ignores changes
 * until that first call.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Modules.sub_modules;
using AIDesktopTools.Modules.ThreeDWorkspace;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// ThreeDModel.xaml 的交互逻辑
    /// </summary>
    public partial class ThreeDModel : UserControl, System.ComponentModel.INotifyPropertyChanged, IThreeDShellHost
    {
        // ========== 轻量化壳层状态 ==========
        private bool showingInputFace;
        /// <summary>
        /// Set only while loadHistoryModel runs. OnCurrentInputChanged and switchThreeDModelServer
        /// check it, so the history item survives the mode and input changes that the load itself
        /// causes.
        /// </summary>
        private bool isApplyingHistory;
        /// <summary>
        /// Last run state reported per mode id. RefreshRunButtonForCurrentMode reads it to decide
        /// whether the run button is enabled, and seeds it from the component when a mode has no
        /// entry yet.
        /// </summary>
        private readonly ThreeDRunStateStore runStates = new ThreeDRunStateStore();
        /// <summary>
        /// Display state per mode id, compared ordinally, so switching modes brings back each
        /// mode's own Example, InputReady, Generating, ResultReady or Failed face. A mode without
        /// an entry gets a state derived from its current input.
        /// </summary>
        private readonly Dictionary<string, ThreeDShellDisplayState> shellStates =
            new Dictionary<string, ThreeDShellDisplayState>(StringComparer.Ordinal);
        /// <summary>
        /// Returns a constant true, so the checks on it below pick the NativeWorkspace route.
        /// </summary>
        private static bool UseNativeThreeDShell => true;

        // 左侧菜单窗口是否打开标志量
        bool isColWindowOpen = false;
        /// <summary>
        /// Binding surface for the mode list. initThreeDModelServerDataItems clears and refills the
        /// backing collection in place, so bindings see collection-change events; this property's
        /// own notification fires only when the whole collection is replaced.
        /// </summary>
        public ObservableCollection<ThreeDModelServerData> ThreeDModelServerDataItems
        {
            get { return threeDModelServerDataItems; }
            set
            {
                threeDModelServerDataItems = value;
                OnPropertyChanged(nameof(ThreeDModelServerDataItems)); // 通知绑定更新
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); // 通知属性已更改
        }
        // 初始化标识符
        bool isFirstInit = true;
        /// <summary>
        /// Together with defaultComponentInitialized, this keeps ScheduleInitialComponentLoad from
        /// queuing more than one deferred default load. It is true only while a queued load has not
        /// yet run.
        /// </summary>
        bool defaultComponentLoadScheduled;
        /// <summary>
        /// Becomes true once a current component exists. After that, ScheduleInitialComponentLoad
        /// never schedules again.
        /// </summary>
        bool defaultComponentInitialized;
        // 当前选择的服务器名
        private string selected_upfile = "";
        /// <summary>
        /// Static, so the last previewed single-image path is shared by every instance of this
        /// control and survives mode switches. restoreUploadPreview reads it back when a
        /// single-image mode is selected again.
        /// </summary>
        private static string s_persistedUpload = "";
        // 多视图图片路径
        private string[] multiImagePaths = new string[4];
        // 多物体模式的图片路径
        private string multiObjImagePath = "";
        // 是否处于画框模式
        bool isDrawBoxMode = false;
        // 当前组件
        ThreeDModelServerData threeDModelServerData = null;
        /// <summary>
        /// The same collection instance is reused for every rebuild, so the combo box and the
        /// sidebar builder always read the titles of the current language after a refill.
        /// </summary>
        public ObservableCollection<ThreeDModelServerData> threeDModelServerDataItems = new ObservableCollection<ThreeDModelServerData>();
        // FunctionListSidebar：Model3D 顶部"功能"按钮打开的功能分类侧栏
        private AIDesktopTools.Modules.Components.FunctionListSidebar functionSidebar;
        /// <summary>
        /// Type name of the component in use. The legacy code paths compare it against type-name
        /// strings, and it can be null after a rebuild finds no items.
        /// </summary>
        string curComponent = "";
        /// <summary>
        /// Registry mode id of the active mode. It is null while a component outside the registry
        /// is active, and then run-button and cancel handling fall back to the component's own
        /// status instead of the per-mode stores.
        /// </summary>
        string currentModeId = "trellis_single";
        /// <summary>
        /// Raised around programmatic SelectedItem assignments, so
        /// CB_ThreeDModelServer_SelectionChanged ignores them and does not reload a component the
        /// caller is already handling.
        /// </summary>
        bool suppressServerSelectionChanged;
        // 整个模块的父界面
        private MainWindow mainWindow;
        // 历史记录中的item，用于实例化组件
        public HistoryModelItem historyModelItem = null;
        // 各组件
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();
        /// <summary>
        /// Typed handles to the instantiated components, filled as each is created. Run, save and
        /// history reload go through these rather than through the components dictionary, so a null
        /// handle means that component has not been created.
        /// </summary>
        public TDM_FalTrellis C_TDM_FalTrellis { get; set; }
        public TDM_HunyuanTurbo C_TDM_HunyuanTurbo { get; set; }
        public TDM_ReplicateMesh C_TDM_ReplicateMesh { get; set; }
        public TDM_StableFast3D C_TDM_StableFast3D { get; set; }
        public TDM_GenHistory C_TDM_GenHistory { get; set; }
        public TDM_Tripo3D C_TDM_Tripo3D { get; set; }
        public TDM_Runpod C_TDM_Runpod { get; set; }
        public TDM_FalSamBody C_TDM_FalSamBody { get; set; }
        public TDM_FalTrellis2 C_TDM_FalTrellis2 { get; set; }
        public TDM_FalTrellisMulti C_TDM_FalTrellisMulti { get; set; }
        public TDM_MultiObjects C_TDM_MultiObjects { get; set; }
        private UserControl currentComponent = null;
        /// <summary>
        /// Setting a different control raises PropertyChanged and then OnComponentChanged, which
        /// initializes and activates it. Assigning the same instance does nothing, which is why
        /// SetCurrentComponent activates it directly in that case.
        /// </summary>
        public UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                    OnComponentChanged(); // 组件变化时触发事件
                }
            }
        }
        /// <summary>
        /// Zero until the first doInit call. OnComponentChanged returns early while it is zero, so
        /// components assigned before the module is initialized are neither initialized nor
        /// activated.
        /// </summary>
        int component_init_idx = 0;
        /// <summary>
        /// 构造函数
        /// </summary>
        public ThreeDModel()
        {
            InitializeComponent();
            // XAML bindings such as ThreeDModelServerDataItems resolve against this control.
            DataContext = this;
            // Wired once per instance, before any doInit. The workspace's menu button toggles the
            // left column, and its mode picker goes through SelectModeById, the same entry the
            // sidebar uses.
            NativeWorkspace.MenuRequested += NativeWorkspace_MenuRequested;
            NativeWorkspace.ModeSelectionRequested += NativeWorkspace_ModeSelectionRequested;
            ApplyShellVariant();
        }

        /// <summary>
        /// Also re-applied by exitFullScreen after the saved row heights are restored.
        /// </summary>
        private void ApplyShellVariant()
        {
            // The three-dimensional module is native-only.
            NativeWorkspace.Visibility = Visibility.Visible;
            LegacyShellRoot.Visibility = Visibility.Collapsed;
        }

        // ========== 轻量化壳层状态 ==========
        private bool HasCurrentModeInput()
        {
            // Whether input exists depends on the mode's input kind: any existing file among the
            // four view slots, an existing boxed-object image, or otherwise an existing single
            // image. A missing descriptor counts as no input; this includes a null currentModeId
            // while a legacy component is active. Files are checked on disk each time, so a
            // deleted file turns input off.
            var descriptor = ThreeDModeRegistry.FindByModeId(currentModeId);
            if (descriptor == null)
            {
                return false;
            }

            if (descriptor.InputKind == ThreeDInputKind.MultiImage)
            {
                return GetMultiImagePaths().Count > 0;
            }

            if (descriptor.InputKind == ThreeDInputKind.ImageWithBoxes)
            {
                return !string.IsNullOrEmpty(multiObjImagePath) && File.Exists(multiObjImagePath);
            }

            return !string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile);
        }

        /// <summary>
        /// A stored per-mode state wins. Otherwise the state is derived: InputReady when the mode
        /// has input, Example when it does not. A null or empty mode id always takes the derived
        /// route.
        /// </summary>
        private ThreeDShellDisplayState GetCurrentShellState()
        {
            ThreeDShellDisplayState state;
            if (!string.IsNullOrEmpty(currentModeId) && shellStates.TryGetValue(currentModeId, out state))
            {
                return state;
            }

            return HasCurrentModeInput() ? ThreeDShellDisplayState.InputReady : ThreeDShellDisplayState.Example;
        }

        /// <summary>
        /// Records the state for the current mode, if there is one, and sets the face before
        /// redrawing. With no mode id, only the face flag and the presentation change.
        /// </summary>
        private void SetCurrentShellState(ThreeDShellDisplayState state, bool showInput)
        {
            if (!string.IsNullOrEmpty(currentModeId))
            {
                shellStates[currentModeId] = state;
            }
            showingInputFace = showInput;
            UpdateShellPresentation();
        }

        private void OnCurrentInputChanged()
        {
            if (!isApplyingHistory)
            {
                // Manual input wins over a stale history selection on the next run.
                historyModelItem = null;
            }

            // Every input surface ends here. With input, the mode becomes InputReady and shows the
            // input face; without input, it falls back to Example and the result face. This
            // overwrites any stored Generating or ResultReady state for the mode.
            bool hasInput = HasCurrentModeInput();
            SetCurrentShellState(hasInput ? ThreeDShellDisplayState.InputReady : ThreeDShellDisplayState.Example, hasInput);
        }

        /// <summary>
        /// Every visibility comes from three facts: the stored or derived state, whether input
        /// exists, and showingInputFace. Example: ResultReady with no input keeps the tabs visible,
        /// hides the upload action and shows the result surface. Example state with no input hides
        /// the tabs and shows the upload action.
        /// </summary>
        private void UpdateShellPresentation()
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(currentModeId);
            bool hasInput = HasCurrentModeInput();

            if (!UseNativeThreeDShell)
            {
                V2_FaceTabs.Visibility = Visibility.Collapsed;
                V2_ExampleUploadAction.Visibility = Visibility.Collapsed;
                G_ResultSurface.Visibility = Visibility.Visible;
                SetInputSurfaceVisibility(descriptor, true);
                return;
            }

            var state = GetCurrentShellState();
            // While generating, the result face is forced, so a run never leaves the input surface
            // in front of the progress.
            if (state == ThreeDShellDisplayState.Generating)
            {
                showingInputFace = false;
            }
            // A stored InputReady is stale once its file disappears, so it is shown as Example.
            // Only the local copy changes; the stored state stays as it was.
            if (!hasInput && state == ThreeDShellDisplayState.InputReady)
            {
                state = ThreeDShellDisplayState.Example;
            }

            // The input face needs both the request and real input. Once input is removed, the
            // result surface shows even while showingInputFace is still true.
            bool inputActive = showingInputFace && hasInput;
            SetInputSurfaceVisibility(descriptor, inputActive);
            G_ResultSurface.Visibility = inputActive ? Visibility.Collapsed : Visibility.Visible;
            V2_FaceTabs.Visibility = hasInput || state != ThreeDShellDisplayState.Example ? Visibility.Visible : Visibility.Collapsed;
            V2_ExampleUploadAction.Visibility = state == ThreeDShellDisplayState.Example && !hasInput ? Visibility.Visible : Visibility.Collapsed;

            UpdateFaceTabAppearance(inputActive);
            UpdateShellText(descriptor, state);
        }

        /// <summary>
        /// Collapses all three input surfaces first, so at most one is ever visible, then shows the
        /// one for the input kind. Kinds other than MultiImage and ImageWithBoxes use the
        /// single-image surface.
        /// </summary>
        private void SetInputSurfaceVisibility(ThreeDModeDescriptor descriptor, bool visible)
        {
            G_UploadImage.Visibility = Visibility.Collapsed;
            G_MultiImageUpload.Visibility = Visibility.Collapsed;
            G_MultiObjectUpload.Visibility = Visibility.Collapsed;
            if (!visible || descriptor == null)
            {
                return;
            }

            if (descriptor.InputKind == ThreeDInputKind.MultiImage)
            {
                G_MultiImageUpload.Visibility = Visibility.Visible;
            }
            else if (descriptor.InputKind == ThreeDInputKind.ImageWithBoxes)
            {
                G_MultiObjectUpload.Visibility = Visibility.Visible;
            }
            else
            {
                G_UploadImage.Visibility = Visibility.Visible;
            }
        }

        private void UpdateFaceTabAppearance(bool inputActive)
        {
            // Backgrounds take the brush that FindResource returns at this moment. The foregrounds
            // below use SetResourceReference, so they follow later resource changes.
            V2_InputTab.Background = inputActive ? (Brush)FindResource("ThreeD_AccentTint") : Brushes.Transparent;
            V2_ResultTab.Background = inputActive ? Brushes.Transparent : (Brush)FindResource("ThreeD_AccentTint");
            V2_InputTabText.SetResourceReference(TextBlock.ForegroundProperty, inputActive ? "ThreeD_Accent" : "SCB_3");
            V2_ResultTabText.SetResourceReference(TextBlock.ForegroundProperty, inputActive ? "SCB_3" : "ThreeD_Accent");
            V2_InputTabText.FontWeight = inputActive ? FontWeights.SemiBold : FontWeights.Normal;
            V2_ResultTabText.FontWeight = inputActive ? FontWeights.Normal : FontWeights.SemiBold;
        }

        private void UpdateShellText(ThreeDModeDescriptor descriptor, ThreeDShellDisplayState state)
        {
            if (descriptor != null)
            {
                // LanguageManager returns empty text or the key itself when there is no
                // translation, and then the raw ModeId is shown. Without a descriptor, the title
                // is the literal 3D.
                string modeName = LanguageManager.GetString(descriptor.DisplayNameKey);
                V2_ModeTitle.Text = string.IsNullOrEmpty(modeName) || modeName == descriptor.DisplayNameKey ? descriptor.ModeId : modeName;
            }
            else
            {
                V2_ModeTitle.Text = "3D";
            }

            string stateKey;
            // States outside the four listed cases, including Example, get the example text.
            switch (state)
            {
                case ThreeDShellDisplayState.InputReady:
                    stateKey = "ThreeD_Shell_StateInputReady";
                    break;
                case ThreeDShellDisplayState.Generating:
                    stateKey = "ThreeD_Shell_StateGenerating";
                    break;
                case ThreeDShellDisplayState.ResultReady:
                    stateKey = "ThreeD_Shell_StateResultReady";
                    break;
                case ThreeDShellDisplayState.Failed:
                    stateKey = "ThreeD_Shell_StateFailed";
                    break;
                default:
                    stateKey = "ThreeD_Shell_StateExample";
                    break;
            }
            V2_StateText.Text = LanguageManager.GetString(stateKey);
        }

        private void V2_InputTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The input tab ignores clicks when the mode has no input, so the empty input surface
            // cannot be brought forward. The result tab below has no such check.
            if (!HasCurrentModeInput())
            {
                return;
            }
            showingInputFace = true;
            UpdateShellPresentation();
            e.Handled = true;
        }

        private void V2_ResultTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showingInputFace = false;
            UpdateShellPresentation();
            e.Handled = true;
        }

        private void V2_UploadAction_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(currentModeId);
            if (descriptor == null)
            {
                return;
            }

            if (descriptor.InputKind == ThreeDInputKind.MultiImage)
            {
                // Targets the first empty view slot. With slots a, null, c, null it opens slot 1.
                // With all four filled, FindIndex returns -1 and slot 0 is replaced.
                int nextEmpty = Array.FindIndex(multiImagePaths, string.IsNullOrEmpty);
                SelectMultiImage(sender as FrameworkElement, nextEmpty < 0 ? 0 : nextEmpty);
            }
            else if (descriptor.InputKind == ThreeDInputKind.ImageWithBoxes)
            {
                // Boxed-object and single-image modes reuse their surfaces' own upload handlers
                // with this event's args.
                Btn_MultiObj_UploadImage_Click(sender, e);
            }
            else
            {
                Btn_Select_Image_PreviewMouseLeftButtonDown(sender, e);
            }
            e.Handled = true;
        }

        // 初始化组件
        private void OnComponentChanged()
        {
            // Does nothing until doInit has run once. After that, each known component type gets
            // its own doInit call with this host. The run button is refreshed first, so it
            // reflects the new component's status.
            if (component_init_idx == 0)
            {
                return;
            }
            RefreshRunButtonForCurrentMode();
            // 执行相应的初始化方法
            if (CurrentComponent is TDM_Tripo3D)
            {
                ((TDM_Tripo3D)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_ReplicateMesh)
            {
                ((TDM_ReplicateMesh)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_StableFast3D)
            {
                ((TDM_StableFast3D)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_Runpod)
            {
                ((TDM_Runpod)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_FalSamBody)
            {
                ((TDM_FalSamBody)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellis)
            {
                ((TDM_FalTrellis)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellis2)
            {
                ((TDM_FalTrellis2)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_HunyuanTurbo)
            {
                ((TDM_HunyuanTurbo)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellisMulti)
            {
                ((TDM_FalTrellisMulti)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is TDM_MultiObjects)
            {
                ((TDM_MultiObjects)CurrentComponent).doInit(this);
            }
            // Runs for every component, including types not matched above, through the
            // reflection-based lifecycle call.
            ActivateComponent(CurrentComponent);
        }

        /// <summary>
        /// 进入3DModel时执行
        /// </summary>
        public void ActivateThreeDModel()
        {
            if (UseNativeThreeDShell)
            {
                // With the constant native flag, the workspace is activated and the method
                // returns. The resume call below belongs to the component path.
                NativeWorkspace.ActivateWorkspace();
                return;
            }
            ResumeComponentRendering(CurrentComponent);
        }

        /// <summary>
        /// 离开3DModel时执行
        /// </summary>
        public void DeactivateThreeDModel()
        {
            if (UseNativeThreeDShell)
            {
                NativeWorkspace.DeactivateWorkspace();
                return;
            }
            // On the component path, rendering is paused on every cached component, not only the
            // current one.
            foreach (UserControl component in components.Values)
            {
                PauseComponentRendering(component);
            }
        }

        /// <summary>
        /// 关闭3DModel时执行
        /// </summary>
        /// <param name="isApplicationExit"></param>
        public void StopThreeDModel(bool isApplicationExit)
        {
            if (UseNativeThreeDShell)
            {
                // The workspace, or every cached component on the other path, is stopped on each
                // call, whether or not the application is exiting.
                NativeWorkspace.StopWorkspace();
            }
            else
            {
                foreach (UserControl component in components.Values)
                {
                    StopComponent(component);
                }
            }
            if (isApplicationExit)
            {
                // 完整退出时需要撤销轮询；普通页面切换后台任务仍服从"继续生成"设置。
                ThreeDTaskServices.Coordinator.ShutdownObservationsForApplicationExit();
            }
        }

        // 按照组件名动态加载组件
        private void loadComponent(string componentName)
        {
            // Resolves a component name in one of three ways. The history panel goes into the main
            // window's side column instead of CC_Container. A selectable registry mode is created
            // by reflection from its ComponentType. Otherwise the name is matched against a fixed
            // set of legacy type names. Instances are cached by type name, so each is created once
            // and reused; an empty name does nothing.
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // 避免切换3D生成Server时，重新实例化当前组件，这个情况发生在初次历史和其他场合
            if (componentName.Equals(typeof(TDM_GenHistory).Name))
            {
                // 需要特殊处理
                if (components.ContainsKey(componentName))
                {
                    mainWindow.SetColWindowContent(components[componentName]);
                    return;
                }
                // The history panel is created once and never becomes CurrentComponent, so it gets
                // no lifecycle calls.
                var history = new TDM_GenHistory();
                components[componentName] = history;
                C_TDM_GenHistory = history;
                mainWindow.SetColWindowContent(history);
                return;
            }

            var descriptor = ThreeDModeRegistry.FindByComponentName(componentName);
            if (descriptor != null && descriptor.Selectable)
            {
                // Registry path: the mode id and component name come from the descriptor, so the
                // cache key is the descriptor's type name rather than the requested string.
                currentModeId = descriptor.ModeId;
                curComponent = descriptor.ComponentType.Name;
                if (!components.TryGetValue(curComponent, out var descriptorComponent))
                {
                    // Activator needs a public parameterless constructor. If the result is not a
                    // UserControl, the mode is reported Unavailable and nothing is cached, so a
                    // later attempt tries again.
                    descriptorComponent = Activator.CreateInstance(descriptor.ComponentType) as UserControl;
                    if (descriptorComponent == null)
                    {
                        NotifyRunStateChanged(descriptor.ModeId, ThreeDRunState.Unavailable);
                        return;
                    }
                    components[curComponent] = descriptorComponent;
                    // Fills the matching typed property, so generation, save and history reload
                    // can reach the new instance.
                    RegisterSelectableComponentReference(descriptor.ModeId, descriptorComponent);
                }

                SetCurrentComponent(descriptorComponent);
                return;
            }

            // Legacy path: clearing the mode id moves run-state handling to the component-based
            // fallbacks.
            currentModeId = null;
            curComponent = componentName;
            if (components.ContainsKey(componentName))
            {
                SetCurrentComponent(components[componentName]);
                return;
            }

            if (componentName.Equals(typeof(TDM_Tripo3D).Name))
            {
                // This type takes the host in its constructor; the other legacy types here are
                // built without arguments.
                var tripo = new TDM_Tripo3D(this);
                components[componentName] = tripo;
                C_TDM_Tripo3D = tripo;
                SetCurrentComponent(tripo);
            }
            else if (componentName.Equals(typeof(TDM_ReplicateMesh).Name))
            {
                var relicateMesh = new TDM_ReplicateMesh();
                components[componentName] = relicateMesh;
                C_TDM_ReplicateMesh = relicateMesh;
                SetCurrentComponent(relicateMesh);
            }
            else if (componentName.Equals(typeof(TDM_StableFast3D).Name))
            {
                var stablefast3d = new TDM_StableFast3D();
                components[componentName] = stablefast3d;
                C_TDM_StableFast3D = stablefast3d;
                mainWindow.SetColWindowContent(stablefast3d);
            }
            else if (componentName.Equals(typeof(TDM_Runpod).Name))
            {
                var runpod = new TDM_Runpod();
                components[componentName] = runpod;
                C_TDM_Runpod = runpod;
                SetCurrentComponent(runpod);
            }
            else if (componentName.Equals(typeof(TDM_FalTrellis2).Name))
            {
                var falTrellis2 = new TDM_FalTrellis2();
                components[componentName] = falTrellis2;
                C_TDM_FalTrellis2 = falTrellis2;
                SetCurrentComponent(falTrellis2);
            }
        }

        /// <summary>
        /// Maps each of five mode ids to its typed property with an as-cast. A component of another
        /// type leaves the property null, and TryStartGeneration then reports the mode as
        /// unavailable. Other mode ids are ignored.
        /// </summary>
        private void RegisterSelectableComponentReference(string modeId, UserControl component)
        {
            if (modeId == "trellis_single")
            {
                C_TDM_FalTrellis = component as TDM_FalTrellis;
            }
            else if (modeId == "hunyuan_turbo")
            {
                C_TDM_HunyuanTurbo = component as TDM_HunyuanTurbo;
            }
            else if (modeId == "trellis_multi")
            {
                C_TDM_FalTrellisMulti = component as TDM_FalTrellisMulti;
            }
            else if (modeId == "sam_body")
            {
                C_TDM_FalSamBody = component as TDM_FalSamBody;
            }
            else if (modeId == "multi_objects")
            {
                C_TDM_MultiObjects = component as TDM_MultiObjects;
            }
        }

        /// <summary>
        /// Null is ignored. On a change, the old component is deactivated before the assignment,
        /// and the setter activates the new one through OnComponentChanged. Re-selecting the same
        /// instance activates it again directly.
        /// </summary>
        private void SetCurrentComponent(UserControl component)
        {
            if (component == null)
            {
                return;
            }

            if (CurrentComponent != component)
            {
                DeactivateComponent(CurrentComponent);
                CurrentComponent = component;
            }
            else
            {
                ActivateComponent(component);
            }

            // A control is added to CC_Container on first use and kept there. The loop then
            // collapses every other child rather than removing it, so later switches only toggle
            // visibility.
            if (!CC_Container.Children.Contains(CurrentComponent))
            {
                CC_Container.Children.Add(CurrentComponent);
            }

            foreach (UIElement child in CC_Container.Children)
            {
                child.Visibility = child == CurrentComponent ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // 生命周期调用仅在 ThreeDModel 持有 CurrentComponent 时触发，since gen history 之类的组件不会触发
        private void ActivateComponent(UserControl component)
        {
            // Lifecycle hooks are looked up by name, so a component takes part by declaring a
            // public parameterless method named active, deactive, stop, pauseRendering or
            // resumeRendering.
            InvokeComponentLifecycle(component, "active");
        }

        private void DeactivateComponent(UserControl component)
        {
            InvokeComponentLifecycle(component, "deactive");
        }

        private void StopComponent(UserControl component)
        {
            InvokeComponentLifecycle(component, "stop");
        }

        private void PauseComponentRendering(UserControl component)
        {
            InvokeComponentLifecycle(component, "pauseRendering");
        }

        private void ResumeComponentRendering(UserControl component)
        {
            InvokeComponentLifecycle(component, "resumeRendering");
        }

        /// <summary>
        /// A null component or a missing method is a silent no-op. Exceptions thrown inside a hook
        /// arrive wrapped by reflection, so the inner message is logged when present. Failures are
        /// traced and never reach the caller.
        /// </summary>
        private void InvokeComponentLifecycle(UserControl component, string methodName)
        {
            if (component == null)
            {
                return;
            }

            try
            {
                // Type.EmptyTypes limits the lookup to an overload without parameters; overloads
                // that take arguments are not matched.
                MethodInfo method = component.GetType().GetMethod(methodName, Type.EmptyTypes);
                if (method == null)
                {
                    return;
                }

                method.Invoke(component, null);
            }
            catch (Exception ex)
            {
                string message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                System.Diagnostics.Trace.WriteLine("ThreeDModel " + methodName + " failed for " + component.GetType().Name + ": " + message);
            }
        }
        /// <summary>
        /// 本模块的初始化
        /// </summary>
        /// <param name="mainWindow"></param>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // May run on every entry into the module. Only the first call bumps
            // component_init_idx, builds the mode list and subscribes to language changes;
            // removing the handler before adding it keeps a single subscription.
            if (isFirstInit)
            {
                // 只有第一次进行初始化
                component_init_idx++;
                isFirstInit = false;
                initThreeDModelServerDataItems();
                // 绑定语言切换事件，并初始化界面不同
                AIDesktopTools.Utils.LanguageManager.LanguageChanged -= OnThreeDLanguageChanged;
                AIDesktopTools.Utils.LanguageManager.LanguageChanged += OnThreeDLanguageChanged;
            }

            // 左侧面板固定为功能分类侧栏，不挂 ServerSelectionSidebar；构建一次，后续只更新列表与选中态。
            EnsureThreeDFunctionSidebar();
            // The sidebar is built once and re-assigned to the side column on each entry, then its
            // highlight is synced to currentModeId.
            mainWindow.SetColWindowContent(functionSidebar);
            SyncThreeDFunctionSelection();

            if (UseNativeThreeDShell)
            {
                NativeWorkspace.InitializeWorkspace();
                // currentModeId is null when the list was built with no items, and then the
                // hard-coded default id is passed instead.
                NativeWorkspace.SelectMode(currentModeId ?? "trellis_single");
            }
            else
            {
                ScheduleInitialComponentLoad();
            }
        }

        private void ScheduleInitialComponentLoad()
        {
            // Queues one default load of the first mode at ContextIdle priority, after pending
            // layout and input work. It skips when a load is already queued or done. It marks
            // itself done if a component already exists, and waits while the mode list is empty.
            if (defaultComponentInitialized || defaultComponentLoadScheduled)
            {
                return;
            }

            if (CurrentComponent != null)
            {
                defaultComponentInitialized = true;
                return;
            }

            if (ThreeDModelServerDataItems.Count == 0)
            {
                return;
            }

            defaultComponentLoadScheduled = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                defaultComponentLoadScheduled = false;
                // State can change before the queued action runs, so the checks repeat here; a
                // component chosen in the meantime counts as initialized.
                if (defaultComponentInitialized || CurrentComponent != null)
                {
                    defaultComponentInitialized = CurrentComponent != null;
                    return;
                }
                // If the main window now shows another module, nothing loads. The queued flag was
                // already cleared, so a later call can schedule again.
                if (mainWindow == null || !ReferenceEquals(mainWindow.CurrentModule, this))
                {
                    return;
                }

                // 初始化 xmind 中第一个图像转3D组件
                var item = ThreeDModelServerDataItems[0];
                loadComponent(item.component_name);
                defaultComponentInitialized = CurrentComponent != null;
                SyncThreeDFunctionSelection();
            }));
        }

        // ---------- 功能侧栏（FunctionListSidebar）----------
        // 构建一次功能侧栏实例，侧栏内部会自动订阅语言切换事件；这里不触碰 ServerSelectionSidebar。
        private void EnsureThreeDFunctionSidebar()
        {
            // Built at most once. Its click callback sends each item key to SelectModeById, so the
            // sidebar and the combo box share one selection path.
            if (functionSidebar != null)
            {
                return;
            }
            functionSidebar = new AIDesktopTools.Modules.Components.FunctionListSidebar();
            functionSidebar.Setup(LanguageManager.GetString("ThreeD_FunctionsTitle"),
                BuildThreeDFunctionCategories(),
                key => SelectThreeDFunctionByKey(key));
        }

        // 把当前服务器列表封成一个分类，项键直接落到可见项上
        private List<AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory> BuildThreeDFunctionCategories()
        {
            // All modes go into one untitled category. Item keys are mode ids, which is what
            // SetSelected and SelectModeById expect.
            var category = new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory { Title = "" };
            for (int i = 0; i < ThreeDModelServerDataItems.Count; i++)
            {
                var item = ThreeDModelServerDataItems[i];
                category.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = item.mode_id, Title = item.title });
            }
            return new List<AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory> { category };
        }

        // 选择入口：功能侧栏的项键就是三维模式标识，直通选择入口
        private void SelectThreeDFunctionByKey(string key)
        {
            SelectModeById(key);
        }

        // 同步选中状态：依据 currentModeId 刷新功能侧栏高亮
        private void SyncThreeDFunctionSelection()
        {
            // Does nothing before the sidebar has been built.
            if (functionSidebar == null)
            {
                return;
            }
            functionSidebar.SetSelected(currentModeId);
        }

        void IThreeDShellHost.NotifyRunStateChanged(string modeId, ThreeDRunState state)
        {
            // The interface entry forwards to the internal method, which this class also calls
            // directly.
            NotifyRunStateChanged(modeId, state);
        }

        internal void NotifyRunStateChanged(string modeId, ThreeDRunState state)
        {
            // Empty or unknown mode ids are dropped. Calls from other threads are re-posted to the
            // dispatcher, because the stores and controls below are touched on the UI thread.
            if (string.IsNullOrEmpty(modeId) || ThreeDModeRegistry.FindByModeId(modeId) == null)
            {
                return;
            }
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => NotifyRunStateChanged(modeId, state)));
                return;
            }

            // Run states map to display states: Running to Generating, Succeeded to ResultReady,
            // and Failed or Unavailable to Failed. Ready changes only the run store and leaves the
            // display state as it was.
            runStates.Set(modeId, state);
            if (state == ThreeDRunState.Running)
            {
                shellStates[modeId] = ThreeDShellDisplayState.Generating;
            }
            else if (state == ThreeDRunState.Succeeded)
            {
                shellStates[modeId] = ThreeDShellDisplayState.ResultReady;
            }
            else if (state == ThreeDRunState.Failed || state == ThreeDRunState.Unavailable)
            {
                shellStates[modeId] = ThreeDShellDisplayState.Failed;
            }
            else if (state == ThreeDRunState.Cancelled)
            {
                // A cancelled run goes back to an input-side state. It becomes Example only when
                // it is the current mode and has no input; otherwise it becomes InputReady. A
                // background mode's input is not checked, so it always becomes InputReady.
                shellStates[modeId] = string.Equals(currentModeId, modeId, StringComparison.Ordinal) && !HasCurrentModeInput()
                    ? ThreeDShellDisplayState.Example
                    : ThreeDShellDisplayState.InputReady;
            }

            // For other modes, only the stored states change. For the current mode, the button and
            // presentation are redrawn, and the face switches to results on start, success or
            // failure.
            if (string.Equals(currentModeId, modeId, StringComparison.Ordinal))
            {
                if (state == ThreeDRunState.Running || state == ThreeDRunState.Succeeded
                    || state == ThreeDRunState.Failed || state == ThreeDRunState.Unavailable)
                {
                    showingInputFace = false;
                }
                // Only Running disables the button; Ready, Cancelled and both failure states
                // enable it.
                UpdateRunButtonVisual(state != ThreeDRunState.Running);
                UpdateShellPresentation();
            }
        }

        // 按需更新生成按钮的状态
        public void updateBtn_GenModel(bool isEnable)
        {
            // 兼容历史组件入口。三维壳层状态按模式保存，不能让旧组件按钮把状态广播到整个模块。
            if (!string.IsNullOrEmpty(currentModeId))
            {
                // true maps to Ready and false to Running for the current mode, so components
                // calling this older entry feed the per-mode stores.
                NotifyRunStateChanged(currentModeId, isEnable ? ThreeDRunState.Ready : ThreeDRunState.Running);
                return;
            }
            // Without a mode id, as on the legacy path, only the button visuals change.
            UpdateRunButtonVisual(isEnable);
        }

        private void UpdateRunButtonVisual(bool isEnable)
        {
            // Labels are chosen by comparing CurrentLanguage with en-US rather than through
            // LanguageManager strings, so any other language shows the Chinese text.
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            if (isEnable)
            {
                Btn_GenModel.Content = isEnglish ? "Run" : "进行生成";
                Btn_GenModel.IsEnabled = true;
            }
            else
            {
                Btn_GenModel.Content = isEnglish ? "Running..." : "生成中...";
                Btn_GenModel.IsEnabled = false;
            }
        }

        private void RefreshRunButtonForCurrentMode()
        {
            // With no mode id, the button follows the component's own generating flag. With one,
            // the stored run state is used; if none exists, it is seeded from the component, so
            // the first look at a mode records Running or Ready.
            if (string.IsNullOrEmpty(currentModeId))
            {
                UpdateRunButtonVisual(!CheckIfCurrentComponentIsGening());
                return;
            }
            ThreeDRunState state;
            if (!runStates.TryGet(currentModeId, out state))
            {
                state = CheckIfCurrentComponentIsGening() ? ThreeDRunState.Running : ThreeDRunState.Ready;
                runStates.Set(currentModeId, state);
            }
            UpdateRunButtonVisual(state != ThreeDRunState.Running);
        }

        // 检查当前组件是否正在生成
        private bool CheckIfCurrentComponentIsGening()
        {
            // Components that implement IThreeDGenerationStatus answer directly, and two legacy
            // types are read through their isGening fields. Any exception, including one from
            // comparing a null curComponent, is traced, and the method then reports not
            // generating.
            try
            {
                if (CurrentComponent is IThreeDGenerationStatus status)
                {
                    return status.IsGenerating;
                }

                // 根据当前组件类型调用相应的状态检查方法
                if (curComponent.Equals("TDM_FalTrellis2") && C_TDM_FalTrellis2 != null)
                {
                    return C_TDM_FalTrellis2.isGening;
                }
                else if (curComponent.Equals("TDM_StableFast3D") && C_TDM_StableFast3D != null)
                {
                    return C_TDM_StableFast3D.isGening;
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("检查组件状态时出错: " + ex.Message);
            }
            
            return false;
        }
        
        // 强制重置当前组件状态（用于解决用户快速切换时的状态问题）
        public void ForceResetCurrentComponentState()
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("✓ ThreeDModel: 强制重置当前组件状态");
                // Goes through updateBtn_GenModel, so when a mode id is set this records Ready for
                // the current mode rather than only enabling the button.
                updateBtn_GenModel(true);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("⚠️ ThreeDModel: 重置组件状态时出错: " + ex.Message);
            }
        }

        private void Btn_GenModel_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Validates the current input first and shows the returned message, if any. A missing
            // descriptor returns with no message.
            var descriptor = ThreeDModeRegistry.FindByModeId(currentModeId);
            var state = CreateCurrentInputState();
            string validationKey = null;
            if (descriptor == null || !TryValidateInput(descriptor, state, out validationKey))
            {
                if (!string.IsNullOrEmpty(validationKey))
                {
                    MessageBoxUtils.UCError(validationKey, this);
                }
                return;
            }

            // The mode is marked Running before the component is called. If no component handles
            // the mode it becomes Unavailable, and if starting throws it becomes Failed, so a
            // start that fails never stays Running.
            NotifyRunStateChanged(descriptor.ModeId, ThreeDRunState.Running);
            try
            {
                if (!TryStartGeneration(descriptor, state))
                {
                    NotifyRunStateChanged(descriptor.ModeId, ThreeDRunState.Unavailable);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            catch (Exception ex)
            {
                NotifyRunStateChanged(descriptor.ModeId, ThreeDRunState.Failed);
                Trace.WriteLine("[ThreeDModel] Failed to start mode " + descriptor.ModeId + ": " + ex.Message);
                MessageBoxUtils.UCError("组件启动失败，请重试", this);
            }
        }

        private ThreeDInputState CreateCurrentInputState()
        {
            // Builds an input snapshot for validation and cost. It takes the boxed-object image
            // for the multi_objects mode and the single image otherwise, plus the box count and
            // the existing view images. All three are filled for every mode, and each descriptor
            // reads what it needs.
            var paths = GetMultiImagePaths();
            var state = new ThreeDInputState
            {
                PrimaryImagePath = currentModeId == "multi_objects"
                    ? multiObjImagePath
                    : selected_upfile,
                ValidBoxCount = MultiObjBoxCanvas == null ? 0 : MultiObjBoxCanvas.GetBoxCount()
            };
            foreach (string path in paths)
            {
                state.ImagePaths.Add(path);
            }
            return state;
        }

        internal int GetCurrentModeDisplayCost()
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(currentModeId);
            // Cost comes from the mode's CostProvider for the live input, so box-priced modes
            // follow the current box count. It is 0 without a descriptor.
            return descriptor == null ? 0 : descriptor.CostProvider(CreateCurrentInputState());
        }

        private bool TryValidateInput(ThreeDModeDescriptor descriptor, ThreeDInputState state, out string validationMessage)
        {
            validationMessage = null;
            // View-image modes only compare ValidImageCount with MinImages and MaxImages.
            if (descriptor.InputKind == ThreeDInputKind.MultiImage)
            {
                if (state.ValidImageCount < descriptor.MinImages)
                {
                    validationMessage = "请至少上传2张图片（前视图和后视图）";
                    return false;
                }
                if (state.ValidImageCount > descriptor.MaxImages)
                {
                    validationMessage = "最多只能上传4张图片";
                    return false;
                }
                return true;
            }

            // Other modes need an existing primary file. Modes that require boxes also need
            // between 1 and MaxBoxes boxes; with MaxBoxes of 3, counts of 0 or 4 fail. The out
            // value is message text or a localized string, and the caller shows it.
            if (!File.Exists(state.PrimaryImagePath))
            {
                validationMessage = descriptor.RequiresBoxes ? LanguageManager.GetString("ThreeD_Multi_UploadFirst") : "请先选择图片";
                return false;
            }
            if (descriptor.RequiresBoxes && (state.ValidBoxCount < 1 || state.ValidBoxCount > descriptor.MaxBoxes))
            {
                validationMessage = LanguageManager.GetString("ThreeD_Multi_NeedSelectBox");
                return false;
            }
            return true;
        }

        private bool TryStartGeneration(ThreeDModeDescriptor descriptor, ThreeDInputState state)
        {
            // Dispatches to the typed component for five registry mode ids. View modes get a copy
            // of the path list, and the boxed mode also gets the drawn boxes. False means the mode
            // is not handled here or its component was never created.
            if (descriptor.ModeId == "trellis_single" && C_TDM_FalTrellis != null)
            {
                C_TDM_FalTrellis.doGenModel(state.PrimaryImagePath);
                return true;
            }
            if (descriptor.ModeId == "hunyuan_turbo" && C_TDM_HunyuanTurbo != null)
            {
                C_TDM_HunyuanTurbo.doGenModel(state.PrimaryImagePath);
                return true;
            }
            if (descriptor.ModeId == "trellis_multi" && C_TDM_FalTrellisMulti != null)
            {
                C_TDM_FalTrellisMulti.doGenModel(new List<string>(state.ImagePaths));
                return true;
            }
            if (descriptor.ModeId == "sam_body" && C_TDM_FalSamBody != null)
            {
                C_TDM_FalSamBody.doGenModel(state.PrimaryImagePath);
                return true;
            }
            if (descriptor.ModeId == "multi_objects" && C_TDM_MultiObjects != null)
            {
                C_TDM_MultiObjects.doGenModel(state.PrimaryImagePath, MultiObjBoxCanvas.GetBoxes());
                return true;
            }
            return false;
        }

        private void Btn_SaveModel_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 根据当前组件调用相应的保存方法
            if (currentModeId == "trellis_single")
            {
                C_TDM_FalTrellis?.saveModel();
            }
            else if (currentModeId == "hunyuan_turbo")
            {
                C_TDM_HunyuanTurbo?.saveModel();
            }
            else if (currentModeId == "trellis_multi")
            {
                C_TDM_FalTrellisMulti?.saveModel();
            }
            else if (currentModeId == "sam_body")
            {
                C_TDM_FalSamBody?.saveModel();
            }
            else if (currentModeId == "multi_objects")
            {
                C_TDM_MultiObjects?.saveModel();
            }
            else if (curComponent.Equals("TDM_Tripo3D"))
            {
                C_TDM_Tripo3D.saveModel();
            }
            else if (curComponent.Equals("TDM_ReplicateMesh"))
            {
                C_TDM_ReplicateMesh.saveModel();
            }
            else if (curComponent.Equals("TDM_StableFast3D"))
            {
                C_TDM_StableFast3D.saveModel();
            }
            else if (curComponent.Equals("TDM_Runpod"))
            {
                C_TDM_Runpod.saveModel();
            }
            else if (curComponent.Equals("TDM_FalTrellis2"))
            {
                C_TDM_FalTrellis2.saveModel();
            }
        }

        /// <summary>
        /// 语言切换时重新初始化界面
        /// </summary>
        private void OnThreeDLanguageChanged()
        {

            // Posted to the dispatcher. The list is rebuilt with titles in the new language while
            // keeping the active mode, the sidebar is set up again with the new categories, and
            // the mode is re-selected so the workspace picks up the change.
            Dispatcher.BeginInvoke(new Action(() =>
            {

                // ── 左侧 Model3D 模式菜单标题与功能清单 ──
                string activeMode = currentModeId;
                initThreeDModelServerDataItems(activeMode);
                if (functionSidebar != null)
                {
                    functionSidebar.Setup(LanguageManager.GetString("ThreeD_FunctionsTitle"),
                        BuildThreeDFunctionCategories(),
                        key => SelectThreeDFunctionByKey(key));
                    SyncThreeDFunctionSelection();
                }

                // 刷新当前模式与生成按钮文案
                if (UseNativeThreeDShell)
                {
                    NativeWorkspace.SelectMode(activeMode ?? "trellis_single");
                }
                else
                {
                    RefreshRunButtonForCurrentMode();
                    UpdateShellPresentation();
                }
            }));
        }

        /// <summary>
        /// 初始化三维模型服务数据列表，确保按当前语言翻译 title
        /// </summary>
        private void initThreeDModelServerDataItems(string preferredModeId = null)
        {
            // Rebuilds the selectable list in place from the registry. Each title includes a
            // sample cost, and box modes are priced for one box. Example: a mode named X with a
            // cost of 10 becomes X (10pts) in English, or X (10pts/box) for a box mode.
            threeDModelServerDataItems.Clear();
            string isEnStr = LanguageManager.CurrentLanguage == "en-US" ? "pts" : "积分";
            foreach (ThreeDModeDescriptor descriptor in ThreeDModeRegistry.SelectableModes)
            {
                string modeText = LanguageManager.GetString(descriptor.DisplayNameKey);
                // An untranslated name, returned as empty or as the key itself, falls back to the
                // mode id.
                if (string.IsNullOrEmpty(modeText) || modeText == descriptor.DisplayNameKey)
                {
                    modeText = descriptor.ModeId;
                }
                var sample = new ThreeDInputState { ValidBoxCount = descriptor.RequiresBoxes ? 1 : 0 };
                int displayCost = descriptor.CostProvider(sample);
                string title = descriptor.RequiresBoxes
                    ? string.Format("{0} ({1}{2}/box)", modeText, displayCost, isEnStr)
                    : string.Format("{0} ({1}{2})", modeText, displayCost, isEnStr);

                threeDModelServerDataItems.Add(new ThreeDModelServerData
                {
                    mode_id = descriptor.ModeId,
                    title = title,
                    api_name = descriptor.ApiName,
                    component_name = descriptor.ComponentType.Name
                });
            }

            // The combo box selection is set under suppression, so the rebuild does not reload a
            // component. An unknown or null preferred mode falls back to the registry default. If
            // that is missing as well, the first item is taken; with no items, the mode id and
            // component name become null.
            suppressServerSelectionChanged = true;
            try
            {
                string modeToSelect = ThreeDModeRegistry.FindByModeId(preferredModeId) != null
                    ? preferredModeId
                    : ThreeDModeRegistry.DefaultMode.ModeId;
                threeDModelServerData = ThreeDModelServerDataItems.FirstOrDefault(item =>
                    string.Equals(item.mode_id, modeToSelect, StringComparison.Ordinal))
                    ?? ThreeDModelServerDataItems.FirstOrDefault();
                CB_ThreeDModelServer.SelectedItem = threeDModelServerData;
                currentModeId = threeDModelServerData?.mode_id;
                curComponent = threeDModelServerData?.component_name;
            }
            finally
            {
                suppressServerSelectionChanged = false;
            }
        }

        /// <summary>
        /// 打开参数面板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_OpenParamPanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxUtils.UCSuccess("敬请期待", this);
        }

        /// <summary>
        /// 使用本机图片选择器
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The picker reports through a callback. Only a confirmed choice replaces the
            // single-image path and refreshes the preview, which also updates the shell state.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    showUploadPreview();
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        /// <summary>
        /// 展示图片
        /// </summary>
        /// <param name="isShow"></param>
        private void showUploadPreview(bool isShow = true, bool updateShellState = true)
        {
            // Hiding clears both the instance path and the shared static path; showing stores the
            // current path in the shared one. Passing false for updateShellState lets
            // restoreUploadPreview redraw without counting as a user change, which would also
            // discard a history selection.
            if (!isShow)
            {
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                s_persistedUpload = "";
                if (updateShellState)
                {
                    OnCurrentInputChanged();
                }
                return;
            }
            Btn_Select_Image.Visibility = Visibility.Collapsed;
            Btn_Patse_Image.Visibility = Visibility.Collapsed;
            TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            s_persistedUpload = selected_upfile;
            if (updateShellState)
            {
                OnCurrentInputChanged();
            }
        }

        private void restoreUploadPreview()
        {
            // The shared path is restored only if its file still exists. Otherwise the surface is
            // reset to empty, which also clears the stored path.
            if (!string.IsNullOrEmpty(s_persistedUpload) && File.Exists(s_persistedUpload))
            {
                selected_upfile = s_persistedUpload;
                showUploadPreview(true, false);
            }
            else
            {
                showUploadPreview(false, false);
            }
        }

        // 支持拖入文件
        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Copy is offered only for file drops; any other data shows the no-drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        /// <summary>
        /// 支持拖入
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                // The first dropped file becomes the single image and is shown at once.
                selected_upfile = files[0];
                showUploadPreview();
            }
        }

        /// <summary>
        /// 手动选择服务器，这里AutoBoot了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CB_ThreeDModelServer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores changes made under suppressServerSelectionChanged and any selection that is
            // not a mode item. Otherwise the chosen item becomes the current server data and the
            // mode switch runs.
            if (suppressServerSelectionChanged)
            {
                return;
            }
            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (!(comboBox?.SelectedItem is ThreeDModelServerData selectedItem))
            {
                return;
            }
            threeDModelServerData = selectedItem;
            switchThreeDModelServer(threeDModelServerData);
        }

        public void switchThreeDModelServer(string api_name)
        {
            // Accepts either a mode id or an api name, trying the mode id first. A name that
            // resolves to no selectable mode is ignored.
            var descriptor = ThreeDModeRegistry.FindByModeId(api_name)
                ?? ThreeDModeRegistry.FindByApiName(api_name);
            if (descriptor != null && descriptor.Selectable)
            {
                SelectModeById(descriptor.ModeId);
            }
        }

        private void SelectModeById(string modeId)
        {
            // Shared entry for sidebar clicks, workspace requests and name-based switching. Only
            // ids present in the current list are accepted.
            if (CB_ThreeDModelServer == null || string.IsNullOrEmpty(modeId))
            {
                return;
            }

            var item = ThreeDModelServerDataItems.FirstOrDefault(candidate =>
                string.Equals(candidate.mode_id, modeId, StringComparison.Ordinal));
            if (item == null)
            {
                return;
            }

            if (UseNativeThreeDShell)
            {
                // Native path: the combo box, server data and ids are updated without raising a
                // reload. Then the workspace selects the mode and the sidebar is synced.
                suppressServerSelectionChanged = true;
                try
                {
                    CB_ThreeDModelServer.SelectedItem = item;
                    threeDModelServerData = item;
                    currentModeId = item.mode_id;
                    curComponent = item.component_name;
                }
                finally
                {
                    suppressServerSelectionChanged = false;
                }
                NativeWorkspace.SelectMode(item.mode_id);
                SyncThreeDFunctionSelection();
                return;
            }

            // Component path: changing SelectedItem raises SelectionChanged, which performs the
            // switch, so the method returns. When the item is already selected no event would
            // fire, so the switch is called directly.
            if (!ReferenceEquals(CB_ThreeDModelServer.SelectedItem, item))
            {
                CB_ThreeDModelServer.SelectedItem = item;
                return;
            }
            switchThreeDModelServer(item);
        }

        // 菜单项对应的模式仅在 ThreeDModel 初始化和手动切换的时候会触发
        public void switchThreeDModelServer(ThreeDModelServerData threeDModelServerData)
        {
            // Null items and unknown or unselectable modes are ignored.
            if (threeDModelServerData == null)
            {
                return;
            }

            var descriptor = ThreeDModeRegistry.FindByModeId(threeDModelServerData.mode_id);
            if (descriptor == null || !descriptor.Selectable)
            {
                return;
            }

            if (UseNativeThreeDShell)
            {
                // Native path: only the ids change here; the workspace handles the mode itself.
                currentModeId = descriptor.ModeId;
                curComponent = descriptor.ComponentType.Name;
                NativeWorkspace.SelectMode(descriptor.ModeId);
                SyncThreeDFunctionSelection();
                return;
            }

            // Component path: the mode's component is loaded or reused, and the face is chosen
            // afterwards from the stored state.
            if (!isApplyingHistory)
            {
                // Manual mode selection must also discard stale history, matching the input picker.
                historyModelItem = null;
            }
            currentModeId = descriptor.ModeId;
            loadComponent(threeDModelServerData.component_name);
            SyncThreeDFunctionSelection();
            // View and boxed modes keep their own inputs across switches, so only the single-image
            // surface is restored from the shared path.
            if (descriptor.InputKind != ThreeDInputKind.MultiImage
                && descriptor.InputKind != ThreeDInputKind.ImageWithBoxes)
            {
                restoreUploadPreview();
            }
            var state = GetCurrentShellState();
            // The input face is shown only for InputReady with real input. Generating, ResultReady
            // and Failed always show results.
            showingInputFace = state == ThreeDShellDisplayState.InputReady && HasCurrentModeInput();
            if (state == ThreeDShellDisplayState.Generating
                || state == ThreeDShellDisplayState.ResultReady
                || state == ThreeDShellDisplayState.Failed)
            {
                showingInputFace = false;
            }
            RefreshRunButtonForCurrentMode();
            UpdateShellPresentation();
        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            // Switches the arrow to its open form; CB_DropDownClosed below switches it back.
            Img_ThreeDModelServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        // 打开/关闭左侧功能侧栏
        private void Btn_OpenPanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Re-hosts the sidebar in the side column before toggling, because the history panel
            // can also be placed there.
            EnsureThreeDFunctionSidebar();
            mainWindow.SetColWindowContent(functionSidebar);
            SyncThreeDFunctionSelection();
            toggleColWindowStatus();
        }

        private void NativeWorkspace_MenuRequested(object sender, EventArgs e)
        {
            // Ignored until doInit has supplied the main window.
            if (mainWindow == null)
            {
                return;
            }
            EnsureThreeDFunctionSidebar();
            mainWindow.SetColWindowContent(functionSidebar);
            SyncThreeDFunctionSelection();

            toggleColWindowStatus();
        }

        private void NativeWorkspace_ModeSelectionRequested(object sender, ThreeDModeSelectionRequestedEventArgs e)
        {
            // Empty requests are dropped; all others go through SelectModeById, like sidebar
            // clicks.
            if (e == null || string.IsNullOrEmpty(e.ModeId))
            {
                return;
            }
            SelectModeById(e.ModeId);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_ThreeDModelServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// 不再显示相关拖入图片提示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CB_DisTips_Checked(object sender, RoutedEventArgs e)
        {
            // Waits 500 ms on a pool thread, then hides the tip on the UI thread and saves the
            // setting, which UserControl_Loaded reads on later loads.
            System.Threading.Tasks.Task.Run(() =>
            {
                System.Threading.Thread.Sleep(500);
                AIDesktopTools.Utils.SysUtils.RunOnMain(() =>
                {
                    B_DragHelpPanel.Visibility = Visibility.Collapsed;
                    AIDesktopTools.Utils.Config.get().IsShowThreeDDragHelp = false;
                    AIDesktopTools.Utils.Config.save();
                });
            });
        }

        /// <summary>
        /// 加载时回调，尚未激活时执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 拖拽上传文件到此输入Tip是否过期
            B_DragHelpPanel.Visibility = AIDesktopTools.Utils.Config.get().IsShowThreeDDragHelp ? Visibility.Visible : Visibility.Collapsed;
            // Abort broadcasts from generation components reach MsgBroadcaster_MsgReceived through
            // this subscription.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        // 收到消息的接收器
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // 监听中断流的消息（此消息只每个组件单独广播，当前3D模块里用这个消息）
            if (e.Data.Action.Equals(MsgBroadcastAction.GeningAbort))
            {
                // The abort payload is read as an api name. A known name cancels that mode, even
                // if it is not current. An empty payload cancels the current mode, or enables the
                // button on the legacy path. An unknown non-empty name is ignored.
                string apiName = e.Data.ObjectData as string;
                var descriptor = ThreeDModeRegistry.FindByApiName(apiName);
                if (descriptor != null)
                {
                    NotifyRunStateChanged(descriptor.ModeId, ThreeDRunState.Cancelled);
                }
                else if (string.IsNullOrEmpty(apiName))
                {
                    if (!string.IsNullOrEmpty(currentModeId))
                    {
                        NotifyRunStateChanged(currentModeId, ThreeDRunState.Cancelled);
                    }
                    else
                    {
                        updateBtn_GenModel(true);
                    }
                }
            }
        }

        public void loadHistoryModel(HistoryModelItem historyModelItem)
        {
            if (historyModelItem == null)
            {
                return;
            }

            // Native path: the matching mode is selected and the workspace opens the item. Types
            // without a registry descriptor are ignored here.
            if (UseNativeThreeDShell)
            {
                var historyDescriptor = ThreeDModeRegistry.FindByHistoryModelType(historyModelItem.ModelType);
                if (historyDescriptor != null)
                {
                    SelectModeById(historyDescriptor.ModeId);
                    NativeWorkspace.OpenHistory(historyModelItem);
                }
                return;
            }

            // Keeps the mode switch and input refresh triggered below from clearing the history
            // item stored next. The finally block resets the flag even if loading throws.
            isApplyingHistory = true;
            try
            {
                this.historyModelItem = historyModelItem;
                var descriptor = ThreeDModeRegistry.FindByHistoryModelType(historyModelItem.ModelType);

            // Registry types get their component through SelectModeById. A fixed set of legacy
            // ModelType strings maps to legacy type names. A type that matches neither returns
            // before any component loads.
            string componentName = descriptor == null ? null : descriptor.ComponentType.Name;
            if (descriptor != null)
            {
                SelectModeById(descriptor.ModeId);
            }
            else if (historyModelItem.ModelType.Equals("RelicateMesh"))
            {
                componentName = "TDM_ReplicateMesh";
            }
            else if (historyModelItem.ModelType.Equals("Tripo3D"))
            {
                componentName = "TDM_Tripo3D";
            }
            else if (historyModelItem.ModelType.Equals("StableFast3D"))
            {
                componentName = "TDM_StableFast3D";
            }
            else if (historyModelItem.ModelType.Equals("Runpod"))
            {
                componentName = "TDM_Runpod";
            }
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            loadComponent(componentName);
            // After loading, the matching component reloads its model; every branch passes true.
            if (descriptor != null && descriptor.ModeId == "trellis_single")
            {
                C_TDM_FalTrellis?.reloadModel(true);
            }
            else if (descriptor != null && descriptor.ModeId == "hunyuan_turbo")
            {
                C_TDM_HunyuanTurbo?.reloadModel(true);
            }
            else if (descriptor != null && descriptor.ModeId == "trellis_multi")
            {
                C_TDM_FalTrellisMulti?.reloadModel(true);
            }
            else if (descriptor != null && descriptor.ModeId == "sam_body")
            {
                C_TDM_FalSamBody?.reloadModel(true);
            }
            else if (descriptor != null && descriptor.ModeId == "multi_objects")
            {
                C_TDM_MultiObjects?.reloadModel(true);
            }
            else if (historyModelItem.ModelType.Equals("RelicateMesh"))
            {
                C_TDM_ReplicateMesh?.reloadModel(true);
            }
            else if (historyModelItem.ModelType.Equals("Tripo3D"))
            {
                C_TDM_Tripo3D?.reloadModel(true);
            }
            else if (historyModelItem.ModelType.Equals("StableFast3D"))
            {
                C_TDM_StableFast3D?.reloadModel(true);
            }
            else if (historyModelItem.ModelType.Equals("Runpod"))
            {
                C_TDM_Runpod?.reloadModel(true);
            }
            // Registry modes are marked ResultReady and the result face is forced, so the history
            // item is shown instead of the input.
            if (descriptor != null)
            {
                shellStates[descriptor.ModeId] = ThreeDShellDisplayState.ResultReady;
            }
            showingInputFace = false;
            UpdateShellPresentation();
            }
            finally
            {
                isApplyingHistory = false;
            }
        }

        // 打开 关闭 左侧菜单
        void toggleColWindowStatus()
        {
            // The open flag is kept here and flips on each call; it does not read the panel's
            // actual state.
            isColWindowOpen = !isColWindowOpen;
            mainWindow.openParamPanel(isColWindowOpen, true);
        }

        /// <summary>
        /// Tracks full screen so Escape and toggleFullScreen know which way to go.
        /// </summary>
        bool isFullScreen = false;
        private GridLength[] savedRowHeights;
        // 全屏化子模块（主界面的子模块全屏方法）
        public void enterFullScreen()
        {
            // Forces the result face first. Every row of MainContent is then collapsed to zero
            // except the content row, which takes all the space. Heights are saved only on the
            // first entry, so a repeated call does not save the zeroed values. Example: rows Auto,
            // star and 40 are saved, all set to 0, then row 1 is set to star.
            showingInputFace = false;
            UpdateShellPresentation();
            if (!isFullScreen)
            {
                savedRowHeights = MainContent.RowDefinitions.Select(r => r.Height).ToArray();
            }
            // 1 隐藏开头部分
            for (int i = 0; i < MainContent.RowDefinitions.Count; i++)
            {
                MainContent.RowDefinitions[i].Height = new System.Windows.GridLength(0);
            }
            // The native layout keeps its content in row 1 and the legacy layout in row 3.
            MainContent.RowDefinitions[UseNativeThreeDShell ? 1 : 3].Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            mainWindow.moduleEnterFullScreen();
            isFullScreen = true;
        }

        // 退出全屏化子模块（主界面的子模块全屏方法）
        public void exitFullScreen()
        {
            // Saved heights are restored row by row, up to the shorter of the saved array and the
            // current rows. The copy is then dropped so the next entry saves fresh values. Without
            // saved heights, the rows are left as they are.
            mainWindow.moduleExitFullScreen();
            isFullScreen = false;
            // Leaving fullscreen re-applies shell visibility and restores the saved row heights.
            if (savedRowHeights != null)
            {
                for (int i = 0; i < savedRowHeights.Length && i < MainContent.RowDefinitions.Count; i++)
                {
                    MainContent.RowDefinitions[i].Height = savedRowHeights[i];
                }
                savedRowHeights = null;
            }
            ApplyShellVariant();
        }

        // 切换全屏状态（主界面的子模块全屏方法）
        public void toggleFullScreen()
        {
            // Enter and exit are the only transitions, chosen by the flag.
            if (isFullScreen)
            {
                exitFullScreen();
            }
            else
            {
                enterFullScreen();
            }
        }

        /// <summary>
        /// 监听键盘事件
        /// </summary>
        /// <param name="key"></param>
        public void triggerKeyDown(KeyEventArgs key)
        {
            // Esc 用于退出全屏模式
            if (key.Key == System.Windows.Input.Key.Escape)
            {
                // Escape acts only in full screen; otherwise the key is ignored here.
                if (isFullScreen)
                {
                    exitFullScreen();
                }
            }
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The sender must be a Border whose Tag reads Constraint. A pasted image is accepted
            // only for that tag, and only when PasteImage returned an existing file.
            Border senderBorder = (Border)sender;

            var fname = AIDesktopTools.Utils.SysUtils.PasteImage();
            string tag = senderBorder.Tag.ToString();
            if (fname != null && File.Exists(fname) && tag.Equals("Constraint"))
            {
                selected_upfile = fname;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Right-click also pastes, reusing the left-click handler with the same event args.
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clears the single image and its shared path, then updates the shell state.
            showUploadPreview(false);
        }

        // ========== 多视图功能 ==========

        private void MultiImageBox_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            // Marked handled so parent drop targets do not process the same drag.
            e.Handled = true;
        }

        private void SetMultiImage(int index, string filePath)
        {
            // Indexes outside 0 to 3 are ignored. The path is stored even when its file is
            // missing, but the slot shows its preview only for an existing file and shows the
            // placeholder otherwise. Passing null clears the slot. Every accepted call ends in
            // OnCurrentInputChanged.
            if (index < 0 || index >= 4)
            {
                return;
            }

            multiImagePaths[index] = filePath;

            System.Windows.Controls.Image previewImg = null;
            System.Windows.Controls.Image clearBtn = null;
            System.Windows.Controls.StackPanel placeholder = null;

            // Each index has its own preview, clear button and placeholder from the XAML.
            switch (index)
            {
                case 0: previewImg = Img_MultiPreview1; clearBtn = Img_MultiClear1; placeholder = SP_MultiPlaceholder1; break;
                case 1: previewImg = Img_MultiPreview2; clearBtn = Img_MultiClear2; placeholder = SP_MultiPlaceholder2; break;
                case 2: previewImg = Img_MultiPreview3; clearBtn = Img_MultiClear3; placeholder = SP_MultiPlaceholder3; break;
                case 3: previewImg = Img_MultiPreview4; clearBtn = Img_MultiClear4; placeholder = SP_MultiPlaceholder4; break;
            }

            if (previewImg != null && clearBtn != null && placeholder != null)
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    previewImg.Source = ImageUtils.getImageSource(filePath);
                    previewImg.Visibility = Visibility.Visible;
                    clearBtn.Visibility = Visibility.Visible;
                    placeholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    previewImg.Source = null;
                    previewImg.Visibility = Visibility.Collapsed;
                    clearBtn.Visibility = Visibility.Collapsed;
                    placeholder.Visibility = Visibility.Visible;
                }
            }
            OnCurrentInputChanged();
        }

        private void SelectMultiImage(FrameworkElement anchor, int index)
        {
            // The callback captures the slot index, so the picked file goes into the slot that
            // opened the picker.
            ImageInputSourcePicker.Show(anchor, (bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    SetMultiImage(index, filename);
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        private void MultiImageBox1_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each box handler passes its fixed slot index, from 0 to 3.
            SelectMultiImage(sender as FrameworkElement, 0);
        }

        private void MultiImageBox2_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectMultiImage(sender as FrameworkElement, 1);
        }

        private void MultiImageBox3_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectMultiImage(sender as FrameworkElement, 2);
        }

        private void MultiImageBox4_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectMultiImage(sender as FrameworkElement, 3);
        }

        private void MultiImageBox1_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Only the first file of a multi-file drop fills the slot. Marking the event handled
            // stops the drop from bubbling.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(0, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox2_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(1, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox3_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(2, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox4_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(3, files[0]);
                }
            }
            e.Handled = true;
        }

        private void ClearMultiImage1_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marked handled first so the click on the clear icon does not bubble further.
            e.Handled = true;
            SetMultiImage(0, null);
        }

        private void ClearMultiImage2_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(1, null);
        }

        private void ClearMultiImage3_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(2, null);
        }

        private void ClearMultiImage4_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(3, null);
        }

        /// <summary>
        /// 获取当前多视图的有效图片路径列表
        /// </summary>
        public List<string> GetMultiImagePaths()
        {
            // Compacts the four slots into existing files, in slot order. Example: slots a, empty,
            // c with a deleted file, and d give a list of a and d, so the count reflects real
            // files, not filled slots.
            var paths = new List<string>();
            for (int i = 0; i < multiImagePaths.Length; i++)
            {
                if (!string.IsNullOrEmpty(multiImagePaths[i]) && File.Exists(multiImagePaths[i]))
                {
                    paths.Add(multiImagePaths[i]);
                }
            }
            return paths;
        }

        // ========== 多物体3D功能 ==========

        private void Btn_MultiObj_UploadImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A confirmed pick replaces the boxed-object image; ShowMultiObjPreview then drops any
            // old boxes.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    multiObjImagePath = filename;
                    ShowMultiObjPreview();
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        private void TB_DrawBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetDrawBoxMode(true);
        }

        private void TB_DrawBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            SetDrawBoxMode(false);
        }

        // 画框开关是图片按钮，不是 ToggleButton：状态保存在 isDrawBoxMode 里，点击即反转。
        private void Img_DrawBox_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetDrawBoxMode(!isDrawBoxMode);
        }

        // 统一同步画框模式字段、画布状态、光标、提示与按钮图标
        private void SetDrawBoxMode(bool enabled)
        {
            isDrawBoxMode = enabled;
            if (MultiObjBoxCanvas != null)
            {
                MultiObjBoxCanvas.SetDrawingMode(enabled);
                MultiObjBoxCanvas.Cursor = enabled ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.Arrow;
                bool isEn = AIDesktopTools.Utils.LanguageManager.CurrentLanguage == "en-US";
                // The tooltip language comes from comparing CurrentLanguage with en-US. Leaving
                // draw mode removes the tooltip.
                MultiObjBoxCanvas.ToolTip = enabled
                    ? (isEn ? "Draw a box around the object" : "在图片中框选物体")
                    : null;
            }
            // 切换画框按钮图标
            if (Img_DrawBox != null)
            {
                // The icon resource is looked up by key on each toggle.
                Img_DrawBox.Source = enabled
                    ? (ImageSource)FindResource("kuangxuan_selected")
                    : (ImageSource)FindResource("kuangxuan");
            }
        }

        private void Btn_MultiObj_DeleteBox_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MultiObjBoxCanvas?.DeleteSelected();
            // The counter is rebuilt after a delete, and a missing canvas reads as 0. The
            // denominator is the literal 6 in every counter update in this file.
            TB_BoxCount.Text = string.Format("{0}/{1}", MultiObjBoxCanvas?.GetBoxCount() ?? 0, 6);
        }

        private void Btn_MultiObj_ClearAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MultiObjBoxCanvas?.ClearAll();
            TB_BoxCount.Text = string.Format("0/{0}", 6);
        }

        private void G_MultiObj_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void G_MultiObj_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                // Null or empty drop data is ignored; otherwise the first file becomes the
                // boxed-object image.
                if (files != null && files.Length > 0)
                {
                    multiObjImagePath = files[0];
                    ShowMultiObjPreview();
                }
            }
        }

        private void Img_MultiObjPreview_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Re-fits the box canvas whenever the displayed image changes size, for example when
            // the window is resized.
            UpdateMultiObjCanvasRect();
        }

        private void Img_MultiObjClear_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Resets the whole boxed-object surface: path, preview, toolbar, close icon, all
            // boxes, the counter and draw mode. Reporting the input change afterwards returns the
            // mode to Example.
            multiObjImagePath = "";
            Img_MultiObjPreview.Source = null;
            Img_MultiObjPreview.Visibility = Visibility.Collapsed;
            SP_MultiObj_EmptyState.Visibility = Visibility.Visible;
            SP_MultiObj_Toolbar.Visibility = Visibility.Collapsed;
            Img_MultiObjClose.Visibility = Visibility.Collapsed;
            MultiObjBoxCanvas.Visibility = Visibility.Collapsed;
            MultiObjBoxCanvas.ClearAll();
            TB_BoxCount.Text = string.Format("0/{0}", 6);
            SetDrawBoxMode(false);
            OnCurrentInputChanged();
        }
        
        private void Btn_MultiObj_PasteImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            var fname = AIDesktopTools.Utils.SysUtils.PasteImage();
            // Any pasted image that PasteImage returns as an existing file replaces the current
            // one.
            if (fname != null && File.Exists(fname))
            {
                multiObjImagePath = fname;
                ShowMultiObjPreview();
            }
        }
        private void B_MultiObj_PasteImage_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_MultiObj_PasteImage_Click(sender, e);
        }

        private void ShowMultiObjPreview()
        {
            // Does nothing for a missing file. Every newly shown image starts with no boxes.
            if (string.IsNullOrEmpty(multiObjImagePath) || !File.Exists(multiObjImagePath))
            {
                return;
            }

            Img_MultiObjPreview.Source = AIDesktopTools.Utils.ImageUtils.getImageSource(multiObjImagePath);
            Img_MultiObjPreview.Visibility = Visibility.Visible;
            SP_MultiObj_EmptyState.Visibility = Visibility.Collapsed;
            SP_MultiObj_Toolbar.Visibility = Visibility.Visible;
            Img_MultiObjClose.Visibility = Visibility.Visible;
            MultiObjBoxCanvas.Visibility = Visibility.Visible;
            MultiObjBoxCanvas.ClearAll();
            TB_BoxCount.Text = string.Format("0/{0}", 6);
            // Removing the handler before adding it keeps exactly one BoxCountChanged handler,
            // however many images are shown.
            MultiObjBoxCanvas.BoxCountChanged -= OnMultiObjBoxCountChanged;
            MultiObjBoxCanvas.BoxCountChanged += OnMultiObjBoxCountChanged;
            // The canvas fit is deferred to Loaded priority, after the pending layout pass, so
            // ActualWidth reflects the new source.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                UpdateMultiObjCanvasRect();
            }));
            OnCurrentInputChanged();
        }

        private void UpdateMultiObjCanvasRect()
        {
            // Works out where a uniformly scaled image sits inside the preview. Example: a
            // 1000×500 source in a 400×400 box scales by min(0.4, 0.8) = 0.4, renders at 400×200,
            // and is offset 0 horizontally and 100 vertically. The canvas covers the whole box and
            // receives that rectangle. Nothing happens before a source is set or before layout
            // gives a width.
            if (Img_MultiObjPreview.Source == null || Img_MultiObjPreview.ActualWidth <= 0)
            {
                return;
            }

            double imageWidth = Img_MultiObjPreview.Source.Width;
            double imageHeight = Img_MultiObjPreview.Source.Height;
            double displayWidth = Img_MultiObjPreview.ActualWidth;
            double displayHeight = Img_MultiObjPreview.ActualHeight;

            double scaleX = displayWidth / imageWidth;
            double scaleY = displayHeight / imageHeight;
            double scale = Math.Min(scaleX, scaleY);

            double renderWidth = imageWidth * scale;
            double renderHeight = imageHeight * scale;

            double offsetX = (displayWidth - renderWidth) / 2;
            double offsetY = (displayHeight - renderHeight) / 2;

            MultiObjBoxCanvas.Width = displayWidth;
            MultiObjBoxCanvas.Height = displayHeight;
            MultiObjBoxCanvas.SetImageRenderRect(offsetX, offsetY, renderWidth, renderHeight);
        }

        private void OnMultiObjBoxCountChanged(int count)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until the
            // counter text is set, so the count is shown even if the canvas raises the event from
            // another thread.
            Dispatcher.Invoke(() =>
            {
                TB_BoxCount.Text = string.Format("{0}/{1}", count, 6);
            });
        }
    }
}
