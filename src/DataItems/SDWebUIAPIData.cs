/*
 * Holds one request or result record with a creation stamp, an error flag and an optional
 * ModelMsgData link. createTime is set when the object is built and again by resetTime, and
 * isTimeout compares it with the current SysUtils.GetTimestampMS value; the other methods read or
 * write the shared fields.
 */
using System;
using System.Collections.Generic;

using AIDesktopTools.Utils;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.DataItems
{
    public class SDWebUIAPIData
    {
        public string api_name { get; set; } = "";
        public string data { get; set; } = "";
        public string data_type { get; set; } = "";
        public string extra { get; set; } = "";
        public int data_id { get; set; }
        public int data_inner_id { get; set; }
        public bool lock_data_id { get; set; }

        public long createTime { get; set; }

        public bool is_error { get; set; } = false;

        /// <summary>
        /// Stays null until setModelMsgData is called, so getModelMsgData returns null before that.
        /// </summary>
        protected ModelMsgData modelMsgData { get; set; } = null;


        public SDWebUIAPIData()
        {
            this.createTime = SysUtils.GetTimestampMS();
        }

        /// <summary>
        /// True once the stored stamp and now differ by more than 5000 on the GetTimestampMS scale.
        /// Math.Abs makes a stamp lying ahead of now count as well; for example, created at 10000
        /// and checked at 15001 gives true.
        /// </summary>
        public bool isTimeout()
        {
            return Math.Abs(SysUtils.GetTimestampMS() - this.createTime) > 5000;
        }

        public void resetTime()
        {
            this.createTime = SysUtils.GetTimestampMS();
        }

        public List<string> parseData(string _data)
        {
            return new List<string>();
        }

        public void setModelMsgData(ModelMsgData modelMsgData)
        {
            this.modelMsgData = modelMsgData;
        }

        public ModelMsgData getModelMsgData()
        {
            return this.modelMsgData;
        }

        public void SetError(bool is_error)
        {
            this.is_error = is_error;
        }

        public bool IsError() { return this.is_error; }
    }
}
