/*
 * Describes one queued task: its id, its type, a JSON object of string extras and two counters.
 */
using Newtonsoft.Json.Linq;
using System;

namespace AIDesktopTools.DataItems
{
    public class TaskQueueData
    {
        //任务ID
        public string task_id { get; set; } = "";

        //任务类型
        public string renderType { get; set; } = "";

        //附加数据
        public JObject extra_data { get; set; } = new JObject();
        public int requeue_count { get; set; } = 0;
        public int redown_count { get; set; } = 0;

        public DateTime taskStartTime { get; set; } = DateTime.MinValue;

        public void AddExtraData(string key, string val)
        {
            // JObject.Add throws if the key already exists, so each key can be added only once.
            extra_data.Add(key, val);
        }

        public string GetExtraDataString(string key)
        {
            // A missing key returns an empty string instead of null.
            return extra_data[key]?.ToString() ?? "";
        }
    }
}
