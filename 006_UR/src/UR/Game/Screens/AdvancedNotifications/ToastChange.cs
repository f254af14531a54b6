/*
 * Names toast changes as bit flags; Shown | Dismissed equals 3.
 */
using System;

namespace UR.Game.Screens.AdvancedNotifications
{
    [Flags]
    public enum ToastChange
    {
        None = 0,
        Shown = 1 << 0,
        Dismissed = 1 << 1
    }
}
