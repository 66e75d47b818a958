/*
 * Starts a body-model job by uploading a reference image, queries the job by id, and downloads a
 * model file. The public run and query read the token from the user config, falling back to an
 * empty token. They forward to internal overloads that take the token as an argument. Each
 * response counts as a success only when its code is 1, and successful data reaches the caller
 * through GetMsgData. Polling is left to the caller, who repeats query until the job is done and
 * then passes a URL to downloadModel.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Fal SAM Body 3D 模型生成的 API 客户端
    /// 根据图片参考图片生成 3D 模型文件
    /// </summary>
    public class FalSamBodyAPI : APIBase
    {
        private readonly HttpUtils httpUtils;
        private const string API_BASE = "https://obnorex.example/api/winimage2model";

        public FalSamBodyAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 启动 3D 模型生成任务
        /// </summary>
        /// <param name="img_file">参考图片文件路径</param>
        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            run(img_file, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void run(string img_file, string authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            string url = "/sam3_body_run";
            // A non-empty token is appended to the URL query string. An empty token leaves the URL
            // bare but is still handed to UploadFile as its last argument.
            if (!string.IsNullOrEmpty(authenticationToken))
            {
                url += "?token=" + authenticationToken;
            }

            httpUtils.UploadFile(
                url,
                "input_image",
                img_file,
                ImageUploadPolicies.ThreeD,
                responseData =>
                {
                    System.Diagnostics.Trace.WriteLine("FalSamBody run 响应: " + responseData.RawData);
                    // IsError is given a rule where any "code" other than 1 counts as an error.
                    bool isOk = !responseData.IsError(resp =>
                    {
                        return resp.GetInt("code") != 1;
                    });
                    if (isOk)
                    {
                        responseEvent?.Invoke(GetMsgData(responseData));
                    }
                    else
                    {
                        // A new object is built holding only the error flag and GetErrorInfo's
                        // text, so the raw server response does not reach the caller on failure.
                        ResponseData error = new ResponseData
                        {
                            isError = true,
                            ErrorInfo = responseData.GetErrorInfo()
                        };
                        responseEvent?.Invoke(error);
                    }
                },
                authenticationToken
            );
        }

        /// <summary>
        /// 查询二次重建结果
        /// </summary>
        /// <param name="task_id">任务id</param>
        public void query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            query(task_id, Config.get()?.UserBaseInfo?.Token ?? string.Empty, responseEvent);
        }

        internal void query(string task_id, string authenticationToken, HttpUtils.ResponseEvent responseEvent)
        {
            var multi_part_data = new System.Collections.Generic.Dictionary<string, string>
            {
                { "id", task_id }
            };
            // Unlike run, the token travels as a form field rather than in the URL.
            if (!string.IsNullOrEmpty(authenticationToken))
            {
                multi_part_data["token"] = authenticationToken;
            }

            httpUtils.Post("/sam3_body_query", multi_part_data, responseData =>
            {
                bool isOk = !responseData.IsError(resp =>
                {
                    return resp.GetInt("code") != 1;
                });

                // Both branches unwrap the message data.
                if (isOk)
                {
                    responseEvent?.Invoke(GetMsgData(responseData));
                }
                else
                {
                    responseData.isError = true;
                    // ErrorInfo takes the top-level "msg" value before GetMsgData is applied to
                    // the same object.
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent?.Invoke(GetMsgData(responseData));
                }
            });
        }

        /// <summary>
        /// 下载模型
        /// </summary>
        /// <param name="url">模型URL</param>
        /// <param name="save_path">保存路径</param>
        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // No token is added to the download request; the result arrives through responseEvent.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
