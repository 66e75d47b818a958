/*
 * Stores a StructFirst and an EffectFirst score read from the configuration entry whose "pc" is
 * "RunpodComfyArchAPI_HighModRender". The scores are held as strings in a dictionary. getScore
 * gives their min–max range. Typed getters return one score, falling back to "0" when the key is
 * absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser;

public class RunpodComfyArchAPI_HighModRender : APIScoreParserBase
{
    /// <summary>
    /// These constants serve as dictionary keys and also as the JSON field names read from "value".
    /// </summary>
    public const string StructFirst = "StructFirst";
    public const string EffectFirst = "EffectFirst";


    private Dictionary<string, string> values = new Dictionary<string, string>();

    /// <summary>
    /// Callers get the live dictionary, not a copy.
    /// </summary>
    public Dictionary<string, string> getValues()
    {
        return values;
    }

    public string getScore()
    {
        if (values.Count > 0)
        {
            // Example: StructFirst "60" and EffectFirst "abc" leave only 60, giving "60-60".
            List<int> scoreNumer = values.Values
            .Select(v => int.TryParse(v, out int result) ? result : (int?)null)
            .Where(v => v.HasValue)   // 过滤掉解析失败的
            .Select(v => v.Value)     // 转回 int
            .ToList();


            if (values.Count > 0)
            {
                int minValue = scoreNumer.Min();
                int maxValue = scoreNumer.Max();
                return string.Format("{0}-{1}", minValue, maxValue);
            }
        }
        return "0";
    }

    public void parseData(JObject jobj)
    {
        try
        {
            foreach (JProperty property in jobj.Properties())
            {
                // Any top-level value that is not an object makes this cast throw; the outer catch
                // traces it and no further entries are scanned.
                JObject item = (JObject)property.Value;
                string key = property.Name;
                foreach (JProperty pro in item.Properties())
                {
                    if (pro.Name.Equals("pc"))
                    {
                        if (pro.Value.ToString().Equals("RunpodComfyArchAPI_HighModRender"))
                        {
                            try
                            {
                                // If "value" is missing or not an object, this throws before
                                // Clear, so the previous scores remain.
                                JObject valArr = (JObject)jobj[key]["value"];

                                // A missing StructFirst or EffectFirst field throws after this
                                // Clear, leaving the dictionary empty or holding StructFirst
                                // alone.
                                values.Clear();

                                values[StructFirst] = valArr[StructFirst].ToString();
                                values[EffectFirst] = valArr[EffectFirst].ToString();
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.Message);
                            }

                            // Only this entry's properties stop being scanned; later matching
                            // entries overwrite the scores.
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.Message);
        }
    }


    private string getValue(string type)
    {
        string value = "0";
        // Same result as a dictionary lookup, with "0" when the key is absent.
        foreach (KeyValuePair<string, string> item in values)
        {
            if (item.Key.Equals(type))
            {
                value = item.Value.ToString();
                break;
            }
        }
        return value;
    }

    public string getStructFirstValue()
    {
        return getValue(StructFirst);
    }

    public string getEffectFirstValue()
    {
        return getValue(EffectFirst);
    }

    public string getValueByAPIType(string type)
    {
        // Anything but StructFirst, including an unknown type, returns the EffectFirst score; a
        // null type throws.
        if (type.Equals(StructFirst))
            return getStructFirstValue();
        else
            return getEffectFirstValue();
    }
}
