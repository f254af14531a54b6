using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.ProgressedMissions;
using UR.Bootstrap;
using NewUI;

// "Recommended missions" toast + Objectives list, built on UI Toolkit with class names
// such as .home-toast / .sheet. The view owns a UIDocument that the composition mounts.
public class ProgressedMissionsUITKView : MonoBehaviour, IProgressedMissionsUITKViewCompositionHost
{
	public static ProgressedMissionsUITKView Instance;

	[Header("UI Toolkit")]
	[SerializeField] private UIDocument document;
	[SerializeField] private StyleSheet themeStyleSheet;

	private VisualElement root, toast, scrim, sheet, listBody;
	private ScrollView scroll;
	private bool built;
	private IVisualElementScheduledItem autoHide;
	private IVisualElementScheduledItem pendingHide;
	private DragHandleManipulator drag;
	private Label grip;

	private float animY;                // vertical slide offset of the toast (px), composed with the drag offset

	private ProgressedMissionsPresenter presenter;
	private IProgressedMissionsUITKViewComposition composition;

	private int placedFor = -1;         // placement context the toast was last placed for

	public bool IsShowing => presenter.Showing;
	public ProgressedMissionsPresenter Presenter => presenter;

	void IProgressedMissionsUITKViewCompositionHost.MountToast() => MountToast();

	private IProgressedMissionsUITKViewComposition CreateComposition(UiPlatform p) =>
		UiCompositions.Create<IProgressedMissionsUITKViewCompositionHost, IProgressedMissionsUITKViewComposition>(p, this);

	private void SetAnimY(float y)
	{
		animY = y;
		ApplyTranslate();
	}

	private void ApplyTranslate()
	{
		Vector2 d = drag != null ? drag.Offset : Vector2.zero;
		// Drag offset and slide offset share one translate, so each update must write both or one
		// would wipe the other.
		toast.style.translate = new StyleTranslate(new Translate(d.x, d.y + animY));
	}

	private void Awake()
	{
		Instance = this;
		presenter = new ProgressedMissionsPresenter(new ProgressedMissionsData(), new ProgressedMissionsNav());
		presenter.Changed += OnPresenterChanged;
		composition = CreateComposition(UiPlatforms.Current());
	}

	private void OnDestroy() => presenter?.Dispose();

	private IEnumerator Start()
	{
		// rootVisualElement can be null for the first frames; mounting waits until it exists.
		while (document == null || document.rootVisualElement == null)
			yield return null;
		composition.Mount();
	}

	private void OnPresenterChanged(ProgressedMissionsChange c)
	{
		if ((c & ProgressedMissionsChange.Toast) != 0) RenderToast(presenter.Current);
		if ((c & ProgressedMissionsChange.Dismissed) != 0) FadeOutToast();
		if ((c & ProgressedMissionsChange.List) != 0) RenderObjectiveList();
	}

	private void MountToast()
	{
		root = document.rootVisualElement;
		// Clear keeps remounting from stacking duplicate elements.
		root.Clear();
		if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
		PlatformStyles.Add(root);
		root.AddToClassList("root");
		root.AddToClassList("topbar-root");
		root.AddToClassList("gp-root");
		// Ignore lets taps pass through the empty root to screens beneath; OpenSheet switches it
		// while the sheet is open.
		root.pickingMode = PickingMode.Ignore;

		toast = UITK.E("home-toast ur-skin");                     // recommended-mission toast
		toast.style.display = DisplayStyle.None;
		root.Add(toast);

		grip = DragHandleManipulator.CreateHandle("ht-grip");                                  // drag grip, first child so it sits above the toast content
		// position lands right after the toast lays out; the drag offset (0,0) then applies through ApplyTranslate
		drag = new DragHandleManipulator(toast, "mission-toast", _ => ApplyTranslate());
		grip.AddManipulator(drag);

		root.RegisterCallback<GeometryChangedEvent>(_ => PlaceToast());
		// Toast size changes move the logo-centred result position, so re-place only while it is
		// visible.
		toast.RegisterCallback<GeometryChangedEvent>(_ => { if (presenter.Showing) PlaceToast(); });

		// Objectives sheet + scrim (the full-screen sheet, opened by ShowObjectiveList).
		scrim = UITK.E("scrim");
		UITK.OnClick(scrim, HideObjectiveList);
		root.Add(scrim);

		sheet = UITK.E("sheet gp-sheet msg-sheet");
		sheet.Add(UITK.E("grab"));
		var head = UITK.E("sh-head");
		var titles = UITK.E();
		titles.style.flexGrow = 1f;
		titles.Add(UITK.L("h3", T._("Objectives")));
		head.Add(titles);
		head.Add(UITK.CloseBtn(HideObjectiveList));
		sheet.Add(head);
		var objScroll = UITK.SheetScroll();
		objScroll.style.flexGrow = 1f;
		objScroll.style.minHeight = 0;
		scroll = objScroll;
		listBody = UITK.E();
		objScroll.Add(listBody);
		sheet.Add(objScroll);

		UITK.EnableSheetSwipe(objScroll, sheet, HideObjectiveList);
		root.Add(sheet);
		built = true;
	}

	// On the fight result screen put the mission toast beside the game-mode logo
	// (resultModeLogo), flush right and level with the logo. Falls back to the
	// composition's result offsets.
	private void PlaceToastBesideModeLogo(float safeTop, float safeRight)
	{
		var hud = NewUI.CombatHUDUITKView.Instance;
		if (hud != null && hud.TryGetResultModeLogoScreenRect(out Rect logo) && root.panel != null)
		{
			float panelW = root.worldBound.width;
			// Needs a laid-out panel and a non-zero screen width, or the scale would divide by
			// zero; otherwise the fixed result offsets below apply.
			if (panelW > 1f && Screen.width > 0)
			{
				// Example: a 1080-px-wide panel on a 2160-px screen gives 0.5, so a logo at screen
				// x 1600 sits at panel x 800.
				float ppp = panelW / Screen.width;                       // panel pixels per screen pixel
				float th = toast.resolvedStyle.height;
				// With the toast height known, centre it on the logo's middle; before the first
				// layout (height 0 or 1) align its top with the logo's top instead. Logo
				// coordinates are screen pixels and are scaled into panel pixels first.
				float topPx = th > 1f ? logo.center.y * ppp - th * 0.5f : logo.yMin * ppp; // vertically centred on the logo
				// Never above the safe area: at least 4px below its top.
				toast.style.top = Mathf.Max(safeTop + 4f, topPx);
				// style.right is measured from the panel's right edge, so panel width minus the
				// logo's left x puts the toast's right edge on the logo's left edge, plus the gap.
				toast.style.right = panelW - logo.xMin * ppp + composition.ResultToastLogoGap; // toast's right edge a small gap from the logo's left edge
				return;
			}
		}
		toast.style.top = safeTop + composition.ResultToastTop;
		toast.style.right = safeRight + composition.ResultToastRight;
	}

	// Called by another view that just raised an overlapping panel: reposition the
	// visible toast right away instead of waiting for the next geometry/per-frame check.
	public void ReplaceToast()
	{
		if (built && presenter.Showing) PlaceToast();
	}

	// The placement context can change without the visual element's geometry changing,
	// so re-check it while the toast's showing.
	private void Update()
	{
		// Placement can switch (fight starts, results appear, screen rotates) with no geometry
		// event, so a context change is polled every frame while shown; placedFor stops it
		// re-placing each frame.
		if (built && presenter != null && presenter.Showing && presenter.PlacementContext != placedFor) PlaceToast();
	}

	private void PlaceToast()
	{
		UITK.GetSafeArea(root, out float safeTop, out float safeBottom);
		// Recorded before positioning so Update sees this context as handled.
		placedFor = presenter.PlacementContext;
		var where = presenter.Placement;
		// Each branch clears the edges the previous placement set, since leftover top/bottom or
		// left/right would stretch or pin the toast wrongly.
		bool rift = where == MissionToastPlacement.Rift;
		bool results = where == MissionToastPlacement.Result;
		toast.EnableInClassList("land", presenter.Land);
		toast.EnableInClassList("rift", rift);
		toast.EnableInClassList("fight", where == MissionToastPlacement.Fight);
		toast.EnableInClassList("fight-result", results);

		if (rift)                                                  // bottom-left corner
		{
			UITK.GetSafeAreaSides(root, out float safeLeft, out float safeRight);
			toast.style.top = StyleKeyword.Null;
			toast.style.right = StyleKeyword.Null;
			toast.style.bottom = safeBottom + 10f;
			toast.style.left = safeLeft + 12f;
		}
		else if (results)                                          // on the winner/loser screen: beside the game-mode logo
		{
			UITK.GetSafeAreaSides(root, out _, out float safeRight);
			toast.style.left = StyleKeyword.Null;
			toast.style.bottom = StyleKeyword.Null;
			PlaceToastBesideModeLogo(safeTop, safeRight);
		}
		else if (where == MissionToastPlacement.Fight)             // in a fight: near the bottom
		{
			toast.style.left = StyleKeyword.Null;
			toast.style.right = StyleKeyword.Null;
			toast.style.top = StyleKeyword.Null;
			toast.style.bottom = safeBottom + 12f;
		}
		else                                                       // home: just under the top bar
		{
			toast.style.left = StyleKeyword.Null;
			toast.style.right = StyleKeyword.Null;
			toast.style.bottom = StyleKeyword.Null;
			// 54px top-bar height plus the safe-area inset plus an 8px gap.
			toast.style.top = 54f + safeTop + 8f;
		}
	}

	// Show the toast for a progressed mission.
	public void ShowProgressedMission(PlayerMission m)
	{
		if (!built || m == null) return;
		composition.MissionShown(m);
		presenter.Show(m);
	}

	private void RenderToast(PlayerMission m)
	{
		// A pending auto-hide or fade-out hide from an earlier toast is paused so it cannot dismiss
		// or hide this new one early.
		autoHide?.Pause();
		pendingHide?.Pause();
		PlaceToast();                                              // reposition for visible panels
		toast.Clear();
		// toast.Clear() detached the grip too, so it is re-added; the drag manipulator stays
		// attached to it.
		toast.Add(grip);                                           // drag grip, first child so it sits above the content
		// icon
		if (m.Mission != null)
		{
			var sp = Resources.Load<Sprite>("Missions/" + m.Mission.IconName);
			if (sp != null)
			{
				var wrap = UITK.E("mi");
				var g = UITK.E("mi-glyph");
				g.style.backgroundImage = new StyleBackground(sp);
				wrap.Add(g);
				toast.Add(wrap);
			}
		}
		var text = UITK.E();
		text.style.flexGrow = 1f;
		text.Add(UITK.L("ht-text", m.Mission != null ? m.Mission.Name : ""));
		if (m.Mission != null && !string.IsNullOrEmpty(m.Mission.Description))
			text.Add(UITK.TextOrRich("mobj", m.Mission.Description));

		if (ProgressedMissionsPresenter.ShowsProgress(m))
		{
			var prog = UITK.E("mprog-row");
			prog.Add(UITK.Bar(ProgressedMissionsPresenter.Ratio(m)));
			prog.Add(UITK.L("mprog", ProgressedMissionsPresenter.ProgressText(m, withGain: true)));
			text.Add(prog);
		}
		else
			text.Add(UITK.L("mdsc", T._(ProgressedMissionsPresenter.CompletedKey)));
		toast.Add(text);

		var action = presenter.DoneAction(m);
		if (action == MissionDoneAction.KateBox)
			text.Add(UITK.L("kc-mrow-lbl", T._(ProgressedMissionsPresenter.KateBoxKey)));   // "tap Kate's box for loot" (tooltip row style)
		else if (action == MissionDoneAction.Rewards)            // done & claimable
		{
			var btn = UITK.E("btn sm primary ht-ok");
			btn.Add(UITK.L("fa", "\uf06b"));                        // gift
			UITK.OnClick(btn, presenter.ShowRewards);
			toast.Add(btn);
		}
		UITK.OnClick(text, presenter.Dismiss);                          // tap text = dismiss

		toast.style.display = DisplayStyle.Flex;
		toast.style.opacity = 0f;
		SetAnimY(-12f);                                                 // start slid up by 12px, then drop to 0
		// Opacity and offset change one scheduler tick after display turns Flex, so the styled
		// transitions run from the hidden start values instead of jumping.
		UITK.Once(toast, () =>
		{
			toast.style.opacity = 1f;
			SetAnimY(0f);
		}, 0);
		// Toasts that do not auto-hide stay until tapped or dismissed by the presenter.
		if (ProgressedMissionsPresenter.AutoHides(m)) autoHide = UITK.Once(toast, presenter.Dismiss, 5000);
	}

	private void FadeOutToast()
	{
		autoHide?.Pause();
		toast.style.opacity = 0f;                                      // opacity=0, slide up 12px
		SetAnimY(-12f);
		// display None is set only after the 240ms fade, then the presenter is told so it can show
		// the next queued mission.
		pendingHide = UITK.Once(toast, () =>
		{
			toast.style.display = DisplayStyle.None;
			presenter.Faded();
		}, 240);
	}

	public void ShowObjectiveList()
	{
		if (!built) return;
		presenter.OpenList();
	}

	private void RenderObjectiveList()
	{
		listBody.Clear();
		var objs = presenter.Objectives;
		if (objs == null || objs.Count == 0)
		{
			// Null or empty objectives both show the no-mission note.
			listBody.Add(UITK.L("empty-note muted", T._(ProgressedMissionsPresenter.NoMissionKey)));
		}
		else
		{
			foreach (var m in objs) listBody.Add(ObjectiveRow(m));
		}
		OpenSheet();
	}

	private VisualElement ObjectiveRow(PlayerMission pM)
	{
		var row = UITK.E(pM.IsDone ? "mrow done" : "mrow");                  // row background covers padding around the card
		var card = UITK.E("mi");
		var sp = pM.Mission != null ? Resources.Load<Sprite>("Missions/" + pM.Mission.IconName) : null;
		if (sp != null)
		{
			var glyph = UITK.E("mi-glyph");
			glyph.style.backgroundImage = new StyleBackground(sp);
			card.Add(glyph);
		}
		row.Add(card);

		var body = UITK.E();
		body.style.flexGrow = 1f;
		body.Add(UITK.L("mn", pM.Mission != null ? pM.Mission.Name : ""));
		if (pM.Mission != null)
			body.Add(UITK.RichText("mdsc", pM.Mission.Description));
		if (ProgressedMissionsPresenter.ShowsProgress(pM))
		{
			var prog = UITK.E("mprog-row");
			prog.Add(UITK.Bar(ProgressedMissionsPresenter.Ratio(pM)));
			prog.Add(UITK.L("mprog", ProgressedMissionsPresenter.ProgressText(pM, withGain: false)));
			body.Add(prog);
		}
		row.Add(body);

		if (pM.IsDone)
			row.Add(UITK.L("chk", "\uf058"));                           // check-circle
		UITK.OnClick(row, () => presenter.OpenPrizes(pM));                      // tap a row -> see its prizes
		return row;
	}

	// Full-screen sheet on UI Toolkit: scrim + .on fade + slide-up via `.sheet.on` +
	// SheetIn() + CloseSheet() on close + pan-to-dismiss.
	private void OpenSheet()
	{
		// Cancels a close still animating, so reopening quickly does not have the close callback
		// strip .on afterwards.
		UITK.CancelClose(sheet);
		root.pickingMode = PickingMode.Position;                       // let the scrim/sheet catch taps
		scrim.AddToClassList("on");
		sheet.AddToClassList("on");
		UITK.SheetIn(sheet);
		// Rows are rebuilt on each open, so the list always starts from the top.
		scroll.scrollOffset = Vector2.zero;                            // reset scroll to top
	}

	public void HideObjectiveList()
	{
		if (!built) return;
		// Class removal and picking reset wait for the close animation to finish.
		UITK.CloseSheet(scrim, sheet, () =>
		{
			scrim.RemoveFromClassList("on");
			sheet.RemoveFromClassList("on");
			root.pickingMode = PickingMode.Ignore;                     // scrim faded out -> taps pass through again
		});
	}

	private sealed class ProgressedMissionsData : IProgressedMissionsData
	{
		public bool InFight => BattleScene.Instance != null;
		public bool InRift => RiftScene.Instance != null;
		public bool OnFightResult => NewUI.CombatHUDUITKView.Instance != null && NewUI.CombatHUDUITKView.Instance.IsResultShown;
		public bool Landscape => Screen.width > Screen.height;

		public bool IsTask(int missionId) => ContractHandler.IsTask(missionId);

		public List<PlayerMission> Objectives =>
			MissionsProgressMng.Instance != null ? MissionsProgressMng.Instance.Objectives : null;

		public void ShowNextProgressedMission()
		{
			if (MissionsProgressMng.Instance != null) MissionsProgressMng.Instance.ShowNextProgressedMission();
		}
	}

	private sealed class ProgressedMissionsNav : IProgressedMissionsNav
	{
		public void ShowRewards(PlayerMission m) => LightRewardsView.Instance.ShowRewards(m.MissionPrizes);

		public void ShowPrizes(PlayerMission m) =>
			RewardsPreview.ShowServerLines(m.Mission != null ? m.Mission.Name : "", m.Mission != null ? m.Mission.Description : null, m.PrizesDescription, null, null);
	}
}
