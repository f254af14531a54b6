/*
 * Pairs a MarketFilters sheet composition, which mounts into a given footer and runs an after-open
 * step, with a host exposing the ApplyBtn label.
 */
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IMarketFiltersSheetViewComposition
{
    UiPlatform Kind { get; }
    void MountFooter(VisualElement footer);
    void AfterOpen();
}

public interface IMarketFiltersSheetViewCompositionHost
{
    Label ApplyBtn { get; }
}
