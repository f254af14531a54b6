/*
 * Builds a UI Toolkit sheet that shows either a directory of factions with their clans or one
 * clan's detail page. It paints figures taken from a ClanPopupPresenter. Awake creates the
 * presenter over the nested ClanPopupData adapter, subscribes to its Changed and Opened events,
 * and picks a composition for the current platform. The composition can reach MountRoot, AddSheet
 * and UseSiteNavRow through the host interface. Start waits for the document's root and then
 * mounts. Until then `built` stays false, and every public entry point and event handler returns
 * early. Only page changes trigger a render, and each render clears `body` and rebuilds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityUITK = UnityEngine.UIElements;
using static NewUI.UITK;
using UR.Game.Screens;
using UR.Game.Screens.ClanPopup;
/// UI Toolkit "Clan Popup": the clans directory, or one clan's page.
/// The directory shows the mode's factions, with pills on each banner for the bonus in hand,
/// and each faction's clans below in rows of three.
/// A clan's page shows the logo, the name, faction and difficulty pills, and rings for
/// characters, alt states, collector, rampage and immortal. It also shows the bonuses, the
/// clan's strategy with good/bad/pairing rows, its history and a side column.
/// The rings fill in as the page opens. The figures come from the presenter; this view paints them.
public class ClanPopupUITKView : MonoBehaviour, IClanPopupUITKViewCompositionHost
{
    /// <summary>
    /// Drives the "end3" class in FactionBlock: with 3 it goes on tile indices 2, 5, 8 and so on.
    /// </summary>
    const int ClanTilesPerRow = 3;
    /// <summary>
    /// Duration in milliseconds handed to Ring.FillIn once a clan page has been fully built.
    /// </summary>
    const int RingFillMs = 700;
    
    /// <summary>
    /// Header controls: BuildSite sets siteBack and sitePrev, and SetSiteHead shows or hides them
    /// together with nextBtn.
    /// </summary>
    private Label siteBack, sitePrev;
    /// <summary>
    /// Once set by UseSiteNavRow, this stays true for the component's life: clan pages then carry
    /// SiteNavRow in the body, and the header arrows stay hidden.
    /// </summary>
    private bool siteNavRow;
    /// <summary>
    /// Explicit interface member forwarding to the private method, so the composition can switch
    /// modes without a public API.
    /// </summary>
    void IClanPopupUITKViewCompositionHost.UseSiteNavRow() { UseSiteNavRow(); }
    private void UseSiteNavRow()
    {
        siteNavRow = true;
        // Uses `sheet`, which only AddSheet assigns, so this must run after AddSheet or it throws.
        sheet.AddToClassList("clp--phone");
    }

    /// A back-to-factions bar above, and a three-slot row below.
    /// The previous clan sits on the left and the next one on the right; each is a button
    /// with its name beside its logo. The current clan sits in its own frame in the middle.
    /// A missing neighbour leaves its slot switched off.
    VisualElement SiteNavRow(Clan clan, string facName)
    {
        var nav = E("clp-nav");
        var back = L("clp-nav-back", "← " + T._("List of clans") + " · " + facName);
        OnClick(back, presenter.ShowFactions);
        nav.Add(back);
        var row = E("clp-nav-row");
        // A null PrevClan or NextClan yields a switched-off slot, which keeps the three-slot
        // layout intact.
        row.Add(NavClan(presenter.PrevClan, true));
        var cur = E("clp-nav-cur ur-skin");
        NewUI.UrSkin.Attach(cur);
        var curLogo = E("clp-nav-logo");
        // The low-resolution sprite is used here; with no sprite the logo box simply stays empty.
        var curLow = ClansMng.Instance.GetClanSpriteLow(clan, false);
        if (curLow != null) curLogo.style.backgroundImage = new StyleBackground(curLow);
        cur.Add(curLogo);
        cur.Add(L("clp-nav-n", clan.Name));
        row.Add(cur);
        row.Add(NavClan(presenter.NextClan, false));
        nav.Add(row);
        return nav;
    }
    VisualElement NavClan(Clan c, bool prev)
    {
        // Produces classes like "clp-nav-btn btn prev", so stylesheets can tell the two sides
        // apart.
        var el = E("clp-nav-btn btn" + (prev ? " prev" : " next"));
        if (c == null)
        {
            // The switched-off slot gets no children and no click handler.
            el.AddToClassList("off");
            return el;
        }
        var logo = E("clp-nav-logo");
        var s = ClansMng.Instance.GetClanSpriteLow(c, false);
        if (s != null) logo.style.backgroundImage = new StyleBackground(s);
        var name = L("clp-nav-n", c.Name);
        // Children are mirrored so the chevron sits on the outer edge: ‹ logo name on the left,
        // name logo › on the right.
        if (prev)
        {
            el.Add(L("clp-nav-ch", "‹"));
            el.Add(logo);
            el.Add(name);
        }
        else
        {
            el.Add(name);
            el.Add(logo);
            el.Add(L("clp-nav-ch", "›"));
        }
        // The cast gives the conditional operator a type, since two bare method groups have none;
        // the other branch then converts to Action.
        OnClick(el, prev ? (Action)presenter.Prev : presenter.Next);
        return el;
    }
    
    void BuildSite(VisualElement head, Label prev)
    {
        // Inserting at index 0 puts the back button before the prev arrow that AddSheet placed
        // first.
        sheet.AddToClassList("clp-site");
        sitePrev = prev;
        siteBack = Btn("btn sm clp-back", "‹  " + T._("All factions"), presenter.ShowFactions);
        head.Insert(0, siteBack);
    }

    void SetSiteHead(string title, bool clanPage)
    {
        // Looks up the heading label that AddSheet created with the "clan-title" class; the null
        // check tolerates its absence.
        var heading = sheet.Q<Label>(null, "clan-title");
        if (heading != null) heading.text = title;
        // Header chrome appears only on a clan page without the nav row. For example,
        // clanPage=true with siteNavRow=false shows all three, and the factions page always hides
        // them.
        bool chrome = clanPage && !siteNavRow;
        siteBack.style.display = chrome ? DisplayStyle.Flex : DisplayStyle.None;
        sitePrev.style.display = chrome ? DisplayStyle.Flex : DisplayStyle.None;
        nextBtn.style.display = chrome ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void RenderFactions()
    {
        SetSiteHead(T._("Clans"), false);
        // Every render discards the previous page's elements and builds from scratch; no elements
        // are reused between pages.
        body.Clear();
        foreach (var group in presenter.FactionGroups())
            body.Add(FactionBlock(group.Faction, group.Members, group.Rift));
        // Resets the scroll so a new page starts at the top instead of keeping the old offset.
        scroll.scrollOffset = Vector2.zero;
    }

    VisualElement FactionBlock(RiftConfig.FACTION fac, List<Clan> members, RiftFaction rf)
    {
        var facName = RiftConfig.GetFactionName(fac);
        var col = RiftConfig.GetFactionColor(fac);
        var block = E("clp-fac ur-skin");
        NewUI.UrSkin.Attach(block);
        var banner = E("clp-fac-banner");
        // The sprite is loaded by path from Resources/Factions/<name>/Background. If it is
        // missing, the banner has no image and keeps only the fade.
        var bg = Resources.Load<Sprite>("Factions/" + facName + "/Background");
        if (bg != null) banner.style.backgroundImage = new StyleBackground(bg);
        banner.Add(E("clp-fac-fade"));
        var logoBox = E("clp-fac-logo");
        var logo = Resources.Load<Sprite>("Factions/" + facName + "/Logo");
        if (logo != null) logoBox.style.backgroundImage = new StyleBackground(logo);
        else logoBox.Add(L("clp-fac-name komik", facName));
        banner.Add(logoBox);
        // The lore blurb first, the bonus pills under it.
        var txt = E("clp-fac-txt");
        // A null RiftFaction leaves the text box empty: no lore and no pills.
        if (rf != null && !string.IsNullOrEmpty(rf.Description))
            txt.Add(L("clp-fac-lore", "“ " + rf.Description + " ”"));
        if (rf != null && rf.Bonuses != null && rf.Bonuses.Count > 0)
        {
            var pills = E("clp-fac-pills");
            foreach (var b in rf.Bonuses)
                pills.Add(FactionBonusPill(facName, b, col));
            txt.Add(pills);
        }
        banner.Add(txt);
        block.Add(banner);
        var rule = E("clp-fac-rule");
        rule.style.backgroundColor = col;
        block.Add(rule);
        var grid = E("clp-grid");
        for (int i = 0; i < members.Count; i++)
        {
            var tile = ClanTile(members[i]);
            // For 7 members, indices 2 and 5 get "end3", and the lone tile at index 6 does not.
            if (i % ClanTilesPerRow == ClanTilesPerRow - 1) tile.AddToClassList("end3");
            grid.Add(tile);
        }
        block.Add(grid);
        return block;
    }
    
    /// The pill over a faction banner: bordered in the faction color, it gives how many
    /// clans of this faction in hand it takes and the bonus they bring.
    static VisualElement FactionBonusPill(string faction, RiftFactionBonus b, Color col)
    {
        // Concatenates the sign symbol, the intensity, a separator and the affect text, plus the
        // positions text unless the positions value is NONE.
        string txt = RiftConfig.GetBonusPlusMinusSymbol(b.Bonus.Affects)
                     + b.Bonus.Intensity.ToString()
                     + RiftConfig.GetBonusSeparator(b.Bonus.Affects)
                     + T._(RiftConfig.GetBonusAffectDescription(b.Bonus.Affects))
                     + (b.Bonus.AffectsPositions == RiftConfig.BONUS_AFFECTS_POSITIONS.NONE
                         ? "" : " " + T._(RiftConfig.GetBonusAffectsPositionsDescription(b.Bonus.AffectsPositions)));
        // Rich text is enabled so the <b> span renders bold. It holds "<Count>+ <FACTION>", with
        // the name upper-cased using invariant casing.
        var pill = new Label("<b>" + b.Count + "+ " + faction.ToUpperInvariant() + "</b> " + T._("in hand") + ": " + txt)
        {
            enableRichText = true
        };
        pill.AddToClassList("clp-fac-pill");
        // The chained assignment gives all four borders the same faction colour.
        pill.style.borderLeftColor = pill.style.borderRightColor = pill.style.borderBottomColor = pill.style.borderTopColor = col;
        return pill;
    }

    VisualElement ClanTile(Clan c)
    {
        var p = presenter.Progress(c);
        var tile = E("clp-tile ur-skin");
        NewUI.UrSkin.Attach(tile);
        // The "Complete" badge depends only on the presenter's verdict on these figures.
        if (ClanPopupPresenter.Complete(p))
            tile.Add(L("clp-done komik", T._("Complete")));
        var logo = E("clp-tile-logo");
        // Tiles use the full sprite, while the nav row and match tiles use the low-resolution one.
        var s = ClansMng.Instance.GetClanSprite(c, false);
        if (s != null) logo.style.backgroundImage = new StyleBackground(s);
        tile.Add(logo);
        var body = E("clp-tile-b");
        var nr = E("clp-tile-nr");
        nr.Add(L("clp-tile-name komik", c.Name));
        nr.Add(DifficultyTag(c));
        body.Add(nr);
        // The bonus line appears only when the clan has a bonus with a non-empty description.
        if (c.Bonus != null && !string.IsNullOrEmpty(c.Bonus.Description))
        {
            var bonus = E("clp-tile-bonus");
            bonus.Add(L("fas clp-link", "\uF0C1"));
            bonus.Add(L("clp-tile-bonus-t", c.Bonus.Description));
            body.Add(bonus);
        }
        // Two bar gauges (characters, alt states), each with an owned/total fill, then
        // the collector, rampage and immortal counts at the foot.
        body.Add(GaugeRow("chars", p.Chars, p.CharsTotal));
        body.Add(GaugeRow("prisma", p.Prisma, p.PrismaTotal));
        var foot = E("clp-tile-foot");
        foot.Add(CountBadge("cr", "CR", p.Cr, p.CrTotal));
        foot.Add(CountBadge("rp", "R", p.Rp, p.RpTotal));
        // Passing -1 as the total makes CountBadge omit the "/ total" part.
        foot.Add(CountBadge("im", "IL", p.Im, -1));
        body.Add(foot);
        tile.Add(body);
        MakeNavigable(tile);
        // The lambda captures the parameter `c`, so each tile opens its own clan.
        OnClick(tile, () => presenter.OpenClan(c));
        return tile;
    }

    /// One gauge of the tile: an icon, a bar filled to owned/total and the figures next to it.
    static VisualElement GaugeRow(string kind, int owned, int total)
    {
        // A total of zero is never "full". Five of five and six of five both are.
        bool full = total > 0 && owned >= total;
        var row = E("clp-g " + kind + (full ? " full" : ""));
        // Characters have the card-count icon; the other gauge has the letter P.
        row.Add(kind == "chars" ? CardCountIcon("clp-g-ic img") : L("clp-g-ic komik", "P"));
        var bar = E("clp-g-bar");
        var fill = E("clp-g-fill");
        // Fill width as a percentage: 3 of 12 gives 25%. Clamp01 caps 6 of 5 at 100%, and a zero
        // total gives 0% without dividing.
        fill.style.width = Length.Percent(total > 0 ? Mathf.Clamp01(owned / (float)total) * 100f : 0f);
        bar.Add(fill);
        row.Add(bar);
        var v = E("clp-g-v");
        v.Add(L("clp-g-n komik", owned.ToString()));
        // The total is printed even when it is 0, giving "/ 0".
        v.Add(L("clp-g-t", "/ " + total));
        row.Add(v);
        return row;
    }

    /// The card-count icon.
    static VisualElement CardCountIcon(string classes)
    {
        var icon = E(classes);
        // Loaded on every call. A missing sprite leaves a bare element with the given classes.
        var sprite = Resources.Load<Sprite>("UITK/CardCountIcon");
        if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
        return icon;
    }
    
    static VisualElement CountBadge(string kind, string letters, int owned, int total)
    {
        // Renders as "CR 1 / 5", or as "IL 2" when there is no total.
        var el = E("clp-cnt " + kind);
        el.Add(L("clp-coin komik", letters));
        el.Add(L("clp-cnt-n komik", owned.ToString()));
        // Only a negative total suppresses the "/ total" part; zero still prints "/ 0".
        if (total >= 0) el.Add(L("clp-cnt-t", "/ " + total));
        return el;
    }
    
    void RenderSiteClan(Clan clan)
    {
        SetSiteHead(clan.Name, true);
        body.Clear();
        var p = presenter.Progress(clan);
        // The faction id is cast straight to the enum, with no range check here.
        var fac = (RiftConfig.FACTION)clan.FactionID;
        var facName = RiftConfig.GetFactionName(fac);
        // In phone mode the nav row replaces the header arrows as the first block of the body.
        if (siteNavRow)
            body.Add(SiteNavRow(clan, facName));
        // Banner: the clan background with a fade, the logo, the name, the pills
        // (faction + difficulty) and the roster summary.
        var hero = E("clp-hero");
        var bg = ClansMng.Instance.GetClanBackground(clan);
        if (bg != null) hero.style.backgroundImage = new StyleBackground(bg);
        hero.Add(E("clp-hero-fade"));
        var top = E("clp-hero-top");
        var logo = E("clp-hero-logo");
        var s = ClansMng.Instance.GetClanSprite(clan, false);
        if (s != null) logo.style.backgroundImage = new StyleBackground(s);
        top.Add(logo);
        var id = E("clp-hero-id");
        id.Add(L("clp-hero-name komik", clan.Name));
        var pills = E("clp-pills");
        var facPill = E("clp-pill fac");
        var facDot = E("clp-dot");
        facDot.style.backgroundColor = RiftConfig.GetFactionColor(fac);
        facPill.Add(facDot);
        facPill.Add(L("clp-pill-t", facName));
        OnClick(facPill, presenter.ShowFactions);
        pills.Add(facPill);
        pills.Add(DifficultyMeter(clan));
        id.Add(pills);
        // When Since is 0 (no dated card), the ", since" clause is left out.
        var sub = T._("{0} characters", p.CharsTotal);
        if (p.Since > 0) sub += ", " + T._("since {0}", p.Since);
        id.Add(L("clp-hero-sub", sub));
        top.Add(id);
        hero.Add(top);
        // The clan bonus and the night bonus go in the banner, under the same fade.
        if (clan.Bonus != null)
            hero.Add(BonusBox(T._("Clan bonus"), clan.Bonus));
        if (clan.NightBonus != null)
            hero.Add(BonusBox(T._("Night bonus"), clan.NightBonus));
        // The collection row: the tile's figures as rings + numbers; the rampage ring
        // only when the clan has rampage cards.
        var rings = E("clp-rings");
        // Rings are collected here and animated only after the whole page is in `body`.
        var pending = new List<Ring>();
        rings.Add(RingStat("chars", null, p.Chars, p.CharsTotal, T._("Characters"), pending));
        rings.Add(RingStat("prisma", "P", p.Prisma, p.PrismaTotal, RarityConfig.GetSkinName("p") + " + " + RarityConfig.GetSkinName("s"), pending));
        rings.Add(RingStat("cr", "CR", p.Cr, p.CrTotal, T._("Collector"), pending));
        // Rampage is the only ring that can be omitted; the others appear even with zero totals.
        if (p.RpTotal > 0) rings.Add(RingStat("rp", "R", p.Rp, p.RpTotal, "Rampage", pending));
        // Immortal has no total, so its ring is either full (any owned) or empty.
        rings.Add(RingStat("im", "IL", p.Im, -1, "Immortal", pending));
        hero.Add(rings);
        body.Add(hero);

        // Two columns: the main one and a side column.
        var cols = E("clp-cols");
        var main = E("clp-col-main");
        // Without a strategy, the strategy card and all three match rows are omitted.
        if (clan.Strategy != null)
        {
            // Strategy card: the difficulty row sits above the description, and the
            // three "very good / very bad / best paired with" rows go under it as
            // their own panels.
            var strat = E("clp-strat ur-skin");
            NewUI.UrSkin.Attach(strat);
            var diff = E("clp-strat-d");
            diff.Add(L("clp-strat-k bd-text", T._("Game difficulty :")));
            // The "d<level>" class ties the value's styling to the difficulty level.
            diff.Add(L("clp-strat-v d" + DifficultyLevel(clan), DifficultyName(clan)));
            strat.Add(diff);
            if (!string.IsNullOrEmpty(clan.Strategy.StrategyDescription))
                strat.Add(L("clp-strat-t bd-text", clan.Strategy.StrategyDescription));
            main.Add(strat);
            main.Add(MatchRow("good", "\uF164", T._("Very good against :"), clan.Strategy.GoodAgainst));
            main.Add(MatchRow("bad", "\uF165", T._("Very bad against :"), clan.Strategy.BadAgainst));
            main.Add(MatchRow("with", "\uF2B5", T._("Best clan pairings :"), clan.Strategy.BestPlayedWith));
        }
        if (!string.IsNullOrEmpty(clan.Biography))
        {
            main.Add(L("clp-h komik", T._("History")));
            var paper = E("clp-paper ur-skin");
            NewUI.UrSkin.Attach(paper);
            paper.Add(L("clp-paper-tag komik", clan.Name));
            paper.Add(L("clp-paper-t bd-text", clan.Biography));
            main.Add(paper);
        }
        cols.Add(main);

        var side = E("clp-col-side");
        var meta = E("clp-side ur-skin");
        NewUI.UrSkin.Attach(meta);
        meta.Add(L("clp-side-k", facName.ToUpperInvariant()));
        // Same resource path as the directory's banner logo. The side column shows the faction
        // name either way and adds the logo only if found.
        var facLogo = Resources.Load<Sprite>("Factions/" + facName + "/Logo");
        if (facLogo != null)
        {
            var logoEl = E("clp-side-logo");
            logoEl.style.backgroundImage = new StyleBackground(facLogo);
            meta.Add(logoEl);
        }
        // The whole faction box in the side column leads back to the directory.
        OnClick(meta, presenter.ShowFactions);
        side.Add(meta);
        side.Add(SideFigure(T._("Members"), p.CharsTotal.ToString()));
        if (p.Since > 0)
            side.Add(SideFigure(T._("First character"), p.Since.ToString()));
        cols.Add(side);
        body.Add(cols);
        scroll.scrollOffset = Vector2.zero;
        // Runs after the scroll reset. Each FillIn restarts from 0, so rings that are never filled
        // in would draw at their full value right away.
        foreach (var r in pending) r.FillIn(RingFillMs);
    }

    /// A clan bonus or night bonus in the banner: a link icon, a kicker, the name and
    /// the long description.
    static VisualElement BonusBox(string kicker, Ability bonus)
    {
        var el = E("clp-bonus ur-skin");
        NewUI.UrSkin.Attach(el);
        el.Add(L("fas clp-bonus-ic", "\uF0C1"));
        var body = E("clp-bonus-b");
        body.Add(L("clp-bonus-k", kicker.ToUpperInvariant()));
        // Each text part is optional, so a bonus with neither description shows only the icon and
        // the kicker.
        if (!string.IsNullOrEmpty(bonus.Description))
            body.Add(L("clp-bonus-t komik", bonus.Description));
        if (!string.IsNullOrEmpty(bonus.LongDescription))
            body.Add(TextOrRich("clp-bonus-x", bonus.LongDescription, 14));
        el.Add(body);
        return el;
    }
    
    /// One of the clan's collection rings: a ring in a kind's colour that fills to its
    /// owned/total, then the figure (without a total when the kind has none) and the label.
    static VisualElement RingStat(string kind, string glyph, int owned, int total, string label, List<Ring> rings)
    {
        bool full = total > 0 && owned >= total;
        var el = E("clp-rs " + kind + (full ? " full" : ""));
        // Ring value is owned/total when total is positive: 3 of 4 gives 0.75. Otherwise it is 1
        // if anything is owned, else 0. Immortal with 2 owned (total -1) therefore draws a full
        // ring.
        var ring = new Ring(total > 0 ? owned / (float)total : (owned > 0 ? 1f : 0f));
        ring.AddToClassList(kind);
        // A null glyph means the characters ring, which gets the card-count icon instead of
        // letters.
        ring.Add(glyph == null ? CardCountIcon("clp-coin img") : L("clp-coin komik", glyph));
        // Registers the ring in the caller's list so it can be animated later.
        rings.Add(ring);
        el.Add(ring);
        var nr = E("clp-rs-b");
        var v = E("clp-rs-v");
        v.Add(L("clp-rs-n komik", owned.ToString()));
        // Same rule as CountBadge: a negative total hides the "/ total" part.
        if (total >= 0) v.Add(L("clp-rs-t", "/ " + total));
        nr.Add(v);
        nr.Add(L("clp-rs-l", label.ToUpperInvariant()));
        el.Add(nr);
        return el;
    }

    /// One matchup row, with an icon and a label. Under it sits a small tile for each listed
    /// clan the directory knows, and the tile opens that clan's page. Unknown clans are skipped.
    VisualElement MatchRow(string kind, string glyph, string label, IEnumerable<int> clanIds)
    {
        var row = E("clp-match " + kind);
        var head = E("clp-match-h");
        head.Add(L("fas clp-match-ic", glyph));
        head.Add(L("clp-match-l", label));
        row.Add(head);
        var tiles = E("clp-match-tiles");
        // With no id list, the header still shows above an empty tile container.
        if (clanIds != null)
        {
            foreach (var id in clanIds)
            {
                // Ids the directory cannot resolve return null and are skipped, so the row can
                // show fewer tiles than listed ids.
                var other = ClansMng.Instance.GetClan(id);
                if (other == null) continue;
                var tile = E("clp-mt ur-skin " + kind);
                NewUI.UrSkin.Attach(tile);
                var logo = E("clp-mt-logo");
                var s = ClansMng.Instance.GetClanSpriteLow(other, false);
                if (s != null) logo.style.backgroundImage = new StyleBackground(s);
                tile.Add(logo);
                tile.Add(L("clp-mt-n", other.Name));
                MakeNavigable(tile);
                // `other` is declared inside the loop, so each closure captures its own clan.
                OnClick(tile, () => presenter.OpenClan(other));
                tiles.Add(tile);
            }
        }
        row.Add(tiles);
        return row;
    }

    static VisualElement SideFigure(string kicker, string value)
    {
        var el = E("clp-side ur-skin");
        NewUI.UrSkin.Attach(el);
        el.Add(L("clp-side-k", kicker.ToUpperInvariant()));
        el.Add(L("clp-side-v komik", value));
        return el;
    }
    
    static int DifficultyLevel(Clan c)
    {
        // A clan without a strategy passes null to the presenter's level mapping.
        return ClanPopupPresenter.DifficultyLevel(c.Strategy != null ? c.Strategy.Difficulty : null);
    }

    static string DifficultyName(Clan c)
    {
        string key = ClanPopupPresenter.DifficultyKey(DifficultyLevel(c));
        // An empty key yields empty text with no lookup. At level 0 that text is hidden anyway.
        return key.Length > 0 ? T._(key) : "";
    }

    /// The corner tag with the name of the difficulty; level zero isn't shown.
    static VisualElement DifficultyTag(Clan c)
    {
        int lvl = DifficultyLevel(c);
        var el = L("clp-diff d" + lvl, DifficultyName(c).ToUpperInvariant());
        // The tag is still created at level 0, only hidden, so the tile's child layout stays the
        // same.
        if (lvl == 0) el.style.display = DisplayStyle.None;
        return el;
    }

    /// The banner's difficulty pill: three boxes, the first ones lit up to the level,
    /// and the level text; level zero isn't shown.
    static VisualElement DifficultyMeter(Clan c)
    {
        int lvl = DifficultyLevel(c);
        var pill = E("clp-pill diff d" + lvl);
        // Three segments, each lit when its index is at most the level. Level 2 gives on, on, off,
        // and any level of 3 or more lights all three.
        for (int i = 1; i <= 3; i++)
            pill.Add(E("clp-seg" + (i <= lvl ? " on" : "")));
        pill.Add(L("clp-pill-t", DifficultyName(c)));
        if (lvl == 0) pill.style.display = DisplayStyle.None;
        return pill;
    }
    
    /// One ring gauge, drawn with the Painter2D.
    sealed class Ring : VisualElement
    {
        /// <summary>
        /// Colours and stroke width come from USS custom properties. Until they resolve, the
        /// defaults apply: clear track, white fill, width 7.
        /// </summary>
        static readonly CustomStyleProperty<Color> PTrack = new CustomStyleProperty<Color>("--ring-track");
        static readonly CustomStyleProperty<Color> PFill = new CustomStyleProperty<Color>("--ring-fill");
        static readonly CustomStyleProperty<float> PWidth = new CustomStyleProperty<float>("--ring-width");
        /// <summary>
        /// `target` is fixed at construction and clamped to 0..1. `shown` is the fraction currently
        /// drawn, and only FillIn's animation changes it afterwards.
        /// </summary>
        readonly float target;
        float shown;
        Color track = Color.clear, fill = Color.white;
        float width = 7f;
        
        public Ring(float value)
        {
            target = Mathf.Clamp01(value);
            shown = target;
            AddToClassList("clp-ring");
            generateVisualContent += Draw;
            // Fires when USS resolves the custom properties. A repaint is needed because Draw
            // reads these fields.
            RegisterCallback<CustomStyleResolvedEvent>(e =>
            {
                if (e.customStyle.TryGetValue(PTrack, out var c)) track = c;
                if (e.customStyle.TryGetValue(PFill, out c)) fill = c;
                if (e.customStyle.TryGetValue(PWidth, out var w)) width = w;
                MarkDirtyRepaint();
            });
        }
        
        public void FillIn(int ms)
        {
            // Drops to empty and repaints first, so the animation visibly starts from zero.
            shown = 0f;
            MarkDirtyRepaint();
            // Animates shown from 0 to target over `ms` with an OutCubic ease, repainting at every
            // step.
            experimental.animation.Start(0f, target, ms, (e, v) => { shown = v; MarkDirtyRepaint(); })
                .Ease(UnityUITK.Experimental.Easing.OutCubic);
        }
        
        void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            // Skips drawing until layout has given the element a usable size.
            if (r.width < 2) return;
            var center = r.center;
            // Subtracts half the stroke so the stroke stays inside the content box. A 60×60 box
            // with width 7 gives radius 26.5.
            float radius = Mathf.Min(r.width, r.height) * 0.5f - width * 0.5f;
            var p = ctx.painter2D;
            p.lineWidth = width;
            p.lineCap = LineCap.Round;
            p.strokeColor = track;
            p.BeginPath();
            // The full track circle is drawn first, beneath the fill arc.
            p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
            // Near-zero values draw only the track, with no fill arc.
            if (shown <= 0.001f) return;
            p.strokeColor = fill;
            p.BeginPath();
            // The arc starts at -90 degrees and sweeps 360×shown degrees. With shown 0.25 it runs
            // from -90 to 0, a quarter of the ring.
            p.Arc(center, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * shown));
            p.Stroke();
        }
    }
    
    void IClanPopupUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void IClanPopupUITKViewCompositionHost.AddSheet() { AddSheet(); }
    
    /// <summary>
    /// The platform picks which composition mounts the view, with this component as its host.
    /// </summary>
    IClanPopupUITKViewComposition CreateComposition(UiPlatform p) { return UiCompositions.Create<IClanPopupUITKViewCompositionHost, IClanPopupUITKViewComposition>(p, this); }
    public ClanPopupPresenter Presenter { get { return presenter; } }
    /// <summary>
    /// Static handle set in Awake; a later instance's Awake overwrites it.
    /// </summary>
    public static ClanPopupUITKView Instance;
    
    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;
    
    private VisualElement root, scrim, sheet, body;
    private Label nextBtn;
    private ScrollView scroll;
    private bool built;
    private ClanPopupPresenter presenter;
    private IClanPopupUITKViewComposition composition;
    
    void Awake()
    {
        Instance = this;
        presenter = new ClanPopupPresenter(new ClanPopupData());
        // Handlers are wired before the composition is created, but they stay inert until Build
        // sets `built`.
        presenter.Changed += OnPresenterChanged;
        presenter.Opened += Open;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }
    
    void OnDestroy()
    {
        if (presenter != null) presenter.Dispose();
    }
    
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }
    
    void Build()
    {
        document.sortingOrder = 140f;
        root = document.rootVisualElement;
        // `built` is set only after Mount returns, so presenter events arriving during mounting
        // are ignored.
        composition.Mount();
        built = true;
    }
    
    void MountRoot()
    {
        // Clears whatever the root already holds. The theme sheet is added only if not present, so
        // remounting does not duplicate it.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        root.RegisterCallback<GeometryChangedEvent>(e =>
            root.EnableInClassList("clp-root--narrow", e.newRect.width < 992f));
        // While closed, the root lets pointer input pass through. Open and FinishClose switch it
        // between Position and Ignore.
        root.pickingMode = PickingMode.Ignore;
        // Scrim
        scrim = E("scrim");
        // Clicking the dimmed backdrop closes the popup through the same path as the close button.
        OnClick(scrim, Hide);
        root.Add(scrim);
    }

    void AddSheet()
    {
        sheet = E("sheet gp-sheet msg-sheet");
        sheet.Add(E("grab"));
        var head = E("sh-head");
        // The prev arrow is passed to BuildSite, which stores it so SetSiteHead can hide it.
        var prev = Btn("sh-close clp-head-arrow", "‹", presenter.Prev);
        head.Add(prev);
        var titleBox = E(null);
        titleBox.style.flexGrow = 1f;
        titleBox.style.flexShrink = 1f;
        // A zero minimum width lets the title box shrink below its text width, so a long title
        // cannot push the arrows and close button off the header.
        titleBox.style.minWidth = 0f;
        titleBox.style.alignItems = Align.Center;
        titleBox.Add(L("h3 clan-title", ""));
        head.Add(titleBox);
        nextBtn = Btn("sh-close clp-head-arrow", "›", presenter.Next);
        head.Add(nextBtn);
        head.Add(CloseBtn(Hide));
        // Must follow the creation of `head`'s children: BuildSite inserts its back button at
        // index 0, ahead of the prev arrow.
        BuildSite(head, prev);
        sheet.Add(head);
        scroll = SheetScroll(null);
        scroll.style.flexGrow = 1f;
        // A zero minimum height lets the flex-grown scroll view shrink inside the sheet rather
        // than overflow it.
        scroll.style.minHeight = 0;
        body = E(null);
        scroll.Add(body);
        sheet.Add(scroll);
        EnableSheetSwipe(scroll, sheet, Hide);
        root.Add(sheet);
    }

    public void ShowClan(Clan c)
    {
        // Ignored before the view is built or when given null. Rendering happens later through the
        // presenter's Changed event.
        if (!built || c == null) return;
        presenter.ShowClan(c);
        NewUI.UINavMng.FocusInitial(nextBtn);
    }
    
    /// The clans directory.
    public void ShowFactionsPage()
    {
        if (!built) return;
        presenter.ShowFactionsPage();
    }
    
    public void Hide()
    {
        if (!built) return;
        // FinishClose is handed over as the close completion and resets the classes and picking
        // mode that Open set.
        CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void OnPresenterChanged(ClanPopupChange c)
    {
        // ClanPopupChange is tested as a bit flag; changes without the Page bit do not re-render
        // here.
        if (!built || (c & ClanPopupChange.Page) == 0) return;
        // A page value other than Clan or Factions leaves the body unchanged.
        if (presenter.Page == ClanPage.Clan) RenderSiteClan(presenter.Current);
        else if (presenter.Page == ClanPage.Factions) RenderFactions();
    }

    /// <summary>
    /// Opening only makes the sheet visible and interactive; the page content comes from
    /// OnPresenterChanged.
    /// </summary>
    void Open()
    {
        if (!built) return;
        // Called before the "on" classes are re-added, ahead of the sheet coming back in.
        CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        SheetIn(sheet);
        scroll.scrollOffset = Vector2.zero;
    }
    
    void FinishClose()
    {
        // Reverses Open's classes and picking mode, so a closed popup no longer blocks input.
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    /// The presenter's view of the game data.
    sealed class ClanPopupData : IClanPopupData
    {
        public IEnumerable<Clan> Clans { get { return ClansMng.Instance.Clans; } }
        /// <summary>
        /// Availability is just the manager's existence; Factions returns null when it is absent.
        /// </summary>
        public bool RiftAvailable { get { return RiftMng.Instance != null; } }
        public List<RiftFaction> Factions { get { return RiftMng.Instance == null ? null : RiftMng.Instance.Factions; } }
        /// <summary>
        /// Calls the manager unguarded, so it needs RiftAvailable to be true.
        /// </summary>
        public void LoadRiftInfos(Action done) { RiftMng.Instance.LoadInfos(done); }
        public void ScreenView(string id) { Telemetry.ScreenView("clan_popup", id); }

        /// Per-clan collection figures from CardsDB:
        /// - characters with at least one owned;
        /// - collector by rarity, and the other cards' p/s alt states;
        /// - rampage owned;
        /// - immortal across the board;
        /// - the year of the oldest character.
        public ClanProgress Progress(Clan c)
        {
            // A default ClanProgress holds all zeros, which is also what a missing CardsDB
            // returns. int.MaxValue serves as the sentinel for no year seen yet.
            var p = default(ClanProgress);
            int since = int.MaxValue;
            var db = CardsDB.Instance;
            if (db == null || db.CollectionCards == null) return p;
            foreach (var kv in db.CollectionCards)
            {
                var card = kv.Value;
                // Scans the whole collection on each call and keeps only this clan's cards.
                if (card.ClanID != c.ID) continue;
                var data = card.CollectionData;
                bool owned = data != null && data.TotalOwned > 0;
                // Every card of the clan counts toward CharsTotal; owning requires data with
                // TotalOwned above zero.
                p.CharsTotal++;
                if (owned) p.Chars++;
                // Collector cards feed Cr; every other card feeds the Prisma gauge, which counts
                // an owned "p" or "s" state whatever the base ownership.
                if (card.Rarity == RarityConfig.RARITIES.COLLECTOR)
                {
                    p.CrTotal++;
                    if (owned) p.Cr++;
                }
                else
                {
                    p.PrismaTotal++;
                    if (data != null && (data.GetOwnedForState("p") > 0
                        || data.GetOwnedForState("s") > 0))
                        p.Prisma++;
                }
                // Only cards flagged HasRampage add to the rampage total, so RpTotal 0 later hides
                // the rampage ring.
                if (card.HasRampage)
                {
                    p.RpTotal++;
                    if (data != null && data.GetOwnedForState("rp") > 0) p.Rp++;
                }
                // Immortal is counted across all of the clan's cards and has no total.
                if (data != null && data.GetOwnedForState("i") > 0) p.Im++;
                DateTime release;
                // Keeps the earliest release year: cards from 2016 and 2014 give 2014. Undated
                // cards are skipped.
                if (card.TryGetReleaseDay(out release) && release.Year < since) since = release.Year;
            }
            // If no card had a release day, Since becomes 0, which hides the "since" texts and the
            // side figure.
            p.Since = since == int.MaxValue ? 0 : since;
            return p;
        }
    }
}
