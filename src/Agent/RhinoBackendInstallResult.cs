namespace AIDesktopTools.Agent
{
    /// <summary>
    /// What installing a Rhino MCP backend gave: Message says what happened, NextStep what the user must do.
    /// </summary>
    public class RhinoBackendInstallResult
    {
        public bool Success { get; set; }
        public string BackendId { get; set; } = "";
        public string Message { get; set; } = "";
        public string NextStep { get; set; } = "";
        /// <summary>True when the install also reached the running backend.</summary>
        public bool ConnectionVerified { get; set; }
    }
}
