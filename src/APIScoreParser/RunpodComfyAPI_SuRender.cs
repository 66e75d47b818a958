/*
 * Keeps two scores, keyed StructFirst and EffectFirst, taken from the configuration entry whose
 * "pc" is "RunpodComfyAPI_SuRender". parseData fills both keys from that entry's "value" object.
 * getScore reports their min–max range as text. The getters return one score as text, or "0" if
 * its key is absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser;

public class RunpodComfyAPI_SuRender : APIScoreParserBase
{
    /// <summary>
    /// These constants serve both as dictionary keys and as field names inside the entry's "value"
    /// object.
    /// </summary>
    public const string StructFirst = "StructFirst";
    public const string EffectFirst = "EffectFirst";


    private Dictionary<string, string> values = new Dictionary<string, string>();

    /// <summary>
    /// Returns the live dictionary, not a copy.
    /// </summary>
    public Dictionary<string, string> getValues()
    {
        return values;
    }


    public string getScore()
    {
        if (values.Count > 0)
        {
            // Values that are not integers are skipped; e.g. "30" and "50" give "30-50", and two
            // equal values of 40 give "40-40".
            List<int> scoreNumer = values.Values
            .Select(v => int.TryParse(v, out int result) ? result : (int?)null)
            .Where(v => v.HasValue)
            .Select(v => v.Value)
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
                JObject item = (JObject)property.Value;
                string key = property.Name;
                foreach (JProperty pro in item.Properties())
                {
                    if (pro.Name.Equals("pc"))
                    {
                        if (pro.Value.ToString().Equals("RunpodComfyAPI_SuRender"))
                        {
                            try
                            {
                                // The inner try lets a malformed matching entry be traced while
                                // the outer scan continues; if the cast fails here, the earlier
                                // values survive.
                                JObject valArr = (JObject)jobj[key]["value"];

                                // The dictionary is cleared before reading, so a missing
                                // StructFirst field leaves it empty, and a missing EffectFirst
                                // field leaves only StructFirst.
                                values.Clear();

                                values[StructFirst] = valArr[StructFirst].ToString();
                                values[EffectFirst] = valArr[EffectFirst].ToString();
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.Message);
                            }

                            // Leaves this entry's properties; a later matching entry would
                            // overwrite both values.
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
        // A linear scan with the same result as a key lookup, defaulting to "0".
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
        // Any type other than StructFirst, including unknown text, gets the EffectFirst score; a
        // null type throws.
        if (type.Equals(StructFirst))
            return getStructFirstValue();
        else
            return getEffectFirstValue();
    }
}
