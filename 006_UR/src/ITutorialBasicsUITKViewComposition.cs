/*
 * Pairs a TutorialBasics composition with a host that mounts the root and adds a sheet, wide or
 * not.
 */
using UR.Game.Screens;

public interface ITutorialBasicsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ITutorialBasicsUITKViewCompositionHost
{
    void MountRoot();
    void AddSheet(bool wide);
}
