/*
 * Pairs a RewardsCalendar composition (Kind, Mount) with a host that mounts a sheet and exposes a
 * Sheet element.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IRewardsCalendarUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IRewardsCalendarUITKViewCompositionHost
{
    void MountSheet();
    VisualElement Sheet { get; }
}
