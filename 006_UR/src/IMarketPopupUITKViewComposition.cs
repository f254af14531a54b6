/*
 * Pairs a Market popup composition (Kind, Mount, MobileActions and OfferTable flags) with a host
 * exposing MountSheet.
 */
using UR.Game.Screens;

public interface IMarketPopupUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    bool MobileActions { get; }
    bool OfferTable { get; }
}

public interface IMarketPopupUITKViewCompositionHost
{
    void MountSheet();
}
