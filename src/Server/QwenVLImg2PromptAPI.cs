using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Turns an image into a text prompt through the cloud vision model; the reply's msg.output
    /// holds the text.
    /// </summary>
    public class QwenVLImg2PromptAPI
    {
        private const string API_BASE = "https://toolhost.example/api/winimage2prompt";
        private HttpUtils httpUtils;

        public QwenVLImg2PromptAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// A guest run sends no token. saveHistory tells the server whether to keep the result in
        /// the account's history.
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent, bool ignoreToken = false, bool saveHistory = true)
        {
            var form_data = new Dictionary<string, object>
            {
                { "_FILE_", new Dictionary<string, object> { { "img", img_file } } },
                { "_IMAGE_POLICIES_", new Dictionary<string, ImageUploadPolicy> { { "img", ImageUploadPolicies.Analysis } } },
                { "save_history", saveHistory ? "1" : "0" }
            };
            if (!ignoreToken && !string.IsNullOrEmpty(Config.get().UserBaseInfo?.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.PostForm("/qwenvl_predictions", form_data, responseEvent);
        }
    }
}
