/*
 * Pairs a Spotlight composition (Kind, Mount) with a host that mounts a root and adds a scrim,
 * strips, a ring and a bubble.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface ISpotlightViewComposition
    {
        UiPlatform Kind { get; }
        void Mount();
    }

    public interface ISpotlightViewCompositionHost
    {
        void MountRoot();
        void AddScrim();
        void AddStrips();
        void AddRing();
        void AddBubble();
    }
}
