/*
 * Submits a facade style-transfer job, queries it and downloads its result, each as a single
 * request whose response goes straight to the caller's callback. No token, retry or status check
 * is added here, so the caller drives polling with Query and decides when the job is done.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Collections.Generic;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 立面风格迁移 API
    /// 端点: /predictions → /query → 完成
    /// 传了立面图+提示词返回相应的渲染效果图
    /// </summary>
    public class ArchFacadeTransferAPI
    {
        private const string API_BASE = "https://obnorex.example/api/Winstyletransfer";
        public const string DefaultPrompt = "图片2根据图片1的建筑设计立面，环境氛围和近景物体，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";

        private HttpUtils httpUtils;

        public ArchFacadeTransferAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 立面风格迁移 - 创建任务
        /// </summary>
        public void facadeTransfer(Dictionary<string, object>  form_data,HttpUtils.ResponseEvent responseEvent = null)
        {
            // Replaces any "_IMAGE_POLICIES_" entry in the caller's dictionary, giving both image
            // fields the EditJpeg1024 upload policy. The policy map travels inside the form data
            // itself rather than as a separate argument.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>{
                { "input_image", ImageUploadPolicies.EditJpeg1024 },
                { "reference_image", ImageUploadPolicies.EditJpeg1024 },
            };
            httpUtils.PostForm("/predictions", form_data, responseEvent);
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        /// <param name="task_id">任务ID</param>
        public void Query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            var form_data = new Dictionary<string, string>
            {
                { "id", task_id }
            };
            // The id is sent as a plain form field, without a token.
            httpUtils.Post("/query", form_data, responseEvent);
        }

        /// <summary>
        /// 下载生成的图片
        /// </summary>
        /// <param name="url">图片URL</param>
        /// <param name="save_path">保存路径</param>
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
