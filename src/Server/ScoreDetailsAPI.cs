/*
 * Fetches one page of the user's score-consumption records from the app server, using a GET
 * request that carries the login token.
 */
using System.Collections.Generic;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 用户积分明细 API。
    /// </summary>
    public sealed class ScoreDetailsAPI
    {
        private readonly HttpUtils httpUtils = new HttpUtils(ServerAPI.getServerBaseUrl());

        /// <summary>
        /// 读取通行积分消费明细（type=consume）。
        /// page：页码；pageSize：每页条数。
        /// </summary>
        public void GetConsumptionRecords(int page, int pageSize, ResponseEvent responseEvent)
        {
            // type is fixed to "consume", and pageSize is sent under the lowercase key "pagesize".
            var form = new Dictionary<string, string>
            {
                { "type",     "consume" },
                { "page",     page.ToString() },
                { "pagesize", pageSize.ToString() }
            };
            httpUtils.Get("/addons/toolbox/scoredetails/get_list", form, responseEvent, ServerAPI.WithToken());
        }
    }
}
