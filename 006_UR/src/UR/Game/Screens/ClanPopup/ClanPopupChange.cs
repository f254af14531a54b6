/*
 * Names ClanPopup changes as flags; Page is the single bit, 1.
 */
using System;

namespace UR.Game.Screens.ClanPopup
{
    [Flags]
    public enum ClanPopupChange
    {
        None = 0,
        Page = 1 << 0
    }
}
