using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// The product's own back end: account, score and app information.
    /// </summary>
    public class ServerAPI : APIBase
    {
        private const string SITE_ROOT = "https://toolhost.example";
        private const string SERVER_BASE = SITE_ROOT + "/api/apptools";

        /// <summary>
        /// The site root, to which callers append site paths (pages, material downloads, add-on APIs).
        /// </summary>
        public static string getServerBaseUrl()
        {
            return HttpUtils.ApplyHostOverride(SITE_ROOT).TrimEnd('/');
        }

        private readonly HttpUtils httpUtils = new HttpUtils(SERVER_BASE);

        /// <summary>
        /// The form with the signed-in user's token added (or the given one); with no form, just the
        /// token, as the header of calls whose form carries no token field.
        /// </summary>
        internal static Dictionary<string, string> WithToken(Dictionary<string, string> form = null, string token = null)
        {
            var data = form == null ? new Dictionary<string, string>() : new Dictionary<string, string>(form);
            data["token"] = token ?? Config.get().UserBaseInfo?.Token ?? "";
            return data;
        }

        /// <summary>
        /// The interface language, for lists whose texts the server gives in it.
        /// </summary>
        private static Dictionary<string, string> LangQuery()
        {
            return new Dictionary<string, string> { { "lang", LanguageManager.CurrentLanguage == "en-US" ? "en" : "zh-cn" } };
        }

        /// <summary>
        /// 账号密码登录，成功时 msg.token 为之后调用携带的 token。
        /// </summary>
        public void login(string account, string password, ResponseEvent responseEvent)
        {
            var form = new Dictionary<string, string>
            {
                { "account", account },
                { "password", password },
                { "login_type", LoginType.Account }
            };
            httpUtils.Post("/login", form, responseEvent);
        }

        /// <summary>
        /// 充值选项、模型列表、更新信息、联系邮箱和接口价格；请求失败时只调用 errorAction（有的话）。
        /// </summary>
        public void get_base_info(ResponseEvent responseEvent, Action errorAction = null)
        {
            httpUtils.Get("/get_base_info", resp =>
            {
                if (resp.isError && errorAction != null)
                {
                    errorAction();
                    return;
                }
                responseEvent?.Invoke(resp);
            });
        }

        public void get_uinfo(string token, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_uinfo", WithToken(null, token), responseEvent);
        }

        public void get_score(ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_score", WithToken(), responseEvent);
        }

        /// <summary>
        /// 每日签到，msg.score 为签到后的积分，msg.msg 为提示文字。
        /// </summary>
        public void sign_score(ResponseEvent responseEvent)
        {
            httpUtils.Post("/sign_score", WithToken(), responseEvent);
        }

        public void exe_navs(ResponseEvent responseEvent)
        {
            httpUtils.Get("/exe_navs", LangQuery(), responseEvent);
        }

        /// <summary>
        /// 保存一条云端生成记录（img_url、task_id、gen_type、prompt）。
        /// </summary>
        public void save_webai(Dictionary<string, string> args, ResponseEvent responseEvent = null)
        {
            httpUtils.Post("/save_webai", WithToken(args), responseEvent);
        }

        public void get_sync_logs(int page, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_sync_logs", WithToken(new Dictionary<string, string> { { "page", page.ToString() } }), responseEvent);
        }

        public void get_video_logs(int page, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_video_logs", WithToken(new Dictionary<string, string> { { "page", page.ToString() } }), responseEvent);
        }

        public void get_model_logs(int page, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_model_logs", WithToken(new Dictionary<string, string> { { "page", page.ToString() } }), responseEvent);
        }

        /// <summary>
        /// msg.result_url 为该条 3D 记录的模型地址。
        /// </summary>
        public void get_model_url(long id, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_model_url", WithToken(new Dictionary<string, string> { { "id", id.ToString() } }), responseEvent);
        }

        /// <summary>
        /// 首页和用户中心侧栏的通知：msg 为 {title, content, url} 数组。
        /// </summary>
        public void get_notices(ResponseEvent responseEvent)
        {
            httpUtils.Get("/get_notices", LangQuery(), responseEvent);
        }

        /// <summary>
        /// 素材库中一个标签的条目：msg 为 {title, thumb, res_url, desc_url, sort, gh_action} 数组。
        /// </summary>
        public void get_matlibs(string tag, ResponseEvent responseEvent)
        {
            httpUtils.Post("/get_matlibs", WithToken(new Dictionary<string, string> { { "tag", tag } }), responseEvent);
        }

        public void download(string url, string savePath, ResponseEvent responseEvent)
        {
            httpUtils.DownloadFile(url, savePath, responseEvent);
        }
    }
}
