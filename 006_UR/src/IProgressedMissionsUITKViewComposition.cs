/*
 * Pairs a ProgressedMissions composition with a host exposing MountToast. The composition supplies
 * the result toast's top, right and logo-gap values, mounts, and is told of each PlayerMission
 * shown.
 */
using UR.Game.Screens;

public interface IProgressedMissionsUITKViewComposition
{
    UiPlatform Kind { get; }
    float ResultToastTop { get; }
    float ResultToastRight { get; }
    float ResultToastLogoGap { get; }
    void Mount();
    void MissionShown(PlayerMission m);
}

public interface IProgressedMissionsUITKViewCompositionHost
{
    void MountToast();
}
