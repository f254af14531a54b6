using System;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Bootstrap;
    public partial class CollectionView : View, ICollectionViewCompositionHost {

        // ── UITK collection view builder ──
        // Tabs + toolbar + deck header + grid + tab bodies, all UITK. The card grid is a
        // ScrollView with rows materialized by visibility (Virtualize).
        private void BuildCollectionUITK() {
            // Building runs only once. Later calls return early, so callbacks and scheduled ticks
            // are not registered twice.
            if (collectionUIBuilt) return;
            uiRoot = uiDocument.rootVisualElement;
            // The root is cleared first, so elements from the document's own tree do not stay next
            // to the built UI.
            uiRoot.Clear();
            if (uiTheme != null && !uiRoot.styleSheets.Contains(uiTheme)) uiRoot.styleSheets.Add(uiTheme);
            PlatformStyles.Add(uiRoot);
            uiRoot.AddToClassList("root"); uiRoot.AddToClassList("topbar-root");
            UITK.ApplyScreenRoot(uiRoot);
            // clip layer the grid stage renders into; it ignores pointer input
            rtClip = UITK.E("col-rt-clip");
            // The clip layer ignores the pointer, so clicks pass through to the grid and toolbar
            // above it.
            rtClip.pickingMode = PickingMode.Ignore;
            uiRoot.Add(rtClip);
            EnsureStages();
            gridStage.EnsureLayer(rtClip, 0, "col-rt");
            var col = UITK.E("col-root");
            col.style.flexGrow = 1;
            Composition.DecorateColumn(col);
            uiRoot.Add(col);

            // tabs
            var tabs = UITK.E("ctabs");
            colTabChips.Clear();
            tabs.Add(ColTab("album", "\uE4DF", T._("Album")));
            tabs.Add(ColTab("stickerz", "\uF249", T._("Stickerz")));
            tabs.Add(ColTab("showcase", "\uF480", T._("Showcase")));
            tabs.Add(ColTab("presets", "\uF0CA", T._("Presets")));
            col.Add(tabs);

            // toolbar
            albumToolbar = UITK.E("alb-toolbar");
            var clan = UITK.E("chip clan-chip");
            clanChipIcon = UITK.ImgIcon("chip-img", null); clan.Add(clanChipIcon);
            clanChipLbl = UITK.L("chip-lbl", "—"); clan.Add(clanChipLbl);
            UITK.OnClick(clan, OpenClanSelectorUITK);
            albumToolbar.Add(clan);
            var search = UITK.E("search");
            search.Add(UITK.L("", "\uF002"));
            searchInput = new TextField { isDelayed = false };
            searchInput.AddToClassList("col-search-input");
            searchPh = UITK.L("search-ph", T._("Search a character, a power, a bonus…"));
            searchPh.pickingMode = PickingMode.Ignore;
            searchInput.Add(searchPh);
            searchInput.RegisterValueChangedCallback(e => {
                searchPh.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
                OnSearchByTextUITK(e.newValue);
            });
            TextFieldSubmit.SubmitOnEnter(searchInput);
            searchInput.style.flexGrow = 1;
            search.Add(searchInput);
            albumToolbar.Add(search);
            viewCycleBtn = UITK.Btn("icon-btn", "\uF009", CycleViewUITK);
            albumToolbar.Add(viewCycleBtn);
            var fil = UITK.E("icon-btn");
            fil.Add(UITK.L("", "\uF1DE"));
            filterBadge = UITK.L("fbadge", "0"); filterBadge.style.display = DisplayStyle.None;
            fil.Add(filterBadge);
            UITK.OnClick(fil, OpenFiltersUITK);
            albumToolbar.Add(fil);
            albumToolbar.Add(BuildDeckToggle());
            col.Add(albumToolbar);

            // The toolbar built above is swapped for the site toolbar, which takes the
            // search box over, at the same place in the column.
            int at = col.IndexOf(albumToolbar);
            albumToolbar.RemoveFromHierarchy();
            // The search box is detached from the old toolbar so BuildSiteToolbar can put it
            // somewhere else. An element has only one parent.
            search.RemoveFromHierarchy();
            albumToolbar = BuildSiteToolbar(search);
            col.Insert(at, albumToolbar);

            // Deck header sits above the grid, inside the scroll content; hidden until deck mode.
            deckHeader = UITK.E("deck-hd");
            deckHeader.style.display = DisplayStyle.None;
            deckDrop = UITK.E("deck-drop");
            deckHeaderInner = UITK.E("deck-hd-in");
            BuildDeckBar(col);
            // Pool label + hint above the card grid, inside the deck drop.
            poolHeader = UITK.E("pool-hd");
            poolHeader.Add(UITK.L("pool-hl", T._("Collection")));
            poolHeader.Add(UITK.L("pool-hint", T._("Tap a card to add or remove it")));
            deckDrop.Add(poolHeader);
            deckHeader.Add(deckDrop);
            // the drop's height lands during layout; keep the header's height in sync
            deckDrop.RegisterCallback<GeometryChangedEvent>(_ => SyncDeckHeight());

            // grid (scroll with materialized rows). The deck panel and its tab are
            // children of the same grid-area, on top of the grid.
            gridArea = UITK.E("col-grid-area");
            gridArea.style.flexGrow = 1;
            gridScroll = new ScrollView(ScrollViewMode.Vertical);
            gridScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            gridScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // A min-height of 0 lets the scroll view shrink inside the flex column. Without it,
            // its content could push the column taller than the screen.
            gridScroll.style.flexGrow = 1; gridScroll.style.minHeight = 0;
            UITK.EnableDragScroll(gridScroll); // touch drag scrolling
            gridScroll.verticalScroller.valueChanged += _ => Virtualize();
            gridScroll.verticalScroller.valueChanged += _ => RefreshTopButton();
            RegisterDeckAutoFold(gridScroll);
            gridContent = gridScroll.contentContainer;
            gridContent.Add(deckHeader);
            gridSpacer = UITK.E(null); gridContent.Add(gridSpacer);
            // Touch-first: the toolbar scrolls WITH the grid, and the grid
            // re-virtualizes when its size changes.
            if (UITK.TouchFirst) {
                albumToolbar.RemoveFromHierarchy();
                // In touch-first mode the toolbar is the first child of the scroll content, above
                // the deck header. Its resize moves every row, so the grid re-virtualizes.
                gridContent.Insert(0, albumToolbar);
                albumToolbar.RegisterCallback<GeometryChangedEvent>(_ => Virtualize());
            }
            gridArea.Add(gridScroll);
            // the scroll-to-top FA button, an absolute child of the grid area
            // (refreshed by the grid scroll handler above).
            gridTopBtn = UITK.L("fa col-top-btn", "\uF0D8");
            UITK.OnClick(gridTopBtn, () => { if (gridScroll != null) gridScroll.scrollOffset = Vector2.zero; RefreshTopButton(); });
            gridArea.Add(gridTopBtn);
            gridArea.Add(deckPanel);
            gridArea.Add(BuildDeckTab());
            col.Add(gridArea);

            // Body for the Showcase / Presets / Stickerz tabs, hidden while the album shows.
            gridBodies = UITK.E("col-tab-body");
            gridBodies.style.flexGrow = 1; gridBodies.style.display = DisplayStyle.None;
            Composition.MountBodies(col, gridBodies);

            // Re-sync the clip and reflow the grid whenever the root's size changes.
            if (rootGeomCb != null) uiRoot.UnregisterCallback(rootGeomCb);
            rootGeomCb = _ => { SyncRtClip(); if (GridActive) RelayoutGrid(); };
            uiRoot.RegisterCallback(rootGeomCb);
            gridArea.RegisterCallback<GeometryChangedEvent>(_ => SyncRtClip());
            gridBodies.RegisterCallback<GeometryChangedEvent>(_ => SyncRtClip());
            // Row geometry follows the scroll viewport.
            gridScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => {
                if (GridActive) RelayoutGrid();
            });
            // The scroll follows the header's height first, and the grid re-virtualizes after
            // that. This way the visible rows are worked out from the corrected offset.
            deckHeader.RegisterCallback<GeometryChangedEvent>(evt => { FollowDeckHeight(evt.oldRect.height, evt.newRect.height); if (GridActive) Virtualize(); });

            if (uitkHandlerRoot == null) {
                var hr = new GameObject("UITKCardHandlers"); hr.transform.SetParent(transform, false);
                uitkHandlerRoot = hr.transform;
            }

            // the grid stage layer repaints every frame.
            rtRepaint?.Pause();
            // Any earlier schedule is paused before a new one is made, so only one repaint tick
            // and one world tick run.
            rtRepaint = ((VisualElement)gridStage.Layer).schedule.Execute(() => ((VisualElement)gridStage.Layer).MarkDirtyRepaint()).Every(0);
            // world tick every frame.
            worldTick?.Pause();
            worldTick = uiRoot.schedule.Execute(WorldTick).Every(0);

            collectionUIBuilt = true;
        }

        private VisualElement ColTab(string key, string faGlyph, string label) {
            // The chip starts active when its key matches the current tab.
            var t = UITK.E(key == colTab ? "chip act" : "chip");
            if (!string.IsNullOrEmpty(faGlyph)) t.Add(UITK.L("fa chip-lbl chip-glyph", faGlyph));
            t.Add(UITK.L("chip-lbl", label));
            UITK.OnClick(t, () => SwitchColTab(key));
            // The key is kept in userData. SwitchColTab reads it back to mark the active chip.
            t.userData = key;
            colTabChips.Add(t);
            return t;
        }

        /// <summary>
        /// Opens a collection tab from outside the collection screen. When the presenter
        /// answers the request with the deck, the Album tab opens with deck mode on.
        /// While the view isn't live only the presenter is told.
        /// </summary>
        public void OpenColTab(string key) {
            bool live = collectionUIBuilt && isActiveAndEnabled;
            bool asked = Presenter.RequestTab(key, live);
            // When the presenter answers with the deck, the requested key is replaced by Album.
            // Deck mode is then switched on after the tab switch, without animation, because the
            // view is only just being shown.
            if (asked) key = "album";
            if (!live) return;
            SwitchColTab(key);
            if (asked) SetDeckMode(true, animate: false);
        }

        private void SwitchColTab(string key) {
            // The presenter may refuse a tab. In that case the chips, bodies and handlers stay as
            // they were.
            if (!Presenter.SelectTab(key, prPendingOpen != null)) return;
            foreach (var t in colTabChips) t.EnableInClassList("act", (string)t.userData == key);
            bool album = key == "album";
            albumToolbar.style.display = album ? DisplayStyle.Flex : DisplayStyle.None;
            Composition.SyncTab(key);
            gridArea.style.display = album ? DisplayStyle.Flex : DisplayStyle.None;
            gridBodies.style.display = album ? DisplayStyle.None : DisplayStyle.Flex;
            // Any running deck tween is stopped and its flags are reset. Otherwise a tween left
            // mid-flight could later run FinishDeckClose or a height sync on a tab that no longer
            // shows the header.
            deckAnim?.Pause(); deckAnimEnd?.Pause(); deckAnimating = false; deckOpening = false;
            deckBar.style.display = album && deckMode ? DisplayStyle.Flex : DisplayStyle.None;
            SetDeckPanelOpen(album && deckMode && !deckBarFolded, false);
            if (!album) ClearDeckHandlers();
            else if (deckMode) {
                Telemetry.ScreenView("deck_editor", null);
                EnsureDeckLoadedUITK();
            }
            // Leaving the Showcase tab drops its handlers.
            if (key != "showcase") ClearShowcaseHandlers();
            // The grid stage's SlabIle flag is on only while the Showcase tab is active.
            if (gridStage != null) gridStage.SlabIle = key == "showcase";
            // The same for the Presets tab's handlers.
            if (key != "presets") ClearPresetHandlers();
            // The sticker popups belong to the Stickerz tab; close them when it drops.
            if (key != "stickerz") { CloseStickerPopupUITK(); CloseStickerEditorPopupUITK(); }
            // The grid for Album, the tab body page for the other tabs.
            if (album) RelayoutGrid();
            else { ClearActiveGrid(); RenderOtherTab(key); }
        }

        /// <summary>The deck chip in the Album toolbar: label + switch.</summary>
        private VisualElement BuildDeckToggle() {
            deckToggle = UITK.E("chip dk-toggle");
            deckToggle.Add(UITK.L("chip-lbl", T._("Deck")));
            var sw = UITK.E("toggle");
            sw.Add(UITK.E("knob"));
            deckToggle.Add(sw);
            deckToggle.EnableInClassList("act", deckMode);
            sw.EnableInClassList("on", deckMode);
            UITK.OnClick(deckToggle, () => SetDeckMode(!deckMode, animate: true));
            // registered as a spotlight target for the tutorial.
            SpotlightTargets.Register("col-deck-toggle", deckToggle);
            return deckToggle;
        }

        private void SetDeckMode(bool on, bool animate) {
            // The width and row height are read before Presenter.SetDeckMode changes state.
            // KeepReaderRow needs the row geometry from before the header changes. A width of 1 px
            // or less means there is no layout yet, and rowTop stays 0.
            float probeW = gridScroll != null ? gridScroll.contentViewport.layout.width : 0f;
            float rowTop = probeW > 1f ? RowHeight(probeW) : 0f; // row height at the current width
            // If the presenter refuses the change, nothing in the view is touched and the toggle
            // keeps its old look.
            if (!Presenter.SetDeckMode(on)) return;
            deckToggle?.EnableInClassList("act", on);
            deckToggle?.Q(null, "toggle")?.EnableInClassList("on", on);
            deckAnim?.Pause(); deckAnimating = false;
            deckBar.style.display = on && colTab == "album" ? DisplayStyle.Flex : DisplayStyle.None;
            // Turning deck mode on unfolds the bar.
            if (on) { deckBarFolded = false; deckBar.RemoveFromClassList("min"); }
            SetDeckPanelOpen(on && colTab == "album", on);
            if (ProActive) RenderPro();
            else KeepReaderRow(rowTop, probeW);
            if (on) EnsureDeckLoadedUITK(); else {
                ClearDeckHandlers();
                // Leaving deck mode clears the selected deck, using -1 as "none", before the card
                // states refresh.
                if (Svc.Decks != null) Svc.Decks.SelectedDeckIndex = -1;
                RefreshCardStates();
            }
        }

        /// <summary>
        /// Remembers the grid's scroll offset before the deck header changes, and arms
        /// FollowDeckHeight only when the grid is scrolled past its first pixel.
        /// </summary>
        private void ArmDeckScrollKeep() {
            deckScrollAnchor = gridScroll != null ? gridScroll.scrollOffset.y : 0;
            // The scroll offset can be NaN before the first layout, so it is treated as the top.
            if (float.IsNaN(deckScrollAnchor)) deckScrollAnchor = 0;
            // already at the top there is nothing to keep.
            deckScrollKeep = gridScroll != null && deckScrollAnchor > 1f;
        }

        /// <summary>
        /// When the deck header grows or shrinks, shifts the scroll by the same amount
        /// so the reader stays on the same rows.
        /// </summary>
        private void FollowDeckHeight(float oldHeight, float newHeight) {
            // This only acts when ArmDeckScrollKeep armed it. At the top of the grid, the header
            // change is allowed to move the rows.
            if (!deckScrollKeep || gridScroll == null) return;
            if (float.IsNaN(oldHeight) || float.IsNaN(newHeight)) return;
            float dh = newHeight - oldHeight;
            // Changes under half a pixel are layout rounding noise. Following them would make the
            // grid jitter.
            if (Mathf.Abs(dh) < 0.5f) return; // no real change
            // The offset is clamped at 0, so a shrinking header never pushes the scroll above the
            // top. For example, with the offset at 300 and the header going from 200 to 80, dh is
            // -120 and the new offset is 180.
            gridScroll.scrollOffset = new Vector2(gridScroll.scrollOffset.x, Mathf.Max(0, gridScroll.scrollOffset.y + dh));
        }

        /// <summary>
        /// Matches the deck header's height to the measured drop while deck mode is on and
        /// no animation runs. A pending opening animates from 0 to that height instead.
        /// </summary>
        private void SyncDeckHeight() {
            // The header's height is driven from deckDrop and never from itself. Reading the
            // header here would feed its own GeometryChangedEvent back into a resize loop.
            if (!deckMode || deckAnimating || (object)deckHeader == null) return;
            float h = deckDrop.layout.height; // the measured drop, not the header's height
            // Before the first layout the drop's height can be NaN or 0. Setting the header from
            // that value would collapse it, so such values are skipped.
            if (float.IsNaN(h) || h <= 0f) return;
            // The first measured height after an opening is animated up from 0 and not set at
            // once. deckOpening is cleared first, so the re-sync at the end of the tween sets the
            // height directly.
            if (deckOpening) { deckOpening = false; TweenDeckHeight(0f, h, opening: true); return; }
            deckHeader.style.height = h;
        }

        /// <summary>
        /// Animates the deck header's height with an ease-out curve. At the end an opening
        /// re-syncs to the drop, a close while deck mode is off finishes the close.
        /// </summary>
        private void TweenDeckHeight(float from, float to, bool opening) {
            deckAnim?.Pause();
            deckAnimating = true;
            float t = 0f;
            deckHeader.style.height = from;
            // Every(0) runs this once per frame until the tween pauses itself. deckAnimating stays
            // true the whole time, so SyncDeckHeight does not overwrite the animated height.
            deckAnim = deckHeader.schedule.Execute(() => {
                // Progress uses unscaled time, so the tween runs at the same speed while the
                // game's time scale is changed or paused. The tween takes DeckDropSeconds in
                // total.
                t += Time.unscaledDeltaTime / DeckDropSeconds;
                // Ease-out cubic: k = 1 - (1 - t)^3, so motion is fast at the start and slows near
                // the end. At t = 0.5, k = 0.875, so seven eighths of the distance is covered at
                // half the time. The Clamp01 keeps k at exactly 1 on the last tick even when t
                // overshoots 1.
                float k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f); // ease-out cubic
                deckHeader.style.height = Mathf.Lerp(from, to, k);
                if (t < 1f) return;
                deckAnim.Pause();
                deckAnimating = false;
                // An opening re-syncs after the tween, because the drop may have changed height
                // while the animation ran. This only happens if deck mode is still on.
                if (opening) { if (deckMode) SyncDeckHeight(); }
                else if (!deckMode) FinishDeckClose();
            }).Every(0);
        }

        private void BuildDeckBar(VisualElement col) {
            deckBar = UITK.E("dk-bar");
            deckBar.AddToClassList("dk-bar--land");
            deckBar.style.display = DisplayStyle.None;
            deckBarHead = deckBar;
            deckPanel = UITK.E("dk-panel");
            deckPanel.AddToClassList("dk-panel--side");
            deckPanel.style.display = DisplayStyle.None;
            var panelScroll = new ScrollView(ScrollViewMode.Vertical);
            panelScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            panelScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            panelScroll.AddToClassList("dk-panel-scroll");
            UITK.EnableDragScroll(panelScroll);
            panelScroll.Add(deckHeaderInner);
            deckPanel.Add(panelScroll);
        }

        private void RenderDeckBar(Deck d, int cards, int stars) {
            if (deckBar == null) return;
            deckBarHead.Clear();
            var top = UITK.E("dk-bar-top");
            var picker = UITK.E("chip deck-picker");
            picker.Add(UITK.L("chip-lbl deck-picker-lbl", d != null ? DeckDisplayName(d) : T._("My deck")));
            picker.Add(UITK.L("fas deck-picker-chev", "\uF078"));
            UITK.OnClick(picker, OpenDeckChoicePopup);
            top.Add(picker);
            var counters = UITK.E("deck-counters");
            var cardCount = DeckCounter("\uE4DF", cards + " / " + ProPageSize);
            cardCount.EnableInClassList("over", cards > ProPageSize);
            // Under 8 cards the counter is marked short, but only for a real deck. Without a deck
            // the counter gets no warning.
            cardCount.EnableInClassList("under", d != null && cards < 8);
            if (d != null && cards < 8) cardCount.tooltip = T._("At least {0} cards", 8);
            deckBarCardCount = cardCount;
            counters.Add(cardCount);
            var starCount = DeckCounter(UITKCards.LevelStar("lv-star dci-star"), stars + " / 25");
            // The star counter shows 25 as its limit, but the "over" class is set from
            // STK_SIZE_MIN.
            starCount.EnableInClassList("over", stars > STK_SIZE_MIN);
            counters.Add(starCount);
            top.Add(counters);
            if (IsPrefilledDeckPending(d)) top.Add(FirstDeckSaveButton());
            else if (d != null && d.IsEdited()) {
                var save = UITK.Btn("fa icon-btn primary dk-bar-save", "\uF0C7", () => {
                    deckbuilderUI.OnSaveDeck();
                    RenderDeckHeader();
                });
                save.tooltip = T._("Save");
                top.Add(save);
            }
            deckBarChev = UITK.L("fa icon-btn dk-bar-chev", deckPanelOpen ? "\uF077" : "\uF078");
            UITK.OnClick(deckBarChev, () => SetDeckPanelOpen(!deckPanelOpen, true));
            top.Add(deckBarChev);
            deckBarHead.Add(top);
            if (d != null && cards < 8) deckBarHead.Add(UITK.L("dk-need under", T._("{0} more cards to play", 8 - cards)));
            else if (d != null && cards > ProPageSize) deckBarHead.Add(UITK.L("dk-need over", T._("{0} cards too many", cards - ProPageSize)));
            // one icon per clan in the deck
            var clans = UITK.E("dk-bar-clans");
            var seen = new HashSet<int>();
            if (d != null && d.TemporaryCharacters != null) {
                foreach (CardInDeck inDeck in d.TemporaryCharacters) {
                    // The owned copy of a card is preferred, and the deck entry is used when the
                    // card is not owned.
                    Card card = Svc.Owned.TryGetValue(inDeck.ID, out Card owned) ? owned : inDeck;
                    // A clan is shown once. HashSet.Add returns false for a clan ID already seen.
                    // ClanID 0 counts as no clan.
                    if (card == null || card.ClanID == 0 || !seen.Add(card.ClanID)) continue;
                    Sprite sprite = card.Clan != null ? Svc.Clans.GetClanSpriteLow(card.Clan, false) : null;
                    if (sprite == null) continue;
                    var icon = UITK.E("dk-bar-clan");
                    icon.style.backgroundImage = new StyleBackground(sprite);
                    clans.Add(icon);
                }
            }
            if (clans.childCount == 0) clans.Add(UITK.L("tiny t3", T._("Tap a card to add or remove it")));
            // The clan icons go right after the counters in the top row.
            top.Insert(top.IndexOf(counters) + 1, clans);
        }

        private void RegisterDeckAutoFold(ScrollView scroll) {
            scroll.RegisterCallback<WheelEvent>(_ => FoldDeckOnBrowse(), TrickleDown.TrickleDown);
            // These handlers use TrickleDown, so they see the pointer before the drag-scroll and
            // the children handle it. The press position is stored, and NaN means no press is
            // active.
            scroll.RegisterCallback<PointerDownEvent>(e => { deckFoldDownY = e.position.y; }, TrickleDown.TrickleDown);
            scroll.RegisterCallback<PointerUpEvent>(_ => { deckFoldDownY = float.NaN; }, TrickleDown.TrickleDown);
            scroll.RegisterCallback<PointerMoveEvent>(e => {
                // A move counts as a drag only while a button is held and a press has been
                // recorded. Past DeckFoldDragPx vertically, it counts as browsing.
                if (float.IsNaN(deckFoldDownY) || e.pressedButtons == 0) return;
                if (Mathf.Abs(e.position.y - deckFoldDownY) > DeckFoldDragPx) FoldDeckOnBrowse();
            }, TrickleDown.TrickleDown);
        }

        private void FoldDeckOnBrowse() {
        }

        private void SetDeckPanelOpen(bool open, bool render) {
            if (deckPanel == null) return;
            deckPanelOpen = open;
            deckPanel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            deckBar.EnableInClassList("open", open);
            SyncDeckTab();
            if (deckBarChev != null) deckBarChev.text = open ? "\uF077" : "\uF078";
            // An open panel with no rendered children is rendered even when render is false.
            // Otherwise the first opening would show an empty panel.
            if (render || open && deckHeaderInner != null && deckHeaderInner.childCount == 0) {
                RenderDeckHeader();
                return;
            }
            // Closing drops the deck handlers. A render already rebuilds the handlers and returns
            // before this line.
            if (!open) ClearDeckHandlers();
        }

        private void FinishDeckClose() {
            deckAnim?.Pause();
            // The height is set to 0 before the header is hidden, so it opens from 0 the next
            // time.
            deckHeader.style.height = 0f;
            deckHeader.style.display = DisplayStyle.None;
            ClearDeckHandlers();
        }
    }
