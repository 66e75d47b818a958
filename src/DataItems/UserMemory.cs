/*
 * Serializable memory of the user: format version, language, a role profile, per-tool usage keyed
 * by string, style preferences, free notes and an update stamp, with non-null defaults for every
 * object and collection.
 */
using System.Collections.Generic;

namespace AIDesktopTools.DataItems
{
    public class UserMemory
    {
        public int Version { get; set; } = 1;
        public string Language { get; set; } = "";
        public UserProfile UserProfile { get; set; } = new UserProfile();
        public Dictionary<string, ToolUsageEntry> ToolUsage { get; set; } = new Dictionary<string, ToolUsageEntry>();
        public List<string> StylePreferences { get; set; } = new List<string>();
        public List<string> CustomNotes { get; set; } = new List<string>();
        public long UpdatedAt { get; set; }
    }

    public class UserProfile
    {
        public string Role { get; set; } = "";
        public string Specialization { get; set; } = "";
    }

    /// <summary>
    /// Usage count and last-use stamp for one tool entry.
    /// </summary>
    public class ToolUsageEntry
    {
        public int Count { get; set; }
        public long LastUsed { get; set; }
    }
}
