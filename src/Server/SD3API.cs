/*
 * Calls the public Stability AI REST API directly. Each method takes a JObject that carries the
 * API key under "key" and, for the v1 calls, the engine under "engine_id". These values are moved
 * into the bearer header or the path and removed from the object, so the caller's JObject loses
 * them. Image fields are uploaded under the MaximumPreserve2048 policy.
 */
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class SD3API
    {
        HttpUtils httpUtils;
        private const string API_BASE = "https://api.stability.ai";

        public SD3API()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void gen_sd3(JObject formData, ResponseEvent responseEvent)
        {
            var req_path = "/v2beta/stable-image/generate/sd3";

            var header = new Dictionary<string, string>();
            header["authorization"] = $"Bearer {formData["key"]}";
            header["accept"] = "image/*";
            formData.Remove("key");
            var d1 = ComUtils.JObjectToDictionary(formData);
            d1["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "image", ImageUploadPolicies.MaximumPreserve2048 }
            };
            httpUtils.PostForm(req_path, d1, responseEvent, header);
        }

        public void text_to_image(JObject formData, ResponseEvent responseEvent)
        {
            var req_path = $"/v1/generation/{formData["engine_id"]}/text-to-image";
            formData.Remove("engine_id");

            var header = new Dictionary<string, string>();
            header["authorization"] = $"Bearer {formData["key"]}";
            formData.Remove("key");
            // text_to_image sends the remaining JObject as it is, with no image-policy entry.
            httpUtils.PostForm(req_path, formData, responseEvent, header);
        }

        public void image_to_image(JObject formData, ResponseEvent responseEvent)
        {
            var req_path = $"/v1/generation/{formData["engine_id"]}/image-to-image";
            formData.Remove("engine_id");

            var header = new Dictionary<string, string>();
            header["authorization"] = $"Bearer {formData["key"]}";
            formData.Remove("key");

            var d1 = ComUtils.JObjectToDictionary(formData);
            d1["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "image", ImageUploadPolicies.MaximumPreserve2048 }
            };
            httpUtils.PostForm(req_path, d1, responseEvent, header);
        }

        public void engins_list(ResponseEvent responseEvent)
        {
            var req_path = $"/v1/engines/list";
            // Lists the available engines. The GET sends no authorization header.
            httpUtils.Get(req_path, responseEvent);
        }

        
    }
}
