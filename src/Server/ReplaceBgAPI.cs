/*
 * A thin client for a background-replacement endpoint: replacebg posts the caller's form
 * unchanged, and downloadImg saves a result URL to disk, both through a single HttpUtils bound to
 * the service base address.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    public class ReplaceBgAPI
    {
        private const string API_BASE = "https://obnorex.ai/api/runpod";
        private const string callback_url = ""; // 可选：如果需要回调，请提供
        private HttpUtils httpUtils;

        public ReplaceBgAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 替换背景，参数：
        /// form_data["input_image"]: 图片地址
        /// </summary>
        /// <param name="form_data"></param>
        public void replacebg(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Unlike RemoveWatermarkAPI.Predictions, this adds no token or mode fields and does no
            // logging; responseEvent is passed straight to HttpUtils.
            httpUtils.PostForm("/replacebg", form_data, responseEvent);
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        /// <param name="url"></param>
        /// <param name="save_path">保存路径</param>
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
