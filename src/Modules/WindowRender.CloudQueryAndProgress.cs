/*
 * Turns finished image jobs into files on disk and on screen, polls a cloud render task, and
 * drives the simulated progress bar and preview layout. Downloads go to cache/images under the app
 * root, are copied into Config.get().SaveImgPath, and are then shown in the preview and added to
 * the saved-images list. Text-to-image callbacks compare their captured run version with
 * text2ImageRunVersion, so replies from a superseded run are dropped. Cloud polling keeps its
 * state in the cloudWR* fields and ends through StopCloudWRQuery. The progress timer is started by
 * startSimGening and ended by stopSimGening or ResetGenerationState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using AIDesktopTools;
using AIDesktopTools.Elements;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using AIDesktopTools.DataItems;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml の相互作用ロジック
    /// </summary>
    public partial class WindowRender : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// 下载 Banana Pro 生成的图片并显示在预览区
        /// </summary>
        private void DownloadAndShowBananaProImage(string imageUrl, int runVersion)
        {
            // The download first lands in the cache folder under a random name from
            // ComUtils.GenRandNumString(16); that cache file stays there after the copy below.
            string saveDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
            // Here CreateDirectory gets the folder itself with false, whereas the copy step passes
            // the full target file path with true.
            FileUtils.CreateDirectory(saveDir, false);
            string tempFile = Path.Combine(saveDir, ComUtils.GenRandNumString(16) + ".jpg");

            // The download reports through a callback, and the callback moves to the UI thread
            // with RunOnMain before it reads fields or touches controls.
            text2ImageAPI.DownloadImg(imageUrl, tempFile, (ResponseData downloadResp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    // If another text-to-image run has started since this download began, the run
                    // version no longer matches, so the result is dropped and the preview and
                    // progress are left alone. Volatile.Read gets the current value of a field
                    // that other threads may write.
                    if (runVersion != Volatile.Read(ref text2ImageRunVersion)) return;

                    // On a failed download the progress bar is closed and the error shown, and
                    // nothing is copied or recorded.
                    if (downloadResp.IsError())
                    {
                        stopSimGening();
                        MessageBoxUtils.Error(downloadResp.GetErrorInfo());
                        return;
                    }

                    // 复制到历史保存目录
                    string finalPath = Path.Combine(Config.get().SaveImgPath,
                        $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                    // The target name is the local time as yyyyMMdd_HHmmssfff plus six random
                    // digits, so it looks like eight digits, underscore, nine digits, underscore,
                    // six digits, then .jpg.
                    try
                    {
                        FileUtils.CreateDirectory(finalPath, true);
                        File.Copy(tempFile, finalPath, true);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("copy to history failed: " + ex.Message);
                        // If the copy fails, for example because the save folder cannot be
                        // written, the cache file is used instead, so the preview and list still
                        // point at an existing image.
                        finalPath = tempFile;
                    }

                    // 预览区和历史列表同时更新
                    SetPreviewImageFromPath(finalPath);
                    stopSimGening();
                    // The null-conditional calls skip the saved-images list quietly when the main
                    // window or its module is not set.
                    mainWindow?.M_SaveImages?.AddImageItem(finalPath);

                    // 保存历史数据
                    string prevPrompt = TB_PosText?.Text ?? "";
                    // The prompt text is read here on the UI thread, because a WPF control cannot
                    // be read from a pool thread. Only the history write runs in the background,
                    // tagged with a fixed model name.
                    Task.Run(() => { RenderHistoryStore.AddHistory(finalPath, prevPrompt, "Banana Pro"); });
                });
            });
        }

        /// <summary>
        /// 启动查询循环
        /// </summary>
        private void StartCloudWindowRenderQueryLoop(string taskId, int cost)
        {
            // Resetting these fields lets a new task replace one still being polled; replies for
            // the old task are ignored because their task id no longer matches.
            cloudWRQueryCount = 0;
            cloudWRCurrentTaskId = taskId;
            cloudWRQueryCompleted = false;
            // The cost is kept so that every exit path can restore the run button label through
            // GetGenerateButtonText(cloudWRCost).
            cloudWRCost = cost;

            Trace.WriteLine("Cloud WR polling start: taskId=" + taskId);

            // The timer is created once and reused. The Tick handler is attached only at creation,
            // so starting again does not add duplicate handlers.
            if (cloudWRQueryTimer == null)
            {
                cloudWRQueryTimer = new DispatcherTimer();
                // With a 2000 ms interval and at most 120 queries, polling gives up after about
                // 240 seconds.
                cloudWRQueryTimer.Interval = TimeSpan.FromMilliseconds(2000);
                cloudWRQueryTimer.Tick += CloudWRQueryTimer_Tick;
            }
            else if (cloudWRQueryTimer.IsEnabled)
            {
                // Stopping before Start makes the timer count a fresh 2 seconds for the new task.
                // The first query goes out on the first tick, not at once.
                cloudWRQueryTimer.Stop();
            }

            cloudWRQueryTimer.Start();
        }

        /// <summary>
        /// DispatcherTimer ticks on the dispatcher thread, so the query step can read the cloudWR
        /// fields and update controls directly.
        /// </summary>
        private void CloudWRQueryTimer_Tick(object sender, EventArgs e)
        {
            CloudWRExecuteQuery();
        }

        /// <summary>
        /// 执行查询
        /// </summary>
        private void CloudWRExecuteQuery()
        {
            // A reply that ended the task has already set this flag, and this branch only makes
            // sure the timer is stopped.
            if (cloudWRQueryCompleted)
            {
                StopCloudWRQuery();
                return;
            }

            // The count goes up before the limit check, so ticks 1 to 120 send queries and tick
            // 121 ends with the timeout message.
            cloudWRQueryCount++;
            Trace.WriteLine($"Cloud WR Query #{cloudWRQueryCount}: taskId={cloudWRCurrentTaskId}");

            // 超过最大查询次数，停止查询
            if (cloudWRQueryCount > 120)
            {
                cloudWRQueryCompleted = true;
                StopCloudWRQuery();
                stopSimGening();
                isCloudWindowRenderGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US"
                    ? "Task query timeout, please retry later"
                    : "任务查询超时，请稍后重试");
                return;
            }

            // StopCloudWRQuery clears the task id, so an empty id means there is nothing left to
            // poll. Polling then ends without a message.
            if (string.IsNullOrEmpty(cloudWRCurrentTaskId))
            {
                cloudWRQueryCompleted = true;
                StopCloudWRQuery();
                stopSimGening();
                isCloudWindowRenderGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));
                return;
            }

            // The id is captured so the reply can be matched against whatever task is current when
            // it arrives.
            string queryTaskId = cloudWRCurrentTaskId;
            // Each tick sends a new query without waiting for the previous one, so several may be
            // in flight when the server answers slower than 2 seconds. The guard below sorts them
            // out.
            winLocalWindowRenderAPI.Query(queryTaskId, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    // Replies can arrive after another reply or the timeout has ended polling, or
                    // after a newer task has started, and those late replies are ignored.
                    if (cloudWRQueryCompleted || queryTaskId != cloudWRCurrentTaskId)
                    {
                        return;
                    }

                    // Network errors do not end polling, but each tick still counts toward the
                    // 120-query limit.
                    if (resp.IsError())
                    {
                        Trace.WriteLine("Cloud WR Query network error: " + resp.GetErrorInfo());
                        return; // 网络错误，继续重试
                    }

                    Trace.WriteLine("Cloud WR Query response: " + resp.RawData);

                    // status 取值：succeeded/COMPLETED 表示完成，failed/FAILED/canceled 表示失败
                    string status = resp.GetString("msg.status");
                    Trace.WriteLine("Cloud WR Query status: " + status);

                    // Both spellings of success are accepted. A missing or unknown status,
                    // including null, falls through and polling continues until the limit.
                    if (status == "succeeded" || status == "COMPLETED")
                    {
                        // The flag is set before StopCloudWRQuery clears the task id, so any later
                        // reply for this task fails the guard above.
                        cloudWRQueryCompleted = true;
                        StopCloudWRQuery();
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));

                        // 获取图片链接
                        string imageUrl = resp.GetString("msg.output");
                        // The URL is looked up in this order: msg.output, then msg.oss_url, then
                        // msg.fal_output.
                        if (string.IsNullOrEmpty(imageUrl))
                        {
                            imageUrl = resp.GetString("msg.oss_url");
                        }
                        if (string.IsNullOrEmpty(imageUrl))
                        {
                            imageUrl = resp.GetString("msg.fal_output");
                        }

                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            // Polling, the progress bar and the button are already reset at this
                            // point, so the image shows up in the preview once the download
                            // finishes.
                            DownloadAndShowCloudWRImage(imageUrl);
                        }
                        else
                        {
                            MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US"
                                ? "Generation complete, but image URL not received"
                                : "生成完成，但未获取到图片URL");
                        }
                    }
                    else if (status == "failed" || status == "FAILED" || status == "canceled")
                    {
                        // A terminal failure ends polling in the same way as success and then
                        // shows msg.error, or a generic text when that is empty.
                        cloudWRQueryCompleted = true;
                        StopCloudWRQuery();
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));

                        string error = resp.GetString("msg.error");
                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                        string unknownErr = isEn ? "Unknown error" : "未知错误";
                        MessageBoxUtils.Error(isEn
                            ? ("Render failed: " + (string.IsNullOrEmpty(error) ? unknownErr : error))
                            : ("渲染失败: " + (string.IsNullOrEmpty(error) ? unknownErr : error)));
                    }
                    // 其他状态继续查询
                });
            });
        }

        /// <summary>
        /// 停止查询
        /// </summary>
        private void StopCloudWRQuery()
        {
            // The completed flag is not set here, because callers set it themselves. Clearing the
            // id makes pending replies fail the id check, and any further tick takes the empty-id
            // branch.
            if (cloudWRQueryTimer != null && cloudWRQueryTimer.IsEnabled)
            {
                cloudWRQueryTimer.Stop();
            }
            cloudWRCurrentTaskId = null;
        }

        /// <summary>
        /// 下载云渲染结果图片并显示
        /// </summary>
        private void DownloadAndShowCloudWRImage(string imageUrl)
        {
            // The cloud result uses the same cache-then-copy scheme, with a cloud_wr_ prefix on
            // the cache name.
            string saveDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
            FileUtils.CreateDirectory(saveDir, false);
            string tempFile = Path.Combine(saveDir, "cloud_wr_" + ComUtils.GenRandNumString(16) + ".jpg");

            winLocalWindowRenderAPI.DownloadImg(imageUrl, tempFile, (downloadResp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    // There is no run-version check here. Polling and progress were already
                    // stopped, so an error only shows a message.
                    if (downloadResp.IsError())
                    {
                        MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US"
                            ? "Download failed: " + downloadResp.GetErrorInfo()
                            : "下载图片失败: " + downloadResp.GetErrorInfo());
                        return;
                    }

                    // 复制到历史保存目录
                    string finalPath = Path.Combine(Config.get().SaveImgPath, 
                        $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                    try
                    {
                        FileUtils.CreateDirectory(finalPath, true);
                        File.Copy(tempFile, finalPath, true);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Cloud WR copy to history failed: " + ex.Message);
                        // If the copy to the save folder fails, the cache file is shown instead.
                        finalPath = tempFile;
                    }

                    // 显示到预览区
                    SetPreviewImageFromPath(finalPath);
                    mainWindow?.M_SaveImages?.AddImageItem(finalPath);
                });
            });
        }


        /// <summary>
        /// Text2Image 输出统一处理
        /// </summary>
        private void TryHandleText2ImageOutput(ResponseData resp, int runVersion, string modelName)
        {
            // The try only covers the setup. Exceptions thrown later inside the download callback
            // happen outside it.
            try
            {
                // A result belonging to an older text-to-image run is ignored before anything is
                // downloaded.
                if (runVersion != Volatile.Read(ref text2ImageRunVersion)) return;

                string imageUrl = ExtractTextToImageOutputUrl(resp);
                // A blank or whitespace-only URL counts as missing. The progress bar closes and
                // the user is told no URL arrived.
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    stopSimGening();
                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US"
                        ? "Generation complete, but image URL not received"
                        : "生成完成，但未获取到图片URL");
                    return;
                }

                string saveDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
                FileUtils.CreateDirectory(saveDir, false);
                string tempFile = Path.Combine(saveDir, ComUtils.GenRandNumString(16) + ".jpg");

                text2ImageAPI.DownloadImg(imageUrl, tempFile, (downloadResp) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        // The run version is checked again after the download, because a new run
                        // may have started while the file was loading.
                        if (runVersion != Volatile.Read(ref text2ImageRunVersion)) return;

                        if (downloadResp.IsError())
                        {
                            stopSimGening();
                            MessageBoxUtils.Error(downloadResp.GetErrorInfo());
                            return;
                        }

                        string finalPath = Path.Combine(Config.get().SaveImgPath,
                            $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                        try
                        {
                            FileUtils.CreateDirectory(finalPath, true);
                            File.Copy(tempFile, finalPath, true);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("copy to history failed: " + ex.Message);
                            finalPath = tempFile;
                        }

                        // 预览区 + 历史列表同时更新
                        SetPreviewImageFromPath(finalPath);
                        stopSimGening();
                        mainWindow?.M_SaveImages?.AddImageItem(finalPath);

                        // 保存历史数据
                        string prevPrompt = TB_PosText?.Text ?? "";
                        // The history entry records the final path, the current prompt and the
                        // model name the caller passed in.
                        Task.Run(() => { RenderHistoryStore.AddHistory(finalPath, prevPrompt, modelName); });
                    });
                });
            }
            catch (Exception ex)
            {
                stopSimGening();
                Trace.WriteLine("TryHandleText2ImageOutput error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first non-blank image URL found in a response, or "" for a null response or
        /// when nothing matches. Single-value keys are tried in order first, then list keys. For
        /// example, {"msg":{"images":[{"url":"a"}]}} matches none of the single keys, skips the
        /// absent msg.all_images, and returns "a" from the first element of msg.images.
        /// </summary>
        internal static string ExtractTextToImageOutputUrl(ResponseData resp)
        {
            if (resp == null) return "";

            string[] singleKeys =
            {
                "msg.output",
                "msg.fal_output",
                "msg.output_img_url",
                "msg.oss_url",
                "msg.image_url",
                "msg.url",
                "output",
                "image_url",
                "url"
            };

            foreach (string key in singleKeys)
            {
                if (!resp.IsPathExists(key)) continue;
                JArray arr = resp.GetArray(key);
                // When the key holds a non-empty array, only its first element is read. Otherwise
                // the key is read as a plain string.
                string token = arr != null && arr.Count > 0 ? ExtractImageUrlToken(arr[0]) : resp.GetString(key);
                if (!string.IsNullOrWhiteSpace(token)) return token;
            }

            string[] arrayKeys =
            {
                "msg.all_images",
                "msg.images",
                "images"
            };

            foreach (string key in arrayKeys)
            {
                if (!resp.IsPathExists(key)) continue;
                JArray arr = resp.GetArray(key);
                // An empty list is skipped so the next list key can still be tried.
                if (arr == null || arr.Count == 0) continue;
                string token = ExtractImageUrlToken(arr[0]);
                if (!string.IsNullOrWhiteSpace(token)) return token;
            }

            return "";
        }

        /// <summary>
        /// A string token is returned as it is. For an object, url is tried first, then image_url,
        /// then oss_url, and a JSON null token yields "".
        /// </summary>
        private static string ExtractImageUrlToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return "";
            if (token.Type == JTokenType.String) return token.ToString();

            string objUrl = token["url"]?.ToString();
            // Once a url key exists, it ends the search even if its text is empty, because
            // ToString on a JSON null gives "" and not null.
            if (objUrl != null) return objUrl;

            return token["image_url"]?.ToString() ?? token["oss_url"]?.ToString() ?? "";
        }

        /// <summary>
        /// Returns true when the response is an error or could not be checked, and sets err to the
        /// most specific text available: msg, then ErrorInfo, then the raw body, then a generic
        /// submit-failed text. A non-error response returns false with err empty.
        /// </summary>
        private bool IsRespErrorSafe(ResponseData resp, out string err)
        {
            err = string.Empty;
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            try
            {
                if (resp == null)
                {
                    err = isEn ? "Response is empty" : "响应为空";
                    return true;
                }

                if (resp.IsError())
                {
                    try
                    {
                        if (resp.IsPathExists("msg"))
                        {
                            err = resp.GetString("msg");
                        }
                        else if (!string.IsNullOrWhiteSpace(resp.ErrorInfo))
                        {
                            err = resp.ErrorInfo;
                        }
                    }
                    catch { }

                    if (string.IsNullOrWhiteSpace(err))
                    {
                        err = resp.RawData;
                    }

                    if (string.IsNullOrWhiteSpace(err))
                    {
                        err = isEn ? "Submit failed" : "提交失败";
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// 开始循环模拟进度
        /// </summary>
        /// <param name="param">
        /// 进度参数指定模拟方法<br/>
        /// string key=模拟方法<br/>
        /// <ul>
        /// <b>int key值如下：1表示渐进模拟;0表示分步模拟</b> 
        /// <li>key=0时，对应的value值表示总步数</li>
        /// </ul>
        /// </param>
        private void startProgressTimer(Dictionary<int, object> param = null)
        {
            // The progress timer is created once, and its single Tick handler serves both
            // simulation modes.
            if (progressTimer == null)
            {
                progressTimer = new System.Windows.Threading.DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromMilliseconds(1000);
                progressTimer.Tick += (ss, ee) =>
                {
                    // 超时检测：如果进度条超过5分钟未完成，自动重置
                    TimeSpan elapsed = DateTime.Now - taskStartTime;
                    // The 300-second limit counts from taskStartTime, which every start resets.
                    // Going past it resets the whole state and shows a timeout notice.
                    if (elapsed.TotalSeconds > 300)
                    {
                        Trace.WriteLine("⚠️ WindowRender: 任务超时，自动重置状态");
                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                        ResetGenerationState(isEn ? "Task timeout, auto cancelled" : "任务超时，已自动取消");
                        return;
                    }

                    // In mode 1 the value rises by one per second but is only shown while below
                    // 95. The bar therefore stops at 94 after 94 seconds and waits for
                    // stopSimGening to set 100.
                    if (sim_progress_action == 1)
                    {
                        progress += 1;
                        if (progress < 95)
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                PB_Status.Progress = progress;
                            });
                        }
                    }

                    else if (sim_progress_action == 0)
                    {
                        // In mode 0 the simulated part grows by 0.005 per tick, which is 0.5
                        // percent per second, on top of the finished-step fraction.
                        sim_progress_sim_cur += 0.005;

                        double pos_pro = (1.0 * sim_progress_step_cur / sim_progress_step + sim_progress_sim_cur) * 100;
                        // While steps remain, the value is capped at 95, and the simulated part is
                        // wound back to match. With 4 steps and 3 done, the base is 75 percent;
                        // after 41 ticks the value would be 95.5, so it shows 95 and the simulated
                        // part becomes 0.2.
                        if (pos_pro > 95 && sim_progress_step_cur < sim_progress_step)
                        {
                            pos_pro = 95;
                            sim_progress_sim_cur = 0.95 - sim_progress_step_cur * 1.0 / sim_progress_step;
                        }

                        // 确保最终进度不超过100%
                        if (pos_pro > 100)
                        {
                            pos_pro = 100;
                        }

                        curProgress = pos_pro;

                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = pos_pro;
                            Trace.WriteLine("进度值:" + pos_pro.ToString("F1"));

                            // 渲染完成后停止定时器
                            if (pos_pro >= 100)
                            {
                                this.stopSimGening();
                                this.update_Btn_Run_Status(false);

                                //使用异步延迟隐藏进度条
                                Task.Run(() => {
                                    Thread.Sleep(1500);
                                    SysUtils.RunOnMain(() =>
                                    {
                                        G_Processing.Visibility = Visibility.Collapsed;
                                    });
                                });
                            }
                        });
                    }
                };
            }
            else if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            // 重置计时器和进度状态
            taskStartTime = DateTime.Now;
            // Key 1 wins if both keys are given. A parameter set with neither key keeps the
            // previous mode, and no parameters at all means mode 1.
            if (param != null)
            {
                if (param.ContainsKey(1))
                {
                    sim_progress_action = 1;
                }
                else if (param.ContainsKey(0))
                {
                    sim_progress_action = 0;
                    // param[sim_progress_action] reads key 0 here, and its value must print as an
                    // integer (for example {0: 4} gives 4 steps), or int.Parse throws.
                    this.sim_progress_step = int.Parse(param[sim_progress_action].ToString());
                    this.sim_progress_step_cur = 0;
                    this.sim_progress_sim_cur = 0;
                }
            }
            else
            {
                sim_progress_action = 1;
            }
            // Skills 模式下隐藏进度条
            G_Processing.Visibility = isHostedInSkills ? Visibility.Collapsed : Visibility.Visible;

            // The counters reset on every start, while the finished-step count is reset only when
            // mode 0 is chosen.
            this.progress = 0;
            sim_progress_sim_cur = 0;

            progressTimer.Start();
        }

        public void startSimGening(Dictionary<int, object> param = null)
        {
            startProgressTimer(param);
        }

        public void stopSimGening()
        {
            // The null-conditional lets this run even if the timer was never created. The bar is
            // forced to 100 before the panel is hidden.
            progressTimer?.Stop();
            // 确保进度显示到100%
            PB_Status.Progress = 100;
            G_Processing.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 重置生成状态（用于异常情况或超时）
        /// </summary>
        /// <param name="message">提示消息</param>
        public void ResetGenerationState(string message = "")
        {
            // The work is posted to the UI thread, so this can be called from any thread. Unlike
            // stopSimGening, it sets the bar to 0 and clears every progress counter.
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    // 停止定时器
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }

                    // 重置进度条
                    PB_Status.Progress = 0;
                    progress = 0;
                    sim_progress_step_cur = 0;
                    sim_progress_sim_cur = 0;
                    curProgress = 0;

                    // 隐藏进度条
                    G_Processing.Visibility = Visibility.Collapsed;

                    // 重置按钮状态
                    update_Btn_Run_Status(false);

                    // 显示提示消息
                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageBoxUtils.Info(message);
                    }

                    Trace.WriteLine("✓ WindowRender: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    // Errors during the reset are only logged, so callers never see them.
                    Trace.WriteLine($"⚠️ WindowRender: 重置生成状态时出错: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Only "default" and "cloud" change anything, other values are ignored, and layout must
        /// not be null.
        /// </summary>
        public void switchImgPreviewLayout(string layout)
        {
            if (layout.Equals("default"))
            {
                isCloudLayoutActive = false;
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;
                EnsurePreviewImageVisible();
                return; //退出处理
            }

            else if (layout.Equals("cloud"))
            {
                isCloudLayoutActive = true;
                // A cloud layout with no images falls back to the single preview with the
                // placeholder image.
                if(this.CloudGenImages==null || this.CloudGenImages.Count == 0)
                {
                    C_CloudImages.Visibility = Visibility.Collapsed;
                    B_ImgPreviewArea.Visibility = Visibility.Visible;
                    TrySetDefaultPreviewImage();
                    return;
                }

                // With images present, the carousel visibility is left to
                // UpdateCloudCarouselState.
                UpdateCloudCarouselState();
            }
        }

        /// <summary>
        /// Banana Pro模式下设置默认背景图
        /// </summary>
        private void TrySetDefaultPreviewImage()
        {
            try
            {
                // A missing boot_bg2 resource leaves the preview unchanged. The placeholder is
                // remembered so later code can tell it apart from a real result.
                var placeholder = Application.Current.TryFindResource("boot_bg2") as ImageSource;
                if (placeholder != null && Img_CapImgPreview != null)
                {
                    Img_CapImgPreview.Source = placeholder;
                    defaultPlaceholderImage = placeholder;
                }
            }
            catch { }
        }

        /// <summary>
        /// 确保预览图像可见（模式切换时兜底）
        /// </summary>
        private void EnsurePreviewImageVisible()
        {
            // Only an empty preview gets the placeholder, so an image already shown is never
            // replaced.
            if (Img_CapImgPreview == null) return;
            if (Img_CapImgPreview.Source != null) return;

            TrySetDefaultPreviewImage();
        }

        /// <summary>
        /// 进入/退出云端图片全屏后恢复预览布局
        /// </summary>
        private void RestoreCloudPreviewLayoutAfterFullScreen()
        {
            if (!isCloudLayoutActive)
            {
                EnsurePreviewImageVisible();
                return;
            }

            // With cloud images present, the single preview is shown, and the newest path in
            // CloudGenImages replaces the preview only when it is empty or still shows the
            // placeholder.
            if (CloudGenImages != null && CloudGenImages.Count > 0)
            {
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;

                if (Img_CapImgPreview.Source == null || Img_CapImgPreview.Source == defaultPlaceholderImage)
                {
                    string latestImagePath = CloudGenImages.LastOrDefault();
                    if (!string.IsNullOrEmpty(latestImagePath))
                    {
                        SetPreviewImageFromPath(latestImagePath);
                        return;
                    }
                }
            }
            else
            {
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;
                EnsurePreviewImageVisible();
            }
        }

        public void triggerMainWindowExpendIcon()
        {
        }
    }
}
