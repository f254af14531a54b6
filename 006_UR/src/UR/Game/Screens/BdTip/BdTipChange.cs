/*
 * Names BdTip changes as bit flags; Shown | Hidden equals 5.
 */
using System;

namespace UR.Game.Screens.BdTip
{
    [Flags]
    public enum BdTipChange
    {
        None = 0,
        Shown = 1 << 0,
        Content = 1 << 1,
        Hidden = 1 << 2
    }
}
