/*
 * Pairs a Transition composition (Kind, Mount) with a host offering curtain, fade and root steps.
 */
using UR.Game.Screens;

public interface ITransitionViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ITransitionViewCompositionHost
{
    void AddCurtain();
    void AddFade();
    void MountRoot();
}
