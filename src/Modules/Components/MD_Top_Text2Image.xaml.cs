/*
 * Runs one text-to-image generation from the prompt box and hands the downloaded picture to the
 * owning MoreDetail view. doGen submits the task, queryTask fetches the output URL for the
 * returned task id, and doDownImage saves the picture to a local cache, shows it and records it in
 * history. The three steps pass a run id along, and each callback compares it with currentRunId,
 * so results from a run that was cancelled or replaced are dropped. doInit must be called before
 * doGen, because it sets moreDetail and creates the API client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_Text2Image : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;
        private NanoBananaText2ImageAPI text2ImageAPI;
        private BitmapSource genImageCache = null;
        /// <summary>
        /// Counter for generation runs. doGen and CancelGen increment it atomically, and each
        /// callback compares its captured value against a volatile read of it.
        /// </summary>
        private int currentRunId = 0;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;


        private bool isFirstInit = true;
        /// <summary>
        /// Id of the task that doGen submitted, kept for queryTask to read; a later submission
        /// overwrites it.
        /// </summary>
        private string task_id = "";
        private string current_img_url = "";

        public MD_Top_Text2Image()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// The API client is created once and reused on later calls. The compare images are reset
        /// on every call, and the first call also clears isFirstInit.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            if (text2ImageAPI == null)
            {
                text2ImageAPI = new NanoBananaText2ImageAPI(null);
            }
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;
            resetCompareImage();
        }

        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("nano_banana_before", "nano_banana_after");
        }

        private void Btn_ClearText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        /// <summary>
        /// Example: a run starts and currentRunId becomes 3; if CancelGen or another doGen raises
        /// it to 4 before the reply arrives, the callback sees 3 != 4 and returns without touching
        /// the UI.
        /// </summary>
        public async void doGen()
        {
            // An empty or whitespace prompt shows an error before the run id changes, so any run
            // already in progress keeps its callbacks.
            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请输入提示词");
                return;
            }
            int submitRunId = Interlocked.Increment(ref currentRunId);
            string resolution = moreDetail.GetText2ImageResolution();
            // Stays "1:1" unless the combo box exists and its selected item is a ComboBoxItem with
            // a non-null Tag.
            string aspectRatio = "1:1";
            if (CB_AspectRatio != null)
            {
                if (CB_AspectRatio.SelectedItem is ComboBoxItem aspectItem && aspectItem.Tag != null)
                {
                    aspectRatio = aspectItem.Tag.ToString();
                }
            }
            moreDetail.C_MD_MoreDetail.startProgressTimer(360); // Pro 模型较慢，最多 6 分钟

            Dictionary<string, object> para = new Dictionary<string, object>
            {
                ["prompt"] = TB_Prompt.Text.Trim(),
                ["resolution"] = resolution,
                ["aspect_ratio"] = aspectRatio,
                ["num_images"] = 1,
                ["output_format"] = "jpeg",
                ["limit_generations"] = true,
                ["enable_web_search"] = true
            };
            text2ImageAPI.resetQueryCount();
            text2ImageAPI.text2image(para, (resp) =>
            {
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                System.Diagnostics.Trace.WriteLine(resp.RawData);
                if (!resp.IsError())
                {
                    // The task id is read from msg.id first and from msg.request_id only when
                    // msg.id is empty. If neither is present, the button and progress are reset
                    // and an error is shown.
                    task_id = resp.GetString("msg.id");
                    if (string.IsNullOrEmpty(task_id))
                    {
                        // text2image API 用 request_id 字段
                        task_id = resp.GetString("msg.request_id");
                    }
                    if (!string.IsNullOrEmpty(task_id))
                    {
                        queryTask(submitRunId);
                    }
                    else
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error("任务提交失败，请检查积分记录后重试");
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    string err = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(err))
                    {
                        err = "任务提交失败，请检查积分记录后重试";
                    }
                    MessageBoxUtils.Error(err);
                }
            });
        }

        private void queryTask(int submitRunId)
        {
            text2ImageAPI.query(task_id, (resp) =>
            {
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                // If the reply is not an error but has an empty msg.output, the callback returns
                // without resetting the button or the progress display.
                if (!resp.IsError())
                {
                    string img_url = resp.GetString("msg.output");
                    if (!string.IsNullOrEmpty(img_url))
                    {
                        current_img_url = img_url;
                        string save_img_path = SysUtils.GetAppRootPath() + "cache\\images";
                        FileUtils.CreateDirectory(save_img_path);
                        // The file goes under the app root's cache\images folder with a random
                        // 16-character name from ComUtils.GenRandNumString and a .jpg extension,
                        // so runs do not overwrite one another's files.
                        save_img_path = save_img_path + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                        doDownImage(img_url, save_img_path, submitRunId);
                        return;
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    string err = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(err))
                    {
                        err = "任务失败，请检查积分记录后重试";
                    }
                    MessageBoxUtils.Error(err);
                }
            });
        }

        private void doDownImage(string img_url, string file_path, int submitRunId)
        {
            text2ImageAPI.downloadImg(img_url, file_path, async (resp2) =>
            {
                if (submitRunId != Volatile.Read(ref currentRunId))
                {
                    return;
                }
                if (!resp2.IsError())
                {
                    // The prompt is captured before the awaits below, so later edits to the text
                    // box do not change what is saved with this image.
                    string promptSnapshot = TB_Prompt.Text;
                    // If the view rejects the image, the button and progress are reset and the
                    // method returns, so genImageCache and the history stores are left unchanged.
                    if (!moreDetail.C_MD_MoreDetail.SetSingleResultImage(null, file_path, this))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        return;
                    }
                    genImageCache = ImageUtils.getImageSource(file_path);
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    try
                    {
                        // The history JSON is built on a thread-pool task; the saves that follow
                        // run after the await.
                        string itemJson = await System.Threading.Tasks.Task.Run(() =>
                        {
                            JObject jo = new JObject
                            {
                                ["gen_type"] = "NanoBananaText2ImageAPI",
                                ["desc"] = "Nano Banana Pro 文生图\n\n提示词: " + promptSnapshot
                            };
                            return jo.ToString();
                        });
                        SaveImages.AddAndSaveImageItem(file_path, itemJson);
                        EditHistoryStore.AddHistory("", file_path, promptSnapshot, "NanoBananaText2ImageAPI", "文生图");
                        System.Diagnostics.Trace.WriteLine("✓ 本地历史记录保存成功: " + file_path);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("❌ 保存历史记录失败: " + ex.Message);
                        System.Diagnostics.Trace.WriteLine("   堆栈: " + ex.StackTrace);
                    }
                }
                else
                {
                    MessageBoxUtils.Error("下载失败");
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        public void CancelGen()
        {
            // Raising the run id makes every pending callback of the current run return early.
            Interlocked.Increment(ref currentRunId);
            if (text2ImageAPI != null)
            {
                text2ImageAPI.CancelQuery();
            }
        }

        /// <summary>
        /// Returns null until a run's image has been accepted and loaded.
        /// </summary>
        public BitmapSource getGenImage()
        {
            return genImageCache;
        }
    }
}
