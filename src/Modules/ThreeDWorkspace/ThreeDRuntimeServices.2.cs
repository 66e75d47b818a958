namespace AIDesktopTools.Modules.ThreeDWorkspace;

internal interface IThreeDCacheStore
{
    string GetModeDirectory(string modeId);

    /// <summary>
    /// Paths are keyed by both job key and mode, so one job key can hold a separate cache for each
    /// mode.
    /// </summary>
    string GetTemporaryModelPath(ThreeDJobKey key, string modeId);

    string GetTemporaryInputPath(ThreeDJobKey key, string modeId);

    string GetFinalModelPath(ThreeDJobKey key, string modeId);

    string GetThumbnailPath(ThreeDJobKey key, string modeId);

    /// <summary>
    /// Turns the temporary model for this key and mode into the final one and returns a path.
    /// </summary>
    string PromoteTemporaryModel(ThreeDJobKey key, string modeId);

    void DeleteTemporaryModel(ThreeDJobKey key, string modeId);
}

internal interface IThreeDBillingNotifier
{
    /// <summary>
    /// Billing is reported on submission outcome, not on finalization; the bool reports whether the
    /// notice went through.
    /// </summary>
    bool NotifySubmissionSucceeded(ThreeDJobKey key, string apiName);

    bool NotifySubmissionFailed(ThreeDJobKey key, string apiName);
}

internal interface IThreeDHistoryNotifier
{
    void NotifyResultAvailable(ThreeDTaskResult result);
}

internal interface IThreeDThumbnailWriter
{
    /// <summary>
    /// Returns false rather than throwing when no thumbnail could be written.
    /// </summary>
    bool TryWrite(ThreeDInputSnapshot inputSnapshot, string destinationPath);
}
