using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 图片转提示词：上传一张图片，一次返回描述文字（msg.output）。
    /// </summary>
    public class QwenVLImg2PromptAPI
    {
        private const string API_BASE = "https://api.example/api/winimage2prompt";
        private readonly HttpUtils httpUtils = new HttpUtils(API_BASE);

        /// <summary>
        /// ignoreToken 为访客模式，不带 token；saveHistory 让服务端保存这条记录；
        /// isImg2Prompt 为 false 时返回一般图片描述而非提示词。
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent, bool ignoreToken = false, bool saveHistory = true, bool isImg2Prompt = true, bool isCnModelType = false)
        {
            var form = new Dictionary<string, object>
            {
                { "_FILE_", new Dictionary<string, object> { { "img", img_file } } },
                { "_IMAGE_POLICIES_", new Dictionary<string, ImageUploadPolicy> { { "img", ImageUploadPolicies.Analysis } } },
                { "save_history", saveHistory ? "1" : "0" },
                { "img2prompt", isImg2Prompt ? "1" : "0" },
                { "cn_model", isCnModelType ? "1" : "0" }
            };
            // A guest call names an empty token, so that the HTTP layer adds none.
            form["token"] = ignoreToken ? "" : Config.get().UserBaseInfo?.Token ?? "";
            httpUtils.PostForm("/qwenvl_predictions", form, responseEvent);
        }
    }
}
