/*
 * Names ClintCityMap changes as flags; Opened is the only bit.
 */
using System;

namespace UR.Game.Screens.ClintCityMap
{
    [Flags]
    public enum ClintCityMapChange
    {
        None = 0,
        Opened = 1 << 0
    }
}
