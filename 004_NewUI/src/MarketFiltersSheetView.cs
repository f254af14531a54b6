/*
 * A market filters bottom sheet built with UI Toolkit. Start waits for the document root, then
 * Build composes the scrim, header, scrollable body and footer once. Show opens the sheet only
 * after that, and only while the presenter's source is available. Every change the presenter
 * reports rebuilds the body rows from its staged values; rows stage edits through presenter calls,
 * and Hide applies the staged values before animating the sheet closed. MarketFiltersSource reads
 * and writes the MarketFiltersUI reached through HomeScene's market view, MarketFiltersHost sends
 * popup picks back to the presenter, and IntSlider turns pointer positions into integers for the
 * range rows.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.MarketFilters;

/// <summary>Market filters bottom sheet (UI Toolkit). Row controls (ranges, rarity,
/// pickers, price, toggles) drive the existing MarketFiltersUI through
/// MarketFiltersPresenter's source.</summary>
public class MarketFiltersSheetView : MonoBehaviour, IMarketFiltersSheetViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so it points at whichever instance awoke last.
    /// </summary>
    public static MarketFiltersSheetView Instance;
    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    /// <summary>Shared UI-kit theme.</summary>
    [SerializeField] StyleSheet themeStyleSheet;
    /// <summary>
    /// These stay null until Build runs; the built flag lets Show and Hide return early before
    /// then.
    /// </summary>
    VisualElement root, scrim, sheet, footer;
    ScrollView body;
    Label applyBtn;
    bool built;
    MarketFiltersPresenter presenter;
    /// <summary>
    /// Platform-specific part of the sheet; Build mounts it into the footer and Show calls
    /// AfterOpen on it.
    /// </summary>
    IMarketFiltersSheetViewComposition composition;
    Label IMarketFiltersSheetViewCompositionHost.ApplyBtn => applyBtn;

    public MarketFiltersPresenter Presenter => presenter;

    void Awake()
    {
        Instance = this;
        // The host keeps a reference back to this view so that choices made in the popup reach
        // this same presenter.
        presenter = new MarketFiltersPresenter(new MarketFiltersSource(), new MarketFiltersHost(this));
        // Every presenter change rebuilds the whole body, so rows are never patched in place;
        // their state is read back from Stage on each rebuild.
        presenter.Changed += _ => RenderBody();
        // Created here in Awake, which Unity runs before Start, so it already exists when Build
        // calls MountFooter.
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }
    void OnDestroy() => presenter?.Dispose();

    IMarketFiltersSheetViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IMarketFiltersSheetViewCompositionHost, IMarketFiltersSheetViewComposition>(p, this);

    IEnumerator Start()
    {
        // UITK's root visual element isn't populated on the first frame after enabling the
        // document component; wait for it before composing the sheet.
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        root = document.rootVisualElement;
        // Clearing first and checking for the theme before adding it keep a second Build from
        // duplicating content or style sheets.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);

        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed, the root ignores the pointer so input reaches whatever lies beneath it;
        // Open switches it to Position and FinishClose switches it back.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        // Tapping the scrim goes through Hide, which applies the staged filters, so dismissing the
        // sheet commits like Apply.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        // Header
        var head = UITK.E("sh-head");
        var titles = UITK.E(null);
        titles.style.flexGrow = 1;
        titles.Add(UITK.L("h3", T._("Filters")));
        titles.Add(UITK.L("sub", T._("Refine the offers")));
        head.Add(titles);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        body = new ScrollView(ScrollViewMode.Vertical)
        {
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            horizontalScrollerVisibility = ScrollerVisibility.Hidden,
        };
        body.style.flexGrow = 1;
        // A zero min height lets the scroll view shrink inside the sheet's flex column instead of
        // pushing the footer out of view.
        body.style.minHeight = 0;
        body.contentContainer.AddToClassList("sheet-content");
        UITK.EnableSheetSwipe(body, sheet, Hide);
        sheet.Add(body);

        footer = UITK.E("msg-footer flt-actions");
        composition.MountFooter(footer);
        // Reset stages defaults through the presenter; Apply just calls Hide, which is where the
        // staged values are committed.
        footer.Add(UITK.Btn("btn", T._("Reset"), presenter.Reset));
        applyBtn = UITK.Btn("gbtn", T._("Apply"), Hide);
        footer.Add(applyBtn);
        sheet.Add(footer);

        root.Add(sheet);
        built = true;
    }

    /// <summary>Opens on the active surface; no-ops if unavailable.</summary>
    public void Show()
    {
        if (!built || !presenter.SourceAvailable) return;
        // The presenter is opened before the sheet animates in, and the composition's AfterOpen
        // runs last, once the sheet is showing.
        presenter.Open();
        Open();
        composition.AfterOpen();
    }

    void RenderBody()
    {
        // With no source available, the previous rows are left as they are rather than cleared.
        if (!presenter.SourceAvailable) return;
        // Normalize runs before Stage is read, so every row below is drawn from the normalized
        // values.
        presenter.Normalize();
        var st = presenter.Stage;
        body.Clear();

        // Ranges
        body.Add(RangeRow(StatIcon("star"), 1, 5, st.StarsMin, st.StarsMax, (mn, mx) => presenter.SetRange(MarketFilterRange.Stars, mn, mx)));
        body.Add(RangeRow(StatIcon("strenght_centered_icon"), 1, 9, st.PowerMin, st.PowerMax, (mn, mx) => presenter.SetRange(MarketFilterRange.Power, mn, mx)));
        body.Add(RangeRow(StatIcon("damage_icon"), 1, 9, st.DamMin, st.DamMax, (mn, mx) => presenter.SetRange(MarketFilterRange.Damages, mn, mx)));

        // Rarity
        body.Add(Rarity(T._("Common"), "C", "sw-common", MarketRarity.Common));
        body.Add(Rarity(T._("Uncommon"), "U", "sw-uncommon", MarketRarity.Uncommon));
        body.Add(Rarity(T._("Rare"), "R", "sw-rare", MarketRarity.Rare));
        body.Add(Rarity(T._("Legendary"), "LD", "sw-legendary", MarketRarity.Legendary));
        body.Add(Rarity(T._("Collector"), "CR", "sw-collector", MarketRarity.Collector));

        var gap = UITK.E(null);
        gap.style.height = 6;
        body.Add(gap);

        // Pickers
        string fmtName = presenter.FormatNames[st.Format];
        // The format name is passed through T._ only while formats are still loading; loaded names
        // are shown as they are.
        body.Add(Sel(T._("Format") + " · " + (presenter.FormatsLoading ? T._(fmtName) : fmtName), MarketFilterSel.Format));
        body.Add(Sel(T._("Edition") + " · " + presenter.Editions[presenter.EditionPos], MarketFilterSel.Edition));
        // One of two icon glyphs is appended, chosen by Desc, to show the sort direction next to
        // the sort key.
        body.Add(Sel(T._("Sort") + " · " + T._(MarketFiltersPresenter.SortKeys[st.Sort]) + (st.Desc ? " \uF063" : " \uF062"), MarketFilterSel.Sort));
        // Index 1 of DirectionKeys is used when Desc is set, and index 0 otherwise.
        body.Add(Sel(T._("Direction") + " · " + T._(MarketFiltersPresenter.DirectionKeys[st.Desc ? 1 : 0]), MarketFilterSel.Direction));
        body.Add(Sel(T._("Characters") + " · " + T._(MarketFiltersPresenter.OwnedKeys[st.Owned]), MarketFilterSel.Owned));

        // Price range
        body.Add(UITK.CurrencyAmount(UITK.Currency.Clintz, T._("Clintz price"), "flt-label", 14f));
        var price = UITK.E("flt-price");
        price.Add(PriceField(T._("Min price"), st.MinC, presenter.SetMinPrice));
        price.Add(UITK.L("fp-sep", "–"));
        price.Add(PriceField(T._("Max price"), st.MaxC, presenter.SetMaxPrice));
        body.Add(price);

        // Sale type and the negotiable-offer toggle only appear while lots are open.
        if (presenter.LotsOpen)
        {
            body.Add(Sel(T._("Sale type") + " · " + T._(MarketFiltersPresenter.SaleKindKeys[st.SaleKind]), MarketFilterSel.SaleKind));
            body.Add(CheckRow(T._("Hide offers to negotiate"), st.HideNego, presenter.ToggleHideNegotiable));
        }
    }

    VisualElement Rarity(string name, string badge, string swatchClass, MarketRarity r)
        => RarityRow(name, badge, swatchClass, presenter.RarityOn(r), () => presenter.ToggleRarity(r));

    VisualElement Sel(string label, MarketFilterSel sel)
        => FltSel(label, () => presenter.Step(sel, -1), () => presenter.Step(sel, 1), () => presenter.Choose(sel));

    VisualElement CheckRow(string name, bool on, Action toggle)
    {
        // Same markup as a rarity row without the badge; the "on" class marks the checked state.
        var row = UITK.E(on ? "rar-row on" : "rar-row");
        row.Add(UITK.L("check-box", "\uf00c"));
        row.Add(UITK.L("rar-name komik", name));
        UITK.OnClick(row, toggle);
        return row;
    }

    /// <summary>Min/max range row: icon, min value, two sliders kept in order, max value.</summary>
    VisualElement RangeRow(VisualElement icon, int lo, int hi, int curMin, int curMax, Action<int, int> stage)
    {
        var row = UITK.E("flt-star");
        icon.AddToClassList("fs-ic");
        row.Add(icon);
        // The two sliders' callbacks share mn and mx, so each one sees the other's latest value;
        // sMin and sMax start as null so that each closure can refer to the other slider.
        int mn = curMin, mx = curMax;
        var minLbl = UITK.L("fsv", mn.ToString());
        var maxLbl = UITK.L("fsv", mx.ToString());
        IntSlider sMin = null, sMax = null;
        row.Add(minLbl);
        sMin = new IntSlider(lo, hi, mn, fillRight: true, v =>
        {
            mn = v;
            minLbl.text = mn.ToString();
            // Dragging min past max carries max along: with max 5 and min moved to 7, max becomes
            // 7 and its thumb and label move, and stage(7, 7) is sent. SetValue does not raise the
            // other slider's callback, so the two callbacks don't call each other.
            if (mx < mn) { mx = mn; sMax.SetValue(mx); maxLbl.text = mx.ToString(); }
            stage(mn, mx);
        });
        row.Add(sMin);
        sMax = new IntSlider(lo, hi, mx, fillRight: false, v =>
        {
            mx = v;
            maxLbl.text = mx.ToString();
            // Mirror of the min case: lowering max below min pulls min down to the same value.
            if (mn > mx) { mn = mx; sMin.SetValue(mn); minLbl.text = mn.ToString(); }
            stage(mn, mx);
        });
        row.Add(sMax);
        row.Add(maxLbl);
        return row;
    }

    VisualElement RarityRow(string name, string badge, string swatchClass, bool on, Action toggle)
    {
        var row = UITK.E(on ? "rar-row on" : "rar-row");
        row.Add(UITK.L("check-box", "\uf00c"));
        row.Add(UITK.L("rar-name komik", name));
        var badgeEl = UITK.L("rar-badge " + swatchClass, badge);
        row.Add(badgeEl);
        UITK.OnClick(row, toggle);
        return row;
    }

    VisualElement FltSel(string label, Action onPrev, Action onNext, Action onOpen)
    {
        var row = UITK.E("flt-sel");
        UITK.SetGradient(row, "#1E222B,#171A21");
        var prev = UITK.L("arw", "‹"); UITK.OnClick(prev, onPrev);
        row.Add(prev);
        var mid = UITK.L("fsl komik", label); UITK.OnClick(mid, onOpen);
        row.Add(mid);
        var next = UITK.L("arw", "›"); UITK.OnClick(next, onNext);
        row.Add(next);
        return row;
    }

    /// <summary>Numeric price input with a placeholder label.</summary>
    VisualElement PriceField(string placeholder, long value, System.Action<long> stage)
    {
        var tf = new TextField();
        // Zero or negative values show an empty field, so the placeholder appears.
        tf.value = value > 0 ? value.ToString() : "";
        var ph = UITK.L("search-ph", placeholder);
        ph.pickingMode = PickingMode.Ignore;
        tf.Add(ph);
        ph.style.display = string.IsNullOrEmpty(tf.value) ? DisplayStyle.Flex : DisplayStyle.None;
        tf.RegisterValueChangedCallback(e =>
        {
            ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            // If parsing fails, v is 0. Non-numeric, cleared or overflowing text therefore stages
            // 0, and negative numbers are clamped to 0.
            long.TryParse(e.newValue, out long v);
            stage(v < 0 ? 0 : v);
        });
        // Enter closes the sheet through Hide, committing the staged filters.
        TextFieldSubmit.SubmitOnEnter(tf, Hide);
        return tf;
    }

    /// <summary>Stat icon drawn from the sprite atlas as rich text.</summary>
    static VisualElement StatIcon(string spriteName) => UITK.RichText(null, "<sprite name=\"" + spriteName + "\">", 20);

    void Open()
    {
        UITK.CancelClose(sheet); // a reopen mid-close-animation must not be washed out by its tween
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each open starts the body scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // Staged values are applied at once. FinishClose runs only when CloseSheet's animation
        // completes, with 240 passed as its duration.
        presenter.Apply();
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // The presenter is told the sheet closed only after the scrim, sheet and picking mode are
        // reset.
        presenter.Closed();
    }

    /// <summary>Backend-bound source: the same MarketFiltersUI singleton the uGUI
    /// editor reads/writes. Unavailable until the home scene's market view exists.</summary>
    sealed class MarketFiltersSource : IMarketFiltersSource
    {
        /// <summary>
        /// F is looked up again on each access and is null until HomeScene and its MarketView
        /// exist. Every member except Available and LotsOpen dereferences F, so those members
        /// depend on Available being true.
        /// </summary>
        public static MarketFiltersUI F => HomeScene.Instance != null && HomeScene.Instance.MarketView != null
            ? HomeScene.Instance.MarketView.FiltersUI : null;
        public bool Available => F != null;

        public MarketFiltersStage Read()
        {
            var f = F;
            // Copies the singleton's current values into a new stage, which the sheet then edits
            // before anything is written back.
            return new MarketFiltersStage
            {
                StarsMin = f.StarsMin, StarsMax = f.StarsMax, PowerMin = f.PowerMin, PowerMax = f.PowerMax,
                DamMin = f.DamagesMin, DamMax = f.DamagesMax, Edition = f.EditionIndex,
                Sort = f.SortByIndex, Desc = f.SortByDesc, Owned = f.OwnedIndex,
                Com = f.ShowCommons, Unc = f.ShowUncommons, Rar = f.ShowRares, Leg = f.ShowLegendaries, Col = f.ShowCollectors,
                MinC = f.MinClintz, MaxC = f.MaxClintz, Format = f.FormatIndex,
                SaleKind = f.SaleKindIndex, HideNego = f.HideNegotiableSetting,
            };
        }

        /// <summary>
        /// SaleKind and HideNego are not passed here; they go to the singleton separately through
        /// SetSaleFilters.
        /// </summary>
        public void ApplyFromSheet(MarketFiltersStage s)
            => F.ApplyFromSheet(s.StarsMin, s.StarsMax, s.PowerMin, s.PowerMax, s.DamMin, s.DamMax,
                s.Com, s.Unc, s.Rar, s.Leg, s.Col, s.Edition, s.Sort, s.Desc, s.Owned,
                s.MinC, s.MaxC, s.Format);

        public void SetSaleFilters(int kind, bool hideNegotiable) => F.SetSaleFilters(kind, hideNegotiable);
        public void ResetAll() => F.ResetAllFilters();
        public bool LotsOpen => MarketHandler.LotsOpen;
        public List<int> AvailableEditionIndexes() => F.GetAvailableEditionIndexes();
        public List<string> EditionOptions() => F.GetEditionOptions();

        public List<string> FormatNames()
        {
            var names = new List<string>();
            // With no loaded formats the list comes back empty.
            if (F.Formats != null) foreach (var f in F.Formats) names.Add(f.Name);
            return names;
        }

        public int FormatIndex => F.FormatIndex;
        public void EnsureFormatsLoaded(Action onLoaded) => F.EnsureFormatsLoaded(onLoaded);
    }

    /// <summary>Opens the shared choice popup, localizing the title and key options.</summary>
    sealed class MarketFiltersHost : IMarketFiltersHost
    {
        readonly MarketFiltersSheetView view;
        public MarketFiltersHost(MarketFiltersSheetView view) { this.view = view; }
        public void Choose(MarketFilterSel sel, string titleKey, List<string> options, bool optionsAreKeys, int current)
        {
            // When the options are keys, a new localized list is built, so the caller's list is
            // left unchanged.
            var labels = options;
            if (optionsAreKeys)
            {
                labels = new List<string>();
                foreach (string o in options) labels.Add(T._(o));
            }
            // Sends the chosen index back to the presenter together with the selector it belongs
            // to.
            void pick(int i) => view.presenter.Picked(sel, i);
            if (sel == MarketFilterSel.Edition)
            {
                // Only the edition popup gets per-option sprites; if the singleton is gone, null
                // is passed in their place.
                ChoicePopupView.Show(T._(titleKey), labels,
                    MarketFiltersSource.F?.GetEditionOptionSprites(), current, pick, null);
                return;
            }
            ChoicePopupView.Show(T._(titleKey), labels, current, pick);
        }
    }

    /// <summary>Single-thumb integer slider; the fill runs from the thumb to the right
    /// or to the left edge, per instance.</summary>
    class IntSlider : VisualElement
    {
        const float THUMB = 18f;                       // keep in step with the USS
        readonly int lo, hi;
        readonly bool fillRight;
        readonly VisualElement fill, thumb;
        readonly Action<int> onChange;
        int value;

        public IntSlider(int lo, int hi, int value, bool fillRight, Action<int> onChange)
        {
            this.lo = lo; this.hi = hi; this.value = value; this.fillRight = fillRight; this.onChange = onChange;
            AddToClassList("uslider");
            Add(UITK.E("uslider-track"));
            fill = UITK.E("uslider-fill");
            Add(fill);
            thumb = UITK.E("uslider-thumb");
            Add(thumb);
            // Width is unknown until layout resolves, so Layout runs again whenever the geometry
            // changes.
            RegisterCallback<GeometryChangedEvent>(_ => Layout());
            UITK.SliderPointer(this, SetFromPointer);
        }

        /// <summary>
        /// Clamps the value and redraws without calling onChange; RangeRow relies on this when it
        /// moves the paired slider.
        /// </summary>
        public void SetValue(int v) { value = Mathf.Clamp(v, lo, hi); Layout(); }

        /// <summary>Thumb (18px) travels within the inset so its center tracks the
        /// value exactly; the fill meets the thumb center on its outer side.</summary>
        void Layout()
        {
            float w = resolvedStyle.width;
            if (w <= 0) return;
            // With lo 1, hi 9, value 5 and width 218: (5−1)/8 = 0.5, and 0.5 × 200 + 9 gives cx =
            // 109, so the thumb's left edge is at 100. When hi equals lo, cx stays at 9, half a
            // thumb in from the left.
            float cx = (hi > lo ? (value - lo) / (float)(hi - lo) : 0) * (w - THUMB) + THUMB / 2;
            thumb.style.left = cx - THUMB / 2;
            // The min slider fills from the thumb to the right edge, and the max slider fills from
            // the left edge to the thumb, so the two fills show the selected span.
            if (fillRight)
            {
                fill.style.left = cx;
                fill.style.right = 0;
                fill.style.width = StyleKeyword.Auto;
            }
            else
            {
                fill.style.left = 0;
                fill.style.width = cx;
                fill.style.right = StyleKeyword.Auto;
            }
        }

        void SetFromPointer(float localX)
        {
            float w = resolvedStyle.width;
            if (w <= 0) return;
            // This is Layout's mapping run backwards: localX 109 on a width of 218 gives t = 0.5
            // and v = round(1 + 0.5 × 8) = 5. The clamp pins presses beyond either end to lo or
            // hi.
            float t = Mathf.Clamp01((localX - THUMB / 2) / (w - THUMB));
            int v = Mathf.RoundToInt(lo + t * (hi - lo));
            // onChange only fires when the rounded value changes, but Layout always runs, so the
            // thumb snaps to the integer position after each pointer move.
            if (v != value) { value = v; Layout(); onChange?.Invoke(v); }
            else Layout();
        }
    }
}
