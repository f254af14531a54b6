/*
 * Names BugReport changes as bit flags; Opened | Hidden equals 3.
 */
using System;

namespace UR.Game.Screens.BugReport
{
    [Flags]
    public enum BugReportChange
    {
        None = 0,
        Opened = 1 << 0,
        Hidden = 1 << 1
    }
}
