/*
 * Bottom-sheet filter editor for the collection. The presenter holds a staged copy of the filters
 * and raises Changed on each edit, and every change clears and rebuilds the scroll body from that
 * stage. Awake creates the presenter and the platform composition, Start waits for the document
 * root and builds the fixed chrome once, and Show then opens the sheet. Every close path goes
 * through Hide, which applies the stage through the nested source port into the home scene's
 * FiltersUI, while HideIfOpen closes without applying. The nested host routes choice lists to a
 * popup, and IntSlider supplies the two handles of each range row.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UIElements;
using UnityEngine;
using UR.Game.Screens.CollectionFilters;
using UR.Game.Screens;
using UR.Bootstrap;
using NewUI;

// =====================================================================
// CollectionFiltersSheetView · Filters bottom sheet (UI Toolkit).
// Edits a staged copy of the collection filters and applies it on close.
//
// Start() waits until the UIDocument's root is available before building.
// =====================================================================
public class CollectionFiltersSheetView : MonoBehaviour, ICollectionFiltersSheetViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one the static HideIfOpen reaches.
    /// </summary>
    public static CollectionFiltersSheetView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument    document;
    [SerializeField] private StyleSheet    themeStyleSheet;

    private VisualElement root, scrim, sheet, footer;
    private ScrollView    body;
    private Label         applyBtn;
    /// <summary>
    /// Set only at the end of Build; Show, Hide and HideIfOpen do nothing until then, because the
    /// elements they touch are still null.
    /// </summary>
    private bool          built;

    private CollectionFiltersPresenter presenter;
    private ICollectionFiltersSheetViewComposition composition;

    /// <summary>
    /// Explicit implementation, so the apply button is visible to the composition through its host
    /// interface but not on the public surface.
    /// </summary>
    Label ICollectionFiltersSheetViewCompositionHost.ApplyBtn => applyBtn;
    public CollectionFiltersPresenter Presenter => presenter;

    private void Awake()
    {
        Instance = this;
        presenter = new CollectionFiltersPresenter(
            new CollectionFiltersSource(), new CollectionFiltersHost(this));
        // Every presenter change rebuilds the whole body, so the rows hold no state of their own
        // across edits. A slider drag restages on every integer step (SetRange), which raises no
        // change, so a drag does not rebuild its row.
        presenter.Changed += _ => RenderBody();
        // Created in Awake because Build, which runs later from Start, calls MountFooter on it.
        composition = CreateComposition(UiPlatforms.Current());
    }

    private void OnDestroy()
    {
        presenter?.Dispose();
    }

    private ICollectionFiltersSheetViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<ICollectionFiltersSheetViewCompositionHost,
            ICollectionFiltersSheetViewComposition>(p, this);
    }

    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    // ---- BUILD (once) ----
    private void Build()
    {
        root = document.rootVisualElement;
        // Clearing the root makes the sheet the document's only content; the Contains check keeps
        // the theme sheet from being added twice.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);

        PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root");
        // While hidden, the root ignores pointer events so input reaches whatever lies beneath;
        // Open switches it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;

        // Scrim
        scrim = UITK.E("scrim");
        // Tapping the scrim goes through Hide, so it applies the stage just like the Apply button.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        // Sheet
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        VisualElement head = UITK.E("sh-head");
        VisualElement hcol = UITK.E();
        hcol.style.flexGrow = 1;
        hcol.Add(UITK.L("h3", T._("Filters")));
        hcol.Add(UITK.L("sub", T._("Refine your collection")));
        head.Add(hcol);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.style.flexGrow = 1;
        scroll.style.minHeight = 0;
        scroll.contentContainer.AddToClassList("sheet-content");
        // A swipe on the scroll also closes through Hide, which applies the stage.
        UITK.EnableSheetSwipe(scroll, sheet, Hide);
        body = scroll;
        sheet.Add(scroll);

        footer = UITK.E("msg-footer flt-actions");
        composition.MountFooter(footer);
        footer.Add(UITK.Btn("btn", T._("Reset"), () => presenter.Reset()));
        // Apply only calls Hide; applying happens inside Hide, so the scrim, the close button, a
        // swipe and this button all commit the stage the same way.
        applyBtn = UITK.Btn("gbtn", T._("Apply"), Hide);
        footer.Add(applyBtn);
        sheet.Add(footer);

        root.Add(sheet);
        built = true;
    }

    // ---- SHOW ----
    public void Show()
    {
        // Without FiltersUI in the scene there is nothing to edit, so Show does nothing;
        // presenter.Open runs before the sheet becomes visible.
        if (!built || !presenter.SourceAvailable) return;
        presenter.Open();
        Open();
        composition.AfterOpen();
    }

    private void RenderBody()
    {
        // Normalize runs before the stage is read, so the rows are drawn from normalized values.
        if (!presenter.SourceAvailable) return;
        presenter.Normalize();
        CollectionFiltersStage s = presenter.Stage;
        body.Clear();

        // Stars span 1 to 5, and power and damage span 1 to 9; each slider pair reports both ends
        // to SetRange for its filter.
        body.Add(RangeRow(StatIcon("star"), 1, 5, s.StarsMin, s.StarsMax,
            delegate(int mn, int mx) { presenter.SetRange(CollectionFilterRange.Stars, mn, mx); }));
        body.Add(RangeRow(StatIcon("strenght_centered_icon"), 1, 9, s.PowerMin, s.PowerMax,
            delegate(int mn, int mx) { presenter.SetRange(CollectionFilterRange.Power, mn, mx); }));
        body.Add(RangeRow(StatIcon("damage_icon"), 1, 9, s.DamMin, s.DamMax,
            delegate(int mn, int mx) { presenter.SetRange(CollectionFilterRange.Damages, mn, mx); }));

        body.Add(Rarity(T._("Common"), "C", "sw-common", CollectionRarity.Common));
        body.Add(Rarity(T._("Uncommon"), "U", "sw-uncommon", CollectionRarity.Uncommon));
        body.Add(Rarity(T._("Rare"), "R", "sw-rare", CollectionRarity.Rare));
        body.Add(Rarity(T._("Legendary"), "LD", "sw-legendary", CollectionRarity.Legendary));
        body.Add(Rarity(T._("Collector"), "CR", "sw-collector", CollectionRarity.Collector));

        VisualElement gap = UITK.E();
        gap.style.height = 6;
        body.Add(gap);

        string fname = presenter.FormatNames[s.Format];
        // While formats are still loading, the name is passed through translation; otherwise the
        // loaded format name is shown as it is.
        body.Add(Sel(T._("Format") + " · " + (presenter.FormatsLoading ? T._(fname) : fname), CollectionFilterSel.Format));
        body.Add(Sel(T._("Edition") + " · " + presenter.Editions[presenter.EditionPos],
            CollectionFilterSel.Edition));
        // The sort label ends with one of two glyphs chosen by s.Desc, so it shows the direction
        // as well.
        body.Add(Sel(T._("Sort") + " · " + T._(CollectionFiltersPresenter.SortKeys[s.Sort])
            + (s.Desc ? " \uF063" : " \uF062"), CollectionFilterSel.Sort));
        // DirectionKeys is indexed 1 when descending and 0 when ascending.
        body.Add(Sel(T._("Direction") + " · "
            + T._(CollectionFiltersPresenter.DirectionKeys[s.Desc ? 1 : 0]), CollectionFilterSel.Direction));
        body.Add(Sel(T._("Characters") + " · " + T._(CollectionFiltersPresenter.OwnedKeys[s.Owned]),
            CollectionFilterSel.Owned));
        body.Add(Sel(T._("Evolution") + " · " + T._(CollectionFiltersPresenter.EvolutionKeys[s.Evo]),
            CollectionFilterSel.Evolution));
        body.Add(Sel(T._("Boost") + " · " + T._(CollectionFiltersPresenter.BoostKeys[s.Boost]),
            CollectionFilterSel.Boost));
    }

    private VisualElement Rarity(string name, string badge, string swatchClass, CollectionRarity r)
    {
        // Reads the rarity's current on state when the row is built; because every toggle triggers
        // a rebuild, the check state is always redrawn from the presenter.
        return RarityRow(name, badge, swatchClass, presenter.RarityOn(r), delegate
        {
            presenter.ToggleRarity(r);
        });
    }

    private VisualElement Sel(string label, CollectionFilterSel sel)
    {
        // The left and right arrows step the choice by -1 and +1, and tapping the label opens the
        // full list through presenter.Choose.
        return FltSel(label,
            delegate { presenter.Step(sel, -1); },
            delegate { presenter.Step(sel, 1); },
            delegate { presenter.Choose(sel); });
    }

    // ---- row builders ----
    private VisualElement RangeRow(VisualElement icon, int lo, int hi, int curMin, int curMax,
        Action<int, int> stage)
    {
        VisualElement row = UITK.E("flt-star");
        icon.AddToClassList("fs-ic");
        row.Add(icon);

        // Local copies shared by both slider callbacks keep min at or below max. For example, with
        // min 3 and max 5, dragging min to 7 also sets max to 7, moves the max handle, and stages
        // (7, 7).
        int mn = curMin, mx = curMax;
        Label minLbl = UITK.L("fsv", mn.ToString());
        Label maxLbl = UITK.L("fsv", mx.ToString());
        // Declared first so each callback can move the other slider; both are assigned before the
        // row is returned, so no pointer event can reach a null reference.
        IntSlider sMin = null, sMax = null;

        row.Add(minLbl);
        // The min slider fills from its handle to the right, and the max slider fills from the
        // left edge to its handle.
        sMin = new IntSlider(lo, hi, mn, true, delegate(int v)
        {
            mn = v;
            minLbl.text = mn.ToString();
            if (mx < mn)
            {
                mx = mn;
                // SetValue moves the handle without calling onChange, so the two callbacks do not
                // trigger each other.
                sMax.SetValue(mx);
                maxLbl.text = mx.ToString();
            }
            stage(mn, mx);
        });
        row.Add(sMin);

        sMax = new IntSlider(lo, hi, mx, false, delegate(int v)
        {
            mx = v;
            maxLbl.text = mx.ToString();
            if (mn > mx)
            {
                mn = mx;
                sMin.SetValue(mn);
                minLbl.text = mn.ToString();
            }
            stage(mn, mx);
        });
        row.Add(sMax);
        row.Add(maxLbl);
        return row;
    }

    private VisualElement RarityRow(string name, string badge, string swatchClass, bool on, Action toggle)
    {
        // The "on" class marks an enabled rarity, and the whole row is the click target for the
        // toggle.
        VisualElement row = UITK.E(on ? "rar-row on" : "rar-row");
        row.Add(UITK.L("check-box", "\uF00C"));
        row.Add(UITK.L("rar-name komik", name));
        Label b = UITK.L("rar-badge " + swatchClass, badge);
        row.Add(b);
        UITK.OnClick(row, toggle);
        return row;
    }

    private VisualElement FltSel(string label, Action onPrev, Action onNext, Action onOpen)
    {
        VisualElement sel = UITK.E("flt-sel");
        UITK.SetGradient(sel, "#1E222B,#171A21");
        Label prev = UITK.L("arw", "\u2039");       // ‹
        UITK.OnClick(prev, onPrev);
        sel.Add(prev);
        Label lab = UITK.L("fsl komik", label);
        UITK.OnClick(lab, onOpen);
        sel.Add(lab);
        Label next = UITK.L("arw", "\u203A");       // ›
        UITK.OnClick(next, onNext);
        sel.Add(next);
        return sel;
    }

    // <sprite name=...> from the stats TMP sprite asset.
    private static VisualElement StatIcon(string spriteName)
    {
        return UITK.RichText(null, "<sprite name=\"" + spriteName + "\">", 20);
    }

    private void Open()
    {
        // Cancels a close still pending on the sheet before it is marked open again.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each open starts with the body scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // The stage is applied before the close animation starts; FinishClose is passed to run
        // when the sheet finishes closing.
        presenter.Apply();
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    public static void HideIfOpen()
    {
        CollectionFiltersSheetView v = Instance;
        // The "on" class on the sheet is the open marker. This path closes immediately and skips
        // presenter.Apply, so staged edits are not committed.
        if (v == null || !v.built || !v.sheet.ClassListContains("on")) return;
        UITK.CancelClose(v.sheet);
        v.FinishClose();
    }

    private void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // The presenter is told about the close only after the classes and picking mode are reset.
        presenter.Closed();
    }

    // =================================================================
    // SHIPPING PORTS
    // =================================================================
    private sealed class CollectionFiltersSource : ICollectionFiltersSource
    {
        /// <summary>
        /// Null when the home scene or its collection view is missing, and Available is derived
        /// from that. Read, ApplyFromSheet and the other members dereference F directly, so they
        /// need the source to be available when they are called.
        /// </summary>
        public static FiltersUI F
        {
            get
            {
                if (HomeScene.Instance == null || HomeScene.Instance.CollectionView == null) return null;
                return HomeScene.Instance.CollectionView.FiltersUI;
            }
        }

        public bool Available => F != null;

        public CollectionFiltersStage Read()
        {
            FiltersUI f = F;
            // Copies the live filters into a fresh stage: damages map to Dam, displayed evolutions
            // to Evo, and the five rarity flags to Com, Unc, Rar, Leg and Col.
            return new CollectionFiltersStage
            {
                StarsMin = f.StarsMin, StarsMax = f.StarsMax,
                PowerMin = f.PowerMin, PowerMax = f.PowerMax,
                DamMin = f.DamagesMin, DamMax = f.DamagesMax,
                Edition = f.EditionIndex, Sort = f.SortByIndex, Desc = f.SortByDesc,
                Owned = f.OwnedIndex, Evo = f.DisplayedEvolutionsIndex, Boost = f.ActiveBoostIndex,
                Format = f.FormatIndex,
                Com = f.ShowCommons, Unc = f.ShowUncommons, Rar = f.ShowRares,
                Leg = f.ShowLegendaries, Col = f.ShowCollectors
            };
        }

        public void ApplyFromSheet(CollectionFiltersStage s)
        {
            // Argument order matters here: the three ranges, then the five rarity flags, then
            // edition, sort, desc, owned, evolution, boost and format.
            F.ApplyFromSheet(
                s.StarsMin, s.StarsMax, s.PowerMin, s.PowerMax, s.DamMin, s.DamMax,
                s.Com, s.Unc, s.Rar, s.Leg, s.Col,
                s.Edition, s.Sort, s.Desc, s.Owned, s.Evo, s.Boost, s.Format);
            // After the filter values are written, the collection view is asked to re-filter.
            HomeScene.Instance.CollectionView.ApplyFiltersUITK();
        }

        public void ResetForSheet()
        {
            F.ResetFiltersForSheet();
            HomeScene.Instance.CollectionView.ApplyFiltersUITK();
        }

        public List<int> AvailableEditionIndexes() { return F.GetAvailableEditionIndexes(); }
        public List<string> EditionOptions() { return F.GetEditionOptions(); }

        public List<string> FormatNames()
        {
            FormatsUI fu = F.FormatsUI;
            // Returns null when there is no FormatsUI, but an empty list when FormatsUI exists and
            // has no formats.
            if (fu == null) return null;
            List<string> names = new List<string>();
            if (fu.Formats != null)
                foreach (DeckFormat fmt in fu.Formats) names.Add(fmt.Name);
            return names;
        }

        public void EnsureFormatsLoaded(Action onLoaded)
        {
            // When FormatsUI is null, nothing is called and onLoaded never runs.
            F.FormatsUI?.EnsureLoaded(onLoaded);
        }
    }

    private sealed class CollectionFiltersHost : ICollectionFiltersHost
    {
        private readonly CollectionFiltersSheetView view;
        public CollectionFiltersHost(CollectionFiltersSheetView view) { this.view = view; }

        public void Choose(CollectionFilterSel sel, string titleKey, List<string> options,
            bool optionsAreKeys, int current)
        {
            List<string> display = options;
            // Options that are keys are translated for display; otherwise they are shown as given.
            // The popup index maps back to options one to one either way.
            if (optionsAreKeys)
            {
                display = new List<string>();
                foreach (string key in options) display.Add(T._(key));
            }
            // The chosen index goes back to the presenter together with the same selector that
            // opened the popup.
            Action<int> picked = delegate(int i) { view.presenter.Picked(sel, i); };

            // Only the edition list passes sprites to the popup; if FiltersUI is gone, null is
            // passed in their place.
            if (sel == CollectionFilterSel.Edition)
                ChoicePopupView.Show(T._(titleKey), display,
                    CollectionFiltersSource.F?.GetEditionOptionSprites(),
                    current, picked);
            else
                ChoicePopupView.Show(T._(titleKey), display, current, picked);
        }

        public void LogException(Exception e) { Debug.LogException(e); }
    }

    // Two-handle integer range slider.
    private class IntSlider : VisualElement
    {
        /// <summary>
        /// The thumb is this many pixels wide, so its centre can travel across w - THUMB, half a
        /// thumb in from each edge.
        /// </summary>
        private const float THUMB = 18f;
        private readonly int lo, hi;
        private readonly bool fillRight;
        private readonly VisualElement fill, thumb;
        private readonly Action<int> onChange;
        private int value;

        public IntSlider(int lo, int hi, int value, bool fillRight, Action<int> onChange)
        {
            this.lo = lo;
            this.hi = hi;
            this.value = value;
            this.fillRight = fillRight;
            this.onChange = onChange;
            AddToClassList("uslider");

            Add(UITK.E("uslider-track"));

            fill = UITK.E("uslider-fill");
            Add(fill);

            thumb = UITK.E("uslider-thumb");
            Add(thumb);

            RegisterCallback<GeometryChangedEvent>(delegate(GeometryChangedEvent a) { Layout(); });
            UITK.SliderPointer(this, SetFromPointer);
        }

        public void SetValue(int v)
        {
            // Clamped to lo..hi and redrawn, with no onChange call.
            value = Mathf.Clamp(v, lo, hi);
            Layout();
        }

        private void Layout()
        {
            float w = resolvedStyle.width;
            // Width is zero before the first layout pass; the GeometryChangedEvent callback calls
            // Layout again once a size is known.
            if (w <= 0) return;
            // The fraction is 0 when hi equals lo, which avoids dividing by zero. For example,
            // with lo 1, hi 9, value 5 and width 218, the span is 0.5, x is 0.5*200+9 = 109, and
            // the thumb's left edge sits at 100.
            float span = hi > lo ? (float)(value - lo) / (hi - lo) : 0f;
            float x = span * (w - THUMB) + THUMB * 0.5f;
            thumb.style.left = x - THUMB * 0.5f;
            if (fillRight)
            {
                fill.style.left = x;
                fill.style.right = 0;
                fill.style.width = StyleKeyword.Auto;
            }
            else
            {
                fill.style.left = 0;
                fill.style.width = x;
                fill.style.right = StyleKeyword.Auto;
            }
        }

        private void SetFromPointer(float localX)
        {
            float w = resolvedStyle.width;
            if (w <= 0) return;
            // This is the inverse of Layout: with localX 109 and width 218, (109-9)/200 gives 0.5,
            // and 1+0.5*8 rounds to 5. Clamp01 pins pointer positions past either edge to lo or
            // hi.
            float span = Mathf.Clamp01((localX - THUMB * 0.5f) / (w - THUMB));
            int nv = Mathf.RoundToInt(lo + span * (hi - lo));
            // onChange fires only when the rounded value changes, so small moves within one step
            // do not restage; the handle is laid out again either way.
            if (nv != value)
            {
                value = nv;
                Layout();
                if (onChange != null) onChange(nv);
            }
            else Layout();
        }
    }
}
