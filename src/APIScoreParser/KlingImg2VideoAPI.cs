/*
 * Holds a table of four scores keyed by resolution (720 or 1080) and duration (5 or 10), starting
 * from built-in defaults, and lets configuration JSON replace the whole table at once. parseData
 * looks for the top-level entry whose "pc" field equals "KlingImg2VideoAPI". It accepts that
 * entry's "value" array only if it yields exactly four valid rows with distinct
 * resolution/duration pairs; otherwise the current table stays. Lookups and the min–max range read
 * the table's string values, and return "0" when nothing matches.
 */
using AIDesktopTools.APIScoreParser;
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIDesktopTools.APIScoreParser;
public class KlingImg2VideoAPI : APIScoreParserBase
{
    /// <summary>
    /// Default rows in (resolution, duration, score) order, e.g. 1080 for 10 seconds scores 80;
    /// each row is a string dictionary built by Value.
    /// </summary>
    private readonly List<Dictionary<string, string>> values = new()
    {
        Value(720, 5, 25),
        Value(1080, 5, 40),
        Value(720, 10, 50),
        Value(1080, 10, 80)
    };

    public void parseData(JObject data)
    {
        try
        {
            // Any exception is only traced, so the table keeps whatever it held before the call.
            TryApplyConfiguredPrices(data, "KlingImg2VideoAPI");
        }
        catch (Exception e)
        {
            Trace.WriteLine("Kling image-to-video price parse failed: " + e.Message);
        }
    }

    private bool TryApplyConfiguredPrices(JObject? data, string priceKey)
    {
        if (data == null || string.IsNullOrWhiteSpace(priceKey))
        {
            return false;
        }

        foreach (JProperty property in data.Properties())
        {
            // Entries whose value is not an object, or whose "pc" differs under an ordinal,
            // case-sensitive comparison, are skipped.
            if (property.Value is not JObject item || !string.Equals(item["pc"]?.ToString(), priceKey, StringComparison.Ordinal))
            {
                continue;
            }

            // The first matching entry decides the result: a missing or non-array "value" returns
            // false without checking later entries.
            if (item["value"] is not JArray configuredValues)
            {
                return false;
            }

            List<Dictionary<string, string>> parsedValues = new();
            foreach (JObject configuredItem in configuredValues.OfType<JObject>())
            {
                // Rows with a missing or non-integer field are dropped silently, and so are rows
                // outside 720/1080 and 5/10 or with a score of zero or less.
                if (!int.TryParse(configuredItem["resolution"]?.ToString(), out int resolution)
                    || !int.TryParse(configuredItem["duration"]?.ToString(), out int duration)
                    || !int.TryParse(configuredItem["value"]?.ToString(), out int value))
                {
                    continue;
                }

                if ((resolution == 720 || resolution == 1080)
                    && (duration == 5 || duration == 10)
                    && value > 0)
                {
                    parsedValues.Add(Value(resolution, duration, value));
                }
            }

            // Needs exactly four accepted rows covering four distinct pairs; e.g. two 720/5 rows
            // plus 1080/5 and 720/10 are rejected, and the old table stays untouched.
            if (parsedValues.Count != 4 || parsedValues.Select(value => value["resolution"] + "/" + value["duration"]).Distinct(StringComparer.Ordinal).Count() != 4)
            {
                return false;
            }

            // The table is replaced only after the checks pass, so it is never left half updated.
            values.Clear();
            values.AddRange(parsedValues);
            return true;
        }

        return false;
    }

    public List<Dictionary<string, string>> getValues()
    {
        // Each row is copied, so callers cannot change the internal table through the result.
        return values.Select(item => new Dictionary<string, string>(item)).ToList();
    }

    public string getScoreRange()
    {
        // Unparsable or non-positive scores are ignored; with the defaults the result is "25-80".
        List<int> scores = values
            .Select(item => int.TryParse(item["value"], out int score) ? score : 0)
            .Where(score => score > 0)
            .ToList();

        return scores.Count == 0 ? "0" : $"{scores.Min()}-{scores.Max()}";
    }

    public string getValue(DurationItem durationItem, ResolutionItem resolutionItem)
    {
        // A null item or non-numeric text gives "0" instead of throwing.
        if (durationItem == null || resolutionItem == null || !int.TryParse(durationItem.Duration, out int duration) || !int.TryParse(resolutionItem.Resolution, out int resolution))
        {
            return "0";
        }

        // Parsing and then re-formatting normalises the text, so a Duration of "05" matches the
        // stored "5".
        Dictionary<string, string>? result = values.FirstOrDefault(item => item["duration"] == duration.ToString() && item["resolution"] == resolution.ToString());
        return result != null ? result["value"] : "0";
    }

    public string getValue(int duration, int resolution)
    {
        Dictionary<string, string>? result = values.FirstOrDefault(item => item["duration"] == duration.ToString() && item["resolution"] == resolution.ToString());
        return result != null ? result["value"] : "0";
    }

    private static Dictionary<string, string> Value(int resolution, int duration, int score)
    {
        return new Dictionary<string, string>
        {
            ["resolution"] = resolution.ToString(),
            ["duration"] = duration.ToString(),
            ["value"] = score.ToString()
        };
    }
}
