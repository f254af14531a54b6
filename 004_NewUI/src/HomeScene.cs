/*
 * Drives navigation between the home scene's full-screen UITK views and the scenery drawn behind
 * them. Views are looked up from bootstrap mount ids on first read and cached in private fields.
 * Start forces those lookups through WireViews, then Enter picks the first view from manager
 * flags. Each On* method closes open sheets, hides the view named by currentView, assigns the new
 * name and activates the new view, usually inside a transition callback; the currentView setter
 * then updates the dock and top bar. The background methods choose which scenery object is active
 * and scale the shown sprite to cover the camera, and LoadServerBackground can swap in downloaded
 * art with a fade.
 */
using DG.Tweening;
using NativeGalleryNamespace;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UR.Game;
using UR.Game.Screens;
using NewUI;
using UR.Bootstrap;


using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using UnityEngine.Networking;
using CanvasUI = UnityEngine.Canvas;

public class HomeScene : MonoBehaviour
{
    // ── UITK Views (sole UI path) ──────────────────────
    // ReSharper disable once InconsistentNaming
    NewUI.HomeUITKView homeView;
    /// <summary>
    /// These caches stay null until the matching public property is read. The navigation methods
    /// below use the fields directly, so they depend on WireViews having run in Start.
    /// </summary>
    PlayView playView;
    RoomView roomView;
    EventsView eventRoomsView;
    RiftView riftView;
    CollectionView collectionView;
    ShopView shopView;
    MissionsView missionsView;
    MarketView marketView;
    CommunityView communityView;

    /// <summary>
    /// Resolves a UITK view by its mount id, lazily and cached. The bootstrap
    /// mounts each full-screen/sheet view under its id (Canvas-View-*,
    /// Group-View-*, DockManager, TopBarManager).
    /// </summary>
    static T View<T>(ref T field, string id) where T : Component
    {
        // Unity's overloaded == also reports a destroyed component as null, so a view that was
        // torn down and remounted is looked up again. If the mount id is not found, the field
        // stays null and the lookup repeats on the next read.
        if (field == null)
        {
            var host = UIBootstrap.Mounted(id);
            // Passing true lets the search reach components on inactive objects, which matters
            // because hidden views are deactivated.
            if (host != null) field = host.GetComponentInChildren<T>(true);
        }
        return field;
    }

    void WireViews()
    {
        // Reading each property fills its backing field as a side effect; the discards exist only
        // to force those reads.
        _ = HomeView; _ = PlayView; _ = RoomView; _ = EventRoomsView; _ = RiftView;
        _ = CollectionView; _ = ShopView; _ = MissionsView; _ = MarketView;
        _ = CommunityView; _ = DockView; _ = TopBar;
    }
    // ────────────────────────────────────────────────────

    [Header("Backgrounds Masks")]    // overlays shown over scenery (solo/multi framing)
    [SerializeField] GameObject soloBgMask;
    [SerializeField] GameObject multiplayerBgMask;

    [Header("Backgrounds")]    // full-bleed scenery, one per surface
    [SerializeField] GameObject homeBackground;
    [SerializeField] GameObject homeBackground2;
    [SerializeField] GameObject homeBackground3;
    [SerializeField] GameObject playBackground;
    [SerializeField] GameObject riftBackground;
    [SerializeField] GameObject missionsBackground;
    [SerializeField] GameObject shopBackground;
    [SerializeField] GameObject bricksBackground;

    /// <summary>
    /// Starts as an empty string so that currentView.Equals calls made before the first navigation
    /// return false instead of throwing. An empty name matches no case in HideViews.
    /// </summary>
    private string currentViewBacking = "";

    /// <summary>Active gameplay view. The setter keeps the dock chrome and
    /// the UITK dock in step with the active tab, so every navigation path
    /// only ever assigns the view name.</summary>
    private string currentView
    {
        get => currentViewBacking;
        set
        {
            currentViewBacking = value;
            // Only the rift view hides the dock and top bar. Every other name, including an
            // unknown one, leaves them visible.
            bool uiVisible = !value.Equals("RiftView");

            // The setter reads the dock and top bar fields rather than their properties, so these
            // updates are skipped until DockView and TopBar have been read once.
            if (dockView != null)
            {
                dockView.SetChromeVisible(uiVisible);
                dockView.SetActiveTab(value);
                Coroutines.SecureStart(DeferDockRefresh(), ref dockRefreshCr);
            }
            if (topBarView != null)
            {
                topBarView.SetChromeVisible(uiVisible);
                topBarView.RefreshAll();
            }
        }
    }
    public string CurrentView => currentViewBacking;

    /// <summary>
    /// Refreshes the dock's notification counts once things have settled
    /// after a view change.
    /// </summary>
    Coroutine dockRefreshCr;

    /// <summary>
    /// Waits 0.6 seconds before refreshing the counts. The null check covers a dock that went away
    /// during that wait.
    /// </summary>
    IEnumerator DeferDockRefresh()
    {
        yield return new WaitForSeconds(0.6f);
        if (dockView != null) dockView.RefreshNotifications();
    }

    /// <summary>
    /// Records the last URL applied to each renderer so that LoadServerBackground can tell new art
    /// apart from a remount of the same art.
    /// </summary>
    private readonly Dictionary<UnityEngine.SpriteRenderer, string> loadedBackgroundURLs = new Dictionary<UnityEngine.SpriteRenderer, string>();

    // When set, the home background runs the day/night scenery component.
    public bool DayNightScenery { get; private set; } = true;

    /// <summary>
    /// Awake sets this and OnDestroy clears it only when it still points at this object, so
    /// destroying an older HomeScene does not erase a newer one that has already awoken.
    /// </summary>
    public static HomeScene Instance;

    // Publicly readable references for the UITK seam and other views.
    public NewUI.HomeUITKView HomeView => View(ref homeView, "Canvas-View-Home");
    public PlayView PlayView => View(ref playView, "Canvas-View-Play");
    public RoomView RoomView => View(ref roomView, "Canvas-View-Room");
    public EventsView EventRoomsView => View(ref eventRoomsView, "Canvas-View-Events");
    public RiftView RiftView => View(ref riftView, "Canvas-View-Rift");
    public CollectionView CollectionView => View(ref collectionView, "Group-View-Collection");
    public ShopView ShopView => View(ref shopView, "Canvas-View-Shop");
    public MissionsView MissionsView => View(ref missionsView, "Canvas-View-Missions");
    public MarketView MarketView => View(ref marketView, "Group-View-Market");
    public CommunityView CommunityView => View(ref communityView, "Canvas-View-Community");
    public GameObject SoloBgMask => soloBgMask;
    public GameObject MultiplayerBgMask => multiplayerBgMask;
    /// <summary>
    /// Each read fetches the SpriteRenderer again and requires the serialized background object to
    /// be assigned.
    /// </summary>
    public SpriteRenderer HomeBackground => homeBackground.GetComponent<SpriteRenderer>();
    public SpriteRenderer HomeBackground2 => homeBackground2.GetComponent<SpriteRenderer>();
    public SpriteRenderer HomeBackground3 => homeBackground3.GetComponent<SpriteRenderer>();
    public DockView DockView => View(ref dockView, "DockManager");
    public TopBarView TopBar => View(ref topBarView, "TopBarManager");

    DockView dockView;
    TopBarView topBarView;




    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        started = true;
        WireViews();
        Enter();
    }

    bool started;

    // Every re-entry must run the full dispatch: returning from an
    // overlay scene (rift battle result, etc.) re-enables a fresh object
    // and cached LastBattleRuleID/OpenDeckNext flags off the dispatch
    // would otherwise strand it on the overworld.
    protected void OnEnable()
    {
        // On the first activation, Unity calls OnEnable before Start. The flag stops Enter from
        // running then, before the views are wired; Start performs the first Enter instead.
        if (started) Enter();
    }

    void Enter()
    {
        // Login rewards arrive as a list of raw entries, and each entry is wrapped in Data and
        // then Reward. The field is cleared afterwards so that a later Enter does not show the
        // rewards again; an empty list is cleared without showing anything.
        if (PlayerMng.Instance.LoginRewards != null)
        {
            List<Reward> l = new List<Reward>();
            foreach (object o in (List<object>)PlayerMng.Instance.LoginRewards)
            {
                Reward r = new Reward(new Data(o));
                l.Add(r);
            }
            if (l.Count > 0)
                LightRewardsView.Instance.ShowRewards(l);
            PlayerMng.Instance.LoginRewards = null;
        }

        SoundMng.Instance.HasPlayedWelcomeMusic = false;
        // Dispatch order: the onboarding deck request wins, then the rift sentinel -99, then a
        // positive rule id, otherwise home. For example, OpenDeckNext true with LastBattleRuleID 5
        // opens Collection and resets the id to 0. An id of 3 is not reset here and opens Play.
        // Zero and any negative value other than -99 go home with no transition.
        if (OnboardingMng.Instance != null && OnboardingMng.Instance.OpenDeckNext)
        {
            OnboardingMng.Instance.OpenDeckNext = false;
            MatchmakingMng.Instance.LastBattleRuleID = 0;
            OnCollection();
        }
        else if (MatchmakingMng.Instance.LastBattleRuleID == -99)
        {
            // Return from a rift overlay battle (rift round over): reopen Rift.
            MatchmakingMng.Instance.LastBattleRuleID = 0;
            OnRift();
        }
        else if (MatchmakingMng.Instance.LastBattleRuleID > 0)
        {
            OnPlay();
        }
        else
            OnHome(true);

        // These refreshes run on every Enter, whichever branch was taken above.
        CardsDB.Instance.GetLastCardsDataFromServer();
        TeamBattleMng.Instance.GetTeamBattleStatus();
        StatusHandler.GetStatusNow();
        MissionsProgressMng.Instance.LoadMissionsProgress();
    }

    protected void OnDisable()
    {
        TransitionView.Instance.CancelTransition();
    }

    public void ShowAdvancements()
    {
        // The level-up check runs only while neither the home view nor the rewards view is
        // showing. The player is reloaded first, and the animation plays when OldLevel is below
        // LevelNumber, for example 4 below 6. The callback tests gameObject against null because
        // Unity reports a destroyed object as null.
        if (!homeView.isActiveAndEnabled && !RewardsView.Instance.isActiveAndEnabled)
        {
            PlayerMng.Instance.LoadPlayer(gameObject, () =>
            {
                if (gameObject == null || PlayerMng.Instance.Player == null)
                    return;
                if (PlayerMng.Instance.Player.OldLevel < PlayerMng.Instance.Player.LevelNumber)
                {
                    ShowLevelUpAnim();
                }
            }, false);
        }

        // The pass check runs on every call, independent of the level-up branch.
        if (ClintCityPassView.Instance.HasStandbyCall)
            ClintCityPassView.Instance.CheckAndShowCall();
    }

    private void ShowLevelUpAnim()
    {
        // syncLevel is handed to both the toast and the fallback animation, so the UI that shows
        // the level-up decides when the player's level is synced. The reached and old levels are
        // captured before any callback runs.
        Action syncLevel = () =>
        {
            if (PlayerMng.Instance.Player != null)
                PlayerMng.Instance.Player.SyncLevel();
        };
        int reached = PlayerMng.Instance.Player.LevelNumber;
        int oldLevel = PlayerMng.Instance.Player.OldLevel;
        if (HomeToastView.Instance != null)
        {
            // Fetch the reached level's reward so the toast can offer to open it.
            MissionsHandler.LoadReachLevelReward(reached, (m) =>
            {
                // When the reward lookup returns null, openRewards stays null and the toast offers
                // no open action.
                Action openRewards = m == null ? (Action)null : () =>
                    RewardsView.Instance.ShowRewards(m.MissionPrizes, null);
                HomeToastView.Instance.ShowLevelUp(reached, syncLevel, openRewards);
            });
        }
        else
        {
            GenericFXsUI.Instance.ShowLevelUpAnim(oldLevel, reached, syncLevel);
        }
    }

    public void OnHome(bool ignoreTransition = false)
    {
        // Selecting the current tab again does not rebuild the view; it only closes the sheets
        // opened on top of it.
        if (currentView.Equals("HomeView"))
        {
            CloseOverlaySheets();
            return;
        }

        // Enter passes true so the first view appears at once. In both branches, HideViews must
        // run while currentView still names the old view, because it hides only that one view.
        if (ignoreTransition)
        {
            HideViews();
            currentView = "HomeView";
            homeView.gameObject.SetActive(true);
            ShowAdvancements();
        }
        else
        {
            TransitionView.Instance.ShowTransition(DimensionalTransitionManager.Direction.Back, delegate
            {
                HideViews();
                currentView = "HomeView";
                homeView.gameObject.SetActive(true);
                ShowAdvancements();
            });
        }
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnPlay()
    {
        Telemetry.Tap("play");

        // Unlike the other tabs, selecting Play again closes only the app-global sheets and leaves
        // room and event sheets open. Switching to Play uses no transition.
        if (currentView.Equals("PlayView"))
        {
            ClosePersistentSheets();
            return;
        }
        HideViews();
        currentView = "PlayView";
        playView.gameObject.SetActive(true);
        ShowAdvancements();
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnRoom(Room room)
    {
        // Room and event entries hand off to their views without changing currentView or hiding
        // the current view. The field used is the cache filled by WireViews.
        roomView.Init(room);
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "RoomView");
    }


    public void OnRoomSection(Room room, RoomView.Section section)
    {
        roomView.InitOn(room, section);
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "RoomView");
    }

    public void OnRoomLight(Room room, RoomView.Section section)
    {
        roomView.InitLight(room, section);
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "RoomView");
    }

    public void OnEventRooms()
    {
        eventRoomsView.Init();
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "EventRoomsView");
    }

    public void OnRift()
    {
        if (currentView.Equals("RiftView"))
        {
            CloseOverlaySheets();
            return;
        }

        // Rift uses the stylized transition anchored on this object and skips ShowAdvancements.
        // Setting currentView to RiftView also hides the dock and top bar through the setter.
        TransitionView.Instance.ShowStylizedTransition(gameObject, delegate
        {
            HideViews();
            currentView = "RiftView";
            riftView.gameObject.SetActive(true);
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnCollection()
    {
        if (currentView.Equals("CollectionView"))
        {
            CloseOverlaySheets();
            return;
        }

        // NavDirection is evaluated here, before the callback changes currentView, so it sees the
        // view being left.
        TransitionView.Instance.ShowTransition(NavDirection(), delegate
        {
            HideViews();
            currentView = "CollectionView";
            collectionView.gameObject.SetActive(true);
            ShowAdvancements();
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnMarket()
    {
        if (currentView.Equals("MarketView"))
        {
            CloseOverlaySheets();
            return;
        }

        TransitionView.Instance.ShowTransition(NavDirection(), delegate
        {
            HideViews();
            currentView = "MarketView";
            marketView.gameObject.SetActive(true);
            ShowAdvancements();
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnCommunity(string tab = null)
    {
        // The UITK sheet, when present, opens directly on the requested tab.
        if (CommunityUITKView.Instance != null)
        {
            // This branch returns without touching currentView or hiding any view. The fallback
            // below runs only when no sheet instance exists.
            CommunityUITKView.Instance.Show(tab);
            return;
        }

        if (currentView.Equals("CommunityView"))
        {
            CloseOverlaySheets();
            return;
        }

        TransitionView.Instance.ShowTransition(NavDirection(), delegate
        {
            HideViews();
            currentView = "CommunityView";
            communityView.gameObject.SetActive(true);
            ShowAdvancements();
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnShop()
    {
        if (currentView.Equals("ShopView"))
        {
            CloseOverlaySheets();
            return;
        }

        TransitionView.Instance.ShowTransition(NavDirection(), delegate
        {
            HideViews();
            currentView = "ShopView";
            shopView.gameObject.SetActive(true);
            ShowAdvancements();
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    public void OnMissions()
    {
        if (currentView.Equals("MissionsView"))
        {
            CloseOverlaySheets();
            return;
        }

        TransitionView.Instance.ShowTransition(NavDirection(), delegate
        {
            HideViews();
            currentView = "MissionsView";
            missionsView.gameObject.SetActive(true);
            ShowAdvancements();
        });

        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", currentView);
    }

    /// <summary>
    /// Dimensional transition direction by navigation intent: leaving home
    /// steps forward, moving between the other views is a lateral step.
    /// </summary>
    DimensionalTransitionManager.Direction NavDirection()
    {
        // Leaving HomeView for ShopView gives Forward, and going from ShopView to MissionsView
        // gives Lateral. OnHome passes Back itself and does not use this method.
        return currentView == "HomeView"
            ? DimensionalTransitionManager.Direction.Forward
            : DimensionalTransitionManager.Direction.Lateral;
    }

    private void HideViews()
    {
        CloseOverlaySheets();
        BdTip.Hide();
        // Only the view named by currentView is deactivated, so callers run this before assigning
        // the new name. An empty or unknown name hides nothing.
        switch (currentView)
        {
            case "HomeView":
                homeView.gameObject.SetActive(false);
                break;
            case "PlayView":
                playView.gameObject.SetActive(false);
                break;
            case "RoomView":
                roomView.gameObject.SetActive(false);
                break;
            case "EventRoomsView":
                eventRoomsView.gameObject.SetActive(false);
                break;
            case "RiftView":
                riftView.gameObject.SetActive(false);
                break;
            case "CollectionView":
                collectionView.gameObject.SetActive(false);
                break;
            case "ShopView":
                shopView.gameObject.SetActive(false);
                break;
            case "MissionsView":
                missionsView.gameObject.SetActive(false);
                break;
            case "MarketView":
                marketView.gameObject.SetActive(false);
                break;
            case "CommunityView":
                communityView.gameObject.SetActive(false);
                break;
        }
    }

    // Navigating away from a view must survive sheets opened within it: each
    // close does its own no-op-safe, instance-guarded hide-if-open.
    void CloseOverlaySheets()
    {
        ClosePersistentSheets();
        global::RoomView.HideIfOpen();
        // The events view is closed only when its cached field has been resolved.
        if (eventRoomsView != null) eventRoomsView.HideIfOpen();
    }

    /// <summary>
    /// Dismisses every app-global UITK sheet: these outlive view and scene
    /// transitions, so each one has to be closed by its own instance-guarded
    /// hide-if-open. The slot machine popup is force-closed.
    /// </summary>
    public static void ClosePersistentSheets()
    {
        // The slot machine popup gets a forced close. The remaining sheets are closed through
        // static calls, so no instance check is needed here.
        if (SlotMachinePopupView.Instance != null)
            SlotMachinePopupView.Instance.ForceCloseUITK();
        CommunityUITKView.HideIfOpen();
        ProfileUITKView.HideIfOpen();
        CollectionFiltersSheetView.HideIfOpen();
    }

    public void LoadServerBackground(GameObject caller, string url, SpriteRenderer sr, bool fullRes = false)
    {
        // A missing renderer or an empty URL returns without starting a load.
        if (sr == null || string.IsNullOrEmpty(url))
            return;

        SpriteAPI.LoadSprite(caller, url, (sprite) =>
        {
            // The callback checks the renderer again because it can be destroyed while the sprite
            // loads. If the same sprite is already assigned, the method returns, so no fade
            // restarts.
            if (sr == null || sprite == null || sr.sprite == sprite)
                return;

            // The first load of URL A on a renderer finds no entry and fades in. A later call with
            // A again sets full alpha with no tween. A call with URL B fades in again. The map is
            // updated before the sprite is assigned.
            bool seenBeforeAndSameURL = loadedBackgroundURLs.TryGetValue(sr, out var loadedURL) && loadedURL.Equals(url);
            loadedBackgroundURLs[sr] = url;

            sr.sprite = sprite;
            // For readable textures, fullRes sets ignoreMipmapLimit so that the quality setting's
            // mipmap limit does not reduce the art.
            if (fullRes && sprite.texture != null && sprite.texture.isReadable)
                sprite.texture.ignoreMipmapLimit = true;
            FitBackground(sr);

            // The renderer's existing RGB values are kept and only alpha changes. A renderer that
            // is inactive in the hierarchy gets full alpha at once, with no tween.
            Color c = sr.color;
            if (!seenBeforeAndSameURL && sr.gameObject.activeInHierarchy)
            {
                // Fast fade-in for new URLs; skip animations when remounting identical art (declarative updates).
                sr.color = new Color(c.r, c.g, c.b, 0);
                // The tween callback checks the renderer for null because it can be destroyed in
                // the middle of the 0.25 second fade.
                LeanTween.value(sr.gameObject, (a) => { if (sr != null) sr.color = new Color(c.r, c.g, c.b, a); }, 0, 1, 0.25f);
            }
            else
            {
                sr.color = new Color(c.r, c.g, c.b, 1);
            }
        }, true, fullRes);
    }

    /// <summary>
    /// Scales a full-bleed background uniformly so its sprite covers the whole
    /// viewport regardless of art aspect, with a small margin. drawMode is reset
    /// to Simple, the parent offset is zeroed, and the sprite is recentered on
    /// the camera that renders it.
    /// </summary>
    private void FitBackground(GameObject bg)
    {
        if (bg != null) FitBackground(bg.GetComponent<SpriteRenderer>());
    }

    private void FitBackground(SpriteRenderer sr)
    {
        if (sr == null || sr.sprite == null)
            return;

        // Scale is reset first, so the sprite keeps its native size if no camera is found. Simple
        // draw mode makes the rendered size follow the transform scale.
        sr.transform.localScale = Vector3.one;
        sr.drawMode = SpriteDrawMode.Simple;

        Camera cam = null;
        // Uses the first camera that draws to the screen (no target texture) and whose culling
        // mask includes the sprite's layer. For example, a sprite on layer 8 needs bit 256 set in
        // the mask.
        foreach (var c in Camera.allCameras)
        {
            if (c.targetTexture == null && (c.cullingMask & (1 << sr.gameObject.layer)) != 0)
            {
                cam = c;
                break;
            }
        }
        if (cam == null)
            return;

        // The parent is moved to the origin at unit scale so that the local scale set below equals
        // the world scale.
        Transform parent = sr.transform.parent;
        if (parent != null)
        {
            parent.position = Vector3.zero;
            parent.localScale = Vector3.one;
        }

        // An orthographic camera sees a height of twice orthographicSize. A perspective camera
        // sees 2·d·tan(fov/2), where d is the camera's distance along z to the z=0 plane. For
        // example, size 5 at a 16:9 aspect gives 10 by 17.78 units.
        float worldH = cam.orthographic
            ? cam.orthographicSize * 2f
            : 2f * Mathf.Abs(cam.transform.position.z) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float worldW = worldH * cam.aspect;

        Vector2 spriteSize = sr.sprite.bounds.size;
        // A sprite with zero width or height is left unscaled, which avoids dividing by zero
        // below.
        if (spriteSize.x <= 0 || spriteSize.y <= 0)
            return;

        // Taking the larger ratio makes the tighter axis fill the view while the other axis
        // overflows. For example, a 20×10 sprite on a 17.78×10 view gives max(0.889, 1) = 1, and
        // with the 10% margin the scale is 1.1.
        float coverScale = Mathf.Max(worldW / spriteSize.x, worldH / spriteSize.y) * 1.1f;
        sr.transform.localScale = Vector3.one * coverScale;

        // Recenter on the active camera's framing anchor.
        Vector3 camPos = new Vector3(cam.transform.position.x, cam.transform.position.y, 0f);
        // Shifts the sprite so its world bounds center lands on the camera's x and y, and at z =
        // 0.
        sr.transform.position += camPos - sr.bounds.center;
    }

    public void UseServerScenery()
    {
        // Clearing the flag stops ShowHomeBackground from adding the day/night component again;
        // nothing in this class sets the flag back to true. The component is disabled before
        // Destroy because Unity delays the actual destruction until the end of the frame.
        DayNightScenery = false;
        var dayNight = homeBackground != null ? homeBackground.GetComponent<DynamicDayNightBackground>() : null;
        if (dayNight != null)
        {
            dayNight.enabled = false;
            Destroy(dayNight);
        }
    }

    public void ShowHomeBackground()
    {
        // The component is added only when allowed and absent, so repeated calls do not stack
        // copies.
        if (DayNightScenery && homeBackground != null && homeBackground.GetComponent<DynamicDayNightBackground>() == null)
            homeBackground.AddComponent<DynamicDayNightBackground>();
        if (homeBackground != null)
        {
            homeBackground.SetActive(true);
            FitBackground(homeBackground);
        }
        // Each Show method turns on one of six serialized backgrounds, fits it, and turns off the
        // other five. The masks and the second and third home backgrounds are not touched by these
        // methods.
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }

    public void ShowPlayBackground()
    {
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) { playBackground.SetActive(true); FitBackground(playBackground); }
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }

    public void ShowRiftBackground()
    {
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) { riftBackground.SetActive(true); FitBackground(riftBackground); }
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }

    public void ShowMissionsBackground()
    {
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) { missionsBackground.SetActive(true); FitBackground(missionsBackground); }
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }

    public void ShowShopBackground()
    {
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) { shopBackground.SetActive(true); FitBackground(shopBackground); }
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }

    public void ShowBricksBackground()
    {
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) { bricksBackground.SetActive(true); FitBackground(bricksBackground); }
    }

    public void HideBackground()
    {
        // Turns off all six backgrounds without fitting any of them. The null checks make
        // unassigned references harmless.
        if (homeBackground != null) homeBackground.SetActive(false);
        if (playBackground != null) playBackground.SetActive(false);
        if (riftBackground != null) riftBackground.SetActive(false);
        if (missionsBackground != null) missionsBackground.SetActive(false);
        if (shopBackground != null) shopBackground.SetActive(false);
        if (bricksBackground != null) bricksBackground.SetActive(false);
    }
}
