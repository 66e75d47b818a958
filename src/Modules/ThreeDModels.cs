/*
 * Shared vocabulary for the 3D workspace: the kinds of input a mode accepts, string identifiers
 * for five modes, the lifecycle states of a run, and the states the shell can display.
 */
namespace AIDesktopTools.Modules
{
    internal enum ThreeDInputKind
    {
        SingleImage,
        HumanImage,
        MultiImage,
        ImageWithBoxes
    }

    internal static class ThreeDModeIds
    {
        public const string TrellisSingle = "trellis_single";
        public const string HunyuanTurbo = "hunyuan_turbo";
        public const string TrellisMulti = "trellis_multi";
        public const string SamBody = "sam_body";
        public const string MultiObjects = "multi_objects";
    }

    internal enum ThreeDRunState
    {
        Ready,
        Running,
        Succeeded,
        Failed,
        Cancelled,
        Unavailable
    }

    internal enum ThreeDShellDisplayState
    {
        Example,
        InputReady,
        Generating,
        ResultReady,
        Failed
    }
}
