/*
 * Pairs a MotionPopup composition (Kind, Mount) with a host exposing MountNothing.
 */
using UR.Game.Screens;

public interface IMotionPopupComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IMotionPopupCompositionHost
{
    void MountNothing();
}
