/*
 * Names choice popup changes as bit flags; Options | Visible equals 3.
 */
using System;

namespace UR.Game.Screens.ChoicePopup
{
    [Flags]
    public enum ChoiceChange
    {
        None = 0,
        Options = 1 << 0,
        Visible = 1 << 1
    }
}
