/*
 * Pairs a Decks modal composition, whose Mount returns an element, with a host that builds the
 * box.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    public interface IDecksModalComposition { UiPlatform Kind { get; } VisualElement Mount(); }

    public interface IDecksModalCompositionHost { VisualElement BuildBox(); }
}
