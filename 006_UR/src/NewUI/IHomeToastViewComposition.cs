/*
 * Pairs a HomeToast composition (Kind, Mount) with a host exposing MountToast.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface IHomeToastViewComposition
    {
        UiPlatform Kind { get; }
        void Mount();
    }
    public interface IHomeToastViewCompositionHost
    {
        void MountToast();
    }
}
