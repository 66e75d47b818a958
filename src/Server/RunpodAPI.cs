/*
 * Client for the runpod backend, covering two kinds of job. run uploads an image to start a 3D
 * job, comfy posts a form for a workflow job, and query and comfy_query poll them. A "code" other
 * than 1 marks an error reply, and most results pass through GetMsgData before reaching the
 * caller. download fetches a job's output URLs one at a time on a guarded background thread and
 * returns local paths on the main thread. doDownload is a separate recursive chain that fills a
 * RunpodData object from alternating extension and URL entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.IO;
using static AIDesktopTools.Utils.HttpUtils;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using System.Threading;
using System.Windows;

namespace AIDesktopTools.Server
{
    public class RunpodAPI : APIBase
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://render-service.example/api/runpod";

        public RunpodAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void run(string img_file, ResponseEvent responseEvent = null)
        {
            // On error, a fresh ResponseData holding only isError and ErrorInfo is passed on, so
            // the raw reply body is not forwarded.
            httpUtils.UploadFile("/run", "img", img_file, (resp) =>
            {
                if (resp.IsError((resp2) => {
                    return resp2.GetInt("code") != 1;
                }))
                {
                    var r0 = new ResponseData();
                    r0.isError = true;
                    r0.ErrorInfo = resp.GetErrorInfo();
                    responseEvent?.Invoke(r0);
                    return;
                }
                responseEvent.Invoke(GetMsgData(resp));
            }, null, ImageUploadPolicies.ThreeD);
        }

        public void query(Dictionary<string, string> param, ResponseEvent responseEvent = null)
        {
            httpUtils.Post("/query", param, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => {

                    return resp2.GetInt("code") != 1;
                }))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                }
                else
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    // Both branches pass the reply through GetMsgData. In the error branch,
                    // isError and the server's "msg" are set first.
                    responseEvent.Invoke(GetMsgData(responseData));
                }
            });
        }

        public void query(string id, ResponseEvent responseEvent = null)
        {
            var form = new Dictionary<string, string> { { "id", id } };
            query(form, responseEvent);
        }

        public void comfy_query(TaskQueueData taskQueueData, ResponseEvent responseEvent = null)
        {
            // The task id is sent as "id", then each extra_data entry is added as a string. An
            // extra_data key "id" would replace the task id.
            var form = new Dictionary<string, string> { { "id", taskQueueData.task_id } };
            foreach (var item in taskQueueData.extra_data)
            {
                form[item.Key] = item.Value.ToString();
            }

            httpUtils.Post("/comfy_query", form, (ResponseData responseData) =>
            {

                if (!responseData.IsError((ResponseData resp2) => {

                    return resp2.GetInt("code") != 1;
                }))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                }
                else
                {
                    // Errors become a synthetic reply with status "FAILED" and an error text read
                    // from "msg.error"; the status is upper case, unlike the render clients.
                    // isError is cleared so the caller reads the reply as a normal status. An
                    // empty error text is replaced by a fixed retry message.
                    JObject res = new JObject();
                    res["status"] = "FAILED";
                    res["code"] = 0;
                    res["error"] = responseData.GetString("msg.error");
                    res["error"] = res["error"] != null && res["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : res["error"];
                    responseData.isError = false;
                    responseData.RawData = res.ToString();
                    responseData.ParseJSON(res.ToString());
                    responseEvent.Invoke(GetMsgData(responseData));

                }


            });
        }

        public void download(JArray outputs, string save_path, Action<JObject> action = null)
        {
            ThreadUtils.StartGuarded(() =>
            {
                JObject ret = new JObject();
                if (outputs == null || outputs.Count == 0)
                {
                    action?.Invoke(ret);
                    return;
                }
                // Output slots map by position. Entry 0 is saved as .mp4 under "mp4", entry 1 as
                // .glb under "glb" and entry 2 as .png under "thumb". A fourth or later entry is
                // saved with no extension and gets no key.
                int num = outputs.Count;
                int idx = 0;
                bool isDownloading = false;
                // 用随机数避免 ms 串在大批量快速下载时撞名
                string fileid = ComUtils.GenRandNumString(8);
                DateTime downloadStart = DateTime.Now;
                while (num > 0)
                {
                    // After 1200 s in total, the loop gives up and returns the keys filled so far.
                    if ((DateTime.Now - downloadStart).TotalSeconds > 1200)
                    {
                        System.Diagnostics.Trace.WriteLine("[Runpod-download] 下载总超时(1200s),放弃剩余并回调部分结果");
                        break;
                    }
                    // Only the download callback clears isDownloading, so downloads run strictly
                    // one after another. As a result, idx still points at the current file when
                    // the callback reads it. The loop checks the flag every 500 ms.
                    if (!isDownloading)
                    {
                        isDownloading = true;
                        string url = outputs[idx].ToString();
                        if (url == null || url.Length == 0)
                        {
                            idx++;
                            num--;
                            isDownloading = false;
                            continue;
                        }
                        string ext = "";
                        if (idx == 0) ext = ".mp4";
                        if (idx == 1) ext = ".glb";
                        if (idx == 2) ext = ".png";
                        // All files of one call share fileid as their base name, for example an
                        // 8-digit id plus ".glb". save_path is concatenated directly, so it must
                        // end with a separator.
                        string _save_path = save_path + fileid + ext;
                        httpUtils.DownloadFile(url, _save_path, (resp) =>
                        {
                            bool hasError = resp.IsError();
                            if (idx == 0)
                            {
                                ret["mp4"] = hasError ? "error" : _save_path;
                            }
                            if (idx == 1)
                            {
                                ret["glb"] = hasError ? "error" : _save_path;
                            }
                            if (idx == 2)
                            {
                                ret["thumb"] = hasError ? "error" : _save_path;
                            }
                            idx++;
                            num--;
                            isDownloading = false;
                        });
                    }
                    Thread.Sleep(500);
                }
                SysUtils.RunOnMain(() =>
                {
                    action?.Invoke(ret);
                });
            }, "Runpod-download");
        }

        /// <summary>
        /// urls alternates extension and URL, so idx must point at an extension. For example,
        /// ["mp4", u1, "glb", u2] with idx 0 downloads u1 to &lt;filename&gt;.mp4, then moves idx
        /// to 2 for u2. At idx 4 it invokes responseEvent on the main thread with trellisData as
        /// RawDataObj. The *_path fields receive the folder, not the file. A failed download ends
        /// the chain without calling responseEvent.
        /// </summary>
        private void doDownload(string[] urls, int idx, RunpodData trellisData, ResponseEvent responseEvent)
        {
            
            string filename = trellisData.filename;
            string ext = urls[idx];
            string url;
            
            idx++;
            url = urls[idx];
            // Files go into modelcache\trellis\<filename>\ under the application base directory,
            // which is created before the download.
            string save_path = AppDomain.CurrentDomain.BaseDirectory + "\\modelcache\\trellis\\" + filename + "\\";
            FileUtils.CreateDirectory(save_path, false);
            string target = save_path + filename + "." + ext;
            
            httpUtils.DownloadFile(url, target, (resp) =>
            {
                
                if (!resp.IsError())
                {
                    if (ext.Equals("mp4"))
                    {
                        trellisData.mp4_path = save_path;
                    }
                    else if (ext.Equals("glb"))
                    {
                        trellisData.glb_path = save_path;
                    }
                    else if (ext.Equals("png"))
                    {
                        trellisData.png_path = save_path;
                    }
                    idx++;
                    if (idx >= urls.Length)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            ResponseData r1 = new ResponseData();
                            r1.isError = false;
                            r1.RawDataObj = trellisData;
                            responseEvent?.Invoke(r1);
                        });
                    }
                    else
                    {
                        doDownload(urls, idx, trellisData, responseEvent);
                    }
                }
            });
        }

        public void comfy(Dictionary<string, object> form_data, ResponseEvent responseEvent = null)
        {
            httpUtils.PostForm("/comfy", form_data, responseEvent);
        }

        public void downloadImg(string url, string save_path, ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
