/*
 * Pairs a SmallMenu composition that reports SmallMenuCapabilities and mounts itself with a host
 * offering root, scrim, sheet and loaders-parent steps.
 */
using UR.Game.Screens;

public interface ISmallMenuViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.SmallMenu.SmallMenuCapabilities Capabilities { get; }
    void Mount();
}
public interface ISmallMenuViewCompositionHost
{
    void MountRoot();
    void AddScrim();
    void AddSheet();
    void AddLoadersParent();
}
