/*
 * Declares the currency tooltip's kinds, its change mask and the actions its buttons run. One
 * services interface answers the availability and XP questions and runs those actions.
 */
using System;

namespace UR.Game.Screens.CurrencyTooltip
{
  public enum TooltipKind
  {
    None,
    Clintz,
    Credits,
    XP
  }

  /// <summary>What moved since the last view.</summary>
  [Flags]
  public enum TooltipChange
  {
    None = 0,
    Opened = 1 << 0,
    Hidden = 1 << 1
  }

  public enum TooltipAction
  {
    Ok,
    OpenSiteMarket,
    OpenMarket,
    OpenSiteShop,
    OpenShop,
    CreditsOffers
  }

  public interface ICurrencyTooltipServices
  {
    bool SiteLinks { get; }
    bool HomeAvailable { get; }
    bool MarketOpen { get; }
    bool ShopOpen { get; }
    int XpCurrent { get; }
    int XpMax { get; }
    /// <summary>
    /// Every button goes through this one call with a TooltipAction member.
    /// </summary>
    void Run(TooltipAction action);
  }
}
