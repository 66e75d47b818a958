/*
 * Lets the user pick a constraint image and one of two render types, then submits genNums
 * prediction requests and polls each resulting task until an upscaled image can be downloaded.
 * doGen builds the request and sends it through the API chosen by renderType.
 * handlePredictionsResp queues each returned task id. The background loop from initQueue dequeues
 * tasks and calls query, and handleQuery requeues, retries or passes a finished URL to
 * doDownImage. taskQueue is shared between that thread and the API callbacks under a lock, and
 * curGenNums counts outstanding results until isGening is cleared. doInit must run first, because
 * it stores the cloud service, creates both APIs and starts the polling thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.Components
{
    public partial class WR_CST_RSD_SuRender : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Polling thread created by initQueue; it keeps looping while taskQueueWorking is true.
        /// </summary>
        private Thread taskQueueThread;
        private WR_CloudService wr_CloudService;
        /// <summary>
        /// Mirrors the prompt toggle; doGen reads TOB_EnablePrompt.IsChecked directly rather than
        /// this field.
        /// </summary>
        private bool enablePrompt = false;
        /// <summary>
        /// JSON text of the last request dictionary built in doGen, with the file map nested as an
        /// object.
        /// </summary>
        private string renderConfig;
        private ReplitscreenrenderAPI replitscreenrenderAPI;
        private ReplitcolleagerenderAPI replitcolleagerenderAPI;
        private int requeueCountCur = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Bound through DataContext; the setter raises a change only when a different collection
        /// is assigned, while InitRenderTypeOptions clears and refills the same instance, which the
        /// ObservableCollection reports itself.
        /// </summary>
        public ObservableCollection<RenderTypeOption> RenderTypeOptions
        {
            get { return renderTypeOptions; }
            set
            {
                if (renderTypeOptions != value)
                {
                    renderTypeOptions = value;
                    OnPropertyChanged("RenderTypeOptions");
                }
            }
        }

        private ObservableCollection<RenderTypeOption> renderTypeOptions = new ObservableCollection<RenderTypeOption>();

        /// <summary>
        /// Shared by the polling thread and the API callbacks; every access in this class locks on
        /// the queue object itself.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Set to false by Dispose so the polling loop exits at its next check, which can come
        /// after a 2-second idle sleep.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Guards doInit so the service, APIs and thread are set up once.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the chosen constraint image; empty means none, and doGen refuses to run unless
        /// the file exists.
        /// </summary>
        private string constraint_image = "";

        private string ref_image = "";
        /// <summary>
        /// Either "StructFirst" or "EffectFirst"; it picks both the API used for submission and the
        /// cost shown in the button tips.
        /// </summary>
        private string renderType = "StructFirst";
        /// <summary>
        /// Number of prediction requests sent by one doGen call.
        /// </summary>
        private int genNums = 1;
        /// <summary>
        /// Outstanding results of the current batch; each terminal outcome (failure, empty URL,
        /// final download) lowers it, and isGening is cleared once it reaches zero or below.
        /// </summary>
        private int curGenNums = 1;
        private int requeueCount = 3;
        /// <summary>
        /// Caps both the requeues after a query error and the download retries, each counted on its
        /// own TaskQueueData field.
        /// </summary>
        private int redownCount = 3;

        public WR_CST_RSD_SuRender()
        {
            InitializeComponent();
            // Binding to itself lets the XAML reach RenderTypeOptions without a separate view
            // model.
            this.DataContext = this;
        }

        /// <summary>
        /// Repeated calls do nothing. The polling thread starts before the API objects exist, but
        /// tasks are only queued by doGen responses, which need those APIs.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit) return;
            isFirstInit = false;
            this.wr_CloudService = wr_CloudService;
            this.initQueue();
            replitscreenrenderAPI = new ReplitscreenrenderAPI();
            replitcolleagerenderAPI = new ReplitcolleagerenderAPI();
            InitRenderTypeOptions();
        }

        /// <summary>
        /// Rebuilds the two options with localized titles that embed each type's cost. With
        /// preserveSelection, the current renderType is kept if it matches an option; otherwise
        /// index 0 wins. For example, renderType "EffectFirst" with preserveSelection true selects
        /// index 1, while preserveSelection false selects index 0 and resets renderType to
        /// "StructFirst".
        /// </summary>
        private void InitRenderTypeOptions(bool preserveSelection = false)
        {
            var selectedValue = preserveSelection ? renderType : null;
            RenderTypeOptions.Clear();
            RenderTypeOptions.Add(new RenderTypeOption
            {
                Title = string.Format(LanguageManager.GetString("Cloud_KeepFurniturePerspective"), AIDesktopTools.DataItems.APICost.RunpodComfyAPI_SuRender.getStructFirstValue()),
                Value = "StructFirst"
            });
            RenderTypeOptions.Add(new RenderTypeOption
            {
                Title = string.Format(LanguageManager.GetString("Cloud_CorrectFurniturePerspective"), AIDesktopTools.DataItems.APICost.RunpodComfyAPI_SuRender.getEffectFirstValue()),
                Value = "EffectFirst"
            });

            if (RenderTypeOptions.Count > 0)
            {
                var targetIndex = 0;
                if (!string.IsNullOrEmpty(selectedValue))
                {
                    // ToList copies the collection only to use FindIndex; an unmatched value gives
                    // -1 and keeps targetIndex at 0.
                    var matchedIndex = RenderTypeOptions.ToList().FindIndex(x => x.Value == selectedValue);
                    if (matchedIndex >= 0)
                    {
                        targetIndex = matchedIndex;
                    }
                }

                renderType = RenderTypeOptions[targetIndex].Value;
                if (CB_RenderSetting != null)
                {
                    // A changed index raises SelectionChanged, which writes the same renderType
                    // back and refreshes the tips again.
                    CB_RenderSetting.SelectedIndex = targetIndex;
                }
                // Keeps the button cost text in step with the chosen type even when the combo box
                // is not touched.
                updateScoreTipsByAPIType(renderType);
            }
        }

        /// <summary>
        /// Rebuilds option titles in the current language while keeping the chosen render type.
        /// </summary>
        public void RefreshLanguage()
        {
            InitRenderTypeOptions(preserveSelection: true);
        }

        /// <summary>
        /// Accepts any text: "EffectFirst" in any letter case resolves to "EffectFirst", and
        /// anything else, null included, resolves to "StructFirst". For example "effectfirst"
        /// becomes "EffectFirst" and "abc" becomes "StructFirst".
        /// </summary>
        public void ApplySkillRenderType(string value)
        {
            var resolved = string.Equals(value, "EffectFirst", StringComparison.OrdinalIgnoreCase)
                ? "EffectFirst"
                : "StructFirst";
            renderType = resolved;

            // Options can be empty before doInit; rebuilding with preserveSelection keeps the
            // renderType just set instead of falling back to index 0.
            if (RenderTypeOptions.Count == 0)
            {
                InitRenderTypeOptions(preserveSelection: true);
            }

            var targetIndex = RenderTypeOptions.ToList().FindIndex(option => string.Equals(option.Value, resolved, StringComparison.OrdinalIgnoreCase));
            // The index is only written when it differs, so no extra SelectionChanged is raised
            // for an unchanged choice.
            if (CB_RenderSetting != null && targetIndex >= 0 && CB_RenderSetting.SelectedIndex != targetIndex)
            {
                CB_RenderSetting.SelectedIndex = targetIndex;
            }
            updateScoreTipsByAPIType(renderType);
        }

        /// <summary>
        /// Null becomes an empty string. A blank prompt, or one that WindowRender reports as a
        /// built-in text-to-image prompt, counts as no prompt: the toggle goes off, the positive
        /// text box is disabled and filled with the collage template text. Otherwise the trimmed
        /// prompt is placed in the box and editing stays enabled.
        /// </summary>
        public void ApplySkillPrompt(string prompt)
        {
            var trimmed = prompt?.Trim() ?? "";
            var hasPrompt = !string.IsNullOrWhiteSpace(trimmed) && !WindowRender.IsBuiltInTextToImagePrompt(trimmed);
            enablePrompt = hasPrompt;

            if (TOB_EnablePrompt != null)
            {
                // Changing IsChecked raises the Checked or Unchecked handler, which also calls
                // EnablePrompt.
                TOB_EnablePrompt.IsChecked = hasPrompt;
            }

            if (wr_CloudService?.windowRender?.TB_PosText != null)
            {
                wr_CloudService.windowRender.TB_PosText.IsEnabled = hasPrompt;
                wr_CloudService.windowRender.TB_PosText.Text = hasPrompt ? trimmed : LanguageManager.GetString("Skills_CollagePromptTemplate");
            }

            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                // The negative prompt box is disabled in every case for this render mode.
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }



        /// <summary>
        /// The loop takes at most one task per pass and dispatches it by its own renderType. When
        /// the queue is empty it sleeps for 2 seconds before checking again. Tasks still in
        /// progress come back through handleQuery, so one task is polled repeatedly until it
        /// reaches a terminal state.
        /// </summary>
        private void initQueue()
        {
            if (this.taskQueueThread == null)
            {
                this.taskQueueThread = new System.Threading.Thread(() =>
                {
                    while (this.taskQueueWorking == true)
                    {
                        TaskQueueData taskQueueData = null;
                        lock (this.taskQueue)
                        {
                            if (this.taskQueue.Count > 0) taskQueueData = this.taskQueue.Dequeue();
                        }
                        if (taskQueueData != null)
                        {

                            // The type stored on the task at submission is used here, so changing
                            // the combo box afterwards does not change which API polls it. A task
                            // with any other value is dequeued and not put back.
                            string renderType = taskQueueData.renderType;
                            if (renderType.Equals("StructFirst"))
                            {
                                replitscreenrenderAPI.query(taskQueueData, (ResponseData resp) =>
                                {
                                    handleQuery(taskQueueData,resp);
                                });
                            }
                            else if (renderType.Equals("EffectFirst"))
                            {
                                replitcolleagerenderAPI.query(taskQueueData, (ResponseData resp) =>
                                {
                                    handleQuery(taskQueueData, resp);
                                });
                            }                          
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                });
            }
            // As a background thread it does not keep the process alive on exit.
            this.taskQueueThread.IsBackground = true;
            this.taskQueueThread.Start();
        }

        /// <summary>
        /// The predicate passed to IsError treats code 0 as a good reply. A good reply is read by
        /// msg.status and msg.upscale_status. Transport or code errors are retried up to
        /// redownCount times by putting the task back in the queue.
        /// </summary>
        private void handleQuery(TaskQueueData taskQueueData,ResponseData resp)
        {
            bool hasError = resp.IsError((ResponseData resp2) =>
            {
                return resp2.GetInt("code") == 0;
            });
            if (!hasError)
            {                                
                 
                string status = resp.GetString("msg.status");
                string upscale_status = resp.GetString("msg.upscale_status");

                
                // The presence of an "error" path overrides msg.status, so such a reply is handled
                // as failed.
                status = resp.IsPathExists("error") ? "failed" : status;

                // Either stage still processing puts the same task back for another poll.
                if(status.Equals("processing") || upscale_status.Equals("processing"))
                {
                    lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
                }
                else if (status.Equals("failed"))
                {
                    // A failed task advances the parent progress, shows the server's message and
                    // gives up its slot in the batch.
                    this.wr_CloudService.incParentSimProgressVal();
                    string error = resp.GetString("msg.error");
                    error = error.Length == 0 ? resp.GetString("msg.error") : error;
                    MessageBoxUtils.Error(error);
                    curGenNums--;
                    if (curGenNums <= 0)
                    {
                        this.wr_CloudService.isGening = false;
                    }

                }else if (status.Equals("succeeded") && upscale_status.Equals("completed"))
                {
                    this.wr_CloudService.incParentSimProgressVal();
                    // The image is taken from the upscaled output, which is only read once both
                    // the render and the upscale have finished.
                    string img_url = resp.GetString("msg.upscaled_output");

                    // An empty upscaled URL ends this task here and gives up its generation slot.
                    if (img_url == null || img_url.Length == 0)
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        curGenNums--;
                        if (curGenNums <= 0)
                        {
                            this.wr_CloudService.isGening = false;
                        }
                        return;
                    }

                    string np_imgurl = img_url;
                    string tmpdir = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(tmpdir, false);
                    // A random 16-digit name under cache\images keeps results from the same batch
                    // from overwriting each other.
                    tmpdir = tmpdir + "\\" + ComUtils.GenRandNumString(16) + ".png";
                    doDownImage(taskQueueData, np_imgurl, tmpdir);
                }


            }
            else
            {
                // Each retry winds the simulated progress back by elapsed seconds × current step ×
                // 0.002, then restarts the task's timer. For example, a step of 0.5 with 40
                // seconds elapsed gives progress_inc 20 and lowers sim_progress_sim_cur by 0.04.
                if (taskQueueData.requeue_count < redownCount)
                {
                    taskQueueData.requeue_count++;
                    double used_time = (System.DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                    double progress_inc = this.wr_CloudService.windowRender.sim_progress_step_cur * used_time;
                    this.wr_CloudService.windowRender.sim_progress_sim_cur -= progress_inc * 0.002;
                    taskQueueData.taskStartTime = System.DateTime.Now;
                    lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
                    MessageBoxUtils.Error("出错，已重新加入队列...");
                }
                else
                {
                    // Once retries are used up, the task is dropped without a message, but its
                    // slot is released and progress still advances.
                    curGenNums--;
                    if (curGenNums <= 0)
                    {
                        this.wr_CloudService.isGening = false;
                    }
                    this.wr_CloudService.incParentSimProgressVal();
                }
               
            }
            
        }

        /// <summary>
        /// Downloads through the screen-render API for both render types. On success it shows and
        /// saves the image, removes the boot_bg2 placeholder when it is the only entry, and adds
        /// the path to CloudGenImages. On failure it calls itself again until redown_count reaches
        /// redownCount, and then releases the slot and refreshes the run button.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData , string img_url, string file_path)
        {
            replitscreenrenderAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>{
                 bool hasError2 = resp2.IsError(null);
                 if (!hasError2)
                 {
                     this.wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                     this.wr_CloudService.windowRender.doSaveImage(false);
                     // Counts the result as finished before the gallery is updated, so the zero
                     // check below sees this image.
                     Interlocked.Decrement(ref curGenNums);
                    

                    // For example, a gallery holding only the placeholder path is emptied first,
                    // so the first real result replaces it instead of sitting beside it.
                    if (this.wr_CloudService.windowRender.CloudGenImages.Count == 1 && this.wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                    {
                        this.wr_CloudService.windowRender.CloudGenImages.Clear();
                    }
                    this.wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                    
                    if (curGenNums <= 0)
                    {
                        this.wr_CloudService.isGening = false;
                    }
                     
                 }
                 else
                 {
                     if (taskQueueData.redown_count < redownCount)
                     {
                         taskQueueData.redown_count++;

                         MessageBoxUtils.Error("下载失败，正在重试...");
                         // Retries reuse the same URL and file path, so a partly written file is
                         // replaced by the next attempt.
                         doDownImage(taskQueueData, img_url, file_path);
                     }
                     else
                     {
                         Interlocked.Decrement(ref curGenNums);
                         if (curGenNums <= 0)
                         {
                             this.wr_CloudService.isGening = false;
                         }
                         // Passes whether other results are still outstanding, so the run button
                         // reflects the rest of the batch.
                         this.wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                        }
                 }

             });
               
        }
         
        /// <summary>
        /// On load the prompt state is reset, a still-existing constraint image is shown again, and
        /// the button tips match the current type.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnablePrompt();   
            showUploadPreview(true);
            updateScoreTipsByAPIType(renderType);
        }

        /// <summary>
        /// Parses the configured cost for the given type as an integer; any other type leaves the
        /// score at 0.
        /// </summary>
        private void updateScoreTipsByAPIType(string type)
        {
            double score = 0;
            if (type.Equals("StructFirst")){
                score = int.Parse(AIDesktopTools.DataItems.APICost.RunpodComfyAPI_SuRender.getStructFirstValue());
            }
            else if(type.Equals("EffectFirst"))
            {
                score = int.Parse(AIDesktopTools.DataItems.APICost.RunpodComfyAPI_SuRender.getEffectFirstValue());
            }

            // Before doInit there is no service, and the button tips are left for later.
            if (wr_CloudService?.windowRender != null)
            {
                // Before doInit there is no service, so the button tips wait until a later call.
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(score));
            }
            
        }

        private void chkEnablePrompt()
        {
            // Passing an empty prompt switches the toggle off and puts the template text in the
            // prompt box.
            ApplySkillPrompt("");
        }

        /// <summary>
        /// Only signals the polling loop to stop; it does not wait for the thread or clear the
        /// queue.
        /// </summary>
        public void Dispose()
        {
            taskQueueWorking = false;
        }

        public void OnCloudExampleItem_MouseDownEvent()
        {
            // Choosing a cloud example resets the prompt state in the same way as loading the
            // control.
            ApplySkillPrompt("");
        }

        /// <summary>
        /// Sets the constraint image from the picker and refreshes the preview; jpg, jpeg and png
        /// files are offered.
        /// </summary>
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageInputSourcePicker.Show(sender as FrameworkElement, (bool IsOK, string img_path) => {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            var wid = Img_UploadConstraintPreview.ActualWidth;
                            var hei = Img_UploadConstraintPreview.ActualHeight;

                        });

                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the preview opens the same picker so the image can be replaced.
            ImageInputSourcePicker.Show(sender as FrameworkElement, (bool IsOK, string img_path) => {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Takes the first dropped path as soon as the drag enters. If that file does not exist,
        /// constraint_image still changes but the preview is left as it was.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] fileList = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = fileList[0];
                showUploadPreview();
            }
        }



        /// <summary>
        /// Returns false without sending anything for the Pub example or a missing constraint
        /// image, and returns true once every request has been sent. When no generation is running,
        /// the batch counter and the gallery are reset first.
        /// </summary>
        public bool doGen(System.Action action = null)
        {
            if (!wr_CloudService.isGening)
            {
                curGenNums = genNums;
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.switchImgPreviewLayout("cloud");
            }
            Dictionary<string, object> dic = new Dictionary<string, object>();
            var fileDic = new Dictionary<string, object>();
            
            // The Pub example is rejected before any upload, and before isGening is set.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {

                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                return false;
            } else
            {
                dic["example_type"] = wr_CloudService.curCloudExampleItem.Name;
            }

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return false;
            }
            // isGening is set only after both checks pass, so a rejected call leaves the service
            // state unchanged.
            wr_CloudService.windowRender.sim_progress_step = genNums;
            wr_CloudService.isGening = true;
            wr_CloudService.genCallback = action;
            var constraint_imgformat = ".jpg";

            var tmpdir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(tmpdir, false);
            var tmpimgCachePath = tmpdir + "\\temp_tre3d_constraint_img" + constraint_imgformat;
            // The image is resized by its longest side to 1024 into a fixed cache file, which each
            // call overwrites; that path is what the request uploads as input_image.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, tmpimgCachePath);
            fileDic["input_image"] = tmpimgCachePath;

            dic["async"] = "true";
            dic["_FILE_"] = fileDic;
            // The prompt is sent only when the toggle is on, the text is not blank, and it is not
            // a built-in prompt; otherwise enable_prompt is "0" and no prompt key is added.
            var enable_prompt = TOB_EnablePrompt.IsChecked;
            var prompt = wr_CloudService.windowRender.TB_PosText.Text?.Trim() ?? "";
            var hasExamplePrompt = enable_prompt == true && !string.IsNullOrWhiteSpace(prompt) && !WindowRender.IsBuiltInTextToImagePrompt(prompt);
            dic["enable_prompt"] = hasExamplePrompt ? "1" : "0";
            dic["cloud_service_type"] = wr_CloudService.cloud_service_type;
            dic["render_type"] = renderType;
            if (hasExamplePrompt)
            {
                dic["prompt"] = prompt;
            }

            JObject newDic = new JObject();

            // Flattens the request into JSON with every value as a string; only one level of
            // nested dictionary is expected, as used for the file map.
            foreach (var keyValuePair in dic)
            {
                if (keyValuePair.Value is Dictionary<string, object>)
                {
                    Dictionary<string, object> nestedDictionaryObject = (Dictionary<string, object>)keyValuePair.Value;
                    JObject nestedDictionary = new JObject();
                    foreach (var keyValuePair2 in nestedDictionaryObject)
                    {
                        nestedDictionary[keyValuePair2.Key] = keyValuePair2.Value.ToString();
                    }
                    newDic[keyValuePair.Key] = nestedDictionary;
                }
                else
                {
                    newDic[keyValuePair.Key] = keyValuePair.Value.ToString();
                }
            }

            renderConfig = "";
            renderConfig = newDic.ToString();

            wr_CloudService.windowRender.update_Btn_Run_Status(true);

            Dictionary<int, object> dic2 = new Dictionary<int, object>();
            // Key 0 carries the batch size to startSimGening.
            dic2[0] = genNums;

            wr_CloudService.windowRender.startSimGening(dic2);
            wr_CloudService.startSimProgress();


            // genNums separate prediction requests share the same request dictionary. Each
            // successful response queues its own task id for polling, under the render type
            // chosen at submission.
            string submitRenderType = renderType;
            for (var i = 0; i < genNums; i++)
            {
                if (submitRenderType.Equals("StructFirst"))
                {
                    replitscreenrenderAPI.predictions(dic, (ResponseData resp) =>
                    {
                        handlePredictionsResp(resp, submitRenderType);
                    });
                }
                else if (submitRenderType.Equals("EffectFirst"))
                {
                    replitcolleagerenderAPI.predictions(dic,(ResponseData resp) =>
                    {
                        handlePredictionsResp(resp, submitRenderType);
                    });                    
                }
            }
           

                return true;
        }

        /// <summary>
        /// A good reply turns the returned id into a task carrying the render type, start time,
        /// example type and service type, and queues it for polling. A failed reply clears isGening
        /// at once, even when other requests in the same batch are still pending.
        /// </summary>
        private void handlePredictionsResp(ResponseData resp, string renderType)
        {
            bool hasError = resp.IsError((ResponseData resp2) =>
            {
                return resp2.GetInt("code") == 0;
            });
            if (!hasError)
            {
                var task_id = resp.GetString("msg.id");
                TaskQueueData taskQueueData = new TaskQueueData();
                taskQueueData.task_id = task_id;
                taskQueueData.renderType = renderType;
                taskQueueData.taskStartTime = System.DateTime.Now;
                taskQueueData.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                taskQueueData.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
            }
            else
            {
                this.wr_CloudService.incParentSimProgressVal();
                this.wr_CloudService.isGening = false;
                MessageBoxUtils.Error(resp.GetString("msg"));
            }
        }

        /// <summary>
        /// Picking an option stores its value and refreshes the cost shown on the button.
        /// </summary>
        private void CB_RenderSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CB_RenderSetting?.SelectedItem is RenderTypeOption selectedOption)
            {
                renderType = selectedOption.Value;
                updateScoreTipsByAPIType(renderType);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Lets only file drops show the copy cursor; the file itself is read in the DragEnter
        /// handler.
        /// </summary>
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }


        /// <summary>
        /// The hint text is set only when prompts are enabled, and the negative prompt box stays
        /// disabled either way.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            wr_CloudService?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_Render3DPromptHint") : "", false);
            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// With isShow false, the picker area and badge return and the stored path is cleared. With
        /// isShow true and an existing file, the preview, clear icon and compare-before image show
        /// that file. With isShow true and no file, nothing changes.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                B_UploadBadge.Visibility = Visibility.Visible;
                constraint_image = "";
                return;
            }
            if (File.Exists(constraint_image))
            {
                var wid = Img_UploadConstraintPreview.ActualWidth;
                var hei = Img_UploadConstraintPreview.ActualHeight;

                G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                B_UploadBadge.Visibility = Visibility.Collapsed;
                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender's Tag must be "Constraint" for a pasted image to be used.
            var tb = (Border)sender;
            var img_path = SysUtils.PasteImage();
            var att = tb.Tag.ToString();
            if (img_path != null && File.Exists(img_path) && att.Equals("Constraint"))
            {
                constraint_image = img_path;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops other handlers, and the right click then reuses the
            // left-click paste logic.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the chosen image and shows the picker again.
            showUploadPreview(false);
        }


        /// <summary>
        /// Title is the localized text shown in the combo box; Value is the render type key sent
        /// with the request.
        /// </summary>
        public class RenderTypeOption
        {
            public string Title { get; set; }
            public string Value { get; set; }
        }
    }
}
