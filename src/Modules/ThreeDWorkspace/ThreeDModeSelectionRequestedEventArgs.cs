/*
 * Carries the mode id of a requested 3D mode selection as event data.
 */
using System;
using System.Windows;

namespace AIDesktopTools.Modules.ThreeDWorkspace {
    internal sealed class ThreeDModeSelectionRequestedEventArgs : EventArgs {
        public ThreeDModeSelectionRequestedEventArgs(string modeId) {
            ModeId = modeId;
        }

        public string ModeId { get; private set; }
    }
}
