/*
 * Builds and drives the UI Toolkit sheet for the Clint City Pass task list. It has a header with
 * title art, a subtitle, an info button and a close button, then category tabs with done/total
 * counters, then a scrolling list of task rows. The presenter works through a Host adapter over
 * the pass, player, clan, home and telemetry singletons, and it reports changes as combinable
 * flags. Start waits for the document root, then Build mounts the sheet through the platform
 * composition and marks it built. Tab chips call presenter.Render and rows call presenter.Tap.
 * Closing the sheet also hides ClintCityPassView.
 */
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game;
using UR.Game.Screens;

using UR.Game.Screens.ClintCityPassSheet;

public class ClintCityPassUITKView : MonoBehaviour, IClintCityPassUITKViewCompositionHost
{
	public static ClintCityPassUITKView Instance;

	[Header("UI Toolkit")]
	[SerializeField] private UIDocument document;
	[SerializeField] private StyleSheet themeStyleSheet;
	VisualElement root, scrim, sheet, tabsRow, listBox;
	ScrollView scroll;
	/// <summary>
	/// Set by Build only after the composition's Mount returns; ShowList, Show and Hide do nothing
	/// while it is false.
	/// </summary>
	bool built;

	ClintCityPassSheetPresenter presenter;

	void Awake()
	{
		Instance = this;
		presenter = new ClintCityPassSheetPresenter(new Host());
		presenter.Changed += OnPresenterChanged;
		// The platform becomes a composition; the composition drives the mount.
		_composition = CreateComposition(UiPlatforms.Current());
	}

	void OnDestroy() => presenter?.Dispose();

	IClintCityPassUITKViewComposition CreateComposition(UiPlatform p)
		=> UiCompositions.Create<IClintCityPassUITKViewCompositionHost, IClintCityPassUITKViewComposition>(
			p, this);

	// Host plumbing for the composition.
	void IClintCityPassUITKViewCompositionHost.MountSheet() => MountSheet();

	IClintCityPassUITKViewComposition _composition;

	/// <summary>Test seam: the presenter, so tests drive the same surface
	/// production does.</summary>
	public ClintCityPassSheetPresenter Presenter => presenter;

	/// <summary>
	/// Polls once per frame until the document and its root exist, because MountSheet reads both.
	/// </summary>
	System.Collections.IEnumerator Start()
	{
		while (document == null || document.rootVisualElement == null) yield return null;
		Build();
	}

	void Build()
	{
		_composition.Mount();
		built = true;
	}

	// ---- presenter events ----

	void OnPresenterChanged(ClintCityPassSheetChange c)
	{
		// One event can carry several flags, and they are handled in this order: subtitle, open,
		// tasks, close. When Opened and Close arrive together, the sheet opens and then begins
		// closing in the same call.
		if ((c & ClintCityPassSheetChange.Subtitle) != 0) SetSubtitle();
		if ((c & ClintCityPassSheetChange.Opened) != 0) Open();
		if ((c & ClintCityPassSheetChange.Tasks) != 0) RenderTasks();
		if ((c & ClintCityPassSheetChange.Close) != 0) Hide();
	}

	// ---- sheet construction ----

#pragma warning disable CS0618
	void MountSheet()
	{
		root = document.rootVisualElement;
		root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
		root.AddToClassList("root");
		root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.pickingMode = PickingMode.Ignore;

		scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
		root.Add(scrim);

		sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));

		// Header: title art + name, subtitle / info button / close.
		var head = UITK.E("sh-head");
		var titleCol = UITK.E();
		titleCol.style.flexGrow = 1f;
		var titleRow = UITK.E("fa-title-row");
		titleRow.Add(UITK.ImgIcon("img-title", UITK.CCPassSprite));
		titleRow.Add(UITK.L("h3", T._("Clint City Pass")));
		titleCol.Add(titleRow);
		// Starts empty; SetSubtitle later finds this label by its ccp-sub class and fills in the
		// text.
		titleCol.Add(UITK.L("sub ccp-sub", ""));
		head.Add(titleCol);
		head.Add(UITK.Btn("sh-close sh-info", "\uF05A", OnMoreInfos));
		head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

		// Category tabs (re-rendered with live counters) sit right under the header.
		tabsRow = UITK.E("ccp-tabs");
		var sheetContent = UITK.E("sheet-content");
		sheetContent.style.paddingTop = 10f;
		sheetContent.style.paddingBottom = 0f;
		sheetContent.Add(tabsRow);
		sheet.Add(sheetContent);

		var sc = UITK.SheetScroll();
		sc.style.flexGrow = 1f; sc.style.minHeight = 0f;
		scroll = sc;
		listBox = UITK.E();
		sc.Add(listBox);
		sheet.Add(sc);

		UITK.EnableSheetSwipe(sc, sheet, Hide);
		root.Add(sheet);
	}

	// ---- presenter (script) API ----

	public void ShowList()
	{
		if (!built) return;
		presenter.ShowList();
	}

	public void Show()
	{
		if (!built) return;
		presenter.Show();
	}

	void SetSubtitle()
	{
		// Finds the first Label with class ccp-sub inside the sheet; a null label or a null
		// literal leaves the current text unchanged.
		var sub = sheet.Q<Label>(null, "ccp-sub");
		var lit = presenter.SubtitleLiteral;
		if (sub != null && lit != null) sub.text = lit;
	}

	// ---- rendering ----

	void RenderTasks()
	{
		// Tabs and rows are both rebuilt on every Tasks change, so the counters and the active
		// chip follow the presenter. TabKeys is read at the same index as Tabs, so it needs at
		// least as many entries.
		tabsRow.Clear();
		for (int i = 0; i < ClintCityPassSheetPresenter.Tabs.Length; i++)
			tabsRow.Add(TabChip(T._(ClintCityPassSheetPresenter.TabKeys[i]), ClintCityPassSheetPresenter.Tabs[i]));
		listBox.Clear();
		foreach (var (pT, isCurrent) in presenter.Rows())
			listBox.Add(TaskRow(pT, isCurrent));
		scroll.scrollOffset = Vector2.zero;
	}

	VisualElement TabChip(string label, PassTask.CATEGORY category)
	{
		int done = presenter.Done(category);
		int total = presenter.Total(category);
		// The chip matching presenter.Category gets the act class. With 3 of 5 tasks done, the
		// chip reads as its label followed by (3/5).
		return UITK.Btn("chip" + (category == presenter.Category ? " act" : ""),
			$"{label} ({done}/{total})", () => presenter.Render(category));
	}

	VisualElement TaskRow(PassTask pT, bool isCurrent)
	{
		var row = UITK.E("ccp-row");
		// The current-task style wins over done, so a current task that is also done only gets
		// is-current. In the indicator below, done is checked before unseen.
		if (isCurrent) row.AddToClassList("is-current");
		else if (pT.IsDone) row.AddToClassList("is-done");

		// trailing indicator: check when done / dot when unseen / nothing when seen
		string indCls = pT.IsDone ? "ccp-ind ccp-ok"
			: (!pT.IsSeen ? "ccp-ind ccp-dot" : "ccp-ind");
		row.Add(UITK.L(indCls, pT.IsDone ? "\uf058" : (!pT.IsSeen ? "●" : "")));

		// A null title shows as an empty label; other titles are upper-cased.
		row.Add(UITK.L("ccp-title", pT.Title != null ? pT.Title.ToUpper() : ""));
		row.Add(UITK.L("ccp-chevron", "›"));
		UITK.OnClick(row, () => presenter.Tap(pT));
		return row;
	}

    /// <summary>
    /// Does nothing when no ClintCityPassView instance exists.
    /// </summary>
    void OnMoreInfos()
    {
        // "How the Clint City Pass works" info dialog.
        if (ClintCityPassView.Instance != null) ClintCityPassView.Instance.OnMoreInfos();
    }

    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // Closing this sheet also hides the pass view, when one exists.
        if (ClintCityPassView.Instance != null) ClintCityPassView.Instance.Hide();
    }

    // ---- Host adapter: narrow facade over the singletons ----

    sealed class Host : IClintCityPassSheetHost
    {
        /// <summary>
        /// Read on every access rather than cached, so it follows whichever view is the current
        /// instance.
        /// </summary>
        private static ClintCityPassView Pass => ClintCityPassView.Instance;
        /// <summary>
        /// Available only checks Pass; Preload, ClearNotification and HighlightAfterDialog
        /// dereference Pass directly.
        /// </summary>
        public bool Available => Pass != null;
        public string PlayerName => PlayerMng.Instance != null && PlayerMng.Instance.Player != null
            ? PlayerMng.Instance.Player.Name : null;
        /// <summary>
        /// Unlike PlayerName, this reads the player without null checks.
        /// </summary>
        public long PlayerId => PlayerMng.Instance.Player.ID;

        /// <summary>
        /// These calls send fixed event names, and task ids are sent as strings.
        /// </summary>
        public void ScreenView(string variant) => Telemetry.ScreenView("ccpass_view", variant);
        public void FeatureUnlocked(int taskId) => Telemetry.ScreenView("feature_unlocked", taskId.ToString());
        public void TapTask(int taskId) => Telemetry.Tap("ccpass_task", taskId.ToString());
        public void UnlockTouchMetro() { }
        public void CheckFinishTutorial() { }
        public void Preload(System.Action done) => Pass.PreloadPass(done);

        /// <summary>
        /// Returns the manager's own list instance.
        /// </summary>
        public System.Collections.Generic.List<PassTask> Tasks => ClintCityPassMng.Instance.Tasks;
        public PassTask CurrentTask => Pass != null ? Pass.CurrentPassTask : null;
        public int Count(PassTask.CATEGORY category, bool finished)
            => ClintCityPassMng.Instance.GetTasksCountForCategory(category, finished);

        public void MarkViewed(int taskId, System.Action done)
            => ClintCityPassMng.Instance.OnPassStepViewed(taskId, done);
        public void ClearNotification() => Pass.ShouldShowNotification = false;

        public void ShowClan(int clanId)
            => ClanPopupUITKView.Instance.ShowClan(ClansMng.Instance.GetClan(clanId));
        public void ShowKateTaskDialog(int taskId, bool finished, bool skipCall, int highlight,
            PassTask.CATEGORY category)
            => ClintCityPassMng.Instance.ShowKateTaskDialog(
                taskId, finished, skipCall, (PassHighlight)highlight, category, null);
        /// <summary>
        /// Casts back to int, since highlights are plain ints on this interface.
        /// </summary>
        public int HighlightAfterDialog(int taskId) => (int)Pass.GetHighlightAfterDialog(taskId);
        public int HighlightNone => 0;
        public int HighlightCollectionFirst => 8;
        public int DeckTaskId => 4;
        /// <summary>
        /// Calls OnHome(true) only when HomeScene exists and its HomeView is active and enabled.
        /// </summary>
        public void GoHomeIfVisible()
        {
            if (HomeScene.Instance != null && HomeScene.Instance.HomeView.isActiveAndEnabled)
                HomeScene.Instance.OnHome(true);
        }
    }
}
