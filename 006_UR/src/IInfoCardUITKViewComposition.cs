/*
 * Pairs an InfoCard composition that reports its platform Kind and InfoCardCapabilities and mounts
 * itself with a host exposing MountSheet.
 */
using UR.Game.Screens;

public interface IInfoCardUITKViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.InfoCardScreen.InfoCardCapabilities Capabilities { get; }
    void Mount();
}

public interface IInfoCardUITKViewCompositionHost
{
    void MountSheet();
}
