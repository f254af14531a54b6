/*
 * Lets a Market composition mount into a ScrollView and arrange the MarketSiteToolbar.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IMarketViewComposition
{
    UiPlatform Kind { get; }
    void MountScroll(ScrollView scroll);
    void ArrangeSiteToolbar(MarketSiteToolbar toolbar);
}
