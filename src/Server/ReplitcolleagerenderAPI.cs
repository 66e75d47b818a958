/*
 * Client for a collage-render service reached through HttpUtils at API_BASE. predictions posts a
 * multipart form to start a job, the two query overloads poll it, and downloadImg saves a result
 * file. In both queries, any reply whose "code" is not 1 counts as an error, but the callback is
 * still invoked. The task-queue overload turns such errors into an ordinary-looking reply with
 * status "failed", so callers only need to read the status.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class ReplitcolleagerenderAPI : APIBase
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://render-service.example/api/webhfacollagerender";

        public ReplitcolleagerenderAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(Dictionary<string, object> formData, ResponseEvent responseEvent)
        {
            httpUtils.PostForm("/collagerender", formData, (ResponseData responseData) =>
            {
                // The raw reply is written to the trace log before the caller sees it, whatever
                // its outcome.
                Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                {
                    responseEvent.Invoke(responseData);
                }
            });
        }

        public void query(Dictionary<string, string> param, ResponseEvent responseEvent = null)
        {
            httpUtils.Post("/query", param, (ResponseData responseData) =>
            {
               
                if (!responseData.IsError((ResponseData resp2) =>
                {

                    return resp2.GetInt("code") != 1;
                }))
                {
                    responseEvent.Invoke(responseData);
                }
                else
                {
                    
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent.Invoke(responseData);
                }
            });
        }

        public void downloadImg(string url, string save_path, ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
        public void query(TaskQueueData taskQueueData, ResponseEvent responseEvent = null)
        {
            // The task id goes in as "id", then each extra_data entry is added as a string. An
            // extra_data key named "id" would overwrite the task id.
            var form = new Dictionary<string, string> { { "id", taskQueueData.task_id } };
            foreach (var item in taskQueueData.extra_data)
            {
                form[item.Key] = item.Value.ToString();
            }

            httpUtils.Post("/query", form, (ResponseData responseData) =>
            {

                if (!responseData.IsError((ResponseData resp2) =>
                {

                    return resp2.GetInt("code") != 1;
                }))
                {
                    responseEvent.Invoke(responseData);
                }
                else
                {
                    // Errors are rewritten into a synthetic body whose error text comes from
                    // "data.error". isError is cleared and the JSON is reparsed, so the caller's
                    // normal status path handles the failure. An empty error text is replaced by a
                    // fixed retry message.
                    JObject res = new JObject();
                    res["status"] = "failed";
                    res["code"] = 0;
                    res["error"] = responseData.GetString("data.error");
                    res["error"] = res["error"] != null && res["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : res["error"];
                    responseData.isError = false;
                    responseData.RawData = res.ToString();
                    responseData.ParseJSON(res.ToString());
                    responseEvent.Invoke(responseData);

                }


            });
        }
    }
}
