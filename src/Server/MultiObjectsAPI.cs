/*
 * Submits an image with box prompts to a multi-object image-to-3D service, polls the resulting
 * task and downloads the model file. run and query each have one overload that reads the token
 * from Config and one that takes it explicitly. The explicit overload adds the token only when it
 * is non-empty. Responses whose code is not 1 are turned into errors, and successes pass through
 * GetMsgData. Callbacks run directly from the HttpUtils callback, with no switch to the main
 * thread.
 */
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;

namespace AIDesktopTools.Server
{
    public class MultiObjectsAPI : APIBase
    {
        private HttpUtils httpUtils;
        private const string API_BASE = "https://service.example/api/winimage2model";

        public MultiObjectsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void run(string imgFile, string boxPromptsJson, int inputWidth, int inputHeight,
            HttpUtils.ResponseEvent responseEvent = null)
        {
            // The null-conditional chain yields an empty token when Config or its user info is
            // missing, and run then proceeds without authentication fields.
            run(imgFile, boxPromptsJson, inputWidth, inputHeight,
                Config.get()?.UserBaseInfo?.Token ?? "", responseEvent);
        }

        public void run(string imgFile, string boxPromptsJson, int inputWidth, int inputHeight,
            string authenticationToken, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Dimensions are sent as strings, and model_type, quality and export_textured_glb are
            // fixed for every request.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "box_prompts", boxPromptsJson },
                { "input_width", inputWidth.ToString() },
                { "input_height", inputHeight.ToString() },
                { "model_type", "space" },
                { "quality", "standard" },
                { "export_textured_glb", "1" }
            };

            var token = authenticationToken ?? "";
            if (!string.IsNullOrEmpty(token))
            {
                data["token"] = token;
            }

            // The _FILE_ entry maps the input_image form field to the local image path, and the
            // ThreeD policy is attached for it under _IMAGE_POLICIES_.
            Dictionary<string, object> FILE_DATA = new Dictionary<string, object>();
            FILE_DATA["input_image"] = imgFile;

            data["_FILE_"] = FILE_DATA;
            data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                ["input_image"] = ImageUploadPolicies.ThreeD
            };

            string endPoint = "/multiobjects_run";
            // A non-empty token travels both in the form and in the URL query string.
            if (!string.IsNullOrEmpty(token))
            {
                endPoint += "?token=" + token;
            }
            httpUtils.PostForm(endPoint, data, resp =>
            {
                System.Diagnostics.Trace.WriteLine("MultiObjects run response received, code=" +
                    resp.GetInt("code"));
                // A code other than 1 counts as failure. The caller then gets a new ResponseData
                // carrying only the error flag and text, not the raw response.
                if (resp.IsError((resp2) => resp2.GetInt("code") != 1))
                {
                    var errorResponse = new ResponseData();
                    errorResponse.isError = true;
                    errorResponse.ErrorInfo = resp.GetErrorInfo();
                    responseEvent?.Invoke(errorResponse);
                    return;
                }
                responseEvent?.Invoke(GetMsgData(resp));
            });
        }

        public void query(string taskId, HttpUtils.ResponseEvent responseEvent = null)
        {
            query(taskId, Config.get()?.UserBaseInfo?.Token ?? "", responseEvent);
        }

        public void query(string taskId, string authenticationToken,
            HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            var token = authenticationToken ?? "";
            // The token is added only when non-empty; a null token is treated as empty.
            if (!string.IsNullOrEmpty(token))
            {
                data["token"] = token;
            }

            httpUtils.Post("/multiobjects_query", data, responseData =>
            {
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(GetMsgData(responseData));
                    return;
                }
                // On failure the original response is kept, flagged as an error with the msg field
                // as its text, and still passed through GetMsgData.
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent?.Invoke(GetMsgData(responseData));
            });
        }

        public void downloadModel(string url, string save_path,
            HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
