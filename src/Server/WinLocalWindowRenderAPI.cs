/*
 * Submits a window-render job as a form post, polls it by task id and downloads results, all
 * through one HttpUtils bound to a single base address. Here the file map is the variable formData
 * and the outer request is reqData. reqData carries "_FILE_", "_IMAGE_POLICIES_" and a "_TIMEOUT_"
 * of 120000 ms for the render call. Replies go straight to the caller's responseEvent, with no
 * tracing or error check.
 */
using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Window Local Render API (局部窗户渲染API)
    /// </summary>
    public class WinLocalWindowRenderAPI
    {
        private const string API_BASE = "https://imaging.example/api/winlocalwindowrender";
        private readonly HttpUtils httpUtils;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WinLocalWindowRenderAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 局部窗户渲染
        /// </summary>
        /// <param name="imagePath">图片文件路径（JPG或PNG）</param>
        /// <param name="prompt">渲染提示词（可选）</param>
        /// <param name="mode">渲染模式: "day"(白天), "night"(夜晚), "future"(未来), "scene"(场景参考), "light"(灯光优化), "view"(优化院景)</param>
        /// <param name="originalWidth">原图宽度</param>
        /// <param name="originalHeight">原图高度</param>
        /// <param name="responseEvent">响应事件回调</param>
        /// <param name="refImagePath">可选的参考图路径</param>
        public void Render(string imagePath, string prompt, string mode, int originalWidth, int originalHeight, HttpUtils.ResponseEvent responseEvent, string refImagePath = null)
        {
            // Maps upload field names to local paths. The input image is always included and the
            // reference image only when given.
            Dictionary<string, object> formData = new Dictionary<string, object>
            {
                { "input_image", imagePath }
            };

            // 如果提供了参考图
            if (!string.IsNullOrEmpty(refImagePath))
            {
                formData["ref_image"] = refImagePath;
            }

            // prompt and mode are added without any check, unlike the optional fields in the other
            // API classes. The original size is sent as strings. The policy map lists "ref_image"
            // even when no reference path was added.
            var reqData = new Dictionary<string, object>
            {
                { "prompt", prompt },
                { "mode", mode },
                { "original_width", originalWidth.ToString() },
                { "original_height", originalHeight.ToString() },
                { "_FILE_", formData },
                {
                    "_IMAGE_POLICIES_", new Dictionary<string, ImageUploadPolicy>
                    {
                        { "input_image", ImageUploadPolicies.WindowRender },
                        { "ref_image", ImageUploadPolicies.WindowRender },
                    }
                },
                { "_TIMEOUT_", 120*1000 } // 创建任务需要较长时间
            };

            // 补充token
            var token = Config.get()?.UserBaseInfo?.Token ?? "";
            // The token is omitted when it is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(token))
            {
                reqData["token"] = token;
            }

            httpUtils.PostForm("/render", reqData, responseEvent);
        }
        public void Query(string taskId, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> reqData = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            var token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
            {
                reqData["token"] = token;
            }

            // Polling uses Post with string fields and the same 120-second-free default call, with
            // no "_TIMEOUT_" entry.
            httpUtils.Post("/query", reqData, responseEvent);
        }

        public void DownloadImg(string url, string savePath, HttpUtils.ResponseEvent responseEvent)
        {
            // Uses the same shared client as Render and Query.
            httpUtils.DownloadFile(url, savePath, responseEvent);
        }
    }
}
