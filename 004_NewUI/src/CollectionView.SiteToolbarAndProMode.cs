using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using NativeGalleryNamespace;
using NewUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using static NewUI.UITK;

using UR;
using UR.Game.Screens;
using UR.Game.Screens.CollectionScreen;
    // Collection Screen view — UITK.
    public partial class CollectionView : View, ICollectionViewCompositionHost
    {
        private void RenderSiteToolbar()
        {
            if (siteSelects == null || filtersUI == null) return;
            siteSelects.Clear();
            var f = filtersUI;
            // Sort body = first 7 SortBy entries (release date last).
            var sorts = new List<string> { T._("Clan"), T._("Name"), T._("Rarity"), T._("Power"), T._("Damages"), T._("Nb. Owned"), T._("Release date") };
            // Clamp keeps an out-of-range stored sort index from indexing past the list.
            int si = Mathf.Clamp(f.SortByIndex, 0, sorts.Count - 1);
            siteSelects.Add(SiteSelect(sorts[si], () => Svc.Choice(T._("Sort By"), sorts, si,
                i => { f.SetSort(i, f.SortByDesc); ApplyFiltersUITK(); })));
            var dirs = new List<string> { T._("Ascending"), T._("Descending") };
            int di = f.SortByDesc ? 1 : 0;
            siteSelects.Add(SiteSelect(dirs[di], () => Svc.Choice(T._("Sort By"), dirs, di,
                i => { f.SetSort(f.SortByIndex, i == 1); ApplyFiltersUITK(); })));
            // View mode = CARDS ↔ PRO (same segmented look as the owned-state selector).
            var viewSeg = E("mks-seg");
            viewSeg.Add(Seg("\uF00A", T._("Cards"), !listView, () => SetSiteView(false)));
            viewSeg.Add(Seg("\uF0CE", T._("PRO MODE"), listView, () => SetSiteView(true)));
            siteSelects.Add(viewSeg);
            // Owned-state chips (all / owned / missing) with live counts.
            var byRarity = new Dictionary<RarityConfig.RARITIES, (int, int)>();
            // Counts come from one CountCollection pass. The missing count is total minus owned.
            CountCollection(out int owned, out int total, byRarity);
            // one rarity's chip: owned / total of that rarity; picking it shows only that rarity
            void RarityChip(string text, string swatch, RarityConfig.RARITIES r, bool on, int only)
            {
                byRarity.TryGetValue(r, out var n);
                siteRarities.Add(Chip(text, BradaRio.GetCleanNumber(n.Item1) + "/" + BradaRio.GetCleanNumber(n.Item2), swatch, on, () => SetRarity(only)));
            }
            siteViews.Clear();
            siteViews.Add(Chip(T._("Owned"), BradaRio.GetCleanNumber(owned), null, f.OwnedIndex == 1, () => SetOwnedView(1)));
            siteViews.Add(Chip(T._("Missing"), BradaRio.GetCleanNumber(total - owned), "sw-missing", f.OwnedIndex == 2, () => SetOwnedView(2)));
            siteViews.Add(Chip(T._("All"), BradaRio.GetCleanNumber(total), null, f.OwnedIndex == 0, () => SetOwnedView(0)));
            // Other views (duplicates / full set / missing evolutions); the current value shows.
            var others = new List<string> { T._("Duplicates"), T._("Full set"), T._("Missing evolutions") };
            // OtherViews maps picker positions to OwnedIndex values. When the current index is not
            // one of them, oi is -1 and the placeholder label shows.
            int oi = System.Array.IndexOf(OtherViews, f.OwnedIndex);
            siteViews.Add(SiteSelect(oi >= 0 ? others[oi] : T._("Other views…"),
                () => Svc.Choice(T._("Other Views"), others, oi,
                    i => { f.SetOwnedIndex(OtherViews[i]); ApplyFiltersUITK(); })));
            // Rarity chips.
            siteRarities.Clear();
            // The All rarities chip lights only while all five rarity flags are on.
            siteRarities.Add(Chip(T._("All rarities"), null, null, f.ShowCommons && f.ShowUncommons && f.ShowRares &&
                f.ShowLegendaries && f.ShowCollectors, () => SetRarity(-1)));
            RarityChip(T._("Common"), "sw-common", RarityConfig.RARITIES.COMMON, f.ShowCommons, 0);
            RarityChip(T._("Uncommon"), "sw-uncommon", RarityConfig.RARITIES.UNCOMMON, f.ShowUncommons, 1);
            RarityChip(T._("Rare"), "sw-rare", RarityConfig.RARITIES.RARE, f.ShowRares, 2);
            RarityChip(T._("Legendary"), "sw-legendary", RarityConfig.RARITIES.LEGENDARY, f.ShowLegendaries, 3);
            RarityChip(T._("Collector"), "sw-collector", RarityConfig.RARITIES.COLLECTOR, f.ShowCollectors, 4);

            if (siteMoreOpen) RenderSiteMore();
        }

        private void SetOwnedView(int i) { filtersUI.SetOwnedIndex(i); ApplyFiltersUITK(); }
        private void SetRarity(int i) { filtersUI.SetRarityOnly(i); ApplyFiltersUITK(); }
        private void SetSiteView(bool pro)
        {
            // When the presenter rejects the switch, nothing is relaid out or redrawn.
            if (!Presenter.SetProView(pro)) return;
            RelayoutGrid(); RenderSiteToolbar();
        }

        private void ToggleSiteMore()
        {
            siteMoreOpen = !siteMoreOpen;
            siteMoreBody.style.display = siteMoreOpen ? DisplayStyle.Flex : DisplayStyle.None;
            siteMoreChev.text = siteMoreOpen ? "\uF077" : "\uF078";
            if (siteMoreOpen) RenderSiteMore();
        }

        private static VisualElement SiteField(string label, VisualElement control)
        {
            var f = E("mks-fld");
            f.Add(L("mks-fld-k", label.ToUpper()));
            f.Add(control);
            return f;
        }

        /// <summary>Filters drawer: clan, edition and a button that opens the full filters sheet.</summary>
        private void RenderSiteMore()
        {
            var f = filtersUI;
            siteMoreBody.Clear();
            siteMoreBody.Add(SiteField(T._("Clan"), SiteSelect(currentClanUITK != null ? currentClanUITK.Name : "", OpenClanSelectorUITK)));
            var editionIdx = f.GetAvailableEditionIndexes();
            var editions = f.GetEditionOptions();
            // If the current edition is not among the available ones, IndexOf gives -1 and Max
            // falls back to the first option.
            int ei = Mathf.Max(0, editionIdx.IndexOf(f.EditionIndex));
            siteMoreBody.Add(SiteField(T._("Edition"), SiteSelect(editions[ei],
                () => Svc.Choice(T._("Edition"), editions, f.GetEditionOptionSprites(), ei,
                    i => { f.SetEditionIndex(editionIdx[i]); ApplyFiltersUITK(); }, null))));
            var fl = E("mks-sel");
            fl.Add(L("fa mks-tgl-ic", "\uF1DE"));
            fl.Add(L("mks-sel-t", T._("Filters")));
            OnClick(fl, OpenFiltersUITK);
            siteMoreBody.Add(SiteField(T._("More"), fl));
        }

        /// <summary>Clear every filter back to classic defaults and rebuild the grid.</summary>
        private void ResetSiteFilters()
        {
            filtersUI.ResetFiltersForSheet();
            // The reset prefers the clan with ID 0 and otherwise takes the first clan in the list.
            currentClanUITK = Svc.Clans.Clans.FirstOrDefault(c => c.ID == 0) ?? Svc.Clans.Clans[0];
            RefreshClanChip();
            ApplyFiltersUITK();
        }

        /// <summary>Pull fresh ownership, then rebuild the grid.</summary>
        private void RefreshCollectionSite()
        {
            // The evos are regenerated from fresh ownership before filtering, since the filters
            // read them.
            Svc.RefreshCardsOwned(() => { GenerateEvos(Svc.Owned); ApplyFiltersUITK(); });
        }

        // --- Pro mode (PRO MODE view): flat table of owned cards ------
        /// <summary>Pro page = flat table (no grid/deck); Cards view keeps the grid.</summary>
        private bool ProActive => listView && GridActive;

        private List<ProGroup> ProGroups()
        {
            var groups = new List<ProGroup>();
            var byId = new Dictionary<int, ProGroup>();
            foreach (var c in uitkCards)
            {
                if (c?.Card == null)
                {
                    continue;
                }
                // Groups are keyed by card ID, and the list keeps each card's first appearance in
                // uitkCards, so the unsorted table follows the incoming card order.
                if (!byId.TryGetValue(c.Card.ID, out var g))
                {
                    g = new ProGroup { Card = c.Card };
                    byId[c.Card.ID] = g;
                    groups.Add(g);
                }
                g.Copies.Add(c);
                // A copy with no CollectionData counts as 0 owned but still appears as a row in
                // Copies.
                int rowOwned = c.Card.CollectionData != null
                    ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0;
                g.Total += rowOwned;
                // Top is the copy with the highest level. The strict > means that on a tie the
                // earliest copy stays Top.
                if (g.Top == null || c.Level > g.Top.Level) g.Top = c;
            }
            // Column sort over GROUPS (negative = no sort = server order).
            if (proSortCol >= 0)
            {
                // Column indexes match the header array in ProHeader: 1 Qty is covered by the
                // default, 2 Clan, 3 Rarity, 4 Name, 5 Level, 6 Edition, 7 power, 8 damages and 9
                // Ability. This switch maps each header to its own column, and Qty falls to the
                // default key of total owned. Every key
                // reads the group's Top copy, so a group sorts by its highest-level copy.
                System.Func<ProGroup, System.IComparable> key = proSortCol switch
                {
                    2 => g => g.Top.Card.Clan?.GetDisplayLevel() ?? 0,
                    3 => g => g.Top.Card.Rarity.GetDisplayLevel(),
                    4 => g => g.Top.Card.Name,
                    5 => g => g.Top.Level,
                    6 => g => (System.IComparable)g.Top.State.GetStateOrder(),
                    7 => g => g.Top.GetEvo().Power,
                    8 => g => g.Top.GetEvo().Damages,
                    9 => g => g.Top.Card.GetAbility(g.Top.Level) ?? "",
                    _ => g => g.Total,
                };
                // Neither OrderBy nor OrderByDescending changes the order of groups whose keys are
                // equal, so ties keep the order in which groups were first seen.
                return proSortDesc ? groups.OrderByDescending(key).ToList() : groups.OrderBy(key).ToList();
            }
            return groups;
        }

        private void RenderPro()
        {
            if (gridContent == null) return; // panel not built yet; a later toggle re-renders
            // The host is created once and reused. Later renders only clear it and show it again.
            if (proHost == null)
            {
                proHost = E("pro-host");
                gridContent.Add(proHost);
            }
            proHost.style.display = DisplayStyle.Flex;
            proHost.Clear();
            var groups = ProGroups();
            // Page count is a ceiling division that never drops below 1, so an empty list still
            // gives one page. With ProPageSize 50, 120 groups give 3 pages and 0 groups give 1.
            // The later clamp then keeps proPage inside 0..page-1 after filtering shrinks the
            // list.
            int page = Mathf.Max(1, (groups.Count + ProPageSize - 1) / ProPageSize);
            proPage = Mathf.Clamp(proPage, 0, page - 1);
            // Top pager.
            var bar = E("mks-pager");
            // Changing page re-renders the table and scrolls the grid back to the top. The bottom
            // pager below repeats this exactly.
            Svc.SitePager(bar, proPage, page, p => { proPage = p; RenderPro(); if (gridScroll != null) gridScroll.scrollOffset = UnityEngine.Vector2.zero; });
            proHost.Add(bar);
            var table = E("pro-table");
            table.Add(ProHeader());
            int end = Mathf.Min(groups.Count, (proPage + 1) * ProPageSize);
            for (int i = proPage * ProPageSize; i < end; i++)
            {
                var g = groups[i];
                bool open = proOpen.Contains(g.Card.ID);
                // The fold glyph appears only for groups with more than one copy. Its toggle adds
                // the card ID when it was absent and removes it when present, so one click expands
                // or collapses.
                table.Add(ProRow(g.Top, g.Total, g.Copies.Count > 1 ? (open ? "\uF0D7" : "\uF0D8") : (string)null,
                    () => { if (!proOpen.Remove(g.Card.ID)) proOpen.Add(g.Card.ID); RenderPro(); }, false));
                if (open)
                {
                    foreach (var c in g.Copies)
                    {
                        int rowOwned = c.Card.CollectionData != null ? c.Card.CollectionData.GetOwnedForLevel(c.Level, c.State) : 0;
                        table.Add(ProRow(c, rowOwned, null, null, true));
                    }
                }
            }
            if (groups.Count == 0) table.Add(L("mks-note", T._("No card found.")));
            Composition.MountProTable(proHost, table);
            var tail = E("mks-pager");
            Svc.SitePager(tail, proPage, page, p => { proPage = p; RenderPro(); if (gridScroll != null) gridScroll.scrollOffset = UnityEngine.Vector2.zero; });
            proHost.Add(tail);
        }

        private void HidePro()
        {
            if (proHost != null) proHost.style.display = DisplayStyle.None;
        }

        /// <summary>Pro table header — the deck column only exists in DECK view.
        /// Headers sort: click sorts; click again flips direction.</summary>
        private VisualElement ProHeader()
        {
            var th = E("pro-th");
            string[] heads = { T._("Deck"), T._("Qty"), T._("Clan"), T._("Rarity"), T._("Name"), T._("Level"), T._("Edition"), "\uF0E7", "\uF06D", T._("Ability") };
            for (int i = 0; i < heads.Length; i++)
            {
                // Column 0 (Deck) is skipped outside deck mode. Later indexes do not shift, so
                // ProCols[i] and the sort index stay aligned with ProRow's Cell numbers.
                if (i == 0 && !deckMode) continue;
                // A fresh local per pass gives each click handler its own column index.
                int col = i; // per-header capture (NOT the loop variable)
                var cell = E("pro-td pro-th-c " + ProCols[i]);
                var hl = L(i == 7 || i == 8 ? "fa pro-th-t" : "pro-th-t", i == 7 || i == 8 ? heads[i] : heads[i].ToUpper());
                if (i == 7) hl.AddToClassList("pro-pow");
                if (i == 8) hl.AddToClassList("pro-dmg");
                cell.Add(hl);
                // The Deck column has no sort handler. Every other header can be clicked to sort.
                if (i > 0)
                {
                    if (proSortCol == col)
                    {
                        cell.AddToClassList("on");
                        cell.Add(L("fa pro-th-sort", proSortDesc ? "\uF0DD" : "\uF0DE"));
                    }
                    OnClick(cell, () =>
                    {
                        // Clicking the active column flips the direction. A new column always
                        // starts ascending. The page goes back to 0 either way so the view does
                        // not land mid-list.
                        if (proSortCol == col) proSortDesc = !proSortDesc;
                        else { proSortCol = col; proSortDesc = false; }
                        proPage = 0;
                        RenderPro();
                    });
                }
                th.Add(cell);
            }
            return th;
        }

        private VisualElement ProRow(CardInCollection c, int qty, string toggleGlyph, System.Action toggle, bool sub)
        {
            var row = E(sub ? "pro-tr sub" : "pro-tr");
            var card = c.Card;
            // column i's cell, added to the row in call order (classes as in ProHeader)
            VisualElement Cell(int i) { var td = E("pro-td " + ProCols[i]); row.Add(td); return td; }
            // The deck button goes on every row, including subrows, so single copies can be added.
            if (deckMode) // DECK stage = deck button, per-copy (subrows too)
                Cell(0).Add(PlusBtn("cc-act cc-act-deck pro-deck", T._("Deck"), () => ToggleInDeck(uitkCards.IndexOf(c))));
            var group = Cell(1);
            if (toggleGlyph != null)
            {
                var tog = L("fa pro-fold", toggleGlyph);
                OnClick(tog, toggle);
                group.Add(tog);
            }
            else if (sub) group.Add(L("fa pro-sub-ic", "\uF3BE"));
            group.Add(L("pro-qty komik", ProSmallX + BradaRio.GetCleanNumber(qty))); // group total / subrow count
            if (!sub) // static columns only on grouped rows
            {
                var clanSp = card.Clan != null && Svc.Clans != null ? Svc.Clans.GetClanSpriteLow(card.Clan, false) : null;
                if (clanSp != null) { var cl2 = E("pro-clan"); cl2.style.backgroundImage = new StyleBackground(clanSp); Cell(2).Add(cl2); }
                var ricon = RarityIcon(card);
                if (ricon != null) { ricon.AddToClassList("pro-rar"); Cell(3).Add(ricon); }
                var nc = Cell(4);
                nc.Add(UITK.CardThumb(card, c.Level, "pro-thumb", false));
                nc.Add(L("pro-name", card.Name));
                OnClick(nc, () => OpenCardSheet(c));
            }
            else { Cell(2); Cell(3); Cell(4); }
            Cell(5).Add(UITKCards.StarRow(card, c.State, c.Level, "ic-ow-stars pro-stars", "ic-ow-star"));
            // Edition icon only when the copy has a state.
            var ed = !string.IsNullOrEmpty(c.State) ? UITKCards.EditionIcon(card, c.State, "pro-ed") : null;
            var edc = Cell(6);
            if (ed != null) edc.Add(ed);
            var evo = card.Evos != null ? card.GetEvo(c.Level) : null;
            Cell(7).Add(L("pro-pow komik", evo != null ? evo.Power.ToString() : ""));
            Cell(8).Add(L("pro-dmg komik", evo != null ? evo.Damages.ToString() : ""));
            var ability = UITK.AbilityAt(card, c.Level);
            var abc = Cell(9);
            if (!string.IsNullOrEmpty(ability)) abc.Add(UITKCards.AbilityLine(ability, "pro-ab-t", "pro-ab"));
            return row;
        }

        /// <summary>Deck toggle for the PRO DECK column (switches DECK view on first).</summary>
        private void ProToggleDeck(CardInCollection c)
        {
            int i = uitkCards.IndexOf(c);
            // A copy missing from uitkCards is ignored. Deck mode is turned on before toggling, so
            // the first click both opens the deck and adds the card.
            if (i < 0) return;
            if (!deckMode) SetDeckMode(true, true);
            ToggleInDeck(i);
        }

        // --- Modals (display-gated, z-ordered) -----------------------------------
        private VisualElement BuildColModal(VisualElement content)
        {
            colModal = E("col-modal");
            colModal.style.display = DisplayStyle.None;
            var scrim = E("col-modal-scrim");
            // Closing the modal means returning to the album tab.
            OnClick(scrim, () => SwitchColTab("album")); // scrim click = dismiss
            colModal.Add(scrim);
            var sheet = E("col-modal-sheet");
            // Hero header tinted with the clan background art.
            var hero = E("poll-hero col-modal-hero"); // Polls' sheet-header standard
            var heroBg = E("poll-bg");
            heroBg.pickingMode = PickingMode.Ignore;
            var bg = Svc.Clans != null ? Svc.Clans.GetClanBackground(null) : null;
            if (bg != null) heroBg.style.backgroundImage = new StyleBackground(bg);
            hero.Add(heroBg);
            hero.Add(E("poll-hero-fade"));
            var heroTxt = E("poll-hero-txt");
            colModalTitle = L("poll-hero-title komik", "");
            heroTxt.Add(colModalTitle);
            hero.Add(heroTxt);
            var hc = UITK.CloseBtn(() => SwitchColTab("album"));
            hc.AddToClassList("poll-hero-close");
            hero.Add(hc);
            sheet.Add(hero);
            sheet.Add(content);
            colModal.Add(sheet);
            colModalSheet = sheet;
            colModalContent = content;
            return colModal;
        }

        /// <summary>Showcase moves the album stage into the modal sheet, above its content;
        /// otherwise the stage goes back behind the album.</summary>
        private void SyncColModalStage(bool showcase)
        {
            if (rtClip == null || uiRoot == null) return;
            if (showcase && colModalSheet != null && colModalContent != null)
            {
                // rtClip is moved only when its parent differs. It goes just before the content so
                // it renders above it.
                if (rtClip.parent != colModalSheet)
                    colModalSheet.Insert(colModalSheet.IndexOf(colModalContent), rtClip); // above modal content
            }
            else if (rtClip.parent != uiRoot)
            {
                // Index 0 puts it first in uiRoot, behind later siblings.
                uiRoot.Insert(0, rtClip); // album stage back behind the slider
            }
            SyncRtClip();
        }

        private static bool IsModalTab(string key) { return key == "showcase" || key == "stickerz" || key == "presets"; }

        private void SyncColModal(string key)
        {
            if (colModal == null) return;
            bool showcase = IsModalTab(key);
            colModal.style.display = showcase ? DisplayStyle.Flex : DisplayStyle.None;
            if (showcase)
            {
                colModalTitle.text = key == "showcase" ? T._("My Showcase") : key == "presets" ? T._("Presets") : T._("My Stickerz");
                albumToolbar.style.display = DisplayStyle.Flex;
            }
            // The stage moves only for showcase. The stickers tab leaves it in the album root.
            SyncColModalStage(key == "showcase");
            foreach (var ch in colTabChips)
                ch.EnableInClassList("act", (string)ch.userData == (showcase ? "album" : key));
        }

        // --- Deck tab + companion -------------------------------------------
        /// <summary>Deck selector tab = desktop companion toggle.</summary>
        private VisualElement BuildDeckTab()
        {
            deckTab = E("dks-tab");
            deckTabChev = L("fa dks-tab-chev", "\uF054"); // glyph updated in SyncDeckTab
            deckTabCount = L("dks-tab-n komik", "0");
            deckTab.Add(deckTabChev);
            deckTabName = L("dks-tab-name komik", "");
            deckTabName.style.display = DisplayStyle.None; // shown only when the sheet is closed in DECK view
            deckTab.Add(deckTabName);
            deckTab.Add(deckTabCount);
            // The first tap enters deck mode. Later taps open or close the panel.
            OnClick(deckTab, () => { if (!deckMode) SetDeckMode(true, true); else SetDeckPanelOpen(!deckPanelOpen, true); });
            deckTab.style.display = DisplayStyle.None;
            return deckTab;
        }

        private void SyncDeckTab()
        {
            if (deckTab == null) return;
            // The tab shows only on the album tab, and only in deck mode or on touch layouts.
            bool show = (deckMode || DeckSheet) && colTab == "album";
            deckTab.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            deckTab.EnableInClassList("open", deckPanelOpen);
            if (DeckSheet)
            {
                deckTabCount.style.display = deckMode ? DisplayStyle.Flex : DisplayStyle.None;
                deckTabName.style.display = deckMode && !deckPanelOpen ? DisplayStyle.Flex : DisplayStyle.None;
                // Compact sheet: the tab would float on the compact tray — hide it there
                if (show && deckPanelOpen && deckCompact && deckMode) deckTab.style.display = DisplayStyle.None;
                deckTabChev.text = deckPanelOpen ? "\uF0D7" : "\uF0D8"; // handle: ▲ closed → ▼ open
                // Keep the bottom row of the grid above the phone DECK tab while it shows
                if (gridScroll != null)
                    gridScroll.style.marginBottom = show ? DeckTabPhoneHeight : 0f; // phone DECK tab height
            }
            else
            {
                deckTabChev.text = deckPanelOpen ? "\uF054" : "\uF053"; // open ▶ push right · closed ◀ pull in
                // Desktop side companion floats over the list at fixed width; the grid keeps a gutter for it
                if (gridScroll != null)
                    gridScroll.style.marginRight = !show ? 0f : (deckPanelOpen ? DeckSideWidth : 0f) + DeckTabWidth;
            }
        }

        // --- Deck sheet (phone) ---------------------------------------------

        /// <summary>Sheet mode on touch-first layouts.</summary>
        private static bool DeckSheet { get { return UITK.TouchFirst; } }
    }
