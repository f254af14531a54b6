/*
 * Runs the market screen's UI Toolkit interface. The buy side lists market cards page by page,
 * each with its cheapest offers. The sell side lists owned copies and gathers them in a basket to
 * sell. A MarketPresenter holds the state and is created on first use by EnsurePresenter; the view
 * passes user actions to it and redraws only the parts named by the MarketChange flags it raises.
 * Market data flows Refresh → LoadMarket → OnMarketLoaded → GenerateEvos → ApplyFilters →
 * ShowCards → ShowSitePage, while offers and trends are fetched per card as each block renders.
 * Nested static classes wrap the game singletons so the presenter and the static row builders
 * reach them through one place.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;

using NewUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

using TMPro;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.MarketOfferFilters;
using UR.Game.Screens.MarketScreen;

public class MarketView : View
{
    VisualElement buyPanel;       // .mks-panel : the whole buy UI (search, selects, rarities, price, list)
    VisualElement sellRoot;       // the whole sell mode, built on first switch
    VisualElement sellList;       // selling table (holds its own pager above and below)
    VisualElement sellPagerTop;
    VisualElement sellPagerBottom;
    VisualElement sellRarities;   // Common/Uncommon/Rare/Legendary chips, owned copies only
    VisualElement basketPanel;    // right side basket (same .dk-panel--side as the deck builder)
    VisualElement basketBody;     // scroll content (title, chips, lines, totals, actions)
    VisualElement basketTab;      // edge tab to re-open the closed panel
    Label basketTabCount;         // big orange count on the tab
    Label basketTabChev;          // chevron direction on the tab
    VisualElement segBuyBtn;      // Buy tab button
    VisualElement segSellBtn;     // Sell tab button

    /// <summary>
    /// Right margin kept free on marketScroll while the basket column is open on wide layouts.
    /// SyncBasket adds BasketTabWidth to it, so the margin is 440 with the panel open, 40 with only
    /// the tab and 0 outside sell mode.
    /// </summary>
    const float BasketSideWidth = 400f;
    const float BasketTabWidth = 40f;
    /// <summary>
    /// On phone layouts the tab sits under the results instead, and SyncBasket sets marketScroll's
    /// bottom margin to this height while sell mode is showing.
    /// </summary>
    const float BasketTabPhoneHeight = 52f;

    #region SELL MODE

    /// <summary>
    /// Maps each sell-table column index to its sort key. Index i matches SellCols[i] and the heads
    /// array in RenderSellList, so all three must keep eight entries in the same order. A null
    /// entry, Basket at 0 and Edition at 6, leaves that header without a click handler.
    /// </summary>
    static readonly MarketPresenter.SellSortKey?[] SellSortOf =
    {
        null,
        MarketPresenter.SellSortKey.Qty,
        MarketPresenter.SellSortKey.Clan,
        MarketPresenter.SellSortKey.Rarity,
        MarketPresenter.SellSortKey.Name,
        MarketPresenter.SellSortKey.Level,
        null,
        MarketPresenter.SellSortKey.Price,
    };
    /// <summary>
    /// USS class for each sell column, picked by SellCell(col). The index is shared with SellSortOf
    /// and the header labels, so a new column needs an entry in all three.
    /// </summary>
    static readonly string[] SellCols = { "mkx-c0", "mkx-c1", "mkx-c2", "mkx-c3", "mkx-c4", "mkx-c5", "mkx-c6", "mkx-c7" };
    VisualElement sellSelects;    // selects row (Boosted toggle + More filters button)
    VisualElement sellMoreBody;   // expandable filters panel
    Label sellMoreChev;           // chevron showing the panel state
    bool sellMoreOpen;            // remembers the state
    const int BasketFlyMs = 450;   // time for the thumbnail to fly to the basket tab
    /// <summary>
    /// The thumbnail is 44 by 60. FlyToBasket subtracts 22 and 30, half of these, which puts the
    /// centre of a thumbnail this size on the start and end points.
    /// </summary>
    const float MkxFlyW = 44f;
    const float MkxFlyH = 60f;
    /// <summary>
    /// Number of offers SiteCardBlock requests for each card (page 0, max 5). After the edition
    /// filter and InServerOrder, Take caps the shown list at this count again.
    /// </summary>
    const int SiteOffersPerCard = 5;
    /// <summary>
    /// Page size for offers shown one modal page at a time; it is public so callers outside this
    /// class use the same value.
    /// </summary>
    public const int SiteOffersPerModalPage = 50;

    /// <summary>
    /// True while the buy-side More filters body is shown. RenderSiteControls and the
    /// format-loading callback rebuild that body only while this is true.
    /// </summary>
    bool siteMoreOpen;
    VisualElement siteSelects;
    VisualElement siteRarities;
    VisualElement siteMoreBody;
    VisualElement sitePagerTop;
    VisualElement sitePagerBottom;
    Label siteMoreChev;
    /// <summary>
    /// One 3D card stage shared by every SiteRealCard cell. It is created by the first mount that
    /// finds marketScroll, and OnDisable clears it.
    /// </summary>
    NewUI.Card3DStage siteStage;
    /// <summary>
    /// Rich-text prefix that draws a smaller x before quantity numbers in the qty cells of both
    /// tables and in the phone head.
    /// </summary>
    const string SmallX = "<size=70%>x</size>";
    /// <summary>
    /// Cards per buy-side page. Page p shows indexes p*10 up to (p+1)*10-1, so with 23 results page
    /// 2 holds indexes 20 to 22.
    /// </summary>
    const int CARDS_PER_PAGE = 10;

    /// <summary>
    /// USS class for each offer column, indexed by SiteCell. SiteOfferHeader and SiteOfferRow both
    /// place ten cells in this order, so the header labels line up with the row cells.
    /// </summary>
    static readonly string[] SiteCols = { "mks-c-buy", "mks-c-qty", "mks-c-pr", "mks-c-ed", "mks-c-lv", "mks-c-pow", "mks-c-dmg", "mks-c-ab", "mks-c-sel", "mks-c-t" };

    /// <summary>
    /// Builds the Buy/Sell segmented control. The buy panel calls it with sell=false and the sell
    /// panel with true, so each panel carries its own copy with its own tab marked on.
    /// </summary>
    VisualElement BuildSellSeg(bool sell)
    {
        var seg = NewUI.UITK.E("mks-seg");
        var buy = SegButton("\uF07A", T._("Buy"), !sell, () => SetSellMode(false));
        var sell_ = SegButton("\uF02B", T._("Sell"), sell, () => SetSellMode(true));
        seg.Add(buy);
        seg.Add(sell_);
        return seg;
    }

    /// <summary>
    /// Switches between buy and sell. The presenter decides first; if it returns false, nothing in
    /// the view changes. The sell page is built the first time Sell is chosen. Then the buy blocks
    /// are hidden or shown together, the 3D card layer is toggled with them because it lives in the
    /// scroll viewport and not in listBox, and the basket and scroll offset are resynced.
    /// </summary>
    void SetSellMode(bool on)
    {
        if (!presenter.SetSellMode(on)) return;
        if (on && sellRoot == null) BuildSellMode();
        // Each of these may still be null before BuildSiteMarket has run, hence the check on every
        // element.
        foreach (var ve in new[] { buyPanel, sitePagerTop, listBox, sitePagerBottom, holdUpBoxUITK })
            if (ve != null) ve.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        // Back on Buy, the hold-up line is not simply shown: RefreshHoldUpUITK asks the presenter
        // and keeps the box hidden when there is no hold-up.
        if (!on) RefreshHoldUpUITK();
        if (sellRoot != null) sellRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (siteStage?.Layer != null) siteStage.Layer.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        // The sell table is drawn only when sell mode turns on; after that, SellList change flags
        // redraw it through OnPresenterChanged.
        if (on) RenderSellList();
        SyncBasket();
        // Back to the top, so the other mode does not open at the old scroll offset.
        if (marketScroll != null) marketScroll.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Drops every reference to the sell page and basket. BuildUITK calls this after clearing
    /// uiRoot, so the next switch to Sell runs BuildSellMode again instead of writing into detached
    /// elements. The presenter is asked to reset its sell mode as well.
    /// </summary>
    void ForgetSellPage()
    {
        sellRoot = sellList = sellPagerTop = sellPagerBottom = sellRarities = sellSelects = null;
        sellMoreBody = null;
        basketPanel = basketBody = basketTab = null;
        basketTabCount = basketTabChev = null;
        sellMoreChev = null;
        presenter.ResetSellMode();
    }

    /// <summary>Builds the sell mode once, styled like the site : search bar, rarity chips,
    /// boosted toggle, More filters panel, one row per owned card with its copies under it.</summary>
    void BuildSellMode()
    {
        // The sell root goes into the same parent as listBox, the scroll content. Without listBox
        // the build stops with sellRoot still null, so the next SetSellMode(true) tries again.
        var host = listBox != null ? listBox.parent : null;
        if (host == null) return;
        sellRoot = NewUI.UITK.E("mkx");

        var panel = NewUI.UITK.E("mks-panel");
        var row = NewUI.UITK.E("mks-row");
        row.Add(BuildSellSeg(true));
        var search = NewUI.UITK.E("mks-search");
        search.Add(NewUI.UITK.L("fa mks-search-ic", "\uF002"));
        var input = new TextField();
        input.AddToClassList("mks-search-in");
        var ph = NewUI.UITK.L("mks-search-ph", T._("Search for characters, abilities, bonuses…"));
        // The placeholder is a child label drawn over the input; PickingMode.Ignore lets taps
        // reach the text field underneath.
        ph.pickingMode = PickingMode.Ignore;
        input.Add(ph);
        input.RegisterValueChangedCallback(evt =>
        {
            // The placeholder shows only while the text is empty, and every change is sent to the
            // presenter's sell query at once, with no wait for Enter.
            ph.style.display = string.IsNullOrEmpty(evt.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            presenter.SetSellQuery(evt.newValue);
        });
        // No submit action is passed, because the query already follows each change through the
        // value callback.
        TextFieldSubmit.SubmitOnEnter(input, null);
        search.Add(input);
        row.Add(search);
        sellSelects = NewUI.UITK.E("mks-sels");
        row.Add(sellSelects);
        panel.Add(row);

        var row2 = NewUI.UITK.E("mks-row mks-row2");
        sellRarities = NewUI.UITK.E("mks-rars");
        row2.Add(sellRarities);
        row2.Add(NewUI.UITK.E("mks-grow"));
        // Doubles-only is a presenter toggle; Refresh only redraws the table, which reads the
        // collection again through SellableCards.
        row2.Add(SiteLink("\uF5FD", T._("Sell my doubles"), presenter.ToggleDoublesOnly));
        row2.Add(SiteLink("\uF2F1", T._("Refresh"), () => RenderSellList()));
        panel.Add(row2);

        var more = NewUI.UITK.E("mks-more");
        var head = NewUI.UITK.E("mks-more-h");
        head.Add(NewUI.UITK.L("mks-more-t", T._("More filters")));
        sellMoreChev = NewUI.UITK.L("fa mks-more-chev", ((char)0xF078).ToString());
        head.Add(sellMoreChev);
        head.Add(NewUI.UITK.E("mks-grow"));
        var reset = NewUI.UITK.Btn("mks-reset", "<u>" + T._("Reset") + "</u>", presenter.ResetSellFilters);
        // Stops the click here so that Reset does not also open or close the panel through the
        // head's click handler.
        reset.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
        head.Add(reset);
        // A header click flips the local flag, and RenderSellFilters shows or hides the body from
        // it and rebuilds its selects.
        NewUI.UITK.OnClick(head, () => { sellMoreOpen = !sellMoreOpen; RenderSellFilters(); });
        more.Add(head);
        sellMoreBody = NewUI.UITK.E("mks-more-b");
        more.Add(sellMoreBody);
        panel.Add(more);
        sellRoot.Add(panel);
        // The platform composition places these toolbar parts. Its OpenBody forces the panel open,
        // unlike the header click, which toggles it.
        composition.ArrangeSiteToolbar(new MarketSiteToolbar
        {
            Host = uiRoot, SearchRow = row,
            Selects = sellSelects, Row2 = row2,
            More = more, Body = sellMoreBody, Reset = reset,
            MoreTitle = T._("More filters"),
            OpenBody = () => { sellMoreOpen = true; RenderSellFilters(); },
        });
        // First draw of the Boosted toggle and of the collapsed More filters state.
        RenderSellFilters();

        sellPagerTop = NewUI.UITK.E("mks-pager");
        sellRoot.Add(sellPagerTop);
        sellList = NewUI.UITK.E("mks-list mkx-list");
        sellRoot.Add(sellList);
        sellPagerBottom = NewUI.UITK.E("mks-pager");
        sellRoot.Add(sellPagerBottom);
        // Built hidden; SetSellMode shows it right after this method returns.
        sellRoot.style.display = DisplayStyle.None;
        host.Add(sellRoot);
        // The basket column and tab hang on uiRoot and not on sellRoot, but they are created here
        // together with the sell page and forgotten with it in ForgetSellPage.
        BuildBasket();
    }

    /// <summary>
    /// A card counts as boosted when CardsDB has a boost entry for it whose EndTimestamp is still
    /// later than the current timestamp. A missing database, no entry or a null entry all give
    /// false. SellableCards hands this check to the presenter.
    /// </summary>
    static bool IsCardBoosted(int cardId)
    {
        return CardsDB.Instance != null && CardsDB.Instance.CardsBoosts.TryGetValue(cardId, out var b)
            && b != null && b.EndTimestamp > AcuteUtils.Timestamp;
    }

    /// <summary>Boosted toggle + More filters panel (clan, level, edition, type, artist).</summary>
    void RenderSellFilters()
    {
        // Both containers come from BuildSellMode; before it runs, or after ForgetSellPage, there
        // is nothing to draw into.
        if (sellSelects == null || sellMoreBody == null) return;
        sellSelects.Clear();
        // The selects row is rebuilt on every call so the toggle reflects
        // presenter.SellBoostedOnly right after a click.
        sellSelects.Add(SiteToggle(T._("Boosted"), presenter.SellBoostedOnly, presenter.ToggleSellBoosted));

        sellMoreBody.style.display = sellMoreOpen ? DisplayStyle.Flex : DisplayStyle.None;
        if (sellMoreChev != null) sellMoreChev.text = ((char)(sellMoreOpen ? 0xF077 : 0xF078)).ToString();
        sellMoreBody.Clear();
        // When collapsed, the body stays empty, so a closed panel holds no selects built from old
        // values.
        if (!sellMoreOpen) return;
        // Without ClansMng the clan list is empty: the select shows an empty label and its popup
        // has no choices.
        var clans = MarketSvc.Clans != null ? MarketSvc.Clans.Clans : new List<Clan>();
        var clanNames = clans.Select(c => c.Name).ToList();
        var clanIcons = clans.Select(c => MarketSvc.Clans.GetClanSpriteLow(c, false)).ToList();
        // FindIndex gives -1 when the stored clan id is not in the list; Max(0, …) then shows the
        // first clan's name.
        var ci = Mathf.Max(0, clans.FindIndex(c => c.ID == presenter.SellClanId));
        sellMoreBody.Add(SiteField(T._("Clan"), SiteSelect(clanNames.Count > 0 ? clanNames[ci] : "",
            () => ChoicePopupView.Show(T._("Choose a clan"), clanNames, clanIcons, ci,
                i => presenter.SetSellClan(clans[i].ID), null))));

        var levels = new List<string> { T._("All") };
        for (int i = 1; i <= 5; i++) levels.Add(T._("Level") + " " + i);
        // SellMaxLevel 0 means All and 1 to 5 pick "Level n". Out-of-range values are clamped, so
        // 7 shows Level 5 and -1 shows All.
        var li = Mathf.Clamp(presenter.SellMaxLevel, 0, 5);
        sellMoreBody.Add(SiteField(T._("Level"), SiteSelect(levels[li],
            () => ChoicePopupView.Show(T._("Level"), levels, li, presenter.SetSellMaxLevel))));

        var editionIdx = filtersUI.GetAvailableEditionIndexes();
        var editions = filtersUI.GetEditionOptions();
        // An empty SellEdition maps to option 0. Otherwise this looks for the first available
        // edition index above 2 whose EditionState equals the stored state; no match also gives 0.
        // A pick writes back EditionState for indexes above 2 and an empty string for the rest.
        int ei = presenter.SellEdition.Length == 0 ? 0
            : Mathf.Max(0, editionIdx.FindIndex(x => x > 2
                && MarketOfferFiltersPresenter.EditionState(x) == presenter.SellEdition));
        sellMoreBody.Add(SiteField(T._("Edition"), SiteSelect(editions[ei],
            () => ChoicePopupView.Show(T._("Edition"), editions, filtersUI.GetEditionOptionSprites(), ei,
                o => presenter.SetSellEdition(editionIdx[o] > 2 ? MarketOfferFiltersPresenter.EditionState(editionIdx[o]) : ""), null))));

        var kinds = new List<string> { T._("All kinds"), T._("Leaders"), T._("Christmas characters"), T._("Miss characters"), T._("Meteoras") };
        // SellKind is clamped into the five choices, and the picked position goes to the presenter
        // unchanged.
        var ki = Mathf.Clamp(presenter.SellKind, 0, kinds.Count - 1);
        sellMoreBody.Add(SiteField(T._("Type"), SiteSelect(kinds[ki],
            () => ChoicePopupView.Show(T._("Type"), kinds, ki, presenter.SetSellKind))));

        // Artists of the owned cards
        var owned = MarketSvc.Cards != null && MarketSvc.Cards.CollectionCards != null ? MarketSvc.Cards.CollectionCards.Values : null;
        // Artists come from cards with at least one owned copy and an artist id above 0. There is
        // one entry per id, using the first card's Artist object, sorted by name. A missing
        // collection gives an empty list.
        var artists = owned == null ? new List<Player>() : owned
            .Where(c => c.CollectionData != null && c.CollectionData.TotalOwned > 0 && c.Artist != null && c.Artist.ID > 0)
            .GroupBy(c => c.Artist.ID).Select(g => g.First().Artist).OrderBy(a => a.Name).ToList();
        var artistNames = new List<string> { T._("All artists") };
        artistNames.AddRange(artists.Select(a => a.Name));
        // Option 0 is "All artists", so the artist at list index k is option k+1. A stored id that
        // is not in the list makes FindIndex return -1, and -1+1 selects All.
        var ai = presenter.SellArtistId > 0 ? artists.FindIndex(a => a.ID == presenter.SellArtistId) + 1 : 0;
        if (ai < 0) ai = 0;
        sellMoreBody.Add(SiteField(T._("Artists"), SiteSelect(artistNames[ai],
            () => ChoicePopupView.Show(T._("Artists"), artistNames, ai,
                i => presenter.SetSellArtist(i == 0 ? 0 : artists[i - 1].ID)))));
    }

    /// <summary>Rarity chips for the owned copies : which cards the table shows.</summary>
    void RenderSellRarities()
    {
        if (sellRarities == null) return;
        sellRarities.Clear();
        // SellRarity below zero means all rarities. Every chip compares against its RARITIES value
        // cast to int and writes that same value back when clicked.
        sellRarities.Add(RarityChip(T._("All rarities"), null, presenter.SellRarity < 0, () => presenter.SetSellRarity(-1)));
        sellRarities.Add(RarityChip(T._("Common"), "sw-common", presenter.SellRarity == (int)RarityConfig.RARITIES.common, () => presenter.SetSellRarity((int)RarityConfig.RARITIES.common)));
        sellRarities.Add(RarityChip(T._("Uncommon"), "sw-uncommon", presenter.SellRarity == (int)RarityConfig.RARITIES.uncommon, () => presenter.SetSellRarity((int)RarityConfig.RARITIES.uncommon)));
        sellRarities.Add(RarityChip(T._("Rare"), "sw-rare", presenter.SellRarity == (int)RarityConfig.RARITIES.rare, () => presenter.SetSellRarity((int)RarityConfig.RARITIES.rare)));
        sellRarities.Add(RarityChip(T._("Legendary"), "sw-legendary", presenter.SellRarity == (int)RarityConfig.RARITIES.legendary, () => presenter.SetSellRarity((int)RarityConfig.RARITIES.legendary)));
        sellRarities.Add(RarityChip(T._("Collector"), "sw-collector", presenter.SellRarity == (int)RarityConfig.RARITIES.collector, () => presenter.SetSellRarity((int)RarityConfig.RARITIES.collector)));
    }

    /// <summary>Owned (level, state, count) pairs of a card, biggest pile first.</summary>
    static List<KeyValuePair<KeyValuePair<int, string>, int>> OwnedVariants(Card c)
    {
        var vars = new List<KeyValuePair<KeyValuePair<int, string>, int>>();
        // A card without collection data yields an empty list. RenderSellList then skips it and
        // LinePrice returns 0.
        if (c == null || c.CollectionData == null) return vars;
        // Every state in RarityConfig.STATES is probed at every level from LevelMin to LevelMax,
        // and only piles with a positive count are kept.
        foreach (var st in RarityConfig.STATES)
            for (int lv = c.LevelMin; lv <= c.LevelMax; lv++)
            {
                int n = c.CollectionData.GetOwnedForLevel(lv, st);
                if (n > 0) vars.Add(new KeyValuePair<KeyValuePair<int, string>, int>(
                    new KeyValuePair<int, string>(lv, st), n));
            }
        // Sorted by count, largest first: 3 copies at level 2 come before 1 copy at level 4. Index
        // 0 gives the header row's level and state in RenderSellList and the state priced by
        // LinePrice.
        return vars.OrderByDescending(v => v.Value).ToList();
    }

    /// <summary>Owned cards that match the search text and every selected filter.</summary>
    List<Card> SellableCards()
    {
        var all = (MarketSvc.Cards != null && MarketSvc.Cards.CollectionCards != null) ? MarketSvc.Cards.CollectionCards.Values : null;
        // Filtering and sorting happen in the presenter. The view supplies the ability text at
        // each card's top level, the boost check and LinePrice as the per-card price. The card
        // collection passed in is null when CardsDB or its collection is missing.
        return presenter.Sellable(all, c => NewUI.UITK.AbilityAt(c, c.LevelMax), IsCardBoosted, LinePrice);
    }

    /// <summary>
    /// Market price of the card's largest owned pile, read for that pile's state. It is 0 when
    /// nothing is owned or there is no MarketData. It is the same state, and so the same price,
    /// that the card's header row shows.
    /// </summary>
    static long LinePrice(Card c)
    {
        var vars = OwnedVariants(c);
        return vars.Count > 0 && c.MarketData != null ? c.MarketData.GetPriceForState(vars[0].Key.Value) : 0;
    }

    /// <summary>
    /// Cell for sell column col; col must be 0 to 7 or the SellCols lookup throws.
    /// </summary>
    static VisualElement SellCell(int col) { return NewUI.UITK.E("mks-td " + SellCols[col]); }

    /// <summary>Light-theme rarity swatch, the same colours as the chips.</summary>
    static string RaritySwatch(RarityConfig.RARITIES r)
    {
        switch (r)
        {
            case RarityConfig.RARITIES.common: return "sw-common";
            case RarityConfig.RARITIES.uncommon: return "sw-uncommon";
            case RarityConfig.RARITIES.rare: return "sw-rare";
            case RarityConfig.RARITIES.legendary: return "sw-legendary";
            // Any other rarity, collector included, gets the collector swatch.
            default: return "sw-collector";
        }
    }

    /// <summary>
    /// Redraws the whole sell page. Chips and filters come first so they match the presenter, then
    /// both pagers, the header and up to 40 rows for the current page. The page is read only after
    /// the presenter has clamped it to the new result count, so a filter that shrinks the results
    /// cannot leave the table on a page past the end.
    /// </summary>
    void RenderSellList()
    {
        if (sellList == null) return;
        RenderSellRarities();
        RenderSellFilters();
        sellList.Clear();
        var filtered = SellableCards();
        // ClampSellPage returns the page count and clamps SellPage, which is read right after.
        // Rows are taken with Skip(page*40): page 2 skips 80 cards and shows up to 40.
        int pages = presenter.ClampSellPage(filtered.Count), page = presenter.SellPage;
        SitePager(sellPagerTop, page, pages, presenter.SetSellPage);
        SitePager(sellPagerBottom, page, pages, presenter.SetSellPage);

        var table = NewUI.UITK.E("mkx-table");
        var thead = NewUI.UITK.E("mks-th");
        string[] heads = { T._("Basket"), T._("Qty"), T._("Clan"), T._("Rarity"), T._("Name"), T._("Level"), T._("Edition"), T._("Minimum price") };
        for (int i = 0; i < heads.Length; i++)
        {
            var th = SellCell(i);
            th.Add(NewUI.UITK.L("mks-th-t", heads[i]));
            // no key = not sortable : Basket and Edition
            var key = SellSortOf[i];
            // A sortable header gets a click that hands its key to the presenter. The active key
            // is also marked "on" and gets a direction glyph chosen from SellSortDesc.
            if (key.HasValue)
            {
                if (presenter.SellSort == key.Value) { th.AddToClassList("on"); th.Add(NewUI.UITK.L("fa mks-th-sort", ((char)(presenter.SellSortDesc ? 0xF0DD : 0xF0DE)).ToString())); }
                NewUI.UITK.OnClick(th, () => presenter.SetSellSort(key.Value));
            }
            thead.Add(th);
        }
        table.Add(thead);
        // The empty note goes under the header row, so the column labels stay visible with no
        // results.
        if (filtered.Count == 0) table.Add(NewUI.UITK.L("mks-note", T._("No card found.")));
        // 40 lines per page
        foreach (var c in filtered.Skip(page * 40).Take(40))
        {
            var vars = OwnedVariants(c);
            // A listed card with no positive pile is skipped, so a page can show fewer than 40
            // rows.
            if (vars.Count == 0) continue;
            var open = presenter.IsSellRowOpen(c.ID);
            var first = vars[0].Key;
            // The header row uses the largest pile's level and state, but its quantity is
            // TotalOwned across every pile. It is expandable only when the card has more than one
            // pile.
            table.Add(SellRow(c, first.Key, first.Value, c.CollectionData.TotalOwned, true, open, vars.Count > 1));
            // An open row lists every pile under it, the header's own pile included, each with its
            // own count and basket button.
            if (open && vars.Count > 1) foreach (var v in vars)
                table.Add(SellRow(c, v.Key.Key, v.Key.Value, v.Value, false, false, false));
        }
        // The table sits in a horizontal ScrollView, so a table wider than the screen pans
        // sideways. The scrollbars are hidden and drag panning is turned on instead.
        var scroll = new ScrollView(ScrollViewMode.Horizontal);
        scroll.AddToClassList("mks-hscroll");
        // scrollbars hidden, dragging pans it on touch
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        NewUI.UITK.EnableDragScroll(scroll);
        var inner = NewUI.UITK.E("mks-hinner");
        inner.Add(table);
        scroll.Add(inner);
        sellList.Add(scroll);
    }

    /// <summary>
    /// Builds one sell-table row. A header row stands for the whole card; a sub row (header false)
    /// stands for one (level, state) pile. Every row has a plus button that adds exactly its level
    /// and state to the basket.
    /// </summary>
    VisualElement SellRow(Card c, int level, string state, int qty, bool header, bool open, bool expandable)
    {
        var row = NewUI.UITK.E(header ? "mks-tr mkx-tr" : "mks-tr mkx-tr mkx-sub");
        var add = SellCell(0);
        Label addBtn = null;
        // addBtn is declared before it is assigned, so the click lambda can pass the button itself
        // to AddWithFeedback as the target of its flash and the start of the fly.
        addBtn = NewUI.UITK.PlusBtn("mks-buy mkx-add", T._("Basket"), () => AddWithFeedback(row, addBtn, c, level, state));
        add.Add(addBtn);
        row.Add(add);
        var qtyCell = SellCell(1);
        // Only an expandable header gets a caret, whose class and glyph follow open. Sub rows get
        // a return-arrow mark, and a single-pile header gets neither.
        if (header && expandable) qtyCell.Add(NewUI.UITK.L("fa mkx-caret" + (open ? " open" : ""), ((char)(open ? 0xF0D7 : 0xF0DA)).ToString()));
        else if (!header) qtyCell.Add(NewUI.UITK.L("mkx-sub-ic", "↳"));
        qtyCell.Add(NewUI.UITK.L("mks-qty komik", SmallX + BradaRio.GetCleanNumber(qty)));
        row.Add(qtyCell);
        var clan = SellCell(2);
        var clanIcon = c.Clan != null && MarketSvc.Clans != null ? MarketSvc.Clans.GetClanSpriteLow(c.Clan, false) : null;
        if (clanIcon != null) { var ic = NewUI.UITK.E("mkx-clan"); ic.style.backgroundImage = new StyleBackground(clanIcon); clan.Add(ic); }
        row.Add(clan);
        var rarity = SellCell(3);
        rarity.Add(NewUI.UITK.E("mks-sw " + RaritySwatch(c.Rarity)));
        row.Add(rarity);
        var name = SellCell(4);
        name.Add(NewUI.UITK.L("mkx-name", c.Name));
        row.Add(name);
        var lvl = SellCell(5);
        lvl.Add(NewUI.UITKCards.StarRow(c, state, level, "ic-ow-stars mks-stars", "ic-ow-star"));
        row.Add(lvl);
        var ed = SellCell(6);
        // With an empty state no edition icon is requested, and the cell stays blank.
        var star = !string.IsNullOrEmpty(state) ? NewUI.UITKCards.EditionIcon(c, state, "mks-ed") : null;
        if (star != null) ed.Add(star);
        row.Add(ed);
        var pr = SellCell(7);
        // Price for this row's state from MarketData. Zero, or no MarketData, shows "No sales"
        // instead of a 0 amount.
        var price = c.MarketData != null ? c.MarketData.GetPriceForState(state) : 0;
        if (price > 0) { pr.Add(NewUI.UITK.L("mks-pr-v", BradaRio.GetCleanNumber(price))); pr.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 14f)); }
        else pr.Add(NewUI.UITK.L("mkx-none", T._("No sales")));
        row.Add(pr);
        // Only expandable headers respond to a click anywhere on the row.
        if (header && expandable)
            row.RegisterCallback<ClickEvent>(evt =>
            {
                // Walks from the clicked element up to the row. Any element on the way with
                // mkx-add means the plus was pressed, so the row is not opened or closed.
                for (var el = evt.target as VisualElement; el != null && el != row; el = el.parent)
                    if (el.ClassListContains("mkx-add")) return; // the plus does not open the row
                // The open state lives in the presenter (IsSellRowOpen); the table shows it only
                // on the next RenderSellList.
                presenter.ToggleSellRow(c.ID);
            });
        return row;
    }

    // ---------------------------------------------------------------- basket

    void BuildBasket()
    {
        // Creates the basket column and its edge tab once, both hidden and both on uiRoot.
        // SyncBasket later sets their visibility, layout class and placement, and RenderBasket
        // fills basketBody.
        basketPanel = NewUI.UITK.E("dk-panel dk-panel--side mkb-panel");
        // The phone class is set at build time; SyncBasket sets it again on each call, so a later
        // change of layout is followed.
        if (NewUI.UITK.PhoneLayout) basketPanel.AddToClassList("mkb--phone");
        var sp = new ScrollView(ScrollViewMode.Vertical);
        sp.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        sp.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sp.AddToClassList("dk-panel-scroll");
        NewUI.UITK.EnableDragScroll(sp);
        basketBody = NewUI.UITK.E("mkb-body");
        sp.Add(basketBody);
        basketPanel.Add(sp);
        basketPanel.style.display = DisplayStyle.None;
        uiRoot.Add(basketPanel); // not inside marketScroll: bottom:0 must be the real viewport

        basketTab = NewUI.UITK.E("dks-tab mkb-tab");
        if (NewUI.UITK.PhoneLayout) basketTab.AddToClassList("mkb--phone");
        basketTabChev = NewUI.UITK.L("fa dks-tab-chev", ((char)0xF053).ToString());
        basketTabCount = NewUI.UITK.L("dks-tab-n komik", "0");
        basketTab.Add(basketTabChev);
        basketTab.Add(basketTabCount);
        // The tab only asks the presenter to flip BasketOpen; the panel changes when SyncBasket
        // next runs.
        NewUI.UITK.OnClick(basketTab, presenter.ToggleBasketOpen);
        basketTab.style.display = DisplayStyle.None;
        uiRoot.Add(basketTab);
        // follow the market scroller's size on load and whenever it changes
        marketScroll?.RegisterCallback<GeometryChangedEvent>(_ => PlaceBasket());
    }

    /// <summary>
    /// Applies the presenter's basket state to the panel, the tab and the scroller margins, and
    /// does nothing before BuildBasket. The tab shows only in sell mode while this component is
    /// active, and the panel only when the basket is also open.
    /// </summary>
    void SyncBasket()
    {
        if (basketPanel == null) return;
        // isActiveAndEnabled also hides the tab and panel while the view is disabled, even if the
        // presenter is still in sell mode.
        bool sell = presenter.SellMode && isActiveAndEnabled;
        // follow the current layout
        basketPanel.EnableInClassList("mkb--phone", NewUI.UITK.PhoneLayout);
        basketTab.EnableInClassList("mkb--phone", NewUI.UITK.PhoneLayout);
        PlaceBasket();
        // The tab shows BasketCopies, the same figure as the Copies tile in the basket head.
        basketTabCount.text = presenter.BasketCopies.ToString();
        basketTab.style.display = sell ? DisplayStyle.Flex : DisplayStyle.None;
        basketTab.EnableInClassList("open", presenter.BasketOpen);
        basketPanel.style.display = sell && presenter.BasketOpen ? DisplayStyle.Flex : DisplayStyle.None;
        // The glyph comes from one pair for phone layouts and another for wide ones, and within
        // each pair from BasketOpen.
        basketTabChev.text = ((char)(NewUI.UITK.PhoneLayout
            ? (presenter.BasketOpen ? 0xF078 : 0xF077)
            : (presenter.BasketOpen ? 0xF054 : 0xF053))).ToString();
        // phone : room under the results for the tab ; otherwise room on the right for the column
        if (marketScroll != null)
        {
            // Phone: keep BasketTabPhoneHeight (52) free at the bottom during sell mode. Otherwise
            // reserve a right margin: 440 with the panel open, 40 with only the tab, 0 outside
            // sell mode.
            if (NewUI.UITK.PhoneLayout) marketScroll.style.marginBottom = sell ? BasketTabPhoneHeight : 0f;
            else marketScroll.style.marginRight = !sell ? 0f : (presenter.BasketOpen ? BasketSideWidth : 0f) + BasketTabWidth;
        }
        // The body is rebuilt only when it is visible, so a closed basket is not redrawn on every
        // change.
        if (sell && presenter.BasketOpen) RenderBasket();
    }

    /// <summary>Side column and edge tab take the market scroller's vertical span, from its top edge
    /// down to the bottom of the root, so the filter bar and the pagination stay clear.
    /// Re-run when the market scroller's size changes.</summary>
    void PlaceBasket()
    {
        // Needs the panel, the scroller and the root. The GeometryChangedEvent hook set up in
        // BuildBasket calls this again whenever marketScroll resizes.
        if (basketPanel == null || marketScroll == null || uiRoot == null) return;
        var mw = marketScroll.worldBound;
        var rw = uiRoot.worldBound;
        // worldBound has no real height before the first layout pass; the geometry callback runs
        // this again once it does.
        if (mw.height <= 1f) return; // not laid out yet
        var pad = marketScroll.contentContainer.resolvedStyle;
        // Offsets are measured from uiRoot. If marketScroll starts 120 below the root's top and
        // its content has 8 top padding, the top is 128. The bottom is the gap from the scroller's
        // bottom to the root's bottom plus the bottom padding.
        float top = mw.y - rw.y + pad.paddingTop;
        float bottom = rw.yMax - mw.yMax + pad.paddingBottom;
        // On phones the panel starts at the root's top and keeps only the bottom gap. The tab is
        // anchored by its bottom margin on phones and by its top margin on wide layouts.
        basketPanel.style.marginTop = NewUI.UITK.PhoneLayout ? 0f : top;
        basketPanel.style.marginBottom = bottom;
        basketTab.style.marginTop = NewUI.UITK.PhoneLayout ? 0f : top;
        basketTab.style.marginBottom = NewUI.UITK.PhoneLayout ? bottom : 0f;
    }

    /// <summary>Right-side panel : same chips and inputs as the desktop site. Feedback only, no logic.</summary>
    void RenderBasket()
    {
        // Rebuilds the whole body from presenter state, text fields included. Running it while a
        // field is being edited would replace that field, which is why the price fields call it
        // only on focus-out.
        var pr = presenter;
        basketBody.Clear();
        var head = NewUI.UITK.E("dks-head");
        head.Add(NewUI.UITK.L("dks-title", T._("My basket")));
        basketBody.Add(head);

        var gross = pr.BasketGross;
        var tax = pr.BasketTax;
        var tiles = NewUI.UITK.E("dks-tiles");
        tiles.Add(BasketTile(T._("Characters"), pr.BasketCharacters.ToString()));
        tiles.Add(BasketTile(T._("Copies"), pr.BasketCopies.ToString()));
        // The income tile is gross minus tax: 10 000 gross with 125 tax shows 9 875.
        tiles.Add(BasketTile(T._("Total income"), BradaRio.GetCleanNumber(gross - tax)));
        NewUI.UITK.MarkEnds(tiles);
        basketBody.Add(tiles);

        var types = NewUI.UITK.E("mks-rars mkb-types");
        // Sell types are listed in this fixed order; TypeOk drops any type the presenter does not
        // allow for the current basket.
        foreach (var type in new[] { MarketSellType.Public, MarketSellType.Negotiable, MarketSellType.Kate, MarketSellType.Private })
        {
            if (!pr.TypeOk(type)) continue;
            string label = type == MarketSellType.Negotiable ? T._("To negotiate (no price)")
                : type == MarketSellType.Public ? T._("Public sale")
                : type == MarketSellType.Kate ? T._("Sell to Kate")
                : T._("Private sale to");
            var t = type;
            types.Add(RarityChip(label, null, pr.BasketType == type, () => pr.SetBasketType(t)));
        }
        pr.FixBasketType(); // NO_PRICE is hidden when nothing in the basket still allows it
        basketBody.Add(types);
        // Private sales need a recipient field, written to the presenter on every change.
        if (pr.BasketType == MarketSellType.Private)
        {
            var tWrap = NewUI.UITK.E("search gp-input ic-sec-input mkb-input");
            var target = new TextField { value = pr.BasketTarget };
            target.RegisterValueChangedCallback(e => pr.SetBasketTarget(e.newValue));
            tWrap.Add(target);
            var tRow = NewUI.UITK.E("mkb-row");
            tRow.Add(NewUI.UITK.L("mkb-k", T._("To")));
            tRow.Add(tWrap);
            basketBody.Add(tRow);
        }
        // A single basket price exists only for Public and Private; Negotiable and the bank sale
        // have no price field.
        if (pr.BasketType == MarketSellType.Public || pr.BasketType == MarketSellType.Private)
        {
            // Checkbox row styled as rar-row; the "on" class is what draws it as checked.
            var unique = NewUI.UITK.E((pr.BasketUnique ? "rar-row on" : "rar-row") + " mkb-unique");
            unique.Add(NewUI.UITK.L("check-box", ((char)0xF00C).ToString()));
            unique.Add(NewUI.UITK.L("rar-name", T._("One price for the whole basket")));
            NewUI.UITK.OnClick(unique, pr.ToggleBasketUnique);
            basketBody.Add(unique);
            if (pr.BasketUnique)
            {
                var pRow = NewUI.UITK.E("mkb-row");
                pRow.Add(NewUI.UITK.L("mkb-k", T._("Price")));
                var pWrap = NewUI.UITK.E("search gp-input ic-sec-input mkb-input");
                var price = new TextField { value = pr.BasketUniquePrice };
                price.RegisterValueChangedCallback(e => pr.SetBasketUniquePrice(e.newValue));
                // the lines are redrawn once the field loses focus
                price.RegisterCallback<FocusOutEvent>(_ => RenderBasket());
                pWrap.Add(price);
                pRow.Add(pWrap);
                pRow.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 16f));
                basketBody.Add(pRow);
                basketBody.Add(NewUI.UITK.L("mkb-hint", T._("Applied to each copy in the basket, and to those you add next. A line can still be changed by hand.")));
            }
        }
        if (pr.Basket.Count == 0)
            basketBody.Add(NewUI.UITK.L("mks-note", T._("Empty basket. Add the copies to sell from the table.")));
        // Iterates a copy of the basket, so a presenter change to Basket while lines are being
        // built cannot break the loop.
        foreach (var l in pr.Basket.ToList())
            basketBody.Add(BasketLine(l));

        var totals = NewUI.UITK.E("mkb-totals");
        // The tax label always prints the fixed 1.25 formatted as "1.25"; the deducted amount
        // itself comes from presenter.BasketTax.
        totals.Add(BasketTotal(T._("Total price"), gross));
        // sales to the bank are untaxed, so only the others show the deduction
        if (pr.BasketType != MarketSellType.Kate)
            totals.Add(BasketTotal(T._("Kate's tax ({0}%)", 1.25f.ToString("0.##")), tax));
        totals.Add(BasketTotal(T._("Total income"), gross - tax, true));
        basketBody.Add(totals);

        var acts = NewUI.UITK.E("dks-acts mkb-acts");
        acts.Add(NewUI.UITK.Btn("dks-btn", T._("Reset"), pr.ResetBasket));
        var sell = NewUI.UITK.Btn("dks-btn ok", T._("Sell"), pr.ConfirmSale);
        // Sell is disabled on an empty basket and while a sale is running (Selling), so a second
        // tap cannot start another sale on top of it.
        sell.SetEnabled(pr.Basket.Count > 0 && !pr.Selling);
        acts.Add(sell);
        basketBody.Add(acts);
    }

    /// <summary>
    /// Key/value tile of the basket head; the value arrives already formatted as text.
    /// </summary>
    static VisualElement BasketTile(string k, string v)
    {
        var t = NewUI.UITK.E("dks-tile");
        t.Add(NewUI.UITK.L("dks-tile-k", k));
        var vv = NewUI.UITK.E("dks-tile-v");
        vv.Add(NewUI.UITK.L("dks-tile-n komik", v));
        t.Add(vv);
        return t;
    }

    /// <summary>
    /// One totals row: label, spacer, amount formatted by BradaRio.GetCleanNumber and a clintz
    /// icon. strong marks the final income row.
    /// </summary>
    static VisualElement BasketTotal(string k, long v, bool strong = false)
    {
        var r = NewUI.UITK.E(strong ? "mkb-tot strong" : "mkb-tot");
        r.Add(NewUI.UITK.L("mkb-tot-k", k));
        r.Add(NewUI.UITK.E("mks-grow"));
        r.Add(NewUI.UITK.L("mkb-tot-v komik", BradaRio.GetCleanNumber(v)));
        r.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 14f));
        return r;
    }

    // feedback only, the model does not know about the UI
    void AddWithFeedback(VisualElement row, VisualElement btn, Card c, int level, string state)
    {
        // Success is detected by comparing BasketCopies before and after, since AddToBasket
        // returns nothing. The row flash, button tick and flying thumbnail run only when the count
        // changed.
        int before = presenter.BasketCopies;
        presenter.AddToBasket(c, level, state);
        if (presenter.BasketCopies == before) return; // no-owned, or already in the basket
        Flash(row, "mkx-added", 650);
        Flash(btn, "mkx-add--done", 350);      // ticks for a moment, then goes back to [+]
        // The fly starts from the button's current bounds, so it follows where the row is scrolled
        // to.
        FlyToBasket(btn, c, level);
    }

    // collapses, then the model drops it and the list re-renders once
    void RemoveWithFeedback(VisualElement line, MarketBasketLine l)
    {
        line.AddToClassList("mkb-line--out");
        Flash(basketTab, "mkb-tab--out", 400);
        line.schedule.Execute(() => presenter.RemoveLine(l)).StartingIn(260);
    }

    /// <summary>
    /// Puts a class on an element for ms milliseconds. Removing it first restarts an animation that
    /// is still running, and each call schedules its own removal. A null element is ignored.
    /// </summary>
    static void Flash(VisualElement ve, string cls, int ms)
    {
        if (ve == null) return;
        ve.RemoveFromClassList(cls);  // so a second click restarts the animation
        ve.AddToClassList(cls);
        ve.schedule.Execute(() => ve.RemoveFromClassList(cls)).StartingIn(ms);
    }

    /// <summary>Card thumbnail flies from the [+] button into the basket tab, then the tab bumps.</summary>
    void FlyToBasket(VisualElement from, Card c, int level)
    {
        // Both ends must be attached: a button no longer in a panel has no valid bounds to fly
        // from.
        if (uiRoot == null || basketTab == null || from == null || from.panel == null) return;
        var a = from.worldBound;
        var b = basketTab.worldBound;
        var r = uiRoot.worldBound;
        // If the tab has no width yet, only the bump plays and no thumbnail is made.
        if (b.width <= 1f) { Flash(basketTab, "mkb-tab--bump", 300); return; } // tab not laid out
        var fly = NewUI.UITK.CardThumb(c, level, "mkx-fly", false);
        fly.pickingMode = PickingMode.Ignore; // let the list's scroll and clicks pass through
        fly.style.position = Position.Absolute;
        // Positions are relative to uiRoot, minus half the thumbnail (22 and 30), so its centre
        // starts on the button's centre and ends on the tab's centre.
        float x0 = a.center.x - r.x - 22f, y0 = a.center.y - r.y - 30f;
        fly.style.left = x0;
        fly.style.top = y0;
        uiRoot.Add(fly);
        // the start rect has to be laid out before the transition runs
        fly.schedule.Execute(() =>
        {
            // Runs one 16 ms tick later, after the start position has been laid out. Adding the go
            // class and the end position together lets the USS transition animate between the two.
            fly.AddToClassList("mkx-fly--go");
            fly.style.left = b.center.x - r.x - 22f;
            fly.style.top = b.center.y - r.y - 30f;
        }).StartingIn(16);
        // At 480 ms, after the transition, the thumbnail is removed and the tab bumps.
        fly.schedule.Execute(() =>
        {
            fly.RemoveFromHierarchy();
            Flash(basketTab, "mkb-tab--bump", 300);
        }).StartingIn(480); // a bit after the 450ms transition
    }

    /// <summary>
    /// One basket line: name, stars, edition icon and trash, then quantity, price and lot controls
    /// that depend on the sell type. A line the presenter rejects (LineOk false) is dimmed with
    /// "off" and shows only a hint, with no controls.
    /// </summary>
    VisualElement BasketLine(MarketBasketLine l)
    {
        var pr = presenter;
        var box = NewUI.UITK.E(pr.LineOk(l) ? "mkb-line" : "mkb-line off");
        var top = NewUI.UITK.E("mkb-line-top");
        top.Add(NewUI.UITK.L("mkx-name", l.Card.Name));
        top.Add(NewUI.UITKCards.StarRow(l.Card, l.State, l.Level, "ic-ow-stars mks-stars", "ic-ow-star"));
        var line = NewUI.UITKCards.EditionIcon(l.Card, l.State, "mks-ed");
        if (line != null) top.Add(line);
        top.Add(NewUI.UITK.E("mks-grow"));
        top.Add(NewUI.UITK.Btn("fa mkb-trash", ((char)0xF1F8).ToString(), () => RemoveWithFeedback(box, l)));
        box.Add(top);
        if (!pr.LineOk(l))
        {
            box.Add(NewUI.UITK.L("mkb-hint", T._("A Legendary is only sold to Kate.")));
            return box;
        }
        var qtyRow = NewUI.UITK.E("mkb-row");
        qtyRow.Add(NewUI.UITK.L("mkb-k", T._("Qty")));
        qtyRow.Add(NewUI.UITK.Btn("qb fa", ((char)0xF068).ToString(), () => pr.LineQtyDown(l)));
        // Quantity reads as chosen over owned, such as 2 / 5. The buttons step it through the
        // presenter, which enforces the limits.
        qtyRow.Add(NewUI.UITK.L("mkb-qty komik", l.Qty + " / " + pr.Owned(l)));
        qtyRow.Add(NewUI.UITK.Btn("qb fa", ((char)0xF067).ToString(), () => pr.LineQtyUp(l)));
        if (pr.BasketType == MarketSellType.Public || pr.BasketType == MarketSellType.Private)
        {
            qtyRow.Add(NewUI.UITK.L("mkb-k mkb-k2", T._("Price")));
            var pWrap = NewUI.UITK.E("search gp-input ic-sec-input mkb-input");
            // Per-line price text. selectAllOnFocus makes a typed value replace the current one
            // instead of being added to it.
            var price = new TextField { value = l.PriceText };
            price.selectAllOnFocus = true;
            price.RegisterValueChangedCallback(e => pr.SetLinePrice(l, e.newValue));
            // the lines are redrawn once the field loses focus
            price.RegisterCallback<FocusOutEvent>(_ => RenderBasket());
            pWrap.Add(price);
            qtyRow.Add(pWrap);
            qtyRow.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 14f));
        }
        else if (pr.BasketType == MarketSellType.Kate)
        {
            // Bank sales show the bank price for the line's state as read-only text, 0 without
            // BankData.
            var bank = l.Card.BankData != null ? l.Card.BankData.GetPriceForState(l.State) : 0;
            qtyRow.Add(NewUI.UITK.L("mkb-k mkb-k2", T._("Price")));
            qtyRow.Add(NewUI.UITK.L("mkb-qty komik", BradaRio.GetCleanNumber(bank)));
            qtyRow.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 14f));
        }
        box.Add(qtyRow);
        // The lot checkbox appears only when the presenter allows a lot for this line.
        if (pr.LotAllowed(l))
        {
            var lot = NewUI.UITK.E((l.Lot ? "rar-row on" : "rar-row") + " mkb-lot");
            lot.Add(NewUI.UITK.L("check-box", ((char)0xF00C).ToString()));
            lot.Add(NewUI.UITK.L("rar-name", T._("As one lot, bought whole")));
            NewUI.UITK.OnClick(lot, () => pr.ToggleLineLot(l));
            box.Add(lot);
        }
        return box;
    }

    #endregion // basket

    #region SITE MARKET

    /// <summary>Market rebuilt line by line as the search site (desktop lines + the 5 cheapest
    /// offers per card). All code-built inside .screen-content.</summary>
    void BuildSiteMarket(VisualElement content)
    {
        // The hold-up box goes first; RefreshHoldUpUITK then keeps it hidden unless the presenter
        // reports a hold-up.
        content.AddToClassList("mks");
        content.Add(BuildSiteHoldUp());
        RefreshHoldUpUITK();
        var panel = NewUI.UITK.E("mks-panel");
        // buyPanel is the block SetSellMode hides in sell mode.
        buyPanel = panel;

        // search line
        var row = NewUI.UITK.E("mks-row");
        row.Add(BuildSellSeg(false));
        row.Add(BuildSiteSearch());
        siteSelects = NewUI.UITK.E("mks-sels");
        row.Add(siteSelects);
        panel.Add(row);

        // rarities + links
        var row2 = NewUI.UITK.E("mks-row mks-row2");
        siteRarities = NewUI.UITK.E("mks-rars");
        row2.Add(siteRarities);
        row2.Add(NewUI.UITK.E("mks-grow"));
        row2.Add(SiteLink("\uF51E", T._("Recent purchases"), () => OfferServices.ShowPurchases()));
        row2.Add(SiteLink("\uF2F9", T._("Refresh"), Refresh));
        // Built without a click, because the handler below needs the finished element as the popup
        // anchor.
        var opts = SiteLink("\uF013", T._("Options"), null);
        opts.Add(NewUI.UITK.L("fa mks-link-caret", ((char)0xF0D7).ToString()));
        NewUI.UITK.OnClick(opts, () => ShowSiteOptions(opts));
        row2.Add(opts);
        panel.Add(row2);

        // More filters panel
        var more = NewUI.UITK.E("mks-more");
        var head = NewUI.UITK.E("mks-more-h");
        head.Add(NewUI.UITK.L("mks-more-t", T._("More filters")));
        siteMoreChev = NewUI.UITK.L("fa mks-more-chev", ((char)0xF078).ToString());
        head.Add(siteMoreChev);
        head.Add(NewUI.UITK.E("mks-grow"));
        var reset = NewUI.UITK.Btn("mks-reset", "<u>" + T._("Reset") + "</u>", ResetSiteFilters);
        reset.RegisterCallback<ClickEvent>(evt => evt.StopPropagation()); // Reset has its own job
        head.Add(reset);
        NewUI.UITK.OnClick(head, ToggleSiteMore);
        more.Add(head);
        siteMoreBody = NewUI.UITK.E("mks-more-b");
        siteMoreBody.style.display = DisplayStyle.None; // collapsed by default (renders when opened)
        more.Add(siteMoreBody);
        panel.Add(more);
        content.Add(panel);
        // Here OpenBody clears siteMoreOpen and then toggles, so the panel always ends up open,
        // whatever state it was in.
        composition.ArrangeSiteToolbar(new MarketSiteToolbar
        {
            Host = uiRoot, SearchRow = row,
            Selects = siteSelects, Row2 = row2,
            More = more, Body = siteMoreBody, Reset = reset,
            MoreTitle = T._("More filters"),
            OpenBody = () => { siteMoreOpen = false; ToggleSiteMore(); },
        });

        sitePagerTop = NewUI.UITK.E("mks-pager");
        content.Add(sitePagerTop);
        // listBox holds the page of cards or the loading skeleton. BuildSellMode also uses its
        // parent to place the sell root next to it.
        listBox = NewUI.UITK.E("mks-list");
        content.Add(listBox);
        sitePagerBottom = NewUI.UITK.E("mks-pager");
        content.Add(sitePagerBottom);
        // First draw of the selects and chips from filtersUI.
        RenderSiteControls();
    }

    /// <summary>"Hold-up in progress" line on top of the site market, counting down the clintz.</summary>
    VisualElement BuildSiteHoldUp()
    {
        // The box and its labels are kept in fields, so OnHoldUpLoaded and StartHoldUpCycleUITK
        // can fill and show it later.
        holdUpBoxUITK = NewUI.UITK.E("mks-holdup");
        holdUpBoxUITK.Add(NewUI.UITK.L("mks-hu-t komik", T._("Hold-up in progress on the market")));
        var who = NewUI.UITK.E("mks-hu-club");
        who.Add(NewUI.UITK.L("mks-hu-by", T._("by")));
        holdUpClubLblUITK = NewUI.UITK.L("mks-hu-nm", "");
        who.Add(holdUpClubLblUITK);
        NewUI.UITK.OnClick(who, OnHoldUpClubUITK);
        holdUpBoxUITK.Add(who);
        holdUpBoxUITK.Add(NewUI.UITK.E("mks-grow"));
        var val = NewUI.UITK.E("mks-hu-val");
        holdUpValLblUITK = NewUI.UITK.L("mks-hu-v komik", "");
        val.Add(holdUpValLblUITK);
        val.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 22f)); // the gold clintz sprite
        holdUpBoxUITK.Add(val);
        holdUpBoxUITK.Add(NewUI.UITK.L("mks-hu-ends", T._("Ends in")));
        // The countdown reads the seconds left from presenter.HoldUpEnd on each tick.
        holdUpBoxUITK.Add(NewUI.UITK.Countdown(() => presenter.HoldUpEnd - AcuteUtils.Timestamp, false, "cd--sm", null));
        var bar = NewUI.UITK.E("mks-hu-bar");
        var fill = NewUI.UITK.E("mks-hu-fill");
        bar.Add(fill);
        holdUpBoxUITK.Add(bar);
        // The bar width is HoldUpElapsed01 as a percentage (0.25 gives 25%), drawn now and redrawn
        // every 30 s.
        void drawFill() { fill.style.width = Length.Percent(100f * presenter.HoldUpElapsed01()); }
        drawFill();
        fill.schedule.Execute(drawFill).Every(30000);
        // Hidden until OnHoldUpLoaded shows it.
        holdUpBoxUITK.style.display = DisplayStyle.None;
        return holdUpBoxUITK;
    }

    /// <summary>Segmented Buy/Sell tab ; on marks the active one.</summary>
    static VisualElement SegButton(string glyph, string text, bool on, System.Action onClick)
    {
        var btn = NewUI.UITK.E(on ? "mks-seg-b on" : "mks-seg-b");
        btn.Add(NewUI.UITK.L("fa mks-seg-ic", glyph));
        btn.Add(NewUI.UITK.L("mks-seg-t", text));
        if (onClick != null) NewUI.UITK.OnClick(btn, onClick);
        return btn;
    }

    /// <summary>Flat icon + text link (no border, grey).</summary>
    static VisualElement SiteLink(string glyph, string text, System.Action onClick)
    {
        var l = NewUI.UITK.E("mks-link");
        l.Add(NewUI.UITK.L("fa mks-link-ic", glyph));
        l.Add(NewUI.UITK.L("mks-link-t", text));
        // onClick may be null; the caller then attaches its own click, as the Options link does.
        if (onClick != null) NewUI.UITK.OnClick(l, onClick);
        return l;
    }

    /// <summary>Magnifier + quick-search field with a spelled-out placeholder. The magnifier sits
    /// inside the field instead of floating beside it.</summary>
    VisualElement BuildSiteSearch()
    {
        var wrap = NewUI.UITK.E("mks-search");
        wrap.Add(NewUI.UITK.L("fa mks-search-ic", ((char)0xF002).ToString()));
        // Kept in searchInput. Each change goes to OnSearchByText, which reapplies filters only
        // when the presenter accepts the new text.
        searchInput = new TextField();
        searchInput.AddToClassList("mks-search-in");
        var ph = NewUI.UITK.L("mks-search-ph", T._("Quick search for a character…"));
        ph.pickingMode = PickingMode.Ignore;
        searchInput.Add(ph);
        searchInput.RegisterValueChangedCallback(evt =>
        {
            ph.style.display = string.IsNullOrEmpty(evt.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            // A null value is sent as an empty search.
            OnSearchByText(evt.newValue ?? "");
        });
        TextFieldSubmit.SubmitOnEnter(searchInput, null);
        wrap.Add(searchInput);
        return wrap;
    }

    /// <summary>Grey underlined select : label + chevron, tap opens the native choice.</summary>
    static VisualElement SiteSelect(string text, System.Action onOpen)
    {
        var s = NewUI.UITK.E("mks-sel");
        s.Add(NewUI.UITK.L("mks-sel-t", text));
        s.Add(NewUI.UITK.L("fa mks-sel-chev", ((char)0xF078).ToString()));
        NewUI.UITK.OnClick(s, onOpen);
        return s;
    }

    /// <summary>Tiny "Boosted"-style toggle : a switch icon + label, bold orange when on.</summary>
    static VisualElement SiteToggle(string text, bool on, System.Action toggle)
    {
        var t = NewUI.UITK.E(on ? "mks-tgl on" : "mks-tgl");
        t.Add(NewUI.UITK.L("fa mks-tgl-ic", ((char)(on ? 0xF205 : 0xF204)).ToString()));
        t.Add(NewUI.UITK.L("mks-tgl-t", text));
        NewUI.UITK.OnClick(t, toggle);
        return t;
    }

    /// <summary>One rarity filter chip ; a null swatch means no colour dot.</summary>
    static VisualElement RarityChip(string text, string swatch, bool on, System.Action pick)
    {
        var chip = NewUI.UITK.E(on ? "mks-rar on" : "mks-rar");
        if (swatch != null) chip.Add(NewUI.UITK.E("mks-sw " + swatch));
        chip.Add(NewUI.UITK.L("mks-rar-t", text));
        NewUI.UITK.OnClick(chip, pick);
        return chip;
    }

    /// <summary>Site sort list ; order matches MarketFiltersUI.SortBy.</summary>
    static List<string> SortNames()
    {
        var r = new List<string>();
        // Each name's index goes to SetSortBy unchanged, so adding a name in the middle would
        // shift every sort after it.
        r.Add(T._("Price")); r.Add(T._("Name")); r.Add(T._("Rarity")); r.Add(T._("Power"));
        r.Add(T._("Damages")); r.Add(T._("Nb. Owned")); r.Add(T._("Release date"));
        return r;
    }

    /// <summary>Syncs the two selects + sort direction, the Boosted/Affordable toggles and the
    /// rarity chips. Feedback only.</summary>
    void RenderSiteControls()
    {
        // Returns before BuildSiteMarket has run or when filtersUI is missing. ApplyFilters calls
        // this after every filter pass, so the controls follow the filters.
        if (siteSelects == null || filtersUI == null) return;
        var f = filtersUI;

        // sort key and the ascending/descending direction
        siteSelects.Clear();
        var sorts = SortNames();
        // SortByIndex is clamped into the seven names.
        var si = Mathf.Clamp(f.SortByIndex, 0, sorts.Count - 1);
        siteSelects.Add(SiteSelect(sorts[si], () => ChoicePopupView.Show(T._("Sort"), sorts, si, i => f.SetSortBy(i))));
        var dirs = new List<string> { T._("Ascending"), T._("Descending") };
        // Option 1 is Descending, so SetSortDesc receives o == 1.
        var di = f.SortByDesc ? 1 : 0;
        siteSelects.Add(SiteSelect(dirs[di], () => ChoicePopupView.Show(T._("Direction"), dirs, di, o => f.SetSortDesc(o == 1))));
        siteSelects.Add(SiteToggle(T._("Boosted"), f.OnlyBoosted, () => f.SetOnlyBoosted(!f.OnlyBoosted)));
        siteSelects.Add(SiteToggle(T._("Affordable"), f.OnlyAffordable, () => f.SetOnlyAffordable(!f.OnlyAffordable)));

        // rarities
        siteRarities.Clear();
        // "All rarities" is marked only when all five flags are set. In that case no single chip
        // is marked, even though each of their flags is true.
        bool all = f.ShowCommons && f.ShowUncommons && f.ShowRares && f.ShowLegendaries && f.ShowCollectors;
        siteRarities.Add(RarityChip(T._("All rarities"), null, all, () => f.SetRarityOnly(-1)));
        // The chips pass 0, 1, 2 and 4, and -1 for all; the buy side has no Legendary chip.
        siteRarities.Add(RarityChip(T._("Common"), "sw-common", !all && f.ShowCommons, () => f.SetRarityOnly(0)));
        siteRarities.Add(RarityChip(T._("Uncommon"), "sw-uncommon", !all && f.ShowUncommons, () => f.SetRarityOnly(1)));
        siteRarities.Add(RarityChip(T._("Rare"), "sw-rare", !all && f.ShowRares, () => f.SetRarityOnly(2)));
        siteRarities.Add(RarityChip(T._("Collector"), "sw-collector", !all && f.ShowCollectors, () => f.SetRarityOnly(4)));
        // An open More filters body is rebuilt too, so its selects follow the new filter values.
        if (siteMoreOpen) RenderSiteMore();
    }

    /// <summary>Folds the "More filters" panel open or shut from the label.</summary>
    void ToggleSiteMore()
    {
        siteMoreOpen = !siteMoreOpen;
        siteMoreBody.style.display = siteMoreOpen ? DisplayStyle.Flex : DisplayStyle.None;
        siteMoreChev.text = ((char)(siteMoreOpen ? 0xF077 : 0xF078)).ToString();
        // The body is filled only when it opens; closing it just hides the old children.
        if (siteMoreOpen) RenderSiteMore();
    }

    /// <summary>
    /// Resets the buy filters, then moves the clan back to the first one through SetCurrentClan. If
    /// that clan was already selected, the presenter refuses the change and no ApplyFilters runs
    /// from there.
    /// </summary>
    void ResetSiteFilters()
    {
        // the selects and the clan filter live in MarketFiltersUI
        filtersUI.ResetSiteFilters();
        // clan back to the first one
        if (MarketSvc.Clans != null && MarketSvc.Clans.Clans.Count > 0)
            SetCurrentClan(MarketSvc.Clans.Clans[0]);
    }

    /// <summary>
    /// Label above a control; the label is upper-cased with the current culture.
    /// </summary>
    static VisualElement SiteField(string label, VisualElement control)
    {
        var f = NewUI.UITK.E("mks-fld");
        f.Add(NewUI.UITK.L("mks-fld-k", label.ToUpper()));
        f.Add(control);
        return f;
    }

    /// <summary>
    /// Rebuilds the buy-side More filters body: clan, level, owned, type, artists, format, edition,
    /// price range and, when lots are open, sale kind and negotiable filters. Each select opens
    /// ChoicePopupView and writes the pick straight back to filtersUI, or to the clan.
    /// </summary>
    void RenderSiteMore()
    {
        siteMoreBody.Clear();

        // row 1 : clan, level, owned
        var clans = MarketSvc.Clans.Clans;
        var clanNames = new List<string>();
        var clanIcons = new List<Sprite>();
        for (int i = 0; i < clans.Count; i++)
        {
            clanNames.Add(clans[i].Name);
            // grey clan icon, same sprite as the Home clan picker
            clanIcons.Add(MarketSvc.Clans.GetClanSpriteLow(clans[i], false));
        }
        // ClanIndex finds the presenter's current clan in this list; with no clans the label is
        // empty.
        var ci = presenter.ClanIndex(clans);
        siteMoreBody.Add(SiteField(T._("Clan"), SiteSelect(
            clanNames.Count > 0 ? clanNames[ci] : "",
            () => ChoicePopupView.Show(T._("Choose a clan"), clanNames, clanIcons, ci,
                    i => SetCurrentClan(clans[i]), null))));

        var levels = new List<string> { T._("All") };
        for (int i = 1; i <= 5; i++) levels.Add(T._("Level") + " " + i);
        // The level select shows a single level only when StarsMin equals StarsMax, for example
        // both 3 gives "Level 3". Any range, such as 1 to 5, shows All.
        int li = filtersUI.StarsMin == filtersUI.StarsMax ? filtersUI.StarsMin : 0;
        siteMoreBody.Add(SiteField(T._("Level"), SiteSelect(levels[li],
            () => ChoicePopupView.Show(T._("Level"), levels, li, v => filtersUI.SetLevelMax(v)))));

        var owneds = new List<string> { T._("All"), T._("Owned"), T._("Missing"), T._("Duplicates"), T._("Full set"), T._("Missing evolutions") };
        // OwnedIndex is clamped into the six options.
        int oi = Mathf.Clamp(filtersUI.OwnedIndex, 0, owneds.Count - 1);
        siteMoreBody.Add(SiteField(T._("Characters"), SiteSelect(owneds[oi],
            () => ChoicePopupView.Show(T._("Characters"), owneds, oi, v => filtersUI.SetOwned(v)))));

        var kinds = new List<string> { T._("All kinds"), T._("Leaders"), T._("Christmas characters"), T._("Miss characters"), T._("Meteoras") };
        int ki = Mathf.Clamp(filtersUI.SpecialIndex, 0, kinds.Count - 1);
        siteMoreBody.Add(SiteField(T._("Type"), SiteSelect(kinds[ki],
            () => ChoicePopupView.Show(T._("Type"), kinds, ki, v => filtersUI.SetSpecial(v)))));

        // artists : the authors of the cards currently on the market
        var artists = presenter.Cards
            .Where(c => c.Artist != null && c.Artist.ID > 0)
            .GroupBy(c => c.Artist.ID).Select(g => g.First().Artist)
            .OrderBy(a => a.Name).ToList();
        // Artists here come from the cards now loaded in the presenter, so the list changes with
        // the market; the sell side uses the owned collection instead.
        var artistNames = new List<string> { T._("All artists") };
        artistNames.AddRange(artists.Select(a => a.Name));
        // As on the sell side, a stored artist that is missing from the list gives -1+1 = 0, which
        // selects All.
        int ai = filtersUI.ArtistId > 0 ? artists.FindIndex(a => a.ID == filtersUI.ArtistId) + 1 : 0;
        if (ai < 0) ai = 0;
        siteMoreBody.Add(SiteField(T._("Artists"), SiteSelect(artistNames[ai],
            () => ChoicePopupView.Show(T._("Artists"), artistNames, ai,
                    i => filtersUI.SetArtist(i == 0 ? 0 : artists[i - 1].ID)))));

        // format : formats are fetched once, then the panel is redrawn
        var formatNames = new List<string>();
        // Until formats arrive the select shows "Loading..." and its click opens nothing.
        // EnsureFormatsLoaded's callback redraws the body if it is still open.
        if (filtersUI.Formats != null)
            foreach (var f in filtersUI.Formats) formatNames.Add(f.Name);
        if (formatNames.Count == 0)
        {
            formatNames.Add(T._("Loading..."));
            filtersUI.EnsureFormatsLoaded(() => { if (siteMoreOpen) RenderSiteMore(); });
        }
        int fi = Mathf.Clamp(filtersUI.FormatIndex, 0, formatNames.Count - 1);
        siteMoreBody.Add(SiteField(T._("Format"), SiteSelect(formatNames[fi],
            () => { if (filtersUI.Formats != null) ChoicePopupView.Show(T._("Format"), formatNames, fi, v => filtersUI.SetFormat(v)); })));

        var editionIdx = filtersUI.GetAvailableEditionIndexes();
        var editions = filtersUI.GetEditionOptions();
        // EditionIndex is looked up among the available indexes, with 0 when it is not found. A
        // pick writes back the edition index itself, not the option's position.
        int ei = Mathf.Max(0, editionIdx.IndexOf(filtersUI.EditionIndex));
        siteMoreBody.Add(SiteField(T._("Edition"), SiteSelect(editions[ei],
            () => ChoicePopupView.Show(T._("Edition"), editions, filtersUI.GetEditionOptionSprites(), ei,
                    v => filtersUI.SetEdition(editionIdx[v]), null))));

        // prices : Min / Max Clintz, Enter or focus-out runs the filter
        var priceRow = NewUI.UITK.E("mks-price");
        // minC and maxC are locals captured by both inputs. Typing stages a value into them, and
        // Enter or focus-out in either field applies the pair, so editing Min and then leaving Max
        // applies both values.
        var minC = filtersUI.MinClintz;
        var maxC = filtersUI.MaxClintz;
        priceRow.Add(PriceInput(T._("Min price"), minC, v => minC = v, () => filtersUI.SetPriceRange(minC, maxC)));
        priceRow.Add(PriceInput(T._("Max price"), maxC, v => maxC = v, () => filtersUI.SetPriceRange(minC, maxC)));
        siteMoreBody.Add(SiteField(T._("Price"), priceRow));

        // The sale-kind and negotiable selects exist only while lots are open. Each one sends both
        // values through ApplySaleFilters and keeps the other as it was.
        if (OfferServices.LotsOpen)
        {
            var sales = new List<string> { T._("All sales"), T._("Sold one by one"), T._("Sold in lots") };
            int si = Mathf.Clamp(filtersUI.SaleKindIndex, 0, sales.Count - 1);
            siteMoreBody.Add(SiteField(T._("Sale type"), SiteSelect(sales[si],
                () => ChoicePopupView.Show(T._("Sale type"), sales, si, v => filtersUI.ApplySaleFilters(v, filtersUI.HideNegotiableSetting)))));

            var nego = new List<string> { T._("All"), T._("Hide offers to negotiate") };
            int ni = filtersUI.HideNegotiableSetting ? 1 : 0;
            siteMoreBody.Add(SiteField(T._("To negotiate"), SiteSelect(nego[ni],
                () => ChoicePopupView.Show(T._("To negotiate"), nego, ni, v => filtersUI.ApplySaleFilters(filtersUI.SaleKindIndex, v == 1)))));
        }
    }

    /// <summary>Grey underlined number box, same as the desktop price fields. apply runs on Enter
    /// or on focus-out.</summary>
    static VisualElement PriceInput(string placeholder, long value, System.Action<long> stage, System.Action apply)
    {
        // The value lambda only stages the number; the filter runs in apply, on Enter or on
        // focus-out.
        var input = new TextField();
        input.AddToClassList("mks-price-in");
        // Zero or less shows an empty field with its placeholder.
        input.value = value > 0 ? value.ToString() : "";
        var ph = NewUI.UITK.L("mks-search-ph", placeholder);
        ph.pickingMode = PickingMode.Ignore;
        ph.style.display = string.IsNullOrEmpty(input.value) ? DisplayStyle.Flex : DisplayStyle.None;
        input.Add(ph);
        input.RegisterValueChangedCallback(evt =>
        {
            ph.style.display = string.IsNullOrEmpty(evt.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
            // Text that does not parse leaves p at 0, and negatives are staged as 0: "12a" and
            // "-5" both stage 0, and "250" stages 250.
            long.TryParse(evt.newValue, out var p);
            stage(p < 0 ? 0 : p);
        });
        TextFieldSubmit.SubmitOnEnter(input, apply);
        // Focus-out also applies, so a value typed without pressing Enter still takes effect.
        input.RegisterCallback<FocusOutEvent>(_ => apply());
        return input;
    }

    /// <summary>Options popup : purchase confirmation and the sales pages, one flat row each :
    /// icon, label, never a second line.</summary>
    void ShowSiteOptions(VisualElement at)
    {
        var list = NewUI.UITK.E("mks-opts");
        bool ask = MarketSvc.ConfirmationPopupEnabled;
        // The toggle glyph reflects the confirmation setting at the moment the popup opens. Every
        // row hides the popup when clicked.
        list.Add(OptionRow(ask ? "\uF205" : "\uF204", T._("Confirm purchases"), () => { ToggleBuyConfirm(); NewUI.BdTip.Hide(); }));
        list.Add(OptionRow("\uF02B", T._("My sales"), () => { NewUI.BdTip.Hide(); OnMySales(); }));
        // withheld when the feature is known to be locked for this profile
        if (MarketSvc.Pass == null || !MarketSvc.Pass.IsFeatureKnownLocked(PassFeature.MarketPrivateSales))
            list.Add(OptionRow("\uF023", T._("Private sales"), () => { NewUI.BdTip.Hide(); OnPrivateSales(); }));
        list.Add(OptionRow("\uF1DA", T._("History"), () => { NewUI.BdTip.Hide(); OnSalesHistory(); }));
        list.Add(OptionRow("\uF05A", T._("Information"), () => { NewUI.BdTip.Hide(); OnMoreInfos(); }));
        NewUI.BdTip.ShowCustom(at, T._("Options"), list);
    }

    static VisualElement OptionRow(string glyph, string text, System.Action onClick)
    {
        var r = NewUI.UITK.E("mks-opt");
        r.Add(NewUI.UITK.L("fa mks-opt-ic", glyph));
        r.Add(NewUI.UITK.L("mks-opt-t", text));
        NewUI.UITK.OnClick(r, onClick);
        return r;
    }

    /// <summary>Renders the current search page in .mks-list (rebuilt on every change) with the
    /// pagination above and below.</summary>
    void ShowSitePage()
    {
        // Needs listBox from BuildSiteMarket. The whole list is cleared and rebuilt on each call.
        if (listBox == null) return;
        listBox.Clear();
        var filtered = presenter.Filtered;
        int total = filtered.Count;
        // clamp before rendering : the filters apply to a fresh result set
        int pages = presenter.ClampSitePage(), page = presenter.SitePage;
        // go stores the page, redraws and scrolls back to the top; both pagers share it.
        System.Action<int> go = p => { presenter.SetSitePage(p); ShowSitePage(); if (marketScroll != null) marketScroll.scrollOffset = Vector2.zero; };
        SitePager(sitePagerTop, page, pages, go);
        SitePager(sitePagerBottom, page, pages, go);
        if (total == 0) { listBox.Add(NewUI.UITK.L("empty-note muted", T._("No card found."))); return; }
        // With 23 results, page 2 runs from index 20 up to last = min(23, 30) = 23, which is three
        // cards.
        int last = Mathf.Min(total, (page + 1) * CARDS_PER_PAGE);
        for (int i = page * CARDS_PER_PAGE; i < last; i++) listBox.Add(SiteCardBlock(filtered[i]));
    }

    /// <summary>Previous / numbered / next page buttons ; the first, the last and three pages
    /// around the current one, with a gap mark in between. Hidden for a single page.</summary>
    public static void SitePager(VisualElement host, int page, int pages, System.Action<int> go)
    {
        // A missing host is ignored; with one page or none the host is emptied and hidden.
        if (host == null) return;
        host.Clear();
        host.style.display = pages > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        if (pages <= 1) return;
        // The previous button is disabled on page 0, and a disabled button gets no click, so go
        // never receives -1.
        host.Add(PagerButton("\uF053", "fa", page > 0, () => go(page - 1)));
        // The SortedSet keeps the first and last pages plus up to three on each side of the
        // current one, with no duplicates and in order: page 7 of 20 shows 0, 4 to 10 and 19.
        var shown = new SortedSet<int> { 0, pages - 1 };
        for (int p = Mathf.Max(0, page - 3); p <= Mathf.Min(pages - 1, page + 3); p++) shown.Add(p);
        int prev = -1;
        foreach (var p in shown)
        {
            // A gap mark goes wherever two shown pages are not next to each other, for example
            // between 0 and 4 and between 10 and 19.
            if (prev >= 0 && p > prev + 1) host.Add(NewUI.UITK.L("mks-pg-gap", "…"));
            int target = p;
            host.Add(PagerButton((p + 1).ToString(), p == page ? "on" : null, true, () => go(target)));
            prev = p;
        }
        // Next is disabled on the last page, so go never receives pages.
        host.Add(PagerButton("\uF054", "fa", page < pages - 1, () => go(page + 1)));
    }

    /// <summary>
    /// A disabled button gets the "off" class and no click handler.
    /// </summary>
    static VisualElement PagerButton(string text, string extra, bool enabled, System.Action onClick)
    {
        var b = NewUI.UITK.L("mks-pg" + (extra != null ? " " + extra : "") + (enabled ? "" : " off"), text);
        if (enabled) NewUI.UITK.OnClick(b, onClick);
        return b;
    }

    /// <summary>One card of the search page : the card (or a compact head on phones), the weekly
    /// trend, then its cheapest offers loaded on the fly.</summary>
    VisualElement SiteCardBlock(CardInMarket c)
    {
        var block = NewUI.UITK.E("mks-card");
        // The filter's edition state drives the stars, the 3D card and the card info view for this
        // block.
        string state = filtersUI.ActiveEditionState;
        int owned = c.CollectionData != null ? c.CollectionData.TotalOwned : 0;
        // Phones get a compact head, other layouts the 3D card; a card with no owned copy is drawn
        // greyed.
        if (NewUI.UITK.PhoneLayout) block.Add(SitePhoneHead(c, state, owned));
        else block.Add(SiteRealCard(c, state, owned == 0));

        var tbl = NewUI.UITK.E("mks-tbl");
        tbl.Add(SiteTrendRow(c));
        var host = tbl;
        // Touch-first or narrow layouts wrap the offer table in a horizontal ScrollView. host then
        // points at its inner element, so the header and rows go inside it while the trend row and
        // the See-all button stay outside.
        if (NewUI.UITK.TouchFirst || !NewUI.UITK.WideLayout)
        {
            block.AddToClassList("mks-card--scroll");
            var scroll = new ScrollView(ScrollViewMode.Horizontal);
            scroll.AddToClassList("mks-hscroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            NewUI.UITK.EnableDragScroll(scroll);
            var inner = NewUI.UITK.E("mks-hinner");
            scroll.Add(inner);
            tbl.Add(scroll);
            host = inner;
        }
        host.Add(SiteOfferHeader());
        var rows = NewUI.UITK.E("mks-rows");
        // The "…" note stays until the offers arrive.
        rows.Add(NewUI.UITK.L("mks-note", "…"));
        host.Add(rows);
        int count = SiteOfferCount(c);
        // The count comes from MarketData through SiteOfferCount, not from the rows that are
        // loaded.
        tbl.Add(NewUI.UITK.Btn("mks-all", T._("See the {0} offers", BradaRio.GetCleanNumber(count)), () => OfferServices.ShowCardOffers(c)));
        block.Add(tbl);

        // Loads the first SiteOffersPerCard offers with the current edition, sale-kind and
        // negotiable filters, asynchronously.
        OfferServices.LoadOffers(c, offers =>
        {
            // The block can leave the panel before the reply arrives, for example after a page
            // change; a detached rows element is left alone.
            if (rows.panel == null) return;
            rows.Clear();
            // A null reply counts as no offers. The offers are filtered by edition again, put
            // fixed-price first and cheapest first, and capped at SiteOffersPerCard.
            var list = offers == null ? new List<MarketOffer>()
                : InServerOrder(offers.Where(o => filtersUI.OfferMatchesEdition(o))).Take(SiteOffersPerCard).ToList();
            if (list.Count == 0)
            {
                rows.Add(NewUI.UITK.L("mks-note", T._("No offer.")));
                return;
            }
            // The view's GameObject is passed as the owner of the buy flow.
            foreach (var o in list) rows.Add(SiteOfferRow(o, gameObject));
        }, 0, SiteOffersPerCard, filtersUI.OffersStateFilter, filtersUI.SaleKind, filtersUI.HideNegotiable);
        return block;
    }

    /// <summary>Phone head : thumbnail, rarity, clan + name, stars, power/damage and owned count.</summary>
    VisualElement SitePhoneHead(CardInMarket c, string state, int owned)
    {
        var head = NewUI.UITK.E("mks-ph-head");
        // The thumbnail and the name open the same card info, at the top level with the filter's
        // edition state.
        System.Action info = () => OfferServices.ShowCardInfos(c, c.LevelMax, state);
        var thumb = NewUI.UITK.CardThumb(c, c.LevelMax, "dks-thumb mks-ph-thumb", owned == 0);
        NewUI.UITK.OnClick(thumb, info);
        head.Add(thumb);
        var rar = NewUI.UITK.RarityIcon(c);
        if (rar != null)
        {
            rar.AddToClassList("dks-rar");
            head.Add(rar);
        }
        var mid = NewUI.UITK.E("mks-ph-mid");
        var nameRow = NewUI.UITK.E("dks-name-row");
        var clanIcon = c.Clan != null ? OfferServices.ClanSpriteLow(c.Clan) : null;
        if (clanIcon != null)
        {
            var ic = NewUI.UITK.E("dks-clan");
            ic.style.backgroundImage = new StyleBackground(clanIcon);
            nameRow.Add(ic);
        }
        var name = NewUI.UITK.L("dks-name komik mks-ph-name", c.Name);
        NewUI.UITK.OnClick(name, info);
        nameRow.Add(name);
        mid.Add(nameRow);
        var stats = NewUI.UITK.E("mks-ph-stats");
        stats.Add(NewUI.UITKCards.StarRow(c, state, c.LevelMax, "ic-ow-stars dks-stars", "ic-ow-star"));
        // Power and damage are those of the top-level evolution; without Evos both are left out.
        var evo = c.Evos != null ? c.GetEvo(c.LevelMax) : null;
        if (evo != null)
        {
            stats.Add(NewUI.UITK.L("mks-pow komik", evo.Power.ToString()));
            stats.Add(NewUI.UITK.L("mks-dmg komik", evo.Damages.ToString()));
        }
        mid.Add(stats);
        head.Add(mid);
        if (owned > 0) head.Add(NewUI.UITK.L("mks-ph-own komik", SmallX + BradaRio.GetCleanNumber(owned)));
        return head;
    }

    /// <summary>3D card cell : mounted on the shared card stage once it is in a panel, a flat
    /// thumbnail when no stage is available.</summary>
    VisualElement SiteRealCard(CardInMarket c, string state, bool gray)
    {
        // The cell is mounted on the stage when it attaches and taken off when it detaches, so
        // only cells in the panel take part in the 3D stage.
        var cell = NewUI.UITK.E("cc-sc cc-sc-3d mks-real");
        NewUI.UITK.Card3D.DriveCellHeight(cell);
        // mounted is true while the cell is on siteStage. flat is set once the stage turned out
        // unavailable and a thumbnail was added; after that, mounting is never tried again for
        // this cell.
        bool mounted = false;
        bool flat = false;
        void mount()
        {
            // Mounting waits for a panel and for marketScroll, whose viewport hosts the stage
            // layer. A second attach event does nothing while the cell is mounted.
            if (mounted || flat || cell.panel == null || marketScroll == null) return;
            // The stage is created on first use and shared by every card cell. It gets the
            // showcase prefab from the profile view and SiteStageOffset.
            if (siteStage == null)
                siteStage = new NewUI.Card3DStage(this, OfferServices.ShowcaseCardPrefab, SiteStageOffset, "MarketCards") { SizeFromSlot = true };
            if (!siteStage.Available)
            {
                cell.Add(NewUI.UITK.CardThumb(c, c.LevelMax, "card-thumb--fill", gray));
                flat = true;
                return;
            }
            var viewport = marketScroll.contentViewport;
            // The render layer goes at index viewport.childCount, the end of the viewport's
            // children, and the stage ticks against that viewport.
            siteStage.EnsureLayer(viewport, viewport.childCount, "card3d-rt");
            siteStage.Add(cell, new CardInCollection(c, c.LevelMax, state, 0), gray, true, false, false);
            siteStage.StartTick(viewport);
            mounted = true;
        }
        cell.RegisterCallback<AttachToPanelEvent>(_ => mount());
        // Detaching takes the cell off the stage and clears mounted, so attaching it again mounts
        // it again.
        cell.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            if (mounted) siteStage?.Remove(cell);
            mounted = false;
        });
        NewUI.UITK.OnClick(cell, () => OfferServices.ShowCardInfos(c, c.LevelMax, state));
        return cell;
    }

    const float SiteStageOffset = 33000f;

    /// <summary>
    /// Filters reached through HomeScene, null when the scene or its market view is missing; the
    /// static row builders use it because they have no view instance.
    /// </summary>
    static MarketFiltersUI SiteFilters { get { return OfferServices.Filters; } }

    /// <summary>
    /// Offer count for the See-all button: fixed-price sales, plus lot and negotiable offers when
    /// lots are open. With an edition filter, each part is counted for that edition. Example: 12
    /// sales, 3 lots and 2 negotiable with lots open give 17; with lots closed, 12. A null card or
    /// no MarketData gives 0.
    /// </summary>
    public static int SiteOfferCount(CardInMarket c)
    {
        var f = SiteFilters;
        if (c == null || c.MarketData == null) return 0;
        bool edition = f != null && f.HasEditionStateFilter;
        long total = edition
            ? c.MarketData.GetSalesForState(f.ActiveEditionState)
            : c.MarketData.GetSales();
        int lot = OfferServices.LotsOpen
            ? (edition ? f.LotsForEdition(c.MarketData) : c.MarketData.LotOffers) : 0;
        int nego = OfferServices.LotsOpen
            ? (edition ? f.NegotiableForEdition(c.MarketData) : c.MarketData.NegotiableOffers) : 0;
        return (int)total + lot + nego;
    }

    /// <summary>Weekly price variation : price before, variation, price now.
    /// Touch layouts stack the figures under the title.</summary>
    public static VisualElement SiteTrendRow(Card c)
    {
        // The figure slots are added empty and filled when the trend reply arrives.
        var row = NewUI.UITK.E("mks-trend");
        if (NewUI.UITK.TouchFirst) row.AddToClassList("mks-trend--stack");
        row.Add(NewUI.UITK.L("mks-trend-t komik", T._("Weekly trend")));
        var before = NewUI.UITK.E("mks-trend-v");
        var evo = NewUI.UITK.E("mks-trend-evo");
        var after = NewUI.UITK.E("mks-trend-v");
        var figures = row;
        if (NewUI.UITK.TouchFirst)
        {
            figures = NewUI.UITK.E("mks-trend-figs");
            row.Add(figures);
        }
        figures.Add(before);
        figures.Add(evo);
        figures.Add(after);
        var f = SiteFilters;
        // The trend is asked for the edition the current filter index requires, or an empty state
        // when there are no filters.
        var state = f != null ? f.GetEditionStateRequired(f.EditionIndex) : "";
        OfferServices.GetMarketTrend(c.ID, state, (b, a, pct) =>
        {
            // Ignored if the row has left the panel before the reply.
            if (row.panel == null) return;
            FillTrendValue(before, b);
            FillTrendValue(after, a);
            // The sign of pct picks the class and the arrow; the text adds "+" only for gains: 5
            // shows "+5%", -3 shows "-3%", 0 shows "0%".
            var dir = pct < 0 ? "down" : pct > 0 ? "up" : "flat";
            evo.Add(NewUI.UITK.L("fa mks-trend-arr " + dir, pct < 0 ? "\uF063" : pct > 0 ? "\uF062" : "\uF061"));
            evo.Add(NewUI.UITK.L("mks-trend-p", (pct > 0 ? "+" : "") + pct + "%"));
        });
        return row;
    }

    /// <summary>
    /// Zero or below leaves the slot empty, so a missing price shows nothing rather than 0.
    /// </summary>
    static void FillTrendValue(VisualElement host, long value)
    {
        host.Clear();
        if (value <= 0) return;
        host.Add(NewUI.UITK.L("mks-trend-n", BradaRio.GetCleanNumber(value)));
        host.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 12f));
    }

    /// <summary>
    /// Cell for offer column col; col must be 0 to 9.
    /// </summary>
    static VisualElement SiteCell(int col) { return NewUI.UITK.E("mks-td " + SiteCols[col]); }

    /// <summary>Column labels, same set and sense as the desktop site header.</summary>
    public static VisualElement SiteOfferHeader()
    {
        var row = NewUI.UITK.E("mks-th");
        string[] heads = { "", T._("Qty"), T._("Price"), T._("Edition"), T._("Lvl"), T._("Power"), T._("Damage"), T._("Ability"), T._("Seller"), T._("Time left") };
        for (int i = 0; i < heads.Length; i++)
        {
            var th = SiteCell(i);
            th.Add(NewUI.UITK.L("mks-th-t", heads[i].ToUpper()));
            // the offers come sorted by price
            if (i == 2)
            {
                // Column 2 (Price) is always marked as the active ascending sort; these headers
                // have no click.
                th.AddToClassList("on");
                th.Add(NewUI.UITK.L("fa mks-th-sort", ((char)0xF0DE).ToString()));
            }
            row.Add(th);
        }
        return row;
    }

    /// <summary>One offer line under a card : buy or negotiate, quantity, price, edition, level,
    /// power, damage, ability, seller and time left.</summary>
    public static VisualElement SiteOfferRow(MarketOffer o, GameObject owner)
    {
        var row = NewUI.UITK.E("mks-tr");
        // An own offer gets "me" and no buy button.
        bool own = IsOwnOffer(o);
        if (own) row.AddToClassList("me");
        // The price cell is built before the buy button because the buy click passes it to SiteBuy
        // as the place where the spend text appears. It is added to the row after qty, so the
        // order still follows SiteCols.
        var price = SiteCell(2);
        if (o.IsNegotiable)
            price.Add(NewUI.UITK.L("mks-pr-v nego", T._("To negotiate")));
        else
        {
            price.Add(NewUI.UITK.CurrencyIcon(NewUI.UITK.Currency.Clintz, 14f));
            price.Add(NewUI.UITK.L("mks-pr-v", BradaRio.GetCleanNumber(o.Price)));
        }
        var buy = SiteCell(0);
        if (!own)
            buy.Add(NewUI.UITK.Btn("mks-buy", o.IsNegotiable ? T._("Negotiate") : T._("Buy"), () =>
            {
                // A negotiable offer opens the make-offer dialog instead of buying.
                if (o.IsNegotiable)
                {
                    NewUI.MarketNegotiationUITK.ShowMakeOffer(o);
                    return;
                }
                SiteBuy(o, row, price, owner);
            }));
        row.Add(buy);
        var qty = SiteCell(1);
        qty.Add(NewUI.UITK.L("mks-qty komik", SmallX + BradaRio.GetCleanNumber(o.Quantity)));
        row.Add(qty);
        row.Add(price);
        var ed = SiteCell(3);
        var edIcon = o.Card != null && !string.IsNullOrEmpty(o.State) ? NewUI.UITKCards.EditionIcon(o.Card, o.State, "mks-ed") : null;
        if (edIcon != null) ed.Add(edIcon);
        row.Add(ed);
        var lv = SiteCell(4);
        // Without Card data the level is shown as a plain number.
        if (o.Card != null) lv.Add(NewUI.UITKCards.StarRow(o.Card, o.State, o.Level, "ic-ow-stars mks-stars", "ic-ow-star"));
        else lv.Add(NewUI.UITK.L("mks-lv", o.Level.ToString()));
        row.Add(lv);
        var evo = o.Card != null && o.Card.Evos != null ? o.Card.GetEvo(o.Level) : null;
        var pow = SiteCell(5);
        var dmg = SiteCell(6);
        if (evo != null)
        {
            pow.Add(NewUI.UITK.L("mks-pow komik", evo.Power.ToString()));
            dmg.Add(NewUI.UITK.L("mks-dmg komik", evo.Damages.ToString()));
        }
        row.Add(pow);
        row.Add(dmg);
        var ab = SiteCell(7);
        var ability = o.Card != null ? NewUI.UITK.AbilityAt(o.Card, o.Level) : null;
        if (!string.IsNullOrEmpty(ability)) ab.Add(NewUI.UITKCards.AbilityLine(ability, "mks-ab-t", "mks-ab"));
        row.Add(ab);
        var seller = SiteCell(8);
        if (o.Seller != null && !string.IsNullOrEmpty(o.Seller.Name))
        {
            seller.Add(NewUI.UITK.L("mks-by", T._("by")));
            var nm = NewUI.UITK.L("mks-seller", o.Seller.Name);
            // The seller name opens the profile only for a positive id.
            if (o.Seller.ID > 0) NewUI.UITK.OnClick(nm, () => OfferServices.ShowProfile(o.Seller));
            seller.Add(nm);
        }
        row.Add(seller);
        var left = SiteCell(9);
        // Each row counts down to the offer's own TimeEnd.
        left.Add(NewUI.UITK.Countdown(() => o.TimeEnd - AcuteUtils.Timestamp, true, "cd--xs", null));
        row.Add(left);
        return row;
    }

    /// <summary>Stacked offer row with a buy action. Used from the card offers list.</summary>
    public static VisualElement SiteOfferStackRow(MarketOffer o, GameObject owner)
    {
        // row is assigned after BuildOfferRow returns; the click runs later, so the lambda reads
        // the finished row and finds its price element by the "op" class.
        VisualElement row = null;
        row = BuildOfferRow(o, () => SiteBuy(o, row, row.Q(className: "op"), owner));
        return row;
    }

    /// <summary>Shared buy flow : callback runs on the row after the purchase succeeded,
    /// never on failure.</summary>
    public static void SiteBuy(MarketOffer o, VisualElement row, VisualElement priceCell, GameObject owner, System.Action after = null)
    {
        // On success the spend text floats from the price cell, the row collapses and then the
        // caller's after runs. The failure callback passed on is null.
        OfferServices.BuyOffer(o, () => { SpendFeedback(o.Price, priceCell); CollapseRow(row); after?.Invoke(); }, owner, null, "slotmachine_cash_*");
    }

    /// <summary>Animated removal, no reload : the row fades and shrinks away on its own.</summary>
    static void CollapseRow(VisualElement row)
    {
        // Clicks are ignored during the fade, so a sold row cannot be bought again. "gone" is
        // added at 250 ms and the row is removed at 650 ms.
        if (row == null) return;
        row.AddToClassList("sold");
        row.pickingMode = PickingMode.Ignore;
        NewUI.UITK.Once(row, () => row.AddToClassList("gone"), 250);
        NewUI.UITK.Once(row, () => row.RemoveFromHierarchy(), 650);
    }

    /// <summary>Purchase feedback : the amount floats out of the cell that was clicked and out of
    /// the wallet pill of the top bar when one is registered, and the pill pulses.</summary>
    static void SpendFeedback(long amount, VisualElement from)
    {
        // Without GenericFXsUI nothing shows, the wallet pulse included.
        if (GenericFXsUI.Instance == null) return;
        string spent = "-" + BradaRio.GetCleanNumber(amount) + " <sprite name=clintz>";
        if (from != null)
            GenericFXsUI.Instance.SpawnFadingTextFromElement(spent, true, GenericFXsUI.TEXT_COLOR.DECREASE, from, 1.1f, 0.8f, false);
        var wallet = OfferServices.WalletAnchor;
        if (wallet == null) return;
        GenericFXsUI.Instance.SpawnFadingTextFromElement(spent, false, GenericFXsUI.TEXT_COLOR.DECREASE, wallet, 1.3f, 0.9f, false);
        // Pulses the wallet's parent, the pill, when it has one, otherwise the anchor itself.
        var pill = wallet.parent ?? wallet;
        float start = Time.realtimeSinceStartup;
        IVisualElementScheduledItem pulse = null;
        pulse = pill.schedule.Execute(() =>
        {
            // t runs from 0 to 1 over 0.5 s of real time, and the scale is 1 + 0.14·sin(πt): 1 at
            // both ends, 1.14 at 0.25 s. At t = 1 the inline scale is cleared and the every-frame
            // item pauses itself.
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / 0.5f);
            float s = 1f + 0.14f * Mathf.Sin(t * Mathf.PI);
            pill.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
            if (t >= 1f) { pill.style.scale = StyleKeyword.Null; pulse.Pause(); }
        }).Every(0L);
    }

    #endregion // site market

    /// <summary>
    /// Builds the presenter on demand, so callers outside the class never get null.
    /// </summary>
    public UR.Game.Screens.MarketScreen.MarketPresenter Presenter { get { return EnsurePresenter(); } }

    /// <summary>The presenter is built before both compositions exist, so the wiring that needs a
    /// composition happens here at first use.</summary>
    UR.Game.Screens.MarketScreen.MarketPresenter EnsurePresenter()
    {
        // Returns the presenter if it exists, so wiring and composition happen only once per view.
        if (presenter != null) return presenter;
        presenter = new UR.Game.Screens.MarketScreen.MarketPresenter(new MarketServices(this));
        // Subscribed once, when the presenter is created; OnDestroy disposes the presenter.
        presenter.Changed += OnPresenterChanged;
        // The composition is created here, and PreInitialize calls EnsurePresenter before
        // BuildUITK, so the composition exists by the time BuildUITK and BuildSiteMarket use it.
        composition = CreateComposition(NewUI.UiPlatforms.Current());
        return presenter;
    }

    IMarketViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<IMarketViewComposition>(p);
    }

    void OnDestroy()
    {
        presenter?.Dispose();
    }

    /// <summary>
    /// Flags combine, and each set flag redraws only its part. Basket runs the full SyncBasket,
    /// which also renders the body when visible, so BasketBody is handled only when Basket is not
    /// set.
    /// </summary>
    void OnPresenterChanged(MarketChange c)
    {
        if ((c & MarketChange.HoldUp) != 0) OnHoldUpLoaded();
        if ((c & MarketChange.Basket) != 0) SyncBasket();
        else if ((c & MarketChange.BasketBody) != 0) RenderBasket();
        if ((c & MarketChange.SellList) != 0) RenderSellList();
        if ((c & MarketChange.SalesDots) != 0) RefreshSalesDots();
    }

    public TextMeshProUGUI ClanNameText { get { return clanNameText; } }
    public GameObject CardsOffersLayout { get { return cardsOffersLayout; } }
    public GameObject FiltersGroup { get { return filtersGroup; } }

    /// <summary>
    /// Set only; ShowCards calls the callback once and then clears it.
    /// </summary>
    public System.Action OnFirstCardLineLoaded { set { onFirstCardLineLoaded = value; } }

    /// <summary>
    /// EnsurePresenter runs before base.OnEnable, so presenter is set for the hold-up refresh at
    /// the end of this method.
    /// </summary>
    public void OnEnable()
    {
        EnsurePresenter().CheckFirstVisit();
        base.OnEnable();
        if (privateSalesBtn != null)
            privateSalesBtn.interactable = MarketSvc.Pass.IsFeatureUnlocked(PassFeature.MarketPrivateSales);
        RefreshHoldUpUITK();
        presenter.ClearStaleHoldUpCheck();
    }

    /// <summary>
    /// True while the hold-up box is in a panel; club-loading callbacks stop counting once it is
    /// gone.
    /// </summary>
    bool HoldUpBoxAttached { get { return holdUpBoxUITK != null && holdUpBoxUITK.panel != null; } }

    /// <summary>
    /// Pauses the club cycle and asks the presenter to refresh. A false answer hides the box; a
    /// true one leaves it, and OnHoldUpLoaded shows it when the presenter reports a HoldUp change.
    /// </summary>
    void RefreshHoldUpUITK()
    {
        if (holdUpBoxUITK == null) return;
        holdUpCycleUITK?.Pause();
        if (!presenter.RefreshHoldUp()) holdUpBoxUITK.style.display = DisplayStyle.None;
    }

    void OnHoldUpLoaded()
    {
        if (holdUpBoxUITK == null) return;
        holdUpBoxUITK.style.display = DisplayStyle.Flex;
        StartHoldUpCycleUITK(true);
    }

    /// <summary>Shows one club of the hold-up, counts its value up, then moves to the next club
    /// after five seconds.</summary>
    void StartHoldUpCycleUITK(bool first)
    {
        // Needs the box and a current club; without either the cycle stops here.
        var club = presenter.HoldUpClub;
        if (holdUpBoxUITK == null || club == null) return;
        holdUpClubLblUITK.text = club.Name;
        if (holdUpAvatarUITK != null) NewUI.UITK.LoadRemote(club.GetPictureURL(), holdUpAvatarUITK, null, false, null);
        // The presenter gives the start and end values of this club's count-up.
        presenter.StepHoldUp(first, out long startValue, out long endValue);
        // Width is reserved for the larger of the two values, so the label does not grow during
        // the tween.
        ReserveHoldUpValWidthUITK(System.Math.Max(startValue, endValue));
        // Cancels any tween on this GameObject, so a new count does not run against the previous
        // one.
        LeanTween.cancel(gameObject);
        LeanTween.value(gameObject, (float v) =>
        {
            if (holdUpValLblUITK != null) holdUpValLblUITK.text = BradaRio.GetCleanNumber((long)v);
        }, (float)startValue, (float)endValue, 1.4f);
        holdUpCycleUITK?.Pause();
        // The old timer is paused and a new 5 s timer advances to the next club and calls this
        // method again with first=false. The cycle repeats until RefreshHoldUpUITK pauses it.
        holdUpCycleUITK = NewUI.UITK.Once(holdUpBoxUITK, () =>
        {
            presenter.AdvanceHoldUp();
            StartHoldUpCycleUITK(false);
        }, 5000);
    }

    /// <summary>Keeps the counting label from resizing while the number grows.</summary>
    void ReserveHoldUpValWidthUITK(long maxValue)
    {
        // Returns without the label, which exists only after BuildSiteHoldUp.
        if (holdUpValLblUITK == null) return;
        float size = holdUpValLblUITK.resolvedStyle.fontSize;
        // Falls back to 18 px before the font size is resolved.
        if (float.IsNaN(size) || size <= 0f) size = 18f;
        // Width estimate is characters × font size × 0.72; a 9-character text at 18 px needs 9 ×
        // 18 × 0.72 ≈ 117 px.
        float need = BradaRio.GetCleanNumber(maxValue).Length * size * 0.72f;
        float have = holdUpValLblUITK.style.minWidth.keyword == StyleKeyword.Undefined ? holdUpValLblUITK.style.minWidth.value.value : 0f;
        // The min width only grows and never shrinks here, so the box keeps room for the widest
        // value seen.
        if (need > have) holdUpValLblUITK.style.minWidth = need;
    }

    void OnHoldUpClubUITK()
    {
        presenter.OpenHoldUpClub();
    }

    /// <summary>
    /// Setup coroutine: presenter first, then background and music, then a frame-by-frame wait
    /// until the UIDocument has a root, since BuildUITK writes into it. The filters are bound
    /// before the build because RenderSiteControls reads them. Finally the first clan is selected
    /// with refresh, which loads the market.
    /// </summary>
    protected override IEnumerator PreInitialize()
    {
        EnsurePresenter();
        MarketSvc.Home.HideBackground();
        MarketSvc.Sound.PlayMusic("music_home_*", true, true, false, 1f);
        while (document == null || document.rootVisualElement == null)
            yield return null;
        // A MarketFiltersUI is added at runtime when none was assigned in the inspector.
        if (filtersUI == null) filtersUI = gameObject.AddComponent<MarketFiltersUI>();
        filtersUI.BindMarketView(this);
        BuildUITK();
        Telemetry.ScreenView("market_view", null);
        presenter.ResetVisit();
        // Requires ClansMng with at least one clan.
        SetCurrentClan(MarketSvc.Clans.Clans[0], true);
        yield return null;
    }

    /// <summary>
    /// uGUI intro animation that stops at once if any of the three RectTransforms is missing. The
    /// title slides in first, then the clan button and search bar scale in together, and the
    /// coroutine waits for the whole sequence.
    /// </summary>
    protected override IEnumerator PlayOnEnableAnimations()
    {
        if (titleRT == null || clanFilterBtnRT == null || searchBarRT == null) yield break;
        Tweener title = AcuteTweens.MoveAnchorXByWidth(titleRT, animationSpeed, true, Ease.OutQuad);
        Tweener clanBtn = AcuteTweens.Scale(clanFilterBtnRT, Vector3.zero, Vector3.one, animationSpeed, Ease.OutBounce);
        Tweener search = AcuteTweens.Scale(searchBarRT, Vector3.zero, Vector3.one, animationSpeed, Ease.OutBounce);
        var seq = DOTween.Sequence();
        seq.Append(title);
        seq.Append(clanBtn).Join(search);
        seq.Play();
        yield return seq.WaitForCompletion();
    }

    /// <summary>
    /// Clears the uGUI card objects, the 3D stage and the presenter's clan when the screen is
    /// disabled.
    /// </summary>
    protected void OnDisable()
    {
        ClearCards();
        siteStage?.Clear();
        presenter?.ClearClan();
    }

    /// <summary>
    /// Back closes the filters popup first when it is open; otherwise it returns to the home
    /// screen.
    /// </summary>
    public void OnBack()
    {
        if (filtersPopup.gameObject.activeSelf)
        {
            filtersPopup.Hide(false);
            return;
        }
        MarketSvc.Home.OnHome(false);
    }

    /// <summary>
    /// The presenter decides whether the clan changes, and force is passed through to it; on
    /// refusal nothing happens. On a change the selector is refreshed, then either the whole market
    /// reloads (refresh) or the loaded cards are filtered again.
    /// </summary>
    public void SetCurrentClan(Clan clan, bool refresh = false, bool force = false)
    {
        if (!EnsurePresenter().SetClan(clan, force)) return;
        RefreshClanSelector();
        if (refresh)
        {
            Refresh();
            return;
        }
        ApplyFilters();
    }

    public void RefreshMoney()
    {
        if (clintzText != null)
            clintzText.text = T._("You have {0} clintz", BradaRio.GetCleanNumber(MarketSvc.Players.Player.Clintz));
    }

    /// <summary>
    /// Full reload: money text, card objects cleared, skeleton and loader shown, then LoadMarket
    /// with an edition argument built from the active filter. An empty state sends "all", "shiny"
    /// sends "exclude_classic" and any other state is sent as it is.
    /// </summary>
    public void Refresh()
    {
        RefreshMoney();
        ClearCards();
        ShowSkeleton();
        if (cardsLoader != null) cardsLoader.SetActive(true);
        // The filters are read through HomeScene's market view, not through the local field.
        var filters = MarketSvc.Home.MarketView.FiltersUI;
        string edition;
        if (filters.GetEditionStateRequired(filters.EditionIndex).Equals("")) edition = "all";
        else if (filters.GetEditionStateRequired(filters.EditionIndex).Equals("shiny")) edition = "exclude_classic";
        else edition = filters.GetEditionStateRequired(filters.EditionIndex);
        MarketSvc.LoadMarket(OnMarketLoaded, edition);
    }

    /// <summary>
    /// Starts GenerateEvos through Coroutines.SecureStart with generateEvosCr as the handle, and
    /// hides the loader at once.
    /// </summary>
    void OnMarketLoaded(List<MarketData> marketCards)
    {
        Coroutines.SecureStart(GenerateEvos(marketCards), ref generateEvosCr);
        if (cardsLoader != null) cardsLoader.SetActive(false);
    }

    /// <summary>
    /// Refreshes every uGUI card object that shows this card id and has a spawned card, then
    /// filters again.
    /// </summary>
    public void RefreshCardsWithID(int id)
    {
        foreach (var c in cardsOffersLayout.GetComponentsInChildren<MarketCardHandlerPrefab>(true))
            if (c.CardInMarket.ID == id && c.SpawnedCard != null) c.RefreshCard();
        ApplyFilters();
    }

    /// <summary>
    /// Builds one CardInMarket per market entry. The presenter gets the empty list first, and each
    /// LoadCardData callback sets the card to its top level with an empty state, the collection
    /// data from CardsDB and the market entry, then appends it to that same list. ApplyFilters runs
    /// after the loop.
    /// </summary>
    IEnumerator GenerateEvos(List<MarketData> marketCardsData)
    {
        var marketCards = new List<CardInMarket>();
        presenter.SetCards(marketCards);
        foreach (var mc in marketCardsData)
        {
            var cIM = new CardInMarket(mc.ID);
            cIM.LoadCardData(() =>
            {
                cIM.Level = cIM.LevelMax;
                cIM.State = "";
                // Expects every market card id to be present in CardsDB.CollectionCards.
                cIM.CollectionData = MarketSvc.Cards.CollectionCards[cIM.ID].CollectionData;
                cIM.MarketData = mc;
                marketCards.Add(cIM);
            });
        }
        ApplyFilters();
        yield return null;
    }

    /// <summary>
    /// Filters presenter.Cards by clan and filter settings; the callback stores the result and goes
    /// back to page 0 through ShowCards(false). The controls and the badge below are updated right
    /// away, whenever the callback runs.
    /// </summary>
    public void ApplyFilters()
    {
        filtersUI.FilterCards(currentClan, EnsurePresenter().Cards, filteredCards =>
        {
            presenter.SetFiltered(filteredCards);
            ShowCards(false);
        });
        RenderSiteControls();
        if (mktFilterBadge != null)
        {
            int n = filtersUI.AppliedFiltersCount();
            mktFilterBadge.text = n.ToString();
            // The badge shows only when at least one filter is applied.
            mktFilterBadge.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// Seven placeholder rows in listBox while the market loads; the next ShowSitePage clears them.
    /// The pulse class toggles every 700 ms.
    /// </summary>
    void ShowSkeleton()
    {
        if (uiRoot == null || listBox == null) return;
        listBox.Clear();
        var skel = NewUI.UITK.E("skel");
        for (int i = 0; i < 7; i++) skel.Add(NewUI.UITK.E("sk-mrow"));
        skel.schedule.Execute(() => skel.ToggleInClassList("pulse")).Every(700);
        listBox.Add(skel);
    }

    /// <summary>
    /// append false resets to page 0; append true, from OnNextPage, keeps the page and redraws it.
    /// The first-line callback fires at most once.
    /// </summary>
    void ShowCards(bool append = false)
    {
        if (uiRoot == null || listBox == null) return;
        if (!append) presenter.SetSitePage(0);
        ShowSitePage();
        onFirstCardLineLoaded?.Invoke();
        onFirstCardLineLoaded = null;
    }

    /// <summary>
    /// uGUI scroll rect: at 0.1 or less from the bottom it calls OnNextPage.
    /// </summary>
    public void OnScroll()
    {
        if (cardsScrollRect.verticalNormalizedPosition <= 0.1f) OnNextPage();
    }

    /// <summary>
    /// Updates both the uGUI selector and the UI Toolkit chip, each only when present.
    /// </summary>
    void RefreshClanSelector()
    {
        if (clanImg != null) clanImg.sprite = MarketSvc.Clans.GetClanSpriteLow(currentClan, false);
        if (clanNameText != null) clanNameText.text = currentClan.Name;
        if (clanChipLbl != null) clanChipLbl.text = currentClan.Name;
        if (clanChipIcon != null)
            clanChipIcon.style.backgroundImage = new StyleBackground(MarketSvc.Clans.GetClanSpriteLow(currentClan, false));
    }

    void ClearCards()
    {
        if (cardsOffersLayout != null)
            foreach (Transform c in cardsOffersLayout.transform) Destroy(c.gameObject);
        if (cardsScrollRect != null) cardsScrollRect.horizontalNormalizedPosition = 0f;
    }

    public void OnClansBack()
    {
        HideClanSelection();
    }

    public void OnClickOnClans()
    {
        clansAndFiltersDraggablePopup.Show(false);
        RefreshClanSelection();
    }

    public void GoToShop()
    {
        MarketSvc.Home.OnShop();
    }

    /// <summary>
    /// Rebuilds the clan picker with one prefab per clan and the current one flagged; a pick sets
    /// the clan and closes the picker.
    /// </summary>
    void RefreshClanSelection()
    {
        clanSelectionZone.SetActive(true);
        ClearClanSelection();
        foreach (var clan in MarketSvc.Clans.Clans)
        {
            Instantiate(clanSelectorPrefab, clanSelectionLayout, false).GetComponent<ClanSelectorWithInfosPrefab>().SetClan(clan, picked =>
            {
                SetCurrentClan(picked);
                HideClanSelection();
            }, currentClan.ID == clan.ID, 0);
        }
    }

    public void HideClanSelection()
    {
        clansAndFiltersDraggablePopup.Hide(false);
        ClearClanSelection();
        clanSelectionZone.SetActive(false);
    }

    void ClearClanSelection()
    {
        foreach (Transform c in clanSelectionLayout) Destroy(c.gameObject);
    }

    /// <summary>
    /// The presenter returns false for text it does not take, and then nothing changes; otherwise
    /// the text is copied into filtersUI and the filters run again.
    /// </summary>
    public void OnSearchByText(string text)
    {
        if (!EnsurePresenter().Search(text)) return;
        if (filtersUI != null) filtersUI.SearchText = text;
        ApplyFilters();
    }

    void UpdateConfirmChip()
    {
        if (confirmChip == null) return;
        bool on = MarketSvc.ConfirmationPopupEnabled;
        confirmChip.text = (on ? "\uF14A " : "\uF0C8 ") + T._("Confirm purchases");
    }

    /// <summary>
    /// Writes the inverted setting to the profile. The chip is updated at once and again in the
    /// save callback.
    /// </summary>
    void ToggleBuyConfirm()
    {
        MarketSvc.Players.SetProfileParameter("market_purchaseconfirm", !MarketSvc.ConfirmationPopupEnabled, UpdateConfirmChip);
        UpdateConfirmChip();
    }

    /// <summary>
    /// Ignored while a slide is playing. With menuPanelVisible true the panel moves up by its
    /// height plus 150, otherwise down by the same amount; the flag flips only when the tween
    /// completes.
    /// </summary>
    public void ToggleMenuPanel(bool skipHide = false)
    {
        if (menuPanelTween == null || !menuPanelTween.IsPlaying())
        {
            menuPanelTween = menuPanelRT
                .DOAnchorPosY(menuPanelRT.anchoredPosition.y - (menuPanelRT.rect.height + 150f) * (menuPanelVisible ? -1 : 1), animationSpeed, false)
                .SetEase(Ease.OutQuad)
                .OnComplete(() =>
                {
                    menuPanelVisible = !menuPanelVisible;
                    menuPanelTween = null;
                });
        }
    }

    public void ShowFilters()
    {
        filtersPopup.Show(false);
    }

    public void OnMySales()
    {
        MarketSvc.MarketPopup.Show("mysales");
    }

    public void OnPurchaseHistory()
    {
        NewUI.MarketHistoryModal.Show();
    }

    public void OnSalesHistory()
    {
        NewUI.MarketHistoryModal.Show();
    }

    public void OnPrivateSales()
    {
        MarketSvc.MarketPopup.Show("privatesales");
    }

    public void OnPopupBack()
    {
        OnClansBack();
    }

    public void OnMoreInfos()
    {
        MarketSvc.ToolTip.ShowFAQ(90);
    }

    void OnNextPage()
    {
        ShowCards(true);
    }

    /// <summary>
    /// Builds the whole UI Toolkit screen from scratch. It clears the root and forgets the old sell
    /// page, whose elements were just cleared, adds the theme and platform styles, creates the
    /// vertical market scroll, lets the composition mount it, builds the buy side into its content
    /// and adds it to the root.
    /// </summary>
    void BuildUITK()
    {
        var cam = GetComponentInChildren<Camera>(true);
        if (cam != null && cam.clearFlags == CameraClearFlags.SolidColor) cam.clearFlags = CameraClearFlags.Depth;
        uiRoot = document.rootVisualElement;
        uiRoot.Clear();
        ForgetSellPage();
        // Added only once, so rebuilding the screen does not stack the same sheet.
        if (themeStyleSheet != null && !uiRoot.styleSheets.Contains(themeStyleSheet))
            uiRoot.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(uiRoot);
        uiRoot.AddToClassList("root");
        NewUI.UITK.ApplyScreenRoot(uiRoot);
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        marketScroll = scroll;
        scroll.AddToClassList("screen-scroll");
        NewUI.UITK.ClearDock(scroll);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        NewUI.UITK.EnableDragScroll(scroll);
        var content = scroll.contentContainer;
        content.AddToClassList("screen-content");
        // composition must exist here; EnsurePresenter creates it, and PreInitialize calls that
        // first.
        composition.MountScroll(scroll);
        if (NewUI.UITK.PhoneLayout) content.AddToClassList("mks--phone");
        // marketScroll is set before BuildSiteMarket, so the 3D stage and the basket can find it;
        // the filled scroll is added to uiRoot afterwards.
        BuildSiteMarket(content);
        uiRoot.Add(scroll);
        RefreshSalesDots();
    }

    /// <summary>
    /// Skipped when neither dot exists. Otherwise both counts are requested and each dot shows when
    /// its count is positive.
    /// </summary>
    public void RefreshSalesDots()
    {
        if (mySalesDot == null && privSalesDot == null) return;
        MarketSvc.ProbeSalesCounts((mine, priv) =>
        {
            if (mySalesDot != null) mySalesDot.style.display = mine > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (privSalesDot != null) privSalesDot.style.display = priv > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        });
    }

    #region offer rows

    /// <summary>
    /// Sub-line of a stacked offer row: power and damage at the offer's level, stars (or the plain
    /// level when Card is missing), and a quantity only when lots are open and the offer has one.
    /// </summary>
    public static VisualElement OfferSubStats(MarketOffer o)
    {
        var sub = NewUI.UITK.E("sub");
        var evo = o.Card != null && o.Card.Evos != null ? o.Card.GetEvo(o.Level) : null;
        if (evo != null) sub.Add(NewUI.UITK.PowerDamage(evo.Power, evo.Damages));
        if (o.Card != null) sub.Add(NewUI.UITKCards.StarRow(o.Card, o.State, o.Level, "ic-ow-stars offer-stars", "ic-ow-star"));
        else sub.Add(NewUI.UITKCards.LevelStarText(o.Level.ToString(), "lv", "lv-star-sm"));
        if (MarketSvc.LotsOpen && o.HasQuantity)
            sub.Add(NewUI.UITK.L("lv offer-qty", "×" + BradaRio.GetCleanNumber(o.Quantity)));
        return sub;
    }

    /// <summary>
    /// An offer is one's own when its seller id equals the current player's id; any missing piece
    /// gives false.
    /// </summary>
    public static bool IsOwnOffer(MarketOffer o)
    {
        return o != null && o.Seller != null && MarketSvc.Players != null && MarketSvc.Players.Player != null
            && o.Seller.ID == MarketSvc.Players.Player.ID;
    }

    /// <summary>
    /// Null for one's own offers. A negotiable offer gets a Negotiate button that opens the
    /// make-offer dialog and ignores onBuy.
    /// </summary>
    public static Label OfferBuyButton(MarketOffer o, System.Action onBuy)
    {
        if (IsOwnOffer(o)) return null;
        if (!o.IsNegotiable) return NewUI.UITK.Btn("btn sm primary", T._("Buy"), onBuy);
        return NewUI.UITK.Btn("btn sm primary", T._("Negotiate"), () => NewUI.MarketNegotiationUITK.ShowMakeOffer(o));
    }

    /// <summary>Fixed-price offers first, cheapest first.</summary>
    public static IEnumerable<MarketOffer> InServerOrder(IEnumerable<MarketOffer> offers)
    {
        // OrderBy on a bool puts false first, so fixed-price offers lead, cheapest first; for
        // example 50 and 80, then the negotiable ones by price.
        return offers.OrderBy(o => o.IsNegotiable).ThenBy(o => o.Price);
    }

    /// <summary>
    /// Null when there is no ability text at the offer's level; BuildOfferRow then adds no line.
    /// </summary>
    public static VisualElement OfferAbilityLine(MarketOffer o)
    {
        var ability = o.Card != null ? NewUI.UITK.AbilityAt(o.Card, o.Level) : null;
        if (string.IsNullOrEmpty(ability)) return null;
        return NewUI.UITKCards.AbilityLine(ability, "small ab", "ab-line");
    }

    /// <summary>
    /// Falls back from the offer card's own name to CardsDB.CardsData by id, then to "?".
    /// </summary>
    public static string OfferCardName(MarketOffer o)
    {
        if (o.Card == null) return "?";
        if (!string.IsNullOrEmpty(o.Card.Name)) return o.Card.Name;
        if (MarketSvc.Cards != null && MarketSvc.Cards.CardsData != null && MarketSvc.Cards.CardsData.ContainsKey(o.Card.ID))
            return MarketSvc.Cards.CardsData[o.Card.ID].Name;
        return "?";
    }

    /// <summary>
    /// Under 60 s reads "less than a minute"; longer spans go to
    /// BradaRio.GetTimerTextFromSecondsLeft.
    /// </summary>
    public static string OfferDelayText(long secondsLeft)
    {
        if (secondsLeft < 60) return T._("less than a minute");
        return BradaRio.GetTimerTextFromSecondsLeft(secondsLeft, true, -1, true, true);
    }

    /// <summary>
    /// Owner text, then either a fixed tail, which replaces the timer, or a live countdown. With no
    /// tail and timeEnd 0 or below only the owner stays. The countdown stops at 0, so an ended
    /// offer reads "less than a minute".
    /// </summary>
    static VisualElement OfferOwnerLine(string ownerText, long timeEnd, string tailText)
    {
        var line = NewUI.UITK.E("sub exp-row");
        if (!string.IsNullOrEmpty(ownerText)) line.Add(NewUI.UITK.L("small exp-who", ownerText));
        if (!string.IsNullOrEmpty(tailText))
        {
            // The " · " separator appears only when owner text comes before it.
            line.Add(NewUI.UITK.L("small", (string.IsNullOrEmpty(ownerText) ? "" : " · ") + tailText));
            return line;
        }
        if (timeEnd <= 0) return line;
        if (!string.IsNullOrEmpty(ownerText)) line.Add(NewUI.UITK.L("small", " - "));
        var v = NewUI.UITK.L("small exp-v", "");
        NewUI.UITK.Countdown(v, () =>
        {
            long left = timeEnd - AcuteUtils.Timestamp;
            if (left < 0) left = 0;
            v.text = OfferDelayText(left);
            return left;
        });
        line.Add(v);
        return line;
    }

    /// <summary>
    /// Short overload: "by" plus the seller name, the offer's timer, a buy or negotiate button only
    /// when onBuy is given, and card info on the identity block when Card is known. One's own
    /// offers also get "me".
    /// </summary>
    public static VisualElement BuildOfferRow(MarketOffer o, System.Action onBuy)
    {
        var row = BuildOfferRow(o,
            o.Seller != null ? T._("by {0}", o.Seller.Name) : "",
            o.TimeEnd,
            null,
            onBuy != null ? OfferBuyButton(o, onBuy) : null,
            o.Card != null ? (System.Action)(() => ShowOfferCard(o)) : null);
        MarkOwnOffer(row, o);
        return row;
    }

    public static void MarkOwnOffer(VisualElement row, MarketOffer o)
    {
        if (row != null && IsOwnOffer(o)) row.AddToClassList("me");
    }

    /// <summary>
    /// Stacked offer row: icon and identity on the left, price and action on the right, ability
    /// underneath. The identity block and the action both stop their clicks, so a tap on either
    /// does not also reach handlers higher up.
    /// </summary>
    public static VisualElement BuildOfferRow(MarketOffer o, string ownerText, long timeEnd, string tailText, VisualElement action, System.Action onIdentity)
    {
        var row = NewUI.UITK.E("offer offer--stack");
        var top = NewUI.UITK.E("offer-top");
        var id = NewUI.UITK.E("offer-id");
        var sl = NewUI.UITK.E("sl");
        // State or rarity icon from CommonAssets; without Card a glyph label is shown instead.
        var icon = o.Card != null
            ? MarketSvc.CommonAssets.GetStateOrRarityIcon(o.Card.Rarity, o.State, o.Card.IsMeteora, o.Card.IsLeader, o.Card.IsOculus, o.Card.IsNoel, o.Card.IsMiss)
            : null;
        if (icon != null)
        {
            sl.style.backgroundImage = new StyleBackground(icon);
            sl.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }
        else sl.Add(NewUI.UITK.L(null, "\uE4DF"));
        id.Add(sl);
        var who = NewUI.UITK.E("who");
        who.Add(NewUI.UITK.L("who-nm", OfferCardName(o)));
        who.Add(OfferSubStats(o));
        who.Add(OfferOwnerLine(ownerText, timeEnd, tailText));
        id.Add(who);
        if (onIdentity != null)
        {
            NewUI.UITK.OnClick(id, onIdentity);
            id.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        }
        top.Add(id);
        var right = NewUI.UITK.E("offer-right");
        if (o.IsNegotiable) right.Add(NewUI.UITK.L("op op-nego", T._("To negotiate")));
        else right.Add(NewUI.UITK.CurrencyAmount(NewUI.UITK.Currency.Clintz, BradaRio.GetCleanNumber(o.Price), "op", 16f));
        // A lot with a fixed price also shows its unit price.
        if (o.IsLot && !o.IsNegotiable)
            right.Add(NewUI.UITK.L("op-each", T._("({0} each)", BradaRio.GetCleanNumber(o.UnitPrice))));
        if (action != null)
        {
            action.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            right.Add(action);
        }
        top.Add(right);
        row.Add(top);
        var ability = OfferAbilityLine(o);
        if (ability != null) row.Add(ability);
        return row;
    }

    /// <summary>
    /// Copies the player's collection data onto the offer's card when CardsDB has an entry, then
    /// opens the card info at the offer's level and state.
    /// </summary>
    public static void ShowOfferCard(MarketOffer o)
    {
        if (MarketSvc.Cards != null && MarketSvc.Cards.CollectionCards.TryGetValue(o.Card.ID, out var owned) && owned != null)
            o.Card.CollectionData = owned.CollectionData;
        MarketSvc.ShowCardInfos(o.Card, "", o.Level, o.State);
    }

    #endregion

    public void OnClintz()
    {
        MarketSvc.CurrencyTooltip.ShowClintz();
    }

    public void OnMarketSettings()
    {
        settingsPopup.Show(false);
        RefreshSettings();
    }

    void RefreshSettings()
    {
        // The label reads "Yes" when confirmations are off, the inverse of
        // ConfirmationPopupEnabled.
        disableConfirmationText.text = T._("Disable confirmations popups") + " : " + (MarketSvc.ConfirmationPopupEnabled ? T._("No") : T._("Yes"));
    }

    public void OnHoldUpClub()
    {
        holdUpNotification.SetActive(false);
        presenter.OpenHoldUpClub();
    }

    public void OnHoldUpInfos()
    {
        holdUpNotification.SetActive(false);
        MarketSvc.Save("HOLDUP_CHECK", true);
        LinkURL.OpenSitePage("/game/gamemodes/?gamemode=clubwars&section=rewards", false);
    }

    public long GetHoldUpClintzValue()
    {
        holdUpNotification.SetActive(false);
        MarketSvc.Save("HOLDUP_CHECK", true);
        // Also hides the notification and saves HOLDUP_CHECK. The value grows linearly: base times
        // elapsed seconds over the duration in seconds. A 2-day hold-up with a base of 100 000
        // gives 50 000 after one day (86 400 of 172 800 s).
        return (long)(MarketSvc.Params.BaseHoldUpClintz
            * ((float)(AcuteUtils.Timestamp - MarketSvc.Params.HoldUpStartTime) / (float)(MarketSvc.Params.HoldUpDurationDays * 60 * 60 * 24)));
    }

    #region small viewports : site search, heads, buy rows

    /// <summary>
    /// Created only by EnsurePresenter; methods that read the field directly rely on an earlier
    /// EnsurePresenter call.
    /// </summary>
    MarketPresenter presenter;

    [UnityEngine.Header("UI Toolkit")]
    [UnityEngine.SerializeField] UnityEngine.UIElements.UIDocument document;
    [UnityEngine.SerializeField] UnityEngine.UIElements.StyleSheet themeStyleSheet;

    UnityEngine.UIElements.VisualElement uiRoot;
    UnityEngine.UIElements.VisualElement listBox; // .list-box : filtered cards (site) or skeleton
    /// <summary>
    /// The vertical screen scroller from BuildUITK; the basket margins and placement, the 3D stage
    /// viewport and the page resets all work against it.
    /// </summary>
    UnityEngine.UIElements.ScrollView marketScroll;
    UnityEngine.UIElements.Label clanChipLbl; // .clans-btn : clan name on the filter chip
    UnityEngine.UIElements.Label mktFilterBadge; // .filters-btn : red count of active filters
    UnityEngine.UIElements.VisualElement clanChipIcon; // .clans-btn : clan sprite behind the name
    UnityEngine.UIElements.VisualElement mySalesDot; // .prof-mysales red dot, has sales on sale
    UnityEngine.UIElements.VisualElement privSalesDot; // .prof-privsales red dot, someone to answer to
    UnityEngine.UIElements.TextField searchInput; // .search-edt

    /// <summary>
    /// Reads through to the presenter and is null before the presenter exists.
    /// </summary>
    Clan currentClan { get { return presenter?.CurrentClan; } }

    #endregion // small viewports
    #region fields

    /// <summary>
    /// Platform-specific arrangement of the scroll and toolbars, made in EnsurePresenter.
    /// </summary>
    IMarketViewComposition composition;

    [UnityEngine.Header("Animations")]
    [UnityEngine.SerializeField] DraggablePopup clansAndFiltersDraggablePopup;

    [UnityEngine.Header("Top group")]
    [UnityEngine.SerializeField] RectTransform titleRT;
    [UnityEngine.SerializeField] RectTransform clanFilterBtnRT;
    [UnityEngine.SerializeField] RectTransform searchBarRT;
    [UnityEngine.SerializeField] TextMeshProUGUI clintzText;

    [UnityEngine.Header("Submenu")]
    [UnityEngine.SerializeField] UnityEngine.UI.Button privateSalesBtn;

    [UnityEngine.Header("Bottom group")]
    [UnityEngine.SerializeField] RectTransform menuPanelRT;
    /// <summary>
    /// Flipped only when a menu slide completes.
    /// </summary>
    bool menuPanelVisible;
    Tweener menuPanelTween;

    [UnityEngine.Header("Filters group")]
    [UnityEngine.SerializeField] DraggablePopup filtersPopup;

    #endregion
    #region Clan selector + market filters

    [UnityEngine.Header("Clan Selector")]
    [UnityEngine.SerializeField] UnityEngine.UI.Image clanImg;
    [UnityEngine.SerializeField] TextMeshProUGUI clanNameText;

    [UnityEngine.Header("Cards Layout")]
    [UnityEngine.SerializeField] UnityEngine.UI.ScrollRect cardsScrollRect;
    [UnityEngine.SerializeField] TextMeshProUGUI emptySelectionTxt;
    [UnityEngine.SerializeField] GameObject cardsOffersLayout;

    [UnityEngine.Header("Prefabs")]
    [UnityEngine.SerializeField] GameObject cardsOfferInMarketPrefab;
    [UnityEngine.SerializeField] GameObject filtersGroup;

    [UnityEngine.Header("Clan selection")]
    [UnityEngine.SerializeField] GameObject clanSelectionZone;
    [UnityEngine.SerializeField] Transform clanSelectionLayout;
    [UnityEngine.SerializeField] GameObject clanSelectorPrefab;

    [UnityEngine.Header("FiltersUI")]
    [UnityEngine.SerializeField] MarketFiltersUI filtersUI;

    public MarketFiltersUI FiltersUI { get { return filtersUI; } }

    [UnityEngine.Header("Loaders")]
    [UnityEngine.SerializeField] GameObject cardsLoader;

    [UnityEngine.Header("Settings")]
    [UnityEngine.SerializeField] DraggablePopup settingsPopup;
    [UnityEngine.SerializeField] TextMeshProUGUI disableConfirmationText;

    #endregion
    #region Hold-up notification

    [UnityEngine.Header("Hold up")]
    [UnityEngine.SerializeField] GameObject holdUpGroup;
    [UnityEngine.SerializeField] GameObject holdUpNotification;
    [UnityEngine.SerializeField] TextMeshProUGUI holdUpClubNameText;
    [UnityEngine.SerializeField] TextMeshProUGUI holdUpValueText;

    System.Action onFirstCardLineLoaded;

    UnityEngine.UIElements.VisualElement holdUpBoxUITK;
    UnityEngine.UIElements.Label holdUpClubLblUITK;
    UnityEngine.UIElements.Label holdUpValLblUITK;
    UnityEngine.UIElements.VisualElement holdUpAvatarUITK;
    /// <summary>
    /// Handle of the 5 s club-cycle timer, paused before each restart and on refresh.
    /// </summary>
    UnityEngine.UIElements.IVisualElementScheduledItem holdUpCycleUITK;

    /// <summary>
    /// Handle passed by ref to Coroutines.SecureStart for GenerateEvos.
    /// </summary>
    Coroutine generateEvosCr;
    UnityEngine.UIElements.Label confirmChip;

    #endregion

    #region services

    /// <summary>
    /// Adapter handed to the presenter. It maps IMarketServices onto game singletons, save keys and
    /// MarketHandler calls, and keeps the view for its GameObject, its hold-up box and basketBody's
    /// scheduler.
    /// </summary>
    sealed class MarketServices : IMarketServices
    {
        readonly MarketView view;

        public MarketServices(MarketView view)
        {
            this.view = view;
        }

        public long Now { get { return AcuteUtils.Timestamp; } }

        /// <summary>
        /// A new snapshot of the client parameters on every read.
        /// </summary>
        public MarketHoldUp HoldUp
        {
            get
            {
                var p = GameMng.Instance.ClientParameters;
                return new MarketHoldUp
                {
                    Active = p.IsHoldUp,
                    ClubIds = p.HoldUpClubIDs,
                    BaseClintz = p.BaseHoldUpClintz,
                    StartTime = p.HoldUpStartTime,
                    DurationDays = p.HoldUpDurationDays,
                };
            }
        }

        /// <summary>
        /// Starts one load per id and calls done once every callback has come back. If the hold-up
        /// box leaves its panel, the later callbacks return before counting and done is not called.
        /// An empty id list starts no load and does not call done.
        /// </summary>
        public void LoadHoldUpClubs(List<int> ids, System.Action<List<Club>> done)
        {
            var clubs = new List<Club>();
            int toLoad = ids.Count;
            foreach (var id in ids)
            {
                var club = new Club(new Data(new Dictionary<string, object> { { "id", id } }));
                clubs.Add(club);
                ClubHandler.LoadClubData(view.gameObject, club, () =>
                {
                    if (!view.HoldUpBoxAttached) return;
                    toLoad--;
                    if (toLoad <= 0) done(clubs);
                });
            }
        }

        public void MarkHoldUpChecked() { SaveHandler.SetValue("HOLDUP_CHECK", true); }
        public void ClearHoldUpCheck() { SaveHandler.RemoveValue("HOLDUP_CHECK"); }
        public void ShowClub(Club club) { ClubzView.Instance.ShowClub(club); }
        public bool FaqSeen { get { return SaveHandler.HasValue("FAQ_MARKET"); } }
        public void MarkFaqSeen() { SaveHandler.SetValue("FAQ_MARKET", true); }
        public void ShowFaq() { view.OnMoreInfos(); }
        public void LogSearch() { Telemetry.Tap("market_search", null); }
        public bool LotsOpen { get { return MarketHandler.LotsOpen; } }
        public bool NegotiationOpen { get { return MarketHandler.NegotiationOpen; } }
        public int MinLotCopies { get { return 2; } }
        public bool MarketUnlocked { get { return ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.MARKET); } }
        public bool PrivateSalesUnlocked { get { return ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.MarketPrivateSales); } }
        public bool ClintzUnlocked { get { return ClintCityPassView.Instance.IsFeatureUnlocked(PassFeature.CLINTZ); } }

        public int Owned(Card card, int level, string state)
        {
            if (card == null || card.CollectionData == null) return 0;
            return card.CollectionData.GetOwnedForLevel(level, state);
        }

        public long MarketPrice(Card card, string state)
        {
            if (card.MarketData == null) return 0;
            return card.MarketData.GetPriceForState(state);
        }

        public long BankPrice(Card card, string state)
        {
            if (card.BankData == null) return 0;
            return card.BankData.GetPriceForState(state);
        }

        public bool IsLegendary(Card card) { return card.Rarity == RarityConfig.RARITIES.legendary; }

        public string Number(long value) { return BradaRio.GetCleanNumber(value); }

        /// <summary>
        /// Sends one basket line by type: Kate goes to the bank sale, Private carries the price and
        /// target, Negotiable carries price 0 with the negotiable flag, and any other type is a
        /// fixed-price sale at the line's price.
        /// </summary>
        public void Sell(MarketSellType type, MarketBasketLine l, int qty, string target, System.Action done)
        {
            switch (type)
            {
                case MarketSellType.Kate:
                    MarketHandler.SellCardToBank(l.Card, l.Level, l.State, qty, done);
                    return;
                case MarketSellType.Private:
                    MarketHandler.SellCardToTarget(l.Card, l.Level, l.State, qty, l.Price, target, done, -1, l.Lot);
                    return;
                case MarketSellType.Negotiable:
                    MarketHandler.SellCard(l.Card, l.Level, l.State, qty, 0L, done, -1, l.Lot, true);
                    return;
                default:
                    MarketHandler.SellCard(l.Card, l.Level, l.State, qty, l.Price, done, -1, l.Lot, false);
                    return;
            }
        }

        public void PlaySoldSound() { SoundMng.Instance.PlaySFX("card_sell", 1f); }

        /// <summary>
        /// The delay runs on basketBody's scheduler, so presenter-timed actions run through that
        /// element.
        /// </summary>
        public void After(int ms, System.Action action) { NewUI.UITK.Once(view.basketBody, action, ms); }

        public void Alert(string titleKey, string textKey, params object[] args)
        {
            GenericPopupView.Instance.Show(T._(titleKey), Tr(textKey, args), false);
        }

        public void Confirm(string titleKey, object[] titleArgs, string textKey, object[] textArgs, System.Action yes)
        {
            GenericPopupView.Instance.Show(Tr(titleKey, titleArgs), Tr(textKey, textArgs), yes, null, false);
        }

        /// <summary>
        /// Arguments are passed only when there are some.
        /// </summary>
        static string Tr(string key, object[] args)
        {
            if (args != null && args.Length != 0) return T._(key, args);
            return T._(key);
        }
    }

    /// <summary>
    /// Static front for the offer helpers, used by the static row builders, which have no view
    /// instance.
    /// </summary>
    static class OfferServices
    {
        public static void ShowPurchases() { MarketPopupUITKView.Instance.Show("purchaseshistory"); }
        public static void ShowCardOffers(CardInMarket c) { MarketPopupUITKView.Instance.ShowCardOffers(c); }
        public static void ShowCardInfos(Card c, int level, string state) { InfoCardView.Instance.ShowCardInfos(c, "", level, state, false, null); }
        public static void ShowProfile(Player p) { PopupsMng.Instance.ShowProfile(p); }
        public static bool LotsOpen { get { return MarketHandler.LotsOpen; } }

        public static long LoadOffers(Card card, System.Action<List<MarketOffer>> done, int page, int max, string edition, string saleKind, bool hideNegotiable)
        {
            return MarketHandler.LoadOffers(card, done, page, max, edition, saleKind, hideNegotiable);
        }

        public static long GetMarketTrend(int cardId, string state, System.Action<int, int, int> done)
        {
            return MarketHandler.GetMarketTrend(cardId, state, done);
        }

        public static void BuyOffer(MarketOffer o, System.Action done, GameObject owner, System.Action failed, string sfx)
        {
            MarketHandler.BuyOffer(o, done, owner, failed, sfx);
        }

        public static Sprite ClanSpriteLow(Clan clan)
        {
            if (ClansMng.Instance == null) return null;
            return ClansMng.Instance.GetClanSpriteLow(clan, false);
        }

        public static GameObject ShowcaseCardPrefab
        {
            get { return ProfileUITKView.Instance != null ? ProfileUITKView.Instance.ShowcaseCardPrefab : null; }
        }

        public static MarketFiltersUI Filters
        {
            get
            {
                if (HomeScene.Instance == null || HomeScene.Instance.MarketView == null) return null;
                return HomeScene.Instance.MarketView.FiltersUI;
            }
        }

        public static VisualElement WalletAnchor
        {
            get { return NewUI.TopBarView.Instance != null ? NewUI.TopBarView.Instance.ClintzAnchor : null; }
        }
    }

    /// <summary>
    /// Static properties over the game singletons; each read fetches the current instance, so a
    /// missing instance shows up here as null.
    /// </summary>
    static class MarketSvc
    {
        public static HomeScene Home { get { return HomeScene.Instance; } }
        public static SoundMng Sound { get { return SoundMng.Instance; } }
        public static ClansMng Clans { get { return ClansMng.Instance; } }
        public static PlayerMng Players { get { return PlayerMng.Instance; } }
        public static CardsDB Cards { get { return CardsDB.Instance; } }
        public static CommonAssetsMng CommonAssets { get { return CommonAssetsMng.Instance; } }
        public static ClientParams Params { get { return GameMng.Instance.ClientParameters; } }
        public static ClintCityPassView Pass { get { return ClintCityPassView.Instance; } }
        public static MarketPopupUITKView MarketPopup { get { return MarketPopupUITKView.Instance; } }
        public static GenericToolTipView ToolTip { get { return GenericToolTipView.Instance; } }
        public static CurrencyTooltipUITKView CurrencyTooltip { get { return CurrencyTooltipUITKView.Instance; } }
        public static bool ConfirmationPopupEnabled { get { return MarketHandler.IsConfirmationPopupEnabled; } }
        public static bool LotsOpen { get { return MarketHandler.LotsOpen; } }

        /// <summary>
        /// The edition defaults to "all", the same value Refresh sends for an empty state.
        /// </summary>
        public static void LoadMarket(System.Action<List<MarketData>> done, string edition = "all")
        {
            MarketHandler.LoadMarket(done, edition);
        }

        public static void ProbeSalesCounts(System.Action<int, int> done)
        {
            MarketHandler.ProbeSalesCounts(done);
        }

        public static void Save(string key, object value)
        {
            SaveHandler.SetValue(key, value);
        }

        public static void ShowCardInfos(Card c, string redirect, int level, string state)
        {
            InfoCardView.Instance.ShowCardInfos(c, redirect, level, state, false, null);
        }
    }

    #endregion
}
