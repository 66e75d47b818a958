using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Utils;

public class ComUtils
{
    /// <summary>
    /// A string of length random decimal digits, e.g. "038271" for 6.
    /// </summary>
    public static string GenRandNumString(int length)
    {
        StringBuilder sb = new StringBuilder(length);
        for (int i = 0; i < length; i++)
        {
            sb.Append((char)('0' + Random.Shared.Next(10)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Properties of the object; plain values become their .NET values, nested objects dictionaries
    /// (so a "_FILE_" object is a form's file map), arrays stay as JToken.
    /// </summary>
    public static Dictionary<string, object> JObjectToDictionary(JObject obj)
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        foreach (JProperty prop in obj.Properties())
        {
            dict[prop.Name] = prop.Value is JObject nested ? JObjectToDictionary(nested) : prop.Value is JValue value ? value.Value : prop.Value;
        }
        return dict;
    }
}
