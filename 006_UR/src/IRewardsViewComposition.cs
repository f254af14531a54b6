/*
 * Lets a Rewards composition add summary footer buttons and build the summary grid, alongside a
 * host exposing OnNotifications.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IRewardsViewComposition
{
    UiPlatform Kind { get; }
    void AddSummaryFooterButtons(VisualElement footer);
    VisualElement SummaryGrid();
}
public interface IRewardsViewCompositionHost
{
    void OnNotifications();
}
