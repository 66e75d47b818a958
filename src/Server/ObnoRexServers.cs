/*
 * Client wrappers for two remote image-generation endpoints. Each submits a job with a form post
 * and then polls a query endpoint until the job reaches a final state. Both attach the user's
 * token when one is present, log raw responses and hand each result to the caller's callback.
 * ReplicateAIRedrawAPI keeps a poll counter and a cancel flag across its recursive polls, and
 * publishes progress text through MsgBroadcaster. ReplicateAPI polls on a guarded thread every
 * three seconds with no limit, and can download an output image into a BitmapImage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Interfaces;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using ImageUtils = AIDesktopTools.Utils.ImageUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Submits a redraw job and polls it, with a poll limit and cooperative cancellation. Both are
    /// kept in instance fields, so one instance should track one job at a time.
    /// </summary>
    public class ReplicateAIRedrawAPI
    {
        private const string API_BASE = "https://service.example/api/replicateairedraw";
        private const string callback_url = "";
        /// <summary>
        /// Upper bound on query calls per job. Every recursive poll counts, so at the 2-second
        /// processing delay this allows at least six minutes of sleeping before the timeout fires.
        /// </summary>
        private const int MAX_QUERY_TIMES = 180;
        private HttpUtils httpUtils;
        /// <summary>
        /// Counts query calls across the whole recursive polling chain. It is only cleared by
        /// resetQueryCount, so that must be called before polling a new job or the old count
        /// carries over.
        /// </summary>
        private int queryCount = 0;
        /// <summary>
        /// Volatile because it is set from the caller's thread and read on the Task.Run and
        /// response threads that drive polling.
        /// </summary>
        private volatile bool isCancelled = false;

        public ReplicateAIRedrawAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Prepares the instance for a new job by zeroing the poll counter and clearing a previous
        /// cancellation. Without it, a cancelled instance would skip every later query.
        /// </summary>
        public void resetQueryCount()
        {
            this.queryCount = 0;
            this.isCancelled = false;
        }

        /// <summary>
        /// 取消正在进行的查询轮询
        /// </summary>
        public void CancelQuery()
        {
            this.isCancelled = true;
        }

        /// <summary>
        /// The caller's dictionary is modified in place: the token and the image policy entry are
        /// added to it before posting.
        /// </summary>
        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                //兼容老版本，旧版本后台返回的用户信息中可能没有token
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // Names the EditPng1024 upload policy for the input_image field, passed to PostForm
            // inside the same form dictionary under a reserved key.
            form_data["_IMAGE_POLICIES_"] =
                new Dictionary<string, ImageUploadPolicy>() { { "input_image", ImageUploadPolicies.EditPng1024 } };
            this.httpUtils
                .PostForm("/predictions", form_data,
                    (ResponseData resp) =>
                    {
                        // The callback runs on whatever thread PostForm uses to deliver the
                        // response; it is not marshalled to the main thread here.
                        Trace.WriteLine(resp.RawData);
                        if (responseEvent != null)
                        {
                            responseEvent(resp);
                        }
                    });
        }

        /// <summary>
        /// Each call makes one poll and schedules the next one itself, forming a chain that ends on
        /// success, failure, cancellation, timeout or an unrecognised status.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Cancellation is checked here, inside the task, after the response and after each
            // sleep. A cancel that lands at any of these points stops the chain without calling
            // the callback.
            if (this.isCancelled)
            {
                Trace.WriteLine($"⚠ ReplicateAIRedraw query: 已被取消，跳过本轮轮询, task_id={id}");
                return;
            }

            // Example: on the 181st call queryCount becomes 181, which exceeds 180. The caller
            // then gets a timeout error instead of another request.
            queryCount++;
            if (queryCount > MAX_QUERY_TIMES)
            {
                ResponseData respData = new ResponseData();
                respData.isError = true;
                respData.ErrorInfo = "任务查询超时，请稍后重试";
                // The error box and the timeout callback both run on the main thread because a
                // message box needs the UI thread.
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error(respData.ErrorInfo);
                    if (responseEvent != null)
                    {
                        responseEvent(respData);
                    }
                });
                return;
            }

            // The request is sent off the calling thread, so query returns at once and recursive
            // calls from response handlers do not nest deeply.
            Task.Run(() =>
            {
                if (this.isCancelled)
                {
                    return;
                }

                Dictionary<string, string> data = new Dictionary<string, string>() { { "id", id } };
                if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                {
                    //兼容老版本，旧版本后台返回的用户信息中可能没有token
                    data["token"] = Config.get().UserBaseInfo.Token;
                }
                this.httpUtils
                    .Post("/query", data,
                        (ResponseData responseData) =>
                        {
                            if (this.isCancelled)
                            {
                                return;
                            }

                            // The predicate treats any status other than succeeded as an error. A
                            // response that IsError reports as clean is a finished job; it goes to
                            // the callback on the main thread and polling stops.
                            if (!responseData.IsError(
                                    (resp) => { return !resp.GetString("msg.status").Equals("succeeded"); }))
                            {
                                //已成功，回调后不再轮询了。
                                SysUtils.RunOnMain(() =>
                                {
                                    if (responseEvent != null)
                                    {
                                        responseEvent(responseData);
                                    }
                                });
                                return;
                            }

                            //从 status 取得当前生成状态
                            string status = responseData.GetString("msg.status");
                            // An empty status is treated as still processing, so the job keeps
                            // being polled rather than falling through to the final callback.
                            if (status.Length == 0)
                            {
                                status = "processing";
                            }

                            if (status.Equals("starting"))
                            {
                                // Sleeping here blocks the thread that delivered the response for
                                // one second before the next poll.
                                Thread.Sleep(1000);
                                if (this.isCancelled)
                                {
                                    return;
                                }
                                // The next poll is started before the status text is sent. That is
                                // fine because query only schedules work and returns.
                                query(id, responseEvent);
                                this.sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                                return;
                            }

                            if (status.Equals("processing"))
                            {
                                this.sendStatus("生成中，请稍后...");
                                Thread.Sleep(2000);
                                if (this.isCancelled)
                                {
                                    return;
                                }
                                query(id, responseEvent);
                                return;
                            }

                            if (status.Equals("failed"))
                            {
                                this.sendStatus("生成失败，请稍后重试");
                                responseData.isError = true;
                                // Uses the server's error text when it gives one; otherwise it
                                // falls back to the generic failure message.
                                responseData.ErrorInfo = responseData.GetString("msg.error");
                                responseData.ErrorInfo = responseData.ErrorInfo.Length == 0
                                    ? "生成失败，请稍后重试"
                                    : responseData.ErrorInfo;
                            }
                            else if (status.Equals("canceled"))
                            {
                                this.sendStatus("任务已经取消了");
                                responseData.isError = true;
                                responseData.ErrorInfo = "任务已经取消了";
                            }

                            // Reached for failed, canceled and any unrecognised status. Here the
                            // callback runs directly on the response thread, unlike the success
                            // path.
                            if (responseEvent != null)
                            {
                                responseEvent(responseData);
                            }
                        });
            });
        }

        /// <summary>
        /// Publishes progress text tagged with this API's name, so listeners on UpdateGeningStatus
        /// can show it.
        /// </summary>
        public void sendStatus(string msg)
        {
            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = "ReplicateAIRedrawAPI";
            geningStatusData.status = msg;
            MsgBroadcastData mbd = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = geningStatusData
            };
            MsgBroadcaster.UpdateGeningStatus(mbd);
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }

    /// <summary>
    /// Client for a second set of endpoints. Its query has no poll limit or cancel flag.
    /// </summary>
    public class ReplicateAPI
    {
        private HttpUtils httpUtils;
        private const string API_BASE = "https://service.example/api/replicate";

        public ReplicateAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Adds the token only when user info exists and its token is non-empty, so requests
        /// without a token are still sent.
        /// </summary>
        private void addToken(Dictionary<string, object> formData)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                //兼容老版本，旧版本后台返回的用户信息中可能没有token
                formData["token"] = Config.get().UserBaseInfo.Token;
            }
        }

        public void predictions(Dictionary<string, object> formData, HttpUtils.ResponseEvent responseEvent)
        {
            this.addToken(formData);

            this.httpUtils
                .PostForm("/predictions", formData,
                    (ResponseData responseData) =>
                    {
                        Trace.WriteLine(responseData.RawData);
                        if (responseEvent != null)
                        {
                            responseEvent(responseData);
                        }
                    });
        }

        /// <summary>
        /// Uploads a single image file. The path is placed under the img key inside a nested
        /// dictionary stored at _FILE_ for PostForm.
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, object> formData = new Dictionary<string, object>();
            this.addToken(formData);

            Dictionary<string, object> imgData = new Dictionary<string, object>();
            imgData["img"] = img_file;
            formData["_FILE_"] = imgData;

            this.httpUtils
                .PostForm("/predictions", formData,
                    (ResponseData responseData) =>
                    {
                        Trace.WriteLine(responseData.RawData);
                        if (responseEvent != null)
                        {
                            responseEvent(responseData);
                        }
                    });
        }

        /// <summary>
        /// Unlike both predictions overloads, this method adds no token; the caller's formData is
        /// posted as given.
        /// </summary>
        public void img2video(Dictionary<string, object> formData, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils
                .PostForm("/img2video", formData,
                    (ResponseData responseData) =>
                    {
                        Trace.WriteLine(responseData.RawData);
                        if (responseEvent != null)
                        {
                            responseEvent(responseData);
                        }
                    });
        }

        /// <summary>
        /// Polls until an error, an output, or a final status is seen, scheduling a new query three
        /// seconds later otherwise.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> data = new Dictionary<string, string>() { { "id", id } };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                //兼容老版本，旧版本后台返回的用户信息中可能没有token
                data["token"] = Config.get().UserBaseInfo.Token;
            }
            this.httpUtils
                .Post("/query", data,
                    (ResponseData responseData) =>
                    {
                        Trace.WriteLine(responseData.RawData);
                        string status = responseData.GetString("msg.status");
                        //有status没有output的话是正在生成中的，貌似又都返回了status，，但遇到过即使是有结果了返回的status也显示的是正在生成中的情况
                        //所以，有错误码的话就进入错误处理回调，有结果图片的话就进入下一步
                        string output = responseData.GetString("msg.output");
                        if (string.IsNullOrEmpty(output) || output.Equals(""))
                        {
                            // Output may come back as an array. In that case the first element is
                            // used, so ["u1","u2"] yields "u1".
                            JArray output_array = responseData.GetArray("msg.output");
                            if (output_array != null && output_array.Count > 0)
                            {
                                output = output_array[0].ToString();
                            }
                        }

                        bool hasOutput = !string.IsNullOrEmpty(output) && !output.Equals("");
                        // A top-level status of 0 is checked first, so an error response wins even
                        // if an output is also present.
                        if (responseData.GetInt("status") == 0)
                        {
                            responseData.isError = true;
                            responseData.ErrorInfo = responseData.GetErrorInfo();
                            if (responseEvent != null)
                            {
                                responseEvent(responseData);
                            }

                            return;
                        }

                        // Any output counts as success even when the status still reads as in
                        // progress, as the comment above explains.
                        if (hasOutput || status.Equals("succeeded") || status.Equals("completed"))
                        {
                            if (responseEvent != null)
                            {
                                responseEvent(responseData);
                            }
                            return;
                        }

                        // Failed and canceled both show a message box and are reported as the same
                        // error.
                        if (status.Equals("failed") || status.Equals("canceled"))
                        {
                            MessageBoxUtils.Error("失败，请重试");
                            responseData.isError = true;
                            responseData.ErrorInfo = "失败，请重试";

                            if (responseEvent != null)
                            {
                                responseEvent(responseData);
                            }

                            return;
                        }
                        //线程中支持异常和watch dog监管，不要直接创建线程
                        ThreadUtils.StartGuarded(() =>
                        {
                            Thread.Sleep(3000);
                            this.query(id, responseEvent);
                        }, "Replicate");
                    });
        }

        /// <summary>
        /// Downloads synchronously and blocks the calling thread. On any exception it shows the
        /// message in a box and returns null, so callers must handle a null result.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage outputToBitmap(string imageUrl)
        {
            try
            {
                // Use WebClient to download the image data
                using (var client = new System.Net.WebClient())
                {
                    byte[] imageData = client.DownloadData(imageUrl);
                    System.Windows.Media.Imaging.BitmapImage bmp = ImageUtils.BytesToBitmapImage(imageData);
                    return bmp;
                }
            }
            catch (Exception ex)
            {
                HandyControl.Controls.MessageBox.Error(ex.Message);
            }

            return null;
        }
    }
}
