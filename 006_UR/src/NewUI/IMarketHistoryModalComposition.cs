/*
 * Pairs a MarketHistory modal composition (Kind, Mount) with a host exposing MountBox.
 */
using UR.Game.Screens;

namespace NewUI
{
    public interface IMarketHistoryModalComposition { UiPlatform Kind { get; } void Mount(); }

    public interface IMarketHistoryModalCompositionHost { void MountBox(); }
}
