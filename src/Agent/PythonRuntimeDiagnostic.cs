/*
 * Holds the results of a Python runtime probe as plain settable properties: whether bundled and
 * healed copies exist and are valid, their paths, the path found on PATH, and the chosen one.
 */
using System;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    public sealed class PythonRuntimeDiagnostic
    {
        public string BaseDirectory { get; set; } = "";
        public bool BundledExists { get; set; }
        public bool BundledValid { get; set; }
        public bool HealedExists { get; set; }
        public bool HealedValid { get; set; }
        public string ExpectedStamp { get; set; } = "";
        public string BundledPath { get; set; } = "";
        public string HealedPath { get; set; } = "";
        public string PathPython { get; set; } = "";
        public string SelectedPath { get; set; } = "";
        /// <summary>
        /// Defaults to "none" until a source is chosen.
        /// </summary>
        public string SelectedSource { get; set; } = "none";
        public string Message { get; set; } = "";
        /// <summary>
        /// True only when SelectedSource is "bundled", compared ignoring case, so "Bundled" also
        /// counts; "none" or any other value gives false.
        /// </summary>
        public bool UsesBundled =>
            string.Equals(SelectedSource, "bundled", StringComparison.OrdinalIgnoreCase);
    }
}
