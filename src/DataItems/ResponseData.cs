using System;
using AIDesktopTools.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// One HTTP answer: the raw text, the parsed JSON (when the text is JSON) and the transport
    /// error flag. Values are read by dotted paths such as "msg.update_info".
    /// </summary>
    public class ResponseData
    {
        public string RawData { get; set; }
        public byte[] RawDataBin { get; set; }
        public bool isError { get; set; }
        public string ErrorInfo { get; set; }
        public int HttpStatusCode { get; set; }
        /// <summary>
        /// An object handed on beside the text, such as a result's remote URL.
        /// </summary>
        public object RawDataObj { get; set; }
        public JToken JSON { get; private set; }

        public ResponseData()
        {
        }

        public ResponseData(string rawData)
        {
            RawData = rawData;
            ParseJSON(rawData);
        }

        public bool ParseJSON(string raw)
        {
            JSON = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            try
            {
                JSON = JToken.Parse(raw);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// A transport failure is always an error; otherwise the given rule decides, and without
        /// one a "code" other than 1 counts as an error when the answer carries a code.
        /// </summary>
        public bool IsError(RespHasError hasError = null)
        {
            if (isError)
            {
                return true;
            }
            if (hasError != null)
            {
                return hasError(this);
            }
            JToken code = GetToken("code");
            return code != null && code.Type != JTokenType.Null && GetInt("code") != 1;
        }

        public string GetErrorInfo()
        {
            if (!string.IsNullOrEmpty(ErrorInfo))
            {
                return ErrorInfo;
            }
            string msg = GetString("msg");
            if (!string.IsNullOrEmpty(msg))
            {
                return msg;
            }
            string error = GetString("error");
            return string.IsNullOrEmpty(error) ? RawData : error;
        }

        /// <summary>
        /// Walks a dotted path; a step that meets a string holding JSON descends into that JSON.
        /// </summary>
        public JToken GetToken(string path)
        {
            JToken cur = JSON;
            if (cur == null || string.IsNullOrEmpty(path))
            {
                return cur;
            }
            foreach (string part in path.Split('.'))
            {
                if (cur != null && cur.Type == JTokenType.String)
                {
                    string text = cur.ToString().Trim();
                    if (!text.StartsWith("{") && !text.StartsWith("["))
                    {
                        return null;
                    }
                    try { cur = JToken.Parse(text); } catch (JsonException) { return null; }
                }
                if (cur is JObject obj)
                {
                    cur = obj[part];
                }
                else if (cur is JArray arr && int.TryParse(part, out int idx) && idx >= 0 && idx < arr.Count)
                {
                    cur = arr[idx];
                }
                else
                {
                    return null;
                }
            }
            return cur;
        }

        /// <summary>
        /// True when the dotted path leads to a value other than null.
        /// </summary>
        public bool IsPathExists(string path)
        {
            JToken token = GetToken(path);
            return token != null && token.Type != JTokenType.Null;
        }

        public string GetString(string path)
        {
            JToken token = GetToken(path);
            if (token == null || token.Type == JTokenType.Null)
            {
                return InvalidValue.String;
            }
            return token.Type == JTokenType.String ? token.ToString() : token.ToString(Formatting.None);
        }

        public string GetJSONString(string path)
        {
            return GetString(path);
        }

        public int GetInt(string path)
        {
            JToken token = GetToken(path);
            if (token == null)
            {
                return InvalidValue.INT;
            }
            double value;
            if (double.TryParse(token.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return (int)value;
            }
            return InvalidValue.INT;
        }

        public JArray GetArray(string path)
        {
            JToken token = GetToken(path);
            if (token is JArray arr)
            {
                return arr;
            }
            if (token != null && token.Type == JTokenType.String)
            {
                try { return JArray.Parse(token.ToString()); } catch (JsonException) { }
            }
            return null;
        }

        public JObject GetJObject(string path)
        {
            JToken token = GetToken(path);
            if (token is JObject obj)
            {
                return obj;
            }
            if (token != null && token.Type == JTokenType.String)
            {
                try { return JObject.Parse(token.ToString()); } catch (JsonException) { }
            }
            return null;
        }
    }
}
