/*
 * Pairs a Rankings composition (Kind, Mount) with a host whose MountSheet takes a phoneFit flag.
 */
using UR.Game.Screens;

public interface IRankingsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IRankingsUITKViewCompositionHost
{
    void MountSheet(bool phoneFit);
}
