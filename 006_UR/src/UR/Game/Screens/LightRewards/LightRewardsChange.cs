using System;

namespace UR.Game.Screens.LightRewards
{
    // What changed in the Light rewards view-model — the host acts on the signal.
    [Flags]
    public enum LightRewardsChange
    {
        /// <summary>
        /// Zero means no change, so the host has nothing to re-render for that signal.
        /// </summary>
        None   = 0,
        Opened = 1 << 0,
    }
}
