using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class CollectionView : View, ICollectionViewCompositionHost
{
    private void RenderSiteDeck(Deck d, int cards, int stars)
    {
        if (deckTabCount != null) deckTabCount.text = cards.ToString();
        var deckName = d != null ? DeckDisplayName(d) : T._("My deck");
        if (deckTabName != null) deckTabName.text = deckName;
        if (deckTab != null) deckTab.tooltip = deckName;
        // The count label is also stored as the bar's count target, so later count updates reach
        // the tab label.
        deckBarCardCount = deckTabCount;
        SyncDeckTab();
        // Handlers are cleared on every render, before the early returns, because the header gets
        // rebuilt and old handlers must not stay attached to it.
        ClearDeckHandlers();
        // The compact class is only applied while the panel is open, so a closed panel never shows
        // the compact styling.
        if (deckPanel != null) deckPanel.EnableInClassList("dk-panel--compact", deckPanelOpen && deckCompact);
        // With the panel closed, only the tab is updated and no stats or rows are built.
        if (!deckPanelOpen) return;
        var header = deckHeaderInner;
        int totalPower = 0, totalDamage = 0;
        var deckCards = d != null && d.TemporaryCharacters != null ? d.TemporaryCharacters : new List<CardInDeck>();
        foreach (var cid in deckCards)
        {
            // The owned copy is preferred because it carries evolution data. If the ID is not
            // owned, the deck entry itself is used as the card.
            Card full = Svc.Owned.TryGetValue(cid.ID, out var o) ? o : cid;
            var ev = full != null && full.Evos != null ? full.GetEvo(cid.Level) : null;
            // Entries without evolution data or without an evo at their level add nothing to the
            // totals.
            if (ev != null) { totalPower += ev.Power; totalDamage += ev.Damages; }
        }

        // Compact state: a single slim bar — name and card count, then each stat as
        // an icon + value. Cards / rename / save / load / auto / etc are one tap away when opened.
        if (deckCompact)
        {
            header.Add(DeckMiniLine(d, cards, stars, totalPower, totalDamage));
            return;
        }

        // Title row: "My deck" then the deck switcher.
        var title = NewUI.UITK.E("dks-head");
        title.Add(NewUI.UITK.L("dks-title", T._("My deck")));
        var pick = NewUI.UITK.E("dks-pick");
        pick.Add(NewUI.UITK.L("dks-pick-t", d != null ? DeckDisplayName(d) : T._("My deck")));
        pick.Add(NewUI.UITK.L("fa dks-pick-chev", "\uF078"));
        NewUI.UITK.OnClick(pick, OpenDeckChoicePopup);
        title.Add(pick);
        // Collapse arrow at the end of the name row (right side).
        var miniChev = NewUI.UITK.L("fa dks-mini-chev", DeckSheet ? "\uF078" : "\uF077");
        miniChev.tooltip = T._("Collapse");
        NewUI.UITK.OnClick(miniChev, () => SetDeckCompact(true));
        title.Add(miniChev);
        header.Add(title);

        // Live stats as a row of tiles (icon + value), spread across the line.
        var stats = NewUI.UITK.E("dks-tiles");
        stats.Add(DeckTile(T._("Power"), "\uF0E7", "dks-pow", totalPower.ToString()));
        stats.Add(DeckTile(T._("Damage"), "\uF06D", "dks-dmg", totalDamage.ToString()));
        stats.Add(DeckTile(T._("Stars"), "\uF005", "dks-star", stars.ToString()));
        // The deck size is 8. A count below 8 adds the "under" class, and the eight segments are
        // filled up to the card count. Example: with 5 cards, segments 0 to 4 get "f" and 5 to 7
        // stay empty.
        var cardsTile = DeckTile(T._("Cards"), null, null, cards + "/" + 8);
        cardsTile.EnableInClassList("under", cards < 8);
        var segs = NewUI.UITK.E("dks-segs");
        for (int i = 0; i < 8; i++) segs.Add(NewUI.UITK.E(i < cards ? "dks-seg f" : "dks-seg"));
        cardsTile.Add(segs);
        stats.Add(cardsTile);
        NewUI.UITK.MarkEnds(stats);
        header.Add(stats);

        // Modes the deck qualifies for — small selector under the stats.
        var formatsBtn = NewUI.UITK.E("mks-sel dks-room");
        formatsBtn.Add(NewUI.UITK.L("mks-sel-t", T._("Game modes")));
        formatsBtn.Add(NewUI.UITK.L("fa mks-sel-chev", "\uF078"));
        NewUI.UITK.OnClick(formatsBtn, CheckDeckFormats);
        header.Add(formatsBtn);

        if (IsPrefilledDeckPending(d))
            header.Add(FirstDeckSaveButton());

        // Empty deck hint (the player clears via long-press or trash in the rows below).
        if (deckCards.Count == 0)
            header.Add(NewUI.UITK.L("mks-note", T._("Empty deck. Long-press the cards below to add them to your deck or remove them.")));

        // Iterates over a copy of the list, so the card list can change while rows are being built
        // without breaking this loop.
        foreach (var cid in deckCards.ToList()) header.Add(DeckRow(cid));
        header.Add(BuildDeckAdd());

        var act1 = NewUI.UITK.E("dks-acts");
        act1.Add(NewUI.UITK.Btn("dks-btn ok", T._("Save"), () => { deckbuilderUI.OnSaveDeck(); RenderDeckHeader(); }));
        act1.Add(NewUI.UITK.Btn("dks-btn ok", T._("Rename"), RenameDeckUITK));
        NewUI.UITK.MarkEnds(act1);
        header.Add(act1);
        var act2 = NewUI.UITK.E("dks-acts");
        act2.Add(NewUI.UITK.Btn("dks-btn", T._("Load"), OpenDeckChoicePopup));
        // Auto and Revert use a scheduled refresh, while Save and Empty re-render at once.
        act2.Add(NewUI.UITK.Btn("dks-btn", T._("Auto"), () => { deckbuilderUI.OnAutoDeck(); ScheduleDeckRefresh(); }));
        act2.Add(NewUI.UITK.Btn("dks-btn", T._("Revert"), () => { deckbuilderUI.OnRevertChanges(); ScheduleDeckRefresh(); }));
        act2.Add(NewUI.UITK.Btn("dks-btn red", T._("Empty"),
            () => { deckbuilderUI.ReplaceCardsToSelectedDeck(new List<CardInDeck>()); RenderDeckHeader(); RefreshCardStates(); }));
        NewUI.UITK.MarkEnds(act2);
        header.Add(act2);
    }

    private void SetDeckCompact(bool compact)
    {
        deckCompact = compact;
        RenderDeckHeader();
    }

    /// <summary>Slim single-line deck bar: name and card count, then icon + value for each stat
    /// (power, damage, stars) spread across the line. Cards/rename/save/load live behind the chevron.</summary>
    private VisualElement DeckMiniLine(Deck d, int cards, int stars, int pow, int dmg)
    {
        var line = NewUI.UITK.E("dks-mini");
        line.Add(NewUI.UITK.L("dks-mini-name komik", d != null ? DeckDisplayName(d) : T._("My deck")));
        var n = NewUI.UITK.L("dks-mini-n komik", cards + "/" + 8);
        n.EnableInClassList("under", cards < 8);
        line.Add(n);
        void stat(string glyph, string cls, int v) { var t = NewUI.UITK.E("dks-mini-t"); t.Add(NewUI.UITK.L("fa dks-mini-i " + cls, glyph)); t.Add(NewUI.UITK.L("dks-mini-v komik", v.ToString())); line.Add(t); }
        stat("\uF0E7", "dks-pow", pow);
        stat("\uF06D", "dks-dmg", dmg);
        stat("\uF005", "dks-star", stars);
        line.Add(NewUI.UITK.L("fa dks-mini-chev", DeckSheet ? "\uF077" : "\uF078"));
        line.tooltip = T._("Expand");
        NewUI.UITK.OnClick(line, () => SetDeckCompact(false));
        return line;
    }

    /// <summary>A stat tile: a small label over an icon + value (e.g. POWER / bolt 11).</summary>
    private static VisualElement DeckTile(string label, string glyph, string glyphClass, string value)
    {
        var t = NewUI.UITK.E("dks-tile");
        t.Add(NewUI.UITK.L("dks-tile-k", label.ToUpper()));
        var v = NewUI.UITK.E("dks-tile-v");
        if (glyph != null) v.Add(NewUI.UITK.L("fa dks-tile-ic " + glyphClass, glyph));
        v.Add(NewUI.UITK.L("dks-tile-n komik", value));
        t.Add(v);
        return t;
    }

    /// <summary>One deck character: character art then rarity then clan and name, then owned level step arrows
    /// around the stars (dimmed where nothing is owned that way) then power then damage then trash.</summary>
    private VisualElement DeckRow(CardInDeck cid)
    {
        Card full = Svc.Owned.TryGetValue(cid.ID, out var o) ? o : cid;
        var row = NewUI.UITK.E("dks-row");
        // When the card is missing, an empty row is returned, which keeps the row count stable.
        if (full == null) return row;
        // The flash shows only once: the key is cleared as soon as a matching row uses it. The
        // "on" class is added one short delay later so the transition can start, and the base
        // class is removed after about 900 ms.
        if (deckFlashKey != null && deckFlashKey == DeckFlashKey(cid.ID, cid.Level, cid.State))
        {
            deckFlashKey = null;
            row.AddToClassList("dks-flash");
            NewUI.UITK.Once(row, () => row.AddToClassList("dks-flash--on"), 16);
            NewUI.UITK.Once(row, () => row.RemoveFromClassList("dks-flash"), 900);
        }
        var thumb = NewUI.UITK.CardThumb(full, cid.Level, "dks-thumb");
        NewUI.UITK.OnClick(thumb, () => Svc.InfoCard.ShowCardInfos(full, "#owned", cid.Level, cid.State));
        row.Add(thumb);
        var rar = NewUI.UITK.RarityIcon(full);
        if (rar != null) { rar.AddToClassList("dks-rar"); row.Add(rar); }
        var mid = NewUI.UITK.E("dks-mid");
        var nameRow = NewUI.UITK.E("dks-name-row");
        Sprite clanSprite = full.Clan != null && Svc.Clans != null ? Svc.Clans.GetClanSpriteLow(full.Clan) : null;
        if (clanSprite != null)
        {
            var cl = NewUI.UITK.E("dks-clan");
            cl.style.backgroundImage = new StyleBackground(clanSprite);
            nameRow.Add(cl);
        }
        nameRow.Add(NewUI.UITK.L("dks-name komik", full.Name));
        mid.Add(nameRow);
        var lvRow = NewUI.UITK.E("dks-lv");
        // A step value of 0 means nothing is owned that way, so the arrow gets the "off" class and
        // no click handler is attached.
        int prev = OwnedLevelStep(full, cid, -1), next = OwnedLevelStep(full, cid, +1);
        var lA = NewUI.UITK.L("fa dks-arrow" + (prev > 0 ? "" : " off"), "\uF053");
        if (prev > 0) NewUI.UITK.OnClick(lA, () => ChangeDeckLevel(full, cid, prev));
        lvRow.Add(lA);
        lvRow.Add(NewUI.UITKCards.StarRow(full, cid.State, cid.Level, "ic-ow-stars dks-stars", "ic-ow-star"));
        var lB = NewUI.UITK.L("fa dks-arrow" + (next > 0 ? "" : " off"), "\uF054");
        if (next > 0) NewUI.UITK.OnClick(lB, () => ChangeDeckLevel(full, cid, next));
        lvRow.Add(lB);
        mid.Add(lvRow);
        row.Add(mid);
        var ev = full.Evos != null ? full.GetEvo(cid.Level) : null;
        row.Add(NewUI.UITK.L("dks-stat pow komik", ev != null ? ev.Power.ToString() : ""));
        row.Add(NewUI.UITK.L("dks-stat dmg komik", ev != null ? ev.Damages.ToString() : ""));
        row.Add(NewUI.UITK.Btn("fa dks-del", "\uF1F8",
            () => { deckbuilderUI.RemoveCardFromSelectedDeck(new CardInCollection(full, cid.Level, cid.State, 0)); RenderDeckHeader(); RefreshCardStates(); }));
        return row;
    }

    /// <summary>The nearest owned level from the deck character's level in direction dir (-1/+1),
    /// or 0 when nothing is owned that way.</summary>
    private static int OwnedLevelStep(Card full, CardInDeck cid, int dir)
    {
        if (full.CollectionData == null) return 0;
        // Walks outward one level at a time from the deck level and stops at the first level with
        // at least one owned copy in the same state, so a gap of unowned levels is skipped in one
        // tap. Example: at level 3 with copies owned at 1 and 5, dir -1 gives 1 and dir +1 gives
        // 5.
        for (int lv = cid.Level + dir; lv >= full.LevelMin && lv <= full.LevelMax; lv += dir)
            if (full.CollectionData.GetOwnedForLevel(lv, cid.State) > 0) return lv;
        return 0;
    }

    /// <summary>Changes the level of a deck character by removing it and re-adding it at the new level,
    /// then refreshes the header and cards.</summary>
    private void ChangeDeckLevel(Card full, CardInDeck cid, int level)
    {
        // The level is changed by removing the card at its current level and state, then adding it
        // back at the new level in the same state. Doing the removal first keeps the old level
        // from staying in the deck beside the new one.
        deckbuilderUI.RemoveCardFromSelectedDeck(new CardInCollection(full, cid.Level, cid.State, 0));
        deckbuilderUI.AddCardToSelectedDeck(full, level, cid.State);
        RenderDeckHeader(); 
        RefreshCardStates();
    }

    // Dedicated add-card row: a plus icon + text field; typing two or more letters lists up to five
    // owned characters whose name matches, sorted by name, each with its thumbnail and name.
    // Tapping one adds it to the deck at its highest owned level.
    private VisualElement BuildDeckAdd()
    {
        var wrap = NewUI.UITK.E("dks-add-wrap");
        var box = NewUI.UITK.E("search dks-add");
        box.Add(NewUI.UITK.L("fa dks-add-ic", "\uF067"));
        var tf = new TextField();
        var ph = NewUI.UITK.L("search-ph", T._("Add a character…"));
        ph.pickingMode = PickingMode.Ignore;
        tf.Add(ph);
        box.Add(tf);
        wrap.Add(box);
        var sugg = NewUI.UITK.E("dks-sugg");
        wrap.Add(sugg);
        
        tf.RegisterValueChangedCallback(ev =>
        {
            string q = (ev.newValue ?? "").Trim();
            // The placeholder is a label added inside the field. It is hidden once there is text,
            // and it ignores picking so taps still reach the input.
            ph.style.display = q.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            sugg.Clear();
            // Fewer than two trimmed letters shows no suggestions. The list was already cleared
            // above, so deleting text also removes old results.
            if (q.Length < 2) return;
            // Only cards with at least one owned copy and a non-null name can match. The match
            // ignores case, results are ordered by name, and at most five are shown.
            var matches = Svc.Owned.Values.Where(c => c != null && c.CollectionData != null && c.CollectionData.TotalOwned > 0
                && c.Name != null && c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Name).Take(5);
            
            foreach (var card in matches)
            {
                // Copies the loop variable into a local so each click handler keeps its own card.
                var c = card;
                var it = NewUI.UITK.E("dks-sugg-it");
                it.Add(NewUI.UITK.CardThumb(c, c.LevelMax, "dks-thumb sm"));
                it.Add(NewUI.UITK.L("dks-sugg-t", c.Name));
                NewUI.UITK.OnClick(it, () =>
                {
                    int lv = 0;
                    string st = "";
                    // Searches from the highest level down for an owned copy in the "" state, so
                    // the card is added at its best owned level. If nothing in that state is
                    // found, lv stays 0 and falls back to LevelMax.
                    for (int l = c.LevelMax; l >= c.LevelMin; l--)
                        if (c.CollectionData.GetOwnedForLevel(l, "") > 0) { lv = l; break; }
                    
                    if (lv == 0) lv = c.LevelMax;
                    
                    deckbuilderUI.AddCardToSelectedDeck(c, lv, st);
                    // Clearing the field fires the value callback again with an empty value, which
                    // hides the suggestions and shows the placeholder again.
                    tf.value = "";
                    RenderDeckHeader();
                    RefreshCardStates();
                    BumpDeckCount();
                });
                sugg.Add(it);
            }
        });
        
        return wrap;
    }

    /// <summary>The header options menu (bigger/smaller cards, filters, presets) as a small icon panel.</summary>
    private void ShowSiteOptions(VisualElement at)
    {
        var box = NewUI.UITK.E("mks-opts");
        void opt(string icon, string txt, Action act) { var r = NewUI.UITK.E("mks-opt"); r.Add(NewUI.UITK.L("fa mks-opt-ic", icon)); r.Add(NewUI.UITK.L("mks-opt-t", txt)); NewUI.UITK.OnClick(r, act); box.Add(r); }
        // Bigger cards means fewer columns, so each tap changes the count by two. Example: 6
        // columns become 4.
        opt("\uF00A", T._("Bigger cards"), () => SetColCols(uitkCols - 2));
        opt("\uF009", T._("Smaller cards"), () => SetColCols(uitkCols + 2));
        opt("\uF1DE", T._("Filters"), OpenFiltersUITK);
        opt("\uF03A", T._("Presets"), () => SwitchColTab("presets"));
        NewUI.BdTip.ShowCustom(at, T._("Options"), box);
    }

    /// <summary>Grid of n columns (2 to 14), kept in the view preference.</summary>
    private void SetColCols(int n)
    {
        Presenter.SetGrid(Mathf.Clamp(n, 2, 14));
        if (viewCycleBtn != null) viewCycleBtn.text = ViewCycleGlyph();
        RelayoutGrid();
    }

    private bool UseUITK => uiDocument != null;

    private bool deckMode => Presenter.DeckMode;
    private string colTab => Presenter.Tab;
    private int uitkCols => Presenter.Cols;
    private bool listView => Presenter.ListView;

    #region UI Toolkit collection

    /// <summary>Builds the whole collection UI on the UIDocument and disables the 3D collection camera,
    /// then refreshes the owned cards and applies the filters.</summary>
    public void InitCollectionUITK()
    {
        EnsureLogicHosts();
        // The tutorial decision is taken before the build, and the hint is delayed 700 ms so the
        // spotlight target can exist by the time it runs.
        bool shouldShowTutorialFlow = Presenter.BeginShow();
        BuildCollectionUITK();
        if (CollectionCamera != null) CollectionCamera.enabled = false;
        Svc.ResetFormatFilter(filtersUI);
        SwitchColTab(colTab);
        Svc.RefreshCardsOwned(() =>
        {
            GenerateEvos(Svc.Owned);
            // This flag is consumed once, so the evolve-only filter is forced only on the first
            // refresh after it was set.
            if (shouldShowFirstCardToEvolve)
            {
                shouldShowFirstCardToEvolve = false;
                if (filtersUI != null) filtersUI.ForceToEvolveOnly();
            }
            // Selects the clan with ID 0 if there is one, otherwise the first clan. This throws if
            // the clan list is empty.
            currentClanUITK = Svc.Clans.Clans.FirstOrDefault(c => c.ID == 0) ?? Svc.Clans.Clans[0];
            RefreshClanChip();
            ApplyFiltersUITK();
        });
        if (shouldShowTutorialFlow && !deckStepHintShown)
            NewUI.UITK.Once(uiRoot, ShowDeckStepHint, 700);
        ShowAskedDeckList();
    }

    /// <summary>Opens the deck tab and asks for the deck choice popup.</summary>
    public void OpenDeckList()
    {
        deckListAskedAt = Time.realtimeSinceStartup;
        OpenColTab("deck");
        ShowAskedDeckList();
    }

    /// <summary>Shows the deck choice popup if it was asked for recently and the collection is up.
    ///The ask waits for the build, its repeats are harmless since the request stamp is consumed on the first show.</summary>
    private void ShowAskedDeckList()
    {
        if (deckListAskedAt < 0f) return;
        // A request older than the lapse is dropped rather than left pending.
        if (Time.realtimeSinceStartup - deckListAskedAt > DECK_LIST_ASK_LAPSE)
        {
            deckListAskedAt = -1f;
            return;
        }
        if (!collectionUIBuilt || !isActiveAndEnabled || !deckMode || Svc.Decks == null || Svc.Decks.LoadedDecks == null)
            return;
        // The stamp is cleared only when the popup actually opens. An earlier call that returns
        // because the collection is not built keeps the request for the next call.
        deckListAskedAt = -1f;
        OpenDeckChoicePopup();
    }

    /// <summary>One-time spotlight on the deck toggle (deck step); skipped when the view is inactive
    /// or the spotlight or its target isn't there.</summary>
    private void ShowDeckStepHint()
    {
        // The hint is marked as shown only once the spotlight target exists, so a missing target
        // lets a later call try again.
        if (deckStepHintShown || !isActiveAndEnabled || Svc.Spotlight == null) return;
        if (!NewUI.SpotlightTargets.TryGet("col-deck-toggle", out _)) return;
        deckStepHintShown = true;
        Svc.Spotlight.ShowAt("col-deck-toggle", T._("Tap a card to add or remove it"), false, null);
    }

    /// <summary>Ensures the hidden logic hosts (FormatsUI, FiltersUI, DeckbuilderUI) exist so their
    /// public API and game logic work without Unity UI panels.</summary>
    private void EnsureLogicHosts()
    {
        if (formatsUI == null)
        {
            formatsUI = new GameObject("FormatsUI-Runtime");
            formatsUI.transform.SetParent(transform, false);
            // The hosts are made inactive before their components are added, so those components
            // never run their Unity lifecycle as visible panels. Each one is created only once.
            formatsUI.SetActive(false);
            formatsUI.AddComponent<FormatsUI>();
        }
        if (filtersUI == null)
        {
            filtersUI = gameObject.AddComponent<FiltersUI>();
            // This depends on formatsUI having been created just above it.
            filtersUI.SetFormatsUI(formatsUI.GetComponent<FormatsUI>());
        }
        if (deckbuilderUI == null)
        {
            var deckGo = new GameObject("DeckbuilderUI-Runtime");
            deckGo.transform.SetParent(transform, false);
            deckGo.SetActive(false);
            deckbuilderUI = deckGo.AddComponent<DeckbuilderUI>();
        }
    }

    #endregion
}
