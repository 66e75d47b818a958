/*
 * Pairs a window name with an action string and has no logic.
 */
using System;

namespace AIDesktopTools.DataItems
{
    public class UpdateWindowData
    {
        public string WindowName { get; set; }

        public string Action { get; set; }
    }
}
