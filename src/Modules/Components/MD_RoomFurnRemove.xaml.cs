/*
 * Lets the user choose one room photo, sends a resized copy with a fixed furniture-removal prompt
 * to a remote prediction API, queries the task, downloads the result and shows it beside the
 * original in the host MoreDetail view. The chosen path is kept both in selected_upfile and in the
 * static MoreDetail.from_selected_upfile. Every input route (picker, paste, drag-drop and the
 * public setters) writes both and then calls showUploadPreview to sync the UI. doInit must run
 * before generation, because it stores the host and creates the API clients. Each doGen takes a
 * new id from currentRunId, and callbacks from an older or cancelled run see a different id and
 * drop their results. A successful download binds the compare images, writes local history and
 * then saves a cloud history record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_RoomFurnRemove : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host view, set in doInit. Most methods that update status or progress dereference it
        /// without a null check, so doInit has to run first.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Replaced with a fresh instance on every doGen after the previous instance's query is
        /// cancelled.
        /// </summary>
        private Server.ReplicateAIRedrawAPI replicateAIRedrawAPI;
        private Server.ServerAPI serverAPI;
        /// <summary>
        /// Run counter bumped by doGen and CancelGen through Interlocked. A callback acts only
        /// while its captured id still equals this value. Example: doGen makes it 1 and CancelGen
        /// makes it 2, so the pending callbacks of run 1 all return early.
        /// </summary>
        private int currentRunId = 0;

        // 固定提示词:移除室内空间中的家具、摆饰、地毯、可移动物品
        private const string DEFAULT_PROMPT = "Remove all furniture, decorations, carpets, rugs, and movable objects from this interior space to create an empty room. Preserve all architectural elements including walls, floors, ceilings, windows, doors, built-in fixtures, moldings, and lighting fixtures. Maintain the original lighting conditions, textures, and perspective. Fill any areas where furniture, carpets, or rugs were removed with appropriate floor or wall surfaces that match the existing materials and patterns. Output a clean, photorealistic image of the empty room with consistent lighting and natural shadows, as if the furniture and carpets were never there.";

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Path of the last downloaded result. getGenImage returns null while it is empty or the
        /// file no longer exists.
        /// </summary>
        string gened_img_file = "";
        string selected_upfile = "";
        /// <summary>
        /// Guards the one-time setup in doInit. Later calls only restore the preview and reset the
        /// compare images.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Retry cap for doDownImage. With 3, a failing download is tried at retryCount 0, 1, 2 and
        /// 3, which is four attempts in total before giving up.
        /// </summary>
        private int redownCount = 3;
        public MD_RoomFurnRemove()
        {
            InitializeComponent();
            // Binding to itself makes this control the source for its own XAML bindings and
            // PropertyChanged notifications.
            DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            // Restores the image held in the static path on every call, not only the first.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            resetCompareImage();
            // Clients are created only once; later doInit calls keep the existing instances.
            this.replicateAIRedrawAPI = new Server.ReplicateAIRedrawAPI();
            this.serverAPI = new Server.ServerAPI();
        }

        // 重置对比图
        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("clearfurniture_before", "clearfurniture_after");
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy effect and everything else is refused.
            // G_UploadImage_Drop applies the same format check.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        // 外部传入原图路径，与「选择图片」同流程更新预览与对比图
        public void handleUploadPreview(string img_file)
        {
            // An empty or nonexistent path clears the preview, and clearing also empties both
            // stored paths.
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                showUploadPreview(false);
                return;
            }
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            showUploadPreview(true);
        }

        public void SetSkillInputImages(System.Collections.Generic.IEnumerable<string> imagePaths)
        {
            // Takes the first path that is non-empty and exists on disk. A null list or no match
            // gives an empty string, which clears the preview. Example: for {"", "missing.png",
            // "a.png"} where only a.png exists, a.png is selected.
            var firstExisting = imagePaths?.FirstOrDefault(path => !string.IsNullOrEmpty(path) && File.Exists(path)) ?? "";
            selected_upfile = firstExisting;
            MoreDetail.from_selected_upfile = firstExisting;

            if (string.IsNullOrEmpty(firstExisting))
            {
                showUploadPreview(false);
                return;
            }

            showUploadPreview(true);
        }

        public void ClearSkillInputImage()
        {
            showUploadPreview(false);
        }
        public BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return Utils.ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        //选择图片
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed selection changes the input; cancelling the picker leaves the
            // current image in place.
            Utils.ImageInputSourcePicker.Show(sender as FrameworkElement, (isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        //显示图片
        private void showUploadPreview(bool isShow = true)
        {
            // The hide path resets both stored paths and tells the host that the input list is now
            // empty. It returns before the host's showUploadPreview call.
            if (!isShow)
            {
                this.Img_UploadPreview.Visibility = Visibility.Collapsed;

                this.TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                this.Btn_Select_Image.Visibility = Visibility.Visible;
                this.Btn_Patse_Image.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                MoreDetail.from_selected_upfile = "";
                moreDetail?.NotifyHostedInputImagesChanged(new string[0]);
                return;
            }
            else
            {
                this.Img_ClearUploadPreview.Visibility = Visibility.Visible;
                this.Img_UploadPreview.Source = Utils.ImageUtils.getImageSource(selected_upfile);
                this.Img_UploadPreview.Visibility = Visibility.Visible;

                this.TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
                this.Btn_Select_Image.Visibility = Visibility.Collapsed;
                this.Btn_Patse_Image.Visibility = Visibility.Collapsed;
            }

            // Only the show path reaches this line, so the host always receives the currently
            // chosen path here.
            this.moreDetail.showUploadPreview(selected_upfile);
        }

        // 执行移除家具操作(固定提示词)
        public void doGen()
        {
            Dictionary<string, object> submit_data = new Dictionary<string, object>();

            Dictionary<string, object> inputs = new Dictionary<string, object>();

            // 检查是否选择了图片
            if (!System.IO.File.Exists(selected_upfile))
            {
                // Returns before the run id or API client is touched, so any earlier run is left
                // as it was.
                moreDetail.Update_Btn_Run_Status(false);
                Utils.MessageBoxUtils.Error("请选择原图");
                return;
            }

            // 缩放图片保存到缓存目录
            string cachePath = Utils.SysUtils.GetAppRootPath() + "cache";
            Utils.FileUtils.CreateDirectory(cachePath);
            string tempImage = cachePath + "\\temp_room_furn_remove_original_img.png";
            // The resized copy is what gets uploaded, not the user's file. Its fixed name means
            // each run overwrites the previous temporary image.
            Utils.ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, tempImage);

            inputs["input_image"] = tempImage;
            // File inputs are nested under the _FILE_ key, separate from the plain prompt and
            // api_model fields.
            submit_data["_FILE_"] = inputs;

            // 使用固定提示词
            submit_data["prompt"] = DEFAULT_PROMPT;
            // 添加接口
            submit_data["api_model"] = "RoomFurnRemoveAPI";

            // A new run id and a snapshot of the input path are captured before any callback runs.
            // Later changes to selected_upfile therefore don't alter what this run compares
            // against or records.
            int submitRunId = Interlocked.Increment(ref currentRunId);
            string originalInput = selected_upfile;
            // Cancels the old client's query and switches to a new client with its query count
            // reset, so each run starts counting from zero.
            replicateAIRedrawAPI?.CancelQuery();
            replicateAIRedrawAPI = new Server.ReplicateAIRedrawAPI();
            replicateAIRedrawAPI.resetQueryCount();

            // Starts the host progress display. The terminal success and failure paths below each
            // stop it again.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            replicateAIRedrawAPI.predictions(submit_data, resp =>
            {
                // Responses from a superseded or cancelled run are dropped without touching the
                // UI.
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                Trace.WriteLine(resp.RawData);
                if (!resp.IsError())
                {
                    // The submit response's msg.id is the task id used for the status query and
                    // for the cloud record. An empty id counts as failure.
                    string task_id = resp.GetString("msg.id");
                    if (task_id.Length == 0)
                    {
                        stopGen();
                        Utils.MessageBoxUtils.HCError("生成失败", "错误");
                        return;
                    }

                    // 查询任务状态
                    replicateAIRedrawAPI.query(task_id, resp2 =>
                    {
                        if (!IsCurrentRun(submitRunId))
                        {
                            return;
                        }

                        if (!resp2.IsError())
                        {
                            // 获取输出图片URL
                            string img_url = resp2.GetString("msg.output");
                            if (string.IsNullOrEmpty(img_url))
                            {
                                stopGen();
                                Utils.MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");
                                return;
                            }

                            // 保存图片到cache目录
                            string id = Utils.ComUtils.GenRandNumString(16) + ".png";
                            string file_path = Utils.SysUtils.GetAppRootPath() + "cache\\images";
                            Utils.FileUtils.CreateDirectory(file_path);
                            file_path = file_path + "\\" + id;

                            // The download starts at retryCount 0 and carries the run id and
                            // original path, so its callback can still check staleness and record
                            // history.
                            doDownImage(img_url, file_path, task_id, originalInput, submitRunId);
                        }
                        else
                        {
                            stopGen();
                            string errMsg = resp2.GetErrorInfo();
                            if (string.IsNullOrEmpty(errMsg))
                            {
                                errMsg = "生成失败，请稍后重试";
                            }
                            Utils.MessageBoxUtils.HCError(errMsg, "错误");
                        }
                    });
                }
                else
                {
                    stopGen();
                    string errMsg = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        errMsg = "提交任务失败，请检查网络或稍后重试";
                    }
                    Utils.MessageBoxUtils.HCError(errMsg, "错误");
                }
            });
        }

        /// <summary>
        /// Shared failure cleanup that resets the run button and stops the progress display. It
        /// does not change the run id.
        /// </summary>
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        public void CancelGen()
        {
            // Bumping the id invalidates every pending callback of the current run, whatever
            // CancelQuery does. It does not reset the button or the progress display.
            Interlocked.Increment(ref currentRunId);
            replicateAIRedrawAPI?.CancelQuery();
        }

        private bool IsCurrentRun(int submitRunId)
        {
            // The volatile read pairs with the Interlocked writes, so each check sees the latest
            // id.
            return Volatile.Read(ref currentRunId) == submitRunId;
        }

        //点击粘贴图片
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a non-null result that names an existing file is taken as the new input.
            string res = Utils.SysUtils.PasteImage();
            if (res != null)
            {
                if (System.IO.File.Exists(res))
                {
                    selected_upfile = res;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click on the paste area is marked handled and forwarded as a click on the
            // paste button, so it goes through the same paste handler.
            e.Handled = true;
            Utils.ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        //点击预览图清理图片
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        // 下载图片(带重试机制)
        private void doDownImage(string img_url, string file_path, string taskId, string originalInput, int submitRunId, int retryCount = 0)
        {
            // Each retry calls this method again with retryCount + 1, reusing the same target path
            // and run id. Staleness is re-checked in every callback.
            replicateAIRedrawAPI.downloadImg(img_url, file_path, resp =>
            {
                if (!IsCurrentRun(submitRunId))
                {
                    return;
                }

                if (!resp.IsError())
                {
                    // 保存结果图片
                    gened_img_file = file_path;

                    // Set only inside the RunOnMain block after the compare images bind. Cloud
                    // saving below runs only if this is true once RunOnMain returns.
                    bool resultBound = false;

                    Utils.SysUtils.RunOnMain(() =>
                    {
                        // If the host compare view is missing or refuses the pair, the run ends
                        // here without local or cloud history.
                        if (moreDetail.C_MD_MoreDetail == null || !moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this))
                        {
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail?.stopProgress();
                            return;
                        }

                        resultBound = true;

                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        // 保存历史记录
                        try
                        {
                            string record_root_dir = Utils.SysUtils.GetAppRootPath() + "cache\\RoomFurnRemove";
                            Utils.FileUtils.CreateDirectory(record_root_dir);

                            // The copy of the original gets a random name with a .jpg extension,
                            // and the history description embeds this path.
                            record_root_dir = record_root_dir + "\\" + Utils.ComUtils.GenRandNumString(16) + ".jpg";

                            // 复制原图到记录目录
                            File.Copy(originalInput, record_root_dir);

                            JObject param_json = new JObject();
                            param_json["gen_type"] = "RoomFurnRemoveAPI";
                            param_json["desc"] = "房间家具移除效果图\n\n移除前效果图:\n\n" + record_root_dir;

                            // 添加到历史记录
                            SaveImages.AddAndSaveImageItem(file_path, param_json.ToString());

                            // 添加到编辑历史
                            Utils.EditHistoryStore.AddHistory(originalInput, file_path, "", "RoomFurnRemoveAPI", "房间家具移除");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"保存历史记录失败: {ex.Message}");
                        }
                    });

                    if (resultBound)
                    {
                        // 保存到云端
                        SaveCloudHistory(img_url, taskId);
                    }
                }
                else
                {
                    // 重试机制
                    if (retryCount < redownCount)
                    {
                        // A message is shown for each retry, so with redownCount 3 at most three
                        // retry messages appear before the final failure.
                        Utils.MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(img_url, file_path, taskId, originalInput, submitRunId, retryCount + 1);
                    }
                    else
                    {
                        // Final failure ends the run without local history or a cloud save.
                        Utils.MessageBoxUtils.Error("下载失败");
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();                    }
                }
            });
        }
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is used and the rest are ignored.
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// Makes the given image the new input. The preview update is wrapped in RunOnMain, while
        /// both stored paths are set directly.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;

            Utils.SysUtils.RunOnMain(() =>
            {
                showUploadPreview(true);
            });
        }

        // 保存到云端历史
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            // Returns with only a trace message when there is no URL or no logged-in token.
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[RoomFurnRemove] 云端历史保存跳过：imgUrl为空");
                return;
            }

            // 检查登录态
            if (Utils.Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Utils.Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[RoomFurnRemove] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                // Creates the client here if doInit has not.
                if (serverAPI == null)
                {
                    serverAPI = new Server.ServerAPI();
                }

                // The cloud record sends the remote result URL rather than the local file, plus
                // the task id (empty if null) and the fixed prompt.
                var param = new Dictionary<string, string>
                {
                    { "img_url", imgUrl },
                    { "task_id", string.IsNullOrEmpty(taskId) ? "" : taskId },
                    { "gen_type", "RoomFurnRemoveAPI" },
                    { "prompt", DEFAULT_PROMPT }
                };

                serverAPI.save_webai(param, resp =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine("[RoomFurnRemove] 云端历史保存失败: " + resp.GetErrorInfo());
                            return;
                        }
                        // The code defaults to 0 when GetInt throws, so a missing or unreadable
                        // code is reported as a failure. Only 1 counts as success.
                        int code = 0;
                        try
                        {
                            code = resp.GetInt("code");
                        }
                        catch { }
                        if (code != 1)
                        {
                            string msg = resp.GetString("msg");
                            Trace.WriteLine($"[RoomFurnRemove] 云端历史保存失败: code={code}, msg={msg}");
                            return;
                        }
                        Trace.WriteLine("[RoomFurnRemove] 云端历史保存成功: task_id=" + taskId);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[RoomFurnRemove] 云端保存回调异常: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions from building or sending the request are only traced, so cloud saving
                // never disturbs the finished run.
                Trace.WriteLine("[RoomFurnRemove] 云端历史保存异常: " + ex.Message);
            }
        }
    }
}
