/*
 * Animates the rift HUD's metro stage map and drives the in-run chrome around it. Impulse kicks a
 * node and spreads a weaker push to nearby nodes. MetroTick runs on the scheduled mTick and
 * advances the spring bodies, the horizontal fling pan and the unfold/fold timers. It then hands
 * off to MetroTickApply, which writes each node's translate, scale and opacity and moves the rail
 * endpoints that PaintMetroLine strokes. Presenter change flags choose which parts re-render, and
 * Relayout resets cached layout values. The run chrome is built once, then ticked with battleLive;
 * OnDestroy restores the legacy settings buttons and drops the key bindings and presenter
 * subscription.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR;
using UR.Game.Screens;
using UR.Game.Screens.RiftHud;

namespace NewUI
{
    /// <summary>
    /// The unified rift HUD in UI Toolkit: stage card, side info plates, claim button, fight
    /// button, run buttons and the stage map. Rendering only — state comes from the shared
    /// presenter; layout changes and bursts fan out through RiftHud.
    /// </summary>
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        // ---------------------------------------------------------------------------------
        // Metro map motion — spring bodies, fling, unfold/fold and the painted rail lines.

        void Impulse(int i, Vector2 v, int hops)
        {
            var theme = Theme.Active;
            // Does nothing when theme physics is off or the index is outside the live bodies, so
            // callers may pass any node index.
            if (!theme.Physics || i < 0 || i >= mCount) return;
            // The struck node takes the full velocity. Neighbours found below take the same
            // magnitude scaled down per hop.
            mBodies[i].Vel += v;
            float strength = v.magnitude;
            int head = 0, tail = 0;
            // Breadth-first search over mAdj using the shared static buffers s_bfs (queue) and
            // s_depth (hop count, -1 = unvisited). That is why depths are reset for the first
            // mCount entries on every call.
            s_bfs[tail++] = i;
            int[] depth = s_depth;
            for (int n = 0; n < mCount && n < depth.Length; n++) depth[n] = -1;
            depth[i] = 0;
            while (head < tail)
            {
                int cur = s_bfs[head++];
                // Nodes at the hop limit are still pushed but not expanded. With hops = 2, direct
                // neighbours and their neighbours move, and nothing further does.
                if (depth[cur] >= hops) continue;
                foreach (int k in mAdj[cur])
                {
                    // Skips nodes already visited, nodes beyond the depth buffer, and any node
                    // once the queue buffer is full.
                    if (k >= depth.Length || depth[k] >= 0 || tail >= s_bfs.Length) continue;
                    depth[k] = depth[cur] + 1;
                    // Push decays geometrically with hop depth. For example, strength 100 with
                    // HopFalloff 0.5 gives 50 at depth 1 and 25 at depth 2.
                    float push = strength * Mathf.Pow(theme.HopFalloff, depth[k]);
                    // Each neighbour is pushed along the line from the struck node's rest position
                    // to its own, so the ripple spreads outward. Coincident rests give a zero
                    // direction.
                    Vector2 dir = (mBodies[k].Rest - mBodies[i].Rest).normalized;
                    mBodies[k].Vel += dir * push;
                    s_bfs[tail++] = k;
                }
            }
            MetroWake();
        }

        /// <summary>
        /// Adds the class now and has the element's scheduler remove it ms milliseconds later.
        /// Removing it first means a repeat call starts from a cleared state.
        /// </summary>
        static void Flash(VisualElement el, string cls, int ms)
        {
            el.RemoveFromClassList(cls);
            el.AddToClassList(cls);
            el.schedule.Execute(() => el.RemoveFromClassList(cls)).StartingIn(ms);
        }

        void MetroPanTrack(Vector2 pos)
        {
            // Fling velocity is estimated from successive drag samples in unscaled time, so it
            // keeps working while game time is paused or scaled.
            float now = Time.unscaledTime;
            float dt = now - mPanPrevTime;
            // Blends half old, half new velocity. Moving 10 px in 0.02 s gives 500 px/s, and with
            // a previous 300 the fling becomes 400. The dt guard avoids huge values from
            // near-simultaneous samples, and the time check skips the first sample.
            if (dt > 0.001f && mPanPrevTime > 0f)
                mFling = Vector2.Lerp(mFling, (pos - mPanPrev) / dt, 0.5f);
            mPanPrev = pos;
            mPanPrevTime = now;
        }

        void MetroPanStart(Vector2 pos)
        {
            // A new drag clears any fling still coasting from the last one.
            mFling = Vector2.zero;
            mPanPrev = pos;
            mPanPrevTime = Time.unscaledTime;
        }

        void MetroFling()
        {
            // Fling is horizontal only. A release slower than 80 px/s, or a theme with FlingKeep
            // at or below zero, stops dead instead of coasting.
            mFling.y = 0f;
            if (Theme.Active.FlingKeep <= 0f || Mathf.Abs(mFling.x) < 80f)
            {
                mFling = Vector2.zero;
                return;
            }
            MetroWake();
        }

        void MetroUnfold()
        {
            // Unfold and fold are exclusive: starting one clears the other's start time.
            mCloseStart = -1f;
            mUnfoldStart = Time.unscaledTime;
            // Applies phase 0 at once, so every node starts at scale 0 and opacity 0 before the
            // first tick.
            MetroTickApply(0f, -1f);
            MetroWake();
        }

        void MetroFold()
        {
            // With no nodes there is nothing to fold, and no close timer is started.
            if (mCount == 0) return;
            mUnfoldStart = -1f;
            mCloseStart = Time.unscaledTime;
            MetroWake();
        }

        /// <summary>
        /// Ease-out curve in u = t - 1 that runs from 0 at t = 0 to 1 at t = 1, overshooting when
        /// amp &gt; 0. With amp 0 it is 1 + u³. With amp 0.1 (k = 0.95) at t = 0.8 it gives 1 -
        /// 0.0156 + 0.038 ≈ 1.022.
        /// </summary>
        static float BounceOut(float t, float amp)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float k = amp * 9.5f;
            float k1 = k + 1f;
            float u = t - 1f;
            return 1f + k1 * u * u * u + k * u * u;
        }

        void MetroTick()
        {
            float now = Time.unscaledTime;
            // The step is clamped to 1–50 ms, so a long gap between ticks cannot make one huge,
            // unstable integration step.
            float dt = Mathf.Clamp(now - mLastTick, 0.001f, 0.05f);
            mLastTick = now;
            var theme = Theme.Active;
            if (mFling.sqrMagnitude > 0f)
            {
                // Fling pans the map along x only, at mFling.x pixels per second.
                SetMapTranslate(new Vector2(mapTranslate.x + mFling.x * dt, mapTranslate.y));
                // FlingKeep is the fraction of fling speed kept per second. For example, 0.05 with
                // dt 0.016 keeps about 0.953 of it. The 0.0001 floor keeps Pow well defined.
                mFling *= Mathf.Pow(Mathf.Max(0.0001f, theme.FlingKeep), dt);
                // Below 20 px/s the fling is zeroed, so the tick can eventually pause.
                if (Mathf.Abs(mFling.x) < 20f) mFling = Vector2.zero;
            }
            bool moving = false;
            if (theme.Physics)
            {
                for (int n = 0; n < mCount; n++)
                {
                    var body = mBodies[n];
                    // Damped spring pulling each body's offset back to zero. Velocity is updated
                    // first and position uses the new velocity, which is steadier than plain
                    // Euler.
                    Vector2 force = -theme.SpringStiffness * body.Off - theme.Damping * body.Vel;
                    body.Vel += force * dt;
                    body.Off += body.Vel * dt;
                    // Caps the offset length at MaxDisplacement, whatever impulses have built up.
                    if (body.Off.sqrMagnitude > theme.MaxDisplacement * theme.MaxDisplacement)
                        body.Off = body.Off.normalized * theme.MaxDisplacement;
                    // A body counts as moving while its offset exceeds 0.05 px or its speed
                    // exceeds 0.5 px/s. Below both, it snaps exactly to rest.
                    if (body.Off.sqrMagnitude > 0.0025f || body.Vel.sqrMagnitude > 0.25f)
                    {
                        moving = true;
                    }
                    else
                    {
                        body.Off = Vector2.zero;
                        body.Vel = Vector2.zero;
                    }
                    // The modified copy is written back into the array.
                    mBodies[n] = body;
                }
            }
            else
            {
                // Without physics, leftover offsets are cleared so nodes sit at their rest
                // positions.
                for (int n = 0; n < mCount; n++)
                {
                    mBodies[n].Off = Vector2.zero;
                    mBodies[n].Vel = Vector2.zero;
                }
            }
            float unfold = 1f;
            bool animating = false;
            if (mUnfoldStart >= 0f)
            {
                // Unfold progress from 0 to 1 over OpenMs milliseconds. The Max(1, …) guard keeps
                // a zero duration from dividing by zero.
                unfold = Mathf.Clamp01((now - mUnfoldStart) * 1000f / Mathf.Max(1, Theme.OpenMs));
                animating = unfold < 1f;
                if (!animating) mUnfoldStart = -1f;
            }
            float fold = -1f;
            if (mCloseStart >= 0f)
            {
                fold = Mathf.Clamp01((now - mCloseStart) * 1000f / Mathf.Max(1, Theme.CloseMs));
                // Unfold and fold never run together, because each start clears the other. So this
                // overwrite of animating only applies while folding.
                animating = fold < 1f;
                if (!animating) mCloseStart = -1f;
            }
            // Once unfold has finished, phase 1 is passed so nodes stay at full scale.
            MetroTickApply(mUnfoldStart >= 0f ? unfold : 1f, fold);
            // Pauses the scheduled tick once springs, fold/unfold and fling have all settled. If
            // no tick exists, the call is skipped.
            if (!moving && !animating && mFling.sqrMagnitude == 0f) mTick?.Pause();
        }

        void MetroTickApply(float phase, float fold = -1f)
        {
            float stagger = Theme.Stagger;
            float bounce = Theme.Bounce;
            // Folding contracts the map toward the origin node's rest position. Without an origin
            // it contracts toward zero.
            Vector2 origin = mOrigin >= 0 ? mBodies[mOrigin].Rest : Vector2.zero;
            for (int n = 0; n < mCount; n++)
            {
                var body = mBodies[n];
                if (body.El == null) continue;
                float scale = 1f;
                if (phase < 1f)
                {
                    // Stagger delay grows with hop distance. With Hops 2 of mMaxHops 4 and stagger
                    // 0.4, the node starts at phase 0.2 and reaches full size at phase 0.8. The
                    // farthest node finishes exactly at phase 1.
                    float delay = mMaxHops > 0 ? (float)body.Hops / mMaxHops * stagger : 0f;
                    scale = BounceOut(Mathf.Clamp01((phase - delay) / Mathf.Max(0.05f, 1f - stagger)), bounce);
                }
                Vector2 off = body.Off;
                // Opacity reaches 1 when the node is at half scale, so nodes become solid early in
                // their bounce.
                float opacity = Mathf.Clamp01(scale * 2f);
                // During fold, node position, scale and opacity are all overridden. Nodes slide
                // CloseContract × fold of the way toward the origin, shrink by
                // MAP_WEB_FAR_PARALLAX × fold, and fade linearly.
                if (fold >= 0f)
                {
                    off += (origin - body.Rest) * (Theme.CloseContract * fold);
                    scale = 1f - MAP_WEB_FAR_PARALLAX * fold;
                    opacity = 1f - fold;
                }
                // Keeps scale positive even when the bounce or fold drives it to zero.
                float s = Mathf.Max(0.001f, scale);
                body.El.style.translate = new StyleTranslate(new Translate(off.x, off.y));
                body.El.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                body.El.style.opacity = opacity;
            }
            // Each rail end follows its node's spring offset. An index of -1 means that end has no
            // body and stays at its rest point.
            for (int k = 0; k < mapRails.Count && k < mRailA.Length; k++)
            {
                var rail = mapRails[k];
                int ia = mRailA[k];
                int ib = mRailB[k];
                Vector2 a = mRailRestA[k] + (ia >= 0 ? mBodies[ia].Off : Vector2.zero);
                Vector2 b = mRailRestB[k] + (ib >= 0 ? mBodies[ib].Off : Vector2.zero);
                if (fold >= 0f)
                {
                    a += (origin - mRailRestA[k]) * (Theme.CloseContract * fold);
                    b += (origin - mRailRestB[k]) * (Theme.CloseContract * fold);
                }
                // While unfolding, the rail grows from A toward B. It starts at 0.8 of B's node
                // delay, so the line leads the node that appears at its end.
                if (phase < 1f && ib >= 0)
                {
                    float delay = (float)mBodies[ib].Hops / Mathf.Max(1, mMaxHops) * stagger;
                    float grow = Mathf.Clamp01((phase - delay * 0.8f) / Mathf.Max(0.05f, 1f - stagger * 0.8f));
                    b = Vector2.Lerp(a, b, grow);
                }
                rail.A = a;
                rail.B = b;
                // The updated rail is stored back into mapRails, where the paint pass reads it.
                mapRails[k] = rail;
            }
            // Marks the rail canvas for repaint so PaintMetroLine runs with the new endpoints.
            railCanvas?.MarkDirtyRepaint();
        }

        /// <summary>
        /// Routes a rail metro-style into the shared s_mPts buffer. Nearly flat or
        /// steeper-than-diagonal pairs stay a straight 2-point line. Others become flat, 45°, flat.
        /// For example, A(0,0) and B(100,40) give (30,0) and (70,40) between them.
        /// </summary>
        int MetroPoints(Vector2 A, Vector2 B)
        {
            float dx = B.x - A.x;
            float dy = Mathf.Abs(B.y - A.y);
            s_mPts[0] = A;
            if (dy < 1f || dy >= Mathf.Abs(dx) - 2f)
            {
                s_mPts[1] = B;
                return 2;
            }
            float dir = Mathf.Sign(dx);
            float mid = (A.x + B.x) * 0.5f;
            s_mPts[1] = new Vector2(mid - dir * dy * 0.5f, A.y);
            s_mPts[2] = new Vector2(mid + dir * dy * 0.5f, B.y);
            s_mPts[3] = B;
            return 4;
        }

        /// <summary>
        /// Strokes the first n points of s_mPts, so it must follow the MetroPoints call that filled
        /// them.
        /// </summary>
        static void StrokeMetro(Painter2D p, int n, Vector2 shift, Color c, float w)
        {
            p.strokeColor = c;
            p.lineWidth = w;
            p.BeginPath();
            p.MoveTo(s_mPts[0] + shift);
            for (int k = 1; k < n; k++) p.LineTo(s_mPts[k] + shift);
            p.Stroke();
        }

        void PaintMetroLine(Painter2D p, int ri, Rail r, bool fog)
        {
            int n = MetroPoints(r.A, r.B);
            var theme = Theme;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            // Line width is 0.6 of the theme width for fog rails, 1.15 for special or glow rails,
            // and 1 otherwise.
            float width = theme.LineWidth * (fog ? 0.6f : r.Special || r.Glow ? 1.15f : 1f);
            // A rail counts as selected when its B end is the selected node.
            bool selected = mSelected >= 0 && ri < mRailB.Length && mRailB[ri] == mSelected;
            Color col;
            if (fog)
            {
                col = Color.Lerp(UITK.Plate, Color.white, RAIL_SCROLL);
            }
            else if (r.Prismatic)
            {
                // Prismatic rails cycle hue once every 12.5 s, with each rail offset by 0.13 of
                // the wheel.
                col = Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.08f + ri * 0.13f, 1f), 0.9f, 1f);
            }
            else if (r.Glow || r.Special)
            {
                col = Vivid(r.Color);
            }
            else
            {
                Color.RGBToHSV(r.Color, out float h, out float s, out float v);
                // Ordinary rails are muted: saturation cut to 35% and brightness pulled 40% of the
                // way toward 0.55.
                col = Color.HSVToRGB(h, s * 0.35f, Mathf.Lerp(v, 0.55f, 0.4f));
            }
            // A selected line throbs between 1.08 and 1.32 times its width.
            if (selected) width *= 1.2f + 0.12f * Mathf.Sin(Time.unscaledTime * 8f);
            col.a = 1f;
            Color outline = Color.Lerp(Color.black, UITK.Plate, 0.6f);
            // Draw order is drop shadow, dark outline, colour, then a thin white highlight. Each
            // stroke paints over the previous one.
            StrokeMetro(p, n, theme.ShadowOffset, UITK.Alpha(Color.black, 0.45f), width + theme.OutlineWidth * 2f);
            StrokeMetro(p, n, Vector2.zero, outline, width + theme.OutlineWidth * 2f);
            StrokeMetro(p, n, Vector2.zero, selected ? Color.Lerp(col, Color.white, 0.25f) : col, width);
            if (!fog)
                StrokeMetro(p, n, Vector2.zero, UITK.Alpha(Color.white, 0.32f), Mathf.Max(1.2f, width * 0.26f));
            if (fog || !r.Glow && !r.Special) return;

            // travelling pulse along the line
            float length = 0f;
            // Only non-fog glow or special rails get the pulse dot, placed by distance along the
            // polyline.
            for (int k = 1; k < n; k++) length += Vector2.Distance(s_mPts[k - 1], s_mPts[k]);
            if (length < 8f) return;
            float every = Mathf.Max(0.5f, theme.PulseEvery);
            // The dot travels at PulseSpeed for the first length/PulseSpeed seconds of each
            // PulseEvery cycle, then is hidden. For example, every 3 s, speed 200 and length 300
            // give 1.5 s moving and 1.5 s hidden. ri offsets rails so their pulses do not line up.
            float dist = Mathf.Repeat(Time.unscaledTime + ri * 0.61f, every) * theme.PulseSpeed;
            if (dist > length) return;
            Vector2 at = s_mPts[n - 1];
            // Walks segments, subtracting each one's length until the remaining distance falls
            // inside one, then interpolates within it.
            for (int k = 1; k < n; k++)
            {
                float seg = Vector2.Distance(s_mPts[k - 1], s_mPts[k]);
                if (dist <= seg)
                {
                    at = Vector2.Lerp(s_mPts[k - 1], s_mPts[k], seg > 0f ? dist / seg : 0f);
                    break;
                }
                dist -= seg;
            }
            // Half-transparent halo first, then a smaller white core on top.
            p.fillColor = UITK.Alpha(col, 0.45f);
            p.BeginPath();
            p.Arc(at, width * 1.1f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill(FillRule.NonZero);
            p.fillColor = Color.white;
            p.BeginPath();
            p.Arc(at, width * 0.42f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill(FillRule.NonZero);
        }

        IRiftHUDUITKViewComposition CompositionFor(UiPlatform p)
        {
            // The platform-specific composition is created by UiCompositions with this view as its
            // host.
            return UiCompositions.Create<IRiftHUDUITKViewCompositionHost, IRiftHUDUITKViewComposition>(p, this);
        }

        // ---------------------------------------------------------------------------------
        // Visual state = presenter state.

        void OnPresenterChanged(RiftHudChange c)
        {
            // Change flags are bits and can arrive combined. Each set bit re-renders only its own
            // part.
            if ((c & RiftHudChange.SideInfos) != 0) RenderSideInfos();
            if ((c & RiftHudChange.ClaimButton) != 0) RenderClaimButton();
            if ((c & RiftHudChange.RunStats) != 0) RenderRunStats();
            if ((c & RiftHudChange.Ranking) != 0) RenderRanking();
            if ((c & RiftHudChange.Stats) != 0 && goStatsWrap != null)
                goStatsWrap.style.display = presenter.StatsShown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void RenderClaimButton()
        {
            // Before the button exists, claim state changes are ignored.
            if (goClaimBtn == null) return;
            goClaimBtn.SetEnabled(presenter.ClaimEnabled);
            goClaimBtn.style.display = presenter.ClaimVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // Labels not listed keep whatever text the button already had.
            switch (presenter.ClaimLabel)
            {
                case RiftClaimLabel.Pending: goClaimBtn.text = "…"; break;
                case RiftClaimLabel.Continue: goClaimBtn.text = T._("Continue").ToUpperInvariant(); break;
                case RiftClaimLabel.Claim: goClaimBtn.text = T._("Claim my rewards").ToUpperInvariant(); break;
                case RiftClaimLabel.MyRewards: goClaimBtn.text = T._("My rewards").ToUpperInvariant(); break;
            }
        }

        /// <summary>
        /// uGUI layout replaced — everything derived from the old layout (rails, safe area,
        /// zoom, anchors) re-derives on the next tick.
        /// </summary>
        public void Relayout()
        {
            // Ignored until the HUD is built.
            if (!built) return;
            anchorsBound = false;
            lastHudBarX = -1;
            // NaN never compares equal, and the -1 and 0 sentinels differ from real values, so the
            // next tick sees a change and recomputes everything.
            lastSafeLeft = lastSafeRight = lastSafeTop = float.NaN;
            lastZoomW = lastZoomH = 0;
            railEdgeSample = -1;
            railZoomPending = true;
            railFitSpan = -1;
            railFitLeft = -1;
            RenderSideInfos();
        }

        // ---------------------------------------------------------------------------------
        // Run chrome — stage panel, tutorial, map, run buttons, bottom bar, fight button, lanes.
        bool OverlayToPanel(Vector3 uiWorldPos, out Vector2 panelPos)
        {
            panelPos = default(Vector2);
            if (root == null || root.panel == null) return false;
            // Flips the overlay y from bottom-up to top-down before converting to panel space.
            panelPos = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(uiWorldPos.x, Screen.height - uiWorldPos.y));
            return true;
        }

        void BuildRunChrome()
        {
            // Build order sets the default sibling order. The two BringToFront calls then lift the
            // stage panel and sideFly above everything built here.
            BuildStagePanel();
            BuildTutorial();
            BuildMap();
            BuildRunButtons();
            BuildBottomBar();
            BuildFightButton();
            BuildLanes();
            stagePanel.BringToFront();
            sideFly.BringToFront();
        }

        void TickRunChrome(Rift rift, bool battleLive)
        {
            // The safe area is applied before the parts tick, so they lay out against the current
            // insets.
            ApplyRiftSafeArea();
            TickStagePanel(rift, battleLive);
            TickTutorial(battleLive);
            TickMap(battleLive);
            TickRunButtons(battleLive);
            TickFightButton(battleLive);
            TickLanes(battleLive);
        }

        void BuildFightButton()
        {
            // glowing yellow face with idle glow, hover and pressed states.
            fightBtn = UITK.E("rfight rfight-ur");
            fightBtn.pickingMode = PickingMode.Position;    // container owns picking; children pass through
            var fur = UITK.E("rfur-shadow");                // soft drop-shadow plate
            fur.pickingMode = PickingMode.Ignore;
            fightFace = UITK.E("rfur-face");
            fightFace.pickingMode = PickingMode.Ignore;
            fightInner = UITK.E("rfur-inner");
            fightInner.pickingMode = PickingMode.Ignore;
            UITK.SetGradient(fightInner, "#FFED73,#FFC400");
            fightGlow = UITK.E("rfur-glow");                // sheen overlay
            fightGlow.pickingMode = PickingMode.Ignore;
            fightLbl = UITK.L("rfur-txt komik", "");
            fightLbl.pickingMode = PickingMode.Ignore;
            fightFace.Add(fightInner);
            fightFace.Add(fightGlow);
            fightFace.Add(fightLbl);
            fightBtn.Add(fur);
            fightBtn.Add(fightFace);
            UITK.OnClick(fightBtn, () =>
            {
                // Interactability is checked again at click time, because it can change between
                // ticks.
                if (RiftScene.Instance == null || !RiftScene.Instance.UITKFightInteractable) return;
                FightFlash();
                OnFightTap();
            });
            // Leaving the button also cancels a press, so releasing outside it does not trigger
            // the release pop.
            fightBtn.RegisterCallback<PointerEnterEvent>(_ => { fightHover = true; FightPose(); }, TrickleDown.NoTrickleDown);
            fightBtn.RegisterCallback<PointerLeaveEvent>(_ => { fightHover = false; fightPress = false; FightPose(); }, TrickleDown.NoTrickleDown);
            fightBtn.RegisterCallback<PointerDownEvent>(_ => { fightPress = true; FightPose(); }, TrickleDown.TrickleDown);
            // The pop only plays when the press started on this button.
            fightBtn.RegisterCallback<PointerUpEvent>(_ => { if (fightPress) { fightPress = false; FightRelease(); } }, TrickleDown.TrickleDown);
            // Ambient breath: idle gentle-glow on the sheen overlay, suppressed while
            // hovered/pressed/disabled, 0 under Reduced Motion.
            var t0 = Time.realtimeSinceStartup;
            // Idle breath is updated every 50 ms: a 2.6 s sine wave on the sheen overlay. With
            // AmbientIntensity 1 it swings between 0 and 0.28 opacity, and it is written only when
            // it changes by more than 0.004.
            fightBreath = fightGlow.schedule.Execute(() =>
            {
                if (Time.realtimeSinceStartup < fightFlashUntil) return;    // flash animation owns the opacity
                float w = fightHover || fightPress || !lastFightInteractable || RiftMotionSettings.Reduced
                    ? 0f : (0.5f + 0.5f * Mathf.Sin((Time.realtimeSinceStartup - t0) * Mathf.PI * 2f / 2.6f))
                        * 0.14f * RiftMotionSettings.Current.AmbientIntensity * 2f;
                if (Mathf.Abs(fightGlow.resolvedStyle.opacity - w) > 0.004f)
                    fightGlow.style.opacity = w;
            }).Every(50);
            // Hidden until TickFightButton decides it should show.
            fightBtn.style.display = DisplayStyle.None;

            // placed in order: stage action first, then the fight button.
            var brRoot = bottomRightSlot != null ? bottomRightSlot : root;
            if (stageActionWrap != null) brRoot.Add(stageActionWrap);
            brRoot.Add(fightBtn);
        }

        void FightPose()
        {
            if (fightBtn == null) return;
            // A non-interactable button ignores hover and press, so it keeps its disabled look
            // under the pointer.
            bool off = !lastFightInteractable;
            bool hov = fightHover && !off, prs = fightPress && !off;
            fightBtn.EnableInClassList("hover", hov && !prs);
            fightBtn.EnableInClassList("press", prs);
            // material per state: available = glowing yellow, hovered = magenta, off = neutral grey
            UITK.SetGradient(fightInner, off ? "#6A6E74,#4A4E54" : hov ? "#F488F4,#FA12FA" : "#FFED73,#FFC400");
        }

        void FightRelease()
        {
            FightPose();
            // Release pop only while the button is usable.
            if (lastFightInteractable) RiftNumberMotion.Pop(fightFace, 0.45f);
        }

        /// <summary>
        /// Button flash: the sheen overlay fades from a white glow back to rest.
        /// Skipped under Reduced Motion.
        /// </summary>
        void FightFlash()
        {
            if (RiftMotionSettings.Reduced || fightGlow == null) return;
            float strength = RiftMotionSettings.Current.FlashIntensity;
            // A 260 ms flash scaled by the motion duration setting. fightFlashUntil makes the
            // breath loop leave opacity alone until it ends.
            int dur = Mathf.RoundToInt(260f * RiftMotionSettings.Current.DurationScale);
            fightFlashUntil = Time.realtimeSinceStartup + dur / 1000f;
            fightGlow.experimental.animation.Start(0f, 1f, dur, (e, t) =>
            {
                e.style.opacity = (1f - t) * 0.9f * strength;
            }).OnCompleted(() => { fightGlow.style.opacity = 0f; });
        }

        void OnFightTap()
        {
            var rs = RiftScene.Instance;
            // Checked again here as well as in the click handler, so either entry point is a no-op
            // when fighting is not allowed.
            if (rs == null || !rs.UITKFightInteractable) return;
            rs.OnFightButton();
        }

        void TickFightButton(bool battleLive)
        {
            var rs = RiftScene.Instance;
            // Shown only during a live battle with the map closed and fight text available.
            bool want = battleLive && !mapShown && rs != null && !string.IsNullOrEmpty(rs.UITKFightText);
            // Compares with the actual inline style too, so display is restored if something else
            // changed it.
            bool shown = fightBtn.style.display.keyword == StyleKeyword.Undefined
                && fightBtn.style.display.value == DisplayStyle.Flex;
            if (want != fightBtnShown || want != shown)
            {
                fightBtnShown = want;
                fightBtn.style.display = want ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!want) return;
            var txt = rs.UITKFightText;
            // Text is reassigned, and the face pops, only when the fight text actually changes.
            if (txt != lastFightBtnTxt)
            {
                lastFightBtnTxt = txt;
                fightLbl.text = txt;
                RiftNumberMotion.Pop(fightFace, 0.5f);
            }
            bool interactable = rs.UITKFightInteractable;
            // The disabled class and material are refreshed only when interactability flips.
            if (interactable != lastFightInteractable)
            {
                lastFightInteractable = interactable;
                fightBtn.EnableInClassList("disabled", !interactable);
                FightPose();
            }
        }

        void BuildRunButtons()
        {
            // root slot, top-right (positioned in ApplyRiftSafeArea) — settings gear + club chat
            // with an unread badge.
            runButtons = UITK.E("rchrome-btns");
            runButtons.Add(UITK.Btn("chud-iconbtn gear fas", "\uf013", () =>
            {
                // Gear opens the settings view when one exists.
                if (SettingsUITKView.Instance != null) SettingsUITKView.Instance.Show();
            }));
            runChatBtn = UITK.Btn("chud-iconbtn fas", "\uf075", OnRunChat);
            runChatBadge = UITK.E("chud-iconbtn-badge");
            runChatBadge.style.display = DisplayStyle.None;
            runChatBtn.Add(runChatBadge);
            runButtons.Add(runChatBtn);
            runButtons.style.display = DisplayStyle.None;
            root.Add(runButtons);
        }

        void OnRunChat()
        {
            // With no GameMng, the availability check is skipped and chat opens directly.
            if (GameMng.Instance != null && !GameMng.Instance.ClubChatAvailable)
            {
                GenericPopupView.Instance.Show(T._("Club chat"),
                    T._("Club chat unavailable, did you join a club?"), false);
                return;
            }
            if (MessagingView.Instance != null) MessagingView.Instance.Show("club");
        }

        void TickRunButtons(bool battleLive)
        {
            // Runs only when battle state flips. The legacy settings buttons are masked exactly
            // while the run buttons are shown.
            if (battleLive != runButtonsShown)
            {
                runButtonsShown = battleLive;
                runButtons.style.display = battleLive ? DisplayStyle.Flex : DisplayStyle.None;
                MaskLegacySettingsButtons(battleLive);
            }
            if (!battleLive) return;
            if (runChatBtn != null)
            {
                // The chat button shows only for club members, and the badge only when there are
                // new messages. Styles are written only on change.
                var clubShown = MessagingView.InClub ? DisplayStyle.Flex : DisplayStyle.None;
                if (runChatBtn.style.display != clubShown) runChatBtn.style.display = clubShown;
            }
            if (runChatBadge == null) return;
            var s = ClubChatMng.Instance != null && ClubChatMng.Instance.HasNewMessage
                ? DisplayStyle.Flex : DisplayStyle.None;
            if (runChatBadge.style.display != s) runChatBadge.style.display = s;
        }

        void MaskLegacySettingsButtons(bool mask)
        {
            var sb = SettingsButtonsView.Instance;
            if (sb == null) return;
            // The CanvasGroup is found or added once, then cached for later unmasking.
            if (mask && settingsBtnsMask == null)
            {
                settingsBtnsMask = sb.gameObject.GetComponent<CanvasGroup>();
                if (settingsBtnsMask == null) settingsBtnsMask = sb.gameObject.AddComponent<CanvasGroup>();
            }
            if (settingsBtnsMask != null)
            {
                // Masking hides the legacy buttons and also stops them taking clicks or focus.
                settingsBtnsMask.alpha = mask ? 0f : 1f;
                settingsBtnsMask.blocksRaycasts = !mask;
                settingsBtnsMask.interactable = !mask;
            }
        }

        void OnDestroy()
        {
            // Unmasks the legacy buttons, tears down lanes and shortcuts, detaches from the
            // presenter and clears the static instance only if it points here.
            MaskLegacySettingsButtons(false);
            DestroyLaneWorld();
            UnregisterMapShortcuts();
            if (presenter != null) { presenter.Changed -= OnPresenterChanged; presenter.Dispose(); }
            if (Instance == this) Instance = null;
            RiftHud.Unregister(this);
        }

        void RegisterMapShortcuts()
        {
            // The non-empty mapKeys check stops the keys being bound twice.
            if (KeyboardMng.Instance == null || mapKeys.Count > 0) return;
            BindMapKey(KeyCode.C, OnMapCenter);
            BindMapKey(KeyCode.L, ToggleMapLegend);
        }

        void BindMapKey(KeyCode key, Action act)
        {
            var evt = new UnityEngine.Events.UnityEvent();
            // The this != null check catches a destroyed component. Shortcuts act only while the
            // map is shown.
            evt.AddListener(() => { if (this != null && mapShown) act(); });
            var ka = new KeyboardActionClass(30, key, evt, false);
            KeyboardMng.Instance.RegisterAction(ka);
            mapKeys.Add(ka);
        }

        void UnregisterMapShortcuts()
        {
            if (KeyboardMng.Instance != null)
                foreach (var ka in mapKeys) KeyboardMng.Instance.UnregisterAction(ka);
            // Clearing the list lets RegisterMapShortcuts bind again later.
            mapKeys.Clear();
        }
    }
}
