/*
 * Declares a composition contract for each screen and, for most screens, a matching host contract;
 * none of them has behaviour of its own. Every composition interface exposes a UiPlatform Kind
 * plus its entry points, most often a single Mount. The host interfaces carry no Kind and instead
 * list mounting and building steps, such as adding a scrim or sheet, or returning a built
 * VisualElement. Where a composition has methods with parameters, the host often repeats them with
 * the same signature under per-platform names, as in the App and Site row builders or the Sheet,
 * Site and Modal deck pickers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

public interface IAIBotUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IAIBotUITKViewCompositionHost
{
    void MountSheet();
}

public interface IAdvancedNotificationsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IAdvancedNotificationsUITKViewCompositionHost
{
    void MountRoot();
    void AddToast();
    void PlaceBelowTopBar();
}

public interface IBackViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IBackViewCompositionHost
{
    void MountButton();
}

/// <summary>
/// Unlike the Mount-style compositions, this one builds and returns elements for a given
/// BreakingPoint; its host has a third builder, BuildSiteBlock, that the composition does not
/// expose.
/// </summary>
public interface IBreakingPointUITKViewComposition
{
    UiPlatform Kind { get; }
    VisualElement Encart(BreakingPoint bp);
    VisualElement EvCard(BreakingPoint bp);
}

public interface IBreakingPointUITKViewCompositionHost
{
    VisualElement BuildEncart(BreakingPoint bp);
    VisualElement BuildEvCard(BreakingPoint bp);
    VisualElement BuildSiteBlock(BreakingPoint bp);
}

public interface IBugReportUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IBugReportUITKViewCompositionHost
{
    void MountSheet();
}

public interface IChoicePopupViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IChoicePopupViewCompositionHost
{
    void AddScrim();
    void AddSheet();
}

public interface IClanPopupUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IClanPopupUITKViewCompositionHost
{
    void MountRoot();
    void AddSheet();
    void UseSiteNavRow();
}

public interface IClintCityMapUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IClintCityMapUITKViewCompositionHost
{
    void MountSheet();
}

public interface IClintCityPassUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IClintCityPassUITKViewCompositionHost
{
    void MountSheet();
}

/// <summary>
/// Has no Mount: besides Kind, it only hands out a capabilities value of the pass screen.
/// </summary>
public interface IClintCityPassViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.ClintCityPass.ClintCityPassCaps Caps { get; }
}

public interface IClubBrowserUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    /// <summary>
    /// The host below offers App and Site versions of both row builders, each with the same
    /// parameters as these two.
    /// </summary>
    VisualElement MeRankRow(PlayerRankingData d);
    VisualElement RankRow(RankedPlayer rp, bool me);
}

public interface IClubBrowserUITKViewCompositionHost
{
    void MountRoot();
    void AddMainSheet();
    void AddCreateSheet();
    void AddWarSheet();
    void AddFaceOffsSheet();
    VisualElement AppMeRankRow(PlayerRankingData d);
    VisualElement AppRankRow(RankedPlayer rp, bool me);
    VisualElement SiteMeRankRow(PlayerRankingData d);
    VisualElement SiteRankRow(RankedPlayer rp, bool me);
}

public interface IClubzViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IClubzViewCompositionHost
{
    void AddClubSheet();
    void MountClubRoot();
    void SlideClubSheetIn();
}

/// <summary>
/// Mounting here receives the footer element from the caller, and the host exposes only the apply
/// Label rather than any mount step.
/// </summary>
public interface ICollectionFiltersSheetViewComposition
{
    UiPlatform Kind { get; }
    void MountFooter(VisualElement footer);
    void AfterOpen();
}

public interface ICollectionFiltersSheetViewCompositionHost
{
    Label ApplyBtn { get; }
}

public interface ICollectionViewComposition
{
    UiPlatform Kind { get; }
    UR.Game.Screens.CollectionScreen.CollectionCapabilities Capabilities { get; }
    void DecorateColumn(VisualElement col);
    void MountBodies(VisualElement col, VisualElement bodies);
    void SyncTab(string key);
    void ArrangeSiteToolbar(CollectionSiteToolbar toolbar);
    void MountProTable(VisualElement host, VisualElement table);
}

public interface ICollectionViewCompositionHost
{
    /// <summary>
    /// Returns a VisualElement built from the given content.
    /// </summary>
    VisualElement BuildColModal(VisualElement content);
    void SyncColModal(string key);
}

public interface ICommunityUITKViewComposition
{
    UiPlatform Kind { get; }
    bool WebLight { get; }
    bool NetworkInModal { get; }
    void Mount();
}

/// <summary>
/// Root and Sheet are read-only here, so callers of this contract can read them but cannot replace
/// them.
/// </summary>
public interface ICommunityUITKViewCompositionHost
{
    VisualElement Root { get; }
    VisualElement Sheet { get; }
    void MountScreen();
    void MountSheet();
    void MountLandscapeExtras();
}

/// <summary>
/// ButtonSprite and the host's StateSprite share one shape: a TabButtonState in and a Sprite out.
/// </summary>
public interface ICommunityViewComposition
{
    UiPlatform Kind { get; }
    Sprite ButtonSprite(UR.Game.Screens.Community.TabButtonState state);
}

public interface ICommunityViewCompositionHost
{
    Sprite StateSprite(UR.Game.Screens.Community.TabButtonState state);
}

public interface ICurrencyTooltipUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface ICurrencyTooltipUITKViewCompositionHost
{
    void MountSheet();
}

public interface IDebugViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IDebugViewCompositionHost
{
    void MountCounters();
}

public interface IDeckInMatchmakingUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IDeckInMatchmakingUITKViewCompositionHost
{
    void AddScrim();
    void AddSheet();
}

/// <summary>
/// The widest contract here. Besides Mount, it opens the deck picker with two callbacks, one given
/// an int and one with no argument. It also opens the auto-deck view for a Room and has
/// parameterless steps for rooms, clans, selection and results.
/// </summary>
public interface IDeckToolsUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void ShowDecks(Action<int> onPick, Action onNew);
    void ShowAutoDeck(Room room);
    bool DropStaleClans { get; }
    void Rooms();
    void ClansLoading();
    void Clans();
    void Selection();
    void Generated();
    void Saved();
}

/// <summary>
/// ShowDecks appears here as Sheet and Modal variants and ShowAutoDeck as Sheet and Site variants,
/// all with the composition's parameters.
/// </summary>
public interface IDeckToolsUITKViewCompositionHost
{
    void MountSheet();
    void ShowDecksSheet(Action<int> onPick, Action onNew);
    void ShowAutoDeckSheet(Room room);
    void ShowAutoDeckSite(Room room);
    void AdRoomsLanded();
    void AdClansLanded();
    void RefreshGenerate();
    void AdStepResult();
    void AdsPicker();
    void AdsClansLoading();
    void AdsClansLanded();
    void AdsRefresh();
    void AdsResult();
    void ShowDecksModal(Action<int> onPick, Action onNew);
    void HideSiteModal();
}

/// <summary>
/// Only the platform Kind, with no mount step.
/// </summary>
public interface IDeckbuilderUIComposition
{
    UiPlatform Kind { get; }
}

public interface IDecksViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

/// <summary>
/// The host's one step is named MountNothing, as in the draggable popup host below.
/// </summary>
public interface IDecksViewCompositionHost
{
    void MountNothing();
}

public interface IDraggablePopupComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IDraggablePopupCompositionHost
{
    void MountNothing();
}

public interface IEFCVoteUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IEFCVoteUITKViewCompositionHost
{
    void MountSheet();
}

public interface IEventsViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
    void Close();
}

public interface IEventsViewCompositionHost
{
    UIDocument uiDocument { get; }
    VisualElement evRoot { get; }
    /// <summary>
    /// evScrim and evSheet are the only settable members in these contracts, so an implementation
    /// of this host must accept both being assigned from outside.
    /// </summary>
    VisualElement evScrim { get; set; }
    VisualElement evSheet { get; set; }
    void AddTitle(VisualElement head);
    void CloseEventsSheet();
    void FillContent(ScrollView scroll);
    void OnBack();
    ScrollView NewScroll();
}

public interface IFaqUITKViewComposition
{
    UiPlatform Kind { get; }
    void Mount();
}

public interface IFaqUITKViewCompositionHost
{
    VisualElement Root { get; }
    VisualElement Sheet { get; }
    void MountRoot();
    void AddScrim();
    void BuildSheet();
}

public interface IFiltersUIComposition
{
    UiPlatform Kind { get; }
}

/// <summary>
/// Besides Mount, hands out the loading art as a Sprite.
/// </summary>
public interface IFirstLoadingViewComposition
{
    UiPlatform Kind { get; }
    Sprite LoadArt();
    void Mount();
}

public interface IFirstLoadingViewCompositionHost
{
    void MountScreen();
}
