/*
 * Names AIBot changes as bit flags, so they combine: Body | RankingLoaded equals 5.
 */
using System;

namespace UR.Game.Screens.AIBot
{
    [Flags]
    public enum AIBotChange
    {
        None = 0,
        Body = 1 << 0,
        RankingOpened = 1 << 1,
        RankingLoaded = 1 << 2
    }
}
