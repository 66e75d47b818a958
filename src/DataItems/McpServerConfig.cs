/*
 * One Mcp server entry: an Id and Name, a Command with optional Args and Env values that default
 * to null, and an Enabled flag that defaults to true.
 */
using System.Collections.Generic;

namespace AIDesktopTools.DataItems
{
    public class McpServerConfig
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string[]? Args { get; set; } = null;
        public Dictionary<string, string>? Env { get; set; } = null;
        public bool Enabled { get; set; } = true;
    }
}
