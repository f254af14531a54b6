/*
 * Names ClintCityPass changes as bit flags; Tasks | Category equals 5.
 */
using System;

namespace UR.Game.Screens.ClintCityPass
{
    [Flags]
    public enum ClintCityPassChange
    {
        None = 0,
        Tasks = 1 << 0,
        Notification = 1 << 1,
        Category = 1 << 2
    }
}
