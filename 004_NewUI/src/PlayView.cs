/*
 * Builds and runs the play screen with UI Toolkit: a deck bar over tabbed mode cards,
 * deck-compatibility chips, and a breaking-point marker. PreInitialize waits for the document's
 * root, builds the layout, shows a skeleton and loads rooms and player data. DisplayRooms then
 * calls BuildModes, which clears the per-build registries (cards by id, chips and compatibility
 * results by deck-format id) before recreating the cards. A compatibility result is cached per
 * format id and pushed to every chip registered under that id. Mode rules go through one lazily
 * built static PlayPresenter, and game services go through the nested PlayServices facade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.PlayScreen;

public class PlayView : View
{
	/// <summary>
	/// PreInitialize polls until this document exposes a root element, and BuildRoot clears that
	/// root before rebuilding, so a rebuild replaces the previous tree.
	/// </summary>
	[Header("UI Toolkit")]
	[SerializeField] UIDocument document;
	/// <summary>
	/// Added to the root's style sheets only when not already there, so repeated BuildRoot calls do
	/// not stack the same sheet.
	/// </summary>
	[SerializeField] StyleSheet themeStyleSheet;

	/// <summary>
	/// Both layouts share these: modesBox receives the skeleton and later the mode cards, and
	/// loader is created hidden under it.
	/// </summary>
	VisualElement root, modesBox, loader;
	/// <summary>
	/// If nothing was assigned by the time PreInitialize runs, a child GameObject with a
	/// RectTransform is created so callers of ModesLayout get a non-null transform.
	/// </summary>
	Transform modesLayout; public Transform ModesLayout { get{ return modesLayout; } }
	Label deckPillName;
	VisualElement deckPillClans, deckPillL2, deckPillStats;
	/// <summary>
	/// DisplayRooms invokes this once and then sets it to null, so a callback set before the rooms
	/// load runs a single time.
	/// </summary>
	System.Action onModesLoaded; public System.Action OnModesLoaded { set { onModesLoaded = value; } }
	/// <summary>
	/// Static, so every PlayView shares one presenter, created on the first access to Rules.
	/// </summary>
	static PlayPresenter rules;
	IPlayViewComposition composition;
	/// <summary>
	/// Preference key for the minimized state of the basics call to action, read by TutorialCta and
	/// written by SetBasicsMinimized.
	/// </summary>
	const string BasicsMinimizedKey = "PLAY_BASS_MINIMIZED";
	Label tourneyTimerLbl;
	/// <summary>
	/// Card per battle rule id, filled by WebModeCard and ModeCard; RenderBreakingPoint looks up
	/// the free-fight card here, and BuildModesWeb reads ids from it on a first visit. A later card
	/// for the same id replaces the earlier one.
	/// </summary>
	readonly Dictionary<long, VisualElement> modeCards = new Dictionary<long, VisualElement>();
	/// <summary>
	/// Web chips grouped by deck-format id, so one result updates every card that shares the
	/// format.
	/// </summary>
	readonly Dictionary<long, List<Label>> deckFormatWebChips = new Dictionary<long, List<Label>>();
	/// <summary>
	/// Per format id: a missing key means no check has started, null means a check is pending, true
	/// or false is the result.
	/// </summary>
	readonly Dictionary<long, bool?> deckFormatCompat = new Dictionary<long, bool?>();
	/// <summary>
	/// Chips from ModeCard, grouped by format id like the web chips and updated by the same
	/// SetDeckFormatResult.
	/// </summary>
	readonly Dictionary<long, List<Label>> deckFormatChips = new Dictionary<long, List<Label>>();
	/// <summary>
	/// -1 means the bar has shown nothing yet; AnimateWebDeckBar compares it with the incoming deck
	/// id to tell a first display from a change.
	/// </summary>
	long webDeckShownId = -1;
	VisualElement webDeckBar, webDeckFan, webDeckPanel, webDeckCatcher;
	/// <summary>
	/// Stagger steps in ms: DeckDealStepMs between fan cards, RiseStepMs between rising cards or
	/// deck tiles.
	/// </summary>
	const int DeckDealStepMs = 70, RiseStepMs = 45;
	/// <summary>
	/// Desktop mosaic: the gap is a percent of the row width, MosaicTallPx is the first row's
	/// height and MosaicPx is the height of the later rows.
	/// </summary>
	const float MosaicGapPct = 1.2f, MosaicTallPx = 300f, MosaicPx = 250f;
	// Phone tier: full row, then half+half rows, compact heights
	const float MosaicGapPctPhone = 3f, MosaicTallPxPhone = 200f, MosaicPxPhone = 210f;
	// Tablet with the room still side by side: 2-per-row, same rhythm as phone
	const float MosaicPxPhoneTablet = 260f;
	// Tablet landscape, pair-per-row alternation: the main (featured) row gets a taller band, the companion
	// one a normal band (each row is 2 cards / 2 participants). On phone it would read as oversized.
	const float MosaicPxPairs = 280f, MosaicNarrowPx = 300f;
	/// <summary>
	/// Width weights per row, cycled by row index. In {2,1} the row holds two cards and the first
	/// is twice as wide as the second.
	/// </summary>
	static readonly int[][] MosaicRows = new int[][] { new[]{2,1}, new[]{1,1,1}, new[]{1,2} };
	/// <summary>
	/// Phone cycle: a single full-width card, then a row of two equal cards.
	/// </summary>
	static readonly int[][] MosaicRowsPhone = new int[][] { new[]{1}, new[]{1,1} };
	/// <summary>
	/// Tablet-landscape cycle; ApplyMosaicSizes gives its later rows MosaicPxPairs as height.
	/// </summary>
	static readonly int[][] MosaicRowsPairs = new int[][] { new[]{2,1}, new[]{1,1}, new[]{1,2} };
	/// <summary>
	/// Mode ids already seen, loaded once from preferences by SeenModes and shared by all
	/// instances.
	/// </summary>
	static HashSet<int> seenModes;
	/// <summary>
	/// The seen ids are saved under this key as a comma-separated list.
	/// </summary>
	const string SeenModesKey = "PW_SEEN_MODES";
	// Web grid: 4 to 6 columns depending on the width, tiles between the min and max sizes, a compact style
	// on tiles shorter than WebGridShortPx.
	const int WebGridCols = 4, WebGridColsMax = 6;
	/// <summary>
	/// WebGridMinPx is both the minimum tile width before a column is added and the lower clamp of
	/// the tile height; WebGridMaxPx is the upper clamp.
	/// </summary>
	const float WebGridMinWidthPx = 200f, WebGridGapPx = 16f, WebGridMinPx = 200f, WebGridMaxPx = 330f, WebGridShortPx = 250f;
	/// <summary>
	/// Signature of the last sizes written by ApplyWebGrid; ApplyWebTab sets it to null to force
	/// the next pass to write again.
	/// </summary>
	string webGridKey;
	/// <summary>
	/// BuildRootWeb toggles pw-narrow, pw-tight and pw-compact on the column when its width falls
	/// under these.
	/// </summary>
	const float WebNarrowWidth = 1250f, WebDeckBarTightWidth = 900f, WebDeckBarCompactWidth = 760f;
	VisualElement webCol, webBotBanner, webDeckClans, webDeckStats, webTabsHost, webExtra, webGridBody;
	ScrollView webRowScroll, webScroll;
	Label webDeckName;
	Deck webDeck;
	/// <summary>
	/// Key of the selected tab; "all" shows every row card, any other key shows only the cards
	/// added under that bucket key.
	/// </summary>
	string webTab = "all";
	readonly Dictionary<string, Label> webTabBtns = new Dictionary<string, Label>();
	/// <summary>
	/// Bucket key and card pairs in build order, used for tab filtering, sizing, rise staggering
	/// and the tab list itself.
	/// </summary>
	readonly List<KeyValuePair<string, VisualElement>> webRowCards = new List<KeyValuePair<string, VisualElement>>();
	/// <summary>
	/// Thresholds for SqueezeWebDeckBar: the name width at which its cap is lifted, the minimum
	/// name width before the fan is hidden, and the spacer room needed to bring the fan back.
	/// </summary>
	const float WebDeckNameCap = 340f, WebDeckNameMin = 150f, WebDeckFanRoom = 110f;

	// Web: the bar's card fan, persistent so cards are built once and animate on change.
	VisualElement WebDeckFan()
	{
		// The field is reassigned on each call, so FillWebDeckFan and AnimateWebDeckBar always
		// address the fan of the newest bar.
		webDeckFan = NewUI.UITK.E("pw-dk-fan");
		webDeckFan.pickingMode = PickingMode.Ignore;
		// fan center, left, right (back to front)
		foreach (int slot in new[] { 0, 2, 1 })
		{
			// The insertion order of the slots decides which child index each slot has, and so its
			// clan in FillWebDeckFan and its delay in AnimateWebDeckBar.
			VisualElement s = NewUI.UITK.E("pw-dk-fan-c c" + slot);
			s.pickingMode = PickingMode.Ignore;
			// Each slot's only child is its logo, which FillWebDeckFan addresses as s[0].
			VisualElement logo = NewUI.UITK.E("pw-dk-fan-logo");
			logo.pickingMode = PickingMode.Ignore;
			s.Add(logo);
			webDeckFan.Add(s);
		}
		return webDeckFan;
	}

	// Sets the fan cards' clan backgrounds and logos, once more when the cards' data is loaded.
	void FillWebDeckFan(Deck d)
	{
		// Nothing to fill before WebDeckFan has built the fan.
		if (webDeckFan == null) return;
		// A null deck or a deck without characters gives an empty list, so Compose clears every
		// slot's images.
		List<CardInDeck> cards = d != null && d.TemporaryCharacters != null ? d.TemporaryCharacters : new List<CardInDeck>();
		// Collects distinct clans in card order (ClanID 0 or a null Clan is skipped) and hands
		// them to the slots cyclically: with clans A and B over three slots, the slots get A, B,
		// A.
		void Compose()
		{
			List<Clan> clans = new List<Clan>(); var seen = new HashSet<int>();
			foreach (CardInDeck c in cards) if (c.ClanID != 0 && c.Clan != null && seen.Add(c.ClanID)) clans.Add(c.Clan);
			int i = 0;
			foreach (VisualElement s in webDeckFan.Children())
			{
				Clan cl = clans.Count > 0 ? clans[i++ % clans.Count] : null;
				Sprite back = cl != null ? PlayServices.ClanBackground(cl) : null, logo = cl != null ? PlayServices.ClanSprite(cl) : null;
				s.style.backgroundImage = back != null ? new StyleBackground(back) : new StyleBackground(StyleKeyword.None);
				s[0].style.backgroundImage = logo != null ? new StyleBackground(logo) : new StyleBackground(StyleKeyword.None);
			}
		}
		// Runs at once with whatever clan data is already present, so the fan is not blank while
		// cards load.
		Compose();
		// Counts down once per load callback and composes again when the last one arrives; with no
		// cards no callback fires and only the first Compose runs.
		int pending = cards.Count;
		foreach (CardInDeck c in cards) c.LoadCardData(() => { if (--pending == 0) Compose(); });
	}

	// A new deck comes in: fan cards deal (staggered) and flip onto it, the name slides, stats count up.
	void AnimateWebDeckBar(Deck d)
	{
		// A null deck maps to id 0, so going from a deck to no deck still counts as a change.
		long id = d != null ? d.ID : 0;
		// On the first display only the deal runs. If the same id comes in again, the method
		// returns without animating.
		bool first = webDeckShownId == -1, changed = !first && id != webDeckShownId;
		webDeckShownId = id;
		if (!first && !changed) return;
		// Adds "pre" to each slot and removes it at 60, 130 and 200 ms for the three slots, so the
		// cards deal in one after another.
		if (webDeckFan != null)
		{
			int i = 0;
			foreach (VisualElement s in webDeckFan.Children())
			{
				VisualElement slot = s; slot.AddToClassList("pre");
				slot.schedule.Execute(() => slot.RemoveFromClassList("pre")).StartingIn(60 + DeckDealStepMs * i++);
			}
		}
		// A first display ends here; the name swap and the stats count-up are kept for an actual
		// change of deck.
		if (!changed) return;
		webDeckName.AddToClassList("swap");
		webDeckName.schedule.Execute(() => webDeckName.RemoveFromClassList("swap")).StartingIn(170);
		// Scheduled 30 ms later, after RefreshWebDeckBar has added the new stat labels, so CountUp
		// finds them.
		webDeckStats.schedule.Execute(() => CountUp(webDeckStats)).StartingIn(30);
	}

	static void CountUp(VisualElement host)
	{
		// Only labels whose text parses as a positive integer animate; other text stays as it is.
		host.Query<Label>(className: "deck-stat-v").ForEach(l =>
		{
			if (!int.TryParse(l.text, out int to) || to <= 0) return;
			l.experimental.animation.Start(0f, 1f, 480, (e, v) =>
			{
				// Cubic ease-out over 480 ms: at v=0.5 eased is 0.875, so a target of 40 shows 35.
				float eased = 1f - (1f - v) * (1f - v) * (1f - v);
				((Label)e).text = Mathf.RoundToInt(to * eased).ToString();
			});
		});
	}

	// Deck switcher: sheet with the deck grid under the bar, current deck highlighted.
	void ToggleWebDeckPanel() { if (webDeckPanel != null) CloseWebDeckPanel(); else OpenWebDeckPanel(); }

	/// <summary>
	/// Builds the deck switcher sheet under the bar and fills it asynchronously; ToggleWebDeckPanel
	/// calls it only when webDeckPanel is null.
	/// </summary>
	void OpenWebDeckPanel()
	{
		// The sheet is placed from the bar's layout and added to the column, so it needs both.
		if (webCol == null || webDeckBar == null) return;
		// A CLOSE zone under the panel (not on the arrow: it must win, or its own click would reopen).
		webDeckCatcher = NewUI.UITK.E("pw-dkp-catch");
		// Stopping propagation keeps the pointer-down from reaching whatever lies under the catch
		// zone.
		webDeckCatcher.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); CloseWebDeckPanel(); });
		webCol.Add(webDeckCatcher);
		VisualElement panel = NewUI.UITK.E("pw-dkp ur-skin");
		NewUI.UrSkin.Attach(panel);
		webDeckPanel = panel;
		// The panel gets a narrow class whenever its own width drops below 992 px.
		panel.RegisterCallback<GeometryChangedEvent>(e =>
			panel.EnableInClassList("pw-dkp--narrow", e.newRect.width < 992f));
		VisualElement head = NewUI.UITK.E("pw-dkp-head");
		head.Add(NewUI.UITK.L("pw-dkp-t komik", T._("Choose my deck")));
		Label count = NewUI.UITK.L("pw-dkp-n", "");
		head.Add(count);
		head.Add(NewUI.UITK.E("pw-dkp-sp"));
		Label close = NewUI.UITK.L("fas pw-dkp-x", "\uF00D");
		NewUI.UITK.OnClick(close, CloseWebDeckPanel);
		head.Add(close);
		panel.Add(head);
		ScrollView dscroll = new ScrollView(ScrollViewMode.Vertical);
		dscroll.AddToClassList("pw-dkp-scroll");
		dscroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
		dscroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
		NewUI.UITK.EnableDragScroll(dscroll);
		VisualElement grid = NewUI.UITK.E("pw-dkp-grid");
		grid.Add(NewUI.UITK.L("empty-note muted", "…"));
		dscroll.Add(grid);
		panel.Add(dscroll);
		VisualElement foot = NewUI.UITK.E("pw-dkp-foot");
		// Closes the sheet before opening the collection, so it is not left behind.
		foot.Add(NewUI.UITK.Btn("btn sm pw-dkp-manage", T._("Manage my decks") + "  ›", () => { CloseWebDeckPanel(); OnWebDeckEdit(); }));
		panel.Add(foot);
		webCol.Add(panel);
		webDeckBar.AddToClassList("open");
		// First placement; the bar's geometry callback places it again whenever the bar moves or
		// resizes.
		PlaceWebDeckPanel();
		// "pre" is removed 20 ms later so the opening transition starts from the pre state.
		panel.AddToClassList("pre");
		panel.schedule.Execute(() => panel.RemoveFromClassList("pre")).StartingIn(20);
		// The deck list arrives later; comparing webDeckPanel with this panel drops results for a
		// sheet that was closed or replaced meanwhile.
		PlayServices.GetDecks(gameObject, decks =>
		{
			if (webDeckPanel != panel) return;
			grid.Clear();
			int max = PlayServices.MaxDecks;
			// Shows "n / max" when a positive maximum is known, else just n; MaxDecks is 0 when
			// there is no player.
			count.text = max > 0 ? decks.Count + " / " + max : decks.Count.ToString();
			if (decks.Count == 0) { grid.Add(NewUI.UITK.L("empty-note muted", T._("No deck."))); return; }
			for (int i = 0; i < decks.Count; i++)
			{
				VisualElement t = WebDeckTile(decks[i]);
				// Marks the last tile of each row of 4 and of 2: i = 3 and 7 get end4, every odd i
				// gets end2.
				t.EnableInClassList("end4", i % 4 == 3);
				t.EnableInClassList("end2", i % 2 == 1);
				grid.Add(t);
				// Tiles rise 45 ms apart: the third tile waits 90 ms more than the first.
				RiseIn(t, RiseStepMs * i);
			}
		}, () => { if (webDeckPanel == panel) { grid.Clear(); grid.Add(NewUI.UITK.L("empty-note muted", "—")); } });
	}

	/// <summary>
	/// The current deck's tile is highlighted and only closes the sheet; any other tile shows a
	/// picking state and calls SelectDeck, which closes the sheet when done.
	/// </summary>
	VisualElement WebDeckTile(Deck d)
	{
		bool cur = d.IsCurrent;
		VisualElement t = NewUI.UITK.E("pw-dkp-tile ur-skin" + (cur ? " on" : ""));
		NewUI.UrSkin.Attach(t);
		VisualElement top = NewUI.UITK.E("pw-dkp-top");
		VisualElement clans = NewUI.UITK.E("deck-clans pw-dkp-clans");
		top.Add(clans);
		top.Add(NewUI.UITK.E("pw-dkp-sp"));
		if (cur) top.Add(NewUI.UITK.L("pw-dkp-badge komik", T._("Active")));
		t.Add(top);
		// A deck with an empty name shows the default deck label.
		t.Add(NewUI.UITK.L("pw-dkp-name komik", string.IsNullOrEmpty(d.Name) ? T._("My deck") : d.Name));
		t.Add(NewUI.UITK.DeckMeta(d, clans));
		if (cur) NewUI.UITK.OnClick(t, CloseWebDeckPanel);
		else NewUI.UITK.OnClick(t, () =>
		{
			t.AddToClassList("picking");
			PlayServices.SelectDeck(d, CloseWebDeckPanel);
		});
		return t;
	}

	/// <summary>
	/// Puts the sheet 10 px under the bar, aligned to its left edge and width. Before the first
	/// layout the bar's width is NaN and nothing is set; a later geometry change places it.
	/// </summary>
	void PlaceWebDeckPanel()
	{
		if (webDeckPanel == null || webDeckBar == null || webCol == null) return;
		Rect b = webDeckBar.layout;
		if (float.IsNaN(b.width)) return;
		webDeckPanel.style.top = b.yMax + 10;
		webDeckPanel.style.left = b.xMin;
		webDeckPanel.style.width = b.width;
	}

	void CloseWebDeckPanel()
	{
		// Fields are cleared before the fade, so a second call or a late deck callback sees the
		// sheet as closed.
		if (webDeckBar != null) webDeckBar.RemoveFromClassList("open");
		if (webDeckCatcher != null) webDeckCatcher.RemoveFromHierarchy();
		webDeckCatcher = null;
		VisualElement panel = webDeckPanel;
		webDeckPanel = null;
		if (panel == null) return;
		// The fading sheet ignores pointer input and is removed from the hierarchy 180 ms later.
		panel.pickingMode = PickingMode.Ignore;
		panel.AddToClassList("pre");
		panel.schedule.Execute(() => panel.RemoveFromHierarchy()).StartingIn(180);
	}

	// Chip fades/rises in once laid out; staggered with delayMs.
	static void RiseIn(VisualElement e, int delayMs)
	{
		// pw-rise plus pre set the start state; Go removes pre 30 ms plus the delay later.
		e.AddToClassList("pw-rise");
		e.AddToClassList("pre");
		// A detached element waits for AttachToPanelEvent, and the handler unregisters itself, so
		// it starts the rise only once.
		if (e.panel != null) Go(); else
		{
			EventCallback<AttachToPanelEvent> onAttach = null;
			onAttach = a => { e.UnregisterCallback(onAttach); Go(); };
			e.RegisterCallback(onAttach);
		}
		void Go() => e.schedule.Execute(() => e.RemoveFromClassList("pre")).StartingIn(30 + delayMs);
	}

	// Mosaic rise on tab change: the visible cards fade/lift in again (same feel as the mode skeleton).
	void RiseMosaic()
	{
		// Only visible cards advance the index, so the first visible card starts without an extra
		// delay whatever is hidden before it.
		int i = 0;
		foreach (KeyValuePair<string, VisualElement> pc in webRowCards)
			if (pc.Value.style.display != DisplayStyle.None) RiseIn(pc.Value, RiseStepMs * i++);
	}

	// Deck chip pulses once when the result lands.
	static void PopChip(Label chip)
	{
		// pop stays on for 150 ms and is then removed.
		chip.AddToClassList("pop");
		chip.schedule.Execute(() => chip.RemoveFromClassList("pop")).StartingIn(150);
	}

	/// <summary>
	/// One-line pitch per known mode id, null for the rest; WebModeCard shows it in place of the
	/// usual line under the name.
	/// </summary>
	public static string ModePunchline(int id)
	{
		if (id == ModesConfig.RIFT) return T._("Each station of this capricious metro takes you to a different, unpredictable place. 7 v 7, played with the cards in your collection.");
		if (id == ModesConfig.TUTORIAL) return T._("The tutorial, and the guide to every technique in the game!");
		if (id == ModesConfig.TRAINING) return T._("Train, test your decks and your strategies, or complete game missions.");
		if (id == ModesConfig.TOURNEY) return T._("Back-to-back 30-minute tournaments: score as many points as you can. Play fast to chain as many games as possible in the hour.");
		if (id == ModesConfig.EFC) return T._("The competitive mode. Play at least 5 matches a week to enter the ranking, split into 6 zones so you can aim for your level. Zones are recalculated every hour.");
		if (id == ModesConfig.SURVIVOR) return T._("Chain as many wins as you can without a single defeat. The longer your streak, the bigger the rewards after each match.");
		if (id == ModesConfig.FREE_FIGHT) return T._("The free mode, and above all the room to challenge your friends!");
		if (id == ModesConfig.GRINDHOUSE) return T._("The mode to raise your legacy level! To infinity!");
		return null;
	}

	// Room description with the " / " separators (title / tags / rest): the middle parts are comma-separated
	// tags, the last part is returned. With fewer than 3 parts the whole trimmed text is returned, no tags.
	public static string SplitRoomDescription(string description, out List<string> tags)
	{
		// tags is always assigned, even for an empty input.
		tags = new List<string>();
		if (string.IsNullOrEmpty(description)) return "";
		List<string> parts = new List<string>();
		foreach (string p in description.Split(new[] { " / " }, StringSplitOptions.None)) parts.Add(p.Trim());
		// Example: "Title / pvp, ranked / Play now" gives tags pvp and ranked and returns "Play
		// now"; "Title / Rest" has two parts and returns the whole trimmed text. Empty tags
		// between commas are dropped.
		if (parts.Count < 3) return description.Trim();
		for (int i = 1; i < parts.Count - 1; i++)
			foreach (string t in parts[i].Split(',')) { string s = t.Trim(); if (s.Length > 0) tags.Add(s); }
		return parts[parts.Count - 1];
	}

	/// <summary>
	/// Lazy load from the comma-separated preference; entries that do not parse as integers are
	/// skipped.
	/// </summary>
	static HashSet<int> SeenModes()
	{
		if (seenModes != null) return seenModes;
		seenModes = new HashSet<int>();
		string csv = PlayServices.LoadPref<string>(SeenModesKey, "");
		if (!string.IsNullOrEmpty(csv))
			foreach (string s in csv.Split(','))
				if (int.TryParse(s, out int id)) seenModes.Add(id);
		return seenModes;
	}

	/// <summary>
	/// Saves the whole set back only when at least one id was actually new.
	/// </summary>
	static void MarkModesSeen(IEnumerable<int> ids)
	{
		HashSet<int> seen = SeenModes();
		bool changed = false;
		foreach (int id in ids)
			changed |= seen.Add(id);
		if (changed) PlayServices.SavePref(SeenModesKey, string.Join(",", seen));
	}

	/// <summary>
	/// An empty seen set means a first visit, where nothing is flagged new; BuildModesWeb then
	/// marks all shown modes seen.
	/// </summary>
	static bool ModeIsNew(int id) { return SeenModes().Count > 0 && !SeenModes().Contains(id); }

	/// <summary>
	/// The mode is marked seen before launching, so its NEW badge is gone at the next build.
	/// Training goes to WebDirectPlay, the rift opens only after its gates pass, and everything
	/// else goes through LaunchMode.
	/// </summary>
	void WebCardClick(BattleRule br)
	{
		MarkModesSeen(new[] { br.ID });
		if (br.ID == ModesConfig.TRAINING) { WebDirectPlay(br); return; }
		if (br.ID == ModesConfig.RIFT) { if (Rules.PassGates(br)) OnRift(); return; }
		LaunchMode(br);
	}

	// Random clan for a mode card background.
	static Clan RandomClan()
	{
		// Returns null when there are no clans, and ClanBackground then gets null.
		List<Clan> cl = PlayServices.Clans;
		return cl != null && cl.Count > 0 ? cl[UnityEngine.Random.Range(0, cl.Count)] : null;
	}

	// Mosaic card: random clan art, info badge opening the mode bubbles, tagline linking to the players.
	void DecorateMosaicCard(VisualElement card, VisualElement art, VisualElement body, BattleRule br, bool closed)
	{
		// The slot mode keeps its own art; the others get a random clan background over the art,
		// in grayscale when the mode is closed.
		if (br.ID != ModesConfig.SLOT)
		{
			Sprite bg = PlayServices.ClanBackground(RandomClan());
			if (bg != null) art.style.backgroundImage = closed ? new StyleBackground(NewUI.UITK.Grayscale(bg)) : new StyleBackground(bg);
		}
		card.AddToClassList("pw-mosaic-card");
		VisualElement badge = NewUI.UITK.E("pwm-badge");
		Label info = NewUI.UITK.L("fas pwm-i", "\uF129");
		// Discoverable on tab (keyboard/controller), it opens the same bubble as a click
		NewUI.UITK.MakeNavigable(info);
		// Stopping propagation keeps the info click from also firing the card's own click.
		info.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowModeBubbles(info, br); });
		badge.Add(info);
		card.Add(badge);
		// The tagline becomes a link to the room's players only for open modes where
		// WebModeHasPlayers holds, and only if a tagline label exists in the body.
		if (!closed && WebModeHasPlayers(br))
		{
			Label tag = body.Q<Label>(className: "pw-tagline");
			if (tag != null)
			{
				tag.AddToClassList("pwm-tag-link");
				tag.pickingMode = PickingMode.Position;
				tag.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenWebModeSection(br, RoomView.Section.Players); });
			}
		}
	}

	// Web badge bubbles: same system as the mode tooltips (stagger, punchy pop), anchored at the badge.
	void ShowModeBubbles(VisualElement at, BattleRule br)
	{
		// The text comes from the joinable room's description (minus its title and tags, via
		// SplitRoomDescription), else ModeDescription, else ModeSubtitle.
		Room room = JoinableRoom(br);
		List<string> tags;
		string text = room != null && !string.IsNullOrEmpty(room.Description) ? SplitRoomDescription(room.Description, out tags) : ModeDescription(br.ID);
		if (string.IsNullOrEmpty(text)) text = ModeSubtitle(br.ID);
		// One bubble per non-empty line
		var lines = new List<string>();
		// Carriage returns are stripped before splitting, so Windows line ends do not leave stray
		// characters; if no line remains, no bubble opens.
		foreach (string raw in text.Replace("\r", "").Split('\n')) { string l = raw.Trim(); if (l.Length > 0) lines.Add(l); }
		if (lines.Count == 0) return;
		// Bubbles pop in one after another
		VisualElement bubbles = NewUI.UITK.E("pwm-bubbles");
		for (int i = 0; i < lines.Count; i++)
		{
			Label bub = NewUI.UITK.L("pwm-bub", lines[i]);
			bub.style.opacity = 0f;
			bub.style.scale = new StyleScale(new Scale(new Vector3(0.6f, 0.6f, 1f)));
			bubbles.Add(bub);
			// Bubble i starts at 30 + 140·i ms, so with three lines the last one begins at 310 ms;
			// each one animates for 220 ms.
			bub.schedule.Execute(() => bub.experimental.animation.Start(0f, 1f, 220, (e, v) =>
			{
				// Back-out: overshoot above 1, settle by the end
				float scale = v < 0.7f ? Mathf.Lerp(0.6f, 1.08f, v / 0.7f) : Mathf.Lerp(1.08f, 1f, (v - 0.7f) / 0.3f);
				// With the scale above: v=0.35 gives 0.84, v=0.7 peaks at 1.08, v=1 settles at 1.
				e.style.opacity = v;
				e.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
			})).StartingIn(140 * i + 30);
		}
		string rules = ModeRulesPath(br.ID);
		if (rules != null)
			bubbles.Add(NewUI.UITK.Btn("pwm-rules", T._("Rules") + "  ›", () => LinkURL.OpenSitePage(rules, false)));
		NewUI.BdTip.ShowCustom(at, ModeName(br), bubbles);
	}

	/// <summary>
	/// Sizes the visible row cards. With the grid body built it defers to ApplyWebGrid; otherwise
	/// it uses the percent-width mosaic chosen by device tier.
	/// </summary>
	void ApplyMosaicSizes()
	{
		var shown = new List<VisualElement>();
		foreach (KeyValuePair<string, VisualElement> pc in webRowCards)
			if (pc.Value.style.display != DisplayStyle.None) shown.Add(pc.Value);
		if (webGridBody != null) { ApplyWebGrid(shown); return; }
		// Phone tier: compact full-width rows (same pattern, gentler sizes so 9 modes stay on one long scroll)
		bool phone = NewUI.UITK.PhoneLayout || NewUI.DisplayProfile.Current == NewUI.DisplayProfile.Kind.TabletPortrait;
		// Pairs are used only on tablet landscape, so phone and tablet portrait never take this
		// cycle.
		bool pairsLayout = !phone && NewUI.DisplayProfile.Current == NewUI.DisplayProfile.Kind.TabletLandscape;
		int[][] rows = phone ? MosaicRowsPhone : pairsLayout ? MosaicRowsPairs : MosaicRows;
		float gap = phone ? MosaicGapPctPhone : MosaicGapPct;
		int i = 0, row = 0;
		while (i < shown.Count)
		{
			// The pattern cycles with the row index; k is how many cards this row takes, fewer
			// than the pattern on the last row.
			int[] pattern = rows[row % rows.Length];
			int k = Mathf.Min(pattern.Length, shown.Count - i);
			// On a partial last row (2 modes left), cells share the width by their own weight, not the pattern's
			int used = 0;
			// A full row uses the pattern weights and a partial row weighs each card 1. Desktop
			// row 0 with {2,1} and gap 1.2: avail 98.8, widths 65.87% and 32.93%. Two cards left
			// on a {1,1,1} row: 49.4% each.
			for (int j = 0; j < k; j++) used += k == pattern.Length ? pattern[j] : 1;
			float avail = 100f - gap * (k - 1);
			for (int j = 0; j < k; j++)
			{
				VisualElement c = shown[i + j];
				int wpart = k == pattern.Length ? pattern[j] : 1;
				c.style.width = Length.Percent(avail * wpart / used);
				// Row height: on phone, 200 px for a lone card, else 210 px (phone) or 260 px
				// (tablet portrait); elsewhere 300 px for row 0, then 280 px in pairs or 250 px.
				float sizePx = NewUI.UITK.PhoneLayout? MosaicPxPhone : MosaicPxPhoneTablet;
				c.style.height = phone ? (k == 1 ? MosaicTallPxPhone : sizePx) : (row == 0 ? MosaicTallPx : pairsLayout ? MosaicPxPairs : MosaicPx);
				// Only the last card of a row has no right gap, so the row adds up to 100%.
				c.style.marginRight = j < k - 1 ? Length.Percent(gap) : 0;
				// App layout: card halves stack as soon as they get narrow (>= 2 per row only)
				c.EnableInClassList("pwm-half", phone && k > 1);
			}
			i += k; row++;
		}
	}

	// Width-driven columns: from 4 up to 6 while each tile stays >= WebGridMinPx wide, stopping as soon as the
	// rows fit the viewport height; the tile height is then clamped between the min and max sizes.
	void ApplyWebGrid(List<VisualElement> shown)
	{
		// Needs both the scroll and the modes box to measure the available height.
		if (webScroll == null || modesBox == null) return;
		float W = webGridBody.layout.width;
		// Viewport height (the scroll's content height includes the rail, which is being sized: no feedback)
		float avail = webScroll.contentViewport.layout.height;
		// Returns until the body and viewport have real sizes; NaN or zero means layout is not
		// done yet.
		if (float.IsNaN(W) || W <= 0 || float.IsNaN(avail) || avail <= 0) return;
		// The extra rail's cards take a column when present
		List<VisualElement> extras = webExtra != null
			? webExtra.Query<VisualElement>(className: "pw-card").ToList() : new List<VisualElement>();
		// When the rail has cards, one column is kept for it, so the tiles get one column fewer.
		bool hasExtras = extras.Count > 0;
		float gap = WebGridGapPx;
		// Height left for tiles: the viewport height minus the modes box's offset inside the
		// scroll content minus the column's bottom padding.
		float availMain = avail - modesBox.ChangeCoordinatesTo(webScroll.contentContainer, Vector2.zero).y - webCol.resolvedStyle.paddingBottom;
		int cols = 0, rows = 1;
		float cardW = 0, cardH = 0;
		// Tries 4, 5 and 6 columns. Example W=1000: 4 columns give floor((1000−48)/4)=238; 5 give
		// 187, under 200, so it stays at 4.
		for (int tcols = WebGridCols; tcols <= 6; tcols++)
		{
			float tileW = Mathf.Floor((W - gap * (tcols - 1)) / tcols);
			if (tcols > WebGridCols && tileW < WebGridMinPx) break;
			// The rail takes one column
			int cap = hasExtras ? tcols - 1 : tcols;
			// Example: 9 visible cards with cap 4 give 3 rows; with availMain 700, cardH is
			// floor((700−32)/3)=222 ≥ 200 and the search stops.
			int trows = Mathf.Max(1, Mathf.CeilToInt((float)shown.Count / cap));
			cols = cap; rows = trows; cardW = tileW;
			cardH = Mathf.Floor((availMain - gap * (trows - 1)) / trows);
			if (cardH >= WebGridMinPx) break;
		}
		// Taller viewports still cap tiles at 330 px, and short ones keep at least 200 px, so the
		// page may scroll.
		cardH = Mathf.Clamp(cardH, WebGridMinPx, WebGridMaxPx);
		// Update on layout change only
		string key = cardW + "|" + cardH + "|" + shown.Count + "|" + hasExtras + "|" + modesBox.layout.y;
		if (key == webGridKey) return;
		webGridKey = key;
		for (int i = 0; i < shown.Count; i++)
		{
			VisualElement c = shown[i];
			c.style.width = cardW;
			c.style.height = cardH;
			// cols here excludes the rail. With 4 columns, 9 cards and 3 rows, cards 3 and 7 lose
			// the right gap and only card 8 loses the bottom gap.
			c.style.marginRight = i % cols < cols - 1 ? gap : 0f;
			c.style.marginBottom = i < (rows - 1) * cols ? gap : 0f;
			c.EnableInClassList("pwm-half", false);
			// Short cards get a compact style
			c.EnableInClassList("pwm-short", cardH < WebGridShortPx);
		}
		if (webExtra == null) return;
		// The rail takes the same width as a tile and sits one gap to the right of the grid.
		webExtra.style.width = cardW;
		webExtra.style.marginLeft = gap;
		// Header column: same height as the tabs row, the L2 header right above the modes card
		VisualElement vis = webExtra.Q(className: "pw-extra-h");
		// The rail header gets the height of everything above the modes box, so the rail's cards
		// line up with the first tile row.
		if (vis != null) vis.style.height = modesBox.layout.y;
		foreach (VisualElement bg in extras)
		{
			bg.style.width = cardW;
			bg.style.height = cardH;
			bg.style.marginRight = 0f;
			bg.style.marginBottom = gap;
		}
		// Refresh the edge fades once laid out
		webCol.schedule.Execute(() => NewUI.ScrollEdgeFade.Refresh(webScroll));
	}

	// Blocks the scroll edge fade follows
	IEnumerable<VisualElement> WebFadeBlocks()
	{
		// Edge fades go on the column's children except the grid body, then on the visible row
		// cards, the tabs, the rail cards and the rail header.
		foreach (VisualElement child in webCol.Children())
			// In web-grid mode the modes column is a flex row: fades go on its cards, not on the row itself
			if (child != webGridBody) yield return child;
		foreach (KeyValuePair<string, VisualElement> c in webRowCards)
			if (c.Value.style.display != DisplayStyle.None) yield return c.Value;
		VisualElement tabs = webTabsHost;
		if (tabs != null) yield return tabs;
		if (webExtra != null)
			foreach (VisualElement g in webExtra.Query<VisualElement>(className: "pw-card").ToList())
				yield return g;
		VisualElement vis = webExtra?.Q(className: "pw-extra-h");
		if (vis != null) yield return vis;
	}

	// Web layout used on every platform
	static bool UseWebLayout { get { return true; } }

	// Whether the screen has no home page behind it (wide grid layout with the extra rail)
	static bool WebHasNoHome { get { return false; } }

	/// <summary>
	/// Web layout: a scroll holding one column with the deck bar, the tabs and the modes box. The
	/// side rail and grid body are built only when WebHasNoHome holds; otherwise webGridBody stays
	/// null and ApplyMosaicSizes uses the mosaic.
	/// </summary>
	void BuildRootWeb()
	{
		root = document.rootVisualElement; root.Clear();
		// Added only if missing, because BuildRoot may run again on the same root.
		if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
		UR.Bootstrap.PlatformStyles.Add(root);
		root.AddToClassList("root");
		NewUI.UITK.ApplyScreenRoot(root);
		ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
		scroll.AddToClassList("screen-scroll");
		NewUI.UITK.ClearDock(scroll);
		scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
		scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
		NewUI.UITK.EnableDragScroll(scroll);
		Composition.FrameScroll(root, scroll);

		VisualElement content = scroll.contentContainer;
		content.AddToClassList("screen-content");
		content.AddToClassList("pw-content");

		// Own column, wider than the app on web
		webCol = NewUI.UITK.E("pw-col");
		if (NewUI.UITK.PhoneLayout) webCol.AddToClassList("pw-phone");
		// Three widths toggle three classes on the column; they are independent, so a very narrow
		// column has all three.
		webCol.RegisterCallback<GeometryChangedEvent>(e =>
			{
				webCol.EnableInClassList("pw-narrow", e.newRect.width < WebNarrowWidth);
				// Deck bar compacts as the width goes
				webCol.EnableInClassList("pw-tight", e.newRect.width < WebDeckBarTightWidth);
				webCol.EnableInClassList("pw-compact", e.newRect.width < WebDeckBarCompactWidth);
			});
		// Deck bar up top
		webCol.Add(WebDeckBar());
		// WebHasNoHome returns false, so this build takes the else branch with tabs and a plain
		// mosaic box.
		if (WebHasNoHome)
		{
			// No home page: grid body with the tabs and modes, extra rail on the side
			webCol.AddToClassList("pw-web");
			webGridBody = NewUI.UITK.E("pw-web-body");
			VisualElement main = NewUI.UITK.E("pw-web-main");
			main.Add(WebTabs());
			modesBox = NewUI.UITK.E("pw-mosaic pw-grid");
			main.Add(modesBox);
			webGridBody.Add(main);
			webExtra = NewUI.UITK.E("pw-extra pw-extra--side"); // extra rail when slot is on
			webGridBody.Add(webExtra);
			webCol.Add(webGridBody);
			// Edge fades on the page blocks
			webScroll = scroll;
			NewUI.ScrollEdgeFade.Attach(scroll, WebFadeBlocks);
			// In grid mode, both root and body geometry changes resize the tiles; ApplyWebGrid's
			// key keeps repeated passes from rewriting styles.
			root.RegisterCallback<GeometryChangedEvent>(_ => ApplyMosaicSizes());
			webGridBody.RegisterCallback<GeometryChangedEvent>(_ => ApplyMosaicSizes());
		}
		else
		{
			// Tabs (same logic as the mode filters), one label per tab to style freely instead of one box
			webCol.Add(WebTabs());
			modesBox = NewUI.UITK.E("pw-mosaic");
			webCol.Add(modesBox);
		}
		// Created hidden; DisplayRooms hides it again once the rooms are in.
		loader = NewUI.UITK.L("empty-note muted", "…");
		loader.style.display = DisplayStyle.None;
		webCol.Add(loader);

		content.Add(webCol);
		root.Add(scroll);
		// Runs last, after WebDeckBar has created the name, clans and stats elements that the deck
		// callback writes into.
		RefreshWebDeckBar();
	}

	// Modes shown as encarts on the modes strip, Coliseum first.
	static readonly int[] StripModeIds = { ModesConfig.COLISEUM, ModesConfig.TEAM_DRAFT };

	/// <summary>
	/// Keeps the strip modes in their fixed order, dropping any that have no battle rule, are not
	/// visible, or have a closed reason.
	/// </summary>
	public static List<BattleRule> ActiveStripModes()
	{
		var list = new List<BattleRule>();
		foreach (int id in StripModeIds)
		{
			BattleRule br = PlayServices.BattleRule(id);
			if (br != null && ModeVisible(id) && ModeClosedReason(br) == null) list.Add(br);
		}
		return list;
	}

	/// <summary>
	/// Public entry to the encart builder for callers outside this view.
	/// </summary>
	public VisualElement StripModeEncart(BattleRule br) { return WebModeEncart(br); }

	// Mode encart: 2.35:1 background with the logo floating over it; clicks launch the mode like a card.
	VisualElement WebModeEncart(BattleRule br)
	{
		// Locked and closed states set the card classes; a closed mode's background and logo turn
		// grayscale.
		bool locked = IsLocked(br);
		string closed = ModeClosedReason(br);
		VisualElement card = NewUI.UITK.E("ev-card pw-ev-mode" + (locked ? " locked" : "") + (closed != null ? " mode-closed" : ""));
		VisualElement bg = NewUI.UITK.E("ev-banner");
		bg.pickingMode = PickingMode.Ignore;
		VisualElement bgDim = NewUI.UITK.E("nf-dim");
		bgDim.pickingMode = PickingMode.Ignore;
		bg.Add(bgDim);
		Sprite img = PlayServices.BattleRuleBackground(br.ID);
		// The background crops on a high-center axis (design 'band'), like the event encart
		if (img != null) { bg.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(img)) : new StyleBackground(img); bg.AddToClassList("on"); }
		card.Add(bg);
		Sprite logo = PlayServices.BattleRuleLogo(br.ID);
		if (logo != null)
		{
			VisualElement l = NewUI.UITK.E("pw-ev-logo");
			l.pickingMode = PickingMode.Ignore;
			l.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(logo)) : new StyleBackground(logo);
			card.Add(l);
		}
		VisualElement title = NewUI.UITK.E("pw-ev-head");
		card.Add(NewUI.UITK.L("ev-badge", T._("EVENT")));
		title.Add(NewUI.UITK.L("evt", ModeName(br)));
		if (ModeRulesPath(br.ID) != null) title.Add(ModeRulesBtn(br.ID, "fa pw-ev-info"));
		card.Add(title);
		// Gate/level label
		if (locked) card.Add(NewUI.UITK.L("ev-s pw-ev-lock", ModeLockLabel(br)));
		VisualElement foot = NewUI.UITK.E("ev-foot");
		if (closed != null) foot.Add(ModeClosedTag(br, closed));
		else foot.Add(NewUI.UITK.L("ev-cta", T._("Play") + " ›"));
		card.Add(foot);
		// Registers under the same "play-mode-" key format as the mosaic cards, so spotlight
		// lookups use one naming scheme.
		NewUI.SpotlightTargets.Register("play-mode-" + br.ID, card);
		// 'Coming soon' encarts stay pickingMode.Position (hover/tooltip for the close reason)
		if (ModeEnterable(br, closed)) NewUI.UITK.OnClick(card, () => LaunchMode(br));
		return card;
	}

	// Squeezes the deck bar as the width goes: the name's max width shrinks first, the fan goes out when the
	// name would drop under its minimum; with room back, the fan returns, then the name cap grows until removed.
	void SqueezeWebDeckBar(VisualElement bar, float width)
	{
		// Reads the name label's width, so it returns until the name has been laid out.
		Label name = bar.Q<Label>(className: "pw-dk-name");
		if (name == null || float.IsNaN(name.layout.width)) return;
		// Rightmost edge of the visible children
		float usedRight = 0;
		// Measures the right edge of the displayed children including their right margins.
		foreach (VisualElement c in bar.Children()) if (c.resolvedStyle.display != DisplayStyle.None)
			usedRight = Mathf.Max(usedRight, c.layout.xMax + c.resolvedStyle.marginRight);
		// Positive when the content overruns the bar's inner width: width 800, right padding 16
		// and usedRight 830 give 46.
		float shortfall = usedRight - (width - bar.resolvedStyle.paddingRight);
		VisualElement spacer = bar.Q(className: "pw-dk-spacer");
		float wr = spacer != null && !float.IsNaN(spacer.layout.width) ? spacer.layout.width : 0;
		VisualElement fan = bar.Q(className: "pw-dk-fan");
		bool fanOn = fan != null && fan.resolvedStyle.display != DisplayStyle.None;
		if (shortfall > 0.5f)
		{
			// If the fan is shown and trimming the name would leave it under 150 px, the fan is
			// hidden instead; the next geometry pass measures again.
			if (fanOn && name.layout.width - shortfall < WebDeckNameMin) { bar.AddToClassList("pw-dk-nofan"); return; }
			// Otherwise the name is capped to its width minus the overrun minus 2, never below 60:
			// a 300 px name with a 46 px overrun gets 252.
			name.style.maxWidth = Mathf.Max(60, name.layout.width - shortfall - 2);
		}
		else
		{
			// First the fan goes back (it is the softest cut), then the name caps bring room back
			if (bar.ClassListContains("pw-dk-nofan") && name.style.maxWidth.keyword != StyleKeyword.Undefined && wr > WebDeckFanRoom) { bar.RemoveFromClassList("pw-dk-nofan"); return; }
			// With the spacer wider than 4 px, the cap is raised by the spacer width minus 2, and
			// is removed once it would reach 340.
			if (name.style.maxWidth.keyword == StyleKeyword.Undefined && wr > 4)
			{
				float want = name.style.maxWidth.value.value + wr - 2;
				if (want >= WebDeckNameCap) name.style.maxWidth = StyleKeyword.Null;
				else name.style.maxWidth = want;
			}
		}
	}

	/// <summary>
	/// Builds the deck bar and resets the panel, catcher and shown id, so the first
	/// AnimateWebDeckBar on the new bar counts as a first display.
	/// </summary>
	VisualElement WebDeckBar()
	{
		VisualElement bar = NewUI.UITK.E("pw-deckbar ur-skin");
		NewUI.UrSkin.Attach(bar);
		webDeckBar = bar; webDeckPanel = webDeckCatcher = null; webDeckShownId = -1;
		bar.RegisterCallback<GeometryChangedEvent>(_ => PlaceWebDeckPanel());
		// A second geometry handler re-squeezes the bar with its new width, next to the one that
		// places the open sheet.
		bar.RegisterCallback<GeometryChangedEvent>(e => SqueezeWebDeckBar(bar, e.newRect.width));
		bar.Add(WebDeckFan());
		// Deck picker and edit button, built first so both phone and desktop can place them
		VisualElement pick = NewUI.UITK.E("pw-dk-pick");
		pick.Add(NewUI.UITK.L("pw-dk-t komik", T._("My deck")));
		VisualElement nameRow = NewUI.UITK.E("pw-dk-name-row");
		webDeckName = new Label("…"); webDeckName.AddToClassList("pw-dk-name"); webDeckName.AddToClassList("komik");
		nameRow.Add(webDeckName);
		nameRow.Add(NewUI.UITK.L("fas pw-dk-chev", "\uF078"));
		pick.Add(nameRow);
		pick.tooltip = T._("Change deck");
		NewUI.UITK.MakeNavigable(pick);
		NewUI.UITK.OnClick(pick, ToggleWebDeckPanel);
		Label edit = NewUI.UITK.Btn("btn sm primary pw-dk-edit komik", T._("Edit"), OnWebDeckEdit);
		// The phone build returns here with two rows and no spacer, so only the desktop build
		// re-squeezes on spacer changes.
		if (NewUI.UITK.PhoneLayout)
		{
			// Phone: two lines. Top row (fan | pick, edit), pills underneath.
			VisualElement top = NewUI.UITK.E("pw-dk-top");
			top.Add(pick);
			top.Add(edit);
			bar.Add(top);
			webDeckClans = NewUI.UITK.E("deck-clans pw-dk-clans");
			bar.Add(webDeckClans);
			webDeckStats = NewUI.UITK.E("pw-dk-stats");
			bar.Add(webDeckStats);
			return bar;
		}
		bar.Add(pick);
		// Clans sit right after the selector, with their own separator
		bar.Add(NewUI.UITK.E("pw-dk-sep pw-dk-clans-sep"));
		webDeckClans = NewUI.UITK.E("deck-clans pw-dk-clans");
		bar.Add(webDeckClans);
		bar.Add(NewUI.UITK.E("pw-dk-sep"));
		webDeckStats = NewUI.UITK.E("pw-dk-stats");
		bar.Add(webDeckStats);
		// The spacer absorbs free width; its own geometry callback lets the squeeze give width
		// back when the bar grows.
		VisualElement spacer = NewUI.UITK.E("pw-dk-spacer");
		bar.Add(spacer);
		// Re-squeeze when the spacer resizes, so the name gets room back
		spacer.RegisterCallback<GeometryChangedEvent>(_ => SqueezeWebDeckBar(bar, bar.layout.width));
		bar.Add(edit);
		return bar;
	}

	// Deck editing: closes the room sheet and opens the collection.
	void OnWebDeckEdit()
	{
		// Hides the room sheet first so the collection does not open under it.
		RoomView.HideIfOpen();
		PlayServices.OpenCollection();
	}

	// Bar refresh: current deck, else the first one.
	void RefreshWebDeckBar()
	{
		// The deck list comes back later; a null webDeckName means the bar has not been built, and
		// the callback does nothing.
		PlayServices.GetDecks(gameObject, decks =>
		{
			if (webDeckName == null) return;
			// Shows the current deck, or the first deck when none is current; an empty list gives
			// null and the "No deck." text.
			webDeck = decks.Find(d => d.IsCurrent) ?? (decks.Count > 0 ? decks[0] : null);
			// Clans and stats are cleared before refilling, so repeated refreshes do not stack
			// them.
			webDeckClans.Clear(); webDeckStats.Clear();
			FillWebDeckFan(webDeck);
			if (webDeck == null) { webDeckName.text = T._("No deck."); AnimateWebDeckBar(null); return; }
			webDeckName.text = webDeck.Name;
			webDeckStats.Add(NewUI.UITK.DeckMeta(webDeck, webDeckClans));
			AnimateWebDeckBar(webDeck);
		}, () => { if (webDeckName != null) webDeckName.text = "—"; });
	}

	/// <summary>
	/// Creates the tab host and fills it at once; before any cards are built only the All tab and
	/// the rankings control appear.
	/// </summary>
	VisualElement WebTabs()
	{
		webTabsHost = NewUI.UITK.E("pw-tabs");
		RefreshWebTabs();
		return webTabsHost;
	}

	// Rebuilt whenever the mode set changes
	void RefreshWebTabs()
	{
		// Clears both the host and the button map, since WebTab registers each new label again.
		if (webTabsHost == null) return;
		webTabsHost.Clear();
		webTabBtns.Clear();
		webTabsHost.Add(WebTab("all", T._("All")));
		AddWebTabIfAny("fav", T._("Favourites"));
		AddWebTabIfAny("solo", T._("Solo"));
		AddWebTabIfAny("pvp", T._("Multiplayer"));
		AddWebTabIfAny("events", T._("Events"));
		AddWebTabIfAny("other", T._("Others"));
		// Spacer pushes the rankings button to the right
		VisualElement sp = NewUI.UITK.E("pw-tabs-sp");
		sp.pickingMode = PickingMode.Ignore;
		webTabsHost.Add(sp);
		// The platform composition decides between the trophy button and a plain rankings tab.
		if (Composition.AlertsAsIcons) webTabsHost.Add(WebRanksButton());
		else { Label ranks = NewUI.UITK.Btn("pw-tab pwm-ranks", T._("Rankings"), () => PlayServices.ShowRankings()); webTabsHost.Add(ranks); }
	}

	// Web rankings button: gold trophy + moving gleam (shine first, then tilt)
	VisualElement WebRanksButton()
	{
		// Uses the trophy sprite when it loads, otherwise a font icon label inside the cup.
		VisualElement ranks = NewUI.UITK.E("pwm-ranks-btn");
		VisualElement cup = NewUI.UITK.E("pwm-cup");
		cup.pickingMode = PickingMode.Ignore;
		Sprite trophy = Resources.Load<Sprite>("UITK/RankingsTrophy");
		if (trophy != null) cup.style.backgroundImage = new StyleBackground(trophy);
		else cup.Add(NewUI.UITK.L("fas pwm-cup-fa", "\uF091"));
		VisualElement gleam = NewUI.UITK.E("pwm-cup-gleam");
		gleam.pickingMode = PickingMode.Ignore;
		gleam.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientH("#FFFFFF00,#FFFFFFB0,#FFFFFF00"));
		cup.Add(gleam);
		ranks.Add(cup);
		Label l = NewUI.UITK.L("komik pwm-ranks-t", T._("Rankings"));
		l.pickingMode = PickingMode.Ignore;
		ranks.Add(l);
		NewUI.UITK.ApplyGoldRelief(ranks);
		NewUI.UITK.MakeNavigable(ranks);
		NewUI.UITK.OnClick(ranks, () => PlayServices.ShowRankings());
		// tilt is toggled every 1100 ms, so the cup alternates tilted and straight.
		cup.schedule.Execute(() => cup.ToggleInClassList("tilt")).Every(1100);
		// Every 3200 ms the gleam gets pass for 700 ms, one sweep per cycle.
		gleam.schedule.Execute(() =>
		{
			gleam.AddToClassList("pass");
			gleam.schedule.Execute(() => gleam.RemoveFromClassList("pass")).StartingIn(700);
		}).Every(3200);
		return ranks;
	}

	/// <summary>
	/// A bucket gets a tab only if at least one row card was added under its key.
	/// </summary>
	void AddWebTabIfAny(string key, string label)
	{
		if (webRowCards.Exists(s => s.Key == key))
			webTabsHost.Add(WebTab(key, label));
	}

	/// <summary>
	/// Registered in webTabBtns so SelectWebTab can move the "on" class; it starts on when it
	/// matches the current tab.
	/// </summary>
	Label WebTab(string key, string label)
	{
		Label b = NewUI.UITK.Btn("pw-tab", label, () => SelectWebTab(key));
		if (key == webTab) b.AddToClassList("on");
		webTabBtns[key] = b;
		return b;
	}

	/// <summary>
	/// Stores the key, moves the highlight, then re-filters and re-sizes the cards.
	/// </summary>
	void SelectWebTab(string key)
	{
		webTab = key;
		foreach (KeyValuePair<string, Label> b in webTabBtns) b.Value.EnableInClassList("on", b.Key == key);
		ApplyWebTab();
	}

	/// <summary>
	/// Clearing the grid key forces ApplyWebGrid to write styles even when the measured sizes match
	/// the last pass.
	/// </summary>
	void ApplyWebTab()
	{
		webGridKey = null;
		foreach (KeyValuePair<string, VisualElement> p in webRowCards)
			p.Value.style.display = webTab == "all" || webTab == p.Key ? DisplayStyle.Flex : DisplayStyle.None;
		if (webRowScroll != null) webRowScroll.scrollOffset = Vector2.zero;
		ApplyMosaicSizes();
		RiseMosaic();
	}

	/// <summary>
	/// Web build: clears the registries and the box, adds row cards per bucket, builds the rail,
	/// rebuilds the tabs (which depend on the cards), then reapplies the selected tab.
	/// </summary>
	void BuildModesWeb()
	{
		modesBox.Clear();
		deckFormatCompat.Clear(); deckFormatChips.Clear(); deckFormatWebChips.Clear(); modeCards.Clear(); webRowCards.Clear();
		PlayModeBuckets b = Rules.CollectModes();
		Rules.ExtractFavourites(b);
		List<BattleRule> favs = b.Favs, pve = b.Pve, pvp = b.Pvp, events = b.Events, other = b.Other;
		AddWebRowCards("fav", favs);
		AddWebRowCards("solo", pve);
		AddWebRowCards("pvp", pvp);
		AddWebRowCards("events", events);
		AddWebRowCards("other", other);
		BuildWebExtra();
		RefreshWebTabs();
		// If the previous tab's bucket is now empty, the view falls back to All.
		if (!webRowCards.Exists(s => s.Key == webTab)) webTab = "all";
		SelectWebTab(webTab);
		// Badge = card unseen since last visit (first ever visit: nothing flagged, it would mean everything)
		if (SeenModes().Count == 0)
		{
			// On a first visit, the ids of the built row cards are found by matching card
			// references in modeCards and all marked seen. The rail card is not a row card, so it
			// is not marked.
			var firstIds = new List<int>();
			foreach (KeyValuePair<string, VisualElement> p in webRowCards)
				foreach (KeyValuePair<long, VisualElement> m in modeCards)
					if (m.Value == p.Value) firstIds.Add((int)m.Key);
			MarkModesSeen(firstIds);
		}
		// Starts the breaking-point render after the cards exist, since it looks up the free-fight
		// card.
		LoadPlayAI();
	}

	/// <summary>
	/// Adds the bucket's cards under its key in the given order; a closed mode that cannot be
	/// entered gets no card.
	/// </summary>
	void AddWebRowCards(string key, List<BattleRule> modes)
	{
		foreach (BattleRule br in modes)
		{
			string closed = ModeClosedReason(br);
			// 'Not publicly available now' modes stay hidden until they are usable again
			if (closed != null && !ModeEnterable(br, closed)) continue;
			VisualElement c = WebModeCard(br);
			c.AddToClassList("pw-row-card");
			modesBox.Add(c);
			webRowCards.Add(new KeyValuePair<string, VisualElement>(key, c));
		}
	}

	// Extra rail: the slot mode in its own column on the right of the grid (not a grid tile).
	void BuildWebExtra()
	{
		// The rail is hidden by default and shown only when WebHasNoHome holds, the slot machine
		// is on and the slot mode is visible.
		if (webExtra == null) return;
		webExtra.Clear();
		webExtra.style.display = DisplayStyle.None;
		if (!WebHasNoHome || !PlayServices.SlotMachineOn || !ModeVisible(ModesConfig.SLOT)) return;
		VisualElement head = NewUI.UITK.E("sec-h sec-h--site pw-extra-h");
		head.Add(NewUI.UITK.L("h2", T._("Extra")));
		webExtra.Add(head);
		VisualElement row = NewUI.UITK.E("pw-mosaic pw-extra-row");
		// The slot card is built from a new BattleRule with the slot id, not from the loaded
		// rules.
		VisualElement c = WebModeCard(new BattleRule(ModesConfig.SLOT));
		c.AddToClassList("pw-row-card");
		row.Add(c);
		webExtra.Add(row);
		webExtra.style.display = DisplayStyle.Flex;
	}

	/// <summary>
	/// Builds a web mode card: art, logo or name, tagline, tags, deck chip, foot with a closed tag
	/// or a play pill, badges and click handling. The card is registered in modeCards and the
	/// spotlight targets.
	/// </summary>
	VisualElement WebModeCard(BattleRule br)
	{
		bool locked = IsLocked(br);
		string closed = ModeClosedReason(br);
		// Locked and closed add classes; closed also turns the art and logo grayscale.
		VisualElement card = NewUI.UITK.E("pw-card" + (locked ? " locked" : "") + (closed != null ? " mode-closed" : ""));

		VisualElement art = NewUI.UITK.E("pw-art");
		art.pickingMode = PickingMode.Ignore;
		Sprite img = PlayServices.BattleRuleBackground(br.ID);
		if (img != null) art.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(img)) : new StyleBackground(img);
		card.Add(art);
		VisualElement fade = NewUI.UITK.E("pw-ov");
		fade.pickingMode = PickingMode.Ignore;
		// A horizontal gradient overlay over the art, behind the logo and body.
		fade.style.backgroundImage = new StyleBackground(NewUI.UITK.GradientH("#171A21FF,#171A2100"));
		card.Add(fade);
		Sprite logo = PlayServices.BattleRuleLogo(br.ID);
		if (logo != null)
		{
			VisualElement l = NewUI.UITK.E("pw-logo");
			l.pickingMode = PickingMode.Ignore;
			// Closed mode: the whole card art goes grayscale, logo included
			l.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(logo)) : new StyleBackground(logo);
			card.Add(l);
		}

		VisualElement body = NewUI.UITK.E("pw-body");
		body.pickingMode = PickingMode.Ignore;
		// With a logo the name is left out and the card is marked logo-only.
		if (logo == null) body.Add(NewUI.UITK.L("pw-name komik", ModeName(br)));
		else card.AddToClassList("pw-logo-only");
		// Line under the name: the mode's own subtitle first, otherwise its short description.
		string tagline = ModeSubtitle(br.ID);
		// The subtitle comes first; the short description is used only when the subtitle is empty.
		if (string.IsNullOrEmpty(tagline)) tagline = ModeDescriptionShort(br.ID);
		bool hasRules = ModeRulesPath(br.ID) != null;
		// Punchline mode: a one-liner replaces the line under the name; otherwise the rules button carries the info.
		string punch = ModePunchline(br.ID);
		// A punchline replaces the line. Without a punchline, a mode with rules shows an empty
		// line and lets the rules button carry the info.
		if (!string.IsNullOrEmpty(punch)) tagline = punch;
		else if (hasRules) tagline = "";
		// Tourney: timer at the start of the line, refreshed every second.
		if (br.ID == ModesConfig.TOURNEY) { Label line = NewUI.UITK.L("pw-tagline", tagline);
				// The tagline is captured once; each 1 s refresh puts the timer before it, e.g.
				// "Ends in 12:30 · <tagline>", or shows either part alone when the other is empty.
				string baseSub = tagline;
				// 'Next tourney in...' / 'Ends in...' ahead of the tagline
				System.Action refresh = () => { string tt = TourneyTimerText(); line.text = string.IsNullOrEmpty(tt) ? baseSub : string.IsNullOrEmpty(baseSub) ? tt : tt + " · " + baseSub; };
				refresh();
				line.schedule.Execute(() => refresh()).Every(1000);
			if (hasRules)
			{
				VisualElement row = NewUI.UITK.E("pw-tagrow");
				row.Add(line);
				row.Add(ModeRulesBtn(br.ID, "fa pw-info"));
				body.Add(row);
			}
			else body.Add(line);
		}
		else if (!string.IsNullOrEmpty(tagline)) body.Add(NewUI.UITK.L("pw-tagline", tagline));
		// The tourney already placed its rules button in its row, so only the other modes add one
		// here.
		if (hasRules && br.ID != ModesConfig.TOURNEY) body.Add(ModeRulesBtn(br.ID, "fa pw-info"));
		// Room tags, fading at their right cut (same as the browse cards)
		Room jr = JoinableRoom(br);
		// Tags come from the middle parts of the joinable room's description and are shown
		// uppercase.
		if (jr != null)
		{
			List<string> live; SplitRoomDescription(jr.Description, out live);
			if (live.Count > 0)
			{
				VisualElement tags = NewUI.UITK.E("pwm-tags");
				foreach (string lt in live) tags.Add(NewUI.UITK.L("pwm-tag", lt.ToUpperInvariant()));
				NewUI.UITK.FadeCutRow(tags);
				body.Add(tags);
			}
		}
		card.Add(body);
		// Runs after the body is filled, so DecorateMosaicCard can find the tagline label to turn
		// into a link.
		DecorateMosaicCard(card, art, body, br, closed != null);

		// Bottom: lock label or deck chip, then the closed tag or the play pill on the right
		VisualElement foot = NewUI.UITK.E("pw-foot");
		if (locked)
			foot.Add(NewUI.UITK.L("pw-lock", ModeLockLabel(br)));
		else
		{
			// The compat chip floats over the art on desktop, sits in the foot on phone
			Label bigChip = WebModeDeckChip(br, closed != null);
			// On desktop the compatibility chip floats over the card and flags it; on phone it
			// goes into the foot.
			if (bigChip != null && !NewUI.UITK.PhoneLayout) { bigChip.AddToClassList("pwm-compat"); card.AddToClassList("pwm-has-compat"); card.Add(bigChip); }
			else if (bigChip != null) foot.Add(bigChip);
		}
		VisualElement footSpacer = NewUI.UITK.E("pw-foot-spacer");
		footSpacer.pickingMode = PickingMode.Ignore;
		foot.Add(footSpacer);
		// A closed tag takes the pill's place; the play pill shows only for open, unlocked modes
		// where WebModeDirectPlay holds.
		if (closed != null)
			foot.Add(ModeClosedTag(br, closed));
		else if (!locked && WebModeDirectPlay(br))
		{
			// The pill's click stops propagation, so it starts direct play without also firing the
			// card's click.
			VisualElement play = NewUI.UITK.E("pw-play");
			play.Add(NewUI.UITK.ImgIcon("vs-ic pw-play-vs", Resources.Load<Sprite>("UITK/Icon-Play")));
			play.Add(NewUI.UITK.L("komik pw-play-t", T._("Play")));
			NewUI.UITK.ApplyGoldRelief(play);
			NewUI.UITK.MakeNavigable(play);
			play.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); WebDirectPlay(br); });
			foot.Add(play); // Play pill: stopped propagation above, card click stays the card itself
		}
		card.Add(foot);
		// The slot mode has no favourite pin.
		if (br.ID != ModesConfig.SLOT) card.Add(ModePinBtn(br));

		// The notification dot is shown only for the mode that ModeHasNotif accepts.
		if (ModeHasNotif(br.ID)) { VisualElement dot = NewUI.UITK.E("mode-dot pw-dot"); dot.pickingMode = PickingMode.Ignore; card.Add(dot); }
		// NEW appears only after a first visit has saved some seen ids, for modes not yet among
		// them.
		if (ModeIsNew(br.ID)) { Label nb = NewUI.UITK.L("pwm-new komik", "NEW"); nb.pickingMode = PickingMode.Ignore; card.Add(nb); }
		Label hh = ModeHappyHourBadge(br.ID, "pw-hh");
		if (hh != null) card.Add(hh);
		// Below 300 px wide the card gets a narrow class, re-evaluated on each geometry change.
		card.RegisterCallback<GeometryChangedEvent>(e => card.EnableInClassList("pwm-narrow", e.newRect.width < MosaicNarrowPx));
		// Tutorial spotlight anchor on the actual clickable card
		NewUI.SpotlightTargets.Register("play-mode-" + br.ID, card);
		// A later card for the same id replaces this entry.
		modeCards[br.ID] = card;
		// Hover/focus highlight and click
		if (ModeEnterable(br, closed))
		{
			// Hover and focus share the "on" class, so keyboard and pointer users see the same
			// highlight; only enterable cards get it and the click.
			card.RegisterCallback<PointerEnterEvent>(_ => card.AddToClassList("on"));
			card.RegisterCallback<PointerLeaveEvent>(_ => card.RemoveFromClassList("on"));
			card.RegisterCallback<FocusInEvent>(_ => card.AddToClassList("on"));
			card.RegisterCallback<FocusOutEvent>(_ => card.RemoveFromClassList("on"));
			NewUI.UITK.OnClick(card, () => WebCardClick(br));
		}
		return card;
	}

	// Web card blocks: players / deck picker only for modes with a joinable room; free modes (rift) have neither.
	static bool WebModeHasPlayers(BattleRule br) { return br.ID != ModesConfig.RIFT && WebModeHasRoom(br); }
	/// <summary>
	/// A deck picker needs a room and is not offered for rift or team draft. WebModeHasPlayers
	/// above also requires a room and excludes only rift; WebModeDirectPlay below excludes rift,
	/// tutorial and team draft.
	/// </summary>
	static bool WebModeHasDeckPicker(BattleRule br) { return br.ID != ModesConfig.RIFT && br.ID != ModesConfig.TEAM_DRAFT && WebModeHasRoom(br); }
	/// <summary>
	/// A room counts only when the mode is neither slot nor events and Rules finds a joinable room.
	/// </summary>
	static bool WebModeHasRoom(BattleRule br) { return br.ID != ModesConfig.SLOT && br.ID != ModesConfig.EVENTS && JoinableRoom(br) != null; }
	// Web: modes with a direct play session (the card's click → deck check → matchmaking, same pipeline)
	static bool WebModeDirectPlay(BattleRule br) { return WebModeHasRoom(br) && br.ID != ModesConfig.RIFT && br.ID != ModesConfig.TUTORIAL && br.ID != ModesConfig.TEAM_DRAFT; }

	/// <summary>
	/// Direct play chain: gates, then a joinable room, then a countdown alert if it has not opened,
	/// then the deck check, then joining and starting matchmaking for the room's battle rule.
	/// </summary>
	void WebDirectPlay(BattleRule br)
	{
		if (!Rules.PassGates(br)) return; // gate popup on refusal
		Room room = JoinableRoom(br); if (room == null) return;
		// An upcoming room shows its seconds until start as a timer text and stops.
		if (room.IsUpcoming) { PlayServices.Alert(T._("Wait!"), T._("This mode opens in {0}", BradaRio.GetTimerTextFromSecondsLeft(room.SecondsUntilStart))); return; }
		// A failed join shows the refusal text when PlaySvc recognises the error code, else a
		// generic matchmaking message.
		CheckCurrentDeckFor(room, () => PlayServices.JoinRoom(room.ID,
			() => PlayServices.StartMatchmaking(room.IDBattleRule),
			o => PlayServices.Alert(T._("Wait!"), PlaySvc.JoinRefusal(o) ?? T._("Matchmaking is not available, please try again later"))));
	}

	// Web deck check: the open room's requirements vs the current deck (the collection uses the same wording)
	void CheckCurrentDeckFor(Room room, System.Action onOk)
	{
		// Criteria carried by the room are checked directly; with no format id the check passes;
		// otherwise the formats are loaded and matched by id.
		if (room.DeckFormat != null && room.DeckFormat.Criterias != null && room.DeckFormat.Criterias.Count > 0) { EvaluateCurrentDeck(room.DeckFormat, onOk); return; }
		if (room.IDDeckFormat <= 0) { onOk(); return; }
		// If the list is null or has no matching id, null is passed on, which EvaluateCurrentDeck
		// treats as no rules and passes.
		DeckFormatsCache.Load(list => EvaluateCurrentDeck(list == null ? null : list.Find(f => f.ID == room.IDDeckFormat), onOk));
	}

	void EvaluateCurrentDeck(DeckFormat df, System.Action onOk)
	{
		// No format, or no criteria, lets the action run at once.
		if (df == null || df.Criterias == null || df.Criterias.Count == 0) { onOk(); return; }
		PlayServices.GetDecks(gameObject, decks =>
		{
			Deck cur = decks != null ? decks.Find(d => d.IsCurrent) : null;
			if (cur == null || cur.TemporaryCharacters == null || cur.TemporaryCharacters.Count == 0)
			{ PlayServices.Alert(T._("Wait!"), T._("Your deck is not compatible with this room's format")); return; }
			// All card data must be loaded before the rules are checked; the last callback does
			// the check.
			int pending = cur.TemporaryCharacters.Count;
			foreach (CardInDeck c in cur.TemporaryCharacters)
				c.LoadCardData(() =>
				{
					// Earlier callbacks only count down; the check and the alert happen once, on
					// the last load.
					if (--pending > 0) return;
					List<Criteria> fails = DeckRulesReport.Failing(df, cur);
					if (fails.Count == 0) { onOk(); return; }
					PlayServices.Alert(string.IsNullOrEmpty(df.Name) ? T._("Incompatible deck") : df.Name, DeckRulesReport.Body(fails, cur));
				});
		}, () => PlayServices.Alert(T._("Wait!"), T._("Your deck is not compatible with this room's format")));
	}

	// Web: opens the mode's joinable room on the given section.
	void OpenWebModeSection(BattleRule br, RoomView.Section section)
	{
		// A refused gate opens nothing; a mode with no joinable room also does nothing.
		if (!Rules.PassGates(br)) return; // gate popup on refusal: gated modes do not open
		Room room = JoinableRoom(br);
		if (room != null) PlayServices.OpenRoomLight(room, section);
	}

	// Current deck changed: refresh the bar and re-check every web deck chip.
	public void OnCurrentDeckChanged()
	{
		// Nothing to refresh before the web bar exists.
		if (!UseWebLayout || webDeckName == null) return;
		RefreshWebDeckBar();
		// Only the web chips are reset here: each format goes back to pending, shows checking, and
		// fetches again.
		foreach (long fmt in new List<long>(deckFormatWebChips.Keys))
		{
			deckFormatCompat[fmt] = null;
			foreach (Label chip in deckFormatWebChips[fmt])
			{
				if (chip == null) continue;
				chip.RemoveFromClassList("ok"); chip.RemoveFromClassList("bad");
				chip.AddToClassList("checking");
				chip.text = "  " + T._("checking…");
			}
			// The result is true when the deck list fetched for this format id contains the
			// current deck; the no-decks callback gives false.
			PlayServices.GetDecks(gameObject, decks => SetDeckFormatResult(fmt, decks != null && decks.Exists(d => d.IsCurrent)), () => SetDeckFormatResult(fmt, false), fmt);
		}
	}

	// Web: the card's deck-format chip for the current deck
	Label WebModeDeckChip(BattleRule br, bool inert)
	{
		// The chip looks at the mode's first room only, not at the joinable room.
		Room room = br.Rooms != null && br.Rooms.Count > 0 ? br.Rooms[0] : null;
		DeckFormat df = room != null ? room.DeckFormat : null;
		// Rift, or a room without a format, gets a free-deck chip that is not registered and never
		// updated.
		if (br.ID == ModesConfig.RIFT || df == null) return NewUI.UITK.L("pw-chip free", T._("Free deck"));
		long fmt = room.IDDeckFormat;
		Label chip = NewUI.UITK.L("pw-chip checking", T._("checking…"));
		// Registers the chip under its format id, so SetDeckFormatResult can update it later.
		if (!deckFormatWebChips.TryGetValue(fmt, out List<Label> reg)) deckFormatWebChips[fmt] = reg = new List<Label>();
		reg.Add(chip);
		// Where a deck picker applies, the chip opens the room on its decks section; otherwise a
		// click shows the format errors only once the result is known to be false.
		if (!inert && WebModeHasDeckPicker(br))
		{
			chip.AddToClassList("pw-chip-btn");
			chip.tooltip = T._("Choose a deck");
			NewUI.UITK.MakeNavigable(chip);
			chip.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); NewUI.UITK.ClickSFX(); OpenWebModeSection(br, RoomView.Section.Decks); });
		}
		else chip.RegisterCallback<ClickEvent>(e => { if (deckFormatCompat.TryGetValue(fmt, out bool? v) && v == false) { e.StopPropagation(); ShowFormatErrors(df); } });
		// A known result is applied at once; a pending one leaves the chip checking until
		// SetDeckFormatResult reaches it.
		if (deckFormatCompat.TryGetValue(fmt, out bool? known))
		{
			if (known.HasValue) ApplyWebDeckChip(chip, known.Value);
		}
		else
		{
			// Marked pending before fetching, so other cards with the same format register and
			// wait instead of fetching again.
			deckFormatCompat[fmt] = null;
			PlayServices.GetDecks(gameObject, decks => SetDeckFormatResult(fmt, decks != null && decks.Exists(d => d.IsCurrent)), () => SetDeckFormatResult(fmt, false), fmt);
		}
		return chip;
	}

	/// <summary>
	/// Clears all three state classes first, so a later result replaces an earlier one cleanly,
	/// then pulses the chip.
	/// </summary>
	static void ApplyWebDeckChip(Label chip, bool ok)
	{
		chip.RemoveFromClassList("checking"); chip.RemoveFromClassList("ok"); chip.RemoveFromClassList("bad");
		chip.AddToClassList(ok ? "ok" : "bad");
		chip.text = ok ? T._("Compatible") : T._("Deck to check");
		PopChip(chip);
	}

	public PlayView()
	{
	}

	/// <summary>
	/// Built on first access from the nested data and navigation adapters and then shared.
	/// </summary>
	public static PlayPresenter Rules => rules ?? (rules = new PlayPresenter(new PlayData(), new PlayNavigation()));

	/// <summary>
	/// Created lazily per instance from the current UI platform.
	/// </summary>
	private IPlayViewComposition Composition => composition ?? (composition = CreateComposition(NewUI.UiPlatforms.Current()));

	private static IPlayViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IPlayViewComposition>(p);

	private static bool Unlocked(PassFeature f) => Rules.Unlocked(f);

	/// <summary>
	/// Enters the screen, waits for the document root, makes sure ModesLayout is set, builds the
	/// layout, logs the view, shows the skeleton, and starts the async load that ends in
	/// DisplayRooms.
	/// </summary>
	protected override IEnumerator PreInitialize()
	{
		PlayServices.EnterScreen();
		while (document == null || document.rootVisualElement == null) yield return null;
		if (modesLayout == null)
		{
			// Stand-in transform for callers still expecting the modes layout
			GameObject compat = new GameObject("ModesLayout-compat", typeof(RectTransform));
			compat.transform.SetParent(transform, false);
			modesLayout = compat.transform;
		}
		// Must run before ShowModesSkeleton, which clears and fills modesBox.
		BuildRoot();
		Telemetry.ScreenView("play_view", null);
		ShowModesSkeleton();
		// Rooms load first and player data second; DisplayRooms runs after both.
		PlayServices.LoadRoomsAndPlayerData(DisplayRooms);
		yield return null;
	}

	protected override IEnumerator PostInitializeWithAnimationsDone()
	{
		yield return null;
	}

	protected void OnDisable()
	{
		PlayServices.ClearDailyBoxesTimer();
		// Unsubscribes the handler that LoadPlayAI added, so a disabled view does not re-render
		// the marker.
		PlayServices.BreakingPointChanged -= RenderBreakingPoint;
	}

	void BuildRoot()
	{
		// UseWebLayout returns true, so this call builds the web layout. The rest builds a hero
		// header with a deck pill and a plain modes box.
		if (UseWebLayout) { BuildRootWeb(); return; }
		root = document.rootVisualElement; root.Clear();
		if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
		UR.Bootstrap.PlatformStyles.Add(root);
		root.AddToClassList("root");
		NewUI.UITK.ApplyScreenRoot(root);
		ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
		scroll.AddToClassList("screen-scroll");
		NewUI.UITK.ClearDock(scroll);
		scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
		scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
		NewUI.UITK.EnableDragScroll(scroll);
		VisualElement content = scroll.contentContainer;
		content.AddToClassList("screen-content");
		NewUI.UITK.ApplyScreenLandscape(scroll);

		// Hero header: a glow, a watermark sprite when it loads, the title, a subtitle and the
		// basics call to action.
		VisualElement hero = NewUI.UITK.E("combat-hero play");
		NewUI.UITK.AddGlow(hero, NewUI.UITK.GlowPurple, 14f, 16f, 0.6f);
		VisualElement watermark = NewUI.UITK.E("hero-kate");
		watermark.pickingMode = PickingMode.Ignore;
		Sprite wm = Resources.Load<Sprite>("UITK/KateWatermark");
		if (wm != null) watermark.style.backgroundImage = new StyleBackground(wm);
		hero.Add(watermark);
		hero.Add(NewUI.UITK.L("h2 komik", T._("Game modes")));
		hero.Add(NewUI.UITK.L("hero-sub", T._("Choose your battlefield. Your deck is checked for each mode.")));
		hero.Add(TutorialCta());

		// Deck pill: current deck name, clans and stats; click opens the collection
		VisualElement pill = NewUI.UITK.E("deck-pill");
		// The pill body holds the name and a second line with clans and stats that FillDeckPill
		// fills or hides.
		VisualElement pillBody = NewUI.UITK.E("pr-b");
		pillBody.Add(NewUI.UITK.L("sp", T._("My deck")));
		deckPillName = NewUI.UITK.L("pn komik pr-name", "…");
		pillBody.Add(deckPillName);
		deckPillL2 = NewUI.UITK.E("pr-l2");
		VisualElement l2Left = NewUI.UITK.E("pr-l2-left");
		deckPillClans = NewUI.UITK.E("deck-clans pr-clans");
		l2Left.Add(deckPillClans);
		deckPillL2.Add(l2Left);
		pillBody.Add(deckPillL2);
		pill.Add(pillBody);
		NewUI.UITK.OnClick(pill, () => PlayServices.OpenCollection());
		hero.Add(pill);
		content.Add(hero);
		// Runs after the pill's fields exist, since its callback writes into them.
		RefreshDeckPill();

		modesBox = NewUI.UITK.E(null);
		content.Add(modesBox);
		loader = NewUI.UITK.L("empty-note muted", "…");
		loader.style.display = DisplayStyle.None;
		content.Add(loader);
		root.Add(scroll);
	}

	// "Learn the basics" call to action, minimizable to a small chip (state saved)
	VisualElement TutorialCta()
	{
		// Both the full call to action and the small chip live in the host; the "min" class on the
		// host decides which one shows.
		VisualElement host = NewUI.UITK.E("tut-host");
		VisualElement cta = NewUI.UITK.E("tut-cta");
		cta.Add(NewUI.UITK.L("tut-cta-ic", "\uF19D"));
		VisualElement row = NewUI.UITK.E("tut-cta-row");
		row.Add(NewUI.UITK.L("tut-cta-tx", T._("New here?")));
		row.Add(NewUI.UITK.L("tut-cta-b komik", T._("Learn the basics")));
		cta.Add(row);
		cta.Add(NewUI.UITK.L("tut-cta-go", "\uF054"));
		NewUI.UITK.OnClick(cta, () => PlayServices.ShowTutorialBasics());
		Label min = NewUI.UITK.L("fa tut-cta-min", "\uF068");
		min.tooltip = T._("Minimize");
		min.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); SetBasicsMinimized(host, true); });
		cta.Add(min);
		host.Add(cta);
		VisualElement chip = NewUI.UITK.E("tut-chip");
		chip.Add(NewUI.UITK.L("tut-chip-ic", "\uF19D"));
		chip.Add(NewUI.UITK.L("fa tut-chip-plus", "\uF067"));
		chip.tooltip = T._("Learn the basics");
		NewUI.UITK.OnClick(chip, () => SetBasicsMinimized(host, false));
		host.Add(chip);
		// Restores the saved state, which also writes the same value back to preferences.
		SetBasicsMinimized(host, PlayServices.LoadPref<bool>(BasicsMinimizedKey, false));
		return host;
	}

	/// <summary>
	/// Both minimizing and restoring save the state, so it survives the next visit.
	/// </summary>
	static void SetBasicsMinimized(VisualElement host, bool minimized)
	{
		host.EnableInClassList("min", minimized);
		PlayServices.SavePref(BasicsMinimizedKey, minimized);
	}

	/// <summary>
	/// Placeholder of a title and five mode blocks, pulsing every 700 ms, until BuildModes clears
	/// the box.
	/// </summary>
	void ShowModesSkeleton()
	{
		modesBox.Clear();
		VisualElement skel = NewUI.UITK.E("skel");
		skel.Add(NewUI.UITK.E("sk-title"));
		for (int i = 0; i < 5; i++) skel.Add(NewUI.UITK.E("sk-mode"));
		skel.schedule.Execute(() => skel.ToggleInClassList("pulse")).Every(700);
		modesBox.Add(skel);
	}

	void DisplayRooms()
	{
		// The load callback may arrive after the view was destroyed, deactivated or never built,
		// and then it does nothing.
		if (this == null || gameObject == null || !gameObject.activeInHierarchy || root == null) return;
		loader.style.display = DisplayStyle.None;
		// The last battle rule id is taken and reset to 0 in the same step, so its room reopens
		// only once.
		long lastId = PlayServices.TakeLastBattleRuleID();
		if (lastId > 0)
		{
			BattleRule last = PlayServices.BattleRule(lastId);
			if (last != null && last.Rooms.Count > 0) PlayServices.OpenRoom(JoinableRoom(last));
		}
		// The callback is cleared after the call, so it runs at most once per set.
		onModesLoaded?.Invoke();
		onModesLoaded = null;
		PlayServices.ShowUITutorial(this);
		// The UI tutorial is started before the cards are built in this call.
		BuildModes();
	}

	/// <summary>
	/// The non-web path adds titled sections per bucket and skips empty optional ones.
	/// </summary>
	void BuildModes()
	{
		if (UseWebLayout) { BuildModesWeb(); return; }
		modesBox.Clear();
		deckFormatCompat.Clear(); deckFormatChips.Clear(); deckFormatWebChips.Clear(); modeCards.Clear();
		PlayModeBuckets b = Rules.CollectModes();
		Rules.ExtractFavourites(b);
		List<BattleRule> favs = b.Favs, pve = b.Pve, pvp = b.Pvp, events = b.Events, other = b.Other;
		if (favs.Count > 0) AddSection(" " + T._("Favourites"), favs);
		AddSection(" " + T._("PvE"), pve);
		if (pvp.Count > 0) AddSection(" " + T._("PvP"), pvp);
		if (events.Count > 0) AddSection(" " + T._("Events"), events);
		if (other.Count > 0) AddSection(" " + T._("Other"), other);
		LoadPlayAI();
	}

	static bool IsEventMode(int id) { return PlayPresenter.IsEventMode(id); }

	/// <summary>
	/// Only when the breaking-point feature is unlocked; removing the handler before adding it
	/// keeps a rebuild from subscribing twice.
	/// </summary>
	void LoadPlayAI()
	{
		if (!Unlocked(PassFeature.BreakingPoint)) return;
		PlayServices.BreakingPointChanged -= RenderBreakingPoint;
		PlayServices.BreakingPointChanged += RenderBreakingPoint;
		RenderBreakingPoint();
		PlayServices.LoadBreakingPoint();
	}

	// Breaking point: icon on the free-fight card (alerts as icons) or a full encart above the modes,
	// plus a "prowling" label on the free-fight card during an invasion.
	void RenderBreakingPoint()
	{
		// Earlier markers and prowl labels are removed first, so repeated renders do not stack
		// them.
		webBotBanner?.RemoveFromHierarchy();
		webBotBanner = null;
		foreach (VisualElement card in modeCards.Values)
		{
			card.RemoveFromClassList("has-bot");
			foreach (VisualElement bot in card.Query<VisualElement>(className: "mode-bot").ToList()) bot.RemoveFromHierarchy();
		}
		BreakingPoint bp = PlayServices.BreakingPoint;
		bool shown = BreakingPointUITKView.Shown(bp);
		// With alerts as icons, the marker is a pulsing icon on the free-fight card's badge, or on
		// the card itself if there is no badge; otherwise a full encart goes above the modes.
		if (shown && Composition.AlertsAsIcons)
		{
			if (modeCards.TryGetValue(ModesConfig.FREE_FIGHT, out VisualElement freeCard))
			{
				VisualElement ic = NewUI.UITK.E("pw-bp-ic");
				Sprite gloves = Resources.Load<Sprite>("UITK/BreakingPointGloves");
				if (gloves != null) ic.style.backgroundImage = new StyleBackground(gloves);
				else ic.Add(NewUI.UITK.L("fas pw-bp-fa", "\uF6DE"));
				ic.tooltip = BreakingPointUITKView.Title(bp);
				NewUI.UITK.MakeNavigable(ic);
				ic.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); BreakingPointUITKView.Open(); });
				ic.schedule.Execute(() => ic.ToggleInClassList("pulse")).Every(900);
				webBotBanner = ic;
				(freeCard.Q(className: "pwm-badge") ?? freeCard).Add(ic);
			}
		}
		else if (shown && modesBox != null)
		{
			VisualElement encart = BreakingPointUITKView.Encart(bp);
			encart.AddToClassList("full");
			webBotBanner = encart;
			// The encart is inserted before the row scroll in its parent when that scroll exists
			// there, else at the top of the modes box.
			if (UseWebLayout && webRowScroll != null && webRowScroll.parent != null)
				webRowScroll.parent.Insert(webRowScroll.parent.IndexOf(webRowScroll), encart);
			else modesBox.Insert(0, encart);
		}
		// The prowl label shows only during an invasion state, and only when an encounter is
		// possible.
		if (!shown || bp.State != "invasion" || !BreakingPointUITKView.CanEncounter) return;
		if (modeCards.TryGetValue(ModesConfig.FREE_FIGHT, out VisualElement target))
		{
			target.AddToClassList("has-bot");
			Label prowl = NewUI.UITK.L("mode-bot komik", T._("Prowling here"));
			prowl.pickingMode = PickingMode.Ignore;
			target.Add(prowl);
		}
	}

	void RefreshDeckPill()
	{
		// Shows the current deck, else the first one, else the empty state when the fetch reports
		// no decks.
		PlayServices.GetDecks(gameObject, decks => FillDeckPill(decks.Find(d => d.IsCurrent) ?? (decks.Count > 0 ? decks[0] : null)), () => FillDeckPill(null));
	}

	/// <summary>
	/// A null deck shows the default label and hides the second line; a deck gets a freshly built
	/// stats block.
	/// </summary>
	void FillDeckPill(Deck d)
	{
		if (deckPillName == null) return;
		deckPillName.text = d != null ? d.Name : T._("My deck");
		deckPillClans.Clear();
		// The previous stats block is removed so a refresh does not leave two.
		if (deckPillStats != null) { deckPillStats.RemoveFromHierarchy(); deckPillStats = null; }
		deckPillL2.style.display = d != null ? DisplayStyle.Flex : DisplayStyle.None;
		if (d == null) return;
		deckPillStats = NewUI.UITK.DeckMeta(d, deckPillClans);
		deckPillStats.AddToClassList("pr-stats");
		deckPillL2.Add(deckPillStats);
	}

	/// <summary>
	/// An empty list adds nothing, not even its title.
	/// </summary>
	void AddSection(string label, List<BattleRule> modes)
	{
		if (modes.Count == 0) return;
		modesBox.Add(NewUI.UITK.L("mode-cat komik", label));
		foreach (BattleRule br in modes) modesBox.Add(ModeCard(br));
	}

	/// <summary>
	/// The field holds only the most recent label, and every scheduled tick writes to that field.
	/// </summary>
	VisualElement TourneyTimerLabel()
	{
		tourneyTimerLbl = NewUI.UITK.L("msub", "");
		RefreshTourneyTimer();
		tourneyTimerLbl.schedule.Execute(RefreshTourneyTimer).Every(1000);
		return tourneyTimerLbl;
	}

	/// <summary>
	/// Skips while there is no label or no tourney manager.
	/// </summary>
	void RefreshTourneyTimer()
	{
		if (tourneyTimerLbl == null || PlaySvc.Tourney == null) return;
		tourneyTimerLbl.text = TourneyTimerText();
	}

	static string TourneyTimerText()
	{
		// Empty with no tourney manager. Outside a running tourney it counts down to the next one,
		// during one to its end.
		if (PlaySvc.Tourney == null) return "";
		if (!PlaySvc.Tourney.IsTourneyRunning())
			return T._("Next tourney in") + " " + BradaRio.GetTimerTextFromSecondsLeft((long)PlaySvc.Tourney.GetNextTournamentPeriodInSecondsFromNow(), false, -1, false, true);
		return T._("Ends in") + " " + BradaRio.GetTimerTextFromSecondsLeft((long)PlaySvc.Tourney.GetCurrentTournamentPeriodInSecondsFromNow(), false, -1, false, true);
	}

	/// <summary>
	/// Card for the non-web path: art and logo, name, a rules button or a subtitle, the tourney
	/// timer, a lock label, the deck chip, the closed tag, the pin and badges.
	/// </summary>
	VisualElement ModeCard(BattleRule br)
	{
		bool locked = IsLocked(br);
		string closed = ModeClosedReason(br);
		// Locked and closed add classes; closed turns the background and logo grayscale.
		VisualElement card = NewUI.UITK.E("mode" + (locked ? " locked" : "") + (closed != null ? " mode-closed" : ""));
		Sprite img = PlayServices.BattleRuleBackground(br.ID);
		if (img != null) card.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(img)) : new StyleBackground(img);
		card.Add(NewUI.UITK.E("mode-ov"));
		Sprite logo = PlayServices.BattleRuleLogo(br.ID);
		if (logo != null)
		{
			VisualElement l = NewUI.UITK.E("mode-logo");
			l.style.backgroundImage = closed != null ? new StyleBackground(NewUI.UITK.Grayscale(logo)) : new StyleBackground(logo);
			card.Add(l);
		}
		VisualElement body = NewUI.UITK.E("mb");
		body.Add(NewUI.UITK.L("mn komik", ModeName(br)));
		// The short description comes first here and the subtitle is only a fallback, the reverse
		// of the web card.
		string sub = ModeDescriptionShort(br.ID);
		if (string.IsNullOrEmpty(sub)) sub = ModeSubtitle(br.ID);
		bool hasRules = ModeRulesPath(br.ID) != null;
		// A tourney with rules puts its timer and the rules button in one row; otherwise the rules
		// button replaces the subtitle and the timer is added on its own.
		if (br.ID == ModesConfig.TOURNEY && hasRules)
		{
			VisualElement row = NewUI.UITK.E("mode-tagrow");
			row.Add(TourneyTimerLabel());
			row.Add(ModeRulesBtn(br.ID, "fa mode-info"));
			body.Add(row);
		}
		else
		{
			if (hasRules) body.Add(ModeRulesBtn(br.ID, "fa mode-info"));
			else if (!string.IsNullOrEmpty(sub)) body.Add(NewUI.UITK.L("msub", sub));
			if (br.ID == ModesConfig.TOURNEY) body.Add(TourneyTimerLabel());
		}
		if (locked) body.Add(NewUI.UITK.L("mlock", ModeLockLabel(br)));
		VisualElement chip = ModeDeckChip(br);
		if (chip != null) body.Add(chip);
		if (closed != null) body.Add(ModeClosedTag(br, closed));
		card.Add(body);
		card.Add(ModePinBtn(br));
		if (ModeHasNotif(br.ID)) card.Add(NewUI.UITK.NotifDot("mode-dot"));
		Label hh = ModeHappyHourBadge(br.ID, "");
		if (hh != null) card.Add(hh);
		// The go arrow is shown only for open modes, with a different glyph when locked.
		if (closed == null) card.Add(NewUI.UITK.L("go", locked ? "\uF30D" : "›"));
		NewUI.SpotlightTargets.Register("play-mode-" + br.ID, card);
		modeCards[br.ID] = card;
		if (ModeEnterable(br, closed)) NewUI.UITK.OnClick(card, () => LaunchMode(br));
		return card;
	}

	// Closed tag; with an opening countdown it ticks every second and rebuilds the modes once open.
	Label ModeClosedTag(BattleRule br, string closed)
	{
		// Without an opening countdown the tag is static.
		Label tag = NewUI.UITK.L("mode-closed-tag", closed);
		// ModeOpeningText returns null when there is no countdown, so only counting-down tags get
		// a ticker.
		if (ModeOpeningText(br) == null) return tag;
		tag.schedule.Execute(() =>
		{
			string opening = ModeOpeningText(br);
			// Once the countdown text ends, all modes are rebuilt on the root's scheduler so the
			// mode shows as open.
			if (opening == null) { root.schedule.Execute(BuildModes); return; }
			tag.text = opening;
		}).Every(1000);
		return tag;
	}

	/// <summary>
	/// Pin button: "on" when pinned, with a tooltip matching the toggle direction.
	/// </summary>
	VisualElement ModePinBtn(BattleRule br)
	{
		bool pinned = Rules.IsPinned(br.ID);
		Label pin = NewUI.UITK.L("fa mode-pin" + (pinned ? " on" : ""), "\uF08D");
		pin.tooltip = pinned ? T._("Remove from favourites") : T._("Add to favourites");
		// Stops propagation so the card does not launch, toggles the pin and rebuilds every mode,
		// since the favourites bucket changes.
		pin.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Rules.TogglePin(br.ID); BuildModes(); });
		return pin;
	}

	/// <summary>
	/// Compatibility chip for the non-web card, or null for the rift or when the first room has no
	/// deck format.
	/// </summary>
	VisualElement ModeDeckChip(BattleRule br)
	{
		// The rift has no chip at all, unlike the web card, which shows a free-deck chip.
		if (br.ID == ModesConfig.RIFT) return null;
		Room room = br.Rooms != null && br.Rooms.Count > 0 ? br.Rooms[0] : null;
		DeckFormat df = room != null ? room.DeckFormat : null;
		if (df == null) return null;
		long fmt = room.IDDeckFormat;
		Label chip = NewUI.UITK.L("mode-deck checking", T._("checking…"));
		if (!deckFormatChips.TryGetValue(fmt, out List<Label> reg)) deckFormatChips[fmt] = reg = new List<Label>();
		reg.Add(chip);
		// A click shows the format errors only after the result for this format is known to be
		// false.
		chip.RegisterCallback<ClickEvent>(e => { if (deckFormatCompat.TryGetValue(fmt, out bool? v) && v == false) { e.StopPropagation(); ShowFormatErrors(df); } });
		if (deckFormatCompat.TryGetValue(fmt, out bool? known))
		{
			if (known.HasValue) ApplyDeckChip(chip, known.Value);
		}
		else
		{
			deckFormatCompat[fmt] = null;
			PlayServices.GetDecks(gameObject, decks => SetDeckFormatResult(fmt, decks != null && decks.Exists(d => d.IsCurrent)), () => SetDeckFormatResult(fmt, false), fmt);
		}
		return chip;
	}

	/// <summary>
	/// Stores the result and updates both the non-web and web chips registered for the format,
	/// skipping null entries.
	/// </summary>
	void SetDeckFormatResult(long fmt, bool ok)
	{
		deckFormatCompat[fmt] = ok;
		if (deckFormatChips.TryGetValue(fmt, out List<Label> chips))
			foreach (Label c in chips) if (c != null) ApplyDeckChip(c, ok);
		if (deckFormatWebChips.TryGetValue(fmt, out List<Label> webChips))
			foreach (Label c in webChips) if (c != null) ApplyWebDeckChip(c, ok);
	}

	/// <summary>
	/// Besides ok and bad, a failing chip also gets danger-text, which is cleared again on every
	/// result.
	/// </summary>
	void ApplyDeckChip(Label chip, bool ok)
	{
		chip.RemoveFromClassList("checking"); chip.RemoveFromClassList("ok"); chip.RemoveFromClassList("bad"); chip.RemoveFromClassList("danger-text");
		chip.AddToClassList(ok ? "ok" : "bad");
		if (!ok) chip.AddToClassList("danger-text");
		chip.text = ok ? T._("compatible") : T._("incompatible");
	}

	/// <summary>
	/// Fetches the decks, waits for the current deck's card data, then alerts with the failing
	/// criteria under the format's name or a default title.
	/// </summary>
	void ShowFormatErrors(DeckFormat df)
	{
		string title = string.IsNullOrEmpty(df.Name) ? T._("Incompatible deck") : df.Name;
		PlayServices.GetDecks(gameObject, decks =>
		{
			Deck cur = decks != null ? decks.Find(d => d.IsCurrent) : null;
			if (cur == null || cur.TemporaryCharacters == null || cur.TemporaryCharacters.Count == 0)
			{ PlayServices.Alert(title, DeckRulesReport.Body(new List<Criteria>(), cur)); return; }
			// Counts down one per card load and alerts only when the last one arrives; no current
			// deck, or an empty one, alerts right away with an empty criteria list.
			int pending = cur.TemporaryCharacters.Count;
			foreach (CardInDeck c in cur.TemporaryCharacters)
				c.LoadCardData(() => { if (--pending == 0) PlayServices.Alert(title, DeckRulesReport.Body(DeckRulesReport.Failing(df, cur), cur)); });
		});
	}

	/// <summary>
	/// These one-liners hand the work to the shared presenter, or to its static helpers, without
	/// extra logic.
	/// </summary>
	void LaunchMode(BattleRule mode) { Rules.LaunchMode(mode); }
	static string ModeGateMessage(BattleRule mode) { return Rules.ModeGateMessage(mode); }
	static bool IsPvE(int id) { return PlayPresenter.IsPvE(id); }
	static int PveOrder(int id) { return PlayPresenter.PveOrder(id); }
	public static Room JoinableRoom(BattleRule br) { return Rules.JoinableRoom(br); }
	static bool IsLocked(BattleRule br) { return Rules.IsLocked(br); }
	static bool LevelFits(BattleRule br) { return Rules.LevelFits(br); }
	public static PassFeature ModeFeatureOf(long id) { return PlayPresenter.ModeFeature(id); }
	static PassFeature ModeFeature(long id) { return PlayPresenter.ModeFeature(id); }
	static bool ModeVisible(long id) { return Rules.ModeVisible(id); }
	static string ModeLockLabel(BattleRule br) { return Rules.ModeLockLabel(br); }
	static string PassLockReason(long id) { return Rules.PassLockReason(id); }
	static string ModeClosedReason(BattleRule br) { return Rules.ModeClosedReason(br); }
	static bool ModeEnterable(BattleRule br, string closed) { return PlayPresenter.ModeEnterable(br, closed); }
	static string ModeOpeningText(BattleRule br) { return Rules.ModeOpeningText(br); }
	/// <summary>
	/// Only the mode whose id is ModesConfig.EFC gets the dot, and only while the player has votes.
	/// </summary>
	static bool ModeHasNotif(int id) { return id == ModesConfig.EFC && PlayServices.HasEFCVotes; }

	/// <summary>
	/// Only the slot mode while the happy hour is open; otherwise null and no badge is added.
	/// </summary>
	static Label ModeHappyHourBadge(int id, string extraClasses)
	{
		if (id != ModesConfig.SLOT || !PlayServices.HappyHourOpen) return null;
		Label hh = NewUI.UITK.L("mode-hh komik " + extraClasses, T._("Happy Hour"));
		hh.tooltip = T._("Happy Hour at the Temple!");
		hh.pickingMode = PickingMode.Ignore;
		return hh;
	}

	/// <summary>
	/// The slot mode shows a fixed name; the others use their own display name.
	/// </summary>
	static string ModeName(BattleRule br)
	{
		if (br.ID == ModesConfig.SLOT) return T._("Temple");
		return br.GetDisplayName();
	}

	/// <summary>
	/// Static subtitle per known mode id; an unknown id gives an empty string, which callers treat
	/// as no subtitle.
	/// </summary>
	static string ModeSubtitle(int id)
	{
		if (id == ModesConfig.RIFT) return T._("Roguelite adventure");
		if (id == ModesConfig.TUTORIAL) return T._("Learn the basics");
		if (id == ModesConfig.TRAINING) return T._("Against the AI");
		if (id == ModesConfig.TOURNEY) return T._("Daily tournament");
		if (id == ModesConfig.EFC) return T._("ELO format");
		if (id == ModesConfig.SURVIVOR) return T._("Win streak");
		if (id == ModesConfig.FREE_FIGHT) return T._("No restrictions");
		if (id == ModesConfig.GRINDHOUSE) return T._("Battle points farming");
		if (id == ModesConfig.EVENTS) return T._("Weekly clan event");
		if (id == ModesConfig.COLISEUM) return T._("Weekly rules");
		if (id == ModesConfig.TEAM_DRAFT) return T._("2v2 ELO format");
		if (id == ModesConfig.SLOT) return T._("Try your luck");
		return "";
	}

	static string ModeRulesPath(int id) { return PlayPresenter.ModeRulesPath(id); }

	/// <summary>
	/// Stops propagation so the card's click does not fire, then opens the rules through the
	/// presenter.
	/// </summary>
	static Label ModeRulesBtn(int id, string classes)
	{
		Label b = NewUI.UITK.L(classes, "\uF05A");
		b.tooltip = T._("Rules");
		b.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Rules.OpenRules(id); });
		return b;
	}

	/// <summary>
	/// Only the slot mode has a long description; ShowModeBubbles falls back to the subtitle for
	/// the others.
	/// </summary>
	static string ModeDescription(int id)
	{
		if (id == ModesConfig.SLOT)
			return T._("Solo, no deck needed. Bet your Clintz, spin the reels and chase the bonus rounds.") + " " + T._("From time to time, the community's spins open a happy hour: chests to share among the players.");
		return "";
	}

	/// <summary>
	/// Only the slot mode has a short description; the others return empty.
	/// </summary>
	static string ModeDescriptionShort(int id)
	{
		if (id == ModesConfig.SLOT) return T._("Try your luck");
		return "";
	}

	/// <summary>
	/// Public handlers forward to the presenter; the empty ones further down do nothing.
	/// </summary>
	public void OnBack() { Rules.Back(); }
	public void OnRift() { Rules.Rift(); }
	public void OnEvents() { Rules.Events(); }
	public void OnRankings() { Rules.Rankings(); }
	public void OnMoreInfos() { Rules.MoreInfos(); }

	/// <summary>
	/// Shows the clan fetched by its codename, with its day or night bonus text depending on the
	/// time of day.
	/// </summary>
	public void ShowGTPopup()
	{
		Clan clan = PlayServices.Clan("ghostown");
		bool day = PlayServices.IsDay();
		PlayServices.Alert(day ? T._("Day") : T._("Night"), day ? clan.Bonus.LongDescription : clan.NightBonus.LongDescription);
	}

	public void HideGTPopup() { }
	public void OnPvE() { }
	public void OnPvP() { }
	public void OnOther() { }

	/// <summary>
	/// Data adapter for the presenter: rules, backgrounds, pass unlocks, player level, pins and
	/// text formatting, each forwarded to its manager.
	/// </summary>
	private sealed class PlayData : IPlayData
	{
		public IEnumerable<BattleRule> BattleRules => BattleRulesMng.Instance.BattleRules;
		public BattleRule GetBattleRule(int id) => BattleRulesMng.Instance.GetBattleRule(id);
		public bool HasBackground(int id) => BattleRulesMng.Instance.GetBattleRuleBackground(id) != null;
		public bool Unlocked(PassFeature f) => ClintCityPassView.Instance.IsFeatureUnlocked(f);
		public string LockReason(PassFeature f) => ClintCityPassView.LockReason(f);
		public int PlayerLevel => PlayerMng.Instance.Player.LevelNumber;
		/// <summary>
		/// Unlike PlayerLevel, this one returns 0 instead of reading the level when no player is
		/// loaded.
		/// </summary>
		public int PlayerLevelOrZero => PlayerMng.Instance.Player == null ? 0 : PlayerMng.Instance.Player.LevelNumber;
		public IEnumerable<long> PinnedModes => PinsHandler.PinnedModes;
		public bool IsPinned(long id) => PinsHandler.IsModePinned(id);
		public void TogglePin(long id) => PinsHandler.ToggleMode(id);
		public void ClearLastBattleRule() => MatchmakingMng.Instance.LastBattleRuleID = 0L;
		public string Text(string key, object arg = null) { return arg != null ? T._(key, arg) : T._(key); }
		public string Timer(long seconds) => BradaRio.GetTimerTextFromSecondsLeft(seconds, false);
	}

	/// <summary>
	/// Navigation adapter for the presenter, forwarding to popups and home-scene actions.
	/// </summary>
	private sealed class PlayNavigation : IPlayNavigation
	{
		public bool RequireUnlocked(PassFeature f) => ClintCityPassView.RequireUnlocked(f);
		public void Alert(string title, string text) => GenericPopupView.Instance.Show(title, text);
		public void Slot() => SlotMachinePopupView.Instance.Show();
		public void Events() => HomeScene.Instance.OnEventRooms();
		public void Room(global::Room room) => HomeScene.Instance.OnRoom(room);
		public void Home() => HomeScene.Instance.OnHome(false);
		public void Rift() => HomeScene.Instance.OnRift();
		public void Rankings() => RankingsUITKView.Instance.Show("");
		public void OpenSitePage(string path) => LinkURL.OpenSitePage(path, false);
	}

	/// <summary>
	/// Facade over the managers and singletons this view calls, kept private to PlayView.
	/// </summary>
	private static class PlayServices
	{
		public static void EnterScreen()
		{
			// Picks the home background or the play background depending on WebHasNoHome, then
			// starts the home music.
			if (WebHasNoHome) HomeScene.Instance.ShowHomeBackground(); else HomeScene.Instance.ShowPlayBackground();
			SoundMng.Instance.PlayMusic("music_home_*");
		}
		public static bool SlotMachineOn => GameMng.Instance.ClientParameters.SlotMachine;
		/// <summary>
		/// Chained: rooms first, then player data, then done.
		/// </summary>
		public static void LoadRoomsAndPlayerData(System.Action done) => BattleRulesMng.Instance.LoadRooms(() => BattleRulesMng.Instance.LoadPlayerData(done));
		public static void ClearDailyBoxesTimer() => BattleRulesMng.Instance.OnDailyBoxesTimerRefresh = null;

		public static BattleRule BattleRule(long id) => BattleRulesMng.Instance.GetBattleRule(id);
		public static Sprite BattleRuleBackground(long id) => BattleRulesMng.Instance.GetBattleRuleBackground(id);
		public static Sprite BattleRuleLogo(long id) => BattleRulesMng.Instance.GetBattleRuleLogo(id);
		/// <summary>
		/// Reads the last battle rule id and resets it only when positive, so a second call returns
		/// 0.
		/// </summary>
		public static long TakeLastBattleRuleID() { long id = MatchmakingMng.Instance.LastBattleRuleID; if (id > 0) MatchmakingMng.Instance.LastBattleRuleID = 0L; return id; }

		public static void OpenRoom(global::Room room) => HomeScene.Instance.OnRoom(room);
		public static void OpenRoomLight(global::Room room, RoomView.Section section) => HomeScene.Instance.OnRoomLight(room, section);
		public static void OpenCollection() => HomeScene.Instance.OnCollection();
		public static void ShowUITutorial(MonoBehaviour view) => TutorialView.Instance.ShowUITutorial(view);
		public static void ShowTutorialBasics() { if (TutorialBasicsUITKView.Instance != null) TutorialBasicsUITKView.Instance.Show(); }
		public static void ShowRankings() => RankingsUITKView.Instance.Show("");
		public static void Alert(string title, string text) => GenericPopupView.Instance.Show(title, text);

		/// <summary>
		/// Typed preference read, with a fallback when the key is missing.
		/// </summary>
		public static T LoadPref<T>(string key, object fallback) => SaveHandler.GetValue<T>(key, fallback);
		public static void SavePref(string key, object value) => SaveHandler.SetValue(key, value);

		/// <summary>
		/// Adding or removing a handler goes straight to the manager's Changed event.
		/// </summary>
		public static event System.Action BreakingPointChanged { add { BreakingPointMng.Changed += value; } remove { BreakingPointMng.Changed -= value; } }
		public static void LoadBreakingPoint() => BreakingPointMng.Load(null);
		public static BreakingPoint BreakingPoint => BreakingPointMng.Current;

		public static bool HasEFCVotes => PlayerMng.Instance.HasEFCVotes;
		public static bool HappyHourOpen => SlotMachineHandler.HappyHourOpen;
		public static bool IsDay() => DaytimeMng.Instance.IsDay();
		/// <summary>
		/// Returns 0 when there is no player manager or player, and the deck sheet then shows the
		/// deck count alone.
		/// </summary>
		public static int MaxDecks => PlayerMng.Instance != null && PlayerMng.Instance.Player != null ? PlayerMng.Instance.Player.MaxDecks : 0;

		/// <summary>
		/// Null when the clan manager is missing; RandomClan then returns null.
		/// </summary>
		public static System.Collections.Generic.List<global::Clan> Clans => ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
		public static global::Clan Clan(string codename) => ClansMng.Instance.GetClan(codename);
		public static Sprite ClanBackground(global::Clan clan) => ClansMng.Instance != null ? ClansMng.Instance.GetClanBackground(clan) : null;
		public static Sprite ClanSprite(global::Clan clan) => ClansMng.Instance != null ? ClansMng.Instance.GetClanSprite(clan, false) : null;

		/// <summary>
		/// The deck-format id defaults to -1; the chip checks pass a format id and read whether the
		/// current deck is in the returned list.
		/// </summary>
		public static void GetDecks(GameObject caller, System.Action<List<Deck>> done, System.Action noDecks = null, long deckFormatID = -1) => CollectionHandler.GetDecks(caller, done, noDecks, deckFormatID);
		public static void SelectDeck(Deck deck, System.Action done) => CollectionHandler.SelectDeck(deck, done);
		public static void JoinRoom(long roomId, System.Action joined, System.Action<Error> failed) => RoomsHandler.JoinRoom(roomId, joined, failed);
		/// <summary>
		/// Plays the button sound, then starts matchmaking for the given battle rule.
		/// </summary>
		public static void StartMatchmaking(long battleRuleId) { SoundMng.Instance.PlaySFX("button_play"); MatchmakingMng.Instance.StartMatchmaking(battleRuleId); }
	}

	/// <summary>
	/// Tourney access and join-error wording used by the card timers and WebDirectPlay.
	/// </summary>
	private static class PlaySvc
	{
		public static TourneyMng Tourney => TourneyMng.Instance;

		public static string JoinRefusal(Error error)
		{
			// A null error counts as code 0. Only codes 1 and 2 get refusal text; others return
			// null so the caller shows its generic message.
			int code = error != null ? error.ErrorCode : 0;
			return code == 1 || code == 2 ? RoomsHandler.JoinRefusalText(error) : null;
		}
	}

}
