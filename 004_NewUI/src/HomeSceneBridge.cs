/*
 * Registers an adapter before the first scene loads that lets Bootstrap code query and drive the
 * live HomeScene through IHomeScreen, and forwards static engine events to whichever Home views
 * currently exist. Members reach the scene through HomeScene.Instance at call time, so the one
 * registered object serves every reload of the scene. Event handlers check the scene and its views
 * before touching them, and many also require the view to be active and enabled. Events raised
 * while Home is unloaded or a panel is hidden are therefore dropped, and the view catches up when
 * it is shown.
 */
using UR.Game;
using UnityEngine;

/// <summary>
/// Bootstrap-side surface over HomeScene. Bootstrap's MonoBehaviours cannot reference
/// Game assemblies directly, so they reach HomeScene engine state through this
/// interface registered in the runtime service registry. Pure navigation-time lookup;
/// nothing is cached (the Home scene is destroyed and reloaded between screens).
/// </summary>
public class HomeSceneBridge : IHomeScreen
{
	/// <summary>
	/// Runs once per load before any scene loads, so the service and the static event subscriptions
	/// exist before Bootstrap code first asks for them, and they outlive each HomeScene instance.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	private static void Register()
	{
		// The bridge holds no fields, so any instance behaves the same as any other.
		Services.Register<IHomeScreen>(new HomeSceneBridge());

		// The engine wiring lives here.
		// Unsubscribe-then-subscribe so a repeated registration never adds a duplicate handler.
		CollectionHandler.CurrentDeckChanged -= OnCurrentDeckChanged;
		CollectionHandler.CurrentDeckChanged += OnCurrentDeckChanged;
		DaresHandler.DareSent -= OnDareSent;
		DaresHandler.DareSent += OnDareSent;
		HubHandler.PlayerRefreshed -= OnPlayerRefreshed;
		HubHandler.PlayerRefreshed += OnPlayerRefreshed;
		// Player refreshes from both HubHandler and SpotMng go to one handler, because the top bar
		// re-reads the player whichever source raised the event.
		SpotMng.PlayerRefreshed -= OnPlayerRefreshed;
		SpotMng.PlayerRefreshed += OnPlayerRefreshed;
		MarketHandler.MissionsChanged -= OnMarketMissionsChanged;
		MarketHandler.MissionsChanged += OnMarketMissionsChanged;
		// Route offer requests into the negotiation overlay.
		MarketHandler.MakeOfferRequested -= NewUI.MarketNegotiationUITK.ShowMakeOffer;
		MarketHandler.MakeOfferRequested += NewUI.MarketNegotiationUITK.ShowMakeOffer;
		MissionsProgressMng.BMProgressChanged -= OnBMProgressChanged;
		MissionsProgressMng.BMProgressChanged += OnBMProgressChanged;
		PlayerMng.AccountBannersChanged -= OnAccountBannersChanged;
		PlayerMng.AccountBannersChanged += OnAccountBannersChanged;
		PlayerMng.AdventCalendarChanged -= OnAdventCalendarChanged;
		PlayerMng.AdventCalendarChanged += OnAdventCalendarChanged;
		ShopMng.PacksChanged -= OnPacksChanged;
		ShopMng.PacksChanged += OnPacksChanged;
		ShopMng.MoneyChanged -= OnMoneyChanged;
		ShopMng.MoneyChanged += OnMoneyChanged;
		ShopMng.CreditsIncreased -= OnCreditsIncreased;
		ShopMng.CreditsIncreased += OnCreditsIncreased;
		ClubChatMng.UnreadChanged -= OnClubChatUnreadChanged;
		ClubChatMng.UnreadChanged += OnClubChatUnreadChanged;
		SocketMng.SeasonProgressed -= OnSeasonProgressed;
		SocketMng.SeasonProgressed += OnSeasonProgressed;
		SocketMng.PassTaskChanged -= OnPassTaskChanged;
		SocketMng.PassTaskChanged += OnPassTaskChanged;
		SocketMng.WelcomeReceived -= OnWelcomeReceived;
		SocketMng.WelcomeReceived += OnWelcomeReceived;
		SocketMng.DareSurfacesChanged -= OnDareSurfacesChanged;
		SocketMng.DareSurfacesChanged += OnDareSurfacesChanged;
		// ClosePersistentSheets is passed without an instance, so it is static and runs even when
		// no HomeScene exists.
		ScenesMng.LeavingScene -= HomeScene.ClosePersistentSheets;
		ScenesMng.LeavingScene += HomeScene.ClosePersistentSheets;
	}

	/// <summary>
	/// Read fresh on each access; null whenever the Home scene is not loaded.
	/// </summary>
	private static HomeScene Scene => HomeScene.Instance;

	/// <summary>
	/// Callers should check this before using the members below, since most of them dereference
	/// Scene without a null check.
	/// </summary>
	public bool Live => Scene != null;

	public void OnHome()
	{
		Scene.OnHome(false);
	}

	/// <summary>
	/// A false result tells the caller nothing was refreshed now; the view re-reads its data once
	/// it is shown.
	/// </summary>
	public bool RefreshHomeIfShown()
	{
		// HomeView re-reads every panel from current data when it is shown.
		var home = Scene.HomeView;
		if (home != null && home.isActiveAndEnabled)
		{
			home.RefreshAll();
			return true;
		}
		return false;
	}

	public Room CurrentRoom
	{
		get
		{
			// Yields null when the room view is absent instead of throwing.
			if (Scene.RoomView == null)
				return null;
			return Scene.RoomView.Room;
		}
	}

	public bool RefusesChallenges
	{
		get
		{
			// True when the room view is inactive, or active with a rule other than free fight or
			// training, and the event rooms view is also inactive. For example, an active room
			// view in TRAINING gives false (challenges accepted), and an active event rooms view
			// gives false whatever the room state.
			return
				(!Scene.RoomView.gameObject.activeSelf ||
				 (Scene.RoomView.Room.IDBattleRule != ModesConfig.FREE_FIGHT &&
				  Scene.RoomView.Room.IDBattleRule != ModesConfig.TRAINING)) &&
				!Scene.EventRoomsView.gameObject.activeSelf;
		}
	}

	public void SetRoomChallengeButtonsInteractable(bool interactable)
	{
		// Does nothing when the room view is missing or hidden.
		if (Scene.RoomView == null || !Scene.RoomView.isActiveAndEnabled)
			return;

		// GetComponentsInChildren skips inactive children by default, so only visible player rows
		// are changed.
		foreach (var playerInRoom in Scene.RoomView.PlayersInRoomLayout.GetComponentsInChildren<PlayerInRoomPrefab>())
			playerInRoom.ChallengeButton.GetComponent<UnityEngine.UI.Button>().interactable = interactable;
	}

	// ---- engine events -> view consumers ----
	// The views only exist inside the Home scene, so Scene != null is the gate.
	private static void OnCurrentDeckChanged()
	{
		if (Scene != null && Scene.PlayView != null)
			Scene.PlayView.OnCurrentDeckChanged();
	}

	private static void OnDareSent()
	{
		if (Scene != null && Scene.MissionsView != null)
			Scene.MissionsView.RefreshDares();
	}

	private static void OnPlayerRefreshed()
	{
		if (Scene != null && Scene.TopBar != null)
			Scene.TopBar.RefreshPlayer();
	}

	private static void OnMarketMissionsChanged()
	{
		if (Scene != null && Scene.MissionsView != null)
			Scene.MissionsView.RefreshMissionsList();
	}

	private static void OnBMProgressChanged()
	{
		if (Scene != null)
			Scene.HomeView.RefreshBMNotification();
	}

	private static void OnAccountBannersChanged()
	{
		if (Scene != null && Scene.HomeView != null && Scene.HomeView.isActiveAndEnabled)
		{
			Scene.HomeView.RefreshAccountDeletionBanner();
			Scene.HomeView.RefreshMailBouncedBanner();
		}
	}

	private static void OnAdventCalendarChanged()
	{
		if (Scene != null && Scene.HomeView.isActiveAndEnabled)
			Scene.HomeView.RefreshAdventCalendarNotification();
	}

	private static bool ShopShown
	{
		get { return Scene != null && Scene.ShopView != null && Scene.ShopView.isActiveAndEnabled; }
	}

	private static void OnPacksChanged()
	{
		if (ShopShown)
			Scene.ShopView.LoadPacks();
	}

	private static void OnMoneyChanged()
	{
		if (ShopShown)
		{
			Scene.ShopView.RefreshMoney();
			// A money change refreshes the balance and also reloads the packs.
			Scene.ShopView.LoadPacks();
		}
	}

	private static void OnCreditsIncreased(long credits)
	{
		// Credits is read after the increase, so the animation starts from the old balance: with
		// 150 credits after an increase of 50, it runs from 100 to 150.
		if (ShopShown)
			Scene.ShopView.ShowCreditsIncreaseAnimation(PlayerMng.Instance.Player.Credits - credits, PlayerMng.Instance.Player.Credits);
	}

	private static void OnClubChatUnreadChanged()
	{
		// Uses the top bar's own static instance, so it needs no HomeScene and the
		// null-conditional skips it when no top bar exists.
		NewUI.TopBarView.Instance?.RefreshNotifications();
	}

	private static void OnSeasonProgressed()
	{
		if (Scene != null && Scene.HomeView.isActiveAndEnabled)
			Scene.HomeView.RefreshNotificationsIcons();
		// Checked separately from the home view, so either panel refreshes on its own when it
		// alone is shown.
		if (Scene != null && Scene.MissionsView != null && Scene.MissionsView.isActiveAndEnabled)
		{
			Scene.MissionsView.RefreshSeasonNotification();
			Scene.MissionsView.RefreshMissionsList();
		}
	}

	private static void OnPassTaskChanged()
	{
		// Passes false to RefreshCurrentPassTask, as OnHome does when it calls
		// Scene.OnHome(false).
		if (Scene != null && Scene.HomeView.isActiveAndEnabled)
			Scene.HomeView.RefreshCurrentPassTask(false);
	}

	private static void OnWelcomeReceived()
	{
		if (Scene != null && Scene.HomeView != null && Scene.HomeView.isActiveAndEnabled)
			Scene.HomeView.RefreshWelcome();
	}

	private static void OnDareSurfacesChanged()
	{
		// Dock and the missions dares list, guarded independently.
		if (NewUI.DockView.Instance != null)
			NewUI.DockView.Instance.RefreshNotifications();
		if (Scene != null && Scene.MissionsView != null && Scene.MissionsView.isActiveAndEnabled)
			Scene.MissionsView.RefreshDares();
	}
}
