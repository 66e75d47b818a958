/*
 * Sends a 3D detail-enhancement job as a form post, then polls its status until it succeeds, fails
 * or runs out of attempts, and reports the outcome to the caller's callback. Predictions starts
 * the job. Query calls itself again on a guarded background thread every three seconds while the
 * job is starting or processing. The attempt counter is instance state shared by every Query chain
 * on the object, so ResetQueryCount must run before polling a new job, or earlier attempts count
 * against it. DownloadImg fetches a produced file.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using static AIDesktopTools.Utils.MessageBoxUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Arch3G 3D视觉细节 API 客户端
    /// 端点: /predictions → /query → 完成
    /// </summary>
    public class Arch3DDetailsAPI
    {
        public const string MODE_FLUX_20 = "flux_2.0";

        private const string API_BASE = "https://obnorex.example/api/winbflabs";

        private readonly HttpUtils httpUtils;
        /// <summary>
        /// Upper bound on Query calls between resets. With the three-second pause between calls,
        /// 120 attempts allow roughly six minutes of waiting plus request time.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;
        private int queryCount = 0;

        public Arch3DDetailsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void ResetQueryCount()
        {
            queryCount = 0;
        }

        /// <summary>
        /// 创建增强任务
        /// </summary>
        /// <param name="form_data">表单数据，包含 image, prompt 等</param>
        public void Predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is written into the caller's own dictionary, so a dictionary reused later
            // already carries it. With no user info, or an empty token, the form is sent without
            // one.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.PostForm("/predictions", form_data, responseData =>
            {
                System.Diagnostics.Trace.WriteLine("Arch3DDetails predictions 响应: " + responseData.RawData);
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void Query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // The count rises before the check, so the 121st call since the last reset is the
            // first to give up without sending a request.
            queryCount++;
            if (queryCount > MAX_QUERY_TIMES)
            {
                System.Diagnostics.Trace.WriteLine("❌ Arch3DDetails query: 查询超时，已达到最大查询次数");
                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务出现异常，积分已经退还";
                // On this path both the error box and the callback run on the main thread.
                SysUtils.RunOnMain(() =>
                {
                    Error("任务出现异常，积分已经退还");
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            var form_data = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query", form_data, responseData =>
            {
                System.Diagnostics.Trace.WriteLine("Arch3DDetails query 响应: " + responseData.RawData);
                // An empty body is treated like a failed job rather than being parsed.
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务出现异常，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }
                // The rule marks every status other than "succeeded" as an error, so jobs still in
                // progress also land in the isError branch and are sorted below.
                bool isError = responseData.IsError(resp =>
                {
                    return !resp.GetString("msg.status").Equals("succeeded");
                });
                if (isError)
                {
                    string status = responseData.GetString("msg.status");
                    // A missing status is read as still processing, which keeps polling until the
                    // attempt limit is reached.
                    if (string.IsNullOrEmpty(status))
                        status = "processing";

                    if (status.Equals("starting") || status.Equals("processing"))
                    {
                        ThreadUtils.StartGuarded(() =>
                        {
                            // The pause happens on a worker thread, so waiting between queries
                            // does not block the caller.
                            System.Threading.Thread.Sleep(3000);
                            Query(id, responseEvent);
                        }, "Arch3DDetails");
                    }
                    else if (status.Equals("failed") || status.Equals("canceled"))
                    {
                        responseData.isError = true;
                        // The server's own error text is preferred; the fixed message is used only
                        // when that text is empty.
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        responseData.ErrorInfo = string.IsNullOrEmpty(responseData.ErrorInfo) ? "任务出现异常，积分已经退还" : responseData.ErrorInfo;
                        SysUtils.RunOnMain(() =>
                        {
                            Error("任务出现异常，积分已经退还");
                        });
                        // The callback is invoked outside RunOnMain here, so it runs on whichever
                        // thread delivered the response; only the error box is sent to the main
                        // thread.
                        responseEvent?.Invoke(responseData);
                    }
                    else
                    {
                        // Any other status is handed back as is, which ends the polling without an
                        // error box.
                        responseEvent?.Invoke(responseData);
                    }
                }
                else
                {
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        /// <summary>
        /// 下载生成的图片
        /// </summary>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
