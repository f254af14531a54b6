/*
 * Pairs a Grades modal composition (Kind, Mount) with a host exposing MountBox.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface IGradesModalComposition { UiPlatform Kind { get; } void Mount(); }

    public interface IGradesModalCompositionHost { void MountBox(); }
}
