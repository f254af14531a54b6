/*
 * Pairs a ProgressedTask composition (Kind, Mount) with a host exposing MountToast.
 */
using UR.Game.Screens;

public interface IProgressedTaskUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IProgressedTaskUITKViewCompositionHost
{
    void MountToast();
}
