/*
 * Pairs a SystemDialogs composition, which mounts and focuses a preferred initial element, with a
 * host offering root, scrim and sheet steps.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface ISystemDialogsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void FocusInitial(VisualElement preferred);
}

public interface ISystemDialogsUITKViewCompositionHost
{
    void MountRoot();
    void AddScrim();
    void AddSheet();
}
