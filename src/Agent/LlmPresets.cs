using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// The language-model providers offered in the agent settings: the defaults of AgentConfig.
    /// </summary>
    public static class LlmPresets
    {
        public static List<AgentProviderConfig> GetPresets()
        {
            return AgentConfig.CreateDefault().Providers;
        }

        /// <summary>
        /// The models to pick from for a provider: its preset model, or none for an unknown or
        /// model-less provider.
        /// </summary>
        public static List<string> GetModelOptions(string providerId)
        {
            var options = new List<string>();
            foreach (var preset in GetPresets())
            {
                if (string.Equals(preset.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(preset.Model))
                {
                    options.Add(preset.Model);
                }
            }
            return options;
        }
    }
}
