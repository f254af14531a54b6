/*
 * Declares a TopBar composition that reports TopBarCapabilities and mounts itself.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface ITopBarViewComposition
    {
        UiPlatform Kind { get; }
        UR.Game.Screens.TopBar.TopBarCapabilities Capabilities { get; }
        void Mount();
    }
}
