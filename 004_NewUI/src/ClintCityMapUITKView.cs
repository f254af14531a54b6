/*
 * Builds a UI Toolkit bottom sheet that lists the clans and hands a picked clan to the clan popup.
 * Awake creates the presenter over a small services adapter, subscribes to its Changed event and
 * builds a platform-specific composition. Start waits for the document root and then asks the
 * composition to mount, which calls back into MountSheet to build the elements. After that, each
 * presenter change rebuilds the rows and opens the sheet. The scrim, the close button and a swipe
 * on the scroll view all end in Hide.
 */
using UnityEngine;
using UnityEngine.UIElements;
using DG.Tweening;
using NewUI;
using UR.Game;
using UR.Game.Screens;

using UR.Game.Screens.ClintCityMap;

/// <summary>
/// UI Toolkit "explore clans" sheet: the clans plus a close button. Clicking a
/// row opens that clan's card via <see cref="ClanPopupUITKView"/>.
/// </summary>
public class ClintCityMapUITKView : MonoBehaviour, IClintCityMapUITKViewCompositionHost
{

	/// <summary>
	/// Assigned in Awake, so it points at the most recently awakened view.
	/// </summary>
	public static ClintCityMapUITKView Instance;

	[Header("UI Toolkit")]
	[SerializeField] private UIDocument document;
	[SerializeField]  private StyleSheet themeStyleSheet;
	VisualElement root, scrim, sheet, body;
	ScrollView scroll;
	Label titleLbl;
	/// <summary>
	/// Set only at the end of MountSheet; Show and Hide return early until then, so calls made
	/// before mounting are dropped.
	/// </summary>
	bool built;

	ClintCityMapPresenter presenter;

	void Awake() {
		Instance = this;
		presenter = new ClintCityMapPresenter(new ClintCityMapServices());
		presenter.Changed += OnPresenterChanged;
		// The platform becomes a composition; the composition drives the mount.
		_composition = CreateComposition(UiPlatforms.Current());
	}

	void OnDestroy() => presenter?.Dispose();

	IClintCityMapUITKViewComposition CreateComposition(UiPlatform p)
		=> UiCompositions.Create<IClintCityMapUITKViewCompositionHost, IClintCityMapUITKViewComposition>(
			p, this);

	// Host plumbing for the composition.
	void IClintCityMapUITKViewCompositionHost.MountSheet() => MountSheet();

	IClintCityMapUITKViewComposition _composition;

	/// <summary>Test seam: the presenter, so tests drive the same surface
	/// production does.</summary>
	public ClintCityMapPresenter Presenter => presenter;

	/// <summary>
	/// Runs as a coroutine that polls once per frame, because MountSheet dereferences both the
	/// document and its root element.
	/// </summary>
	System.Collections.IEnumerator Start() {
		while (document == null || document.rootVisualElement == null)
			yield return null;
		_composition.Mount();
	}
#pragma warning disable CS0618
	void MountSheet() {
		root = document.rootVisualElement;
		// Clearing first means a second mount replaces the earlier tree instead of stacking a new
		// one on top of it.
		root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
		root.AddToClassList("root");
		root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Clicks pass through the root while the sheet is closed; Open switches the root to
        // Position and FinishClose restores Ignore.
        root.pickingMode = PickingMode.Ignore;

		scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
		root.Add(scrim);

		sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
		var titleCol = UITK.E();
		titleCol.style.flexGrow = 1;
		titleLbl = UITK.L("h3", T._("Clint City"));
		titleCol.Add(titleLbl);
		head.Add(titleCol);
		head.Add(UITK.CloseBtn(Hide));
		sheet.Add(head);

		var sc = UITK.SheetScroll();
		sc.style.flexGrow = 1;
		// A zero minimum height lets the flex-grown scroll view shrink below its content height,
		// so it scrolls inside the sheet instead of stretching it.
		sc.style.minHeight = 0;
		scroll = sc;
		body = UITK.E();
		sc.Add(body);
        sheet.Add(sc);
        UITK.EnableSheetSwipe(sc, sheet, Hide);
		root.Add(sheet);
		built = true;
	}

	public void Show(int clanID = 0) {
		if (!built) return;
		presenter.Show(clanID);
	}

	/// <summary>
	/// The change value is not inspected: every event clears and rebuilds the whole body from
	/// presenter.Clans and then opens the sheet.
	/// </summary>
	void OnPresenterChanged(ClintCityMapChange change) {
		body.Clear();
		body.Add(UITK.L("acc-quote", T._("Discover the clans of Clint City.")));
		var shown = presenter.Clans;
		if (shown.Count == 0) {
			body.Add(UITK.L("empty-note muted", T._("No clan.")));
		} else {
			foreach (var clan in shown) body.Add(ClanRow(clan));
		}
		Open();
	}

	VisualElement ClanRow(Clan clan) {
		var row = UITK.E("mrow");
        var ic = UITK.E("mi");
        // The icon container is added even when no sprite is found, so it stays empty rather than
        // being left out of the row.
        var cs = ClansMng.Instance.GetClanSpriteLow(clan);
        if (cs != null) {
            var glyph = UITK.E("mi-glyph");
            glyph.style.backgroundImage = new StyleBackground(cs);
            glyph.style.unityBackgroundScaleMode = UnityEngine.ScaleMode.ScaleToFit;
            ic.Add(glyph);
        }
        row.Add(ic);
		var mid = UITK.E();
		mid.style.flexGrow = 1;
		mid.Add(UITK.L("mn", clan.Name));
		row.Add(mid);
		row.Add(UITK.L("mgo", "›"));
		// The lambda captures this row's clan, so each row picks its own clan.
		UITK.OnClick(row, () => presenter.Pick(clan));
		return row;
	}

    void Open() {
        // Any pending close is cancelled before picking is enabled and the on classes are added,
        // which FinishClose would otherwise undo.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide() {
        if (!built) return;
        // FinishClose is handed over as the callback that CloseSheet runs when the close finishes.
        UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    void FinishClose() {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// Adapter given to the presenter: Clans and GetClan return null when ClansMng has no instance,
    /// while ShowClan goes straight to the clan popup instance.
    /// </summary>
    sealed class ClintCityMapServices : IClintCityMapServices {
        public System.Collections.Generic.IEnumerable<Clan> Clans
            => ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
        public Clan GetClan(int clanId)
            => ClansMng.Instance != null ? ClansMng.Instance.GetClan(clanId) : null;
        public void ShowClan(Clan clan) => ClanPopupUITKView.Instance.ShowClan(clan);
    }
}
