/*
 * Pairs a Matchmaking composition with a host exposing bar and clip elements. The composition
 * reports MatchmakingCapabilities, decorates, and states whether it JoinsFightPanel.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IMatchmakingUITKViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.Matchmaking.MatchmakingCapabilities Capabilities { get; }
    void Decorate();
    bool JoinsFightPanel { get; }
}

public interface IMatchmakingUITKViewCompositionHost
{
    VisualElement bar { get; }
    VisualElement clip { get; }
}
