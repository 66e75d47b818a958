/*
 * Wraps upload, task creation, task query and file download calls against one base address. The
 * three request methods wrap the caller's callback in the same pattern. Each raw reply is traced,
 * then checked with a method-specific error test. On success the caller receives
 * GetMsgData(responseData); on error the reply's "msg" is shown in an error box. When
 * responseEvent is null the reply is only traced, and no error is shown.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class Tripo3dAPI : APIBase
    {
        const string API_BASE = "https://imaging.example/api/tripo3dapi";

        /// <summary>
        /// Single client bound to API_BASE in the constructor and shared by all four methods.
        /// </summary>
        private HttpUtils httpUtils;

        public Tripo3dAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void upload(Dictionary<string, object> formData, ResponseEvent responseEvent)
        {
            // Form posts carry file content, unlike create_task and query_task, which send plain
            // string parameters.
            httpUtils.PostForm("/upload", formData, delegate (ResponseData responseData)
            {
                Trace.WriteLine(responseData.RawData);

                if (responseEvent != null)
                {
                    if (!responseData.IsError(delegate (ResponseData resp)
                    {
                        // For upload, any "code" other than 1 counts as an error.
                        return resp.GetInt("code") != 1;
                    }))
                    {
                        responseEvent(GetMsgData(responseData));
                    }
                    else
                    {
                        // On failure the abort event is broadcast with an empty string before the
                        // message box, for both upload and create_task.
                        MsgBroadcaster.GeningAbortEvent("");
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                    }
                }
            });
        }

        public void create_task(Dictionary<string, string> param, ResponseEvent responseEvent)
        {
            httpUtils.Post("/create_task", param, delegate (ResponseData responseData)
            {
                Trace.WriteLine(responseData.RawData);

                if (responseEvent != null)
                {
                    if (!responseData.IsError(delegate (ResponseData resp)
                    {
                        // Here the test is inverted compared with upload: only "code" equal to 0
                        // counts as an error.
                        return resp.GetInt("code") == 0;
                    }))
                    {
                        responseEvent(GetMsgData(responseData));
                    }
                    else
                    {
                        MsgBroadcaster.GeningAbortEvent("");
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                    }
                }
            });
        }

        public void query_task(string task_id, ResponseEvent responseEvent)
        {
            var param = new Dictionary<string, string>();
            param["task_id"] = task_id;

            httpUtils.Post("/query_task", param, delegate (ResponseData responseData)
            {
                Trace.WriteLine(responseData.RawData);

                if (responseEvent != null)
                {
                    if (!responseData.IsError(delegate (ResponseData resp)
                    {
                        // Query success is judged by "status", not "code", and a failure shows the
                        // message without broadcasting the abort event.
                        return resp.GetInt("status") == 0;
                    }))
                    {
                        responseEvent(GetMsgData(responseData));
                    }
                    else
                    {
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                    }
                }
            });
        }

        public void download(string url, string save_path, ResponseEvent responseEvent)
        {
            // Passes the caller's callback straight through, with no tracing or error check.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

    }
}
