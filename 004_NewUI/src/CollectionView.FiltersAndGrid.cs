/*
 * Runs the collection screen's album grid. Search text, clan choice and the filter sheet all lead
 * to ApplyFiltersUITK, whose callback replaces uitkCards and calls RelayoutGrid. RelayoutGrid
 * sizes a spacer to the full grid height. Virtualize then keeps pooled, absolutely positioned
 * cells only for rows near the viewport. Each cell is filled as a list row or as a grid cell with
 * a pooled 3D card handler attached to a Card3DStage. activeCells and activeHandlers are keyed by
 * index into uitkCards, so they stay valid only while that list is unchanged. In deck mode, taps
 * toggle cards in the selected deck with flash, fly and counter-bump animations; a toggle made
 * before deck editing starts is queued and polled.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UR;
using System.Collections.Generic;
using System;
using System.Linq;
using UR.Bootstrap;
using NewUI;
using Color = UnityEngine.Color;
/// <summary>
/// UITK surface for the collection screen, hosted as a presenter view.
/// </summary>
public partial class CollectionView : View, ICollectionViewCompositionHost
{
    #region Other tabs (deck / showcase / stickerz / presets)

    /// <summary>
    /// gridBodies is cleared before dispatching, so the tab being left leaves nothing behind; any
    /// other key ends with an empty body.
    /// </summary>
    private void RenderOtherTab(string key)
    {
        gridBodies.Clear();
        if (key == "stickerz") { RenderStickerzTab(); return; }
        if (key == "showcase") { RenderShowcaseTab(); return; }
        if (key == "presets") RenderPresetsTab();
    }
	#endregion

    #region Search / filters / clan

    private void OnSearchByTextUITK(string text)
    {
        // The text is stored on the shared filter state, and the full filter is then rerun with
        // it.
        filtersUI.SearchText = text;
        ApplyFiltersUITK();
    }

    public void ApplyFiltersUITK()
    {
        // Filtering needs a clan to filter by and the cards to filter, so nothing happens until
        // both are there; the cards' load filters once they are in.
        if (currentClanUITK == null || collectionCards == null) return;
        // The filtered list is first handed to Svc.FilterCardsByCriteria and then becomes
        // uitkCards, with null turned into an empty list. The badge, grid layout and site toolbar
        // are then redrawn from it, in that order.
        filtersUI.FilterCards(currentClanUITK, collectionCards, fC =>
        {
            Svc.FilterCardsByCriteria(fC);
            uitkCards = fC ?? new List<CardInCollection>();
            RefreshFilterBadge();
            RelayoutGrid();
            RenderSiteToolbar();
        });
    }

    private void RefreshFilterBadge()
    {
        int n = filtersUI.AppliedFiltersCount();
        filterBadge.text = n.ToString();
        // The badge is hidden while no filter is applied.
        filterBadge.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void RefreshClanChip()
    {
        // Each of the four targets is null-checked on its own, so the chip and the site toolbar
        // copy update whichever of them exists.
        if (currentClanUITK == null) return;
        if (clanChipLbl != null) clanChipLbl.text = currentClanUITK.Name;
        if (clanChipIcon != null) clanChipIcon.style.backgroundImage = new StyleBackground(Svc.Clans.GetClanSpriteLow(currentClanUITK));
        if (siteClanLbl != null) siteClanLbl.text = currentClanUITK.Name;
        if (siteClanIcon != null) siteClanIcon.style.backgroundImage = new StyleBackground(Svc.Clans.GetClanSpriteLow(currentClanUITK));
    }

    private void OpenClanSelectorUITK()
    {
        // The names and icons lists are built from the same snapshot, so index i in each matches
        // clans[i], which both callbacks rely on. IndexOf gives -1 when the current clan is not
        // listed.
        var clans = Svc.Clans.Clans.ToList();
        var names = clans.Select(c => c.Name).ToList();
        var icons = clans.Select(c => Svc.Clans.GetClanSpriteLow(c, false)).ToList();
        int current = clans.IndexOf(currentClanUITK);

        // The first callback selects the clan and refilters. The second hides the choice and opens
        // the clan popup, except for a clan whose ID is 0.
        Svc.Choice(T._("Clan"), names, icons, current,
            i => { currentClanUITK = clans[i]; RefreshClanChip(); ApplyFiltersUITK(); },
            i => { if (clans[i].ID != 0) { Svc.HideChoice(); Svc.ClanPopup.ShowClan(clans[i]); } });
    }

    private void CycleViewUITK()
    {
        // The presenter switches mode first, so the glyph and the relayout both read the new
        // listView and uitkCols.
        Presenter.CycleView();
        viewCycleBtn.text = ViewCycleGlyph();
        RelayoutGrid();
    }

    /// <summary>Actual column count: at least uitkCols, widened to fit tiles of about 540 units across the scroll width, at most 14.</summary>
    private int EffCols
    {
        get
        {
            if (listView) return 1;
            float vw = gridScroll != null ? gridScroll.contentViewport.layout.width : 0f;
            // A width of 1 or less means layout has not run, so the base count is used. Example:
            // with uitkCols 3, tiles are 180 wide; a 900-wide viewport gives 5 columns, while a
            // 400-wide one rounds to 2 and is clamped up to 3.
            if (vw <= 1f) return uitkCols;
            float adaptiveTileW = 540f / uitkCols;
            return Mathf.Clamp(Mathf.RoundToInt(vw / adaptiveTileW), uitkCols, 14);
        }
    }

    private string ViewCycleGlyph()
    {
        if (listView) return "\uF0C9";
        // One glyph is used for list view, one for three columns, and one for any other column
        // count.
        return uitkCols == 3 ? "\uF009" : "\uF00A";
    }

    private void LoadViewPrefs() { Presenter.ApplyViewPref(PlayerPrefs.GetString(VIEW_PREFS_KEY, "")); }

    private void OpenFiltersUITK()
    {
        if (Svc.FiltersSheet != null) Svc.FiltersSheet.Show();
    }
	#endregion

    #region Virtualisation

    private void EnsureStages()
    {
        // Both stages are created lazily, once each. The grid stage sizes cards from their slots.
        // The deck stage gets a fixed CardScale from its ortho size: OrthoSize 1 gives 0.045 / 2 =
        // 0.0225.
        if (gridStage == null)
            gridStage = new NewUI.Card3DStage(this, cardPrefab, GRID_ISO_OFFSET, "CollectionGrid") { SizeFromSlot = true };
        if (deckCardStage == null)
        {
            deckCardStage = new NewUI.Card3DStage(this, cardPrefab, DK_ISO_OFFSET, "DeckComposition");
            deckCardStage.CardScale = 0.045f / (2f * deckCardStage.OrthoSize);
        }
    }

    private void SyncRtClip()
    {
        // Keeps the render-texture clip over the visible area: the grid area on the Album tab,
        // gridBodies on other tabs. Coordinates are taken in the clip parent's space, falling back
        // to uiRoot when it has no parent.
        if (rtClip == null || gridStage == null || gridStage.Layer == null || uiRoot == null) return;
        VisualElement visible = GridActive ? gridArea : gridBodies;
        if (visible == null) return;
        var parent = rtClip.parent;
        if (parent == null) parent = uiRoot;
        Rect b = visible.worldBound, pb = parent.worldBound;
        // Before layout, the bounds are NaN or near zero, so nothing is written until both rects
        // are laid out.
        if (float.IsNaN(b.x) || float.IsNaN(pb.x) || b.width <= 1f || pb.width <= 1f) return;
        float vx = b.x - pb.x, vy = b.y - pb.y;
        rtClip.style.left = vx;
        rtClip.style.top = vy;
        rtClip.style.width = b.width;
        rtClip.style.height = b.height;
        // The stage layer fills the clip from its origin, so both share the visible area's size.
        var layer = (VisualElement)gridStage.Layer;
        layer.style.left = 0f;
        layer.style.top = 0f;
        layer.style.width = b.width;
        layer.style.height = b.height;
    }

    private bool GridActive { get { return colTab == "album"; } }

    /// <summary>Space the virtualised grid must leave at its top for the content inside gridContent above it: the Album toolbar, then the Deck header.</summary>
    private float GridTopOffset()
    {
        float off = 0f;
        // The toolbar counts only while it is displayed and inside gridContent, and its margins
        // are included. For the deck header, only its height is added. Non-finite or zero heights
        // add nothing.
        if (albumToolbar != null && albumToolbar.parent == gridContent && albumToolbar.resolvedStyle.display != DisplayStyle.None)
        {
            var tb = albumToolbar.resolvedStyle;
            float h = tb.height + tb.marginTop + tb.marginBottom;
            if (Finite(h) && h > 0f) off += h;
        }
        if (deckHeader == null || deckHeader.resolvedStyle.display == DisplayStyle.None) return off;
        float dh = deckHeader.resolvedStyle.height;
        if (!Finite(dh) || dh <= 0f) return off;
        return off + dh;
    }

    /// <summary>
    /// Grid cells split the viewport width, minus CellActionsHeight, after 9-unit gutters between
    /// columns; 5 columns take 4 gutters, or 36 units. A list row spans that whole width.
    /// </summary>
    private float CellWidth(float vw) { return listView ? vw - CellActionsHeight : (vw - CellActionsHeight - 9f * (EffCols - 1)) / EffCols; }
    private float CellHeight(float vw) { return listView ? 78f : CellWidth(vw) / CARD_ASPECT; }
    /// <summary>
    /// Each row adds a 9-unit gutter, and in grid deck mode also room for the action strip.
    /// </summary>
    private float RowHeight(float vw) { return CellHeight(vw) + 9f + (!listView && deckMode ? CellActionsHeight : 0f); }

    /// <summary>The cell's copies tag, for owned cards that are not INK.</summary>
    private void AddCellCopies(VisualElement cell, CardInCollection c)
    {
        int owned = c.Card.CollectionData != null ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0;
        // INK copies (state "i") get no copies tag here.
        if (owned <= 0 || c.State == "i") return;
        cell.Add(CopiesTag(Composition.Capabilities.CopiesInCorner ? "cc-copies cc-copies--corner komik" : "cc-copies komik", owned));
    }

    private static Label CopiesTag(string cls, int owned)
    {
        Label tag = UITK.L(cls, "");
        UITKCards.SetCopiesTag(tag, owned);
        // Ignoring picking lets a tap on the tag reach the cell beneath.
        tag.pickingMode = PickingMode.Ignore;
        return tag;
    }

    /// <summary>The cell's action strip: the deck toggle only. Deck mode only, and only for cards actually owned.</summary>
    private void AddCellActions(VisualElement cell, int i, CardInCollection c)
    {
        if (!deckMode) return;
        int owned = c.Card.CollectionData != null ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0;
        if (owned <= 0) return;

        var row = UITK.E("cc-acts");
        // inDeck picks the toggle's style and sign: minus when the card is already in the selected
        // deck, plus otherwise, including when no deck is being edited.
        bool inDeck = deckbuilderUI != null && deckbuilderUI.IsEditingDeck() && deckbuilderUI.IsCardContainedInSelectedDeck(c);
        var deckBtn = UITK.Btn(inDeck ? "cc-act cc-act-deck on" : "cc-act cc-act-deck",
                               (inDeck ? "− " : "+ ") + T._("Deck"),
                               () => {
                                   // State is read again at tap time. With no deck being edited,
                                   // the toggle is queued. Otherwise it runs at once, and the cell
                                   // is refilled so the label and in-deck mark follow.
                                   if (deckbuilderUI == null || !deckbuilderUI.IsEditingDeck()) { ToggleWhenDeckReady(i); return; }
                                   ToggleInDeck(i);
                                   if (activeCells.ContainsKey(i)) PopulateCell(i);
                               });
        row.Add(deckBtn);
        // The strip sits on the card, so a tap on it must not also open the card behind it.
        foreach (var kid in row.Children())
            kid.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        row.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        // In the trickle-down phase the cell, as ancestor, clears the flag first, and this handler
        // then sets it. A press on the strip therefore leaves cellButtonPress set, and CellClicked
        // drops the matching click if it reaches the cell.
        row.RegisterCallback<PointerDownEvent>(e => { CellButtonPressedAt = Time.realtimeSinceStartup; cellButtonPress = true; }, TrickleDown.TrickleDown);

        cell.Add(row);
    }

    /// <summary>After rebuilding the grid at a new tile size, put back the line the reader was on by scaling the scroll offset below the top content by the ratio of the row heights.</summary>
    private void KeepReaderRow(float rowBefore, float vw)
    {
        // Without a usable earlier height, or with a change under half a unit, rows have not
        // moved, so only the live cells are refilled. Otherwise the offset is read before
        // RelayoutGrid changes the content height.
        float rowAfter = vw > 1f ? RowHeight(vw) : 0f;
        if (rowBefore <= 1f || Mathf.Abs(rowAfter - rowBefore) < 0.5f)
        {
            foreach (int idx in activeCells.Keys.ToList()) PopulateCell(idx);
            return;
        }
        float topOffset = GridTopOffset();
        float y = gridScroll.scrollOffset.y;
        RelayoutGrid();
        // Example: top offset 60, scroll 1060, rows going from 250 to 200; the reader was 4 rows
        // in, so the new offset is 60 + 1000 / 250 * 200 = 860. An offset still inside the top
        // content is left alone.
        if (y > topOffset + 1f)
            gridScroll.scrollOffset = new Vector2(gridScroll.scrollOffset.x, topOffset + (y - topOffset) / rowBefore * rowAfter);
    }

    private void RelayoutGrid()
    {
        if (gridScroll == null || !GridActive) return;
        float vw = gridScroll.contentViewport.layout.width;
        // Until the viewport has a width, the relayout is scheduled again through gridScroll.Once.
        // Any earlier pending retry is paused, so only one waits.
        if (float.IsNaN(vw) || vw <= 1f) { relayoutRetry?.Pause(); relayoutRetry = gridScroll.Once(() => RelayoutGrid()); return; }
        // The Pro view replaces the virtualised grid: its cells are cleared and the spacer
        // collapses to zero.
        if (ProActive)
        {
            ClearActiveGrid();
            gridSpacer.style.height = 0f;
            RenderPro();
            return;
        }
        HidePro();
        // The spacer gives the scroll view the height of every row, even though only some cells
        // exist. For example, 23 cards at 5 columns make 5 rows, so the height is 5 row heights
        // plus GRID_PAD.
        int rows = Mathf.CeilToInt(uitkCards.Count / (float)EffCols);
        gridSpacer.style.height = rows * RowHeight(vw) + GRID_PAD;
        ClearActiveGrid();
        Virtualize();
    }

    private void Virtualize()
    {
        int first;
        int last;
        if (gridScroll == null || !GridActive || uitkCards.Count == 0) return;
        if (ProActive) return;
        float vw = gridScroll.contentViewport.layout.width;
        float vh = gridScroll.contentViewport.layout.height;
        if (float.IsNaN(vw) || vw <= 1f) return;
        int cols = EffCols;
        float cellW = CellWidth(vw);
        float cellH = CellHeight(vw);
        float rowH = RowHeight(vw);
        // viewTop is measured from the grid's top, below the top content. While that content is
        // still in view, viewTop is negative, and the viewport height is cut by that amount so
        // only the part showing grid is counted.
        float viewTop = gridScroll.scrollOffset.y - GridTopOffset(), viewH = vh + Mathf.Min(0f, viewTop);
        if (viewTop < 0f) viewTop = 0f;
        // One extra row is kept above and below. Example: row height 250, viewTop 1000, viewport
        // 800, 5 columns gives firstRow 3 and lastRow 8, so indices 15 to 44 are live, capped at
        // the last card.
        int firstRow = Mathf.Max(0, Mathf.FloorToInt(viewTop / rowH) - 1);
        int lastRow = Mathf.FloorToInt((viewTop + Mathf.Max(0f, viewH)) / rowH) + 1;
        first = firstRow * cols;
        last = Mathf.Min(uitkCards.Count - 1, (lastRow + 1) * cols - 1);

        // Cells outside the range are recycled first, so the pool can supply the new ones.
        var gone = activeCells.Keys.Where(i => i < first || i > last).ToList();
        foreach (int i in gone) RecycleCell(i);

        // Any recycled or added cell changes the set of navigable elements, which is when focus is
        // restored.
        bool added = gone.Count > 0;
        for (int i = first; i <= last; i++)
        {
            // Cells already live are only moved, keeping their content and 3D card.
            if (activeCells.ContainsKey(i)) { PositionCell(i, cellW, cellH, rowH); continue; }
            added = true;

            var cell = cellPool.Count > 0 ? cellPool.Pop() : NewCell();
            cell.style.display = DisplayStyle.Flex;
            activeCells[i] = cell;
            gridContent.Add(cell);
            // userData carries the card index that the click, hover and long-press handlers read
            // back.
            cell.userData = i;
            cell.RegisterCallback<ClickEvent>(CellClicked);
            cell.RegisterCallback<PointerEnterEvent>(CellHoverIn);
            cell.RegisterCallback<PointerLeaveEvent>(CellHoverOut);
            PositionCell(i, cellW, cellH, rowH);
            PopulateCell(i);
        }
        if (added) RefocusSoon();
    }

    /// <summary>Once the cells have changed, put the navigation focus back after the rebuild has settled.</summary>
    private void RefocusSoon()
    {
        if (gridScroll == null) return;
        // The refocus is run through gridScroll.Once, after this call returns, and does nothing
        // without a UINavMng instance.
        gridScroll.Once(() => UINavMng.Instance?.RefocusAfterRebuild());
    }

    private VisualElement NewCell()
    {
        var cell = new VisualElement();
        cell.style.position = Position.Absolute;
        cell.pickingMode = PickingMode.Position;
        cell.MakeNavigable();
        // A press on the cell itself clears any press left over from the action strip.
        cell.RegisterCallback<PointerDownEvent>(_ => cellButtonPress = false, TrickleDown.TrickleDown);
        // A long press opens the card sheet.
        cell.OnLongPress(() =>
        {
            // A pooled cell may have been reused, so the index is read from userData at press time
            // and checked against the current list. longPressed makes CellClicked swallow the
            // click that ends this 500 ms hold.
            if (cell.userData is not int i || i < 0 || i >= uitkCards.Count) return;
            longPressed = true;
            OpenCardSheet(uitkCards[i]);
        }, 500);
        return cell;
    }

    private void PopulateCell(int i)
    {
        var cell = activeCells[i];
        // A pooled cell may still hold content and mode classes from another card or view, so all
        // are stripped before the new fill.
        cell.Clear();
        cell.RemoveFromClassList("cc-3d");
        cell.RemoveFromClassList("cl-row");
        cell.RemoveFromClassList("ic-ow");

        var cc = uitkCards[i];
        // The nav key follows the card ID, not the cell index, which changes as cells are
        // recycled.
        var navKey = cc.Card != null ? "card:" + cc.Card.ID : null;
        cell.SetNavKey(navKey);
        if (listView)
        {
            cell.AddToClassList("cl-row");
            int listOwned = cc.Card.CollectionData != null ? cc.Card.CollectionData.GetOwnedForLevel(cc.Level, cc.State) : 0;
            // List rows show an x-count only when more than one copy is owned.
            UITKCards.FillOwnedCartouche(cell, cc.Card, cc.Level, cc.State, listOwned > 1 ? "x" + BradaRio.GetCleanNumber(listOwned) : null, cc.Card.Name);
        }
        else
        {
            cell.AddToClassList("cc-3d");
            // Grid cells get a pooled 3D card handler, then the slab fallback, copies tag and
            // action strip.
            AssignHandler(i);
            AddIleSlabFallback(cell, cc);
            AddCellCopies(cell, cc);
            AddCellActions(cell, i, cc);
        }
        // in-deck is recomputed on every fill, so a recycled cell never keeps another card's mark.
        cell.EnableInClassList("in-deck", deckMode && deckbuilderUI != null && deckbuilderUI.IsEditingDeck() && deckbuilderUI.IsCardContainedInSelectedDeck(cc));
    }

    /// <summary>For an owned INK card, when the Ile slab is not available, put a plain slab (with its serial) on the cell.</summary>
    private static void AddIleSlabFallback(VisualElement cell, CardInCollection c)
    {
        if (c?.Card == null) return;
        int owned = c.Card.CollectionData != null ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0;
        // Only owned INK copies get the slab, only while IleSlab is not available, and a serial of
        // 0 or less shows no number.
        if (owned <= 0 || c.State != "i" || IleSlab.Available) return;
        var slab = new VisualElement() { pickingMode = PickingMode.Ignore };
        slab.AddToClassList("card-slab");
        if (c.Serial > 0)
        {
            var serial = new Label("#" + c.Serial);
            serial.AddToClassList("card-slab-serial");
            serial.pickingMode = PickingMode.Ignore;
            slab.Add(serial);
        }
        cell.Add(slab);
    }

    private void PositionCell(int i, float cellW, float cellH, float rowH)
    {
        var cell = activeCells[i];
        int cols = EffCols;
        // Maps index to grid position: with 5 columns, card 7 is row 1, column 2, so left is
        // GRID_PAD + 2 × (cellW + 9).
        int r = i / cols, c = i % cols;
        cell.style.left = GRID_PAD + c * (cellW + 9f);
        // Rows start below the top content given by GridTopOffset.
        cell.style.top = GridTopOffset() + GRID_PAD + r * rowH;
        cell.style.width = cellW;
        cell.style.height = cellH;
    }

    private void CellHoverIn(PointerEnterEvent e) { SetCellHover((e.currentTarget as VisualElement), true); }
    private void CellHoverOut(PointerLeaveEvent e) { SetCellHover((e.currentTarget as VisualElement), false); }
    private void SetCellHover(VisualElement ve, bool on)
    {
        // Hover is forwarded to the spawned card of the handler at that index; cells without one
        // do nothing.
        if (!(ve?.userData is int i) || !activeHandlers.TryGetValue(i, out var h) || h == null) return;
        var card = h.SpawnedCard; if (card == null) return;
        if (on) card.OnHover(); else card.OnUnhover();
    }

    private void RefreshTopButton()
    {
        if (gridTopBtn == null || gridScroll == null) return;
        float vh = gridScroll.contentViewport.layout.height;
        // The back-to-top button shows once scrolled past half a viewport: past 400 for a viewport
        // 800 high.
        bool on = !float.IsNaN(vh) && gridScroll.scrollOffset.y > vh * 0.5f;
        gridTopBtn.EnableInClassList("on", on);
    }

	private void CellClicked(ClickEvent e)
    {
        // A click that ends a long press, or that began on the action strip, was already handled,
        // so the flag is reset and the click dropped.
        if (longPressed) { longPressed = false; return; }
        if (cellButtonPress) { cellButtonPress = false; return; } // the action strip owns these taps
        if ((e.currentTarget as VisualElement)?.userData is not int i) return;
        // The index is checked because uitkCards may have been replaced since the cell was filled.
        if (i < 0 || i >= uitkCards.Count) return;
        // In deck mode a tap toggles the card in the deck; otherwise it opens the card sheet.
        if (deckMode)
        {
            if (deckbuilderUI == null || !deckbuilderUI.IsEditingDeck()) { ToggleWhenDeckReady(i); return; }
            ToggleInDeck(i);
            return;
        }
        OpenCardSheet(uitkCards[i]);
    }

    private static void OpenCardSheet(CardInCollection c)
    {
        Svc.InfoCard.ShowCardInfos(c.Card, "#owned", c.Level, c.State);
        Svc.InfoCard.SetCardSerial(c.Serial);
    }

    private void ToggleInDeck(int i)
    {
        CardInCollection c = uitkCards[i];
        bool added = false, removed = false;
        // A card already in the deck is removed. Otherwise it is added only when
        // HasMaxCardInSelectedDeck reports false for the owned count. When neither happens, no
        // flash plays, but the marks and header still refresh.
        if (deckbuilderUI.IsCardContainedInSelectedDeck(c))
        {
            deckbuilderUI.RemoveCardFromSelectedDeck(c);
            removed = true;
        }
        else if (!deckbuilderUI.HasMaxCardInSelectedDeck(c.Card.ID, c.Level, c.State, c.Card.CollectionData != null ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0))
        {
            deckbuilderUI.AddCardToSelectedDeck(c.Card, c.Level, c.State);
            added = true;
        }
        if (activeHandlers.TryGetValue(i, out var handler))
            handler.UpdateCollectionCardState();
        RefreshInDeckMarks();
        // The flash key names the added copy as id:level:state, for example 12:3:i, before
        // RenderDeckHeader runs.
        if (added) deckFlashKey = DeckFlashKey(c.Card.ID, c.Level, c.State);
        RenderDeckHeader();
        // An added card flies to the deck bar, and the counter bumps when it lands; a removal
        // bumps the counter at once.
        if (added && activeCells.TryGetValue(i, out var cell)) FlyToDeckBar(cell, c);
        else if (removed) BumpDeckCount();
        if (added | removed) FlashCell(i, added ? "cc-flash-in" : "cc-flash-out");
    }

    /// <summary>When no deck is being edited yet, queue the toggle: it runs once editing has begun, polled every 100 ms and given up after 3 seconds.</summary>
    private void ToggleWhenDeckReady(int i)
    {
        // A new queued toggle replaces any pending one, so only the latest tap waiting for a deck
        // is applied.
        toggleWhenReady?.Pause();
        float t0 = Time.realtimeSinceStartup;
        toggleWhenReady = uiRoot.schedule.Execute(() =>
        {
            if (Time.realtimeSinceStartup - t0 > 3f) { toggleWhenReady.Pause(); return; }
            // The index is checked against the list as it stands when editing begins.
            if (deckbuilderUI == null || !deckbuilderUI.IsEditingDeck() || i >= uitkCards.Count) return;
            toggleWhenReady.Pause();
            ToggleInDeck(i);
            if (activeCells.ContainsKey(i)) PopulateCell(i);
        }).Every(100);
    }

    private static string DeckFlashKey(int id, int level, string state) { return id + ":" + level + ":" + state; }

    /// <summary>A quick one-shot flash class on the cell: in when a card was added, out when it was removed.</summary>
    private void FlashCell(int i, string cls)
    {
        if (!activeCells.TryGetValue(i, out var cell)) return;
        // Both flash classes are removed first, so a quick add-then-remove restarts with only the
        // newest class, which is removed after 650 ms.
        cell.RemoveFromClassList("cc-flash-in");
        cell.RemoveFromClassList("cc-flash-out");
        cell.AddToClassList(cls);
        cell.Once(() => cell.RemoveFromClassList(cls), 650);
    }

    /// <summary>A ghost card lifts off the grid cell, moves to the deck bar and scales down into the card counter, which pops once it lands.</summary>
    private void FlyToDeckBar(VisualElement from, CardInCollection c)
    {
        // If the counter or the source cell is not on a panel, there is nothing to fly between, so
        // only the counter bumps.
        if (deckBarCardCount == null || deckBarCardCount.panel == null || from.panel == null) { BumpDeckCount(); return; }
        var src = uiRoot.WorldToLocal(from.worldBound);
        var ghost = UITK.CardThumb(c.Card, c.Level, "dk-fly");
        ghost.pickingMode = PickingMode.Ignore;
        ghost.style.position = Position.Absolute;
        ghost.style.width = src.width;
        ghost.style.height = src.height;
        ghost.style.left = src.x;
        ghost.style.top = src.y;
        uiRoot.Add(ghost);
        var start = src.center;
        float t = 0f;
        IVisualElementScheduledItem fly = null;
        fly = ghost.schedule.Execute(() =>
        {
            // Each tick advances t by unscaled frame time capped at 1/30 s, so one long frame
            // cannot skip most of the flight, which lasts about DeckFlySeconds.
            t += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f) / DeckFlySeconds;
            float k = Mathf.Clamp01(t);
            // Smoothstep easing: k = 0.25 gives a = 0.15625 and k = 0.5 gives 0.5, so motion
            // starts and ends slowly while scale falls to 0.18 and opacity to 0.7.
            float a = k * k * (3f - 2f * k);
            float sc = Mathf.Lerp(1f, 0.18f, a);
            Vector2 to = start;
            var counter = deckBarCardCount;
            // The target is re-read every tick, so the ghost follows the counter if it moves;
            // without a laid-out counter, the ghost stays at its start.
            if (counter != null && counter.panel != null) { var r = counter.worldBound; if (!float.IsNaN(r.width) && r.width > 0f) to = uiRoot.WorldToLocal(r).center; }
            var p = Vector2.Lerp(start, to, a);
            ghost.style.left = p.x - src.width * 0.5f;
            ghost.style.top = p.y - src.height * 0.5f;
            ghost.style.scale = new Scale(new Vector2(sc, sc));
            ghost.style.opacity = Mathf.Lerp(1f, 0.7f, a);
            // Once t reaches 1, the ghost is removed and the counter bumps.
            if (t < 1f) return;
            fly.Pause();
            ghost.RemoveFromHierarchy();
            BumpDeckCount();
        }).Every(0);
    }

    private void BumpDeckCount()
    {
        var target = deckBarCardCount;
        if (target == null || target.panel == null) return;
        float t = 0f;
        IVisualElementScheduledItem bump = null;
        bump = target.schedule.Execute(() =>
        {
            t += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f) / DeckBumpSeconds;
            // The scale follows a half sine: 1 at both ends and largest halfway. Afterwards the
            // inline scale is cleared, so the stylesheet value applies again.
            float s = 1f + DeckBumpSeconds * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
            target.style.scale = new Scale(new Vector2(s, s));
            if (t < 1f) return;
            bump.Pause();
            target.style.scale = StyleKeyword.Null;
        }).Every(0);
    }

    /// <summary>Called when a deck is edited elsewhere: re-mark the open grid, refresh the header and pop the counter. No-op unless the collection is built.</summary>
    public void RefreshDeckAfterExternalEdit()
    {
        if (!collectionUIBuilt) return;
        RefreshCardStates();
        RenderDeckHeader();
        BumpDeckCount();
    }

    private void AssignHandler(int i)
    {
        if (i < 0 || i >= uitkCards.Count) return;
        // An index that already has a handler keeps it; otherwise one comes from the pool or is
        // instantiated.
        var h = activeHandlers.TryGetValue(i, out var existing) ? existing : (handlerPool.Count > 0 ? handlerPool.Pop() : NewHandler());
        h.gameObject.SetActive(true);
        // This follows the same capability that makes AddCellCopies put the count in a corner tag.
        h.SuppressOwnedCount = Composition.Capabilities.CopiesInCorner;
        h.SetCard(uitkCards[i], false);
        activeHandlers[i] = h;
        // The handler is attached to the grid stage only while its cell is live.
        if (activeCells.TryGetValue(i, out var cell)) gridStage.Attach(cell, h);
    }

    private CollectionCardHandlerPrefab NewHandler()
    {
        // New handlers are parented under uitkHandlerRoot without keeping world position; the
        // prefab must carry CollectionCardHandlerPrefab.
        var go = UnityEngine.Object.Instantiate(cardPrefab, uitkHandlerRoot, false);
        return go.GetComponent<CollectionCardHandlerPrefab>();
    }
    #endregion
}
