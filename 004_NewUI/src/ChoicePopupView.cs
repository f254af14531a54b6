/*
 * Shows a single-choice picker as a bottom sheet and keeps one instance reachable through a static
 * field. Awake creates a presenter and a platform-specific composition. Start waits for the UI
 * document and then builds the root, and the composition adds the scrim and the sheet through the
 * host hooks. Static Show calls pass through the presenter, whose Changed flags drive re-rendering
 * of the rows and the opening or animated closing of the sheet. The built flag gates every entry
 * point, so calls made before Build finishes are dropped silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.ChoicePopup;
using UR.UI.Foundation;

public class ChoicePopupView : MonoBehaviour, IChoicePopupViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so the last instance to wake wins; both static Show overloads return without
    /// effect while it is null.
    /// </summary>
    public static ChoicePopupView Instance;

    // View composition hooks: the platform composition calls back to build the markup.
    void IChoicePopupViewCompositionHost.AddScrim() => AddScrim();
    void IChoicePopupViewCompositionHost.AddSheet() => AddSheet();

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;
    private VisualElement root, scrim, sheet;
    private ScrollView body;
    private Label titleLbl;
    /// <summary>
    /// Becomes true only at the end of Build; until then ShowInternal, Hide and OnPresenterChanged
    /// do nothing.
    /// </summary>
    private bool built;
    /// <summary>
    /// Holds the panel returned by JoinOpenSheetPanel on the fallback path; it is handed back by
    /// ref to LeaveSheetPanel on close.
    /// </summary>
    private PanelSettings panelBeforeHost;
    private NewUI.LayerMount layerMount;

    // Picker-local state.
    private System.Collections.Generic.List<Sprite> icons;
    private IChoicePopupViewComposition composition;
    private ChoicePopupPresenter presenter;
    private VisualElement firstOpt;
    private VisualElement selOpt;

    public ChoicePopupPresenter Presenter => presenter;

    private void Awake()
    {
        Instance = this;
        presenter = new ChoicePopupPresenter();
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }

    void OnDestroy() { presenter?.Dispose(); }

    // Per-platform composition behind one interface.
    private IChoicePopupViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IChoicePopupViewCompositionHost, IChoicePopupViewComposition>(p, this);

    /// <summary>
    /// Runs as a coroutine, polling once per frame until both the document and its root element
    /// exist.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        root = document.rootVisualElement;
        // Clearing first means Build always starts from an empty root; the theme sheet is only
        // added if it is not already attached.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Ignore lets clicks pass through to the UI beneath while the popup is hidden; Open
        // switches this to Position.
        root.pickingMode = PickingMode.Ignore;
        // The scrim, sheet, body and title fields must all be set by the composition here, because
        // built is raised right after.
        composition.Mount();
        built = true;
    }

    void AddScrim()
    {
        scrim = NewUI.UITK.E("scrim");
        NewUI.UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = NewUI.UITK.E("sheet gp-sheet choice-sheet"); sheet.Add(NewUI.UITK.E("grab"));
        var head = NewUI.UITK.E("sh-head"); var hc = NewUI.UITK.E(); hc.style.flexGrow = 1;
        titleLbl = NewUI.UITK.L("h3", ""); hc.Add(titleLbl);
        head.Add(hc); head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);
        // Both scrollers are hidden; flexGrow plus a zero minHeight let the list shrink inside the
        // sheet instead of overflowing it.
        var sv = new ScrollView(ScrollViewMode.Vertical){verticalScrollerVisibility=ScrollerVisibility.Hidden, horizontalScrollerVisibility=ScrollerVisibility.Hidden};
        sv.style.flexGrow=1; sv.style.minHeight=0f;
        sv.contentContainer.AddToClassList("sheet-content");
        NewUI.UITK.EnableSheetSwipe(sv, sheet, Hide);                  // drag the sheet down to hide
        body = sv; sheet.Add(sv);
        root.Add(sheet);
    }

    // ---------- public API ----------
    public static void Show(string title, List<string> options, int currentIndex, Action<int> onPicked)
    {
        if (Instance == null) return;
        Instance.ShowInternal(title, options, null, currentIndex, onPicked, null);
    }

    // Icon + long-press overload.
    public static void Show(string title, List<string> options, List<Sprite> icons, int currentIndex,
                            Action<int> onPicked, Action<int> onLongPress = null)
    {
        if (Instance == null) return;
        Instance.ShowInternal(title, options, icons, currentIndex, onPicked, onLongPress);
    }

    private void ShowInternal(string title, List<string> options, List<Sprite> icons, int currentIndex,
                              Action<int> onPicked, Action<int> onLongPress = null)
    {
        if (!built) return;
        this.icons = icons;
        // icons is assigned before presenter.Show so that any render triggered by this call reads
        // the new list.
        presenter.Show(title, options, currentIndex, onPicked, onLongPress);
    }

    // ---------- rendering ----------
    private void OnPresenterChanged(ChoiceChange change)
    {
        if (!built) return;
        // One change can carry both flags; rows are rendered first so that focusing on open
        // targets the new elements.
        if ((change & ChoiceChange.Options) != 0)
            RenderOptions(out firstOpt, out selOpt);
        if ((change & ChoiceChange.Visible) != 0)
        {
            if (presenter.Visible) { Open(); FocusInitialOption(); }
            else NewUI.UITK.CloseSheet(scrim, sheet, FinishClose);
        }
    }

    void RenderOptions(out VisualElement first, out VisualElement sel)
    {
        titleLbl.text = presenter.Title;
        body.Clear(); first = null; sel = null;
        int current = presenter.Current;
        var opts = presenter.Options;
        for (int i = 0; i < opts.Count; i++)
        {
            // A per-iteration copy, because the for-loop variable is shared and every lambda would
            // otherwise see opts.Count.
            int idx = i;
            var o = NewUI.UITK.E(i == current ? "choice-opt sel" : "choice-opt");
            // With 3 options and 2 icons, rows 0 and 1 get icons and row 2 shows text only.
            var spr = (icons != null && i < icons.Count) ? icons[i] : null;
            if (spr != null)
            {
                var ic = NewUI.UITK.E("co-ic");
                ic.style.backgroundImage = new StyleBackground(spr);
                ic.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                o.Add(ic);
            }
            o.Add(NewUI.UITK.L("co-t", opts[i]));
            if (i == current) o.Add(NewUI.UITK.L("co-check", "\uF058")); // FA check
            NewUI.UITK.OnClick(o, () => presenter.Pick(idx));
            if (presenter.HasLongPress)                     // long-press preview
                NewUI.UITK.OnLongPress(o, () => presenter.LongPress(idx));
            body.Add(o);
            if (first == null) first = o;
            // A current index outside the list (for example -1) marks no row, so sel stays null
            // and focus falls back to the first row.
            if (i == current) sel = o;
        }
    }

    // Focus the current option (or the first) once, on open — arrow/d-pad
    // can then travel the list instead of stopping at whatever was focused
    // behind the sheet when it opened.
    void FocusInitialOption()
    {
        var initial = selOpt ?? firstOpt;
        // An empty option list leaves both elements null, so nothing is focused.
        if (initial == null) return;
        NewUI.UITK.Once(body, () => NewUI.UINavMng.FocusInitial(initial));
    }

    // ---------- open/close ----------
    void Open()
    {
        // Created lazily on the first open and reused for every later one.
        if (layerMount == null)
            layerMount = new NewUI.LayerMount(document, "choice-popup", LayerBand.Modal, Hide);
        if (!layerMount.Mount())
        {
            // Fallback (no host allocated): join the open sheet panel and
            // raise over the other open documents.
            var raised = NewUI.UITK.JoinOpenSheetPanel(document);
            if (raised != null) panelBeforeHost = raised;
            NewUI.UITK.RaiseOverOpenDocuments(document, 119f); // above the topbar (~100)
        }
        // Cancels any pending close on the sheet before it is marked open again.
        NewUI.UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on"); sheet.AddToClassList("on");
        // Only play the default slide when the sheet is NOT modal.
        if (!sheet.ClassListContains("gp-modal")) NewUI.UITK.SheetIn(sheet);
        // Each open starts scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }

    // Request a hide; the presenter's Visibility change drives the close
    // animation and then FinishClose.
    public void Hide()
    {
        if (!built) return;
        // Only updates presenter state; the actual close runs when the presenter reports the
        // Visible change.
        presenter.Hide();
    }

    private void FinishClose()
    {
        // Reverses Open: the sheet is hidden and input passes through again.
        scrim.RemoveFromClassList("on"); sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // When a layer mount exists, unmounting it releases the layer and the panel restore below
        // is skipped.
        if (layerMount != null) { layerMount.Unmount(); return; }
        NewUI.UITK.LeaveSheetPanel(document, ref panelBeforeHost); // restore open-sheet stacking
    }
}
