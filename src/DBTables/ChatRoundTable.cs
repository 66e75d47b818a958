/*
 * Keeps one row per chat round in the ChatRound table, holding a Base64-encoded title and a
 * timestamp used for time-range listing. Add inserts a round only when its ChatRound number is not
 * yet present. Title updates go through a generic per-column update keyed by row id.
 * GetRoundHistory decodes the rows, newest first.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Data;

namespace AIDesktopTools.DBTables
{
    public class ChatRoundTable : SQLiteHelper
    {
        private string table_name = "ChatRound";
        public void Add(AIAChatRoundItem item)
        {
            long chatTimestamp = DateTimeUtils.GetNowDayTimestamp();
            string sql = $"select * from {table_name} where ChatRound = {item.ChatRound}";
            DataTable dataTable = __ExecuteQuery(sql);
            // A null query result aborts without inserting. If a row for the round already exists,
            // the table is left unchanged, so repeated Add calls insert the round only once.
            if (dataTable == null) { return; }
            if (dataTable.Rows.Count == 0)
            {
                // This overwrites the caller's item: after Add returns, its RoundTitle holds the
                // Base64 form rather than the plain title.
                item.RoundTitle = StringUtils.ToBase64(item.RoundTitle);
                string escaped_roundTitle = SQLiteHelper.EscapeSql(item.RoundTitle);
                sql = $"insert into {table_name}(ChatRound,RoundTitle,ChatTimestamp) values({item.ChatRound},'{escaped_roundTitle}',{chatTimestamp})";
                __ExecuteNonQuery(sql);
            }
        }

        public void Add(long chatRound, string roundTitle)
        {
            AIAChatRoundItem item = new AIAChatRoundItem();
            item.ChatRound = chatRound;
            item.RoundTitle = roundTitle;
            Add(item);
        }

        /// <summary>
        /// Builds "update ChatRound set k1 = 'v1',k2 = 'v2' where id=N". Values are escaped and
        /// quoted, but keys are inserted as given, so they must be real column names. It returns
        /// whatever __ExecuteNonQuery returns.
        /// </summary>
        public int UpdateById(long id, System.Collections.Generic.Dictionary<string, string> param)
        {
            string sql = "update " + this.table_name + " set ";
            foreach (KeyValuePair<string, string> obj in param)
            {
                string escaped_value = SQLiteHelper.EscapeSql(obj.Value);
                sql += obj.Key + " = '" + escaped_value + "',";
            }
            // Cuts the trailing comma left by the loop.
            sql = sql.Substring(0, sql.Length - 1);
            sql += $" where id={id}";
            return this.__ExecuteNonQuery(sql);
        }

        public int UpdateRoundTitleById(long id, string title)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Encoded here so the stored title has the same Base64 form that Add writes and
            // GetRoundHistory decodes.
            param["RoundTitle"] = StringUtils.ToBase64(title);
            return UpdateById(id, param);
        }

        public List<AIAChatRoundItem> GetRoundHistory(string dateTimeType)
        {
            List<AIAChatRoundItem> historyItems = new List<AIAChatRoundItem>();
            TimeRange timeRange = DateTimeUtils.GetTimeRange(dateTimeType);
            // Descending id order lists the most recently added rounds first.
            string sql = $"select * from {table_name} where ChatTimestamp >= {timeRange.TimeStart} and ChatTimestamp <= {timeRange.TimeEnd} order by id desc";
            DataTable dataTable = __ExecuteQuery(sql);
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    AIAChatRoundItem historyItem = new AIAChatRoundItem();
                    historyItem.RoundTitle = StringUtils.FromBase64(row["RoundTitle"].ToString());
                    historyItem.ChatRound = long.Parse(row["ChatRound"].ToString());
                    historyItem.ChatTimestamp = long.Parse(row["ChatTimestamp"].ToString());
                    historyItem.Id = long.Parse(row["id"].ToString());
                    historyItem.DateTimeType = dateTimeType;//将对应的轮询的类型带上
                    historyItems.Add(historyItem);
                }
            }
            return historyItems;
        }

        /// <summary>
        /// Removes only the round row. Its messages are deleted separately through
        /// ChatHistoryTable.
        /// </summary>
        public void deleteByChatRound(AIAChatRoundItem item)
        {
            string sql = $"delete from {table_name} where ChatRound = {item.ChatRound}";
            __ExecuteNonQuery(sql);
        }

    }
}
