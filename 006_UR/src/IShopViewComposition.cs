/*
 * Declares the Shop composition, whose Kind is a FormFactor rather than a UiPlatform, plus
 * mounting, body rendering and popup building.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.UI.Foundation;

public interface IShopViewComposition
{
    FormFactor Kind { get; }
    void Mount();
    void RenderBody();
    VisualElement BuildPopup(LayerEntry entry, UR.Game.Screens.Shop.ShopPopup popup);
}
