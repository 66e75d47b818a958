/*
 * Client for a remote image service. predictions posts a form with an image policy, query and
 * query_oss_status poll by id, and downloadImg saves a file from a URL. The four request methods
 * share one HttpUtils and one isCancelled flag. Each checks the flag before sending and again
 * inside its callback, so after CancelQuery no new request starts and any reply that arrives later
 * is dropped without reaching responseEvent. The requests already sent are not aborted. Nothing in
 * the class sets the flag back to false, so an instance stays cancelled.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    public class AIMultiAngleGenAPI
    {
        private const string API_BASE = "https://toolhost.example/api/winfaleditfunctions";
        private HttpUtils httpUtils;
        /// <summary>
        /// Volatile because it is written by CancelQuery and read inside HTTP callbacks, which may
        /// run on other threads.
        /// </summary>
        private volatile bool isCancelled = false;

        public AIMultiAngleGenAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void CancelQuery()
        {
            isCancelled = true;
        }

        /// <summary>
        /// Adds the image's pixel size to the form as invariant-culture strings. It returns false,
        /// leaving the form unchanged, when the form is null, the path is blank, or either
        /// dimension rounds to zero or below.
        /// </summary>
        public static bool TryAddOriginalImageSize(Dictionary<string, object> formData, string imagePath)
        {
            if (formData == null || string.IsNullOrWhiteSpace(imagePath))
                return false;
            var size = ImageUtils.GetImageSize(imagePath);
            // Math.Round uses banker's rounding: 1023.6 gives 1024, 1022.5 gives 1022 and 1023.5
            // gives 1024.
            int width = (int)System.Math.Round(size.Width);
            int height = (int)System.Math.Round(size.Height);
            if (width <= 0 || height <= 0)
                return false;
            formData["original_width"] = width.ToString(CultureInfo.InvariantCulture);
            formData["original_height"] = height.ToString(CultureInfo.InvariantCulture);
            Trace.WriteLine(string.Format("[AIMultiAngle] original image size: {0}x{1}", width, height));
            return true;
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (isCancelled)
            {
                Trace.WriteLine("[AIMultiAngle] predictions skipped: cancelled");
                return;
            }
            // The token is added only when a user is logged in with a non-empty token; otherwise
            // the form goes out without one. This mutates the caller's dictionary.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // Stored in the form under _IMAGE_POLICIES_ and mapped from the "*" key to
            // EditJpeg1024; PostForm receives it along with the other form fields.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "*", ImageUploadPolicies.EditJpeg1024 }
            };
            httpUtils.PostForm("/multi_angle_gen", form_data, resp =>
            {
                if (isCancelled)
                {
                    Trace.WriteLine("[AIMultiAngle] predictions callback skipped: cancelled");
                    return;
                }
                Trace.WriteLine("AIMultiAngle predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            if (isCancelled)
            {
                Trace.WriteLine("[AIMultiAngle] query skipped: cancelled, task_id=" + id);
                return;
            }
            // The task id is sent under "id" here, but under "task_id" in query_oss_status.
            var data = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query", data, resp =>
            {
                if (isCancelled)
                {
                    Trace.WriteLine("[AIMultiAngle] query callback skipped: cancelled, task_id=" + id);
                    return;
                }
                responseEvent?.Invoke(resp);
            });
        }

        public void query_oss_status(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            if (isCancelled)
            {
                Trace.WriteLine("[AIMultiAngle] query_oss_status skipped: cancelled, task_id=" + id);
                return;
            }
            var data = new Dictionary<string, string>
            {
                { "task_id", id }
            };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query_oss_status", data, resp =>
            {
                if (isCancelled)
                {
                    Trace.WriteLine("[AIMultiAngle] query_oss_status callback skipped: cancelled, task_id=" + id);
                    return;
                }
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// No token is attached to downloads, unlike the other three requests.
        /// </summary>
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            if (isCancelled)
            {
                Trace.WriteLine("[AIMultiAngle] download skipped: cancelled, url=" + url);
                return;
            }
            httpUtils.DownloadFile(url, save_path, resp =>
            {
                if (isCancelled)
                {
                    Trace.WriteLine("[AIMultiAngle] download callback skipped: cancelled, url=" + url);
                    return;
                }
                responseEvent?.Invoke(resp);
            });
        }
    }
}
