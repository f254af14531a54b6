using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Events;

/// <summary>
/// "Events" sheet: the community event rooms — current/upcoming events
/// shown as a single-column list. Chips switch between the running events,
/// creating an event and the "More info" guide.
///
/// The list is rendered by native UI Toolkit; the sheet markup comes from
/// <c>UiCompositions</c> and is mounted into the popup's document.
/// </summary>
public class EventsView : MonoBehaviour, IEventsViewCompositionHost {

	// UI Toolkit root. Every panel structure is built once at Init(); live
	// updates reuse the same elements.
	[Header("UI Toolkit")]
	[SerializeField] UIDocument uiDocument;
	[SerializeField] StyleSheet uiTheme;
	VisualElement evRoot;
	VisualElement evList;   // the event card grid — rebuilt only when the events change
	VisualElement evScrim;  // full-screen scrim behind the UI-Toolkit sheet (dismisses on tap)
	// The events content sheet.
	VisualElement evSheet;
	// The sheet markup (see UiCompositions) — decided once when the sheet is
	// first mounted; the screen's presenter stays the state/model logic.
	IEventsViewComposition composition;
	[SerializeField] DraggablePopup popup;

	// The hosted composition's mount target — the markup renders into evRoot.
	UIDocument IEventsViewCompositionHost.uiDocument => uiDocument;
	VisualElement IEventsViewCompositionHost.evRoot => evRoot;
	VisualElement IEventsViewCompositionHost.evScrim {
		get => evScrim;
		set => evScrim = value;
	}
	VisualElement IEventsViewCompositionHost.evSheet {
		get => evSheet;
		set => evSheet = value;
	}

	void IEventsViewCompositionHost.AddTitle(VisualElement head) => AddTitle(head);
	void IEventsViewCompositionHost.CloseEventsSheet() => CloseEventsSheet();
	void IEventsViewCompositionHost.FillContent(ScrollView scroll) => FillContent(scroll);
	void IEventsViewCompositionHost.OnBack() => OnBack();
	ScrollView IEventsViewCompositionHost.NewScroll() => NewScroll();

	/// <summary>
	/// The sheet composition for the given platform.
	/// </summary>
	IEventsViewComposition CreateComposition(UiPlatform p) =>
		UiCompositions.Create<IEventsViewCompositionHost, IEventsViewComposition>(p, this);

	void BuildEventsUITK() {
		evRoot = uiDocument.rootVisualElement;
		// Reused document: replace the previously built panel instead of stacking a second one.
		evRoot.Clear();
		// Attach the Topbar-style stylesheet so .topbar-*/.btn-icon/.btn-primary carry the real look.
		if (uiTheme != null && !evRoot.styleSheets.Contains(uiTheme))
			evRoot.styleSheets.Add(uiTheme);
		// Tag the platform on the document — resolution variables (database.css) follow.
		PlatformStyles.Add(evRoot);
		evRoot.AddToClassList("root");
		evRoot.AddToClassList("topbar-root");   // transparent panel root — doesn't blank the 3D home scene behind
		// Prototype system markup: colors, radii, the slide-in animation and
		// the keyframed background come from global.css.
		evRoot.AddToClassList("gp-root");

		// The sheet composition for the current platform.
		// Decided once — later rebuilds keep the mounted composition.
		if (composition == null)
			composition = CreateComposition(NewUI.UiPlatforms.Current());
		composition.Mount();

		RenderList();
	}

	void AddTitle(VisualElement head) {
		// Prototype sheet header — large heading + sub line (gp-sheet-h3 / gp-sheet-sub).
		var ttl = NewUI.UITK.E();
		ttl.style.flexGrow = 1;
		ttl.Add(NewUI.UITK.L("h3", " " + T._("Events")));
		ttl.Add(NewUI.UITK.L("sub", T._("Community game modes with special rules.")));
		head.Add(ttl);
	}

	/// <summary>A ScrollView configured like the other sheets (hidden scrollbars, flex grow).</summary>
	static ScrollView NewScroll() {
		var s = new ScrollView(ScrollViewMode.Vertical) {
			verticalScrollerVisibility = ScrollerVisibility.Hidden,
			horizontalScrollerVisibility = ScrollerVisibility.Hidden
		};
		s.style.flexGrow = 1;
		s.style.minHeight = 0;
		return s;
	}

	void FillContent(ScrollView scroll) {
		var sc = scroll.contentContainer;
		// The popup's content panel already scrolls (remote-content-panel —
		// overflow-y auto, flex min-height 0), so sheet-content must stay layered
		// content WITHOUT max-height: 100% (it resolves to the margin box, not the
		// clamp height, inside a column popup — that's what clipped the chips
		// "tops of letters") and WITHOUT a translucent wash over the shared plate
		// (that's what doubled plate + wash borders into a second dashed frame).
		sc.AddToClassList("sheet-content");

		// Prototype chip row above the list — "Running events" / "Create an event" / "More info".
		var chips = NewUI.UITK.E("mkt-chips");
		chips.Add(NewUI.UITK.Btn("chip", " " + T._("Running events"), OnRunningEvents));
		chips.Add(NewUI.UITK.Btn("chip", " " + T._("Create an event"), OnCreateEvent));
		chips.Add(NewUI.UITK.Btn("chip", " " + T._("More info"), OnMoreRoomInfos));
		sc.Add(chips);

		// Single-column event list — the element the rebuild fills.
		evList = NewUI.UITK.E();
		sc.Add(evList);

		// Wrap the scroll view in the sheet panel and add it to evRoot.
		evSheet.Add(scroll);
		evRoot.Add(evSheet);
	}

	void CloseEventsSheet() => composition?.Close();

	// ── logic-free presenter wiring ─────────────────────────────────────────────
	// This view holds NO screen business logic: the presenter owns the
	// event-rooms state and the open/nav intents, exposed through the
	// `Presenter` façade.

	EventsPresenter presenter;

	/// <summary>The screen's presenter, created on first use.</summary>
	public EventsPresenter Presenter => EnsurePresenter();

	EventsPresenter EnsurePresenter() {
		// The presenter and its Changed subscription are created once, whichever entry point runs
		// first, so a second call cannot subscribe OnPresenterChanged twice.
		if (presenter == null) {
			presenter = new EventsPresenter(new EventsHost(this));
			presenter.Changed += OnPresenterChanged;
		}
		return presenter;
	}

	/// <summary>Open at the current app state — called by the popup once the sheet is mounted.</summary>
	public void Init() {
		popup.Show(false);
		// Dropping the old list makes RenderList a no-op until FillContent creates a fresh one
		// under the cleared root.
		evList = null;                  // an evRoot.Clear() would orphan it — render re-created
		// Open() runs while evList is null, so a ListChanged raised here skips the render;
		// BuildEventsUITK renders the current state once the new list exists.
		EnsurePresenter().Open();       // refresh AFTER the render slot is free
		BuildEventsUITK();
	}

	/// <summary>
	/// OnDisable goes through EnsurePresenter, so disabling before any Init still creates a
	/// presenter to notify.
	/// </summary>
	protected void OnDisable() => EnsurePresenter().OnDisabled();
	/// <summary>
	/// Dispose is skipped when no presenter was ever created.
	/// </summary>
	void OnDestroy() => presenter?.Dispose();

	public void OnBack() {
		// Hide the popup.
		popup.Hide(false);
	}

	/// <summary>Closes the events popup if it's currently open — for logout cleanup.</summary>
	public void HideIfOpen() {
		// The null checks let this run during logout even when the popup or its view was never set
		// up; only an active view is hidden.
		if (popup != null && popup.PopupView != null && popup.PopupView.activeSelf)
			popup.Hide(false);
	}

	public void OnRunningEvents() {
		EnsurePresenter().OpenRunningEvents();
	}

	public void OnCreateEvent() {
		EnsurePresenter().OpenCreateEvent();
	}

	public void OnMoreRoomInfos() {
		EnsurePresenter().OpenMoreInfo();
	}

	/// <summary>
	/// The presenter's host: telemetry, event-room loading and mapping, the
	/// player's level, site pages, entering a room and the music.
	/// </summary>
	sealed class EventsHost : IEventsHost {
		readonly EventsView view;
		public EventsHost(EventsView view) { this.view = view; }
		public void ScreenView() => Telemetry.ScreenView("events_view");
		public void LoadEventRooms(System.Action<List<EventRoom>> done) =>
			EventsHandler.LoadEventRooms(eventRooms => {
				// A null result from the loader is passed on as null, not as an empty list, so the
				// presenter can tell a failed load from no rooms.
				if (eventRooms == null) { done(null); return; }
				var list = new List<EventRoom>(eventRooms.Count);
				foreach (var r in eventRooms)
					list.Add(new EventRoom {
						Name = r.Name, Description = r.Description,
						IsUpcoming = r.IsUpcoming, SecondsUntilStart = r.SecondsUntilStart,
						MinLevel = r.MinLevel, MaxLevel = r.MaxLevel,
						IsLevelAllowed = r.IsLevelAllowed,
						Handle = r
					});
				done(list);
			});
		/// <summary>
		/// With no player loaded the level reads as 0, which any room with a minimum level above 0
		/// would block.
		/// </summary>
		public int PlayerLevel => PlayerMng.Instance.Player == null ? 0 : PlayerMng.Instance.Player.LevelNumber;
		public void OpenSitePage(string path) => LinkURL.OpenSitePage(path, false);
		public void EnterRoom(EventRoom room) =>
			HomeScene.Instance.OnRoom((Room)room.Handle);
		public void StopMusic() => SoundMng.Instance.StopMusic(true);
	}

	// Rebuilds the event list from the presenter's state.
	void RenderList() {
		// evList is the content container — reassigned whenever the evRoot clears.
		if (evList == null || evList.panel == null)
			return; // not built yet (or already detached) — presenter.Rooms stays, Init renders later
		evList.Clear();

		// Any state other than GettingData and NoEvents lists presenter.Rooms, so a state with an
		// empty list shows an empty container, not the no-events note.
		switch (presenter.State) {
		case EventsListState.Loading:
			evList.Add(NewUI.UITK.L("empty-note muted", "…"));
			break;
		case EventsListState.Empty:
			evList.Add(NewUI.UITK.L("tiny t3", T._("No event running right now.")));
			break;
		default:
			foreach (EventRoom r in presenter.Rooms)
				evList.Add(EventRow(r));
			break;
		}
	}

	/// <summary>One event → a .preset card row; greyed out + a tag naming why it can't be entered yet.</summary>
	VisualElement EventRow(EventRoom r) {
		// Prototype preset-card row — no border, surface bg + sizeable name.
		VisualElement card = NewUI.UITK.E("preset");
		var info = NewUI.UITK.E();
		info.style.flexGrow = 1;
		info.Add(NewUI.UITK.L("pn komik", r.Name));
		if (!string.IsNullOrEmpty(r.Description)) info.Add(NewUI.UITK.L("pd", r.Description));
		card.Add(info);

		// BlockOf decides eligibility and BlockedText only words it; any block value without a
		// case here returns null, so that row stays enterable.
		string msg = BlockedText(r, presenter.BlockOf(r));
		// A blocked row is dimmed, tagged and returned before the click handler is attached, so
		// only unblocked rows can call presenter.Enter.
		if (msg != null) {
			card.style.opacity = 0.5f;
			card.Add(NewUI.UITK.L("mode-closed-tag", msg));
			return card;
		}
		card.Add(NewUI.UITK.L("mgo", "›"));
		NewUI.UITK.OnClick(card, () => presenter.Enter(r));
		return card;
	}

	/// <summary>The tag text for a blocked event, or null when it can be entered.</summary>
	static string BlockedText(EventRoom r, EventBlock block) {
		switch (block) {
		case EventBlock.Upcoming:
			// SecondsUntilStart is passed as-is to the timer formatter; the row only shows it
			// while the presenter reports NotStarted.
			return T._("Opens in") + " " + BradaRio.GetTimerTextFromSecondsLeft(r.SecondsUntilStart, false, -1, true, true);
		case EventBlock.MinLevel:
			// LevelTooLow shows the minimum as "Level N+", e.g. MinLevel 10 gives "Level 10+";
			// LevelTooHigh names MaxLevel through the translated format string.
			return T._("Level") + " " + r.MinLevel.ToString() + "+";
		case EventBlock.MaxLevel:
			return T._("Up to level {0}", r.MaxLevel);
		default:
			return null;
		}
	}

	// ── presenter plumbing ──────────────────────────────────────────────────────
	// The view applies presenter changes: the event list.

	void OnPresenterChanged(EventsChange change) {
		// Only ListChanged triggers a redraw; other change flags leave the list as it is.
		if ((change & EventsChange.List) != 0)   RenderList();
	}

}
