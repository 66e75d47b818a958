/*
 * Submits image-to-3D jobs for one image or for several views, and polls them by task id, sharing
 * one HttpUtils bound to the service base address. Each public method reads the signed-in user's
 * token from Config, falling back to an empty string, and forwards to an internal overload that
 * takes the token explicitly. Run calls put the token in the query string and also hand it to the
 * upload call; query calls send it as a form field. Replies whose code field is 1 go through
 * GetMsgData, and the rest become error replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Trellis 图生三维模型 服务端代理接口：
    ///   ① POST /trellis_run / trellis_multi_run     -> 提交任务（单图 / 多视图）
    ///   ② POST /trellis_query / trellis_multi_query -> 轮询查询（body: 任务 ID）
    ///   ③ downloadModel -> 下载模型到本地
    /// </summary>
    public class FalTrellisAPI : APIBase
    {
        /// <summary>
        /// Single client for all requests; the endpoint paths below are relative to its base
        /// address.
        /// </summary>
        private HttpUtils httpUtils;

        private const String API_BASE = "https://ai-service.example/api/winimage2model";

        public FalTrellisAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 提交图生模型任务（单张）
        /// </summary>
        /// <param name="img_file">图片路径</param>
        /// <param name="responseEvent">响应回调</param>
        public void run(String img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Null-conditional access means a missing Config or user yields an empty token instead
            // of an exception, and the internal overload then leaves the token out.
            run(img_file, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void run(String img_file, String authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            // 后端图片参数为 input_image
            String url = "/trellis_run";
            // An empty token sends the request without the token parameter.
            if (!String.IsNullOrEmpty(authenticationToken))
            {
                url = url + "?token=" + authenticationToken;
            }
            // The image is uploaded under the field name input_image with the ThreeD upload
            // policy, and the token is also passed to UploadFile as its last argument.
            httpUtils.UploadFile(url, "input_image", img_file, ImageUploadPolicies.ThreeD, (ResponseData resp) =>
            {
                Trace.WriteLine("FalTrellis run 响应: " + resp.RawData);
                if (!resp.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent?.Invoke(GetMsgData(resp));
                }
                else 
                {
                    // Failure replies are rebuilt with only the error flag and the text from
                    // GetErrorInfo.
                    ResponseData responseData = new ResponseData();
                    responseData.isError = true;
                    responseData.ErrorInfo = resp.GetErrorInfo();
                    if (responseEvent != null) {
                        responseEvent(responseData);
                    }                    
                }
            }, authenticationToken);
        }

        /// <summary>
        /// 查询任务状态（用 POST 携带 task_id）
        /// </summary>
        /// <param name="task_id">任务ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void query(String task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            query(task_id, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void query(String task_id, String authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            String url = "/trellis_query";
            // The task id and token travel as form fields in the POST body, not in the URL.
            var form_data = new Dictionary<string, string> { { "id", task_id } };
            if (!String.IsNullOrEmpty(authenticationToken))
            {
                form_data["token"] = authenticationToken;
            }
            httpUtils.Post(url, form_data, (ResponseData responseData) =>
            {
                if (!responseData.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent(GetMsgData(responseData));
                }
                else
                {
                    // On failure the server's msg field becomes ErrorInfo, and the flagged
                    // response still passes through GetMsgData.
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent(GetMsgData(responseData));
                }
            });
        }

        /// <summary>
        /// 下载模型大文件（OBJ/MTL/GLB/纹理贴图）
        /// </summary>
        /// <param name="url">模型下载地址</param>
        /// <param name="save_path">本地保存路径</param>
        public void downloadModel(String url, String save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Pass-through download; results arrive only via responseEvent.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// 多视图建模（正面 + 多张侧面）
        /// 与 run() 类似，但会把 img_files 中所有图片一起上传到 trellis_multi_run
        /// </summary>
        /// <param name="img_files">图片路径列表（至少 2 张，分别是正面 + 侧面）</param>
        /// <param name="responseEvent">响应回调</param>
        public void runMulti(List<String> img_files, HttpUtils.ResponseEvent responseEvent = null)
        {
            runMulti(img_files, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void runMulti(List<String> img_files, String authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            // A null list or fewer than two paths is rejected locally: the callback gets an error
            // reply and no request is made.
            if (img_files == null || img_files.Count < 2)
            {
                ResponseData responseData = new ResponseData();
                responseData.isError = true;
                responseData.ErrorInfo = "多视图建模至少需要2张图片";
                responseEvent?.Invoke(responseData);
                return;
            }

            String url = "/trellis_multi_run";
            if (!String.IsNullOrEmpty(authenticationToken))
            {
                url = url + "?token=" + authenticationToken;
            }
            // 多张图片使用 input_images 字段上传
            httpUtils.UploadFiles(url, "input_images", img_files, ImageUploadPolicies.ThreeD, (ResponseData resp) =>
            {
                // The raw reply is traced before it is parsed, so failed multi-view submissions
                // show up in the log.
                Trace.WriteLine("FalTrellis Multi run 响应: " + resp.RawData);
                // Same success rule as run: the code field must equal 1.
                if (!resp.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent?.Invoke(GetMsgData(resp));
                }
                else
                {
                    ResponseData responseData = new ResponseData();
                    responseData.isError = true;
                    responseData.ErrorInfo = resp.GetErrorInfo();
                    // A null callback is skipped through the null-conditional invoke.
                    responseEvent?.Invoke(responseData);
                }
            }, authenticationToken);
        }

        /// <summary>
        /// 多视图查询
        /// 与 query() 类似，但调用 trellis_multi_query
        /// </summary>
        /// <param name="task_id">任务ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void queryMulti(String task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            queryMulti(task_id, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void queryMulti(String task_id, String authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            // Tasks submitted through runMulti are polled on this separate endpoint, with the same
            // form fields as query.
            String url = "/trellis_multi_query";
            var form_data = new Dictionary<string, string> { { "id", task_id } };
            if (!String.IsNullOrEmpty(authenticationToken))
            {
                form_data["token"] = authenticationToken;
            }
            httpUtils.Post(url, form_data, (ResponseData responseData) =>
            {
                if (!responseData.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent(GetMsgData(responseData));
                }
                else
                {
                    // Failure handling matches query: the msg text becomes ErrorInfo on the
                    // flagged response.
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent(GetMsgData(responseData));
                }
            });
        }
    }
}
