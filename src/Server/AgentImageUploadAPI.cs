/*
 * Sends a local image to remote storage and returns its final URL, or null on any failure. The
 * image is first converted by RequestImagePreprocessor according to a policy. Its bytes are read,
 * and a content type is chosen from the file extension. One short-lived HttpClient then runs the
 * presign, PUT and commit calls in order, and the two form calls go through PostFormAsync with the
 * token in an AppToken header. The prepared file is disposed in finally on every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Agent 入参图片 presigned 上传：
    ///   1) /apptools/upload_presign（AppToken 鉴权）→ putUrl + reservationId
    ///   2) 本地文件一次性 PUT 到 putUrl
    ///   3) /apptools/upload_commit → finalUrl
    /// </summary>
    public class AgentImageUploadAPI
    {
        private static readonly string BASE = "https://toolhost.example/api/apptools";

        /// <summary>
        /// 上传本地图片，成功返回 finalUrl，失败返回 null。
        /// </summary>
        public async Task<string> UploadAsync(string localImagePath, string authToken)
        {
            // Uses the AgentAttachment policy when the caller gives none.
            return await UploadAsync(localImagePath, authToken, ImageUploadPolicies.AgentAttachment);
        }

        public async Task<string> UploadAsync(string localImagePath, string authToken, ImageUploadPolicy imagePolicy)
        {
            PreparedUploadImage prepared = null;
            try
            {
                // Missing files, empty tokens or a null policy return null before any
                // preprocessing or network work.
                if (string.IsNullOrEmpty(localImagePath) || !File.Exists(localImagePath)
                    || string.IsNullOrEmpty(authToken) || imagePolicy == null) return null;

                // 先本地预处理再上传
                prepared = RequestImagePreprocessor.Prepare(localImagePath, imagePolicy);
                var prep = prepared.FilePath;
                // The type comes from the prepared file, not the original. ".png" in any letter
                // case gives image/png, and anything else, such as ".webp", gives image/jpeg.
                string contentType = Path.GetExtension(prep).Equals(".png", StringComparison.OrdinalIgnoreCase)
                    ? "image/png" : "image/jpeg";
                byte[] data = File.ReadAllBytes(prep);
                // An empty prepared file fails here, before a slot is reserved.
                if (data.Length == 0) return null;

                using (var client = new HttpClient())
                {
                    // The 120-second timeout applies to each of the three requests on this client.
                    client.Timeout = TimeSpan.FromSeconds(120);

                    // 1) presign
                    JObject presign = await PostFormAsync(client, "/upload_presign", new Dictionary<string, string>
                    {
                        { "source", "windows_app" },
                        // 上报待上传文件大小
                        { "size_bytes", data.Length.ToString() },
                        { "content_type", contentType }
                    }, authToken);
                    // The code must be exactly 1. A missing code reads as null, which is not equal
                    // to 1, so it also fails.
                    if (presign == null || presign.Value<int?>("code") != 1) return null;
                    JToken pd = presign["data"];
                    if (pd == null) return null;
                    string putUrl = (string)pd["putUrl"];
                    string reservationId = (string)pd["reservationId"];
                    string finalContentType = (string)pd["contentType"];
                    if (string.IsNullOrEmpty(putUrl) || string.IsNullOrEmpty(reservationId)) return null;
                    // The server's content type takes priority for the PUT header, and the locally
                    // chosen type is the fallback.
                    if (string.IsNullOrEmpty(finalContentType)) finalContentType = contentType;

                    // 2) 一次性 PUT 到 presigned URL
                    var content = new ByteArrayContent(data);
                    // Parse throws on a malformed type string; the outer catch turns that into a
                    // null result.
                    content.Headers.ContentType =
                        System.Net.Http.Headers.MediaTypeHeaderValue.Parse(finalContentType);
                    // The PUT goes to the returned URL as is, without the AppToken header that the
                    // form calls carry.
                    var putResp = await client.PutAsync(putUrl, content);
                    if (!putResp.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("[AgentImageUpload] PUT 失败: " + (int)putResp.StatusCode);
                        return null;
                    }

                    // 3) commit
                    JObject commit = await PostFormAsync(client, "/upload_commit", new Dictionary<string, string>
                    {
                        { "reservation_id", reservationId }
                    }, authToken);
                    if (commit == null || commit.Value<int?>("code") != 1) return null;
                    JToken cd = commit["data"];
                    string finalUrl = cd != null ? (string)cd["finalUrl"] : null;
                    return string.IsNullOrEmpty(finalUrl) ? null : finalUrl;
                }
            }
            catch (Exception e)
            {
                // Only the exception's type name is logged, not its message.
                Trace.WriteLine("[AgentImageUpload] 上传异常: " + e.GetType().Name);
                return null;
            }
            finally
            {
                // This runs even for the early returns inside try, so the prepared file is
                // released on success, failure and exception alike.
                if (prepared != null) prepared.Dispose();
            }
        }

        /// <summary>
        /// The HTTP status is not checked: the body is parsed whatever the status, and an empty or
        /// non-JSON body, such as an HTML error page, yields null. The URL goes through
        /// ApplyHostOverride before sending.
        /// </summary>
        private async Task<JObject> PostFormAsync(HttpClient client, string path,
                                                  Dictionary<string, string> form, string authToken)
        {
            using (var content = new FormUrlEncodedContent(form))
            {
                var req = new HttpRequestMessage(HttpMethod.Post, HttpUtils.ApplyHostOverride(BASE + path)) { Content = content };
                // TryAddWithoutValidation adds the custom header without the header-format check
                // that Headers.Add would apply.
                req.Headers.TryAddWithoutValidation("AppToken", authToken);
                HttpResponseMessage resp = await client.SendAsync(req);
                string txt = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrEmpty(txt)) return null;
                try { return JObject.Parse(txt); }
                catch { return null; }
            }
        }
    }
}
