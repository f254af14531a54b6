/*
 * Pairs a Site modal composition (Kind, Mount) with a host exposing MountPlate.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface ISiteModalComposition { UiPlatform Kind { get; } void Mount(); }

    public interface ISiteModalCompositionHost { void MountPlate(); }
}
