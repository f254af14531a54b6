/*
 * Declares a Spot composition that mounts and shows the wall.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface ISpotUITKViewComposition
    {
        UiPlatform Kind { get; }
        void Mount();
        void ShowWall();
    }
}
