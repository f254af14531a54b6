/*
 * Gives a Shop composition the shop's root, scroll, tab chips, presenter, lottery, packs and
 * gauges. It also offers navigation to NewBloods and Hub, clear and reset steps, and builders for
 * tabs, cards, badges, banners, markers and popups.
 */
using UnityEngine.UIElements;
using UR.UI.Foundation;

public interface IShopViewCompositionHost
{
    VisualElement uiRoot { get; }
    ScrollView uiScroll { get; set; }
    /// <summary>
    /// The getter has no setter, but callers can still change the list's contents.
    /// </summary>
    System.Collections.Generic.List<Label> uiTabChips { get; }
    void OpenNewBloods();
    void OpenHub();
    VisualElement pendingNote { get; set; }
    VisualElement bview { get; set; }
    void ClearSinglesCards3D();
    void ClearLottoStages();
    VisualElement cfBadge { get; set; }
    void ResetGaugeHooks();
    /// <summary>
    /// The getter has no setter, but callers can still add or remove entries in the dictionary.
    /// </summary>
    System.Collections.Generic.Dictionary<int, VisualElement> packPriceTags { get; }
    ImmortalLottery uiLottery { get; }
    VisualElement LotteryBanner(bool slabOnStand);
    System.Collections.Generic.List<CardsPack> uiPacks { get; }
    PromoGauge uiPromoGauge { get; }
    SkinGauge uiSkinGauge { get; }
    VisualElement ChromafluxBadge();
    UR.Game.Screens.Shop.ShopPresenter shopPresenter { get; }
    bool PurchasesSelfExcluded { get; }
    void RenderCreditsTab();
    void RenderSinglesTab();
    VisualElement PromoCard();
    VisualElement PackCard(CardsPack p);
    /// <summary>
    /// Has a setter, so a composition can change the pack art height.
    /// </summary>
    float PackArtHeightOverride { get; set; }
    /// <summary>
    /// Takes the same parameters as IShopViewComposition.BuildPopup, so a composition can hand a
    /// popup on to this default.
    /// </summary>
    VisualElement DefaultPopup(LayerEntry entry, UR.Game.Screens.Shop.ShopPopup popup);
    VisualElement Marker(string itemId);
    string AnchorPrefix { get; }
}
