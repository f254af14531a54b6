/*
 * Pairs a PlayerActions composition, which mounts and focuses an initial field, with a host
 * exposing MountSheet.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IPlayerActionsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void FocusInitial(VisualElement field);
}

public interface IPlayerActionsUITKViewCompositionHost
{
    void MountSheet();
}
