/*
 * Pairs a SalesPopup composition (Kind, Mount) with a host exposing MountSheet.
 */
using UR.Game.Screens;

public interface ISalesPopupUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ISalesPopupUITKViewCompositionHost
{
    void MountSheet();
}
