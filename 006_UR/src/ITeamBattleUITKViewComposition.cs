/*
 * Lets a TeamBattle composition mount the root, place a back element, focus a panel, wire draft
 * cards, and react when the deck builder is shown or hidden.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface ITeamBattleUITKViewComposition
{
    UiPlatform Kind { get; }
    void MountRoot();
    void PlaceBack(VisualElement panel, VisualElement card, VisualElement back);
    void FocusFirst(VisualElement panel, string preferredClass);
    /// <summary>
    /// pointerFrame is an array, so the caller sees any writes the implementation makes to it.
    /// </summary>
    void WireDraftCard(VisualElement ve, CardInDeck c, bool deckCard, int[] pointerFrame);
    void DeckBuilderShown();
    void DeckBuilderHidden();
}
