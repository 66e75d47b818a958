/*
 * Two small contracts: one reports whether generation is running, the other receives per-mode run
 * state changes.
 */
namespace AIDesktopTools.Modules
{
    internal interface IThreeDGenerationStatus
    {
        bool IsGenerating { get; }
    }

    internal interface IThreeDShellHost
    {
        void NotifyRunStateChanged(string modeId, ThreeDRunState state);
    }
}
