/*
 * Pairs a Profile composition that reports ProfileCapabilities and mounts itself with a host
 * exposing MountSheet.
 */
using UR.Game.Screens;

public interface IProfileUITKViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.ProfileScreen.ProfileCapabilities Capabilities { get; }
    void Mount();
}

public interface IProfileUITKViewCompositionHost
{
    void MountSheet();
}
