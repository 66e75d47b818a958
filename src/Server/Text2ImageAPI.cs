/*
 * Builds string parameters for several text-to-image endpoints and passes them to HttpUtils, which
 * sends the request and hands the reply to the caller's ResponseEvent. Most methods share one
 * HttpUtils bound to API_BASE. The two Banana Pro methods instead create a fresh HttpUtils for a
 * second base address on each call. The generation methods read the user token from Config at call
 * time and add it only when it is not blank, and they leave optional fields out rather than send
 * them empty. Size and count inputs are corrected into range instead of being rejected.
 */
using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 文本转图片 API
    /// </summary>
    public class Text2ImageAPI
    {
        /// <summary>
        /// Base address for the shared client; each method passes only a relative path such as
        /// "/z_image_turbo".
        /// </summary>
        private const string API_BASE = "https://imaging.example/api/wintext2image";
        private readonly HttpUtils httpUtils;

        public Text2ImageAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Sends only the prompt, an optional negative prompt and the token. No size or count is
        /// sent for this endpoint.
        /// </summary>
        public void Banana1Text2Image(string prompt, string negative_prompt, HttpUtils.ResponseEvent responseEvent = null)
        {
            var param = new Dictionary<string, string>
            {
                { "prompt", prompt }
            };

            if(!string.IsNullOrWhiteSpace(negative_prompt))
            {
                param["negative_prompt"] = negative_prompt;
            }

            // The `?? ""` turns a missing token into an empty string, so the blank check below
            // omits the "token" key instead of sending it.
            var token = Config.get().UserBaseInfo.Token ?? "";
            if(!string.IsNullOrWhiteSpace(token))
            {
                param["token"] = token;
            }

            // No value is returned; the result reaches the caller only through responseEvent.
            httpUtils.Post("/banana1_text2image", param, responseEvent);
        }

        /// <summary>
        /// Z-Image Turbo 文生图
        /// </summary>
        /// <param name="prompt">模型提示词</param>
        /// <param name="negative_prompt">反向提示词（可为空）</param>
        /// <param name="width">宽度，512-2048</param>
        /// <param name="height">高度，512-2048</param>
        /// <param name="num_outputs">批量生成数量，1-4</param>
        /// <param name="aspect_ratio">宽高比（可选），如 "16:9", "1:1", "4:3" 等</param>
        /// <param name="responseEvent">响应回调</param>
        public void ZImageTurbo(string prompt, string negative_prompt, int width, int height, int num_outputs, string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Both sides are clamped into 512..2048, for example 300 becomes 512 and 4096 becomes
            // 2048.
            width = ClampSize(width);
            height = ClampSize(height);
            // An out-of-range count is reset to 1, not clamped to the nearest bound. For example 0
            // → 1 and 5 → 1, while 3 stays 3.
            num_outputs = num_outputs < 1 || num_outputs > 4 ? 1 : num_outputs;

            var param = new Dictionary<string, string>
            {
                { "prompt", prompt },
                { "width", width.ToString() },
                { "height", height.ToString() },
                { "num_outputs", num_outputs.ToString() }
            };

            // When given, aspect_ratio is sent alongside width and height rather than replacing
            // them.
            if(!string.IsNullOrWhiteSpace(aspect_ratio))
            {
                param["aspect_ratio"] = aspect_ratio;
            }

            if(!string.IsNullOrWhiteSpace(negative_prompt))
            {
                param["negative_prompt"] = negative_prompt;
            }

            var token = Config.get().UserBaseInfo.Token ?? "";
            if(!string.IsNullOrWhiteSpace(token))
            {
                param["token"] = token;
            }

            httpUtils.Post("/z_image_turbo", param, responseEvent);
        }


        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// Wan 文生图（批量生成）
        /// </summary>
        /// <param name="prompt">模型提示词</param>
        /// <param name="width">宽度，512-2048</param>
        /// <param name="height">高度，512-2048</param>
        /// <param name="num_outputs">批量生成数量，1-4</param>
        /// <param name="aspect_ratio">宽高比（可选），如 "16:9", "1:1", "4:3" 等</param>
        /// <param name="responseEvent">响应回调</param>
        public void WanImage(string prompt, int width, int height, int num_outputs, string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Same normalisation as ZImageTurbo, but this endpoint takes no negative prompt.
            width = ClampSize(width);
            height = ClampSize(height);
            num_outputs = num_outputs < 1 || num_outputs > 4 ? 1 : num_outputs;

            var param = new Dictionary<string, string>
            {
                { "prompt", prompt },
                { "width", width.ToString() },
                { "height", height.ToString() },
                { "num_outputs", num_outputs.ToString() }
            };

            if(!string.IsNullOrWhiteSpace(aspect_ratio))
            {
                param["aspect_ratio"] = aspect_ratio;
            }

            var token = Config.get().UserBaseInfo.Token ?? "";
            if(!string.IsNullOrWhiteSpace(token))
            {
                param["token"] = token;
            }

            httpUtils.Post("/wan_image", param, responseEvent);
        }

        /// <summary>
        /// Banana Pro 文生图（基于 winfal 分支）
        /// </summary>
        /// <param name="prompt">模型提示词</param>
        /// <param name="resolution">分辨率：1K, 2K, 4K</param>
        /// <param name="aspect_ratio">宽高比（可选）</param>
        /// <param name="responseEvent">响应回调</param>
        public void BananaProText2Image(string prompt, string resolution = "2K", string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 通过 winfal 分支调用，需要使用 winfalnano API 的地址
            var winfalHttpUtils = new HttpUtils("https://imaging.example/api/winfalnano");
            
            // The fixed options are written as strings because the parameter map holds only string
            // values. Resolution defaults to "2K" when the caller omits it.
            var param = new Dictionary<string, string>
            {
                { "prompt", prompt },
                { "resolution", resolution },
                { "num_images", "1" },
                { "output_format", "jpeg" },
                { "limit_generations", "true" },
                { "enable_web_search", "true" }
            };

            if (!string.IsNullOrWhiteSpace(aspect_ratio))
            {
                param["aspect_ratio"] = aspect_ratio;
            }

            var token = Config.get().UserBaseInfo.Token ?? "";
            if(!string.IsNullOrWhiteSpace(token))
            {
                param["token"] = token;
            }

            // Posts to the winfalnano base address, not to API_BASE.
            winfalHttpUtils.Post("/text2image", param, responseEvent);
        }

        /// <summary>
        /// 查询 Banana Pro 任务状态和结果
        /// </summary>
        /// <param name="taskId">任务 ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void QueryBananaPro(string taskId, HttpUtils.ResponseEvent responseEvent = null)
        {
            // The query sends only the task id, with no token, through another newly created
            // client for the same winfalnano address.
            var winfalHttpUtils = new HttpUtils("https://imaging.example/api/winfalnano");
            
            var param = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            winfalHttpUtils.Get("/query", param, responseEvent);
        }

        /// <summary>
        /// Returns val limited to the inclusive range 512..2048.
        /// </summary>
        private int ClampSize(int val)
        {
            if(val < 512) return 512;
            if(val > 2048) return 2048;
            return val;
        }
    }
}
