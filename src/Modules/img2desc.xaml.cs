/*
 * Lets the user supply an image by picker, drag-and-drop, clipboard paste or SetInputImage, then
 * sends a downscaled copy to a remote vision service and shows the text description it returns.
 * doInit must run first: its first call fills the one-entry service list whose selected entry
 * doImg2Desc dispatches on. Results arrive through per-request callbacks and through
 * MsgBroadcaster stream events. Both paths are filtered by a generation counter, so output from a
 * cancelled or superseded run is dropped. When HostedAsSubTool is set, the upload and operation
 * areas are hidden and history goes to EditHistoryStore instead of Img2DescHistoryStore.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules
{
    public partial class Img2Desc : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Makes sure initImg2DescServers runs only on the first doInit call; later calls only redo
        /// the panel setup.
        /// </summary>
        private bool isFirstInit = true;
        private bool isHistoryPanelOpen = false;
        /// <summary>
        /// Path of the source image, or empty when none is chosen. The picker, drop, paste and
        /// SetInputImage set it, and showUploadPreview(false) clears it.
        /// </summary>
        private string selected_upfile = "";
        private MainWindow mainWindow;
        private AIDesktopTools.Modules.Components.Img2DescHistory historyPanel;
        private AIDesktopTools.Server.ReplicateLlava13BAPI replicateLlava13BAPI;
        private AIDesktopTools.Server.QwenVLImg2PromptAPI qwenVLImg2PromptAPI;
        /// <summary>
        /// Created on first use by startProgressTimer and reused for every later run.
        /// </summary>
        private DispatcherTimer progressTimer = null;
        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// Counts retries within the current run. It is reset to 0 when a fresh run starts, on any
        /// successful response and when retries run out.
        /// </summary>
        private int cur_error_retry_count = 0;
        private int error_retry_count = 3;

        /// <summary>
        /// 是否强制使用游客模式
        /// </summary>
        private bool img2DescForceGuestMode = false;

        /// <summary>
        /// 本次请求是否使用游客模式（由 img2DescForceGuestMode 决定）
        /// </summary>
        private bool img2DescGuestModeThisRun = false;
        /// <summary>
        /// Shared counter that is incremented both when a run starts and when it is cancelled. A
        /// callback is accepted only while this still equals the id it captured.
        /// </summary>
        private int generationVersion = 0;
        /// <summary>
        /// Id of the latest started run. CancelGeneration deliberately leaves it unchanged, so it
        /// stops matching generationVersion.
        /// </summary>
        private int activeGenerationId = 0;
        /// <summary>
        /// Bumped by each ScheduleResultPresentationRefresh call so that only the newest queued
        /// refresh acts.
        /// </summary>
        private int resultPresentationRefreshVersion = 0;
        /// <summary>
        /// Set when a refresh was requested while the control was unloaded or hidden.
        /// Img2Desc_IsVisibleChanged replays it once the control becomes visible.
        /// </summary>
        private bool resultPresentationRefreshPendingOnLoad = false;
        /// <summary>
        /// Must be set before doInit, which reads it to hide the standalone UI. Many handlers also
        /// check it later.
        /// </summary>
        public bool HostedAsSubTool = false;

        /// <summary>
        /// The service entry doImg2Desc reads api_name from. It is set in initImg2DescServers and
        /// replaced on combo box selection.
        /// </summary>
        private AIDesktopTools.DataItems.Img2DescServerData img2DescServerData;
        /// <summary>
        /// 接口服务集合列表
        /// </summary>
        public ObservableCollection<AIDesktopTools.DataItems.Img2DescServerData> img2DescItems = new ObservableCollection<AIDesktopTools.DataItems.Img2DescServerData>();
        /// <summary>
        /// Bound through DataContext = this. Assigning a new collection raises PropertyChanged so
        /// the binding follows it.
        /// </summary>
        public ObservableCollection<AIDesktopTools.DataItems.Img2DescServerData> Img2DescItems
        {
            get { return img2DescItems; }
            set { img2DescItems = value; OnPropertyChanged("Img2DescItems"); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with true when a request starts and with false when it ends, is cancelled or is
        /// rejected before sending.
        /// </summary>
        public event Action<bool> GenerationStateChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Img2Desc()
        {
            InitializeComponent();
            this.DataContext = this;
            // Lets a refresh that was deferred while hidden run once the control is shown again.
            this.IsVisibleChanged += Img2Desc_IsVisibleChanged;
        }

        /// <summary>
        /// Every text change, including each streamed fragment, schedules a coalesced layout
        /// refresh.
        /// </summary>
        private void TB_DescResult_TextChanged(object sender, TextChangedEventArgs e)
        {
            ScheduleResultPresentationRefresh();
        }

        public void RefreshResultPresentation()
        {
            ScheduleResultPresentationRefresh();
        }

        private void ScheduleResultPresentationRefresh()
        {
            // Captures this call's version so older queued callbacks can tell they were
            // superseded. For example, three quick text changes give versions 4, 5 and 6, and only
            // the callback holding 6 refreshes.
            int refreshVersion = ++resultPresentationRefreshVersion;
            // Layout work is pointless while unloaded or hidden, so the request is only remembered
            // for later.
            if (!IsLoaded || !IsVisible)
            {
                resultPresentationRefreshPendingOnLoad = true;
                return;
            }

            resultPresentationRefreshPendingOnLoad = false;
            // First pass runs at Loaded priority, once pending load work on the dispatcher has
            // finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (refreshVersion != resultPresentationRefreshVersion)
                {
                    return;
                }

                if (!IsLoaded || !IsVisible)
                {
                    resultPresentationRefreshPendingOnLoad = true;
                    return;
                }

                // Refresh runs in two passes. The second, queued at ContextIdle, runs after
                // higher-priority layout and render work, so it also catches sizes that were still
                // settling during the first pass.
                RefreshResultPresentationCore();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (refreshVersion == resultPresentationRefreshVersion && IsLoaded && IsVisible)
                    {
                        RefreshResultPresentationCore();
                    }
                    else if (refreshVersion == resultPresentationRefreshVersion)
                    {
                        resultPresentationRefreshPendingOnLoad = true;
                    }
                }), DispatcherPriority.ContextIdle);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Reapplies templates, invalidates measure and arrange on the result panel and text box,
        /// forces a synchronous layout of the panel, then requests a redraw of both.
        /// </summary>
        private void RefreshResultPresentationCore()
        {
            ApplyTemplate();
            B_ResultPanel?.ApplyTemplate();
            TB_DescResult?.ApplyTemplate();
            B_ResultPanel?.InvalidateMeasure();
            B_ResultPanel?.InvalidateArrange();
            TB_DescResult?.InvalidateMeasure();
            TB_DescResult?.InvalidateArrange();
            B_ResultPanel?.UpdateLayout();
            TB_DescResult?.InvalidateVisual();
            B_ResultPanel?.InvalidateVisual();
        }

        private void Img2Desc_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes on becoming visible when a refresh was deferred, or when there is result
            // text whose layout may be stale.
            if (IsVisible && (resultPresentationRefreshPendingOnLoad || !string.IsNullOrWhiteSpace(TB_DescResult?.Text)))
            {
                ScheduleResultPresentationRefresh();
            }
        }

        /// <summary>
        /// In hosted mode it collapses the upload and operation areas. Otherwise it shows the
        /// history panel if the main window's parameter panel is already open. Only the first call
        /// builds the service list.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            if (HostedAsSubTool)
            {
                // The first two grid rows are collapsed only when they exist, so a layout with
                // fewer rows is left as is.
                if (G_Img2DescRoot != null && G_Img2DescRoot.RowDefinitions.Count >= 2)
                {
                    G_Img2DescRoot.RowDefinitions[0].Height = new GridLength(0);
                    G_Img2DescRoot.RowDefinitions[1].Height = new GridLength(0);
                }
                if (G_UploadImage != null)
                {
                    G_UploadImage.Visibility = Visibility.Collapsed;
                }
                if (G_Img2DescOpBar != null)
                {
                    G_Img2DescOpBar.Visibility = Visibility.Collapsed;
                }
                // Normalises a null text to empty so later appends and length checks have a string
                // to work on.
                if (TB_DescResult != null && TB_DescResult.Text == null)
                {
                    TB_DescResult.Text = "";
                }
                if (G_Processing != null)
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                }
                ShowProcessingPreview(false);
            }
            else if (mainWindow.isParamPanelOpen)
            {
                ensureHistoryPanel();
                mainWindow.SetColWindowContent(historyPanel);
                historyPanel.Init(this);
                isHistoryPanelOpen = true;
            }

            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
            initImg2DescServers();
        }

        /// <summary>
        /// 【历史】
        /// 打开生成历史
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_OpenHistoryPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            toggleHistoryPanel();
        }

        /// <summary>
        /// Does nothing before doInit has supplied mainWindow, or in hosted mode. Otherwise it
        /// flips the open flag, initialises the panel only when opening, and tells the main window
        /// to show or hide the side column.
        /// </summary>
        private void toggleHistoryPanel()
        {
            if (mainWindow == null || HostedAsSubTool)
            {
                return;
            }

            ensureHistoryPanel();
            mainWindow.SetColWindowContent(historyPanel);
            isHistoryPanelOpen = !isHistoryPanelOpen;
            if (isHistoryPanelOpen)
            {
                historyPanel.Init(this);
            }
            mainWindow.openParamPanel(isHistoryPanelOpen, true);
        }

        /// <summary>
        /// Creates the history panel once, so toggling reuses the same instance and whatever state
        /// it holds.
        /// </summary>
        private void ensureHistoryPanel()
        {
            if (historyPanel != null)
            {
                return;
            }

            historyPanel = new AIDesktopTools.Modules.Components.Img2DescHistory();
        }


        #region 图片转提示词

        /// <summary>
        /// 图生文服务列表
        /// </summary>
        private void initImg2DescServers()
        {
            // Rebuilds the list from scratch, which language changes rely on to retranslate the
            // title. It always yields exactly one Qwen entry.
            Img2DescItems.Clear();
            bool isEn = LanguageManager.CurrentLanguage == "en-US";

            img2DescServerData = new AIDesktopTools.DataItems.Img2DescServerData();
            img2DescServerData.title = isEn ? "Qwen Prompt Reverse (Limited Free)" : "Qwen-提示词反推(限免)";
            // api_name, not the title, is what doImg2Desc compares against to choose the service
            // branch.
            img2DescServerData.api_name = "QwenVLImg2PromptAPI";
            Img2DescItems.Add(img2DescServerData);

            // Selecting index 0 points the combo box at the new entry. img2DescServerData was
            // already assigned above, so the two agree even if no selection event fires.
            CB_Img2DescServer.SelectedIndex = 0;
        }

        /// <summary>
        /// 【功能】
        /// 复制生图regenerate_prompt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_CopyDesc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CopyResult();
        }

        /// <summary>
        /// 【功能】
        /// 图片转提示词
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_GenDesc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GenerateExternally();
        }

        /// <summary>
        /// An empty path clears the selection. A non-empty path that does not exist leaves the
        /// previous selection untouched. No preview is updated in either case.
        /// </summary>
        public void SetInputImage(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                selected_upfile = "";
                return;
            }
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                selected_upfile = path;
            }
        }

        /// <summary>
        /// Interlocked.Increment returns the new value, so when generationVersion is 3 the new run
        /// gets id 4 and older callbacks holding 3 are ignored. With no existing file, it reports
        /// the error and raises GenerationStateChanged(false).
        /// </summary>
        public void GenerateExternally()
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            if (File.Exists(selected_upfile))
            {
                activeGenerationId = Interlocked.Increment(ref generationVersion);
                doImg2Desc();
                return;
            }
            MessageBoxUtils.UCError(isEn ? "Please select an image" : "请选择上传图片", this);
            GenerationStateChanged?.Invoke(false);
        }

        /// <summary>
        /// Bumping only generationVersion makes every in-flight callback and stream event for the
        /// current run fail IsCurrentGeneration. For example, run id 4 followed by a cancel gives
        /// version 5. The UI reset is marshalled to the main thread.
        /// </summary>
        public void CancelGeneration()
        {
            Interlocked.Increment(ref generationVersion);
            SysUtils.RunOnMain(() =>
            {
                progressTimer?.Stop();
                if (G_Processing != null)
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                }
                ShowProcessingPreview(false);
                Img2Descing(false);
            });
        }

        /// <summary>
        /// Copies any non-empty text in the result box, which includes the hint text written by
        /// initDefaultHintText.
        /// </summary>
        public void CopyResult()
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            string content = TB_DescResult.Text;
            if (content.Length > 0)
            {
                SysUtils.SetTextToClipboard(content);
                MessageBoxUtils.UCSuccess(isEn ? "Copied" : "复制成功", this);
                return;
            }
            MessageBoxUtils.UCError(isEn ? "Please upload an image first" : "请先上传图片生成内容", this);
        }

        private void CB_Img2DescServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox)sender;
            img2DescServerData = (AIDesktopTools.DataItems.Img2DescServerData)cb.SelectedItem;
        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            Img_Img2DescServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_Img2DescServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// Blank content is ignored, so the current result text stays as it was.
        /// </summary>
        internal void ApplyHistoryResult(string content)
        {
            // 预览条目只恢复文本结果，不能把文件名误写入提示词输入区。
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }
            TB_DescResult.Text = content;
        }

        /// <summary>
        /// 上传预览
        /// </summary>
        /// <param name="isShow"></param>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                G_Select_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                return;
            }

            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            G_Select_Image.Visibility = Visibility.Collapsed;
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 保存图片描述历史。
        /// </summary>
        /// <param name="text">生成结果文本</param>
        /// <param name="imagePath">与本次结果绑定的参考图路径；为空时回退当前已上传图片</param>
        private void SaveHistoryText(string text, string imagePath = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            string referenceImage = imagePath ?? selected_upfile;
            if (HostedAsSubTool)
                EditHistoryStore.AddHistory(referenceImage, referenceImage, text,
                    "QwenVLImg2PromptAPI", LanguageManager.GetString("Edit_ReversePrompt"));
            else
                Img2DescHistoryStore.AddHistory(text, referenceImage);
        }

        /// <summary>
        /// Order matters: the preview swap, the progress bar and the disabled button are set up
        /// before the result box is cleared. That clear also triggers a presentation refresh
        /// through TextChanged.
        /// </summary>
        private void startGening()
        {
            ShowProcessingPreview(true);
            startProgressTimer();
            updateGenStatus("gening");
            Img2Descing(true);
            TB_DescResult.Text = "";
        }

        /// <summary>
        /// Callbacks and stream events call this from other threads, so all UI changes run through
        /// SysUtils.RunOnMain. The bar jumps to 100 because the timer never goes past 94.
        /// </summary>
        private void stopGening()
        {
            SysUtils.RunOnMain(() =>
            {
                Img2Descing(false);
                PB_Status.Progress = 100;
                progressTimer?.Stop();
                G_Processing.Visibility = Visibility.Collapsed;
                updateGenStatus("end");
                ShowProcessingPreview(false);
            });
        }

        /// <summary>
        /// Shows either the processing preview or the result panel, never both. The preview image
        /// is loaded only when the selected file still exists.
        /// </summary>
        private void ShowProcessingPreview(bool show)
        {
            SysUtils.RunOnMain(() =>
            {
                if (G_ProcessingPreview != null)
                {
                    G_ProcessingPreview.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }
                if (B_ResultPanel != null)
                {
                    B_ResultPanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
                }
                if (show && Img_ProcessingPreview != null && !string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    Img_ProcessingPreview.Source = ImageUtils.getImageSource(selected_upfile);
                }
            });
        }

        /// <summary>
        /// 图片转提示词
        /// </summary>
        private void doImg2Desc(bool isRetryCall = false)
        {
            // Retries do not change activeGenerationId, so their callbacks still count as current
            // unless the run was cancelled meanwhile.
            int generationId = activeGenerationId;
            // Only a fresh run resets the retry count and decides guest mode, either forced or
            // because there is no login token. Retries keep the guest decision, which
            // HasReplicatePredictionError may have switched on.
            if (!isRetryCall)
            {
                cur_error_retry_count = 0;
                string token0 = Config.get()?.UserBaseInfo?.Token ?? "";
                img2DescGuestModeThisRun = img2DescForceGuestMode || string.IsNullOrEmpty(token0);
            }

            bool isEn = LanguageManager.CurrentLanguage == "en-US";

            // With error_retry_count 3, HandleReplicateFailure advances the count 0→1 and 1→2 with
            // real retries, then 2→3. That third re-entry stops here with a message, so at most
            // three requests are sent per run.
            if (isRetryCall && cur_error_retry_count >= error_retry_count)
            {
                var error = isEn ? "Too many failures, please try again later" : "失败次数过多，请稍后重试";
                MessageBoxUtils.UCError(error, this);
                cur_error_retry_count = 0;
                GenerationStateChanged?.Invoke(false);
                return;
            }

            string api_name = img2DescServerData.api_name;
            // "Not_Select" is treated as the placeholder entry meaning no service was chosen.
            if (api_name.Equals("Not_Select"))
            {
                var error = isEn ? "Please select a labeling program" : "请选择打标签的程序";
                MessageBoxUtils.UCError(error, this);
                GenerationStateChanged?.Invoke(false);
                return;
            }

            string tempPath = Path.Combine(SysUtils.GetAppRootPath(), "cache");
            FileUtils.CreateDirectory(tempPath, false);
            // The generation id and a random suffix keep runs from writing to the same cache file.
            string inputPath = Path.Combine(tempPath, "img2desc_" + generationId + "_" + ComUtils.GenRandNumString(8) + ".jpg");

            // The resized copy is what gets uploaded. The File.Exists check also catches a resize
            // that reported success without writing the file.
            if (!ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 960, inputPath) || !File.Exists(inputPath))
            {
                var error = isEn ? "Error processing image file, please check permissions" : "预处理图片文件时发生了意外，请检查权限";
                MessageBoxUtils.UCError(error, this);
                GenerationStateChanged?.Invoke(false);
                return;
            }

            if (api_name.Equals("ReplicateLlava13BAPI"))
            {
                startGening();
                if (replicateLlava13BAPI == null)
                {
                    replicateLlava13BAPI = new ReplicateLlava13BAPI();
                }
                // Only a successful first reply leads anywhere: it supplies a stream URL, and the
                // text then arrives as HttpStreamEvent broadcasts handled in
                // MsgBroadcaster_MsgReceived.
                replicateLlava13BAPI.predictions(inputPath, (ResponseData resp) =>
                {
                    if (!IsCurrentGeneration(generationId))
                    {
                        return;
                    }
                    string generationStatus = GetPredictionStatus(resp);
                    // stopGening runs before HandleReplicateFailure because a retry calls
                    // startGening again, which restarts the progress bar from 0.
                    if (HasReplicatePredictionError(resp, generationStatus, out string predictionErrorMsg, out bool canRetry))
                    {
                        stopGening();
                        HandleReplicateFailure(predictionErrorMsg, canRetry);
                        return;
                    }

                    // Success resets the retry count so a later failure in this run gets a full
                    // budget again.
                    MsgBroadcaster.UpdateScoreEvent();
                    cur_error_retry_count = 0;
                    string streamUrl = GetStreamUrl(resp);
                    if (string.IsNullOrEmpty(streamUrl))
                    {
                        stopGening();
                        bool isEnLocal = LanguageManager.CurrentLanguage == "en-US";
                        HandleReplicateFailure(isEnLocal ? "Server did not return stream URL" : "服务器未返回任务流地址", true);
                        return;
                    }
                    replicateLlava13BAPI.GetStream(streamUrl);
                }, img2DescGuestModeThisRun);
            }
            else if (api_name.Equals("QwenVLImg2PromptAPI"))
            {
                startGening();
                TB_DescResult.Text = "";
                if (qwenVLImg2PromptAPI == null)
                {
                    qwenVLImg2PromptAPI = new QwenVLImg2PromptAPI();
                }
                // In hosted mode the service is told not to keep its own description history;
                // SaveHistoryText sends the result to EditHistoryStore instead.
                bool saveDescHistory = !HostedAsSubTool;
                qwenVLImg2PromptAPI.predictions(inputPath, (ResponseData resp) =>
                {
                    if (!IsCurrentGeneration(generationId))
                    {
                        return;
                    }
                    // Any current reply ends the busy state before checking for errors, so the
                    // button is re-enabled on both success and failure.
                    stopGening();
                    bool isEnResp = LanguageManager.CurrentLanguage == "en-US";

                    // Besides transport errors, any reply whose "code" is not 1 counts as failed.
                    // The message comes from "msg", or from ErrorInfo when that is empty.
                    if (resp.IsError(r => r.GetInt("code") != 1))
                    {
                        string err = resp.GetString("msg");
                        if (string.IsNullOrEmpty(err)) err = resp.ErrorInfo;
                        MessageBoxUtils.UCError((isEnResp ? "Generation failed: " : "生成失败：") + err, this);
                        return;
                    }

                    MsgBroadcaster.UpdateScoreEvent();
                    cur_error_retry_count = 0;
                    // The text is read from the nested "msg.output" path of the reply.
                    string replyText = resp.GetString("msg.output");
                    if (string.IsNullOrEmpty(replyText))
                    {
                        MessageBoxUtils.UCError(isEnResp ? "No result, please try again later" : "未获取到生成结果，请稍后重试", this);
                        return;
                    }

                    TB_DescResult.Text = replyText;
                    SaveHistoryText(replyText);
                }, img2DescGuestModeThisRun, saveDescHistory);
            }
            else
            {
                // Any api_name other than the two handled ones is rejected before a request is
                // sent.
                MessageBoxUtils.UCError(isEn ? "Only configured prompt APIs are supported" : "当前仅支持已配置的提示词接口", this);
                GenerationStateChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// 【图片转提示词】状态
        /// </summary>
        /// <param name="isDescing"></param>
        private void Img2Descing(bool isDescing)
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            if (isDescing)
            {
                Btn_GenDesc.Content = isEn ? "Generating..." : "生成中...";
                Btn_GenDesc.IsEnabled = false;
            }
            else
            {
                Btn_GenDesc.Content = isEn ? "Generate" : "提示词生成";
                Btn_GenDesc.IsEnabled = true;
            }
            GenerationStateChanged?.Invoke(isDescing);
        }

        #endregion




        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed pick replaces the current image. The filter allows png, jpg and
            // gif.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    showUploadPreview();
                }
            }, "*.png|*.png|*.jpg|*.jpg|*.gif|*.gif");
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                return;
            }
            e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Only the first dropped file is used, and its type is not checked before the preview
        /// tries to load it.
        /// </summary>
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                showUploadPreview();
            }
        }

        #region MainWindow基础

        /// <summary>
        /// Subscriptions made here are removed in UserControl_Unloaded, so repeated load and unload
        /// cycles do not stack handlers. Each load also rewrites the hint text in standalone mode.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged += OnLanguageChanged;
            initDefaultHintText();
            ScheduleResultPresentationRefresh();
        }

        /// <summary>
        /// Rebuilding the list retranslates the service title. The hint text then replaces whatever
        /// is in the result box.
        /// </summary>
        private void OnLanguageChanged()
        {
            initImg2DescServers();
            initDefaultHintText();
        }

        /// <summary>
        /// 默认提示文字
        /// </summary>
        private void initDefaultHintText()
        {
            // In hosted mode the result box starts empty (set in doInit) instead of showing the
            // instructions.
            if (HostedAsSubTool)
            {
                return;
            }
            if (LanguageManager.CurrentLanguage == "en-US")
            {
                TB_DescResult.Text = "Please upload or capture an image in the upload area above, then select a vision model from the list below, click \"Generate\", and wait 10-20 seconds to get results like below\n\n\"The image features a spacious living room with a large dining table in the center. The table is surrounded by several chairs, with some placed on each side and others positioned around the table. Above the dining table, there is a chandelier hanging from the ceiling, adding a touch of elegance to the room. In addition to the dining area, there is a kitchen space with a refrigerator visible in the background. A potted plant can be seen in the room, placed near the dining table, and a vase is also present on the table, adding to the room's decoration.\"";
                return;
            }
            TB_DescResult.Text = "请在传图窗口上传或截图一张图片，然后在下方功能列表中选择对应的视觉模型，点击\"提示词生成\"，等到10-20秒即可得到类似下方的结果\n\n\"The image features a spacious living room with a large dining table in the center. The table is surrounded by several chairs, with some placed on each side and others positioned around the table. Above the dining table, there is a chandelier hanging from the ceiling, adding a touch of elegance to the room. In addition to the dining area, there is a kitchen space with a refrigerator visible in the background. A potted plant can be seen in the room, placed near the dining table, and a vase is also present on the table, adding to the room's decoration.\"";
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // Status updates for the Replicate service replace the whole result text and are not
            // filtered by generation.
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateGeningStatus))
            {
                GeningStatusData data = (GeningStatusData)(e.Data.ObjectData);
                if (data.api_name.Equals("ReplicateLlava13BAPI"))
                {
                    SysUtils.RunOnMain(() =>
                    {
                        TB_DescResult.Text = data.status;
                    });
                }
            }
            else if (e.Data.Action.Equals(MsgBroadcastAction.HttpStreamEvent))
            {
                HttpStreamData streamData = (HttpStreamData)(e.Data.ObjectData);
                // Stream events are ignored while activeGenerationId is 0 (nothing started) or
                // after CancelGeneration has moved generationVersion on.
                if (streamData != null && IsCurrentGeneration(activeGenerationId))
                {
                    if (streamData.Status == HttpStreamStatus.Success)
                    {
                        if (streamData.Tag.Name.Equals("ReplicateLlava13BAPI"))
                        {
                            string stream_data = streamData.StringData;
                            // Only lines carrying the "data: " prefix are appended, and the first
                            // five characters are cut off before appending.
                            if (stream_data.StartsWith("data: "))
                            {
                                stream_data = stream_data.Substring(5);
                                SysUtils.RunOnMain(() =>
                                {
                                    TB_DescResult.Text += stream_data;
                                });
                            }
                        }
                        else if (streamData.Tag.Name.Equals("QwenVLImg2PromptAPI"))
                        {
                            HandleQwenVLStream(streamData.StringData);
                        }
                    }
                    else if (streamData.Status == HttpStreamStatus.Error)
                    {
                        MessageBoxUtils.Error(streamData.StringData);
                        stopGening();
                    }
                    else if (streamData.Status == HttpStreamStatus.Finished)
                    {
                        stopGening();
                        SysUtils.RunOnMain(() =>
                        {
                            if (streamData.Tag.Name.Equals("QwenVLImg2PromptAPI") && string.IsNullOrWhiteSpace(TB_DescResult.Text))
                            {
                                // If the Qwen stream ends with no visible text, a plain
                                // non-streaming request is made as a fallback. Otherwise the
                                // accumulated text is saved to history.
                                triggerQwenVlFallback();
                            }
                            else
                            {
                                SaveHistoryText(TB_DescResult.Text);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Turns one server-sent line into text to append. Example: data:
        /// {"choices":[{"delta":{"content":[{"text":"A cat"}]}}]} appends "A cat". Valid JSON
        /// matching none of the three shapes appends nothing.
        /// </summary>
        private void HandleQwenVLStream(string rawLine)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                return;
            }

            // 过滤掉 SSE 的 [DONE] 控制信号
            string payload = rawLine;
            if (payload.StartsWith("data:"))
            {
                // The prefix is removed and the rest trimmed, so both "data:{...}" and "data:
                // {...}" parse the same way.
                payload = payload.Substring(5).Trim();
            }
            if (payload.Equals("[DONE]", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string append = "";
            try
            {
                JObject obj = JObject.Parse(payload);

                // 1) 增量格式：choices[0].delta.content = [{ "text": "..." }]
                JToken contentArr = obj["choices"]?[0]?["delta"]?["content"];
                // HasValues is false for a content given as a plain string, so only array-of-parts
                // content is read here and in the next step.
                if (contentArr != null && contentArr.HasValues)
                {
                    foreach (JToken part in contentArr)
                    {
                        string t = part["text"]?.ToString();
                        if (!string.IsNullOrEmpty(t))
                        {
                            append += t;
                        }
                    }
                }

                // 2) 为空时回退到 message.content（终态格式）
                if (append.Length == 0)
                {
                    JToken msgArr = obj["choices"]?[0]?["message"]?["content"];
                    if (msgArr != null && msgArr.HasValues)
                    {
                        foreach (JToken part in msgArr)
                        {
                            string t = part["text"]?.ToString();
                            if (!string.IsNullOrEmpty(t))
                            {
                                append += t;
                            }
                        }
                    }
                }

                // 3) 仍为空时尝试 output.choices[0].message.content[0].text
                if (append.Length == 0)
                {
                    string nativeText = obj["output"]?["choices"]?[0]?["message"]?["content"]?[0]?["text"]?.ToString();
                    if (!string.IsNullOrEmpty(nativeText))
                    {
                        append = nativeText;
                    }
                }
            }
            catch
            {
                // 4) 不是 JSON 时直接当纯文本增量追加
                append = payload;
            }

            if (append.Length > 0)
            {
                // The append runs on the main thread because stream events may arrive on a worker
                // thread.
                SysUtils.RunOnMain(() =>
                {
                    TB_DescResult.Text += append;
                });
            }
        }

        /// <summary>
        /// Sends the original selected_upfile rather than the resized cache copy, and passes false
        /// where doImg2Desc passes saveDescHistory. It keeps the current generation id so a cancel
        /// still discards its reply.
        /// </summary>
        private void triggerQwenVlFallback()
        {
            int generationId = activeGenerationId;
            if (qwenVLImg2PromptAPI == null)
            {
                qwenVLImg2PromptAPI = new QwenVLImg2PromptAPI();
            }
            qwenVLImg2PromptAPI.predictions(selected_upfile, (ResponseData resp) =>
            {
                if (!IsCurrentGeneration(generationId))
                {
                    return;
                }
                SysUtils.RunOnMain(() =>
                {
                    bool isEnDesc = LanguageManager.CurrentLanguage == "en-US";
                    if (resp.IsError(r => r.GetInt("code") != 1))
                    {
                        string err = resp.GetString("msg");
                        if (string.IsNullOrEmpty(err)) err = resp.ErrorInfo;
                        MessageBoxUtils.UCError((isEnDesc ? "Generation failed: " : "生成失败：") + err, this);
                        return;
                    }
                    string replyText = resp.GetString("msg.output");
                    if (string.IsNullOrEmpty(replyText))
                    {
                        MessageBoxUtils.UCError(isEnDesc ? "No result, please try again later" : "未获取到生成结果，请稍后重试", this);
                        return;
                    }
                    TB_DescResult.Text = replyText;
                    SaveHistoryText(replyText);
                });
            }, img2DescGuestModeThisRun, false);
        }

        /// <summary>
        /// Id 0 is never current, because every started run receives an incremented id of at least
        /// 1. Volatile.Read is used because callbacks read the counter from other threads.
        /// </summary>
        private bool IsCurrentGeneration(int generationId)
        {
            return generationId != 0 && Volatile.Read(ref generationVersion) == generationId;
        }

        /// <summary>
        /// Both known statuses leave the label collapsed; "gening" only updates its text. Any other
        /// status string is ignored.
        /// </summary>
        private void updateGenStatus(string status)
        {
            SysUtils.RunOnMain(() =>
            {
                bool isEnGen = LanguageManager.CurrentLanguage == "en-US";
                if (status.Equals("gening"))
                {
                    TBL_GenStatus.Visibility = Visibility.Collapsed;
                    TBL_GenStatus.Text = isEnGen ? "Generating..." : "生成中...";
                }
                else if (status.Equals("end"))
                {
                    TBL_GenStatus.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// 启动进度条
        /// </summary>
        private void startProgressTimer()
        {
            // The tick handler is attached only once, when the timer is first created, so restarts
            // do not add handlers.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    progress++;
                    // With progress_max 100 the bar stops at 94, reached after 94 one-second
                    // ticks, and waits there until stopGening sets 100.
                    if (progress < progress_max - 5)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                        });
                    }
                };
            }

            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            G_Processing.Visibility = Visibility.Visible;
            // Each run restarts the count from 0 even if the timer was still running from an
            // earlier run.
            progress = 0;
            progressTimer.Start();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }





        /// <summary>
        /// 【图片框功能】
        /// 粘贴图片
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Border b = (Border)sender;
            string upfile = SysUtils.PasteImage();
            // The pasted image is used only when the clicked Border's Tag is "Constraint". Other
            // tags do nothing.
            string tag = b.Tag.ToString();
            if (upfile != null && File.Exists(upfile))
            {
                if (tag.Equals("Constraint"))
                {
                    selected_upfile = upfile;
                    showUploadPreview(true);
                }
            }
        }

        /// <summary>
        /// A right click goes through the same paste path as a left click.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// 【图片框功能】
        /// 清除预览图
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        #endregion

        #region 返回结果解析

        /// <summary>
        /// Tries each path in order and returns the first one that exists with non-blank text. For
        /// example, if "msg.status" is missing and "status" is "succeeded", it returns "succeeded".
        /// Returns empty when none match.
        /// </summary>
        private string GetResponseValue(ResponseData resp, params string[] paths)
        {
            foreach (string path in paths)
            {
                if (resp.IsPathExists(path))
                {
                    string value = resp.GetString(path);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            return string.Empty;
        }

        private string GetPredictionStatus(ResponseData resp)
        {
            // Normalises the status, so " Failed " becomes "failed" and matches the comparisons in
            // HasReplicatePredictionError.
            return GetResponseValue(resp, "msg.status", "status", "data.status")?.Trim().ToLowerInvariant() ?? string.Empty;
        }

        private string GetStreamUrl(ResponseData resp)
        {
            // Candidate locations for the stream URL, checked in this order.
            return GetResponseValue(resp, "msg.urls.stream", "msg.stream", "msg.stream_url", "data.urls.stream", "data.stream");
        }

        /// <summary>
        /// Checks in order: transport error (retryable), business code 0, a failed or cancelled
        /// status (not retryable), then a reply with neither status nor stream URL (retryable). A
        /// missing "code" counts as 1. A code other than 0 or 1 goes on to the status checks.
        /// </summary>
        private bool HasReplicatePredictionError(ResponseData resp, string status, out string message, out bool retryable)
        {
            message = "";
            retryable = false;
            bool isEn = LanguageManager.CurrentLanguage == "en-US";

            if (resp.IsError())
            {
                message = resp.GetErrorInfo();
                retryable = true;
                return true;
            }

            int code = resp.IsPathExists("code") ? resp.GetInt("code") : 1;
            if (code == 0)
            {
                string bizMsg = resp.IsPathExists("msg") ? resp.GetString("msg") : "";
                if (!string.IsNullOrWhiteSpace(bizMsg))
                {
                    if (bizMsg.Equals("INVALID_TOKEN", StringComparison.OrdinalIgnoreCase) || bizMsg.Equals("TOKEN_EXPIRED", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first token rejection switches to guest mode and retries with an
                        // empty message. img2DescForceGuestMode stays true, so later runs start as
                        // guest too. A rejection while already in guest mode is final.
                        if (!img2DescGuestModeThisRun)
                        {
                            img2DescForceGuestMode = true;
                            img2DescGuestModeThisRun = true;
                            message = "";
                            retryable = true;
                        }
                        else
                        {
                            message = isEn ? "Login may have expired, please login again" : "登录状态可能已失效，请先点击头像重新登录后再试";
                            retryable = false;
                        }
                    }
                    else
                    {
                        // Any other business message is shown as-is and is not retried.
                        message = bizMsg;
                    }
                }
                else
                {
                    message = isEn ? "Server returned failure" : "服务器返回失败";
                }
                return true;
            }

            if (status.Equals("failed") || status.Equals("canceled"))
            {
                message = GetResponseValue(resp, "msg.error", "error");
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = isEn ? "Server returned failure status" : "服务器返回失败状态";
                }
                return true;
            }

            if (string.IsNullOrEmpty(status) && string.IsNullOrEmpty(GetStreamUrl(resp)))
            {
                message = isEn ? "Server returned invalid data format" : "服务器返回数据格式异常";
                retryable = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A retryable failure within budget re-enters doImg2Desc with isRetryCall true. Otherwise
        /// the count resets and an error is shown, using a generic message when none was given,
        /// such as after the guest-mode switch.
        /// </summary>
        private void HandleReplicateFailure(string message, bool retryable)
        {
            if (retryable && cur_error_retry_count < error_retry_count)
            {
                cur_error_retry_count++;
                doImg2Desc(true);
                return;
            }

            cur_error_retry_count = 0;
            if (string.IsNullOrWhiteSpace(message))
            {
                bool isEnLocal = LanguageManager.CurrentLanguage == "en-US";
                message = isEnLocal ? "Prompt generation failed, please try again later" : "提示词生成失败，请稍后重试";
            }
            MessageBoxUtils.UCError(message, this);
        }

        #endregion
    }
}
