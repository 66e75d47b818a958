/*
 * Sends image-editing jobs as form posts to one base address and polls them by task id. Each edit
 * method fills formData with optional text fields and the token. It nests local file paths under
 * the "_FILE_" key and per-field upload policies under "_IMAGE_POLICIES_", reserved entries that
 * PostForm receives alongside ordinary fields. Every callback traces the raw reply and forwards
 * the unchanged ResponseData, so success and error checks are left to the caller. The token lookup
 * uses null-conditional access, so a missing Config or UserBaseInfo yields an empty token, which
 * is then omitted.
 */
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// WinFal Edit Functions API - 万能修图功能集
    /// </summary>
    public class WinFalEditAPI
    {
        /// <summary>
        /// Base address shared by every endpoint path in this class.
        /// </summary>
        private const string API_BASE = "https://imaging.example/api/winfaleditfunctions";
        private readonly HttpUtils httpUtils;

        public WinFalEditAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 材质替换 - 超级材质专家
        /// </summary>
        /// <param name="inputImagePath">原始图片路径</param>
        /// <param name="textureImagePath">新材质参考图路径</param>
        /// <param name="prompt">可选的文字描述</param>
        /// <param name="inpaintMode">局部材质替换 (inpaint) 或 整体材质替换 (fill)</param>
        /// <param name="maskPath">遮罩文件路径 (局部替换时需要)</param>
        /// <param name="responseEvent">响应回调</param>
        public void MaterialReplace(string inputImagePath, string textureImagePath, string prompt, string inpaintMode, string maskPath, HttpUtils.ResponseEvent responseEvent)
        {
            // 构建请求参数
            var formData = new Dictionary<string, object>();
            
            // 添加可选字段
            if (!string.IsNullOrEmpty(prompt))
                formData["prompt"] = prompt;
            // Optional text fields are skipped only when null or empty. A whitespace-only string
            // is still sent, unlike the IsNullOrWhiteSpace checks in Text2ImageAPI.
            if (!string.IsNullOrEmpty(inpaintMode))
                formData["inpaint_mode"] = inpaintMode;

            // 从配置中获取 Token
            var token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";

            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;
            
            // 添加文件
            var files = new Dictionary<string, object>();
            // The input and texture paths are added without checks; only the mask is optional.
            files["input_image"] = inputImagePath;
            files["texture_image"] = textureImagePath;
            if (!string.IsNullOrEmpty(maskPath))
                files["mask"] = maskPath;
            
            // The file map goes under "_FILE_" as field name → local path. The policy map that
            // follows also names "mask", even when no mask path was added above.
            formData["_FILE_"] = files;
            
            // 使用统一的压缩策略：为本次请求提供针对每个图片字段的上传策略配置
            formData["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.EditPng1536 },
                { "texture_image", ImageUploadPolicies.EditJpeg1536 },
                { "mask", ImageUploadPolicies.EditPng1536 },
            };
            
            // 发送请求
            httpUtils.PostForm("/material_replace", formData, delegate (ResponseData resp)
            {
                System.Diagnostics.Trace.WriteLine("WinFalEdit MaterialReplace 响应: " + resp.RawData);
                // The reply is forwarded as-is, including error replies. A null responseEvent
                // simply drops it.
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// Swaps an object into the input image using a second image of the object. modelKey is
        /// sent under the field name "model", and each optional text field is omitted when null or
        /// empty.
        /// </summary>
        public void ObjectReplace(string inputImagePath, string objectImagePath, string prompt, string modelKey, string resolution, HttpUtils.ResponseEvent responseEvent)
        {
            var formData = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(prompt))
                formData["prompt"] = prompt;
            if (!string.IsNullOrEmpty(modelKey))
                formData["model"] = modelKey;
            if (!string.IsNullOrEmpty(resolution))
                formData["resolution"] = resolution;

            var token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            var files = new Dictionary<string, object>();
            files["input_image"] = inputImagePath;
            files["object_image"] = objectImagePath;
            formData["_FILE_"] = files;

            // Both images use the 1536 PNG policy, while MaterialReplace sends its texture as
            // JPEG.
            formData["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.EditPng1536 },
                { "object_image", ImageUploadPolicies.EditPng1536 },
            };

            httpUtils.PostForm("/object_replace", formData, delegate (ResponseData resp)
            {
                System.Diagnostics.Trace.WriteLine("WinFalEdit ObjectReplace 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 软装分析图
        /// </summary>
        /// <param name="inputImagePath">原始图片路径</param>
        /// <param name="analysisMode">analysis (软装落点与氛围) 或 itemized_lighting (单品拆解与打光)</param>
        /// <param name="responseEvent">响应回调</param>
        public void SoftDecorationDiagram(string inputImagePath, string analysisMode, HttpUtils.ResponseEvent responseEvent)
        {
            var formData = new Dictionary<string, object>();

            // analysisMode is optional here. When it is null or empty the form carries no
            // "analysis_mode" field.
            if (!string.IsNullOrEmpty(analysisMode))
                formData["analysis_mode"] = analysisMode;

            var token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            var files = new Dictionary<string, object>();
            files["input_image"] = inputImagePath;
            formData["_FILE_"] = files;

            // This endpoint uses the smaller 1024 PNG policy.
            formData["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.EditPng1024 },
            };

            httpUtils.PostForm("/soft_decoration_diagram", formData, delegate (ResponseData resp)
            {
                System.Diagnostics.Trace.WriteLine("WinFalEdit SoftDecorationDiagram 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 图片超分辨率处理
        /// </summary>
        /// <param name="inputImagePath">原始图片路径</param>
        /// <param name="targetResolution">1K, 2K, 4K</param>
        /// <param name="responseEvent">响应回调</param>
        public void ImageUpscale(string inputImagePath, string targetResolution, HttpUtils.ResponseEvent responseEvent)
        {
            var formData = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(targetResolution))
                formData["target_resolution"] = targetResolution;

            var token = Utils.Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            var files = new Dictionary<string, object>();
            files["input_image"] = inputImagePath;
            formData["_FILE_"] = files;

            // Upscaling uses the MaximumPreserve2048 policy instead of an edit preset.
            formData["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.MaximumPreserve2048 },
            };

            httpUtils.PostForm("/image_upscale", formData, delegate (ResponseData resp)
            {
                System.Diagnostics.Trace.WriteLine("WinFalEdit ImageUpscale 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void Query(string taskId, HttpUtils.ResponseEvent responseEvent)
        {
            // Polling sends only the id and token as plain string fields through Post, with no
            // file or policy entries.
            var queryParams = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            var token = Config.get()?.UserBaseInfo?.Token ?? "";

            if (!string.IsNullOrEmpty(token))
                queryParams["token"] = token;

            httpUtils.Post("/query", queryParams, delegate (ResponseData resp)
            {
                System.Diagnostics.Trace.WriteLine("WinFalEdit Query 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }
    }
}
