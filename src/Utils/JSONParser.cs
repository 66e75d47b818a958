using System.Globalization;
using AIDesktopTools.DataItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Utils;

/// <summary>
/// Reads values from a JSON text by dotted paths such as "3.score", as ResponseData does. Text that
/// is not JSON reads as empty; a missing value reads as "" or 0.
/// </summary>
public class JSONParser
{
    private readonly ResponseData data = new ResponseData();

    public JSONParser(string json)
    {
        data.ParseJSON(json);
    }

    public string GetString(string path)
    {
        return data.GetString(path) ?? "";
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
        JObject obj = data.JSON as JObject ?? new JObject();
        try
        {
            obj[key] = JToken.Parse(value);
        }
        catch
        {
            obj[key] = value;
        }
        data.ParseJSON(obj.ToString(Formatting.None));
    }

    private double GetDouble(string path)
    {
        double value;
        double.TryParse(GetString(path), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return value;
    }
}
