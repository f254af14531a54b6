/*
 * Pairs a Hub composition (platform Kind, Mount) with a host offering MountRoot and MountSheet.
 */
using UR.Game.Screens;

public interface IHubUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IHubUITKViewCompositionHost
{
    void MountRoot();
    void MountSheet();
}
