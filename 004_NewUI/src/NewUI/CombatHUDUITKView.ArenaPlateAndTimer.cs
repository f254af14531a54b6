using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        #region ── Big effects (UI.Foundation — no combat logic changes) ───────────────────

        // Flies a sprite (or a dot) from the side's life or pillz counter to a world position.
        // onArrive runs when it lands, or at once when nothing can be flown.
        public void FlyFromCounter(bool isPlayer, bool isLife, Vector3 toWorld, Sprite sprite, Action onArrive = null)
        {
            // Flies LAUNCH at the side HUD's current counter widget.
            if (!built || root == null) { onArrive?.Invoke(); return; }
            var s = isPlayer ? player : opponent;
            var dest = isLife ? s?.lifeLbl : s?.pillzLbl;
            if (dest == null || !WorldAnchor.WorldToPanel(FightCam, toWorld, root, out var to))
            { onArrive?.Invoke(); return; }

            var fly = UITK.E("chud-fly");
            // Without a sprite, the "dot" class styles a plain dot instead.
            if (sprite != null) fly.style.backgroundImage = new StyleBackground(sprite);
            else fly.AddToClassList("dot");
            fly.pickingMode = PickingMode.Ignore;
            fly.style.position = Position.Absolute;
            fly.style.translate = FxCenter;
            // The flight starts at the counter's center in panel space, and FxCenter offsets the
            // element so it is centred on that point.
            Vector2 from = dest.worldBound.center;
            fly.style.left = from.x; fly.style.top = from.y;
            root.Add(fly);
            fly.experimental.animation.Start(0f, 1f, 300, (e, t) =>
            {
                e.style.left = Mathf.Lerp(from.x, to.x, t);
                e.style.top = Mathf.Lerp(from.y, to.y, t);
            }).Ease(Easing.OutQuad).OnCompleted(() => { fly.RemoveFromHierarchy(); onArrive?.Invoke(); });
        }

        public void SetLifeBarTint(bool isPlayer, LifeTint tint)
        {
            if (!built) return;
            var s = isPlayer ? player : opponent;
            if (s?.lifeFill == null) return;
            // The tint classes are exclusive. LifeTint values other than Poison and Heal clear
            // both classes.
            foreach (var el in new[] { s.lifeFill, s.heart })
            {
                if (el == null) continue;
                el.EnableInClassList("poison", tint == LifeTint.Poison);
                el.EnableInClassList("heal", tint == LifeTint.Heal);
            }
            SetStatus(s, true,
                tint == LifeTint.Heal ? StatusKind.Heal
                : tint == LifeTint.Poison ? StatusKind.Poison
                : StatusKind.None);
        }

        // Holds a glow of the status colour under the life bar (life) or the pillz pill; None hides it.
        void SetStatus(SideHUD s, bool life, StatusKind kind)
        {
            var host = life ? s?.lifebar : s?.pillzPill;
            if (host == null) return;
            var glow = life ? s.lifeStatusGlow : s.pillzStatusGlow;
            if (kind == StatusKind.None) { if (glow != null) glow.style.display = DisplayStyle.None; return; }
            if (glow == null)
            {
                glow = UITK.E("chud-status-glow");
                glow.pickingMode = PickingMode.Ignore;
                glow.style.position = Position.Absolute;
                glow.style.left = glow.style.right = glow.style.top = glow.style.bottom = -6f;
                glow.style.backgroundImage = new StyleBackground(GlowTexture());
                host.Insert(0, glow);
                if (life) s.lifeStatusGlow = glow; else s.pillzStatusGlow = glow;
            }
            glow.style.unityBackgroundImageTintColor = kind == StatusKind.Poison ? StatusPoison : kind == StatusKind.Heal ? StatusHeal
                : kind == StatusKind.Dope ? CfxPillz : UITK.Hex("#C86BF2");
            glow.style.display = DisplayStyle.Flex;
        }
        #endregion
        #region ── Arena plate: presentation piece stored here; timing under FightHudScreen ──

        // The center plate is rendered into the arena, so clicks go to a separate
        // hit element on the HUD panel that covers the plate's rect.
        void EnsureCenterHit()
        {
            // Created only once and reused on later syncs.
            if (centerHit != null) return;
            centerHit = UITK.E("chud-center-hit");
            centerHit.pickingMode = PickingMode.Position;
            centerHit.style.position = Position.Absolute;
            centerHit.style.display = DisplayStyle.None;
            centerHit.tooltip = T._("Journal");
            centerHit.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                UITK.ClickSFX(centerHit);
                ToggleNarration();
            });
            // Kept below pbScrim when it is present.
            if (pbScrim != null && pbScrim.parent == root) root.Insert(root.IndexOf(pbScrim), centerHit);
            else root.Add(centerHit);
        }

        // Mirrors the center plate onto its laid-out rect. While the info panel or the
        // Pillzbox is open the hit area is hidden.
        void SyncCenterHit(Camera cam, Vector3 platePos, float hudScale)
        {
            EnsureCenterHit();
            var plate = centerBox?.Q(null, "chud-center-plate");
            bool on = centerWorldQuad != null && centerWorldQuad.enabled && plate != null &&
                      plate.worldBound.width > 1f && !InfoOrPillzboxOpen;
            if (on)
            {
                // Plate position on screen, converted to panel units by hudScale.
                Vector3 screen = cam.WorldToScreenPoint(platePos);
                // Screen y counts up from the bottom while panel top counts down, so it is flipped
                // before dividing by hudScale to get panel units.
                float fromTop = (Screen.height - screen.y) / hudScale;
                // The strip is centred on the plate position, so half its height is subtracted.
                // The plate's own worldBound is then added on top.
                float ly = fromTop - CENTER_WORLD_STRIP_H * 0.5f;
                Rect wb = plate.worldBound;
                centerHit.style.left = wb.x;
                centerHit.style.top = ly + wb.y;
                centerHit.style.width = wb.width;
                centerHit.style.height = wb.height;
            }
            centerHit.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
        void BuildCenter()
        {
            centerBox = UITK.E("chud-center");
            // Pointer-transparent box; only the plate takes clicks.
            centerBox.pickingMode = PickingMode.Ignore;

            var plate = UITK.E("chud-center-plate chud-plate");
            plate.pickingMode = PickingMode.Position;
            plate.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                UITK.ClickSFX(plate);
                ToggleNarration();
            });

            // Journal icon.
            centerLogIcon = UITK.L("fas chud-center-log", "\uF15C");
            centerLogIcon.pickingMode = PickingMode.Ignore;
            plate.Add(centerLogIcon);
            // Round, turn and timer share one line.
            centerRoundLbl = UITK.L("chud-center-lbl");
            plate.Add(centerRoundLbl);
            centerTurnSep = UITK.E("chud-center-dot"); plate.Add(centerTurnSep);
            centerTurnLbl = UITK.L("chud-center-turn");
            plate.Add(centerTurnLbl);
            plate.Add(UITK.E("chud-center-dot"));
            centerTimerLbl = UITK.L("chud-center-lbl chud-center-timer");
            plate.Add(centerTimerLbl);
            // Gold glow, shown only on the local player's turn.
            centerGlow = UITK.AddGlow(plate, UITK.GlowGold, 16f, 10f, PbFxPixelShare);
            centerGlow.style.display = DisplayStyle.None;

            centerBox.Add(plate);
            centerBox.style.display = DisplayStyle.None;
            SetCenterTurn(null, false);
        }

        // Whether the center strip is shown; the state is kept by the hud.
        bool centerShown => hud.CenterShown;
        void BuildCenterWorldDoc()
        {
            // Any current strip is torn down first, so a rebuild never holds two textures or panel
            // clones.
            DestroyCenterWorld();
            // Remove any plate left over from an earlier build.
            foreach (var ldoc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (ldoc.gameObject.name == "CHUDCenterPlate")
                    UnityEngine.Object.Destroy(ldoc.gameObject);

            var panelSrc = UnityEngine.Resources.Load<PanelSettings>("UITK/CombatWorldPanelSettings");
            if (panelSrc == null) return;

            // Dedicated GameObject on the lowest layer the fight camera renders.
            var go = new GameObject("CHUDCenterPlate");
            var cam = FightCam;
            // With no fight camera, the plate falls back to this component's own layer.
            go.layer = cam != null ? LowestLayer(cam.cullingMask) : gameObject.layer;

            // The panel settings are cloned so that changing the target texture and scale never
            // touches the loaded asset.
            centerWorldPanel = UnityEngine.Object.Instantiate(panelSrc);
            centerWorldPanel.hideFlags = HideFlags.DontSave;
            centerWorldPanel.clearColor = true;
            centerWorldPanel.colorClearValue = Color.clear;
            // Starts as a 4x4 placeholder. SyncCenterWorld resizes it once the HUD layout is
            // known.
            centerWorldTex = new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32)
                { name = "CHUDCenterPlate" };
            centerWorldPanel.targetTexture = centerWorldTex;

            // Document that renders the center strip into the texture.
            centerWorldDoc = go.AddComponent<UIDocument>();
            centerWorldDoc.panelSettings = centerWorldPanel;
            centerWorldRoot = centerWorldDoc.rootVisualElement;
            if (centerWorldRoot == null) { DestroyCenterWorld(); return; }
            // Fight theme → the .chud/.chud-center rules fire inside it.
            if (themeStyleSheet != null) centerWorldRoot.styleSheets.Add(themeStyleSheet);
            // Platform palette styles.
            UR.Bootstrap.PlatformStyles.Add(centerWorldRoot);
            centerWorldRoot.AddToClassList("wa-overlay");
            centerWorldRoot.AddToClassList("chud");
            // Copy the host's layout-mode classes so the strip is styled the same way.
            foreach (string k in new[] { "chud--land", "chud--mob", "chud--compact" })
                centerWorldRoot.EnableInClassList(k, root.ClassListContains(k));
            // Clicks go to the hit element placed by SyncCenterHit.
            centerWorldRoot.pickingMode = PickingMode.Ignore;

            // Builtin quad child shows the texture; it is sized in SyncCenterWorld.
            var mq = new GameObject("Quad");
            mq.layer = go.layer;
            mq.transform.SetParent(go.transform, false);
            mq.AddComponent<MeshFilter>().sharedMesh = UnityEngine.Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            centerWorldQuad = mq.AddComponent<MeshRenderer>();
            centerWorldQuad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            centerWorldQuad.receiveShadows = false;
            centerWorldQuad.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            var mat = UnityEngine.Resources.Load<Material>("UITK/CenterPlate");
            // Sorted behind renderers at the default order.
            centerWorldQuad.sortingOrder = -5;
            // Parent under the arena when there is one.
            var floorSrc = CombatHUDUITKView.FightGame.Arena;
            // worldPositionStays is true, so the later world-space placement is unaffected by the
            // arena transform.
            if (floorSrc != null) go.transform.SetParent(floorSrc, true);
            // Own material copy, so the shared asset is never modified.
            centerWorldQuad.material = mat != null ? new Material(mat) : new Material(Shader.Find("Sprites/Default"));
            centerWorldQuad.sharedMaterial.mainTexture = centerWorldTex;
            // Hidden until SyncCenterWorld places it.
            centerWorldQuad.enabled = false;

            SyncCenterWorld();
        }

        // Tears down the arena plate: its material copy, the container object (with the quad
        // child), the render texture and the panel settings clone.
        // Also called before a rebuild and when a build fails.
        void DestroyCenterWorld()
        {
            // Only the material copy made in BuildCenterWorldDoc is destroyed here. The loaded
            // asset is never assigned directly.
            if (centerWorldQuad != null && centerWorldQuad.sharedMaterial != null)
                UnityEngine.Object.Destroy(centerWorldQuad.sharedMaterial);
            if (centerWorldDoc != null)   // container object; takes the quad child with it
                UnityEngine.Object.Destroy(centerWorldDoc.gameObject);
            // The GPU memory is released before the texture object is destroyed.
            if (centerWorldTex != null) { centerWorldTex.Release(); UnityEngine.Object.Destroy(centerWorldTex); }
            if (centerWorldPanel != null) UnityEngine.Object.Destroy(centerWorldPanel);
            centerWorldDoc = null; centerWorldRoot = null; centerWorldPanel = null;
            centerWorldTex = null; centerWorldQuad = null;
        }

        static int LowestLayer(int mask)
        {
            // Returns the index of the lowest set bit. For example, a mask of 0b1100 gives 2. An
            // empty mask gives 0.
            for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        // Sizes the strip texture to the HUD, places the plate in front of the fight camera
        // and updates its hit area.
        void SyncCenterWorld()
        {
            if (root == null || centerBox == null) return;
            if (centerWorldDoc == null)
            {
                // First build: wait until the root is laid out, then move the center box
                // into the strip document.
                if (centerBox.parent != null || !(root.layout.width > 0f) || !(root.layout.height > 0f)) return;
                BuildCenterWorldDoc();
                (centerWorldRoot ?? root).Add(centerBox);
                if (centerWorldDoc == null) return;
            }
            var cam = FightCam;
            // The plate placement and the pixel math below assume a perspective projection.
            if (cam == null || cam.orthographic) return;       // fight runs a perspective maincamera
            float w = root.layout.width, h = root.layout.height;
            if (!(w > 0f) || !(h > 0f) || Screen.height <= 0) return;
            // Screen pixels per panel unit. For example, a 1080 px screen with a 540-unit root
            // gives 2, so the texture gets two pixels per panel unit.
            float hudScale = Screen.height / h;
            // Rounds up and never goes below 4x4, so a zero-size texture is never created. The
            // strip height is a fixed panel height scaled the same way.
            int texW = Mathf.Max(4, Mathf.CeilToInt(w * hudScale));
            int texH = Mathf.Max(4, Mathf.CeilToInt(CENTER_WORLD_STRIP_H * hudScale));
            // The texture is only recreated when the size changes. The new one is attached to both
            // the panel and the material before the old one is released, so neither keeps using a
            // freed texture.
            if (centerWorldTex.width != texW || centerWorldTex.height != texH)
            {
                // Swap in a texture of the new size, then free the old one.
                var old = centerWorldTex;
                centerWorldTex = new RenderTexture(texW, texH, 0, RenderTextureFormat.ARGB32)
                    { name = "CHUDCenterPlate" };
                centerWorldPanel.targetTexture = centerWorldTex;
                centerWorldQuad.sharedMaterial.mainTexture = centerWorldTex;
                old.Release();
                UnityEngine.Object.Destroy(old);
            }
            // Render the strip at screen-pixel density.
            centerWorldPanel.scale = hudScale;
            centerWorldRoot.style.width = w;
            centerWorldRoot.style.height = CENTER_WORLD_STRIP_H;

            // Depth along the view axis of a point one unit below the card plane.
            float z = CombatHUDUITKView.FightGame.CardsPlaneY(1f);
            var t = cam.transform;
            // Depth is the distance along the camera's forward axis to a point at the camera's own
            // x and z, one unit below the card plane. It is taken along forward rather than as a
            // straight distance, because the plate is placed at that forward distance.
            float depth = Vector3.Dot(new Vector3(t.position.x, z - 1f, t.position.z) - t.position, t.forward);
            if (depth <= cam.nearClipPlane) { centerWorldQuad.enabled = false; return; }
            // Height of one screen pixel in world units at that depth, from the vertical field of
            // view. For example, at depth 10 with a 60° FOV on a 1080 px screen,
            // 2·10·tan(30°)/1080 ≈ 0.0107 world units per pixel.
            float worldPerPx = 2f * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height;
            var pos = t.position + t.forward * depth;
            // Mob layout: shift along camera-up to the gap between the two card rows.
            if (root.ClassListContains("chud--mob")
                && TryRowGapWorld(CombatHUDUITKView.FightGame.Scene, out var gap))
            {
                Vector3 d = gap - t.position;
                float ahead = Vector3.Dot(d, t.forward);            // same depth → same px ratio
                // The row gap is projected along its ray onto the plate's depth plane, scaled by
                // depth/ahead. Only the camera-up part of that offset is applied, so the plate
                // stays at the same depth and keeps its pixel ratio. A gap behind the near plane
                // is ignored.
                if (ahead > cam.nearClipPlane) pos += t.up * Vector3.Dot(t.position + d * (depth / ahead) - pos, t.up);
            }
            centerWorldDoc.transform.SetPositionAndRotation(pos, t.rotation);
            // One texture pixel covers one screen pixel at this depth.
            centerWorldQuad.transform.localScale =
                new Vector3(texW * worldPerPx, texH * worldPerPx, 1f);
            // The quad is shown only while both the HUD root and the center strip are shown. Its
            // scale and position are still updated while it is hidden.
            centerWorldQuad.enabled = rootShown && centerShown;
            SyncCenterHit(cam, pos, hudScale);
        }

        // Arena center = mid-gap of the two rows.
        static bool TryRowGapWorld(BattleScene bs, out Vector3 gap)
        {
            gap = default;
            if (bs == null) return false;
            var pc = bs.PlayerCards; var oc = bs.OpponentCards;
            if (pc == null || oc == null || pc.Length == 0 || oc.Length == 0
                || pc[0] == null || oc[0] == null) return false;
            var pr = pc[0].transform.parent; var or = oc[0].transform.parent;
            if (pr == null || or == null) return false;
            gap = (pr.position + or.position) * 0.5f;
            return true;
        }

        // Mob layout: when the ident box reaches past its card row's outer edge it switches
        // to the flat form; if the flat form still overlaps, its width is capped so it
        // clears the edge.
        void FitIdentToBoard(CombatHUDUITKView.SideHUD s, bool isPlayer)
        {
            if (s?.ident == null || root?.panel == null || Screen.width <= 0) return;
            bool flat = false;
            float cap = float.NaN;
            bool mob = root.ClassListContains("chud--mob");
            if (mob && TryRowOuterEdge(isPlayer, out float edgeX, out float outerY))
            {
                // Converts screen pixels to panel units. The edge's y is measured from the bottom
                // of the screen, then flipped to count from the top.
                float panelPerPx = root.panel.visualTree.layout.width / Screen.width;
                float wx = edgeX * panelPerPx;                // screen px → panel space
                float wyFromBottom = (Screen.height - outerY) * panelPerPx;
                // worldBound.* is stale/NaN for the first frames: never latch on that.
                var wb = s.ident.worldBound;
                if (!float.IsNaN(wb.xMin) && wb.width > 0f)
                {
                    bool hadFlat = s.ident.ClassListContains(IDENT_FLAT);
                    // The full form's height is recorded only while the ident is not flat. Once it
                    // is flat, the last full height is kept.
                    if (!hadFlat) s.fullIdentH = wb.height;   // height of the full form
                    // The full-height box is tested against the row edge: the player's box grows
                    // up from the bottom, and the opponent's box grows down from the top.
                    if (isPlayer ? wb.yMax - s.fullIdentH < wyFromBottom : wb.yMin + s.fullIdentH > wyFromBottom)
                    {
                        flat = true;
                        bool fused = isPlayer ? wb.yMin < wyFromBottom : wb.yMax > wyFromBottom;
                        if (hadFlat && fused)
                            cap = Mathf.Max(120f, isPlayer
                                ? wb.xMax - wx - 6f         // cap's right edge → the edge
                                : wx - wb.xMin - 6f);       // the edge → cap's left edge
                    }
                }
            }
            // Once flat, the ident stays flat.
            if (flat) identFlatLatched = true;
            s.ident.EnableInClassList(IDENT_FLAT, mob && identFlatLatched);
            // Nothing is written when there was no cap before and there is still none.
            if (float.IsNaN(cap) && float.IsNaN(s.lastIdentCap)) return;
            if (!float.IsNaN(cap) && !float.IsNaN(s.lastIdentCap)
                && Mathf.Abs(cap - s.lastIdentCap) < 1f) return;   // noise floor
            // A missing cap is stored as NaN, so the next clear or change compares correctly.
            s.lastIdentCap = cap;
            if (float.IsNaN(cap))
            {
                s.ident.style.maxWidth = StyleKeyword.Null;
                s.ident.style.minWidth = StyleKeyword.Null;        // back to the stylesheet values
                s.ident.RemoveFromClassList("chud-ident--tight");
                return;
            }
            s.ident.style.maxWidth = cap;
            s.ident.EnableInClassList("chud-ident--tight", cap <= 121f);   // at the 120 floor, plus rounding
            // The minimum width never goes above the cap, which is at most 170.
            s.ident.style.minWidth = Mathf.Min(cap, 170f);
        }

        // Screen-space outer edge of a side's card row: rightmost x and lowest y for the
        // player, leftmost x and highest y for the opponent.
        static bool TryRowOuterEdge(bool isPlayer, out float screenX, out float screenY)
        {
            screenX = 0f; screenY = 0f;
            var cam = CombatHUDUITKView.FightGame.FightCamera;
            var cards = CombatHUDUITKView.FightGame.RowCards(isPlayer);
            if (cam == null || cards == null) return false;
            bool any = false;
            foreach (var c in cards)
            {
                if (c == null || c.transform.parent == null) continue;
                var bc = c.GetComponent<BoxCollider>();
                if (bc == null) continue;
                // Half the card width in world units, taken from the collider size and the
                // absolute lossy scale. Mirrored scales still give a positive width.
                float hx = bc.size.x * Mathf.Abs(c.transform.lossyScale.x) * 0.5f;
                Vector3 p = c.transform.parent.position;
                float sx = cam.WorldToScreenPoint(p + Vector3.right * (isPlayer ? hx : -hx)).x;
                // The first card seeds the running extreme. Later cards only widen it.
                screenX = any ? (isPlayer ? Mathf.Max(screenX, sx) : Mathf.Min(screenX, sx)) : sx;
                float hz = bc.size.y * Mathf.Abs(c.transform.lossyScale.y) * 0.5f;
                // The collider's y extent is laid along world z, because the cards lie flat. The
                // player's row uses its near edge and the opponent's row its far edge.
                float sy = cam.WorldToScreenPoint(p + Vector3.forward * (isPlayer ? -hz : hz)).y;
                screenY = any ? (isPlayer ? Mathf.Min(screenY, sy) : Mathf.Max(screenY, sy)) : sy;
                any = true;
            }
            return any;
        }

        void BuildRibbon()
        {
            ribbon = UITK.E("chud-ribbon");
            // Pointer-transparent so clicks reach the bars below.
            ribbon.pickingMode = PickingMode.Ignore;
            ribbon.Add(UITK.E("chud-ribbon-line left"));

            ribbonLbl = UITK.L("chud-ribbon-lbl");
            ribbon.Add(ribbonLbl);

            ribbon.Add(UITK.E("chud-ribbon-line right"));
            ribbon.style.display = DisplayStyle.None;
            root.Add(ribbon);
        }

        #endregion
        #region ── Round / timer / turn indicator ──────────────────────────────────────────

        // Shows the round on the center plate and the Pillzbox, resets the timer and the
        // lifebars, and plays the round call when the hud asks for it.
        public void ShowRound(int round, int maxRound)
        {
            if (!built) return;
            var cue = hud.ShowRound(round, maxRound);
            // A new round brings the center strip back.
            if (centerBox != null) centerBox.style.display = DisplayStyle.Flex;
            pbRound = round;
            pbMaxRound = maxRound;
            RefreshPillzboxRound();
            centerRoundLbl.text = $"{T._("Round").ToUpper()} {round} / {maxRound}";
            // The timer is reset as not urgent, so a clock that was urgent in the last round does
            // not carry over.
            SetTimer("--:--", false); // fresh round must stop a still-urgent clock from the last one

            MendLifebars();

            // With cue None, the narration and the round call are skipped, but the round is still
            // recorded with the hud.
            if (cue != UR.Game.Screens.FightHudScreen.RoundCue.Quiet)
            {
                if (cue == UR.Game.Screens.FightHudScreen.RoundCue.First) NarrationReset();
                else NarrationDropFrom(round);

                FxRoundCall($"{T._("Round").ToUpper()} {round}");
            }
            hud.RoundCalled(round);
        }

        int lastCalledRound => hud.LastCalledRound;
        public void SetTimer(string timeText, bool urgent)
        {
            if (!built) return;
            hud.SetTimer(timeText, urgent);
        }
        void RenderTimer()
        {
            centerTimerLbl.text = hud.TimerText;
            centerTimerLbl.EnableInClassList("urgent", hud.TimerUrgent);
            if (cityClock != null)
                cityClock.style.display = CombatHUDUITKView.FightGame.FightClock ? DisplayStyle.Flex : DisplayStyle.None;
            pbTimerText = hud.TimerText;
            RefreshPillzboxTimer();
        }

        // The Pillzbox name line shows the time left.
        void RefreshPillzboxTimer()
        {
            if (pbNameLbl == null) return;
            pbNameLbl.text = string.Format(T._("Time left : {0}"), pbTimerText).ToUpperInvariant();
        }

        /// <summary>Shows whose turn it is on the center plate (null or empty clears it).
        /// The glow marks the local player's turn.</summary>
        void SetCenterTurn(string text, bool mine)
        {
            if (centerTurnLbl == null) return;
            // Both null and empty text hide the label, the separator and the glow.
            bool show = !string.IsNullOrEmpty(text);
            centerTurnLbl.text = show ? text.ToUpper() : "";
            centerTurnLbl.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            centerTurnSep.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            // Color class per side.
            centerTurnLbl.EnableInClassList("mine", show && mine);
            centerTurnLbl.EnableInClassList("opp", show && !mine);
            if (centerGlow != null) centerGlow.style.display = show && mine ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void HideTopbarTimer()
        {
            if (!built) return;
            hud.HideCenter();
            if (centerBox != null) centerBox.style.display = DisplayStyle.None;
            if (ribbon != null) ribbon.style.display = DisplayStyle.None;
        }

        #endregion
        #region ── Pillzbox ────────────────────────────────────────────────────────────────

        // Rescales the Pillzbox type and pieces to its current base size.
        void ScalePillzbox(float baseW, float baseH)
        {
            // Skips the sizing while the layout is unset (NaN) or collapsed to 1 unit or less.
            if (float.IsNaN(baseW) || float.IsNaN(baseH) || baseW <= 1f || baseH <= 1f) return;
            // All type sizes and offsets scale by the panel width relative to the art width, so a
            // panel at half the art width halves them.
            float k = baseW / PbArtW;

            // Type sizes scale with the panel width.
            SetType(pbNameLbl, PbTypeName * k, 0);
            SetType(pbFuryLbl, PbTypeFuryLbl * k, 0);
            SetType(pbFurySubA, PbTypeFuryLbl * k, 0);
            SetType(pbFuryCost, PbTypeFurySub * k, 0);
            SetType(pbFurySubB, PbTypeFurySub * k, 0);
            SetType(pbAtkLbl, 34f * k, 0);
            SetType(pbDmgLbl, 34f * k, 0);
            SetType(pbAtkSub, PbTypeStatSub * k, 0);
            SetType(pbAtk, PbTypeBig * k, PbLiftBig);
            SetType(pbDmg, PbTypeBig * k, PbLiftBig);
            SetType(pbOk, PbTypeOk * k, PbLiftCta);
            SetType(pbRoundLbl, 34f * k, 0.147f);

            pbBarH = baseH * PbBarInnerH;
            ScaleNotches();
            if (pbFuryPill != null)
            {
                // Round fury pill sized to its type.
                float r = PbTypeFurySub * k * 1.4f;
                pbFuryPill.style.width = r;
                pbFuryPill.style.height = r;
            }

            // Vertical positions scale by height instead, so the flame keeps its place if the
            // aspect ratio changes.
            float ph = baseH / PbArtH;
            if (pbFuryBox != null)
            {
                // Flame box: height from the panel height, width by the flame aspect,
                // centred on its anchor point.
                float fh = 48.75f * ph, fw = fh * PbFuryFlameAspect;
                pbFuryBox.style.width = fw;
                pbFuryBox.style.height = fh;
                // The art anchor point is turned into a top-left position by subtracting half the
                // box size.
                pbFuryBox.style.left = 64.493286f * k - fw * 0.5f;
                pbFuryBox.style.top = 56.99936f * ph - fh * 0.5f;
            }
            if (pbFuryLbl != null) pbFuryLbl.style.marginLeft = PbFuryLblX * k;
            if (pbNameLbl != null) pbNameLbl.style.marginLeft = PbNamePad * k;
            if (pbFurySubA != null) pbFurySubA.style.marginLeft = 14f * k;
            if (pbFurySub != null) pbFurySub.style.marginLeft = PbFuryGapSub * k;

            LayoutPillzboxFury(pbPanel.style.height.value.value);

            ApplyPbDebugOutlines();
        }

        #endregion
    }
}
