/*
 * Lets the user pick a 3D generation mode, give it one image (up to four for the multi-view mode,
 * plus drawn boxes for the multi-object mode), run a job through the shared task coordinator, and
 * then view, drag, copy or export the resulting model. InitializeWorkspace captures the services
 * and hooks the events, and SelectMode restores the per-account draft and any active job for the
 * mode. Every input or job change updates the fields and then calls UpdatePresentation, which
 * recomputes panel visibility, run cost, status text and the viewer. One Chromium browser is
 * created lazily in idle time and moved between the example host and the result host. Model loads
 * carry a cancellation source and are checked against the current browser and path, so loads that
 * have been superseded are dropped. StopWorkspace unhooks the events and disposes the browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Native 3D request surfaces backed by explicit mode descriptors and the shared task infrastructure.
    /// </summary>
    public partial class ThreeDNativeWorkspace : UserControl
    {
        /// <summary>
        /// Ordinal mode id that drives runner lookup, draft storage and cost. InitializeWorkspace
        /// reselects whatever this holds, so the last chosen mode survives a stop and restart.
        /// </summary>
        private string selectedModeId = "trellis_single";
        /// <summary>
        /// The single input image. In multi-view mode it mirrors the first usable slot, so the
        /// preview, the thumbnail and the snapshot's image size still have one image to use.
        /// </summary>
        private string selectedImagePath = string.Empty;
        /// <summary>
        /// Slot paths for the four multi-view inputs. The next two arrays are index-aligned with
        /// it.
        /// </summary>
        private readonly string[] trellisMultiImagePaths = new string[4];
        /// <summary>
        /// Decoded image per slot. It is reused only while the matching entry in
        /// trellisMultiImageSourcePaths equals the slot path.
        /// </summary>
        private readonly ImageSource[] trellisMultiImageSources = new ImageSource[4];
        /// <summary>
        /// Path each cached slot image was decoded from. It is empty when the slot has no image or
        /// the decode returned null.
        /// </summary>
        private readonly string[] trellisMultiImageSourcePaths = new string[4];
        private ThreeDTaskCoordinator taskCoordinator;
        private TrellisSingleRunner trellisRunner;
        private HunyuanTurboRunner hunyuanTurboRunner;
        private SamBodyRunner samBodyRunner;
        private TrellisMultiRunner trellisMultiRunner;
        private MultiObjectsRunner multiObjectsRunner;
        private ThreeDWorkspaceStore workspaceStore;
        private bool initialized;
        /// <summary>
        /// True when the Input tab is the chosen face. UpdatePresentation shows the input panels
        /// only when input also exists.
        /// </summary>
        private bool showingInputFace;
        /// <summary>
        /// Incremented before each run and passed into the run context, so each context gets a
        /// higher number than the one before.
        /// </summary>
        private int observationVersion;
        /// <summary>
        /// Viewer description of the current result, which is either a single model or a
        /// multi-object assembly. It is cleared whenever the input or the mode changes.
        /// </summary>
        private ThreeDViewerPayload resultViewerPayload;
        /// <summary>
        /// Key of the job this view follows. While it is set, input edits leave displayState alone
        /// and Run stays disabled. Success, failure, a mode switch or opening a history item clears
        /// it.
        /// </summary>
        private ThreeDJobKey? activeJobKey;
        private NativeDisplayState displayState = NativeDisplayState.Example;
        /// <summary>
        /// The one browser shared by the example and result surfaces. It is null until
        /// CreateSharedViewer runs and again after DisposeSharedViewer.
        /// </summary>
        private CefSharp.Wpf.ChromiumWebBrowser sharedViewerBrowser;
        /// <summary>
        /// True while a CreateSharedViewer call is queued. It keeps repeated presentation updates
        /// from queuing several creations.
        /// </summary>
        private bool sharedViewerCreationScheduled;
        /// <summary>
        /// Set only after the main frame's FrameLoadEnd. Model loads and OBJ export wait for it.
        /// </summary>
        private bool sharedViewerPageReady;
        /// <summary>
        /// Model last loaded successfully into the page. Together with the loading path below, it
        /// stops the same model from being loaded twice.
        /// </summary>
        private string sharedViewerModelPath = string.Empty;
        /// <summary>
        /// Model whose load is currently in flight. It is empty when nothing is loading.
        /// </summary>
        private string sharedViewerLoadingModelPath = string.Empty;
        /// <summary>
        /// Chooses which host holds the browser and which loading label is updated: the result host
        /// when true, the example host when false.
        /// </summary>
        private bool sharedViewerShowingResult;
        /// <summary>
        /// Set once the user clicks the example cover. Later mode switches then open the
        /// interactive example instead of the static cover.
        /// </summary>
        private bool interactiveExampleRequested;
        /// <summary>
        /// Token source of the in-flight model load. A new load or a dispose cancels it.
        /// </summary>
        private CancellationTokenSource sharedViewerModelLoadCancellation;
        private string resultModelPath = string.Empty;
        private string resultPreviewPath = string.Empty;
        private string lastError = string.Empty;
        private ImageSource selectedImageSource;
        private string selectedImageSourcePath = string.Empty;
        /// <summary>
        /// Whether box drawing is on. SetMultiObjectDrawMode forces it off unless the mode is
        /// multi-object, input exists and fewer than 6 boxes are drawn.
        /// </summary>
        private bool isMultiObjectDrawMode;
        /// <summary>
        /// Image the current boxes were drawn on. When the input image changes, the canvas is
        /// cleared so boxes never carry over to a different picture.
        /// </summary>
        private string multiObjectBoxImagePath = string.Empty;
        /// <summary>
        /// Raised while boxes are replaced or cleared in code. The BoxesChanged handler then still
        /// updates the count but skips saving the draft and recomputing the run state.
        /// </summary>
        private bool suppressMultiObjectBoxesChanged;
        /// <summary>
        /// Mouse-down position on a drag handle. Null when no drag is pending.
        /// </summary>
        private Point? resultDragStartPoint;
        private UIElement resultDragSource;
        /// <summary>
        /// Bumped by every clip-refresh request. A queued refresh runs only if its captured value
        /// is still current.
        /// </summary>
        private int nativeContentClipRefreshVersion;

        public ThreeDNativeWorkspace()
        {
            // The box canvas event and the visibility event are hooked once per instance. They are
            // never unhooked, unlike the coordinator and language events.
            InitializeComponent();
            MultiObjectBoxCanvas.BoxesChanged += MultiObjectBoxCanvas_BoxesChanged;
            IsVisibleChanged += ThreeDNativeWorkspace_IsVisibleChanged;
            // Runs before any services are bound: all runners are null and the state is Example,
            // so the Run button starts disabled and the face tabs start hidden.
            UpdatePresentation();
        }

        public event EventHandler MenuRequested;
        internal event EventHandler<ThreeDModeSelectionRequestedEventArgs> ModeSelectionRequested;

        /// <summary>
        /// Accepts only the native outer-card border's actual outer edge.
        /// </summary>
        private void NativeContentCard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var contentCard = sender as Border;
            // Guards against a size change that arrives before the inner surface element is
            // available.
            if (contentCard == null || NativeContentSurface == null)
            {
                return;
            }

            UpdateNativeContentClip(contentCard, e.NewSize);
        }

        private void UpdateNativeContentClip(Border border, Size outerSize)
        {
            // Only the inner surface is clipped; the card itself is left unclipped.
            border.Clip = null;

            // The thicker edge of each axis is subtracted from the outer corner radius, so the
            // inner curve sits inside the border stroke.
            double horizontalEdge = Math.Max(border.BorderThickness.Left, border.BorderThickness.Right);
            double verticalEdge = Math.Max(border.BorderThickness.Top, border.BorderThickness.Bottom);
            // Inner size is the outer size minus both border thicknesses on that axis. For
            // example, a 300×200 card with 1-pixel borders gives a 298×198 clip, never below zero.
            double width = Math.Max(0, outerSize.Width - border.BorderThickness.Left - border.BorderThickness.Right);
            double height = Math.Max(0, outerSize.Height - border.BorderThickness.Top - border.BorderThickness.Bottom);
            // A zero-size clip would hide the whole surface, so the clip is removed instead.
            if (width <= 0 || height <= 0)
            {
                NativeContentSurface.Clip = null;
                return;
            }

            // Only the top-left corner radius is used, for every corner. With radius 12 and
            // 1-pixel borders, the inner radius is 11 on both axes.
            NativeContentSurface.Clip = new RectangleGeometry
            {
                Rect = new Rect(0, 0, width, height),
                RadiusX = Math.Max(0, border.CornerRadius.TopLeft - horizontalEdge),
                RadiusY = Math.Max(0, border.CornerRadius.TopLeft - verticalEdge)
            };
        }

        private void ThreeDNativeWorkspace_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible queues a refresh. Hiding leaves the current clip in place.
            if (IsVisible)
            {
                ScheduleNativeContentClipRefresh();
            }
        }

        private void ScheduleNativeContentClipRefresh()
        {
            // The counter is bumped even when the refresh exits early, so any refresh already
            // queued becomes stale and does nothing.
            int refreshVersion = Interlocked.Increment(ref nativeContentClipRefreshVersion);
            if (!IsLoaded || !IsVisible)
            {
                return;
            }

            // The visual tree may settle after the current layout pass. Refresh once after Loaded,
            // then once in idle time; stale requests are discarded.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!CanRefreshNativeContentClip(refreshVersion))
                {
                    return;
                }

                RefreshNativeContentClipCore();
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    if (CanRefreshNativeContentClip(refreshVersion))
                    {
                        RefreshNativeContentClipCore();
                    }
                }));
            }));
        }

        private bool CanRefreshNativeContentClip(int refreshVersion)
        {
            // CompareExchange with 0 and 0 is an atomic read of the counter. A mismatch means a
            // newer request has superseded this one.
            return refreshVersion == Interlocked.CompareExchange(ref nativeContentClipRefreshVersion, 0, 0)
                && IsLoaded
                && IsVisible
                && NativeContentCard != null
                && NativeContentSurface != null;
        }

        private void RefreshNativeContentClipCore()
        {
            // Invalidating both elements and then calling UpdateLayout synchronously makes
            // ActualWidth and ActualHeight current before the clip is computed from them.
            NativeContentCard.InvalidateMeasure();
            NativeContentCard.InvalidateArrange();
            NativeContentSurface.InvalidateMeasure();
            NativeContentSurface.InvalidateArrange();
            NativeContentCard.UpdateLayout();
            UpdateNativeContentClip(
                NativeContentCard,
                new Size(NativeContentCard.ActualWidth, NativeContentCard.ActualHeight));
            NativeContentSurface.InvalidateVisual();
        }

        internal void InitializeWorkspace()
        {
            // Services and event subscriptions are taken only once per start. StopWorkspace resets
            // the flag, so a later call subscribes again.
            if (!initialized)
            {
                taskCoordinator = ThreeDTaskServices.Coordinator;
                trellisRunner = ThreeDTaskServices.TrellisSingle.Runner;
                hunyuanTurboRunner = ThreeDTaskServices.HunyuanTurbo.Runner;
                samBodyRunner = ThreeDTaskServices.SamBody.Runner;
                trellisMultiRunner = ThreeDTaskServices.TrellisMulti.Runner;
                multiObjectsRunner = ThreeDTaskServices.MultiObjects.Runner;
                workspaceStore = ThreeDTaskServices.WorkspaceStore;
                taskCoordinator.JobChanged += TaskCoordinator_JobChanged;
                LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
                initialized = true;
            }

            // Runs on every call, because the signed-in account may have changed since the last
            // activation.
            BindCurrentAccount();
            // Reselecting the current mode keeps its result and reloads its draft and its active
            // job for the bound account.
            SelectMode(selectedModeId);
        }

        internal void SelectMode(string modeId)
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(modeId);
            // Unknown or non-selectable ids leave every field untouched.
            if (descriptor == null || !descriptor.Selectable)
            {
                return;
            }

            bool modeChanged = !string.Equals(selectedModeId, descriptor.ModeId, StringComparison.Ordinal);
            selectedModeId = descriptor.ModeId;
            // Only a real switch clears the result, the error and the followed job. Selecting the
            // same mode again keeps them.
            if (modeChanged)
            {
                // A mode switch drops the previous mode's result.
                activeJobKey = null;
                resultModelPath = string.Empty;
                resultViewerPayload = null;
                resultPreviewPath = string.Empty;
                lastError = string.Empty;
                showingInputFace = false;
                sharedViewerShowingResult = false;
            }
            BindCurrentAccount();
            // Replaces the current input with the stored draft of the new mode, or with nothing.
            // The returned snapshot carries the draft boxes.
            var restoredDraft = RestoreDraft();
            // Runs before RestoreMultiObjectBoxes. It clears the canvas when the image changes,
            // and the restore then writes the draft's boxes, so restored boxes are not wiped.
            SynchronizeMultiObjectBoxSource();
            RestoreMultiObjectBoxes(restoredDraft);
            // May set activeJobKey and, through ApplyJob, a Generating, Finalizing, ResultReady or
            // Failed state.
            BindActiveJob();

            // With no followed job, an existing result file wins, then input, then the example.
            if (!activeJobKey.HasValue)
            {
                if (File.Exists(resultModelPath))
                {
                    displayState = NativeDisplayState.ResultReady;
                    showingInputFace = false;
                }
                else
                {
                    displayState = HasInput ? NativeDisplayState.InputReady : NativeDisplayState.Example;
                    showingInputFace = HasInput;
                }
            }

            if (modeChanged)
            {
                // On a switch, the live viewer shows the example only with no input, and only when
                // the user asked for it or the mode's example asset differs from the default
                // mode's.
                if (displayState == NativeDisplayState.Example
                    && !HasInput
                    && (interactiveExampleRequested || SelectedExampleRequiresInteractiveViewer()))
                {
                    ShowInteractiveExample();
                }
                else
                {
                    RestoreExampleCover();
                }
            }

            UpdatePresentation();
        }

        internal void OpenHistory(HistoryModelItem item)
        {
            if (item == null)
            {
                return;
            }

            // History items whose model type maps to no mode are ignored.
            var descriptor = ThreeDModeRegistry.FindByHistoryModelType(item.ModelType);
            if (descriptor == null)
            {
                return;
            }

            SelectMode(descriptor.ModeId);
            // Stops when SelectMode rejected the mode or its runner is null.
            if (!IsNativeModeAvailable)
            {
                return;
            }

            // The view stops following any job of this mode and shows the history item instead.
            activeJobKey = null;
            resultModelPath = item.FilePath ?? string.Empty;
            ThreeDViewerPayload manifestPayload;
            // A multi-object assembly manifest for this path is preferred. Otherwise an existing
            // file becomes a single-model payload, and a missing file leaves the payload null.
            resultViewerPayload = ThreeDAssemblyManifestStore.TryLoad(resultModelPath, out manifestPayload)
                ? manifestPayload
                : File.Exists(resultModelPath)
                    ? ThreeDViewerPayload.Single(resultModelPath)
                    : null;
            resultPreviewPath = item.PreviewImagePath ?? string.Empty;
            // ResultReady is set even if the file is gone. UpdatePresentation then hides the
            // result viewer and toolbar, because both check File.Exists.
            displayState = NativeDisplayState.ResultReady;
            showingInputFace = false;
            UpdatePresentation();
        }

        internal void ActivateWorkspace()
        {
            Focus();
            BindActiveJob();
            // The interactive example is opened only when no browser exists yet. Otherwise the
            // existing browser is reattached to whichever host is now visible.
            if (sharedViewerBrowser == null
                && displayState == NativeDisplayState.Example
                && !HasInput
                && (interactiveExampleRequested || SelectedExampleRequiresInteractiveViewer()))
            {
                ShowInteractiveExample();
            }
            else
            {
                EnsureSharedViewerForPresentation();
            }
            UpdateSharedViewerRendering();
            ScheduleNativeContentClipRefresh();
        }

        internal void DeactivateWorkspace()
        {
            // Rendering is paused but the browser and its loaded model are kept, so activating
            // again only resumes it.
            ThreeJsHelper.PauseBrowserRendering(sharedViewerBrowser);
        }

        internal void StopWorkspace()
        {
            if (initialized)
            {
                // Unhooks the two static or shared events so a stopped control no longer receives
                // job or language callbacks.
                taskCoordinator.JobChanged -= TaskCoordinator_JobChanged;
                LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
            }

            DisposeSharedViewer();
            // Cleared after disposal, so a FrameLoadEnd that is still queued sees the flag and
            // does nothing.
            initialized = false;
        }

        private bool IsNativeModeAvailable
        {
            // True only for the five mode ids mapped below whose runner is non-null. Before
            // InitializeWorkspace it is always false.
            get { return GetSelectedModeRunner() != null; }
        }

        private bool HasInput
        {
            // File existence is checked on every read, so an input file deleted from disk makes
            // the input disappear at the next update.
            get { return IsTrellisMultiMode ? trellisMultiImagePaths.Any(IsUsableImagePath) : IsUsableImagePath(selectedImagePath); }
        }

        private bool IsTrellisMultiMode
        {
            get { return string.Equals(selectedModeId, "trellis_multi", StringComparison.Ordinal); }
        }

        private bool IsMultiObjectMode
        {
            get { return string.Equals(selectedModeId, "multi_objects", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Unknown ids return null, which disables Run, hides the face tabs and sets the
        /// unavailable tooltip.
        /// </summary>
        private IThreeDModeRunner GetSelectedModeRunner()
        {
            if (string.Equals(selectedModeId, "trellis_single", StringComparison.Ordinal))
            {
                return trellisRunner;
            }

            if (string.Equals(selectedModeId, "hunyuan_turbo", StringComparison.Ordinal))
            {
                return hunyuanTurboRunner;
            }

            if (string.Equals(selectedModeId, "sam_body", StringComparison.Ordinal))
            {
                return samBodyRunner;
            }

            if (string.Equals(selectedModeId, "trellis_multi", StringComparison.Ordinal))
            {
                return trellisMultiRunner;
            }

            if (string.Equals(selectedModeId, "multi_objects", StringComparison.Ordinal))
            {
                return multiObjectsRunner;
            }

            return null;
        }

        private static bool IsUsableImagePath(string path)
        {
            // Needs both a non-blank path and an existing file.
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>
        /// Binds the workspace store to the current account when the account has changed.
        /// </summary>
        private void BindCurrentAccount()
        {
            try
            {
                string accountId = ThreeDAccountIdentity.GetCurrentAccountId();
                // The store is rebound only when the account id differs. The selected mode is
                // passed along with the new account.
                if (!string.Equals(workspaceStore.CurrentAccountId, accountId, StringComparison.Ordinal))
                {
                    workspaceStore.BindAccount(accountId, selectedModeId);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the store keeps its previous account binding.
                Trace.WriteLine("Unable to bind native 3D workspace account: " + ex.Message);
            }
        }

        private ThreeDInputSnapshot RestoreDraft()
        {
            // Clears all input first, so a mode without a usable draft starts empty rather than
            // inheriting the previous mode's images.
            selectedImagePath = string.Empty;
            ClearSelectedImageSource();
            ClearTrellisMultiInputState();
            if (workspaceStore == null)
            {
                return null;
            }

            ThreeDModeDraft draft;
            if (workspaceStore.TryGetDraft(selectedModeId, out draft) && draft.InputSnapshot != null)
            {
                if (IsTrellisMultiMode)
                {
                    // Unusable paths are dropped and the rest are packed into the first slots. A
                    // draft of [a, missing, c] becomes slots a, c, empty, empty; at most four are
                    // kept.
                    string[] restoredPaths = draft.InputSnapshot.ImagePaths
                        .Where(IsUsableImagePath)
                        .Take(trellisMultiImagePaths.Length)
                        .ToArray();
                    for (int index = 0; index < restoredPaths.Length; index++)
                    {
                        trellisMultiImagePaths[index] = restoredPaths[index];
                    }
                    selectedImagePath = restoredPaths.FirstOrDefault() ?? string.Empty;
                    // Returns the snapshot only when at least one image survived; otherwise there
                    // are no boxes to restore.
                    return restoredPaths.Length > 0 ? draft.InputSnapshot : null;
                }

                // Single-image modes restore only when the primary image still exists.
                if (IsUsableImagePath(draft.InputSnapshot.PrimaryImagePath))
                {
                    selectedImagePath = draft.InputSnapshot.PrimaryImagePath;
                    return draft.InputSnapshot;
                }
            }

            return null;
        }

        private void SaveDraft()
        {
            try
            {
                BindCurrentAccount();
                // Saving with no input clears the stored draft, so clearing the input also erases
                // the draft for this mode and account.
                if (HasInput)
                {
                    // The same snapshot used for cost is stored, including boxes and image size,
                    // and is stamped with the current UTC time.
                    workspaceStore.SaveDraft(selectedModeId, CreateCostInputSnapshot(), DateTimeOffset.UtcNow);
                }
                else
                {
                    workspaceStore.ClearDraft(selectedModeId);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to save native 3D draft: " + ex.Message);
            }
        }

        private void BindActiveJob()
        {
            // Reset first, so a mode with no active job ends up following nothing.
            activeJobKey = null;
            if (!IsNativeModeAvailable || taskCoordinator == null)
            {
                return;
            }

            try
            {
                string accountId = ThreeDAccountIdentity.GetCurrentAccountId();
                // Takes the last active job of this mode for the current account, in the order the
                // coordinator returns them.
                ThreeDJobState job = taskCoordinator.GetJobsForAccount(accountId)
                    .LastOrDefault(candidate => candidate.IsActive
                        && string.Equals(candidate.ModeId, selectedModeId, StringComparison.Ordinal));
                if (job == null)
                {
                    return;
                }

                activeJobKey = job.Key;
                showingInputFace = false;
                // Applied at once so a job that is already running shows its status without
                // waiting for the next change event.
                ApplyJob(job);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to bind native 3D job: " + ex.Message);
            }
        }

        private void TaskCoordinator_JobChanged(object sender, EventArgs e)
        {
            ThreeDJobState job;
            // Only the followed job matters. A missing key or an unknown job ends the handler.
            if (!activeJobKey.HasValue
                || !taskCoordinator.TryGet(activeJobKey.Value, out job))
            {
                return;
            }

            string currentAccountId;
            try
            {
                currentAccountId = ThreeDAccountIdentity.GetCurrentAccountId();
            }
            catch
            {
                return;
            }
            // Jobs from another account are ignored, as are cases where the current account cannot
            // be read.
            if (!string.Equals(job.AccountId, currentAccountId, StringComparison.Ordinal))
            {
                return;
            }

            // The captured job is applied on the dispatcher. ApplyJob checks the key again there,
            // so a job that stopped being followed meanwhile is dropped.
            Dispatcher.BeginInvoke(new Action(() => ApplyJob(job)));
        }

        private void ApplyJob(ThreeDJobState job)
        {
            // Ignores jobs other than the followed one, including a late update that arrives after
            // the key was cleared.
            if (job == null || !activeJobKey.HasValue || !activeJobKey.Value.Equals(job.Key))
            {
                return;
            }

            switch (job.Status)
            {
                case ThreeDJobStatus.Created:
                case ThreeDJobStatus.Submitting:
                case ThreeDJobStatus.Pending:
                case ThreeDJobStatus.Processing:
                    displayState = NativeDisplayState.Generating;
                    break;
                case ThreeDJobStatus.Finalizing:
                    displayState = NativeDisplayState.Finalizing;
                    break;
                // On success, the model path comes from the payload: the combined fallback for
                // assemblies, the primary model otherwise. Clearing the key re-enables Run.
                case ThreeDJobStatus.Succeeded:
                    displayState = NativeDisplayState.ResultReady;
                    if (job.Result != null)
                    {
                        resultViewerPayload = job.Result.ViewerPayload;
                        resultModelPath = ResolvePayloadModelPath(resultViewerPayload);
                        resultPreviewPath = job.Result.PreviewImagePath ?? string.Empty;
                    }
                    activeJobKey = null;
                    break;
                // Failures and timeouts store a localized message and stop following the job.
                case ThreeDJobStatus.Failed:
                case ThreeDJobStatus.TimedOut:
                    displayState = NativeDisplayState.Failed;
                    lastError = BuildJobError(job);
                    activeJobKey = null;
                    break;
            }

            // Every applied update switches to the result face. A status the switch does not list
            // leaves displayState unchanged.
            showingInputFace = false;
            UpdatePresentation(job);
        }

        private static string BuildJobError(ThreeDJobState job)
        {
            // Maps known error codes to localized text. Submission failures append the job's
            // detail after a space. The generic case appends the detail, or an unknown-error text
            // when the detail is blank.
            if (job.ErrorCode == "query_timed_out")
            {
                return LanguageManager.GetString("ThreeD_Trellis_Timeout");
            }

            if (job.ErrorCode == "submission_failed")
            {
                return LanguageManager.GetString("ThreeD_Trellis_SubmitFailed") + " " + job.Error;
            }

            if (job.ErrorCode == "finalization_failed")
            {
                return LanguageManager.GetString("ThreeD_Trellis_DownloadFailed") + job.Error;
            }

            return LanguageManager.GetString("ThreeD_Trellis_GenFailed") +
                   (string.IsNullOrWhiteSpace(job.Error) ? LanguageManager.GetString("ThreeD_Trellis_UnknownError") : job.Error);
        }

        private void SetInput(string imagePath)
        {
            // Paths that do not exist are ignored, and the current input is kept.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                return;
            }

            if (IsTrellisMultiMode)
            {
                // Fills the first empty slot. When all four are full, the new image replaces the
                // fourth slot.
                int emptyIndex = Array.FindIndex(trellisMultiImagePaths, path => !IsUsableImagePath(path));
                SetTrellisMultiInput(emptyIndex < 0 ? trellisMultiImagePaths.Length - 1 : emptyIndex, imagePath);
                return;
            }

            selectedImagePath = imagePath;
            ClearSelectedImageSource();
            // A new image clears existing boxes because the path changes. For multi-object mode,
            // drawing is then switched on right away.
            SynchronizeMultiObjectBoxSource();
            if (IsMultiObjectMode)
            {
                SetMultiObjectDrawMode(true);
            }
            // New input invalidates the old result and error. displayState moves to InputReady
            // only when no job is being followed.
            resultModelPath = string.Empty;
            resultViewerPayload = null;
            resultPreviewPath = string.Empty;
            lastError = string.Empty;
            if (!activeJobKey.HasValue)
            {
                displayState = NativeDisplayState.InputReady;
            }
            showingInputFace = true;
            SaveDraft();
            UpdatePresentation();
        }

        private ThreeDInputSnapshot CreateCostInputSnapshot()
        {
            // Builds the snapshot used for cost, validation, draft saving and the run itself.
            // Multi-view sends only the usable slots; the other modes send the one selected path.
            string[] imagePaths = IsTrellisMultiMode
                ? trellisMultiImagePaths.Where(IsUsableImagePath).ToArray()
                : new[] { selectedImagePath };
            IEnumerable<ThreeDBoxSnapshot> boundingBoxes = null;
            if (IsMultiObjectMode)
            {
                // Boxes are normalized to their top-left corner and positive size. A box dragged
                // from (50,80) to (10,20) becomes X 10, Y 20, width 40, height 60.
                boundingBoxes = MultiObjectBoxCanvas.GetBoxes()
                    .Select(box => new ThreeDBoxSnapshot(
                        Math.Min(box.X1, box.X2),
                        Math.Min(box.Y1, box.Y2),
                        Math.Abs(box.X2 - box.X1),
                        Math.Abs(box.Y2 - box.Y1),
                        box.ObjectId.ToString()))
                    .ToArray();
            }
            // Also decodes and caches the selected image. In multi-view mode this is the first
            // usable slot.
            ImageSource imageSource = EnsureSelectedImageSource();
            BitmapSource bitmapSource = imageSource as BitmapSource;
            // Bitmaps report pixel width; other image sources use their rounded width. The result
            // is at least 1, or null when there is no image.
            int? sourceImageWidth = imageSource == null
                ? (int?)null
                : Math.Max(1, bitmapSource == null
                    ? (int)Math.Round(imageSource.Width)
                    : bitmapSource.PixelWidth);
            int? sourceImageHeight = imageSource == null
                ? (int?)null
                : Math.Max(1, bitmapSource == null
                    ? (int)Math.Round(imageSource.Height)
                    : bitmapSource.PixelHeight);
            return new ThreeDInputSnapshot(
                imagePaths,
                boundingBoxes,
                null,
                sourceImageWidth,
                sourceImageHeight);
        }

        private void UpdatePresentation(ThreeDJobState job = null)
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(selectedModeId);
            // Falls back to the mode id when the localized name is blank or lookup returns the key
            // itself.
            string currentModeName = descriptor == null
                ? selectedModeId
                : LanguageManager.GetString(descriptor.DisplayNameKey);
            if (descriptor != null && (string.IsNullOrWhiteSpace(currentModeName) || string.Equals(currentModeName, descriptor.DisplayNameKey, StringComparison.Ordinal)))
            {
                currentModeName = descriptor.ModeId;
            }
            CurrentModeText.Text = currentModeName;
            // Computed before the panels, so the Run label and enablement follow the same state
            // this update shows.
            UpdateRunState(descriptor);

            // The input face counts only while input exists. After the input is cleared, the view
            // falls to the example or status panels.
            bool inputActive = showingInputFace && HasInput;
            MultiObjectBoxCanvas.DrawingHintText = LanguageManager.GetString(
                "ThreeD_MultiObj_DrawPointerHint");
            // The example panel shows only in the Example state with the input face inactive.
            ExamplePanel.Visibility = displayState == NativeDisplayState.Example && !inputActive ? Visibility.Visible : Visibility.Collapsed;
            bool trellisMultiInputActive = inputActive && IsTrellisMultiMode;
            TrellisMultiInputPanel.Visibility = trellisMultiInputActive ? Visibility.Visible : Visibility.Collapsed;
            InputPanel.Visibility = inputActive && !trellisMultiInputActive ? Visibility.Visible : Visibility.Collapsed;
            bool multiObjectInputActive = inputActive && IsMultiObjectMode;
            MultiObjectBoxCanvas.Visibility = multiObjectInputActive ? Visibility.Visible : Visibility.Collapsed;
            MultiObjectToolbar.Visibility = multiObjectInputActive ? Visibility.Visible : Visibility.Collapsed;
            // The output toolbar and the result viewer both require a ResultReady state and an
            // existing model file.
            bool outputActive = !inputActive && displayState == NativeDisplayState.ResultReady && File.Exists(resultModelPath);
            OutputToolbar.Visibility = outputActive ? Visibility.Visible : Visibility.Collapsed;
            // The status panel appears whenever none of the example, single-input or multi-view
            // input panels is showing. It also holds the result viewer host.
            StatusPanel.Visibility = ExamplePanel.Visibility == Visibility.Collapsed && InputPanel.Visibility == Visibility.Collapsed && TrellisMultiInputPanel.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            bool resultVisible = !inputActive && displayState == NativeDisplayState.ResultReady && File.Exists(resultModelPath);
            // Recorded here so that the viewer code that runs after this picks the result host
            // instead of the example host.
            sharedViewerShowingResult = resultVisible;
            ResultViewerHost.Visibility = resultVisible ? Visibility.Visible : Visibility.Collapsed;
            ResultDragHandles.Visibility = outputActive && resultVisible ? Visibility.Visible : Visibility.Collapsed;
            StatusContentPanel.Visibility = resultVisible ? Visibility.Collapsed : Visibility.Visible;
            // The face tabs need an available runner and something to switch between: input, a
            // result, or a followed job.
            FaceTabs.Visibility = IsNativeModeAvailable && (HasInput || displayState == NativeDisplayState.ResultReady || activeJobKey.HasValue) ?
                Visibility.Visible : Visibility.Collapsed;

            UpdateTabAppearance(inputActive);
            if (HasInput)
            {
                // Assigned on every update; the decode is reused from the cache while the path is
                // unchanged.
                InputPreview.Source = EnsureSelectedImageSource();
                RefreshTrellisMultiInputPresentation();
                ComposerThumbnail.Source = InputPreview.Source;
                ComposerThumbnailBorder.Visibility = Visibility.Visible;
                // The prompt text is offset while the thumbnail is shown and returns to zero
                // offset when it is hidden.
                PromptUnavailableText.Margin = new Thickness(80, 3, 0, 0);
                if (multiObjectInputActive)
                {
                    // Queued at Loaded priority so the preview has been laid out before the box
                    // canvas is sized to the image.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateMultiObjectCanvasRect));
                }
            }
            else
            {
                InputPreview.Source = null;
                ComposerThumbnail.Source = null;
                ComposerThumbnailBorder.Visibility = Visibility.Collapsed;
                PromptUnavailableText.Margin = new Thickness(0, 3, 0, 0);
            }

            RefreshStatus(job);
            // Runs after all the visibilities are set, because the surface-visible check reads
            // them to decide whether to create, reattach or skip the browser.
            EnsureSharedViewerForPresentation();
            UpdateSharedViewerRendering();
            // The layout may have changed, so the content clip is refreshed again.
            ScheduleNativeContentClipRefresh();
        }

        private void UpdateRunState(ThreeDModeDescriptor descriptor = null)
        {
            if (descriptor == null)
            {
                descriptor = ThreeDModeRegistry.FindByModeId(selectedModeId);
            }
            int cost = 0;
            ThreeDInputSnapshot currentInput = null;
            if (descriptor != null)
            {
                // Without input, cost comes from the mode's provider with an empty input state.
                // With input, it is calculated from the full snapshot, including boxes.
                currentInput = HasInput ? CreateCostInputSnapshot() : null;
                cost = currentInput == null
                    ? descriptor.CostProvider(new ThreeDInputState())
                    : descriptor.CalculateCost(currentInput);
            }
            // English shows "Run"; every other language uses the other fixed prefix. A cost of 5
            // becomes "Run -5".
            string runPrefix = LanguageManager.CurrentLanguage == "en-US" ? "Run" : "运行";
            RunButtonText.Text = runPrefix + " -" + cost;
            bool workActive = displayState == NativeDisplayState.Generating || displayState == NativeDisplayState.Finalizing;
            bool inputValid = descriptor != null && currentInput != null && descriptor.ValidateInput(currentInput).IsValid;
            // Run needs a runner, input that passes the mode's validation, no work in progress and
            // no followed job.
            RunButton.IsEnabled = IsNativeModeAvailable && inputValid && !workActive && !activeJobKey.HasValue;
            // The tooltip explains the first blocking reason in priority order: unavailable mode,
            // fewer than two multi-view images, then no boxes drawn in multi-object mode.
            if (!IsNativeModeAvailable)
            {
                RunButton.ToolTip = LanguageManager.GetString("ThreeD_Native_ModeUnavailableHint");
            }
            else if (IsTrellisMultiMode && currentInput != null && currentInput.ValidImageCount < 2)
            {
                RunButton.ToolTip = LanguageManager.GetString("ThreeD_MultiViewHint");
            }
            else if (IsMultiObjectMode && HasInput && MultiObjectBoxCanvas.GetBoxCount() == 0)
            {
                RunButton.ToolTip = LanguageManager.GetString("ThreeD_Multi_NeedSelectBox");
            }
            else
            {
                RunButton.ToolTip = null;
            }
        }

        private void RefreshStatus(ThreeDJobState job)
        {
            // Progress, thumbnail and backdrop are reset on every call, and each state branch
            // turns on only what it needs.
            GenerationProgressBar.Visibility = Visibility.Collapsed;
            ResultThumbnailBorder.Visibility = Visibility.Collapsed;
            ResultThumbnail.Source = null;
            // The input image is shown behind the status only while work is in progress and input
            // still exists.
            bool workActive = HasInput
                && (displayState == NativeDisplayState.Generating
                    || displayState == NativeDisplayState.Finalizing);
            StatusInputBackdrop.Visibility = workActive ? Visibility.Visible : Visibility.Collapsed;
            StatusInputBackdropMask.Visibility = StatusInputBackdrop.Visibility;

            if (displayState == NativeDisplayState.Unavailable)
            {
                StatusTitle.Text = LanguageManager.GetString("ThreeD_Native_ModeUnavailableTitle");
                StatusDetail.Text = LanguageManager.GetString("ThreeD_Native_ModeUnavailableHint");
                return;
            }

            switch (displayState)
            {
                case NativeDisplayState.Generating:
                    GenerationProgressBar.Visibility = Visibility.Visible;
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Shell_StateGenerating");
                    // Pending and processing updates include the elapsed seconds and, when the
                    // position is above zero, the queue position. Earlier statuses show the
                    // submitting text.
                    if (job != null && (job.Status == ThreeDJobStatus.Pending || job.Status == ThreeDJobStatus.Processing))
                    {
                        string stateText = job.Status == ThreeDJobStatus.Pending ? LanguageManager.GetString("ThreeD_Trellis_StatusPending") : LanguageManager.GetString("ThreeD_Trellis_StatusProcessing");
                        string queueText = job.QueuePosition > 0 ? string.Format(LanguageManager.GetString("ThreeD_Trellis_QueuePos"), job.QueuePosition) : string.Empty;
                        StatusDetail.Text = string.Format(
                            LanguageManager.GetString("ThreeD_Trellis_WaitingMsg"),
                            stateText,
                            job.ElapsedSeconds,
                            queueText);
                    }
                    else
                    {
                        StatusDetail.Text = LanguageManager.GetString("ThreeD_Trellis_Submitting");
                    }
                    break;
                case NativeDisplayState.Finalizing:
                    GenerationProgressBar.Visibility = Visibility.Visible;
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Trellis_GenDone");
                    StatusDetail.Text = LanguageManager.GetString("ThreeD_Native_FinalizingHint");
                    break;
                case NativeDisplayState.ResultReady:
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Native_ResultReadyTitle");
                    // The model's file name is added on a new line when the file exists. A preview
                    // image, if present, fills the thumbnail.
                    StatusDetail.Text = LanguageManager.GetString("ThreeD_Native_ResultReadyHint") +
                                        (File.Exists(resultModelPath) ? Environment.NewLine + Path.GetFileName(resultModelPath) : string.Empty);
                    if (File.Exists(resultPreviewPath))
                    {
                        ResultThumbnail.Source = ImageUtils.getImageSource(resultPreviewPath);
                        ResultThumbnailBorder.Visibility = Visibility.Visible;
                    }
                    break;
                case NativeDisplayState.Failed:
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Shell_StateFailed");
                    StatusDetail.Text = lastError;
                    break;
                // Both waiting states share the same text. The result tab only moves InputReady to
                // WaitingForRun.
                case NativeDisplayState.InputReady:
                case NativeDisplayState.WaitingForRun:
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Native_WaitingTitle");
                    StatusDetail.Text = LanguageManager.GetString("ThreeD_Native_WaitingHint");
                    break;
                // Example and any state not listed above fall back to the example text.
                default:
                    StatusTitle.Text = LanguageManager.GetString("ThreeD_Trellis_ExampleTitle");
                    StatusDetail.Text = LanguageManager.GetString("ThreeD_Native_ExampleHint");
                    break;
            }
        }

        private void UpdateTabAppearance(bool inputActive)
        {
            // Resource lookups follow the current theme. The active tab gets the accent brush, a
            // semibold weight and its indicator.
            InputTabText.Foreground = inputActive
                ? (Brush)FindResource("Native3DAccent")
                : (Brush)FindResource("SCB_3");
            ResultTabText.Foreground = inputActive
                ? (Brush)FindResource("SCB_3")
                : (Brush)FindResource("Native3DAccent");
            InputTabText.FontWeight = inputActive ? FontWeights.SemiBold : FontWeights.Normal;
            ResultTabText.FontWeight = inputActive ? FontWeights.Normal : FontWeights.SemiBold;
            InputTabIndicator.Visibility = inputActive ? Visibility.Visible : Visibility.Collapsed;
            ResultTabIndicator.Visibility = inputActive ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MenuButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The host decides what the menu does. The click is marked handled so it does not
            // reach the surface below.
            MenuRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        /// <summary>
        /// The same check gates dragging, fullscreen, copy and download.
        /// </summary>
        private bool HasReadyResultModel()
        {
            return displayState == NativeDisplayState.ResultReady
                && !string.IsNullOrWhiteSpace(resultModelPath)
                && File.Exists(resultModelPath);
        }

        private void ResultDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!HasReadyResultModel())
            {
                return;
            }

            // Mouse capture keeps move events coming to the handle even after the pointer leaves
            // it during the drag gesture.
            resultDragSource = sender as UIElement;
            resultDragStartPoint = e.GetPosition(this);
            resultDragSource?.CaptureMouse();
            e.Handled = true;
        }

        private void ResultDragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed
                || !resultDragStartPoint.HasValue
                || resultDragSource == null)
            {
                return;
            }

            Vector dragDelta = e.GetPosition(this) - resultDragStartPoint.Value;
            // Movement under the system drag threshold on both axes is not yet a drag.
            if (Math.Abs(dragDelta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(dragDelta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            UIElement dragSource = resultDragSource;
            // Capture is released before DoDragDrop, which runs its own modal loop until the drop
            // ends.
            ResetResultDragState();
            if (!HasReadyResultModel())
            {
                return;
            }

            // File-drop data carries the absolute path of the model, offered as a copy.
            string fullPath = Path.GetFullPath(resultModelPath);
            var dataObject = new DataObject(DataFormats.FileDrop, new[] { fullPath });
            DragDrop.DoDragDrop(dragSource, dataObject, DragDropEffects.Copy);
            e.Handled = true;
        }

        private void ResultDragHandle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ResetResultDragState();
            e.Handled = true;
        }

        private void ResetResultDragState()
        {
            // Called on button-up and at drag start, so capture is always released and no stale
            // start point remains.
            resultDragSource?.ReleaseMouseCapture();
            resultDragSource = null;
            resultDragStartPoint = null;
        }

        private async void OutputFullScreenTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!HasReadyResultModel())
            {
                // Without a ready result, an error is shown instead of opening the window.
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirstFullscreen"), this);
                return;
            }

            string viewerHtml = ThreeJsHelper.GetBasicGlbViewerHtml(
                LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting"),
                LanguageManager.GetString("ThreeD_Trellis_HtmlLoading"),
                LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"),
                true);
            // For assemblies, the part list JSON is built on the thread pool and the code resumes
            // on the UI thread. Single models pass null metadata.
            string assemblyMetadataJson = resultViewerPayload != null
                && resultViewerPayload.Kind == ThreeDViewerPayloadKind.MultiObjectAssembly
                ? await Task.Run(() => BuildAssemblyViewerJson(resultViewerPayload)).ConfigureAwait(true)
                : null;
            ThreeDModelFullWindow.ShowModel(
                Window.GetWindow(this),
                viewerHtml,
                null,
                resultModelPath,
                assemblyMetadataJson);
        }

        private void OutputCopyTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!HasReadyResultModel())
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_FileNotExist"), this);
                return;
            }

            try
            {
                // Puts the model's absolute path on the clipboard as a file list. Any failure is
                // shown with the exception message.
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { Path.GetFullPath(resultModelPath) });
                MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Native_CopySuccess"), this);
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Native_CopyFailed") + ex.Message, this);
            }
        }

        private void OutputDownloadTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!HasReadyResultModel())
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_FileNotExist"), this);
                return;
            }

            MessageBoxUtils.PickOption[] options = new[]
            {
                new MessageBoxUtils.PickOption
                {
                    Icon = "🌐",
                    Label = "GLB",
                    Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc")
                },
                new MessageBoxUtils.PickOption
                {
                    Icon = "🦏",
                    Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"),
                    Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc")
                }
            };

            // Option 0 saves GLB and option 1 exports OBJ. Any other index does nothing.
            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"), options, selectedIndex =>
            {
                if (selectedIndex == 0)
                {
                    SaveResultAsGlb();
                }
                else if (selectedIndex == 1)
                {
                    SaveResultAsObj();
                }
            });
        }

        private void SaveResultAsGlb()
        {
            // The path is captured now, so a result change while the dialog is open does not
            // change what gets saved.
            string sourcePath = resultModelPath;
            // The suggested name carries the local time in yyyyMMdd_HHmmss form.
            string suggestedName = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
            FileUtils.SaveFileSelect(async (isSelected, selectedFile) =>
            {
                if (!isSelected || string.IsNullOrWhiteSpace(selectedFile))
                {
                    return;
                }

                try
                {
                    string sourceFullPath = Path.GetFullPath(sourcePath);
                    string targetFullPath = Path.GetFullPath(selectedFile);
                    // Saving onto the source file itself, compared ignoring case, skips the copy
                    // but still reports success.
                    if (!string.Equals(sourceFullPath, targetFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The copy runs on the thread pool, overwriting any existing target, and
                        // returns to the UI thread to show the message.
                        await Task.Run(() => File.Copy(sourceFullPath, targetFullPath, true)).ConfigureAwait(true);
                    }
                    MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + targetFullPath, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SaveFailed") + ex.Message, this);
                }
            }, "*.glb|*.glb", suggestedName);
        }

        private void SaveResultAsObj()
        {
            // OBJ export reads from the loaded viewer page, so the browser must be ready and must
            // hold this exact result model.
            bool sharedViewerReady = sharedViewerBrowser != null
                && sharedViewerPageReady
                && string.Equals(sharedViewerModelPath, resultModelPath, StringComparison.OrdinalIgnoreCase);
            if (!sharedViewerReady)
            {
                // When the viewer is not ready, loading is started and the user is told to wait.
                // The export is not queued, so the user has to try again.
                EnsureSharedViewerForPresentation();
                MessageBoxUtils.UCInfo(LanguageManager.GetString("ThreeD_Native_ModelPreparing"), this);
                return;
            }

            string suggestedName = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
            FileUtils.SaveFileSelect(async (isSelected, selectedFile) =>
            {
                if (!isSelected || string.IsNullOrWhiteSpace(selectedFile))
                {
                    return;
                }

                try
                {
                    // The exporter writes the OBJ bundle from the browser's current scene. The
                    // success message names the target folder.
                    bool exported = await ModelExportHelper.ExportObjBundleAsync(sharedViewerBrowser, selectedFile);
                    if (exported)
                    {
                        string outputDirectory = Path.GetDirectoryName(selectedFile);
                        MessageBoxUtils.UCSuccess(
                            string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), outputDirectory),
                            this);
                    }
                    else
                    {
                        MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed"), this);
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this);
                }
            }, "*.obj|*.obj", suggestedName);
        }

        private void ModeSelector_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Items are rebuilt on every click, so titles and the selected mark follow the current
            // language and mode.
            RefreshModePickerItems();
            ModePickerPopup.IsOpen = !ModePickerPopup.IsOpen;
            e.Handled = true;
        }

        private void RefreshModePickerItems()
        {
            ModePickerItems.ItemsSource = ThreeDModeRegistry.SelectableModes
                .Select(descriptor =>
                {
                    string title = LanguageManager.GetString(descriptor.DisplayNameKey);
                    // Same fallback as the mode title: a blank or unlocalized name shows the mode
                    // id.
                    if (string.IsNullOrWhiteSpace(title) || string.Equals(title, descriptor.DisplayNameKey, StringComparison.Ordinal))
                    {
                        title = descriptor.ModeId;
                    }
                    return new NativeModePickerOption
                    {
                        ModeId = descriptor.ModeId,
                        Title = title,
                        IsSelected = string.Equals(selectedModeId, descriptor.ModeId, StringComparison.Ordinal)
                    };
                })
                .ToList();
        }

        private void ModePickerItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked row's data context carries the option. Closing the popup happens before
            // the request is raised.
            var option = (sender as FrameworkElement)?.DataContext as NativeModePickerOption;
            ModePickerPopup.IsOpen = false;
            if (option != null && !option.IsSelected)
            {
                // The host is asked to switch rather than SelectMode being called here. Picking
                // the current mode raises nothing.
                ModeSelectionRequested?.Invoke(this, new ThreeDModeSelectionRequestedEventArgs(option.ModeId));
            }
            e.Handled = true;
        }

        private void ExampleCoverPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembered, so later mode switches also open the live example.
            interactiveExampleRequested = true;
            ShowInteractiveExample();
            e.Handled = true;
        }

        private void ShowInteractiveExample()
        {
            // The browser targets the example host. Switching the flag before the ensure call
            // makes the visibility check and the attach use that host.
            sharedViewerShowingResult = false;
            ExampleCoverPanel.Visibility = Visibility.Collapsed;
            SharedViewerHost.Visibility = Visibility.Visible;
            SharedViewerLoadingText.Text = LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting");
            EnsureSharedViewerForPresentation();
        }

        /// <summary>
        /// Creates or reuses the shared viewer browser only while its host surface is visible.
        /// </summary>
        private void EnsureSharedViewerForPresentation()
        {
            // Nothing happens while the target host is hidden, so a hidden surface never creates a
            // browser.
            if (!IsSharedViewerSurfaceVisible())
            {
                return;
            }

            // An existing browser is moved to the active host, given the right model and resumed,
            // instead of being recreated.
            if (sharedViewerBrowser != null)
            {
                AttachSharedViewerBrowser();
                LoadSharedViewerModelIfNeeded();
                ThreeJsHelper.ResumeBrowserRendering(sharedViewerBrowser);
                return;
            }

            // At most one creation is queued. Later calls wait for it.
            if (sharedViewerCreationScheduled)
            {
                return;
            }

            sharedViewerCreationScheduled = true;
            // Creation waits for context-idle time so layout and the visibility changes settle
            // first.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(CreateSharedViewer));
        }

        private bool IsSharedViewerSurfaceVisible()
        {
            // The result host counts only inside a visible status panel; the example host only
            // inside a visible example panel.
            return sharedViewerShowingResult
                ? StatusPanel.Visibility == Visibility.Visible
                    && ResultViewerHost.Visibility == Visibility.Visible
                : ExamplePanel.Visibility == Visibility.Visible
                    && SharedViewerHost.Visibility == Visibility.Visible;
        }

        private Grid GetActiveViewerHost()
        {
            return sharedViewerShowingResult ? ResultViewerHost : SharedViewerHost;
        }

        private void AttachSharedViewerBrowser()
        {
            CefSharp.Wpf.ChromiumWebBrowser browser = sharedViewerBrowser;
            if (browser == null)
            {
                return;
            }

            Grid targetHost = GetActiveViewerHost();
            var currentParent = browser.Parent as Panel;
            // A WPF element has one parent, so the browser is removed from its old host before it
            // is added to the new one.
            if (currentParent != null && currentParent != targetHost)
            {
                currentParent.Children.Remove(browser);
            }
            if (!targetHost.Children.Contains(browser))
            {
                targetHost.Children.Add(browser);
            }
        }

        private void CreateSharedViewer()
        {
            // DisposeSharedViewer clears the flag, which turns a queued creation into a no-op.
            if (!sharedViewerCreationScheduled)
            {
                return;
            }
            sharedViewerCreationScheduled = false;

            if (sharedViewerBrowser != null)
            {
                return;
            }

            // Conditions may have changed since creation was queued. If the example surface is no
            // longer showing, the static cover returns.
            if (!initialized || !IsVisible || !IsSharedViewerSurfaceVisible())
            {
                if (!sharedViewerShowingResult)
                {
                    RestoreExampleCover();
                }
                return;
            }

            // With no model to show, the failed text is displayed and no browser is created.
            if (string.IsNullOrEmpty(ResolveViewerModelPath()))
            {
                SetActiveViewerLoadingText(LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"));
                return;
            }

            try
            {
                CefSharpUtils.Init(this);
                var browser = new CefSharp.Wpf.ChromiumWebBrowser();
                browser.BrowserSettings.BackgroundColor = CefSharp.Cef.ColorSetARGB(255, 233, 233, 233);
                browser.Background = new SolidColorBrush(Color.FromRgb(233, 233, 233));
                browser.FrameLoadEnd += SharedViewerBrowser_FrameLoadEnd;
                browser.ConsoleMessage += SharedViewerBrowser_ConsoleMessage;
                // The page counts as not ready until its main frame finishes loading. The model is
                // loaded from FrameLoadEnd.
                sharedViewerPageReady = false;
                sharedViewerBrowser = browser;
                AttachSharedViewerBrowser();
                // Loads the static viewer page under a fixed local base address. No model is
                // passed here.
                browser.LoadHtml(
                    ThreeJsHelper.GetBasicGlbViewerHtml(
                        LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting"),
                        LanguageManager.GetString("ThreeD_Trellis_HtmlLoading"),
                        LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"),
                        true),
                    "local://app/native-3d-viewer/");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to create native 3D viewer: " + ex.Message);
                // On failure the half-made browser is disposed, and either the result host is
                // replaced by a failure message or the example cover returns.
                DisposeSharedViewer();
                RestoreViewerFallback();
            }
        }

        private string ResolveViewerModelPath()
        {
            // The result model is used only when the result face is active, the state is
            // ResultReady and the file exists. Every other case uses the example model.
            if (sharedViewerShowingResult
                && displayState == NativeDisplayState.ResultReady
                && File.Exists(resultModelPath))
            {
                return resultModelPath;
            }
            return ResolveExampleModelPath();
        }

        private static string ResolvePayloadModelPath(ThreeDViewerPayload payload)
        {
            if (payload == null)
            {
                return string.Empty;
            }
            // Assemblies are identified by their combined fallback path, which also serves as the
            // single-file model for export and drag.
            return payload.Kind == ThreeDViewerPayloadKind.MultiObjectAssembly
                ? payload.CombinedFallbackPath ?? string.Empty
                : payload.PrimaryModelPath ?? string.Empty;
        }

        private string ResolveExampleModelPath()
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(selectedModeId);
            string assetPath = descriptor == null ? string.Empty : descriptor.ExampleAsset;
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                return string.Empty;
            }

            // Both slash styles become the platform separator before the candidates are built.
            string normalized = assetPath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            string fileName = Path.GetFileName(normalized);
            // Candidates are tried in order: the full relative path under the app and working
            // directories, then the bare file name under Resource and Resource/Assets in each. For
            // "Assets/x.glb", the first candidate is BaseDirectory/Assets/x.glb.
            string[] candidates =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, normalized),
                Path.Combine(Environment.CurrentDirectory, normalized),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", fileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "Assets", fileName),
                Path.Combine(Environment.CurrentDirectory, "Resource", fileName),
                Path.Combine(Environment.CurrentDirectory, "Resource", "Assets", fileName)
            };

            return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
        }

        private bool SelectedExampleRequiresInteractiveViewer()
        {
            var descriptor = ThreeDModeRegistry.FindByModeId(selectedModeId);
            // Modes that share the default mode's example asset keep the static cover. Any other
            // asset requires the live viewer.
            return descriptor != null && !string.Equals(
                descriptor.ExampleAsset,
                ThreeDModeRegistry.DefaultMode.ExampleAsset,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the selected mode's GLB once after its static viewer page is ready.
        /// Switching result views changes the target without recreating the WebGL page.
        /// </summary>
        private void LoadSharedViewerModelIfNeeded()
        {
            string modelPath = ResolveViewerModelPath();
            // Skips when there is no ready page or no model, or when the same path is already
            // loaded or loading, compared ignoring case.
            if (sharedViewerBrowser == null
                || !sharedViewerPageReady
                || string.IsNullOrEmpty(modelPath)
                || string.Equals(sharedViewerModelPath, modelPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sharedViewerLoadingModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Any earlier load is cancelled first, so only the newest target can finish.
            CancelSharedViewerModelLoad();
            CefSharp.Wpf.ChromiumWebBrowser browser = sharedViewerBrowser;
            var cancellation = new CancellationTokenSource();
            sharedViewerModelLoadCancellation = cancellation;
            sharedViewerLoadingModelPath = modelPath;
            SetActiveViewerLoadingText(LanguageManager.GetString("ThreeD_Trellis_HtmlLoading"));
            // Fire-and-forget. The async method checks itself against the current state when it
            // completes.
            LoadSharedViewerModelAsync(browser, modelPath, cancellation);
        }

        private async void LoadSharedViewerModelAsync(
            CefSharp.Wpf.ChromiumWebBrowser browser,
            string modelPath,
            CancellationTokenSource cancellation)
        {
            try
            {
                // The assembly payload is used only for the result face. The example always loads
                // as a single model.
                ThreeDViewerPayload payload = sharedViewerShowingResult ? resultViewerPayload : null;
                bool loaded = payload != null
                    && payload.Kind == ThreeDViewerPayloadKind.MultiObjectAssembly
                    ? await TryLoadAssemblyViewerAsync(browser, payload, cancellation.Token).ConfigureAwait(true)
                    : await ThreeJsHelper.TryLoadLocalModelAsync(browser, modelPath, true, cancellation.Token)
                        .ConfigureAwait(true);

                // A load that was cancelled, belongs to a replaced browser, or no longer matches
                // the current target leaves the state to the newer load.
                if (cancellation.IsCancellationRequested
                    || browser != sharedViewerBrowser
                    || !string.Equals(modelPath, ResolveViewerModelPath(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                sharedViewerLoadingModelPath = string.Empty;
                // On success the path is recorded, so later presentation updates do not reload it.
                if (loaded)
                {
                    sharedViewerModelPath = modelPath;
                    return;
                }

                sharedViewerModelPath = string.Empty;
                SetActiveViewerLoadingText(LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"));
                Trace.WriteLine("Native 3D model could not be loaded: " + modelPath);
            }
            catch (Exception ex)
            {
                // Errors update the label only when this load is still current. Stale errors are
                // only logged.
                if (!cancellation.IsCancellationRequested
                    && browser == sharedViewerBrowser
                    && string.Equals(modelPath, ResolveViewerModelPath(), StringComparison.OrdinalIgnoreCase))
                {
                    sharedViewerLoadingModelPath = string.Empty;
                    sharedViewerModelPath = string.Empty;
                    SetActiveViewerLoadingText(LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"));
                }
                Trace.WriteLine("Native 3D async load failed: " + ex.Message);
            }
            finally
            {
                // The shared field is cleared only if it still refers to this load's source. The
                // source itself is always disposed.
                if (ReferenceEquals(sharedViewerModelLoadCancellation, cancellation))
                {
                    sharedViewerModelLoadCancellation = null;
                    if (string.Equals(sharedViewerLoadingModelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                    {
                        sharedViewerLoadingModelPath = string.Empty;
                    }
                }
                cancellation.Dispose();
            }
        }

        private static async Task<bool> TryLoadAssemblyViewerAsync(
            CefSharp.Wpf.ChromiumWebBrowser browser,
            ThreeDViewerPayload payload,
            CancellationToken cancellationToken)
        {
            // An assembly with no parts cannot load, and the caller treats this as failure.
            if (browser == null || payload == null || payload.Parts.Count == 0)
            {
                return false;
            }

            // The JSON and the fallback argument are built on the thread pool, with cancellation
            // checked before and after the build.
            var prepared = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                string assemblyMetadataJson = BuildAssemblyViewerJson(payload);
                if (string.IsNullOrWhiteSpace(assemblyMetadataJson))
                {
                    return null;
                }
                string assemblyFallbackArgument = ThreeJsHelper.GetModelFallbackArgument(payload.CombinedFallbackPath);
                cancellationToken.ThrowIfCancellationRequested();
                return new[] { assemblyMetadataJson, assemblyFallbackArgument };
            }, cancellationToken).ConfigureAwait(true);
            // Checked again after resuming on the UI thread, since cancellation may have arrived
            // during the await.
            cancellationToken.ThrowIfCancellationRequested();
            if (prepared == null)
            {
                return false;
            }

            // Calls the page's load function with the assembly JSON and the fallback argument.
            // Success here means the script was sent, not that rendering finished.
            browser.ExecuteScriptAsync(
                "load_multi_objects(" + prepared[0] + "," + prepared[1] + ")");
            return true;
        }

        private static string BuildAssemblyViewerJson(ThreeDViewerPayload payload)
        {
            JObject source;
            try
            {
                // Starts from the stored assembly JSON. Missing or invalid JSON becomes an empty
                // object and is not treated as an error.
                source = string.IsNullOrWhiteSpace(payload.AssemblyMetadataJson)
                    ? new JObject()
                    : JObject.Parse(payload.AssemblyMetadataJson);
            }
            catch (JsonException)
            {
                source = new JObject();
            }

            var urls = new JArray();
            var metadata = new JArray();
            // Parts are emitted by Order. Orders 2 and 1 give an entry for part 1 and then one for
            // part 2, each tagged with its own order as the object index.
            foreach (ThreeDViewerPart part in payload.Parts.OrderBy(item => item.Order))
            {
                string primaryUrl;
                string[] fallbackUrls;
                if (part == null || !ThreeJsHelper.TryGetModelUrl(
                    part.LocalPath,
                    part.RemoteUrl,
                    out primaryUrl,
                    out fallbackUrls))
                {
                    // Null parts and parts whose URL cannot be resolved are skipped.
                    continue;
                }
                var urlItem = new JObject
                {
                    ["url"] = primaryUrl,
                    ["object_index"] = part.Order
                };
                if (fallbackUrls != null && fallbackUrls.Length > 0)
                {
                    urlItem["fallback_urls"] = JArray.FromObject(fallbackUrls);
                }
                urls.Add(urlItem);
                if (!string.IsNullOrWhiteSpace(part.MetadataJson))
                {
                    // Each valid per-part metadata JSON is collected. Unparsable entries are
                    // dropped without failing the build.
                    try { metadata.Add(JToken.Parse(part.MetadataJson)); }
                    catch (JsonException) { }
                }
            }
            // Returns null when no part resolved, which the callers treat as failure.
            if (urls.Count == 0)
            {
                return null;
            }
            source["individual_glbs"] = urls;
            // Metadata already present as an array in the source is kept. The collected per-part
            // metadata is used only when that array is missing.
            if (!(source["metadata"] is JArray) && metadata.Count > 0)
            {
                source["metadata"] = metadata;
            }
            source["metadata_authoritative"] = true;
            return source.ToString(Formatting.None);
        }

        private void CancelSharedViewerModelLoad()
        {
            // The fields are cleared before cancelling, so the cancelled load's finally block sees
            // a different source and leaves the fields alone.
            CancellationTokenSource cancellation = sharedViewerModelLoadCancellation;
            sharedViewerModelLoadCancellation = null;
            sharedViewerLoadingModelPath = string.Empty;
            if (cancellation == null)
            {
                return;
            }

            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void SharedViewerBrowser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Subframe loads are ignored; only the main page marks readiness.
            if (!e.Frame.IsMain)
            {
                return;
            }

            // The event is handled on the dispatcher at background priority. A browser that was
            // replaced or stopped in the meantime is ignored.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!initialized || !ReferenceEquals(sender, sharedViewerBrowser))
                {
                    return;
                }

                sharedViewerPageReady = true;
                // The model chosen at this moment is loaded, which may differ from the one current
                // when creation started.
                LoadSharedViewerModelIfNeeded();
            }));
        }

        private void SharedViewerBrowser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            // Page console output goes to the trace log with a prefix.
            Trace.WriteLine("[Native3DViewer] " + e.Message);
        }

        private void RestoreExampleCover()
        {
            // Hides the live example host and shows the static cover in its place.
            SharedViewerHost.Visibility = Visibility.Collapsed;
            ExampleCoverPanel.Visibility = Visibility.Visible;
        }

        private void RestoreViewerFallback()
        {
            // The fallback depends on the face: the result face shows the failure text in the
            // status content, and the example face returns to the cover.
            if (sharedViewerShowingResult)
            {
                ResultViewerHost.Visibility = Visibility.Collapsed;
                ResultDragHandles.Visibility = Visibility.Collapsed;
                StatusContentPanel.Visibility = Visibility.Visible;
                StatusDetail.Text = LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed");
            }
            else
            {
                RestoreExampleCover();
            }
        }

        private void SetActiveViewerLoadingText(string text)
        {
            // The label of the host the browser is serving is updated, so a result load message
            // never appears over the example.
            if (sharedViewerShowingResult)
            {
                ResultViewerLoadingText.Text = text;
            }
            else
            {
                SharedViewerLoadingText.Text = text;
            }
        }

        /// <summary>
        /// Resumes rendering only while the active viewer host is visible; pauses it otherwise.
        /// </summary>
        private void UpdateSharedViewerRendering()
        {
            if (sharedViewerBrowser == null)
            {
                return;
            }

            Grid activeHost = GetActiveViewerHost();
            // Rendering needs the control, the surface and the active host all visible. Otherwise
            // it is paused, and the model stays loaded.
            if (IsVisible && IsSharedViewerSurfaceVisible() && activeHost.IsVisible)
            {
                ThreeJsHelper.ResumeBrowserRendering(sharedViewerBrowser);
            }
            else
            {
                ThreeJsHelper.PauseBrowserRendering(sharedViewerBrowser);
            }
        }

        private void DisposeSharedViewer()
        {
            // Cancels any queued creation and in-flight load, and resets the page state before
            // disposal.
            sharedViewerCreationScheduled = false;
            CancelSharedViewerModelLoad();
            CefSharp.Wpf.ChromiumWebBrowser browser = sharedViewerBrowser;
            // Cleared before disposal, so pending callbacks see a browser mismatch and stop.
            sharedViewerBrowser = null;
            sharedViewerPageReady = false;
            sharedViewerModelPath = string.Empty;
            sharedViewerLoadingModelPath = string.Empty;
            if (browser == null)
            {
                return;
            }

            // Handlers are removed and the browser is detached from its host before being
            // disposed.
            browser.FrameLoadEnd -= SharedViewerBrowser_FrameLoadEnd;
            browser.ConsoleMessage -= SharedViewerBrowser_ConsoleMessage;
            var currentParent = browser.Parent as Panel;
            if (currentParent != null)
            {
                currentParent.Children.Remove(browser);
            }
            ThreeJsHelper.DisposeBrowser(browser);
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            string filter = "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";
            // Picks an image from the allowed types and passes it to SetInput, which also fills
            // multi-view slots.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (selected, path) =>
            {
                if (selected)
                {
                    SetInput(path);
                }
            }, filter);
        }

        private void TrellisMultiSlot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var source = sender as FrameworkElement;
            int index;
            // The slot index comes from the element's Tag text. A missing or non-numeric tag is
            // ignored, and the range is checked in SetTrellisMultiInput.
            if (source == null || !int.TryParse(source.Tag as string, out index))
            {
                return;
            }

            string filter = "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";
            ImageInputSourcePicker.Show(source, (selected, path) =>
            {
                if (selected)
                {
                    SetTrellisMultiInput(index, path);
                }
            }, filter);
            e.Handled = true;
        }

        private void TrellisMultiClearButton_Click(object sender, RoutedEventArgs e)
        {
            var source = sender as FrameworkElement;
            int index;
            if (source != null && int.TryParse(source.Tag as string, out index))
            {
                ClearTrellisMultiInput(index);
            }
            e.Handled = true;
        }

        private void SetTrellisMultiInput(int index, string imagePath)
        {
            // Out-of-range indexes and missing files are ignored.
            if (index < 0 || index >= trellisMultiImagePaths.Length || !IsUsableImagePath(imagePath))
            {
                return;
            }

            trellisMultiImagePaths[index] = imagePath;
            // The slot's cached image is dropped so the next refresh decodes the new file.
            trellisMultiImageSources[index] = null;
            trellisMultiImageSourcePaths[index] = string.Empty;
            // Keeps the single-image path pointing at the first usable slot, for the preview and
            // the snapshot size.
            selectedImagePath = trellisMultiImagePaths.FirstOrDefault(IsUsableImagePath) ?? string.Empty;
            ClearSelectedImageSource();
            resultModelPath = string.Empty;
            resultViewerPayload = null;
            resultPreviewPath = string.Empty;
            lastError = string.Empty;
            if (!activeJobKey.HasValue)
            {
                displayState = NativeDisplayState.InputReady;
            }
            showingInputFace = true;
            SaveDraft();
            UpdatePresentation();
        }

        private void ClearTrellisMultiInput(int index)
        {
            if (index < 0 || index >= trellisMultiImagePaths.Length)
            {
                return;
            }

            // Slots are not compacted, so the other images keep their positions.
            trellisMultiImagePaths[index] = null;
            trellisMultiImageSources[index] = null;
            trellisMultiImageSourcePaths[index] = string.Empty;
            selectedImagePath = trellisMultiImagePaths.FirstOrDefault(IsUsableImagePath) ?? string.Empty;
            ClearSelectedImageSource();
            resultModelPath = string.Empty;
            resultViewerPayload = null;
            resultPreviewPath = string.Empty;
            lastError = string.Empty;
            if (!activeJobKey.HasValue)
            {
                // When no job is followed, removing the last image returns the view to the
                // example.
                displayState = HasInput ? NativeDisplayState.InputReady : NativeDisplayState.Example;
                showingInputFace = HasInput;
            }
            SaveDraft();
            UpdatePresentation();
        }

        private void ClearInputButton_Click(object sender, RoutedEventArgs e)
        {
            ClearInput();
        }

        private void RemoveComposerThumbnailButton_Click(object sender, RoutedEventArgs e)
        {
            ClearInput();
            e.Handled = true;
        }

        private void ClearInput()
        {
            if (IsTrellisMultiMode)
            {
                // Multi-view clears all four slots. Other modes clear only the single path.
                ClearTrellisMultiInputState();
            }
            selectedImagePath = string.Empty;
            ClearSelectedImageSource();
            // With no image left, the multi-object boxes are cleared and drawing is turned off.
            SynchronizeMultiObjectBoxSource();
            resultModelPath = string.Empty;
            resultViewerPayload = null;
            resultPreviewPath = string.Empty;
            // A followed job keeps its display state. Without one the view returns to the example.
            if (activeJobKey.HasValue)
            {
                showingInputFace = false;
            }
            else
            {
                displayState = NativeDisplayState.Example;
                showingInputFace = false;
            }
            SaveDraft();
            UpdatePresentation();
        }

        private ImageSource EnsureSelectedImageSource()
        {
            if (!HasInput)
            {
                ClearSelectedImageSource();
                return null;
            }

            // Reuses the decoded image while the path is unchanged, compared ignoring case.
            if (selectedImageSource != null
                && string.Equals(selectedImageSourcePath, selectedImagePath, StringComparison.OrdinalIgnoreCase))
            {
                return selectedImageSource;
            }

            selectedImageSource = ImageUtils.getImageSource(selectedImagePath);
            // A failed decode records no path, so the next call tries again.
            selectedImageSourcePath = selectedImageSource == null ? string.Empty : selectedImagePath;
            return selectedImageSource;
        }

        private void ClearSelectedImageSource()
        {
            selectedImageSource = null;
            selectedImageSourcePath = string.Empty;
        }

        private void ClearTrellisMultiInputState()
        {
            for (int index = 0; index < trellisMultiImagePaths.Length; index++)
            {
                trellisMultiImagePaths[index] = null;
                trellisMultiImageSources[index] = null;
                trellisMultiImageSourcePaths[index] = string.Empty;
            }
            // Updates the slot visuals immediately so empty slots show placeholders.
            RefreshTrellisMultiInputPresentation();
        }

        /// <summary>
        /// Updates the four multi-view slots from the selected image paths, decoding each image once.
        /// </summary>
        private void RefreshTrellisMultiInputPresentation()
        {
            Image[] previews = { TrellisMultiPreview1, TrellisMultiPreview2, TrellisMultiPreview3, TrellisMultiPreview4 };
            FrameworkElement[] placeholders =
            {
                TrellisMultiPlaceholder1,
                TrellisMultiPlaceholder2,
                TrellisMultiPlaceholder3,
                TrellisMultiPlaceholder4
            };
            Button[] clearButtons =
            {
                TrellisMultiClear1,
                TrellisMultiClear2,
                TrellisMultiClear3,
                TrellisMultiClear4
            };
            Border[] slots =
            {
                TrellisMultiSlot1,
                TrellisMultiSlot2,
                TrellisMultiSlot3,
                TrellisMultiSlot4
            };

            for (int index = 0; index < trellisMultiImagePaths.Length; index++)
            {
                string imagePath = trellisMultiImagePaths[index];
                bool hasImage = IsUsableImagePath(imagePath);
                // A slot is decoded only when it has no cached image or its path changed.
                if (hasImage
                    && (trellisMultiImageSources[index] == null
                        || !string.Equals(trellisMultiImageSourcePaths[index], imagePath, StringComparison.OrdinalIgnoreCase)))
                {
                    trellisMultiImageSources[index] = ImageUtils.getImageSource(imagePath);
                    trellisMultiImageSourcePaths[index] = trellisMultiImageSources[index] == null
                        ? string.Empty
                        : imagePath;
                }
                if (!hasImage)
                {
                    trellisMultiImageSources[index] = null;
                    trellisMultiImageSourcePaths[index] = string.Empty;
                }
                previews[index].Source = trellisMultiImageSources[index];
                previews[index].Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
                placeholders[index].Visibility = hasImage ? Visibility.Collapsed : Visibility.Visible;
                clearButtons[index].Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
                // The slot border uses a resource reference, so it follows theme changes. Filled
                // slots get the accent brush.
                slots[index].SetResourceReference(
                    Border.BorderBrushProperty,
                    hasImage ? "Native3DAccent" : "SCB_13");
            }
        }

        private void RestoreMultiObjectBoxes(ThreeDInputSnapshot restoredDraft)
        {
            if (!IsMultiObjectMode)
            {
                return;
            }

            // Draft boxes are turned back into corner form, with null entries skipped and ids
            // renumbered from 1. A box at 10,20 sized 40×60 becomes (10,20)–(50,80) with id 1.
            BoundingBoxData[] restoredBoxes = ((restoredDraft == null
                ? Enumerable.Empty<ThreeDBoxSnapshot>()
                : restoredDraft.Boxes) ?? Enumerable.Empty<ThreeDBoxSnapshot>())
                .Where(box => box != null)
                .Select((box, index) => new BoundingBoxData
                {
                    ObjectId = index + 1,
                    X1 = box.X,
                    Y1 = box.Y,
                    X2 = box.X + box.Width,
                    Y2 = box.Y + box.Height
                })
                .ToArray();
            // Change notifications from the replace do not save the draft again while it is being
            // restored.
            suppressMultiObjectBoxesChanged = true;
            try
            {
                MultiObjectBoxCanvas.ReplaceBoxes(restoredBoxes);
            }
            finally
            {
                suppressMultiObjectBoxesChanged = false;
            }
            // The counter shows drawn boxes out of the cap of 6.
            MultiObjectBoxCountText.Text = MultiObjectBoxCanvas.GetBoxCount() + "/" + 6;
        }

        private void SynchronizeMultiObjectBoxSource()
        {
            if (!IsMultiObjectMode)
            {
                // Leaving multi-object mode only turns drawing off. The boxes stay on the hidden
                // canvas.
                SetMultiObjectDrawMode(false);
                return;
            }

            string currentPath = HasInput ? selectedImagePath : string.Empty;
            // The boxes are kept while the image is unchanged, and cleared once when it changes.
            if (string.Equals(multiObjectBoxImagePath, currentPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            suppressMultiObjectBoxesChanged = true;
            try
            {
                MultiObjectBoxCanvas.ClearAll();
            }
            finally
            {
                suppressMultiObjectBoxesChanged = false;
            }
            multiObjectBoxImagePath = currentPath;
            MultiObjectBoxCountText.Text = "0/" + 6;
            // Drawing starts off for a new image. SetInput turns it back on for multi-object mode.
            SetMultiObjectDrawMode(false);
        }

        private void InputPreview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMultiObjectCanvasRect();
        }

        private void UpdateMultiObjectCanvasRect()
        {
            // Sizing is skipped outside multi-object mode, without an image, or before the preview
            // has a size.
            if (!IsMultiObjectMode || InputPreview.Source == null || InputPreview.ActualWidth <= 0 || InputPreview.ActualHeight <= 0)
            {
                return;
            }

            double imageWidth = InputPreview.Source.Width;
            double imageHeight = InputPreview.Source.Height;
            if (imageWidth <= 0 || imageHeight <= 0)
            {
                return;
            }

            // Computes where a uniformly scaled image centered in the preview lands. An 800×600
            // image in a 400×400 preview scales by 0.5 to 400×300, at left 0 and top 50.
            double scale = Math.Min(InputPreview.ActualWidth / imageWidth, InputPreview.ActualHeight / imageHeight);
            double renderWidth = imageWidth * scale;
            double renderHeight = imageHeight * scale;
            double renderLeft = (InputPreview.ActualWidth - renderWidth) / 2.0;
            double renderTop = (InputPreview.ActualHeight - renderHeight) / 2.0;
            // The canvas covers the whole preview and is told the image's drawn rectangle, which
            // it uses for its boxes.
            MultiObjectBoxCanvas.Width = InputPreview.ActualWidth;
            MultiObjectBoxCanvas.Height = InputPreview.ActualHeight;
            MultiObjectBoxCanvas.SetImageRenderRect(renderLeft, renderTop, renderWidth, renderHeight);
        }

        private void DrawBoxTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsMultiObjectMode && HasInput)
            {
                // Drawing toggles only in multi-object mode with input. SetMultiObjectDrawMode
                // still refuses it when 6 boxes already exist.
                SetMultiObjectDrawMode(!isMultiObjectDrawMode);
            }
            e.Handled = true;
        }

        private void DeleteBoxTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsMultiObjectMode)
            {
                // Deleting or clearing boxes raises BoxesChanged, which saves the draft and
                // updates the run state.
                MultiObjectBoxCanvas.DeleteSelected();
            }
            e.Handled = true;
        }

        private void ClearBoxesTool_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsMultiObjectMode)
            {
                MultiObjectBoxCanvas.ClearAll();
            }
            e.Handled = true;
        }

        private void SetMultiObjectDrawMode(bool enabled)
        {
            // Drawing stays off unless the mode is multi-object, input exists and fewer than 6
            // boxes are drawn.
            isMultiObjectDrawMode = enabled && IsMultiObjectMode && HasInput && MultiObjectBoxCanvas.GetBoxCount() < 6;
            MultiObjectBoxCanvas.SetDrawingMode(isMultiObjectDrawMode);
            // The tool's tag and icon stroke reflect whether drawing is actually on, not whether
            // it was requested.
            DrawBoxTool.Tag = isMultiObjectDrawMode ? "Selected" : null;
            DrawBoxToolIcon.SetResourceReference(
                System.Windows.Shapes.Shape.StrokeProperty,
                isMultiObjectDrawMode ? "Native3DAccent" : "SCB_3");
        }

        private void MultiObjectBoxCanvas_BoxesChanged()
        {
            int count = MultiObjectBoxCanvas.GetBoxCount();
            MultiObjectBoxCountText.Text = count + "/" + 6;
            // Reaching 6 boxes turns drawing off, even during a suppressed change.
            if (count >= 6 && isMultiObjectDrawMode)
            {
                SetMultiObjectDrawMode(false);
            }
            // Programmatic replacements stop here, so restoring or clearing boxes does not write
            // the draft back.
            if (suppressMultiObjectBoxesChanged)
            {
                return;
            }
            SaveDraft();
            UpdateRunState();
        }

        private void InputTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The input tab does nothing without input.
            if (!HasInput)
            {
                return;
            }

            showingInputFace = true;
            UpdatePresentation();
            e.Handled = true;
        }

        private void ResultTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showingInputFace = false;
            // Leaving the input face before running moves InputReady to WaitingForRun. Other
            // states stay as they are.
            if (displayState == NativeDisplayState.InputReady)
            {
                displayState = NativeDisplayState.WaitingForRun;
            }
            UpdatePresentation();
            e.Handled = true;
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            IThreeDModeRunner selectedRunner = GetSelectedModeRunner();
            // Needs a runner and input, and refuses to start while a job is followed. This also
            // blocks double clicks during the await.
            if (selectedRunner == null || !HasInput || activeJobKey.HasValue)
            {
                return;
            }

            try
            {
                var snapshot = CreateCostInputSnapshot();
                string accountId = ThreeDAccountIdentity.GetCurrentAccountId();
                // Each run gets a new job id, the next observation number, the mode id, the
                // current snapshot and the account's token.
                var context = ThreeDRunContext.Create(
                    accountId,
                    Guid.NewGuid().ToString("N"),
                    selectedModeId,
                    snapshot,
                    ++observationVersion,
                    ThreeDAccountIdentity.GetCurrentAuthenticationToken());
                // The view follows the new job and shows Generating before the await, so the UI
                // reflects the submission at once.
                activeJobKey = context.Key;
                displayState = NativeDisplayState.Generating;
                showingInputFace = false;
                lastError = string.Empty;
                UpdatePresentation();

                // Not cancellable from here. Progress and completion arrive through JobChanged and
                // ApplyJob while this call is pending.
                ThreeDJobState result = await taskCoordinator.RunAsync(context, selectedRunner, CancellationToken.None);
                // A null result is reported as an already-running job for this mode, and following
                // is released.
                if (result == null)
                {
                    activeJobKey = null;
                    displayState = NativeDisplayState.Failed;
                    lastError = LanguageManager.GetString("ThreeD_Native_AlreadyRunning");
                    UpdatePresentation();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Native Trellis run failed: " + ex.Message);
                // Any exception from building the context or running the job ends in the Failed
                // state, with the message appended.
                activeJobKey = null;
                displayState = NativeDisplayState.Failed;
                lastError = LanguageManager.GetString("ThreeD_Trellis_GenFailed") + ex.Message;
                UpdatePresentation();
            }
        }

        private void Workspace_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            string filter = "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";
            // Only files with allowed image types are kept. Multi-view takes up to four and the
            // other modes take one.
            string[] imagePaths = (paths ?? new string[0])
                .Where(path => ImageInputSourcePicker.IsAllowedImage(path, filter))
                .Take(IsTrellisMultiMode ? trellisMultiImagePaths.Length : 1)
                .ToArray();
            if (IsTrellisMultiMode)
            {
                foreach (string imagePath in imagePaths)
                {
                    // Dropped images fill empty slots in order and stop once all four are full.
                    // Unlike SetInput, a drop never overwrites a filled slot.
                    int emptyIndex = Array.FindIndex(
                        trellisMultiImagePaths,
                        path => !IsUsableImagePath(path));
                    if (emptyIndex < 0)
                    {
                        break;
                    }
                    SetTrellisMultiInput(emptyIndex, imagePath);
                }
            }
            else if (imagePaths.Length != 0)
            {
                SetInput(imagePaths[0]);
            }
            e.Handled = true;
        }

        private void Workspace_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Control bit is tested, so Ctrl+V also matches when other modifiers are
            // held.
            if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            string imagePath;
            string filter = "*.png,*.jpg,*.jpeg,*.gif,*.bmp,*.webp|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp";
            if (ImageInputSourcePicker.TryGetClipboardImage(filter, out imagePath))
            {
                SetInput(imagePath);
                // The key is marked handled only when the clipboard held an image, so other pastes
                // continue normally.
                e.Handled = true;
            }
        }

        private void LanguageManager_LanguageChanged()
        {
            // Language events are moved onto the dispatcher before the texts are redrawn.
            Dispatcher.BeginInvoke(new Action(() => UpdatePresentation()));
        }

        /// <summary>
        /// Row model for the mode picker. SelectionVisibility shows the check mark on the current
        /// mode's row.
        /// </summary>
        private sealed class NativeModePickerOption
        {
            public string ModeId { get; set; }
            public string Title { get; set; }
            public bool IsSelected { get; set; }

            public Visibility SelectionVisibility
            {
                get { return IsSelected ? Visibility.Visible : Visibility.Collapsed; }
            }
        }

        /// <summary>
        /// Presentation states. InputReady and WaitingForRun share the waiting text, and Generating
        /// and Finalizing both count as work in progress.
        /// </summary>
        private enum NativeDisplayState
        {
            Example,
            InputReady,
            WaitingForRun,
            Generating,
            Finalizing,
            ResultReady,
            Failed,
            Unavailable
        }
    }
}
