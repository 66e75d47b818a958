using System.Collections.Generic;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// An MCP tool result made fit for a text-only provider: DisplayText for the UI, ProviderText for the
    /// model (a JSON envelope instead of image bytes), and the images saved on disk.
    /// </summary>
    internal sealed class NormalizedMcpResult
    {
        public string DisplayText { get; set; } = "";
        public string ProviderText { get; set; } = "";
        public List<NormalizedMcpImage> Images { get; set; } = new List<NormalizedMcpImage>();
        public bool ContainsImagePayload { get; set; }
        public bool HadDecodeError { get; set; }
    }

    internal sealed class NormalizedMcpImage
    {
        public string LocalPath { get; set; } = "";
        public string MimeType { get; set; } = "";
        /// <summary>True when the tool named a file already on disk, false when its image data was saved here.</summary>
        public bool FromExistingPath { get; set; }
    }
}
