/*
 * Collects resolution/duration/value rows from configuration JSON into a list of string
 * dictionaries and answers score lookups from that list. The JObject overload finds entries whose
 * "pc" equals "Replicate_Img2VideoAPI" and passes their "value" array to the JArray overload. That
 * overload appends rows to any rows already held. Exceptions in either overload are only traced.
 */
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser;

public class Replicate_Img2VideoAPI : APIScoreParserBase
{
    private List<Dictionary<string, string>> values = new List<Dictionary<string, string>>();

    public void parseData(JArray data)
    {
        try
        {
            // Every element must be an object. A missing field throws at ToString, which ends the
            // loop, and rows added before it stay in the list.
            foreach (JObject item in data)
            {
                Dictionary<string, string> MinMaxItem = new Dictionary<string, string>
                {
                    { "resolution", ((item["resolution"]).ToString()) },
                    { "duration", (item["duration"]).ToString() },
                    { "value", (item["value"]).ToString() }
                };
                values.Add(MinMaxItem);
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.Message);
        }
    }

    public List<Dictionary<string, string>> getValues()
    {
        // Returns the live list, not a copy.
        return values;
    }


    public string getScoreRange()
    {
        // Only values that parse as double count; e.g. "12" and "30.5" give "12-30.5".
        List<double> scoreNumer = values
        .Where(item => item.ContainsKey("value") && double.TryParse(item["value"], out _))
        .Select(item => double.Parse(item["value"]))
        .ToList();

        if (values.Count > 0)
        {
            double minValue = scoreNumer.Min();
            double maxValue = scoreNumer.Max();
            return string.Format("{0}-{1}", minValue, maxValue);
        }
        return "0";
    }


    public void parseData(JObject jobj)
    {
        try
        {
            // Each top-level value is cast to JObject; a non-object throws, and the exception is
            // traced and ends the whole scan.
            foreach (JProperty property in jobj.Properties())
            {
                JObject item = (JObject)property.Value;

                string key = property.Name;

                foreach (JProperty pro in item.Properties())
                {
                    if (pro.Name.Equals("pc"))
                    {
                        if (pro.Value.ToString().Equals("Replicate_Img2VideoAPI"))
                        {
                            this.parseData((JArray)jobj[key]["value"]);
                            // Stops checking this entry's properties only, so several matching
                            // entries each append their rows.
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

    public string getValue(int duraion, int resolution)
    {
        string value = "0";
        // Returns the first row matching both numbers. Rows are read with int.Parse, so a
        // non-integer row throws.
        foreach (Dictionary<string, string> item in values)
        {
            if (int.Parse(item["duration"].ToString()) == duraion && int.Parse(item["resolution"].ToString()) == resolution)
            {
                value = item["value"].ToString();
                break;
            }
        }
        return value;
    }

    public string getValue(DurationItem durationItem, DataItems.ResolutionItem resolutionItem)
    {
        // Uses int.Parse, so null items or non-numeric text throw instead of returning "0".
        return this.getValue(int.Parse(durationItem.Duration), int.Parse(resolutionItem.Resolution));
    }
}
