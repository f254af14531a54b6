/*
 * Pairs a Presets modal composition, which mounts into a given box, with a host that mounts a
 * table into a box.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IPresetsModalComposition { UiPlatform Kind { get; } void Mount(VisualElement box); }

    public interface IPresetsModalCompositionHost { void MountTable(VisualElement box); }
}
