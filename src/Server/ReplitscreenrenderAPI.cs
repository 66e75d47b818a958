/*
 * Client for a screen-render service at API_BASE, following the same call pattern as the collage
 * client. predictions starts a job by posting a multipart form to /predictions, the query
 * overloads poll it, and downloadImg fetches a result. A "code" other than 1 marks an error. The
 * dictionary overload passes errors on with isError set and the server's "msg", while the
 * task-queue overload converts them into a reply whose status is "failed".
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class ReplitscreenrenderAPI : APIBase
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://render-service.example/api/replitscreenrender";

        public ReplitscreenrenderAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(Dictionary<string, object> formData, ResponseEvent responseEvent)
        {
            httpUtils.PostForm("/predictions", formData, (ResponseData responseData) =>
            {
                // The raw reply is traced before being handed to the caller, whether or not it
                // reports an error.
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
            // The task id is sent as "id", and each extra_data entry follows as a string. An
            // extra_data key "id" replaces the task id.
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
                    // A failed poll becomes a synthetic body with status "failed", code 0 and the
                    // text from "data.error", or a fixed retry message when that text is empty.
                    // isError is cleared and the JSON reparsed so callers read it like any status
                    // reply.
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
