/*
 * Stores an update package's download links, version, force flag, check frequency and descriptions
 * in three language variants. parse fills these from a JSON string, and GetLocalizedDescription
 * reads them to pick the description for the current UI language.
 */
using AIDesktopTools.Utils;
using System;
using System.Text;

namespace AIDesktopTools.DataItems
{
    public class AppUpdatePackData
    {
        public string app_url { get; set; } = "";
        public bool is_force { get; set; }
        public string updator_url { get; set; } = "";
        public string app_desc { get; set; } = "";
        public string app_desc_en { get; set; } = "";
        public string app_desc_zh { get; set; } = "";
        public string app_version { get; set; } = "";
        public long chk_freq { get; set; } = 86400;

        public void parse(string pack_data)
        {
            JSONParser parser = new JSONParser(pack_data);

            app_url = parser.GetString("app_url");
            app_desc = NormalizeDescription(parser.GetString("app_desc"));
            app_desc_en = NormalizeDescription(parser.GetString("app_desc_en"));
            app_desc_zh = NormalizeDescription(parser.GetString("app_desc_zh"));
            app_version = parser.GetString("app_version");
            // Only the exact string "1" forces the update; "true" or "0" do not.
            is_force = parser.GetString("is_force").Equals("1");
            chk_freq = parser.GetLong("chk_freq");
            updator_url = parser.GetString("updator_url");
        }

        public string GetLocalizedDescription()
        {
            // An English UI prefers the English text, and every other language prefers Chinese;
            // each falls back to the generic text and then the remaining language.
            if (LanguageManager.CurrentLanguage == "en-US")
                return FirstNonEmpty(app_desc_en, app_desc, app_desc_zh);

            return FirstNonEmpty(app_desc_zh, app_desc, app_desc_en);
        }

        private static string NormalizeDescription(string value)
        {
            // Turns a literal backslash-n pair into a real newline, and null becomes empty.
            return string.IsNullOrEmpty(value) ? "" : value.Replace("\\n", "\n");
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                // Whitespace-only entries are skipped too, so "  " falls through to the next
                // candidate.
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }
    }
}
