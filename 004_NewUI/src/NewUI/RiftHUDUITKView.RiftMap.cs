/*
 * Shows and hides the rift map overlay of a UI Toolkit HUD, rebuilds its rails and nodes from a
 * bound map, and moves the map plane under drag, focus, step and recenter input. ShowRiftMap
 * stores the map in boundMap before RebuildMapContent reads it, and HideRiftMap clears it and
 * fades the overlay out. Node positions are turned into panel coordinates, and the plane is sized
 * to fit them. Every move of the plane goes through SetMapTranslate, which clamps the offset,
 * stores it in mapTranslate and updates the vertical arrows, parallax and pan tracking. The legend
 * helpers add one row at a time to cheminLegendList.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        /// <summary>Visuel. Pulsation du halo du nœud courant : echelle 0.9→1.18
        /// sur un cycle de 2.6 s.</summary>
        static void PulseGlow(VisualElement e)
        {
            // The start time is captured once, and each 33 ms tick computes the phase in the 2.6 s
            // cycle from it. Sin(phase*PI) goes 0→1→0, so the scale rises from 0.9 to 1.18 and
            // falls back within one cycle. At 1.3 s the phase is 0.5, sin is 1 and the scale is
            // 1.18.
            float start = Time.realtimeSinceStartup;
            e.schedule.Execute(() =>
            {
                float phase = ((Time.realtimeSinceStartup - start) % 2.6f) / 2.6f;
                float k = Mathf.Lerp(0.9f, 1.18f, Mathf.Sin(phase * Mathf.PI));
                e.style.scale = new StyleScale(new Scale(new Vector2(k, k)));
            }).Every(33);
        }

        /// <summary>Visuel. Ouvre le scrim de la carte et rebatit le chemin de la
        /// carte donnee.</summary>
        public void ShowRiftMap(RiftMapUI map)
        {
            // Before the view is built, or with a null map, the call does nothing and leaves all
            // map state as it was.
            if (!built || map == null)
            {
                return;
            }

            // Toute bulle encore vivante de la carte precedente s'efface maintenant :
            // autrement elle reste sur ecran le temps de sa derive.
            DropFightBubbles();

            // RebuildMapContent reads boundMap.Nodes and boundMap.Roads, so the map must be bound
            // first.
            boundMap = map;
            RebuildMapContent();
            RefreshMapLegend();

            // Clears what a fade-out may have left behind: the inline opacity is reset so the
            // stylesheet decides it again.
            mapOverlay.RemoveFromClassList("closing");
            mapOverlay.style.opacity = StyleKeyword.Null;
            mapOverlay.style.display = DisplayStyle.Flex;
            // HideRiftMap's fade callbacks check mapShown, so setting it here stops a running fade
            // from writing opacity and from hiding the overlay when it ends.
            mapShown = true;
            mapOverlay.BringToFront();

            // Sur la carte, les lanes, la bande basse et le bouton de combat
            // sont caches.
            if (lanesHost != null)
            {
                lanesHost.style.display = DisplayStyle.None;
            }
            if (bottomBar != null)
            {
                bottomBar.style.display = DisplayStyle.None;
            }
            if (fightBtn != null)
            {
                fightBtn.style.display = DisplayStyle.None;
                // The flag is kept in line with the button that was just hidden.
                fightBtnShown = false;
            }

            // The class is removed now and added back in a deferred callback, so the change to
            // "on" happens as a step separate from making the overlay visible.
            mapOverlay.RemoveFromClassList("on");
            UITK.Once(mapOverlay, () =>
            {
                mapOverlay.AddToClassList("on");
            }, 16);

            MetroUnfold();

            // These calls pair with StopMapLife and UnregisterMapShortcuts in HideRiftMap.
            StartMapLife();
            RegisterMapShortcuts();
        }

        public void HideRiftMap()
        {
            // Before the view is built, or without an overlay, there is nothing to hide.
            if (!built || mapOverlay == null)
            {
                return;
            }

            UnregisterMapShortcuts();
            mapShown = false;
            boundMap = null;
            StopMapLife();

            // The fade starts from the current resolved opacity, so a map closed part way through
            // appearing fades from where it is, not from full opacity.
            float c = mapOverlay.resolvedStyle.opacity;
            mapOverlay.RemoveFromClassList("on");
            // Repli au meme rythme que l'effacement de mapOverlay (CloseMs).
            MetroFold();
            VisualElement e = mapOverlay;
            // The per-frame write is skipped as soon as ShowRiftMap sets mapShown again, so a
            // reopen is not dimmed by the old fade.
            e.experimental.animation
                .Start(c, 0f, Theme.CloseMs, (el, v) =>
                {
                    if (!mapShown)
                    {
                        el.style.opacity = v;
                    }
                })
                .OnCompleted(() =>
                {
                    // Reopened before the fade ended: the overlay stays as ShowRiftMap left it.
                    if (mapShown)
                    {
                        return;
                    }
                    // Only a completed close hides the overlay. The inline opacity is cleared so
                    // that the next show starts from the stylesheet value.
                    e.style.display = DisplayStyle.None;
                    e.style.opacity = StyleKeyword.Null;
                });
        }

        /// <summary>Visuel. Reconstruit le plan de la carte : rails, nœuds, brume,
        /// position d'accueil et premiere selection.</summary>
        void RebuildMapContent()
        {
            // Clears all per-map state: node elements, pulse rings, rails, the node lookup and the
            // selection. railAnimated is set again below if any real road exists.
            mapNodesLayer.Clear();
            mapPulseNodes.Clear();
            mapRails.Clear();
            railAnimated = false;
            mapNodeEls.Clear();
            selectedNode = null;
            selectedNodeEl = null;
            cheminDetail.RemoveFromClassList("show");
            cheminHint.style.opacity = 1f;

            var nodes = boundMap.Nodes;
            var roads = boundMap.Roads;
            // True when any node's path offers more than two paths. RefreshMapVerticalArrows reads
            // it to decide whether the up and down buttons appear.
            mapHasWideFork = false;
            foreach (var x in nodes)
            {
                if (x.Path != null && x.Path.Paths != null && x.Path.Paths.Count > 2)
                {
                    mapHasWideFork = true;
                }
            }

            // The bounding box of all node local positions sets the plane size and the origin used
            // by ToPanel.
            float mnX = float.MaxValue, mxX = float.MinValue, mnY = float.MaxValue, mxY = float.MinValue;
            foreach (var n in nodes)
            {
                var p = n.LocalPos;
                mnX = Mathf.Min(mnX, p.x); mxX = Mathf.Max(mxX, p.x);
                mnY = Mathf.Min(mnY, p.y); mxY = Mathf.Max(mxY, p.y);
            }
            // With no nodes the extremes would stay at MaxValue and MinValue. Zeroing them gives a
            // plane of 2*MapPadding on each axis.
            if (nodes.Count == 0)
            {
                mnX = mxX = mnY = mxY = 0f;
            }

            float cmnX = mnX;
            float cmxY = mxY;
            // Scales local units by 0.35 and flips y, so a higher local y sits nearer the top,
            // then adds MapPadding. A node at (mnX+100, mxY-200) lands at (35+MapPadding,
            // 70+MapPadding).
            Vector2 ToPanel(Vector3 local)
            {
                return new Vector2((local.x - cmnX) * 0.35f + MapPadding, (cmxY - local.y) * 0.35f + MapPadding);
            }

            // Le plan epouse la grille, avec une marge autour des nœuds.
            mapContentSize = new Vector2((mxX - mnX) * 0.35f + 2f * MapPadding,
                                          (mxY - mnY) * 0.35f + 2f * MapPadding);
            // The content, the rail canvas and the node layer all get the same size, so rails and
            // nodes share one coordinate space.
            mapContent.style.width = mapContentSize.x;
            mapContent.style.height = mapContentSize.y;
            railCanvas.style.width = mapContentSize.x;
            railCanvas.style.height = mapContentSize.y;
            mapNodesLayer.style.width = mapContentSize.x;
            mapNodesLayer.style.height = mapContentSize.y;

            // Without a manager or a current rift, curPath is null and no road is marked as taken.
            var curPath = RiftMng.Instance != null && RiftMng.Instance.CurrentRift != null
                ? RiftMng.Instance.CurrentRift.FirstMapPath
                : null;

            var railDark = new Color(0.47f, 0.50f, 0.57f, 0.30f);

            foreach (var road in roads)
            {
                var a = ToPanel(road.OriginPos);
                var b = ToPanel(road.DestinationPos);
                // Fake roads are drawn as dim grey rails of width 4.5, without neon, pattern or
                // glow.
                if (road.IsFake)
                {
                    mapRails.Add(new Rail { A = a, B = b, Color = railDark, Width = 4.5f, Glow = false });
                }
                else
                {
                    // A road counts as taken when its LeftPath is the rift's first map path. Taken
                    // rails get alpha 0.95, width 5 and glow. Other rails get alpha 0.85 and width
                    // 4.5.
                    bool taken = curPath != null && road.LeftPath == curPath;
                    bool glow = false;
                    var color = RoadColor(road.RightPath, road.LeftPath);
                    if (taken)
                    {
                        color.a = 0.95f;
                        glow = true;
                    }
                    else
                    {
                        color.a = 0.85f;
                    }
                    var pattern = RailPattern(road.RightPath);
                    bool special = IsSpecialPath(road.RightPath);

                    // Set once any real road exists. A map with only fake roads leaves it false.
                    railAnimated = true;
                    mapRails.Add(new Rail
                    {
                        A = a,
                        B = b,
                        Color = color,
                        Width = taken ? 5f : 4.5f,
                        Glow = glow,
                        Neon = true,
                        Pattern = pattern,
                        Neural = true,
                        Special = special,
                        Prismatic = road.RightPath != null && road.RightPath.IsPrismatic
                    });
                }
            }
            // The rail canvas is asked to repaint only after mapRails is filled.
            railCanvas.MarkDirtyRepaint();

            // If no node is the origin, the home position falls back to the panel point (0,0).
            var currentPanelPos = Vector2.zero;
            // MinValue marks that no real node has been seen yet. The fog wall check below relies
            // on it.
            float maxRealX = float.MinValue;
            foreach (var n in nodes)
            {
                var p = ToPanel(n.LocalPos);
                var el = BuildCheminNode(n, p);
                mapNodesLayer.Add(el);
                // mapNodeEls maps each node to its element so the first selection can be found
                // after the loop.
                mapNodeEls[n] = el;
                if (n.UITKIsOrigin)
                {
                    currentPanelPos = p;
                }
                if (!n.IsFake && n.Path != null)
                {
                    maxRealX = Mathf.Max(maxRealX, p.x);
                }
            }

            // Mur de brume : de peu apres le dernier nœud reel jusqu'au fond du plan.
            if (maxRealX > float.MinValue)
            {
                // The fog begins 80 px past the rightmost real node and fills the rest of the
                // plane. With a 1000 px wide plane and maxRealX 700, fogX is 780 and the wall is
                // 220 px wide. It is hidden when less than 4 px would remain.
                float fogX = maxRealX + 80f;
                if (fogX < mapContentSize.x - 4f)
                {
                    mapFogWall.style.display = DisplayStyle.Flex;
                    mapFogWall.style.left = fogX;
                    mapFogWall.style.top = 0f;
                    mapFogWall.style.width = mapContentSize.x - fogX;
                    mapFogWall.style.height = mapContentSize.y;
                }
                else
                {
                    mapFogWall.style.display = DisplayStyle.None;
                }
            }
            else
            {
                mapFogWall.style.display = DisplayStyle.None;
            }

            // Centre par defaut : le point de depart a 28 % du cadre, a mi-hauteur.
            // Cadre pas encore mesure : repli sur 932x430.
            float vw = root.resolvedStyle.width > 0 ? root.resolvedStyle.width : 932f;
            float vh = root.resolvedStyle.height > 0 ? root.resolvedStyle.height : 430f;
            // Places the origin node at 28% of the frame width and half its height. With a 932x430
            // frame and the node at (60,150), the offset is (200.96, 65). SetMapTranslate may
            // still clamp it.
            mapHomeTranslate = new Vector2(vw * 0.28f - currentPanelPos.x,
                                             vh * 0.5f - currentPanelPos.y);
            SetMapTranslate(mapHomeTranslate);

            // Deja au point d'accueil : le bouton de recentrage n'a pas lieu d'etre.
            mapCenterBtn.style.display = DisplayStyle.None;

            MetroBind();

            // Selects the first clickable node in Nodes order. If no node is clickable, nothing is
            // selected.
            foreach (var n in nodes)
            {
                if (n.UITKIsClickable && mapNodeEls.TryGetValue(n, out VisualElement el))
                {
                    SelectNode(n, el);
                    break;
                }
            }
        }

        /// <summary>
        /// A prismatic side always gives white. Otherwise the colour comes from both rarities, and
        /// a null path counts as rarity 0.
        /// </summary>
        static Color RoadColor(RiftPath side, RiftPath other)
        {
            if (side != null && side.IsPrismatic)
            {
                return Color.white;
            }
            return RiftConfig.GetPathColor((RiftConfig.PATH_RARITIES)(side?.Rarity ?? 0),
                                           (RiftConfig.PATH_RARITIES)(other?.Rarity ?? 0));
        }

        /// <summary>Un nœud du chemin (<c>.rchemin-node</c>) : anneau, glyphe,
        /// recompenses, meteo, difficulte et nom.</summary>
        VisualElement BuildCheminNode(RiftMapUI.MapNode n, Vector2 pos)
        {
            // Fog wins for the state class, but cur stays true, so a fog origin still gets the
            // "YOU ARE HERE" label and the glow.
            bool fog = n.IsFake || n.Path == null;
            bool cur = n.UITKIsOrigin;
            bool clickable = n.UITKIsClickable;

            var dot = fog ? UITK.Hex("#7C8494") : n.UITKDotColor;

            var node = UITK.E("rchemin-node");
            node.style.left = pos.x;
            node.style.top = pos.y;

            // Exactly one state class is applied, with priority fog, then cur, then reach, then
            // future.
            if (fog) node.AddToClassList("fog");
            else if (cur) node.AddToClassList("cur");
            else if (clickable) node.AddToClassList("reach");
            else node.AddToClassList("future");

            if (cur)
            {
                node.Add(UITK.L("rchemin-here", T._("YOU ARE HERE")));
            }

            if (clickable)
            {
                // The halo ignores picking so that clicks pass through to the node.
                var halo = UITK.E("rchemin-halo");
                halo.pickingMode = PickingMode.Ignore;
                SetBorderColor(halo, UITK.Hex("#34C4D4"));
                node.Add(halo);
                PulseHalo(halo);
            }
            if (cur)
            {
                var glow = UITK.E("rchemin-glow");
                glow.pickingMode = PickingMode.Ignore;
                node.Add(glow);
                PulseGlow(glow);
            }

            // Ombre, encre puis anneau, dans cet ordre.
            var shadow = UITK.E("rch-shadow");
            shadow.pickingMode = PickingMode.Ignore;
            node.Add(shadow);
            var ink = UITK.E("rch-ink");
            ink.pickingMode = PickingMode.Ignore;
            node.Add(ink);

            // For the ring colour, cur comes before fog, unlike the class order above: gold for
            // the current node, grey for fog, and the node's dot colour otherwise.
            var ring = UITK.E("rchemin-ring");
            if (cur)
            {
                SetBorderColor(ring, UITK.Hex("#FFCC33"));
            }
            else if (fog)
            {
                SetBorderColor(ring, UITK.Hex("#5A616F"));
            }
            else
            {
                SetBorderColor(ring, dot);
            }
            node.Add(ring);

            // Les nœuds brumeux cachent la marque derriere un point d'interrogation.
            if (fog)
            {
                ring.Add(UITK.L("rchemin-q", "?"));
            }
            else
            {
                var glyph = n.UITKStageTypeSprite;
                if (glyph != null)
                {
                    var ic = UITK.E("rchemin-ic");
                    ic.style.backgroundImage = new StyleBackground(glyph);
                    if (cur)
                    {
                        ic.style.unityBackgroundImageTintColor = UITK.Hex("#FFCC33");
                    }
                    ring.Add(ic);
                }
            }

            // Un point par recompense, jusqu'a deux.
            if (!fog && !cur && n.Path.Rewards != null && n.Path.Rewards.Count > 0)
            {
                // n.Path is not null here because fog covers a null path. The dots are capped at
                // two, so five rewards still show two dots.
                int detailDots = Mathf.Min(n.Path.Rewards.Count, 2);
                var dots = UITK.E("rchemin-dots");
                dots.pickingMode = PickingMode.Ignore;
                for (int i = 0; i < detailDots; i++)
                {
                    dots.Add(UITK.E("rchemin-dot"));
                }
                node.Add(dots);
            }

            // Meteo et jauges de difficulte (0 a 5).
            if (!fog)
            {
                var meta = UITK.E("rchemin-meta");
                meta.pickingMode = PickingMode.Ignore;
                var weather = n.UITKWeatherSprite;
                if (weather != null)
                {
                    var wx = UITK.E("rchemin-wx");
                    wx.style.backgroundImage = new StyleBackground(weather);
                    meta.Add(wx);
                }
                // Difficulty is clamped to 0..5. One pip is cyan, two or three are gold, four or
                // five are red, and 0 shows no pips.
                int diff = Mathf.Clamp(n.Path.Stage.GetDifficultyIntensity(), 0, 5);
                if (diff > 0)
                {
                    Color pipColor = diff >= 4 ? UITK.Hex("#E8483C") :
                                 diff >= 2 ? UITK.Hex("#FFCC33") : UITK.Hex("#34C4D4");
                    for (int i = 0; i < diff; i++)
                    {
                        var pip = UITK.E("rchemin-pip");
                        pip.style.backgroundColor = pipColor;
                        meta.Add(pip);
                    }
                }
                // The meta row is added only when it holds a weather icon or at least one pip.
                if (meta.childCount > 0)
                {
                    node.Add(meta);
                }
            }

            // « ??? » en brumeux, le nom sinon.
            string label = fog ? "???" : NodeName(n);
            // The name takes the class suffix cur, reach or dim, in the same priority as the state
            // classes except for fog.
            var name = UITK.L($"rchemin-name{(cur ? " cur" : clickable ? " reach" : " dim")}", label);
            node.Add(name);

            // Every non-fog node can be selected, including future ones. StopPropagation keeps the
            // click from reaching ancestor handlers.
            if (!fog)
            {
                var captured = n;
                node.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    SelectNode(captured, node);
                });
            }
            if (clickable)
            {
                // Only clickable nodes get a pulsing ring, keyboard navigation and a focus handler
                // that scrolls them into view.
                var captured = node;
                mapPulseNodes.Add(ring);
                UITK.MakeNavigable(node);
                node.RegisterCallback<FocusEvent>(_ => EnsureNodeVisible(captured));
            }

            return node;
        }

        /// <summary>Visuel. Ramene un nœud focuse dans le visible du cadre.</summary>
        void EnsureNodeVisible(VisualElement node)
        {
            // An element with no panel, or a missing root, has no usable bounds to compare.
            if (node == null || node.panel == null || root == null)
                return;

            var view = root.worldBound;
            var b = node.worldBound;
            // NaN bounds or a frame width of 1 px or less mean layout has not resolved, so the
            // plane is not moved.
            if (float.IsNaN(b.x) || float.IsNaN(view.width) || view.width <= 1f)
                return;

            // Keeps a 90 px margin inside the frame. With the view's xMin at 0 and the node's xMin
            // at 40, outX is 50 and the plane moves right by 50. The left and top edges take
            // priority when both sides overflow.
            float outX = 0f, outY = 0f;
            if (b.xMin < view.xMin + 90f)       outX = view.xMin + 90f - b.xMin;
            else if (b.xMax > view.xMax - 90f)  outX = view.xMax - 90f - b.xMax;
            if (b.yMin < view.yMin + 90f)       outY = view.yMin + 90f - b.yMin;
            else if (b.yMax > view.yMax - 90f)  outY = view.yMax - 90f - b.yMax;

            // Seuil a 1 px : pas de deplacement pour un ecart sub-pixel.
            if (Mathf.Abs(outX) < 1f && Mathf.Abs(outY) < 1f)
                return;

            // The correction goes through SetMapTranslate, so it is clamped like any other move.
            SetMapTranslate(mapTranslate + new Vector2(outX, outY));
        }

        void SetMapTranslate(Vector2 t)
        {
            // The same 932x430 fallback as RebuildMapContent is used when the frame has not been
            // measured yet.
            float vw = root.resolvedStyle.width > 0 ? root.resolvedStyle.width : 932f;
            float vh = root.resolvedStyle.height > 0 ? root.resolvedStyle.height : 430f;
            // Borne le plan : au moins la marge, et la largeur/hauteur restante quand
            // la carte est plus petite que le cadre.
            float minX = Mathf.Min(vw - mapContentSize.x, 0f) - MapPadding;
            // For x the range is [min(vw-w,0)-P, P+max(0,vw-w)], where w is the plane width and P
            // is MapPadding. With vw 932 and w 2000, that gives [-1068-P, P]. With w 600 it gives
            // [-P, P+332], so a small map can move inside the frame.
            float maxX = MapPadding;
            float minY = Mathf.Min(vh - mapContentSize.y, 0f) - MapPadding;
            float maxY = MapPadding;
            mapTranslate = new Vector2(
                Mathf.Clamp(t.x, minX, maxX + Mathf.Max(0f, vw - mapContentSize.x)),
                Mathf.Clamp(t.y, minY, maxY + Mathf.Max(0f, vh - mapContentSize.y)));

            // mapPrevTranslate is updated on every call, so MetroOnPan gets the step actually
            // applied after clamping.
            Vector2 delta = mapTranslate - mapPrevTranslate;
            mapPrevTranslate = mapTranslate;

            mapContent.style.translate = new Translate(mapTranslate.x, mapTranslate.y);

            // The arrows get the same Y bounds that were used for the clamp.
            RefreshMapVerticalArrows(minY,
                maxY + Mathf.Max(0f, vh - mapContentSize.y));
            ParallaxMapLife(mapTranslate);
            MetroOnPan(delta);
        }

        /// <summary>Visuel. Les fleches haut/bas ne s'affichent que pour une voie
        /// large (plus de deux options) qui deborde verticalement ; chacune se grise
        /// quand plus rien ne bute dans son sens.</summary>
        void RefreshMapVerticalArrows(float loY, float hiY)
        {
            // Both arrow buttons are handled together, so the check on mapUpBtn stands for the
            // pair.
            if (mapUpBtn == null)
                return;
            // The arrows show only for a wide fork when the vertical clamp range is more than 1
            // px.
            bool shown = mapHasWideFork && hiY - loY > 1f;
            var mode = shown ? DisplayStyle.Flex : DisplayStyle.None;
            mapUpBtn.style.display = mode;
            mapDownBtn.style.display = mode;
            if (!shown)
                return;
            // Each arrow greys out within 0.5 px of its limit: up at the high bound, down at the
            // low bound.
            mapUpBtn.EnableInClassList("off", mapTranslate.y >= hiY - 0.5f);
            mapDownBtn.EnableInClassList("off", mapTranslate.y <= loY + 0.5f);
        }

        /// <summary>Visuel. Deplace le plan d'un demi-cadre vers le haut ou le bas.</summary>
        void StepMapVertical(int dir)
        {
            // With dir +1 the target offset is half a frame height lower, and with dir -1 half a
            // frame higher. The animation runs for 300 ms with OutCubic easing. Each frame goes
            // through SetMapTranslate, so a target past the limits stops at the clamp.
            float vh = root.resolvedStyle.height > 0 ? root.resolvedStyle.height : 430f;
            Vector2 from = mapTranslate;
            Vector2 to = new Vector2(mapTranslate.x, mapTranslate.y + dir * vh * 0.5f);
            mapContent.experimental.animation
                .Start(0f, 1f, 300, (el, t) => SetMapTranslate(Vector2.Lerp(from, to, t)))
                .Ease(Easing.OutCubic);
            // Le plan quitte le point d'accueil : le recentrage redevient possible.
            mapCenterBtn.style.display = DisplayStyle.Flex;
        }

        void OnMapPointerDown(PointerDownEvent e)
        {
            // The press only makes a pan candidate. A drag starts once the pointer has moved far
            // enough.
            MetroPanStart(new Vector2(e.position.x, e.position.y));
            mapPanCandidate = true;
            mapPanning = false;
            mapPanStart = new Vector2(e.position.x, e.position.y);
            mapTranslateStart = mapTranslate;
        }

        void OnMapPointerMove(PointerMoveEvent e)
        {
            if (!mapPanCandidate) return;
            var d = new Vector2(e.position.x, e.position.y) - mapPanStart;
            if (!mapPanning)
            {
                // 64 is 8 squared, so the threshold is 8 px of movement.
                if (d.sqrMagnitude < 64f) return; // sous 8 px, c'est encore un clic
                mapPanning = true;
                // The pointer is captured once dragging begins, so moves outside the viewport
                // still reach this handler.
                mapViewport.CapturePointer(e.pointerId);
            }
            // Glissement horizontal seul ; une fois le plan assez loin du point
            // d'accueil, le bouton de recentrage apparait.
            MetroPanTrack(new Vector2(e.position.x, e.position.y));
            // Only x follows the drag. y stays at the value it had when the press began.
            SetMapTranslate(new Vector2(mapTranslateStart.x + d.x, mapTranslateStart.y));
            // The recenter button appears once the plane is more than 40 px from home (1600 in
            // squared distance).
            if ((mapTranslate - mapHomeTranslate).sqrMagnitude > 40f * 40f)
            {
                mapCenterBtn.style.display = DisplayStyle.Flex;
            }
        }

        void OnMapPointerUp(PointerUpEvent e)
        {
            // Any release ends the candidate. A fling and the pointer release happen only after a
            // real drag.
            mapPanCandidate = false;
            if (mapPanning)
                MetroFling(); // lache en vol : la carte plane encore
            if (mapPanning && mapViewport.HasPointerCapture(e.pointerId))
            {
                mapViewport.ReleasePointer(e.pointerId);
            }
            // mapPanning is cleared in a deferred callback with delay 0 instead of at once, so it
            // stays true for the rest of this release.
            UITK.Once(mapViewport, () =>
            {
                mapPanning = false;
            }, 0);
        }

        void OnMapCenter()
        {
            // Retour anime (400 ms) au point d'accueil.
            mapCenterBtn.style.display = DisplayStyle.None;
            // from and to are captured now. The 400 ms OutCubic move goes through SetMapTranslate
            // on each frame, so the clamp applies.
            var from = mapTranslate;
            var to = mapHomeTranslate;
            mapContent.experimental.animation
                .Start(0f, 1f, 400, (el, t) => SetMapTranslate(Vector2.Lerp(from, to, t)))
                .Ease(Easing.OutCubic);
        }

        /// <summary>Legende, prop du bouton <b>?</b>.</summary>
        void ToggleMapLegend()
        {
            // The legend's visibility follows the flag, and each call inverts it.
            mapLegendShown = !mapLegendShown;
            cheminScrim.style.display = mapLegendShown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void LegendSection(string title)
        {
            cheminLegendList.Add(UITK.L("rchemin-legsec", title));
        }

        void LegendRow(VisualElement mark, string name, string desc)
        {
            // A row is a mark followed by a text block. The description line is added only when
            // desc is neither null nor empty.
            var row = UITK.E("rchemin-legrow");
            row.Add(mark);
            var text = UITK.E("rchemin-legtext");
            text.Add(UITK.L("rchemin-legname", name));
            if (!string.IsNullOrEmpty(desc))
            {
                text.Add(UITK.L("rchemin-legdesc", desc));
            }
            row.Add(text);
            cheminLegendList.Add(row);
        }

        void LegendIcon(string sprite, string name, string desc)
        {
            var mark = UITK.E("rchemin-legglyph");
            // The sprite is loaded from Resources under UITK/RiftMap/. If it is not found, the row
            // keeps an empty glyph frame.
            var tex = Resources.Load<Sprite>("UITK/RiftMap/" + sprite);
            if (tex != null)
            {
                var ic = UITK.E("rchemin-legglyph-ic");
                ic.style.backgroundImage = new StyleBackground(tex);
                mark.Add(ic);
            }
            LegendRow(mark, name, desc);
        }

        void LegendRail(Color c, string name, string desc)
        {
            var sw = UITK.E("rchemin-legsw");
            sw.style.backgroundColor = c;
            LegendRow(sw, name, desc);
        }

        void LegendPattern(string tex, string name, string desc)
        {
            var sw = UITK.E("rchemin-legsw");
            // If the pattern texture cannot be loaded, a plain white swatch is used instead.
            var pattern = LoadRailPattern(tex);
            if (pattern != null)
            {
                sw.style.backgroundImage = new StyleBackground(pattern);
            }
            else
            {
                sw.style.backgroundColor = Color.white;
            }
            LegendRow(sw, name, desc);
        }

        void LegendRing(Color border, string name, string desc)
        {
            var sw = UITK.E("rchemin-legglyph rchemin-legring");
            SetBorderColor(sw, border);
            LegendRow(sw, name, desc);
        }

        void LegendPips(Color c, int n, string name, string desc)
        {
            // Draws n pips of one colour. With n of zero or less, the mark is empty.
            var mark = UITK.E("rchemin-legpips");
            for (int i = 0; i < n; i++)
            {
                var pip = UITK.E("rchemin-pip");
                pip.style.backgroundColor = c;
                mark.Add(pip);
            }
            LegendRow(mark, name, desc);
        }
    }
}
