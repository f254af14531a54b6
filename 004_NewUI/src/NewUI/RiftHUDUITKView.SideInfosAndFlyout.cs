/*
 * Builds the Rift HUD's side panel from the presenter's player and opponent snapshots: a card
 * stack of leader and faction synergy cards, plus compact totems in separate player and opponent
 * columns. It also runs the shared flyout for totems and assembles the path-map overlay.
 * RenderSideInfos clears the hosts and refills them through FillSideInfos, which in turn calls the
 * leader, card and totem builders. Totems share the flyout through sideFlySticky: hovering shows
 * it only while nothing is pinned, a tap pins or unpins it, and a pointer-down outside the pinned
 * totem clears it. Faction sprites and rail patterns are loaded from Resources once and cached,
 * missing ones included. BuildMap wires up the map layers, the pan and wheel handlers and the
 * buttons, and leaves the overlay hidden.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.RiftHud;
using static NewUI.UITK;

namespace NewUI
{
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        // ---- Side infos (synergy cards) ----
        public void SetRiftOpponentInfos(UITKSideInfosSnap snap) { presenter.SetOpponentInfos(snap); }

        /// <summary>
        /// Rebuilds the whole side panel on each call, so stale cards never pile up. It returns
        /// early until the view is built.
        /// </summary>
        private void RenderSideInfos()
        {
            if (!built || stageSynHost == null) return;
            stageSynHost.Clear(); stageTotemHost.Clear(); stageTotemHostOpp.Clear();
            // Stage is null when there is no RiftMng or no current rift, and then the opponent
            // section is skipped even if the presenter holds opponent data.
            var stage = RiftMng.Instance != null && RiftMng.Instance.CurrentRift != null
                ? RiftMng.Instance.CurrentRift.Stage : null;
            if (presenter.HasPlayerInfos)
                FillSideInfos(presenter.PlayerInfos, T._("Your synergies"), stageTotemHost);
            if (presenter.HasOpponentInfos && stage != null && StageHasOpponent(stage))
                FillSideInfos(presenter.OpponentInfos, T._("Opponent"), stageTotemHostOpp);
            // Runs after both sections have been added, so MarkEnds sees the complete stack.
            MarkEnds(stageSynHost);
            // The opponent header and column appear only if FillSideInfos actually added a totem.
            // An opponent with no leader and no faction that passes the two-tier filter leaves
            // both hidden.
            bool oppSeen = stageTotemHostOpp.childCount > 0;
            stageTotemOppHead.style.display = oppSeen ? DisplayStyle.Flex : DisplayStyle.None;
            stageTotemHostOpp.style.display = oppSeen ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void FillSideInfos(UITKSideInfosSnap snap, string heading, VisualElement totemHost)
        {
            // With no leader and a null or empty faction list, not even the heading is added. A
            // list whose factions all fail the filter below still gets the heading.
            if (snap.Leader == null && (snap.Factions == null || snap.Factions.Count == 0)) return;

            // Title label ("Your synergies" / "Opponent"), above the stack.
            stageSynHost.Add(L("rinfo-sub", heading));

            // The row goes to the shared card stack, but the totem goes to the side's own host,
            // which keeps player and opponent totems in separate columns.
            if (snap.Leader != null)
            {
                stageSynHost.Add(BuildLeaderRow(snap));
                totemHost.Add(BuildLeaderTotem(snap));
            }

            if (snap.Factions != null)
            {
                foreach (UITKFactionSnap f in snap.Factions)
                {
                    // Cards and totems read Bonuses[0] and Bonuses[1] as the two tier thresholds,
                    // so a faction needs at least two bonuses to be drawn.
                    if (f.Faction == null || f.Faction.Bonuses == null || f.Faction.Bonuses.Count < 2) continue;
                    stageSynHost.Add(BuildSynergyCard(f));
                    totemHost.Add(BuildTotem(f));
                }
            }
        }

        /// <summary>
        /// Shared click handler for both the leader row and the leader totem.
        /// </summary>
        private static void ShowLeaderTooltip()
        {
            GenericToolTipView.Instance.Show(T._("Leaders"), T._("Similar to the classic gameplay, Leaders are unique: each Leader available in this mode has a specific effect. Note that some Leaders must be unlocked in the skill tree before they can be used during a run."));
        }

        private VisualElement BuildLeaderRow(UITKSideInfosSnap snap)
        {
            // A non-empty Leader.State marks the leader as prismatic. The same test later chooses
            // "+10" over "+1" for the per-fight line.
            var row = E("rleader" + (string.IsNullOrEmpty(snap.Leader.State) ? "" : " prismatic"));
            var top = E("rleader-top");
            var vec = FactionIconEl("rleader-ic", LeadersIcon());
            // FactionIconEl returns null when the sprite is missing, and the star glyph label is
            // used instead.
            top.Add(vec != null ? vec : L("rleader-sigil", "\uf005"));
            top.Add(L("rleader-nm", snap.Leader.Name));
            row.Add(top);
            // A blocked leader shows only the Blocked label, with no effect text and no per-fight
            // line.
            if (snap.LeaderBlocked) row.Add(L("rleader-fx blocked", T._("Blocked")));
            else
            {
                if (!string.IsNullOrEmpty(snap.LeaderEffect)) row.Add(L("rleader-fx", UITKText(snap.LeaderEffect)));
                var rm = RiftMng.Instance;
                // The per-fight line needs both a live RiftMng and the unlock. For example, a
                // prismatic leader shows "+10 per fight".
                if (rm != null && rm.IsLeaderPowerIncreaseUnlocked())
                    row.Add(L("rleader-sub", (string.IsNullOrEmpty(snap.Leader.State) ? "+1 " : "+10 ") + T._("per fight")));
            }
            OnClick(row, ShowLeaderTooltip);
            return row;
        }

        private VisualElement BuildLeaderTotem(UITKSideInfosSnap snap)
        {
            var t = E("rtotem leader" + (string.IsNullOrEmpty(snap.Leader.State) ? "" : " prismatic"));
            var vec = FactionIconEl("rtotem-ic-leader", LeadersIcon());
            t.Add(vec != null ? vec : L("rtotem-sigil leader", "\uf005"));
            OnClick(t, ShowLeaderTooltip);
            return t;
        }
        private static Sprite LeadersIcon()
        {
            // Only a non-null result is kept, so a missing sprite is looked up again on every
            // call.
            if (cachedLeadersIcon == null) cachedLeadersIcon = Resources.Load<Sprite>("RiftIcons/Leaders");
            return cachedLeadersIcon;
        }

        private static VisualElement FactionIconEl(string cls, Sprite sp)
        {
            // Returning null lets callers fall back to a text glyph.
            if (sp == null) return null;
            VisualElement ve = E(cls);
            ve.style.backgroundImage = new StyleBackground(sp);
            ve.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            return ve;
        }

        private VisualElement BuildSynergyCard(UITKFactionSnap f)
        {
            // The faction ID is cast to the enum that drives colour, name and sprite lookup.
            RiftConfig.FACTION fac = (RiftConfig.FACTION)f.Faction.ID;
            Color col = RiftConfig.GetFactionColor(fac);
            string name = RiftConfig.GetFactionName(fac);
            // The first two bonus counts are the notch positions on the 1..7 gauge. A threshold
            // above 7 never gets a notch.
            int t1 = f.Faction.Bonuses[0].Count, t2 = f.Faction.Bonuses[1].Count;

            var card = E("rsyn" + (f.Prismatic ? " prismatic" : ""));

            // Header: sigil + name + blocked × + count/7
            var head = E("rsyn-top");
            head.Add(BuildSigil("rsyn-sigil", col, fac, name));
            head.Add(L("rsyn-nm", name));
            // Shows the number of blocked cards, for example "Blocked ×2".
            if (f.Blocked > 0) head.Add(L("rsyn-blocked", T._("Blocked") + " ×" + f.Blocked));
            // The whole label takes the faction colour, while the "/7" part is smaller and a fixed
            // colour. For example, Count 4 renders as "4/7".
            var count = L("rsyn-cnt", f.Count + "<size=9><color=#F3F4F6>/7</color></size>");
            count.style.color = col;
            head.Add(count);
            card.Add(head);

            // Gauge: 7 segments with the two tier thresholds as notches.
            var gauge = E("rsyn-gauge");
            // Segment i is filled when i <= Count, and the next Blocked segments get the blk
            // class. With Count 3, Blocked 2 and thresholds 2 and 4, segments 1-3 are filled, 4-5
            // are blocked and 6-7 are empty; the notch at 2 is reached and the notch at 4 is not.
            for (int i = 1; i <= 7; i++)
            {
                var seg = E("rsyn-seg");
                if (i <= f.Count) { seg.AddToClassList("f"); seg.style.backgroundImage = new StyleBackground(SigilGrad(col)); }
                else if (i <= f.Count + f.Blocked) seg.AddToClassList("blk");
                if (i == t1 || i == t2)
                {
                    var th = E("rsyn-th" + (f.Count >= i ? " reached" : ""));
                    seg.Add(th);
                }
                gauge.Add(seg);
            }
            card.Add(gauge);

            card.Add(BuildTier(f.Faction.Bonuses[0], f.Count, f.Prismatic));
            card.Add(BuildTier(f.Faction.Bonuses[1], f.Count, f.Prismatic));
            OnClick(card, () => GenericToolTipView.Instance.Show(T._("Factions"), T._("In The Rift, clans are grouped into 7 distinct factions. Each of these factions will provide you with special bonuses if you have enough characters from that faction in hand.")));
            return card;
        }

        private VisualElement BuildTier(RiftFactionBonus bonus, int count, bool prismatic)
        {
            // A tier is on once the faction count reaches its bonus count. For example, count 2
            // against tier 4 gives a "Tier 4" badge and "2 more".
            bool active = count >= bonus.Count;
            var tier = E("rsyn-tier " + (active ? "on" : "off"));
            var head = E("rsyn-head");
            head.Add(L("rsyn-badge", active ? T._("Active") + " · " + bonus.Count : T._("Tier") + " " + bonus.Count));
            if (!active)
            {
                int need = bonus.Count - count;
                if (need > 0) head.Add(L("rsyn-need", T._("{0} more", need)));
            }
            tier.Add(head);
            tier.Add(L("rsyn-fx", BonusDescription(bonus, prismatic)));
            return tier;
        }

        private VisualElement BuildTotem(UITKFactionSnap f)
        {
            RiftConfig.FACTION fac = (RiftConfig.FACTION)f.Faction.ID;
            Color col = RiftConfig.GetFactionColor(fac);
            string name = RiftConfig.GetFactionName(fac);
            int t1 = f.Faction.Bonuses[0].Count, t2 = f.Faction.Bonuses[1].Count;
            var totem = E("rtotem" + (f.Prismatic ? " prismatic" : ""));
            // Tier level for the "P" badge. With thresholds 2 and 4 and Count 3, lvl is 1 and the
            // badge reads "P1"; with Count 0 there is no badge.
            int lvl = f.Count >= t2 ? 2 : (f.Count >= t1 ? 1 : 0);

            totem.Add(BuildSigil("rtotem-sigil", col, fac, name));

            // Vertical thermo gauge; fill = faction colour, notches = thresholds.
            var gauge = E("rtotem-vg");
            for (int i = 1; i <= 7; i++)
            {
                var seg = E("rtotem-vg-seg");
                if (i <= f.Count) { seg.AddToClassList("f"); seg.style.backgroundColor = col; }
                // Notch classes sit on the same segment as the fill, so a threshold segment can be
                // both filled and marked reached.
                if (i == t1 || i == t2) seg.AddToClassList(f.Count >= i ? "th-reached" : "th");
                gauge.Add(seg);
            }
            totem.Add(gauge);
            var cntLbl = L("rtotem-n", f.Count.ToString());
            cntLbl.style.color = col;
            totem.Add(cntLbl);
            if (lvl > 0) totem.Add(L("rtotem-lvl", "P" + lvl));
            // The "!" marker flags blocked cards; the detail is in the flyout.
            if (f.Blocked > 0) totem.Add(L("rtotem-blk", "!"));

            // Hover shows the flyout; a tap pins it until tapped again.
            var snapF = f;
            // Hover does nothing while any totem is pinned, so hovering other totems neither
            // replaces nor hides the pinned flyout.
            totem.RegisterCallback<PointerEnterEvent>(_ => { if (sideFlySticky == null) ShowFactionFly(totem, snapF); });
            totem.RegisterCallback<PointerLeaveEvent>(_ => { if (sideFlySticky == null) HideFly(); });
            OnClick(totem, () =>
            {
                // Tapping the pinned totem again unpins and hides the flyout. Tapping a different
                // totem moves the pin there and redraws the flyout for that faction.
                if (sideFlySticky == totem) { sideFlySticky = null; HideFly(); return; }
                sideFlySticky = totem;
                ShowFactionFly(totem, snapF);
            });
            return totem;
        }

        private void ShowFactionFly(VisualElement host, UITKFactionSnap f)
        {
            RiftConfig.FACTION fac = (RiftConfig.FACTION)f.Faction.ID;
            Color col = RiftConfig.GetFactionColor(fac);
            string head = RiftConfig.GetFactionName(fac) + " · " + f.Count + "/7";
            string body = "";
            RiftFactionBonus active = null, next = null;
            // Bonuses are read in list order: active ends as the last tier reached and next as the
            // first tier not reached. With tiers 2 and 4 and Count 3, the body reads "Tier 2
            // active — …" then "Tier 4 : 1 more cards".
            foreach (RiftFactionBonus b in f.Faction.Bonuses)
            {
                if (f.Count >= b.Count) active = b;
                else { if (next == null) next = b; }
            }
            if (active != null) body = T._("Tier {0} active", active.Count) + " — " + BonusDescription(active, f.Prismatic) + ".";
            if (next != null)
            {
                // A newline is added only when earlier text exists, so the body never starts with
                // a blank line.
                if (body.Length > 0) body += "\n";
                body += T._("Tier {0}", next.Count) + " : " + T._("{0} more cards", next.Count - f.Count) + ".";
            }
            if (f.Blocked > 0)
            {
                if (body.Length > 0) body += "\n";
                body += T._("{0} card(s) blocked by a no-bonus slot", f.Blocked) + ".";
            }
            ShowFly(host, head, col, body);
        }

        // Faction gradient disc with its icon inside, or its initial when no icon loads.
        private VisualElement BuildSigil(string cls, Color col, RiftConfig.FACTION fac, string name)
        {
            var box = E(cls);
            box.style.backgroundImage = new StyleBackground(SigilGrad(col));
            // Without a sprite, the disc shows the name's initial. The child class names come from
            // cls with "-ic" or "-ltr" appended.
            Sprite sp = FactionSprite(fac);
            if (sp != null)
            {
                var ic = E(cls + "-ic");
                ic.style.backgroundImage = new StyleBackground(sp);
                ic.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
                box.Add(ic);
            }
            else box.Add(L(cls + "-ltr", SigilLetter(name)));
            return box;
        }

        private static Sprite FactionSprite(RiftConfig.FACTION fac)
        {
            // Null results are cached as well, so a missing faction sprite is requested from
            // Resources only once.
            if (factionSpriteCache.TryGetValue(fac, out var sp)) return sp;
            sp = Resources.Load<Sprite>("UITK/Factions/" + RiftConfig.GetFactionName(fac));
            factionSpriteCache[fac] = sp;
            return sp;
        }

        // Vertical gradient: top color = base, bottom = base x 0.58.
        private static Texture2D SigilGrad(Color c)
        {
            // Alpha is dropped, since only RGB hex reaches GradientV. For example, (1, 0.5, 0)
            // darkens to (0.58, 0.29, 0).
            Color dark = new Color(c.r * 0.58f, c.g * 0.58f, c.b * 0.58f);
            return GradientV(ColorUtility.ToHtmlStringRGB(c) + "," + ColorUtility.ToHtmlStringRGB(dark));
        }

        // ---- Flyout (unified, like the UGUI side popup): head name + body ----
        private void ShowFly(VisualElement host, string head, Color headColor, string body)
        {
            // A single flyout element is reused for every totem; only its text, colour and
            // position change.
            sideFlyHead.text = head;
            sideFlyHead.style.color = headColor;
            sideFlyBody.text = body;
            sideFly.style.display = DisplayStyle.Flex;
            // The delayed pass re-centres the flyout once the new text has been laid out. Without
            // it, the flyout is centred using the previous content's height.
            Once(sideFly, () => PositionFly(host), 16); // layout one frame so height is measurable
            // The immediate pass places the flyout at once, possibly with a stale height, so it
            // does not flash at its old spot.
            PositionFly(host);
        }

        private void PositionFly(VisualElement host)
        {
            // A host with no panel is detached and has no usable worldBound, so the position is
            // left unchanged.
            if (host.panel == null) return;
            Rect r = host.worldBound;
            // Places the flyout 14 units to the right of the host and centres it vertically on the
            // host's midpoint.
            sideFly.style.left = r.xMax + 14f;
            sideFly.style.top = r.center.y - sideFly.resolvedStyle.height * 0.5f;
        }

        private void HideFly()
        {
            if (sideFly != null) sideFly.style.display = DisplayStyle.None;
        }

        // Tap-to-stick flyout dismisses on the next tap anywhere else.
        private void OnRootPointerDownForFly(PointerDownEvent e)
        {
            // Only matters while a totem is pinned.
            if (sideFlySticky == null) return;
            var t = e.target as VisualElement;
            // Walks up from the event target. A press inside the pinned totem is left to that
            // totem's own click handler, which toggles the pin.
            for (var w = t; w != null; w = w.parent) if (w == sideFlySticky) return;
            sideFlySticky = null;
            HideFly();
        }

        private static string SigilLetter(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            // Takes only the first character, uppercased, for example "Nature" becomes "N".
            return name.Substring(0, 1).ToUpper();
        }

        // RiftConfig bonus formatting with UGUI's sprite tags turned
        // into readable text (the UI Toolkit view would otherwise show the raw tag).
        private static string BonusDescription(RiftFactionBonus bonus, bool prismatic)
        {
            // Joins the plus/minus symbol, the intensity (the prismatic intensity when prismatic),
            // the separator and the localised affect text. It appends the positions text only when
            // AffectsPositions is non-zero.
            string s = RiftConfig.GetBonusPlusMinusSymbol(bonus.Bonus.Affects)
                + (prismatic ? bonus.Bonus.PrismaticIntensity : bonus.Bonus.Intensity)
                + RiftConfig.GetBonusSeparator(bonus.Bonus.Affects)
                + T._(RiftConfig.GetBonusAffectDescription(bonus.Bonus.Affects))
                + (bonus.Bonus.AffectsPositions == 0 ? "" : " " + T._(RiftConfig.GetBonusAffectsPositionsDescription(bonus.Bonus.AffectsPositions)));
            return UITKText(s);
        }

        // UGUI strings embed <sprite name="pillz"> etc; the Toolkit shows text, not
        // sprites. Map known tags to words, drop anything else.
        private static string UITKText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The known tag is swapped for a word before the regex runs. In the other order the
            // regex would strip it, and the word would be lost.
            s = s.Replace("<sprite name=\"pillz\">", T._("power"));
            return System.Text.RegularExpressions.Regex.Replace(s, "<sprite[^>]*>", "");
        }

        // ---- Map overlay (path map) ----

        /// <summary>Path rarity selects the rail background pattern
        /// (prismatic/golden/sapphire/frost/wonder).</summary>
        private static Texture2D RailPattern(RiftPath p)
        {
            // Null or non-prismatic paths get no pattern. Prismatic rarities not listed below fall
            // back to RiftPathPrismatic.
            if (p == null || !p.IsPrismatic) return null;
            string n;
            switch ((RiftConfig.PATH_RARITIES)p.Rarity)
            {
                case RiftConfig.PATH_RARITIES.PATH_PRISMATIC_UNCOMMON: n = "RiftPathGolden"; break;
                case RiftConfig.PATH_RARITIES.PATH_PRISMATIC_RARE: n = "RiftPathSapphire"; break;
                case RiftConfig.PATH_RARITIES.PATH_PRISMATIC_EPIC: n = "RiftPathFrost"; break;
                case RiftConfig.PATH_RARITIES.PATH_PRISMATIC_LEGENDARY: n = "RiftPathWonder"; break;
                default: n = "RiftPathPrismatic"; break;
            }
            return LoadRailPattern(n);
        }

        private static Texture2D LoadRailPattern(string name)
        {
            if (!s_railPatterns.TryGetValue(name, out var t))
            {
                t = Resources.Load<Texture2D>("UITK/" + name); // Assets/Resources/UITK
                s_railPatterns[name] = t; // cache misses too
            }
            return t;
        }

        private void BuildMap()
        {
            // Children of mapContent are drawn in the order they are added, so the rail sits under
            // the fog wall and the fog wall under the nodes.
            mapOverlay = E("rmap rchemin");
            EnsureRiftTheme();
            mapOverlay.style.backgroundColor = Color.black;
            mapViewport = E("rmap-viewport");
            mapContent = E("rmap-content");
            railCanvas = E("rchemin-rail");
            // The rail ignores picking, as do the fog and node layers, so presses fall through to
            // the viewport for panning and background clicks.
            railCanvas.pickingMode = PickingMode.Ignore;
            // OnRailPaint draws the rail. The scheduled repaint below costs nothing while the map
            // is hidden or railAnimated is off.
            railCanvas.generateVisualContent += OnRailPaint;
            // Rail shimmer like UGUI FadingUpBorder (~30 steps/s).
            railCanvas.schedule.Execute(() => { if (mapShown && railAnimated) railCanvas.MarkDirtyRepaint(); }).Every(33);
            mapContent.Add(railCanvas);
            // Fog wall column overlay; hidden until a refresh shows and positions it.
            mapFogWall = E("rchemin-fog");
            mapFogWall.pickingMode = PickingMode.Ignore;
            mapFogWall.style.backgroundImage = new StyleBackground(RiftFX.FogWall());
            mapFogWall.style.display = DisplayStyle.None;
            mapContent.Add(mapFogWall);
            mapNodesLayer = E("rchemin-nodes");
            mapNodesLayer.pickingMode = PickingMode.Ignore;
            mapContent.Add(mapNodesLayer);
            mapViewport.Add(mapContent);
            mapOverlay.Add(mapViewport);
            BuildMapLife();
            // Map lives above the HUD: block clicks on the number rows behind it + drag/scroll pan.
            mapViewport.RegisterCallback<PointerDownEvent>(OnMapPointerDown);
            mapViewport.RegisterCallback<PointerMoveEvent>(OnMapPointerMove);
            mapViewport.RegisterCallback<PointerUpEvent>(OnMapPointerUp);
            // Losing pointer capture ends any drag, so a pan cannot stay stuck on after capture is
            // taken away.
            mapViewport.RegisterCallback<PointerCaptureOutEvent>(_ => { mapPanning = false; });
            mapViewport.RegisterCallback<WheelEvent>(e =>
            {
                // Uses whichever wheel axis moved more, so a plain vertical wheel still pans the
                // map sideways at 40 units per delta step.
                float d = Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y) ? e.delta.x : e.delta.y;
                SetMapTranslate(new Vector2(mapTranslate.x - d * 40f, mapTranslate.y));
                // The Center button appears once the map is more than 40 units from its home
                // position (squared distance 1600).
                if ((mapTranslate - mapHomeTranslate).sqrMagnitude > 1600f) mapCenterBtn.style.display = DisplayStyle.Flex;
                // Stopping propagation keeps the wheel from reaching HUD elements behind the map.
                e.StopPropagation();
            });
            OnClick(mapViewport, OnMapBackgroundClick);
            BuildCheminTop();
            BuildCheminDetail();
            cheminHint = L("rchemin-hint", T._("Drag to follow the line · tap a reachable station"));
            cheminHint.pickingMode = PickingMode.Ignore;
            mapOverlay.Add(cheminHint);
            BuildCheminLegend();
            // Center button, shown once the map is panned away.
            mapCenterBtn = Btn("rchemin-center", T._("Center"), OnMapCenter);
            mapCenterBtn.style.display = DisplayStyle.None;
            mapOverlay.Add(mapCenterBtn);
            // Up / down arrows.
            mapUpBtn = Btn("w-arrow rchemin-varrow up fas", "\uf077",
                () => StepMapVertical(1));
            mapDownBtn = Btn("w-arrow rchemin-varrow down fas", "\uf078",
                () => StepMapVertical(-1));
            mapUpBtn.style.display = DisplayStyle.None;
            mapDownBtn.style.display = DisplayStyle.None;
            mapOverlay.Add(mapUpBtn);
            mapOverlay.Add(mapDownBtn);
            // The overlay is built hidden and added to root last.
            mapOverlay.style.display = DisplayStyle.None;
            root.Add(mapOverlay);
        }
    }
}
