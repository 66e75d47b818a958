/*
 * Client for an architecture variant of the runpod backend at its own API_BASE. comfy posts a
 * workflow form, query and comfy_query poll by id, and downloadImg saves results. A "code" other
 * than 1 marks an error. query forwards errors through GetMsgData with isError and the server's
 * "msg" set, while comfy_query rewrites them into a reply with status "FAILED".
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class RunpodArchAPI : APIBase
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://render-service.example/api/runpodarch";

        public RunpodArchAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void query(string id, ResponseEvent responseEvent = null)
        {
            var form = new Dictionary<string, string> { { "id", id } };
            httpUtils.Post("/query", form, (ResponseData responseData) =>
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
                    responseEvent.Invoke(GetMsgData(responseData));
                }
            });
        }

        public void comfy_query(TaskQueueData taskQueueData, ResponseEvent responseEvent = null)
        {
            // The task id is sent as "id", and each extra_data entry is added as a string. An
            // extra_data key "id" overwrites it.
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
                    // The synthetic error body reads "msg.error" and falls back to a fixed retry
                    // text when that is empty. It then clears isError and reparses. Unlike the
                    // success branch, it is handed over without GetMsgData.
                    JObject res = new JObject();
                    res["status"] = "FAILED";
                    res["code"] = 0;
                    res["error"] = responseData.GetString("msg.error");
                    res["error"] = res["error"] != null && res["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : res["error"];
                    responseData.isError = false;
                    responseData.RawData = res.ToString();
                    responseData.ParseJSON(res.ToString());
                    responseEvent.Invoke(responseData);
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
