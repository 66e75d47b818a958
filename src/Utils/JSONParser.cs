using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Utils;

/// <summary>
/// Reads values from a JSON text by dotted paths such as "3.score". Text that is not JSON reads as
/// empty; a missing value reads as "" or 0.
/// </summary>
public class JSONParser
{
    private JToken root;

    public JSONParser(string json)
    {
        try
        {
            root = string.IsNullOrWhiteSpace(json) ? null : JToken.Parse(json);
        }
        catch (JsonException)
        {
            root = null;
        }
    }

    public string GetString(string path)
    {
        JToken token = GetToken(path);
        if (token == null || token.Type == JTokenType.Null)
        {
            return "";
        }
        return token.Type == JTokenType.String ? token.ToString() : token.ToString(Formatting.None);
    }

    public int GetInt(string path)
    {
        return (int)GetDouble(path);
    }

    public long GetLong(string path)
    {
        return (long)GetDouble(path);
    }

    public float GetFloat(string path)
    {
        return (float)GetDouble(path);
    }

    /// <summary>
    /// Sets a top-level key; a value holding JSON is stored parsed, anything else as a string.
    /// </summary>
    public void SetJObjectByKeyValue(string key, string value)
    {
        if (root is not JObject obj)
        {
            root = obj = new JObject();
        }
        try
        {
            obj[key] = JToken.Parse(value);
        }
        catch
        {
            obj[key] = value;
        }
    }

    private double GetDouble(string path)
    {
        double value;
        double.TryParse(GetString(path), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return value;
    }

    private JToken GetToken(string path)
    {
        JToken cur = root;
        foreach (string part in path.Split('.'))
        {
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
}
