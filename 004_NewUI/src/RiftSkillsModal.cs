using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>One node per skill, drawn like the other tech-tree screens: tiles on an invisible
/// grid, rig lines in the painter. Identities become tabs, depth becomes column, and a parent
/// links to the identity branch it continues.</summary>
public static class RiftSkillsModal
{
    // --- layout geometry (viewport px) ---
    private const float SK_COL = 132f;   // tile width
    private const float SK_STEP = 156f;  // column pitch, one per tree level
    private const float SK_LANE = 118f;  // lane pitch, branch position
    private const float SK_NODE = 62f;   // disc diameter
    private const float SK_NODE_H = 108f; // disc + name tag
    private const float SK_PAD = 14f;    // canvas inset
    private const float SK_ROOT_GAP = 0.1f; // stacked roots: reads as if one root branched

    private static RiftSkillTree tree;
    private static System.Action onUnlocked;

    private static VisualElement skContent, skTabs, skCanvas, skDetail, skPtsPill;
    private static ScrollView skScroll;
    private static Label skPts;
    private static int skTab = -1, skSelected = -1;
    private static float skOffsetY; // vertical centering shifts everything down; node positions go through this
    private static readonly Dictionary<RiftSkillTree.Node, Vector2> skPos = new Dictionary<RiftSkillTree.Node, Vector2>();
    private static readonly List<(RiftSkillTree.Node, RiftSkillTree.Node)> skLinks = new List<(RiftSkillTree.Node, RiftSkillTree.Node)>();

    /// Points pill in the modal's header. Null until the content is built.
    public static VisualElement PointsPill => skPtsPill;

    /// <summary>
    /// This is false while an inline host is set, even if the site modal is open. That keeps the
    /// modal and inline routes apart in RefreshIfOpen.
    /// </summary>
    public static bool IsOpen => NewUI.SiteModal.IsOpen && skContent != null && skContent.panel != null && inlineHost == null;

    /// The tree is mounted inline in a host element.
    private static bool InlineActive => inlineHost != null && skContent != null && skContent.panel != null;

    /// True whenever the tree's skillset is on screen, inline or in the modal. All refresh paths
    /// ask this; both render off `tree`, the inline host just owns the element instead of the modal.
    private static bool Active => IsOpen || InlineActive;

    /// Host of the inline tree; null when the tree is shown in the modal or hidden.
    private static VisualElement inlineHost;

    /// Put the skill tree inline inside the given host. Unlocks run through RiftMng exactly as the
    /// modal does; onUnlocked is called afterwards.
    public static void ShowInline(RiftSkillTree skillTree, VisualElement host, System.Action unlocked = null, bool detailInBubble = false)
    {
        if (skillTree == null || host == null) return;
        // Switching to another skill tree drops the cached content so BuildContent runs again.
        // skTab and the layout flags are kept, so the tab index from the previous tree carries
        // over.
        if (tree != skillTree) skContent = null; // new scene, new skillset. Rebuild instead of stale refs
        tree = skillTree;
        onUnlocked = unlocked;
        inlineHost = host;
        if (skContent == null) BuildContent();
        // Only picked on first use. Later openings keep whichever tab the player last chose.
        if (skTab < 0) skTab = FirstTabWithAvailable();
        skSelected = -1;
        skBubbleOnly = detailInBubble;
        ApplyCompact(); // detail panel into or out of the bubble before anything measures the tabs

        skContent.AddToClassList("skm--inline");
        host.Clear();
        host.Add(skContent);
        Render();
    }

    /// Drop the inline tree if present.
    public static void HideInline()
    {
        // This only detaches the element. skContent is kept, so a later Show or ShowInline reuses
        // it without rebuilding.
        if (inlineHost != null && skContent != null) skContent.RemoveFromHierarchy();
        inlineHost = null;
    }

    /// Show the full skill tree in the modal.
    public static void Show(RiftSkillTree skillTree, System.Action unlocked = null)
    {
        if (skillTree == null) return;
        HideInline();
        if (tree != skillTree) skContent = null; // new scene, new skillset. Rebuild instead of stale refs

        tree = skillTree;
        onUnlocked = unlocked;
        if (skContent == null) BuildContent();
        skContent.RemoveFromClassList("skm--inline");

        // Pills live in the header, but their VisualElement is shared and may have been borrowed
        // elsewhere. Re-seat it in the header either way.
        var exitTop = skContent.Q(null, "skm-top");
        // This must run before SiteModal.Show. An inline host may have moved the pill, and this
        // puts it back under the modal's top bar.
        if (skPtsPill.parent != exitTop) exitTop.Add(skPtsPill);

        if (skTab < 0) skTab = FirstTabWithAvailable();
        skSelected = -1;
        skBubbleOnly = false;
        ApplyCompact();

        NewUI.SiteModal.Show(T._("Skills"), skContent, "skm-sheet", Banner());
        Render();
    }

    /// Open the tree of the active run, after fetching the player.
    public static void ShowFromRun()
    {
        if (RiftMng.Instance == null) return;
        RiftMng.Instance.GetRiftPlayer(() =>
        {
            var t = RiftSkillTree.Build(RiftMng.Instance.FirstSkill);
            if (t != null) Show(t);
        });
    }

    /// Re-render if open, cheap no-op otherwise. Called after any unlock, from anywhere.
    public static void RefreshIfOpen()
    {
        if (Active) Render();
        else if (OfferOpen) RenderOffer();
    }

    public static bool OfferOpen => NewUI.SiteModal.IsOpen && offerContent != null && offerContent.panel != null;

    /// Offer the skills that can be unlocked right now. Returns false when there is nothing to
    /// offer. Choosing nothing only closes the modal.
    public static bool ShowOffer(RiftSkillTree skillTree, System.Action unlocked = null)
    {
        var rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
        // This bails out before touching tree or onUnlocked, so a refused offer leaves the current
        // tree state alone.
        if (skillTree == null || rp == null || rp.AvailableSkillPoints <= 0 || AvailableNodes(skillTree, rp).Count == 0) return false;
        tree = skillTree;
        onUnlocked = unlocked;

        offerContent = NewUI.UITK.E("sko");
        offerTitle = NewUI.UITK.L("sko-t comics", "");
        offerContent.Add(offerTitle);
        offerContent.Add(NewUI.UITK.L("sko-s", T._("Pick what you unlock for your next runs.")));
        var scroll = new ScrollView(ScrollViewMode.Horizontal);
        scroll.AddToClassList("sko-scroll");
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        NewUI.UITK.EnableDragScroll(scroll);
        offerRow = NewUI.UITK.E("sko-row");
        scroll.Add(offerRow);
        offerContent.Add(scroll);
        var foot = NewUI.UITK.E("sko-foot");
        // tree and onUnlocked are copied to locals before the modal is hidden. Show then gets the
        // same tree and callback this offer was opened with.
        foot.Add(NewUI.UITK.Btn("btn sko-tree", T._("See the whole tree"), () => { var tt = tree; var u = onUnlocked; NewUI.SiteModal.Hide(); Show(tt, u); }));
        foot.Add(NewUI.UITK.Btn("btn sko-later", T._("Later"), () => NewUI.SiteModal.Hide()));
        offerContent.Add(foot);
        NewUI.SiteModal.Show(T._("Skills"), offerContent, "skm-sheet sko-sheet", null);
        RenderOffer();
        return true;
    }

    private static List<RiftSkillTree.Node> AvailableNodes(RiftSkillTree t, RiftPlayer rp)
    {
        var list = new List<RiftSkillTree.Node>();
        void Walk(RiftSkillTree.Node n)
        {
            if (RiftSkillTree.IsAvailable(n, rp)) list.Add(n);
            foreach (var c in n.children) Walk(c);
        }
        if (t != null && t.Root != null) Walk(t.Root);
        return list;
    }

    /// Same payoff card as the tree modal. Offer cards have no lock case: every listed node is
    /// available.
    private static void RenderOffer()
    {
        if (offerContent == null || tree == null) return;
        var rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
        int pts = rp != null ? rp.AvailableSkillPoints : 0;
        var nodes = AvailableNodes(tree, rp);
        // Running out of points, or of available nodes, closes the offer. After an unlock,
        // RefreshIfOpen ends up here, so spending the last point closes the sheet by itself.
        if (pts <= 0 || nodes.Count == 0) { NewUI.SiteModal.Hide(); return; }
        offerTitle.text = (pts > 1 ? T._("You have {0} skill points to spend", pts) : T._("You have 1 skill point to spend")).ToUpperInvariant();

        offerRow.Clear();
        int i = 0;
        foreach (var n in nodes)
        {
            var card = OfferCard(n);
            card.AddToClassList("pre");
            var el = card;
            // This staggers the entrance. Card i loses "pre" after 40 + 50·i ms, so the first card
            // shows at 40 ms and the third (i = 2) at 140 ms.
            el.schedule.Execute(() => el.RemoveFromClassList("pre")).StartingIn(40 + 50 * i++);
            offerRow.Add(card);
        }
    }

    private static VisualElement offerContent, offerRow;
    private static Label offerTitle;

    /// The node, not the state: icon, name, desc, unlock. Mirrors the modal's detail panel so what
    /// the payoff screen sells is what the tree screen sells.
    private static VisualElement OfferCard(RiftSkillTree.Node n)
    {
        int id = tree.IdentityOf(n);
        // The modulo wraps identities past the end of the palette onto its start.
        var c = RiftSkillTree.BranchColors[id % RiftSkillTree.BranchColors.Length];
        var card = NewUI.UITK.E("sko-card ur-skin");
        NewUI.UrSkin.Attach(card);
        var line = NewUI.UITK.E("sko-line");
        line.style.backgroundColor = c;
        line.Add(NewUI.UITK.L("sko-line-t komik", T._(RiftSkillTree.IdentityNames[id]).ToUpperInvariant()));
        card.Add(line);
        var disc = NewUI.UITK.E("sko-disc");
        disc.style.borderTopColor = disc.style.borderBottomColor = disc.style.borderLeftColor = disc.style.borderRightColor = c;
        var ic = RiftConfig.GetSkillIcon(n.skill);
        if (ic != null)
        {
            var pic = NewUI.UITK.E("sko-ic");
            pic.style.backgroundImage = new StyleBackground(ic);
            disc.Add(pic);
        }
        card.Add(disc);
        card.Add(NewUI.UITK.L("sko-name komik", RiftConfig.GetSkillTitle(n.skill)));
        card.Add(NewUI.UITK.L("sko-desc", RiftConfig.GetSkillDescription(n.skill)));
        int skillId = n.skill.ID;
        // The card IS the call to action. Single press: the button disables and the card is
        // marked as taken.
        Label cta = null;
        // cta is declared before it is assigned so the click lambda can disable its own button.
        // After one press it can't fire a second unlock.
        cta = NewUI.UITK.Btn("gbtn komik sko-cta", T._("Unlock · {0} pt", 1).ToUpperInvariant(), () =>
        {
            cta.SetEnabled(false);
            card.AddToClassList("sko-card--taken");
            Unlock(skillId);
        });
        card.Add(cta);
        return card;
    }

    // ---------- Close ----------
    /// Back button or deep link: close without rebuilding the tree.
    public static void Close()
    {
        if (IsOpen) NewUI.SiteModal.Hide();
    }

    // ---------- Content ----------
    /// A random clan's banner for the header; null falls back to the scene's last-set header
    /// background.
    private static Sprite Banner()
    {
        var clans = ClansMng.Instance != null ? ClansMng.Instance.Clans : null;
        var clan = clans != null && clans.Count > 0 ? clans[Random.Range(0, clans.Count)] : null;
        return ClansMng.Instance != null ? ClansMng.Instance.GetClanBackground(clan) : null;
    }

    private static void BuildContent()
    {
        skContent = NewUI.UITK.E("skm");

        // ----- Toolbar: identity tabs + the points pill.
        var top = NewUI.UITK.E("skm-top");
        skTabs = NewUI.UITK.E("sk-tabs");
        top.Add(skTabs);
        // Points pill: floats at the right edge (position: absolute) so the tabs keep dead center.
        var pts = NewUI.UITK.E("sk-pts");
        skPts = NewUI.UITK.L("sk-pts-v komik", "0");
        pts.Add(skPts);
        pts.Add(NewUI.UITK.L("sk-pts-l", T._("skill points")));
        top.Add(pts);
        skPtsPill = pts;
        skContent.Add(top);

        // ----- Body: scrollable tree + detail panel -----
        var body = NewUI.UITK.E("skm-body");
        skContent.Add(body);

        // Both axes: columns must stay reachable past the panel width, rows past the height.
        skScroll = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
        skScroll.AddToClassList("sk-scroll");
        skScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        skScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        NewUI.UITK.EnableDragScroll(skScroll);

        skCanvas = NewUI.UITK.E("sk-canvas");
        skCanvas.generateVisualContent += DrawLinks;
        skScroll.Add(skCanvas);
        float lastVh = -1f;
        skScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // Vertical centering reads the viewport height; re-render once when it settles.
            float vh = skScroll.contentViewport.layout.height;
            // Render resizes the canvas, which raises more geometry events. The 1 px threshold
            // stops it re-rendering in a loop, and the Active check skips hidden content.
            if (!Active || Mathf.Abs(vh - lastVh) < 1f) return;
            lastVh = vh;
            Render();
        });
        body.Add(skScroll);

        // Detail panel is overlay: pinned top-right (absolute), floating over the canvas, hugging its
        // content. The tree keeps its full width.
        skDetail = NewUI.UITK.E("sk-detail");
        body.Add(skDetail);

        // Narrow layouts: once the room can't hold the panel, it is hidden and the details show in
        // a bubble next to the selected node instead. Measured off the body.
        skCompact = false;
        skDetailRoom = float.MaxValue;
        body.RegisterCallback<GeometryChangedEvent>(e =>
        {
            // Inline: the panel gets about a quarter of the width, capped at 260px.
            // Modal keeps the full measure.
            skDetailRoom = skContent.ClassListContains("skm--inline") ? Mathf.Min(e.newRect.width * 0.26f, 260f) : e.newRect.width;
            ApplyCompact();
        });
    }

    // Wide enough for the overlay to float beside the canvas.
    private const float SK_DETAIL_MIN = 220f;
    private static bool skCompact;
    // Details always go into the bubble, also on wide docks.
    private static bool skBubbleOnly;
    private static float skDetailRoom = float.MaxValue;

    private static void ApplyCompact()
    {
        bool want = skBubbleOnly || skDetailRoom < SK_DETAIL_MIN;
        // This only acts when the wanted state changes. It is a no-op before BuildContent, since
        // skDetail is still null.
        if (want == skCompact || skDetail == null) return;
        skCompact = want;
        // Compact: the panel is hidden, details go into the bubble.
        skDetail.style.display = want ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private static int FirstTabWithAvailable()
    {
        var rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
        int found = -1;
        void Walk(RiftSkillTree.Node n)
        {
            if (found < 0 && RiftSkillTree.IsAvailable(n, rp)) found = tree.IdentityOf(n);
            foreach (var c in n.children) Walk(c);
        }
        Walk(tree.Root);
        // When no node anywhere is available, the view falls back to tab index 3.
        return found < 0 ? 3 : found; // a maxed player still gets to look around
    }

    /// Full rebuild. Renders off the player's skillset at call time, so there's no local model to drift.
    private static void Render()
    {
        if (skContent == null || tree == null) return;
        var rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
        skPts.text = rp != null ? rp.AvailableSkillPoints.ToString() : "0";

        // Tabs
        skTabs.Clear();
        for (int t = 0; t < RiftSkillTree.IdentityNames.Length; t++)
        {
            // Count nodes per identity; drop empty ones
            int total = 0, avail = 0;
            void Count(RiftSkillTree.Node n)
            {
                if (tree.IdentityOf(n) == t) { total++; if (RiftSkillTree.IsAvailable(n, rp)) avail++; }
                foreach (var c in n.children) Count(c);
            }
            Count(tree.Root);
            // Identities with no nodes get no tab, so tab chips are not one per IdentityNames
            // entry.
            if (total == 0) continue;

            int tab = t; // capture
            var chip = NewUI.UITK.E("sk-tab" + (tab == skTab ? " on" : ""));
            var dot = NewUI.UITK.E("sk-tab-dot");
            dot.style.backgroundColor = RiftSkillTree.BranchColors[tab];
            chip.Add(dot);
            chip.Add(NewUI.UITK.L("sk-tab-t komik", T._(RiftSkillTree.IdentityNames[tab]).ToUpperInvariant()));
            if (avail > 0) chip.Add(NewUI.UITK.L("sk-tab-n", avail.ToString()));
            NewUI.UITK.OnClick(chip, () =>
            {
                skTab = tab;
                skSelected = -1;
                Render();
                // The scroll reset comes after Render, so it applies to the newly sized canvas.
                skScroll.scrollOffset = Vector2.zero;
            });
            skTabs.Add(chip);
        }

        // Canopy: only the active identity. Its roots are the nodes whose parent belongs to
        // another identity.
        skPos.Clear(); skLinks.Clear();
        var roots = new List<RiftSkillTree.Node>();
        void Collect(RiftSkillTree.Node n, RiftSkillTree.Node parent)
        {
            // A node starts a canopy when it belongs to the active identity and the tree root or
            // another identity sits above it. One tab can therefore hold several disconnected
            // roots.
            if (tree.IdentityOf(n) == skTab && (parent == null || tree.IdentityOf(parent) != skTab)) roots.Add(n);
            foreach (var c in n.children) Collect(c, n);
        }
        Collect(tree.Root, null);

        int maxStep = 0;
        float nextLane = 0f;
        void Place(RiftSkillTree.Node n, int step)
        {
            maxStep = Mathf.Max(maxStep, step);
            var same = n.children.FindAll(c => tree.IdentityOf(c) == skTab);
            // Leaves take lanes in visit order, one each. nextLane is the running lane counter, in
            // fractional lanes once root gaps are added.
            if (same.Count == 0) { skPos[n] = new Vector2(step, nextLane++); return; }
            foreach (var c in same) { Place(c, step + 1); skLinks.Add((n, c)); }
            // center on the children so a branch point sits on its spar
            skPos[n] = new Vector2(step, (skPos[same[0]].y + skPos[same[same.Count - 1]].y) * 0.5f);
        }
        // After each root, the 0.1 lane gap is added to nextLane, so the next root starts a tenth
        // of a lane lower.
        foreach (var r in roots) { Place(r, 0); nextLane += SK_ROOT_GAP; }

        skCanvas.Clear();
        // Width example: maxStep 2 gives 2·156 + 132 + 28 = 472 px.
        float w = maxStep * SK_STEP + SK_COL + 28f;
        // The trailing root gap is removed before measuring. Example: one root with three leaves
        // leaves nextLane at 3.1. That becomes 3, so the height is 28 + 2·118 + 108 = 372 px. A
        // single leaf gives max(1, 1) − 1 = 0 lanes, which is 136 px.
        float h = SK_PAD * 2f + (Mathf.Max(1f, nextLane - SK_ROOT_GAP) - 1f) * SK_LANE + SK_NODE_H;
        float vh = skScroll.contentViewport.layout.height;
        // The viewport height is NaN before the first layout, so no offset is applied until the
        // GeometryChanged callback re-renders.
        skOffsetY = !float.IsNaN(vh) && vh > h ? (vh - h) * 0.5f : 0f; // center a short tree vertically
        // The offset is added on both sides so the canvas fills the viewport and nodes shifted by
        // skOffsetY stay inside it.
        h += skOffsetY * 2f;
        skCanvas.style.width = w;
        skCanvas.style.height = h;
        foreach (var kv in skPos) skCanvas.Add(SkillNode(kv.Key, kv.Value, rp));
        // Links are drawn from skLinks and live unlock state, so the canvas must repaint even when
        // nothing about its geometry changed.
        skCanvas.MarkDirtyRepaint(); // link colors depend on live state

        RenderDetail(rp);
    }

    /// Center of a node's disc, in canvas coordinates.
    private static Vector2 SkCenter(Vector2 cell)
        => new Vector2(SK_PAD + cell.x * SK_STEP + 66f,
                       skOffsetY + SK_PAD + cell.y * SK_LANE + SK_NODE * 0.5f);

    private static VisualElement SkillNode(RiftSkillTree.Node n, Vector2 cell, RiftPlayer rp)
    {
        bool got = RiftSkillTree.IsUnlocked(n, rp);
        bool avail = RiftSkillTree.IsAvailable(n, rp);
        Color bc = tree.BranchColor(n.branch);

        Vector2 c = SkCenter(cell);
        var el = NewUI.UITK.E("sk-node " + (got ? "acq" : avail ? "avail" : "locked") + (skSelected == n.skill.ID ? " sel" : ""));
        // This inverts SkCenter, giving the tile's top-left corner.
        el.style.left = c.x - 66f;
        el.style.top = c.y - SK_NODE * 0.5f;

        // The physical part: branch-colored disc for unlocked; the other states are styled by
        // class. The icon inside carries what the skill *does*.
        var disc = NewUI.UITK.E("sk-disc");
        if (got)
        {
            disc.style.backgroundColor = Color.Lerp(bc, Color.black, 0.35f); // dark ground, branch tint
            disc.style.borderTopColor = disc.style.borderBottomColor =
                disc.style.borderLeftColor = disc.style.borderRightColor = Color.white;
        }
        var icon = RiftConfig.GetSkillIcon(n.skill);
        if (icon != null)
        {
            var pic = NewUI.UITK.E("sk-ic");
            pic.style.backgroundImage = new StyleBackground(icon);
            pic.style.unityBackgroundImageTintColor = (got || avail) ? (StyleColor)Color.white : new Color(0.59f, 0.62f, 0.68f, 0.5f);
            disc.Add(pic);
        }

        // State badge, top-right.
        var badge = NewUI.UITK.E("sk-badge " + (got ? "ok" : avail ? "plus" : "lock"));
        // Without this, a click on the badge would not reach the node's OnClick.
        badge.pickingMode = PickingMode.Ignore; // clicks go to the node
        // fa-check while taken, fa-plus when open, fa-lock when closed
        badge.Add(NewUI.UITK.L("fas", got ? "" : avail ? "" : ""));
        disc.Add(badge);
        el.Add(disc);

        // Name below the disc.
        el.Add(NewUI.UITK.L("sk-name", RiftConfig.GetSkillTitle(n.skill)));

        // Selecting a node shows its details. Unlock button lives in the detail panel or, in
        // compact layouts, in a bubble anchored to the selected node.
        NewUI.UITK.OnClick(el, () =>
        {
            skSelected = n.skill.ID;
            Render();
            if (skCompact)
            {   // Compact route: the bubble waits for the re-rendered node to be laid out.
                // Render has just rebuilt the canvas, so this looks up the new element carrying
                // "sel", not el.
                var selNode = skCanvas.Q(null, "sel");
                var content = NewUI.UITK.E("skt-bubble");
                FillDetail(content, n, rp, withName: false);
                void show() => NewUI.BdTip.ShowCustom(selNode ?? skCanvas, RiftConfig.GetSkillTitle(n.skill), content);
                if (selNode == null) { show(); return; }
                EventCallback<GeometryChangedEvent> laidOut = null;
                // This is a one-shot handler. It unregisters itself so the bubble opens only on
                // the first layout pass after the click.
                laidOut = _ => { selNode.UnregisterCallback(laidOut); show(); };
                selNode.RegisterCallback(laidOut);
            }
        });
        return el;
    }

    /// Elbow line with an arrowhead between parent and child discs, in canvas coordinates.
    private static void DrawLinks(MeshGenerationContext ctx)
    {
        if (tree == null) return;
        var rp = RiftMng.Instance != null ? RiftMng.Instance.RiftPlayer : null;
        var p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        foreach (var (parent, child) in skLinks)
        {
            // Only pairs where both ends were placed on the current tab are drawn.
            if (!skPos.TryGetValue(parent, out var f) || !skPos.TryGetValue(child, out var t)) continue;
            // Both ends start a few pixels beyond the disc radius of 31, so the line runs clear of
            // the disc edges.
            Vector2 a = SkCenter(f) + new Vector2(37f, 0f);
            Vector2 b = SkCenter(t) - new Vector2(39f, 0f);

            // Lit once the child is unlocked. Tinted with the *child's* branch: the line
            // travels into that branch's territory
            bool lit = RiftSkillTree.IsUnlocked(child, rp);
            bool avail = RiftSkillTree.IsAvailable(child, rp);
            Color c = lit ? tree.BranchColor(child.branch)
                      : avail ? RiftSkillTree.SignalColor
                      : new Color(0.45f, 0.48f, 0.55f, 0.7f);
            p.strokeColor = c;
            p.lineWidth = 3f;
            p.BeginPath();
            p.MoveTo(a);
            if (Mathf.Abs(a.y - b.y) > 1f) // different rows: elbow through the midpoint
            {
                float mx = (a.x + b.x) * 0.5f;
                p.LineTo(new Vector2(mx, a.y));
                p.LineTo(new Vector2(mx, b.y));
            }
            // The stroke stops 8 px short of b. The arrowhead fills the space from b.x − 9 to b.
            p.LineTo(new Vector2(b.x - 8f, b.y));
            p.Stroke();
            // small arrowhead into the child
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(new Vector2(b.x - 9f, b.y - 7f));
            p.LineTo(new Vector2(b.x - 9f, b.y + 7f));
            p.LineTo(b);
            p.ClosePath();
            p.Fill();
        }
    }

    private static void RenderDetail(RiftPlayer rp)
    {
        skDetail.Clear();
        RiftSkillTree.Node sel = null;
        // Only nodes placed on the current tab are searched. A selection on another tab shows the
        // hint instead.
        foreach (var kv in skPos) if (kv.Key.skill.ID == skSelected) sel = kv.Key;

        if (sel == null)
        {
            skDetail.Add(NewUI.UITK.L("sk-hint", T._("Pick a skill to see what it does")));
            return;
        }
        FillDetail(skDetail, sel, rp, withName: true);

        // Bring the panel into view if it sits inside a scroll view.
        skDetail.schedule.Execute(() => skDetail.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(skDetail));
    }

    // Shared by the detail panel (floating beside the canvas) and the compact bubble, whose
    // title already names the skill.
    private static void FillDetail(VisualElement host, RiftSkillTree.Node sel, RiftPlayer rp, bool withName)
    {
        bool got = RiftSkillTree.IsUnlocked(sel, rp);
        bool avail = RiftSkillTree.IsAvailable(sel, rp);
        var info = NewUI.UITK.E("sk-info");
        if (withName) info.Add(NewUI.UITK.L("sk-d-name komik", RiftConfig.GetSkillTitle(sel.skill)));
        info.Add(NewUI.UITK.L("sk-d-desc", RiftConfig.GetSkillDescription(sel.skill)));
        host.Add(info);

        if (got) host.Add(NewUI.UITK.L("sk-d-state ok komik", T._("Unlocked").ToUpperInvariant()));
        else if (!avail)
        {
            // ParentID 0 means no named requirement, and the plain "Locked" text is used.
            string req = sel.skill.ParentID != 0 ? RiftConfig.GetSkillTitle(sel.skill.ParentID) : "";
            host.Add(NewUI.UITK.L("sk-d-state lock", string.IsNullOrEmpty(req) ? T._("Locked") : T._("Signal lost · requires : {0}", req)));
        }
        else
        {
            // The button is shown for available nodes even with zero points, but it is disabled.
            bool can = rp != null && rp.AvailableSkillPoints > 0;
            int skillId = sel.skill.ID;
            // Gold unlock pill, disabled while there are no points to spend.
            var unlock = NewUI.UITK.Btn("gbtn room-play komik sk-cta", T._("Unlock · {0} pt", 1).ToUpperInvariant(), () => { NewUI.BdTip.Hide(); Unlock(skillId); });
            NewUI.UITK.ApplyGoldRelief(unlock);
            unlock.SetEnabled(can);
            host.Add(unlock);
        }
    }

    private static void Unlock(int skillID)
    {
        // The player is fetched again after the unlock so the refreshed view and onUnlocked see
        // the new points and unlocked skills. The refresh always comes before the callback.
        RiftMng.Instance.UnlockSkill(skillID, () => RiftMng.Instance.GetRiftPlayer(() => { RefreshIfOpen(); onUnlocked?.Invoke(); }));
    }
}
