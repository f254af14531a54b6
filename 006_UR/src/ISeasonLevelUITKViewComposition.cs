/*
 * Pairs a SeasonLevel composition that mounts itself and its timer with a host offering sheet,
 * countdown and running-timer steps.
 */
using UR.Game.Screens;

public interface ISeasonLevelUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void MountTimer();
}

public interface ISeasonLevelUITKViewCompositionHost
{
    void MountSheet();
    void MountCountdown();
    void StartRunningTimer();
}
