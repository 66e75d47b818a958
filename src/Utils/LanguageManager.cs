using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// UI text in zh-CN and en-US, read from the embedded Languages/*.json tables.
    /// GetString, CurrentLanguage and SwitchLanguage use no WPF type; only after Initialize
    /// (called by App) are the strings pushed into the application resources for
    /// {DynamicResource Key} and the choice saved in Config.
    /// </summary>
    public static class LanguageManager
    {
        private static readonly Dictionary<string, string> zhTable = LoadTable("zh-CN");
        private static readonly Dictionary<string, string> enTable = LoadTable("en-US");
        private static bool uiEnabled;

        public static string CurrentLanguage { get; private set; } = "zh-CN";

        public static event Action LanguageChanged;

        public static void Initialize()
        {
            uiEnabled = true;
            LoadSavedLanguageAndApply();
        }

        public static void SwitchLanguage(string lang)
        {
            CurrentLanguage = lang == "en-US" ? "en-US" : "zh-CN";
            if (uiEnabled)
            {
                SaveLanguageAndApply();
            }
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Text of the current language, else of the other language, else the key itself.
        /// </summary>
        public static string GetString(string key)
        {
            if (key == null)
            {
                return null;
            }
            bool isEnglish = CurrentLanguage == "en-US";
            string text;
            if ((isEnglish ? enTable : zhTable).TryGetValue(key, out text) ||
                (isEnglish ? zhTable : enTable).TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }

        public static string GetString(string key, params object[] args)
        {
            return string.Format(GetString(key), args);
        }

        private static Dictionary<string, string> LoadTable(string lang)
        {
            using (Stream stream = typeof(LanguageManager).Assembly
                       .GetManifestResourceStream("AIDesktopTools.Languages." + lang + ".json"))
            {
                if (stream == null)
                {
                    return new Dictionary<string, string>();
                }
                using (var reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                }
            }
        }

        // The methods below touch Config and WPF. They are kept out of line so that they are only
        // compiled (and WPF loaded) once Initialize has run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadSavedLanguageAndApply()
        {
            CurrentLanguage = Config.get().Language == "en-US" ? "en-US" : "zh-CN";
            ApplyToResources();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveLanguageAndApply()
        {
            Config.get().Language = CurrentLanguage;
            Config.save();
            ApplyToResources();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyToResources()
        {
            System.Windows.ResourceDictionary resources = System.Windows.Application.Current.Resources;
            foreach (KeyValuePair<string, string> pair in CurrentLanguage == "en-US" ? enTable : zhTable)
            {
                resources[pair.Key] = pair.Value;
            }
        }
    }
}
