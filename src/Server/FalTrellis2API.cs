/*
 * Submits single-image 3D generation jobs, polls them by task id, and downloads the results to
 * disk, all through one HttpUtils bound to the service base address. run uploads the image and
 * query posts the task id; both attach the signed-in user's token when there is one. A reply whose
 * code field is 1 is passed through GetMsgData, and any other reply becomes an error reply.
 * downloadObjMtl chains asynchronous downloads of texture, material and mesh in that order. It
 * shrinks large PNG textures on a worker thread, rewrites the mesh and material files to name the
 * local copies, and then calls back once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Hunyuan 单图转三维模型 服务端代理接口：
    ///   ① POST /hunyuan_run   -> 提交任务（multipart：input_image）
    ///   ② POST /hunyuan_query -> 轮询查询（body: { id: 任务 ID }）
    ///   ③ downloadModel / downloadObjMtl -> 下载模型到本地
    /// </summary>
    public class FalTrellis2API : APIBase
    {
        /// <summary>
        /// Shared by every request; its base address is fixed in the constructor, so every path
        /// below is relative to it.
        /// </summary>
        private HttpUtils httpUtils;

        private const String API_BASE = "https://ai-service.example/api/winimage2model";

        public FalTrellis2API()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 提交图生模型任务
        /// </summary>
        /// <param name="img_file">图片路径</param>
        /// <param name="responseEvent">响应回调</param>
        public void run(String img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 后端图片参数为 input_image
            String url = "/hunyuan_run";
            // The token is appended only when a user is signed in and the token is non-empty;
            // otherwise the upload goes out without it.
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                url = url + "?token=" + Config.get().UserBaseInfo.Token;
            }
            httpUtils.UploadFile(url, "input_image", img_file, (ResponseData resp) =>
            {
                Trace.WriteLine("FalTrellis2 run 响应: " + resp.RawData);
                // The predicate marks the reply as failed whenever its code field is not 1.
                if (!resp.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent?.Invoke(GetMsgData(resp));
                }
                else 
                {
                    // Failures are reported through a fresh ResponseData carrying only the error
                    // flag and the text from GetErrorInfo, not the raw failed payload.
                    ResponseData responseData = new ResponseData();
                    responseData.isError = true;
                    responseData.ErrorInfo = resp.GetErrorInfo();
                    if (responseEvent != null) {
                        responseEvent(responseData);
                    }                    
                }
            },null, ImageUploadPolicies.ThreeD);
        }

        /// <summary>
        /// 查询任务状态（用 POST 携带 task_id）
        /// </summary>
        /// <param name="task_id">任务ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void query(String task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            String url = "/hunyuan_query";
            // Unlike run, the task id and token travel as form fields in the POST body rather than
            // in the query string.
            var form_data = new Dictionary<string, string> { { "id", task_id } };
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post(url, form_data, (ResponseData responseData) =>
            {
                if (!responseData.IsError(delegate(ResponseData resp2) { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent(GetMsgData(responseData));
                }
                else
                {
                    // On failure the server's msg text becomes ErrorInfo, and the same response
                    // object, now flagged as an error, is still passed through GetMsgData to the
                    // callback.
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent(GetMsgData(responseData));
                }
            });
        }

        /// <summary>
        /// 下载模型大文件（OBJ/MTL/GLB/纹理贴图）
        /// </summary>
        /// <param name="url">模型下载地址</param>
        /// <param name="save_path">本地保存路径</param>
        public void downloadModel(String url, String save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Thin pass-through: completion and errors reach the caller only through
            // responseEvent.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// 下载 OBJ 模型及关联的 MTL/贴图。
        /// 流程：先下载贴图（过大则降采样）→ 下载 .mtl → 下载 .obj →
        ///       改写 mtllib/贴图行为本地文件名 → 回调一次 onDone。
        /// </summary>
        /// <param name="dir">本地目录（须以 "\" 结尾）</param>
        /// <param name="objUrl">OBJ 下载地址</param>
        /// <param name="objName">期望保存的 OBJ 文件名</param>
        /// <param name="mtlUrl">MTL 下载地址</param>
        /// <param name="mtlName">期望保存的 MTL 文件名</param>
        /// <param name="texUrl">贴图 下载地址</param>
        /// <param name="texName">贴图 文件名</param>
        /// <param name="onDone">完成回调 (本地 OBJ 路径, 本地 MTL 路径)</param>
        public void downloadObjMtl(String dir, String objUrl, String objName, String mtlUrl, String mtlName, String texUrl, String texName, Action<String, String> onDone)
        {
            // If the directory cannot be created, onDone still fires with both paths null, so a
            // caller waiting on it is released.
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FalTrellis2] 创建模型目录失败: " + ex.Message);
                onDone?.Invoke(null, null);
                return;
            }

            // Paths are built by plain concatenation, so dir must already end in a separator; e.g.
            // dir "C:\m\" with an empty objName gives "C:\m\model.obj".
            String objPath = dir + (String.IsNullOrEmpty(objName) ? "model.obj" : objName);
            // An empty mtlUrl or texUrl leaves the matching path null, which skips that download
            // and the reference rewrite that depends on it.
            String mtlPath = String.IsNullOrEmpty(mtlUrl) ? null : dir + (String.IsNullOrEmpty(mtlName) ? "model.mtl" : mtlName);
            String texPath = String.IsNullOrEmpty(texUrl) ? null : dir + (String.IsNullOrEmpty(texName) ? "texture.png" : texName);

            // 收尾：下载 OBJ，成功后改写本地引用，然后回调
            Action finishObj = () => httpUtils.DownloadFile(objUrl, objPath, (ResponseData objResp) =>
            {
                // The rewrite runs only after the mesh download succeeded; onDone then gets the
                // mesh path (null on failure) and mtlPath as computed, whether or not the material
                // download worked.
                if (!objResp.IsError()) RewriteLocalObjMtlRefs(objPath, mtlPath, texPath);
                onDone?.Invoke(objResp.IsError() ? null : objPath, mtlPath);
            });
            // 下载 MTL，然后下载 OBJ
            Action finishMtl = () =>
            {
                if (!String.IsNullOrEmpty(mtlUrl))
                {
                    // The material result is not inspected: the mesh download starts whether or
                    // not this one succeeded.
                    httpUtils.DownloadFile(mtlUrl, mtlPath, (ResponseData r) =>
                    {
                        finishObj();
                    });
                }
                else
                {
                    finishObj();
                }
            };
            // 先下载贴图 → 超过 2048 的做降采样 → 再下载 MTL/OBJ
            if (!String.IsNullOrEmpty(texUrl))
            {
                // The texture is fetched and resized before the mesh download so that it is
                // already on disk when the rewrite checks File.Exists on it.
                httpUtils.DownloadFile(texUrl, texPath, (ResponseData r) =>
                {
                    // 降采样走后台线程（图像 I/O 不阻塞下载回调），完成后继续 finishMtl
                    Task.Run(() =>
                    {
                        // Because this runs on a thread-pool thread, the material and mesh
                        // downloads and onDone are started from that thread whenever a texture is
                        // present. The texture download result is not checked; a missing file is
                        // simply skipped by the resize.
                        DownscaleTextureIfLarger(texPath, 2048);
                        finishMtl();
                    });
                });
            }
            else
            {
                finishMtl();
            }
        }

        /// <summary>
        /// Points the mesh and material files at the local copies. Both files must exist or nothing
        /// changes, and texture lines are touched only when the texture file exists as well. Errors
        /// are logged and swallowed so onDone still runs.
        /// </summary>
        private void RewriteLocalObjMtlRefs(String objPath, String mtlPath, String texPath)
        {
            try
            {
                if (String.IsNullOrEmpty(objPath) || !File.Exists(objPath)) return;
                if (String.IsNullOrEmpty(mtlPath) || !File.Exists(mtlPath)) return;

                String objText = File.ReadAllText(objPath);
                // Case-insensitive and per line: keeps the leading whitespace and the mtllib
                // keyword and replaces the rest of the line with the local material name, e.g.
                // "mtllib ../out/a.mtl" becomes "mtllib model.mtl".
                String objRewrite = Regex.Replace(objText, @"(?im)^(\s*mtllib\s+).+$",
                    "${1}" + Path.GetFileName(mtlPath));
                // Each file is written back only when its text actually changed.
                if (!objRewrite.Equals(objText))
                {
                    File.WriteAllText(objPath, objRewrite);
                }

                if (!String.IsNullOrEmpty(texPath) && File.Exists(texPath))
                {
                    String mtlText = File.ReadAllText(mtlPath);
                    // Matches texture-map lines (map_*, bump, disp, norm, refl) and replaces only
                    // their last whitespace-separated token, so options survive: "map_Kd -s 1 1 1
                    // tex/a.jpg" becomes "map_Kd -s 1 1 1 texture.png". Every such line ends up
                    // naming the one local texture.
                    String mtlRewrite = Regex.Replace(mtlText, @"(?im)^(\s*(?:map_\w+|bump|disp|norm|refl)\b.*?\s)(\S+)\s*$",
                        "${1}" + Path.GetFileName(texPath));
                    if (!mtlRewrite.Equals(mtlText))
                    {
                        File.WriteAllText(mtlPath, mtlRewrite);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FalTrellis2] 改写本地 OBJ/MTL 引用失败: " + ex.Message);
            }
        }

        // 若贴图的最长边大于 maxLen 则按比例等比压缩，原地覆盖；不大于 maxLen 则不做处理
        // 调用方（downloadObjMtl）已放到后台线程执行
        private void DownscaleTextureIfLarger(String texPath, int maxLen)
        {
            try
            {
                if (String.IsNullOrEmpty(texPath) || !File.Exists(texPath)) return;

                // 先读文件头拿尺寸，避免对小图再做缩放
                int w, h;
                // The size comes from the PNG header alone, so non-PNG textures, or ones whose
                // header cannot be read, are left untouched.
                if (!TryGetPngSize(texPath, out w, out h)) return;
                // Example: a 4096x2048 texture has a longest side of 4096, which is more than
                // 2048, so it is shrunk; a 2048x1024 texture is kept as is.
                if (Math.Max(w, h) <= maxLen) return;

                // The resized image goes first to a uniquely named file in the system temp folder,
                // so a failed resize never leaves a half-written texture in place.
                string tmpPath = Path.Combine(Path.GetTempPath(), "dt_tex_" + Guid.NewGuid().ToString("N") + ".png");
                bool ok = ImageUtils.ResizeImageByMaxLenAndSave(texPath, maxLen, tmpPath);
                if (ok && File.Exists(tmpPath))
                {
                    // The original is overwritten only after a successful resize; the temp file is
                    // deleted on both paths, and a failed delete is ignored.
                    File.Copy(tmpPath, texPath, true);
                }
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FalTrellis2] 贴图降采样失败: " + ex.Message);
            }
        }

        // 仅读 PNG 文件头（IHDR 的 width/height 在第 16~23 字节）
        private static bool TryGetPngSize(string path, out int width, out int height)
        {
            width = 0; height = 0;
            try
            {
                // 24 bytes cover the 8-byte signature, the IHDR length and type fields, and the
                // width and height that follow them.
                byte[] buf = new byte[24];
                using (FileStream fs = File.OpenRead(path))
                {
                    if (fs.Read(buf, 0, 24) < 24) return false;
                }
                // Only the first four bytes of the PNG signature are compared.
                if (buf[0] != 0x89 || buf[1] != 0x50 || buf[2] != 0x4E || buf[3] != 0x47) return false;
                // Width and height are stored big-endian; a value with the top bit set shifts into
                // a negative int and is rejected by the > 0 check.
                width = (buf[16] << 24) | (buf[17] << 16) | (buf[18] << 8) | buf[19];
                height = (buf[20] << 24) | (buf[21] << 16) | (buf[22] << 8) | buf[23];
                return width > 0 && height > 0;
            }
            catch { return false; }
        }
    }
}
