/*
 * Drives the per-frame motion of a five-reel slot popup built with UI Toolkit. A scheduled
 * callback takes a clamped real-time delta and, for each reel, advances its ReelRun state machine
 * (Idle jolt, WindUp, Roll, Brake, Settle), the squash after a stop and the reel light. It then
 * updates pooled sparks and flares, the spin button and the win effects. A reel's X counts cells
 * travelled: FeedStepUITK inserts queued cells at the top of the ribbon while taking one off the
 * bottom, and the ribbon's Y shows the fractional remainder. BuildMotionUITK must run first, since
 * it creates the runs, lights and pools and starts the schedule. Win and dimmed cells live in
 * fixed arrays with counters shared by the reveal methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public partial class SlotMachinePopupView {
    /// <summary>
    /// Moves the ribbon on by one cell. It takes one child off the bottom and inserts one at index
    /// 0, so a non-empty ribbon keeps its child count. Inserted goes up on every feed, filler
    /// included, and TickReelUITK compares X against it.
    /// </summary>
    private void FeedStepUITK(int r, ReelRun run) {
        VisualElement ribbon = uiRibbons[r];
        // Open runs, and runs past the end of their Queue, get filler. Otherwise the item at index
        // Inserted is used, so queued items appear in order.
        ReelItem item = run.Open || run.Inserted >= run.Queue.Count ? FillerItem(true) : run.Queue[run.Inserted];
        run.Inserted++;
        VisualElement recycled = null;
        int last = ribbon.childCount - 1;
        if (last >= 0) {
            recycled = ribbon[last];
            ribbon.RemoveAt(last);
        }
        // Items whose slot ID is 13 always get a cell freshly built by SlotCellVE, and the removed
        // bottom child is dropped instead of reused.
        if (item.Slot != null && item.Slot.ID == 13) {
            recycled = SlotCellVE(item.Slot, item.Pos, run.NudgeDesign, item.Blur);
        } else {
            // The removed child is reused only if IsPlainCell accepts it; otherwise a new "scell"
            // element is made.
            if (recycled == null || !IsPlainCell(recycled))
                recycled = NewUI.UITK.E("scell");
            // Clears win, dim and scale state left from an earlier reveal or squash, so a reused
            // cell starts neutral.
            recycled.RemoveFromClassList("win");
            recycled.RemoveFromClassList("slot-dim");
            recycled.style.scale = StyleKeyword.Null;
            BindPlainCellUITK(recycled, item);
        }
        ribbon.Insert(0, recycled);
    }

    /// <summary>
    /// Advances one reel by dt and writes its ribbon Y. Idle and Settle set Y themselves and return
    /// early. WindUp, Roll and Brake update X, then feed cells until Inserted passes X and set Y to
    /// (X - Inserted - 1) * STEP. Example: X = 10.3 feeds until Inserted = 11, giving Y = -1.7 *
    /// STEP.
    /// </summary>
    private void TickReelUITK(int r, ReelRun run, float dt, bool fury) {
        VisualElement ribbon = uiRibbons[r];
        switch (run.Phase) {
            case ReelPhase.Idle:
                // An idle reel moves only while a jolt from a neighbour's fury stop is active.
                if (run.JoltAmp <= 0f)
                    return;
                run.JoltT += dt;
                // The jolt lasts 0.22 s and then snaps to the -56 rest offset. Until then a sine
                // decaying at rate 22, scaled by JoltAmp cells, wobbles around that offset.
                if (run.JoltT >= 0.22f) {
                    run.JoltAmp = 0f;
                    SetRibbonY(ribbon, -56f);
                }
                else
                    SetRibbonY(ribbon, -56f + run.JoltAmp * Mathf.Exp(-22f * run.JoltT)
                        * Mathf.Sin(48f * run.JoltT) * STEP);
                return;
            case ReelPhase.Settle:
                run.PhaseT += dt;
                // Settle lasts 0.3 s. OnDone is cleared before it is invoked, so a callback that
                // assigns a new OnDone keeps it.
                if (run.PhaseT >= 0.3f) {
                    run.Phase = ReelPhase.Idle;
                    SetRibbonY(ribbon, -56f);
                    Action settled = run.OnDone;
                    run.OnDone = null;
                    settled?.Invoke();
                }
                else {
                    // Damped spring: o starts at zero with initial velocity HitV and decays with
                    // damping ratio zeta and frequency omega. Fury uses fixed values of 0.5 and
                    // 30. At o = 0 the ribbon sits at -STEP.
                    float zeta = fury ? 0.5f : STOP_ZETA;
                    float omega = fury ? 30f : STOP_OMEGA;
                    // The square root is real only for zeta below 1; the fury value of 0.5 meets
                    // that.
                    float omegaD = omega * Mathf.Sqrt(1f - zeta * zeta);
                    float o = run.HitV / omegaD * Mathf.Exp(-zeta * omega * run.PhaseT) * Mathf.Sin(omegaD * run.PhaseT);
                    SetRibbonY(ribbon, (o - 1f) * STEP);
                }
                return;
            case ReelPhase.WindUp:
                // A negative PhaseT works as a start delay. first is true only if PhaseT was
                // negative before this tick, so the flash fires once, on the tick the delay ends.
                bool first = run.PhaseT < 0f;
                run.PhaseT += dt;
                if (run.PhaseT < 0f)
                    return;
                if (first)
                    FlashReelUITK(r, STOP_ZETA, 0.09f, false, 0f);
                // Ease-out over 0.1 s pulls X back toward -0.32 cells before rolling. At ew = 0.5,
                // X = -0.32 * 0.75 = -0.24.
                float ew = Mathf.Clamp01(run.PhaseT / 0.1f);
                run.X = -0.32f * (1f - (1f - ew) * (1f - ew));
                // Roll starts from rest with V = 0 and X left at -0.32.
                if (run.PhaseT >= 0.1f) {
                    run.Phase = ReelPhase.Roll;
                    run.PhaseT = 0f;
                    run.V = 0f;
                }
                break;
            case ReelPhase.Roll:
                // Velocity ramps up by the acceleration until it reaches the cap. In fury the cap
                // is 30 cells/s and the acceleration 220 cells/s².
                run.V = Mathf.Min(fury ? 30f : REEL_SPEED, run.V + (fury ? 220f : REEL_ACCEL) * dt);
                run.X += run.V * dt;
                // Braking starts once X is within Landing cells of the end of the queue. Open runs
                // never brake and keep rolling on filler.
                if (!run.Open && run.X >= run.Queue.Count - run.Landing)
                    BeginBrake(run, fury);
                break;
            case ReelPhase.Brake:
                run.PhaseT += dt;
                // Position under constant deceleration. Clamping tt at BrakeEnd keeps the parabola
                // from turning back, and at the end X snaps to Queue.Count so the last queued cell
                // lands exactly.
                float tt = Mathf.Min(run.PhaseT, run.BrakeEnd);
                run.X = run.BrakeX0 + run.BrakeV0 * tt - 0.5f * run.BrakeA * tt * tt;
                if (run.PhaseT >= run.BrakeEnd)
                    run.X = run.Queue.Count;
                break;
        }
        // A closed run never feeds past its queue length, however far X gets ahead.
        while (run.X > run.Inserted && (run.Open || run.Inserted < run.Queue.Count))
            FeedStepUITK(r, run);
        SetRibbonY(ribbon, (run.X - run.Inserted - 1f) * STEP);
        // The hit runs after the final Y is written, and switches the reel to Settle.
        if (run.Phase == ReelPhase.Brake && run.PhaseT >= run.BrakeEnd)
            HitUITK(r, run, fury);
    }

    /// <summary>
    /// Solves for a constant-deceleration stop from speed v0 down to hit speed v1 over the
    /// remaining distance d, using a = (v0² - v1²) / (2d) and time (v0 - v1) / a. Example: v0 = 20,
    /// v1 = 8, d = 4 gives a = 336 / 8 = 42 and BrakeEnd = 12 / 42 ≈ 0.29 s.
    /// </summary>
    private static void BeginBrake(ReelRun run, bool fury) {
        // The distance is floored at 0.5 cells and the start speed at 1, so even a late or slow
        // brake gets a positive distance and speed.
        float breakDistance = Mathf.Max(run.Queue.Count - run.X, 0.5f);
        float v0 = Mathf.Max(run.V, 1f);
        float v1 = Mathf.Min(fury ? REEL_HIT_SPEED_FURY : 8f, v0 * SMOKE_OPACITY);
        run.BrakeX0 = run.X;
        run.BrakeV0 = v0;
        // HitV carries the arrival speed into Settle as the spring's initial velocity.
        run.HitV = v1;
        run.BrakeA = (v0 * v0 - v1 * v1) / (2f * breakDistance);
        run.BrakeEnd = (v0 - v1) / run.BrakeA;
        run.Phase = ReelPhase.Brake;
        run.PhaseT = 0f;
    }

    /// <summary>
    /// Ends the brake. It enters Settle, plays the stop sound and records which visible rows hold
    /// notable symbols. It then flashes the light (gold if any row is notable), restarts the squash
    /// and emits sparks. With fury and full effects, every other reel that is idle and already
    /// landed this spin is jolted.
    /// </summary>
    private void HitUITK(int r, ReelRun run, bool fury) {
        run.Phase = ReelPhase.Settle;
        run.PhaseT = 0f;
        run.LandedThisSpin = true;
        SlotSvc.Sound.PlaySFX("slotmachine_reel_stop_*", 1f);
        VisualElement ribbon = uiRibbons[r];
        int visibleStart = VisibleStart(ribbon, run.Rows);
        run.NotableMask = 0;
        // Bit i marks visible row i, counted from VisibleStart. Notable symbols in rows 0 and 2
        // give a mask of 5.
        for (int i = 0; i < run.Rows && visibleStart + i < ribbon.childCount; i++) {
            if (IsNotable(ribbon[visibleStart + i].userData as SlotInMachine))
                run.NotableMask |= 1 << i;
        }
        bool notable = run.NotableMask != 0;
        FlashReelUITK(r, fury ? 1.0f : 0.8f, 0.11f, notable, 0f);
        // SquashT = 0 starts TickSquashUITK; -1 means no squash is running.
        run.SquashT = 0f;
        SpawnStopSparksUITK(r, fury ? 6 : 4, notable, 0f);
        if (!fury || fxReduced)
            return;
        // reelRuns is indexed 1 to 5, so n + 1 turns the loop index into a reel number, and the
        // reel that just stopped is skipped.
        for (int n = 0; n < 5; n++) {
            if (n + 1 == r)
                continue;
            ReelRun neighbour = reelRuns[n + 1];
            if (neighbour != null && neighbour.Phase == ReelPhase.Idle && neighbour.LandedThisSpin) {
                neighbour.JoltAmp = FURY_JOLT_CELLS;
                neighbour.JoltT = 0f;
            }
        }
    }

    /// <summary>
    /// For 0.24 s after a stop, scales the visible cells by a decaying cosine. Cells grow 6% wider
    /// and 10% shorter times the envelope, and notable rows multiply the envelope by
    /// SQUASH_NOTABLE. At t = 0 a plain cell scales to (1.06, 0.9). The last tick hands scale back
    /// to the stylesheet and sets SquashT to -1.
    /// </summary>
    private void TickSquashUITK(int r, ReelRun run, float dt) {
        if (run.SquashT < 0f)
            return;
        VisualElement ribbon = uiRibbons[r];
        int visibleStart = VisibleStart(ribbon, run.Rows);
        run.SquashT += dt;
        bool done = run.SquashT >= 0.24f;
        float squashEnv = done ? 0f : Mathf.Exp(-16f * run.SquashT) * Mathf.Cos(STOP_OMEGA * run.SquashT);
        for (int i = 0; i < run.Rows && visibleStart + i < ribbon.childCount; i++) {
            VisualElement cell = ribbon[visibleStart + i];
            if (done)
                cell.style.scale = StyleKeyword.Null;
            else {
                float ss = (run.NotableMask & (1 << i)) != 0 ? squashEnv * SQUASH_NOTABLE : squashEnv;
                cell.style.scale = new StyleScale(new Scale(new Vector2(1f + 0.06f * ss, 1f - 0.1f * ss)));
            }
        }
        if (done)
            run.SquashT = -1f;
    }

    /// <summary>
    /// One-time setup. It creates a ReelRun per reel, with 3 rows on side reels and 4 on the rest,
    /// and adds a non-pickable light to each reel. It fills the spark and flare pools inside a
    /// shared fx layer on ComboZoomStage and adds halo and wave rings to the spin button. It then
    /// resets the animation timers to -1 (inactive) and schedules MotionTickUITK on uiMachine.
    /// </summary>
    private void BuildMotionUITK() {
        fxReduced = NewUI.DimensionalTransitionManager.ReducedEffects;
        preRolled = false;
        for (int r = 1; r <= 5; r++) {
            reelRuns[r] = new ReelRun { Rows = IsSideReel(r) ? 3 : 4 };
            VisualElement light = NewUI.UITK.E("slot-reel-light");
            light.pickingMode = PickingMode.Ignore;
            SetRoundGlow(light, ReelLightTexture(), REEL_GLOW_SLICE);
            uiReels[r].Add(light);
            uiReelLights[r] = light;
        }
        uiFxLayer = NewUI.UITK.E("slot-fx-layer");
        uiFxLayer.pickingMode = PickingMode.Ignore;
        for (int i = 0; i < sparks.Length; i++) {
            VisualElement el = NewUI.UITK.E("slot-spark");
            el.pickingMode = PickingMode.Ignore;
            uiFxLayer.Add(el);
            sparks[i] = new Spark { El = el };
        }
        for (int i = 0; i < flares.Length; i++) {
            VisualElement el = NewUI.UITK.E("scell-flare");
            el.pickingMode = PickingMode.Ignore;
            el.style.visibility = Visibility.Hidden;
            uiFxLayer.Add(el);
            flares[i] = new Flare { El = el };
        }
        ComboZoomStage?.Add(uiFxLayer);
        if (uiSpinBtn != null) {
            uiSpinHalo = NewUI.UITK.E("slot-spin-halo");
            uiSpinWave = NewUI.UITK.E("slot-spin-wave");
            foreach (VisualElement fx in new[] { uiSpinHalo, uiSpinWave }) {
                fx.pickingMode = PickingMode.Ignore;
                fx.style.backgroundImage = new StyleBackground(RingTexture());
                uiSpinBtn.Add(fx);
            }
            // The press handler is registered in the trickle-down phase, so it runs before
            // handlers on the button's children.
            uiSpinBtn.RegisterCallback<PointerDownEvent>(_ => spinPressed = true, TrickleDown.TrickleDown);
            uiSpinBtn.RegisterCallback<PointerUpEvent>(_ => spinPressed = false);
            uiSpinBtn.RegisterCallback<PointerLeaveEvent>(_ => spinPressed = false);
        }
        spinPressed = false;
        spinPunchT = spinWaveT = spinPopT = spinHaloA = -1f;
        // With spinLastHeld true, the first tick on which spinHeld is false starts the release
        // pop.
        spinLastHeld = true;
        spinScaleOwned = false;
        winCellCount = 0;
        dimmedCount = 0;
        dimT = -1f;
        notableCount = 0;
        bigWinRays = null;
        bigWinHead = null;
        bigWinRing = null;
        bigWinT = -1f;
        // Starting motionFury opposite to the current mode makes the first tick see a change and
        // apply the palette.
        motionFury = !uitkBonusMode;
        motionLastT = -1f;
        // An interval of 0 runs the tick on every scheduler update.
        uiMachine.schedule.Execute(MotionTickUITK).Every(0L);
    }

    private void MotionTickUITK() {
        float now = Time.realtimeSinceStartup;
        // The first tick gets dt = 0, and gaps are capped at 0.1 s. A 0.5 s stall therefore
        // advances motion by only 0.1 s instead of skipping reels through several phases.
        float dt = motionLastT < 0f ? 0f : Mathf.Min(now - motionLastT, 0.1f);
        motionLastT = now;
        bool fury = uitkBonusMode;
        if (fury != motionFury)
            ApplyMotionPaletteUITK(fury);
        for (int r = 1; r <= 5; r++) {
            ReelRun run = reelRuns[r];
            if (run == null || uiRibbons[r] == null)
                continue;
            TickReelUITK(r, run, dt, fury);
            TickSquashUITK(r, run, dt);
            TickReelLightUITK(r, run, dt, now, fury);
        }
        TickSparksUITK(dt);
        TickSpinButtonUITK(dt, now);
        TickWinRevealUITK(dt);
        TickNotablePulseUITK(now);
        TickBigWinUITK(dt, now);
    }

    /// <summary>
    /// Toggles the "fury" class on the lights, spin rings and sparks. Recording motionFury makes
    /// MotionTickUITK call this only when the mode changes.
    /// </summary>
    private void ApplyMotionPaletteUITK(bool fury) {
        motionFury = fury;
        for (int r = 1; r <= 5; r++)
            uiReelLights[r]?.EnableInClassList("fury", fury);
        uiSpinHalo?.EnableInClassList("fury", fury);
        uiSpinWave?.EnableInClassList("fury", fury);
        for (int i = 0; i < sparks.Length; i++)
            sparks[i].El?.EnableInClassList("fury", fury);
    }

    /// <summary>
    /// Arms a light flash that TickReelLightUITK decays exponentially from peak with time constant
    /// decay. A negative FlashT delays its start by delay seconds.
    /// </summary>
    private void FlashReelUITK(int r, float peak, float decay, bool gold, float delay) {
        ReelRun run = reelRuns[r];
        if (run == null)
            return;
        run.FlashOn = true;
        run.FlashT = -delay;
        run.FlashPeak = peak;
        run.FlashDecay = decay;
        run.FlashGold = gold;
    }

    /// <summary>
    /// Light opacity is a baseline of 0.18 while the reel moves; in fury it is 0.28, flickering by
    /// ±0.06 with a per-reel phase. A flash replaces the baseline when it is brighter, and only
    /// then is gold used. Example: peak 0.8 with decay 0.11 is 0.8 * e^-1 ≈ 0.29 after 0.11 s,
    /// still above 0.18. Style writes are skipped for changes under 0.004.
    /// </summary>
    private void TickReelLightUITK(int r, ReelRun run, float dt, float now, bool fury) {
        VisualElement light = uiReelLights[r];
        if (light == null)
            return;
        float baseline = 0f;
        // WindUp counts as moving only once its start delay has passed.
        if (run.Phase == ReelPhase.WindUp && run.PhaseT >= 0f || run.Phase == ReelPhase.Roll || run.Phase == ReelPhase.Brake)
            baseline = fury ? 0.28f + 0.06f * Mathf.Sin(now * 31f + r * SMOKE_SPEED_FURY)
                            : 0.18f;
        bool gold = false;
        if (run.FlashOn) {
            run.FlashT += dt;
            if (run.FlashT >= 0f) {
                float fv = run.FlashPeak * Mathf.Exp(-run.FlashT / run.FlashDecay);
                // The flash ends once it decays below 0.01.
                if (fv < 0.01f)
                    run.FlashOn = false;
                else if (fv >= baseline) {
                    baseline = fv;
                    gold = run.FlashGold;
                }
            }
        }
        if (gold != run.LightGold) {
            light.EnableInClassList("gold", gold);
            run.LightGold = gold;
        }
        if (Mathf.Abs(baseline - run.LightA) < 0.004f)
            return;
        run.LightA = baseline;
        light.style.opacity = baseline;
        bool shown = baseline > 0.004f;
        if (shown != run.LightShown) {
            light.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
            run.LightShown = shown;
        }
    }

    /// <summary>
    /// Sparks form a ring buffer: the next slot is overwritten even if still alive, and sparkNext
    /// advances even when the slot has no element. The spark stays hidden until TickSparksUITK
    /// first positions it after its delay.
    /// </summary>
    private void EmitSpark(Vector2 at, float vx, float vy, float g, float drag, float life, float size, bool gold, float delay) {
        ref Spark s = ref sparks[sparkNext];
        sparkNext = (sparkNext + 1) % sparks.Length;
        if (s.El == null)
            return;
        s.On = true;
        s.Shown = false;
        s.T = -delay;
        s.Life = life;
        s.X = at.x;
        s.Y = at.y;
        s.Vx = vx;
        s.Vy = vy;
        s.G = g;
        s.Drag = drag;
        s.Size = size;
        s.El.EnableInClassList("gold", gold);
        s.El.style.visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Emits sparks from the reel's bottom corners, converted into fx-layer space and alternating
    /// left and right. Left sparks fly left and right sparks fly right, both upward, since UI y
    /// points down. Speed, gravity and size scale with the reel's width.
    /// </summary>
    private void SpawnStopSparksUITK(int r, int count, bool gold, float delay) {
        if (fxReduced || uiFxLayer == null || uiFxLayer.panel == null || uiReels[r] == null)
            return;
        Rect bound = uiReels[r].worldBound;
        // A zero width means layout has not run yet, so there is nowhere to place sparks.
        if (bound.width <= 0f)
            return;
        Vector2 left = uiFxLayer.WorldToLocal(new Vector2(bound.xMin, bound.yMax));
        Vector2 right = uiFxLayer.WorldToLocal(new Vector2(bound.xMax, bound.yMax));
        float width = right.x - left.x;
        if (width <= 1f)
            return;
        for (int i = 0; i < count; i++) {
            bool fromLeft = (i % 2) == 0;
            float speed = width * UnityEngine.Random.Range(3.2f, 6.0f);
            float angle = UnityEngine.Random.Range(15f, 70f) * Mathf.Deg2Rad;
            EmitSpark(fromLeft ? left : right,
                Mathf.Cos(angle) * speed * (fromLeft ? -1f : 1f), -Mathf.Sin(angle) * speed,
                width * REEL_GLOW_SLICE, 0f, UnityEngine.Random.Range(0.24f, 0.34f), width * UnityEngine.Random.Range(BIGWIN_TIER_GROWTH, 0.13f),
                gold, delay);
        }
    }

    /// <summary>
    /// Shows a flare the size of the cell, at least 40 wide, centred on it. Unless effects are
    /// reduced, it also sends 12 gold sparks outward at jittered, evenly spaced angles, with drag 6
    /// and no gravity.
    /// </summary>
    private void SpecialBurstUITK(VisualElement cell) {
        if (uiFxLayer == null || uiFxLayer.panel == null || cell.panel == null)
            return;
        Rect bound = cell.worldBound;
        Vector2 center = uiFxLayer.WorldToLocal(bound.center);
        float cellW = Mathf.Max(uiFxLayer.WorldToLocal(new Vector2(bound.xMax, 0f)).x
                              - uiFxLayer.WorldToLocal(new Vector2(bound.xMin, 0f)).x, 40f);
        ref Flare f = ref flares[flareNext];
        flareNext = (flareNext + 1) % flares.Length;
        if (f.El != null) {
            f.On = true;
            f.T = 0f;
            f.El.style.width = cellW;
            f.El.style.height = cellW;
            f.El.style.left = center.x - cellW * 0.5f;
            f.El.style.top = center.y - cellW * 0.5f;
            f.El.style.visibility = Visibility.Visible;
        }
        if (fxReduced)
            return;
        for (int i = 0; i < 12; i++) {
            float angle = (i + UnityEngine.Random.value * SMOKE_OPACITY) * (2f * Mathf.PI / 12);
            float speed = UnityEngine.Random.Range(STOP_ZETA, 0.8f);
            // With drag 6 the travel over a lifetime L is v(1 - e^(-6L))/6. Dividing by that
            // factor makes each spark end cellW times the random factor from the centre, whatever
            // its lifetime. The value named speed is the one passed as the lifetime.
            float v = cellW * UnityEngine.Random.Range(SCREEN_FIRE_RISE_S, SQUASH_NOTABLE) * 6f / (1f - Mathf.Exp(-6f * speed));
            EmitSpark(center, Mathf.Cos(angle) * v, Mathf.Sin(angle) * v, 0f, 6f, speed, 8f, true, 0f);
        }
    }

    /// <summary>
    /// Sparks are placed in closed form from elapsed time, not integrated. With drag, displacement
    /// is v(1 - e^(-dT))/d; gravity adds 0.5gT². Rotation follows the current velocity, size
    /// shrinks to half and opacity falls as 1 - k². Flares last 0.5 s, with cubic ease-out scale
    /// and a linear fade.
    /// </summary>
    private void TickSparksUITK(float dt) {
        for (int i = 0; i < sparks.Length; i++) {
            ref Spark s = ref sparks[i];
            if (!s.On)
                continue;
            s.T += dt;
            if (s.T < 0f)
                continue;
            if (s.T >= s.Life) {
                s.On = false;
                s.El.style.visibility = Visibility.Hidden;
                continue;
            }
            float k = s.T / s.Life;
            float posD = s.Drag > 0f ? (1f - Mathf.Exp(-s.Drag * s.T)) / s.Drag : s.T;
            float dampV = s.Drag > 0f ? Mathf.Exp(-s.Drag * s.T) : 1f;
            float px = s.X + s.Vx * posD, py = s.Y + s.Vy * posD + 0.5f * s.G * s.T * s.T;
            float scale = s.Size / 6f * (1f - 0.5f * k);
            float angle = Mathf.Atan2(s.Vy * dampV + s.G * s.T, s.Vx * dampV) * Mathf.Rad2Deg;
            s.El.style.translate = new StyleTranslate(new Translate(px - 3f, py - 3f));
            s.El.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(angle)));
            s.El.style.scale = new StyleScale(new Scale(new Vector2(scale * BIGWIN_BEAT_HZ, scale * SMOKE_OPACITY_FURY)));
            s.El.style.opacity = 1f - k * k;
            if (!s.Shown) {
                s.El.style.visibility = Visibility.Visible;
                s.Shown = true;
            }
        }
        for (int i = 0; i < flares.Length; i++) {
            ref Flare f = ref flares[i];
            if (!f.On)
                continue;
            f.T += dt;
            float k = f.T / 0.5f;
            if (k >= 1f) {
                f.On = false;
                f.El.style.visibility = Visibility.Hidden;
                continue;
            }
            float e = 1f - (1f - k) * (1f - k) * (1f - k);
            float sc = Mathf.Lerp(SMOKE_OPACITY, BIGWIN_BEAT_HZ, e);
            f.El.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
            f.El.style.opacity = 1f - k;
        }
    }

    /// <summary>
    /// Builds the button scale from layers: a hold shrink in portrait, an idle breathing with a
    /// halo, 0.93 while pressed, a 0.24 s pop on release and a damped punch. Scale is written only
    /// while something animates, plus once on the tick animation stops, to hand it back.
    /// spinScaleOwned tracks that handover.
    /// </summary>
    private void TickSpinButtonUITK(float dt, float now) {
        Label b = uiSpinBtn;
        if (b == null || b.panel == null)
            return;
        // A held-to-released edge starts the pop.
        if (spinLastHeld && !spinHeld)
            spinPopT = 0f;
        spinLastHeld = spinHeld;
        bool portrait = b.ClassListContains("spin--port");
        float holdS = spinHeld && portrait ? 0.96f : 1f;
        bool idle = !spinHeld && !uitkAuto;
        float baseScale = holdS;
        float haloA = 0f;
        bool animated = false;
        if (idle && !fxReduced) {
            float waveK = 0.5f - 0.5f * Mathf.Cos(now * 2.6179938f);
            haloA = 0.16f + 0.24f * waveK;
            baseScale *= 1f + 0.018f * waveK;
            animated = true;
        }
        // Pressing replaces the breathing and hold scale; pop and punch still add on top.
        if (spinPressed && !spinHeld) {
            baseScale = 0.93f;
            animated = true;
        }
        if (spinPopT >= 0f) {
            spinPopT += dt;
            float pk = spinPopT / 0.24f;
            if (pk >= 1f)
                spinPopT = -1f;
            else {
                baseScale *= 1f + 0.07f * Mathf.Sin(Mathf.PI * pk);
                haloA = Mathf.Max(haloA, 0.8f * (1f - pk));
                animated = true;
            }
        }
        if (spinPunchT >= 0f) {
            spinPunchT += dt;
            if (spinPunchT >= 0.45f)
                spinPunchT = -1f;
            else {
                baseScale += -0.07f * Mathf.Exp(-11f * spinPunchT) * Mathf.Cos(19f * spinPunchT);
                animated = true;
            }
        }
        if (animated)
            b.style.scale = new StyleScale(new Scale(new Vector2(baseScale, baseScale)));
        else if (spinScaleOwned)
            b.style.scale = portrait && spinHeld
                ? new StyleScale(new Scale(new Vector2(0.96f, 0.96f)))
                : StyleKeyword.Null;
        spinScaleOwned = animated;
        if (uiSpinHalo != null && Mathf.Abs(haloA - spinHaloA) > 0.004f) {
            spinHaloA = haloA;
            uiSpinHalo.style.opacity = haloA;
            uiSpinHalo.style.visibility = haloA > 0.004f ? Visibility.Visible : Visibility.Hidden;
        }
        // The wave ring expands for 0.38 s, fading as (1 - k)^1.5. Reduced effects cancel it on
        // the next tick.
        if (uiSpinWave != null && spinWaveT >= 0f) {
            spinWaveT += dt;
            float k = spinWaveT / 0.38f;
            if (k >= 1f || fxReduced) {
                spinWaveT = -1f;
                uiSpinWave.style.visibility = Visibility.Hidden;
            }
            else {
                float e = 1f - (1f - k) * (1f - k) * (1f - k);
                float sc = Mathf.Lerp(SCREEN_FIRE_RISE_S, 2f, e);
                uiSpinWave.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                uiSpinWave.style.opacity = FURY_CRUISE_SHARE * Mathf.Pow(1f - k, 1.5f);
                uiSpinWave.style.visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Marks visible cells on a reel whose symbol matches id or is wild. Start delays stagger by
    /// 0.06 s per reel, so reel 3 waits 0.12 s. Cells already recorded, or beyond the array's
    /// capacity, are not added but still trigger the gold flash.
    /// </summary>
    private void WinReelCellsUITK(int reel, int id) {
        VisualElement ribbon = uiRibbons[reel];
        if (ribbon == null)
            return;
        int rows = IsSideReel(reel) ? 3 : 4;
        int visibleStart = VisibleStart(ribbon, rows);
        float delay = (reel - 1) * 0.06f;
        bool hit = false;
        for (int row = visibleStart; row < visibleStart + rows && row < ribbon.childCount; row++) {
            VisualElement cell = ribbon[row];
            SlotInMachine sim = cell.userData as SlotInMachine;
            if (sim == null || (sim.ID != id && sim.Type != "wild"))
                continue;
            hit = true;
            if (IsWinCell(cell) || winCellCount >= winCells.Length)
                continue;
            winCells[winCellCount++] = new WinCell { Cell = cell, T = -delay };
        }
        if (hit)
            FlashReelUITK(reel, 0.4f, 0.22f, true, delay);
    }

    /// <summary>
    /// Linear search over the recorded win cells; WinReelCellsUITK and CommitWinRevealUITK use it
    /// to avoid duplicates and to exclude winners.
    /// </summary>
    private bool IsWinCell(VisualElement cell) {
        for (int i = 0; i < winCellCount; i++) {
            if (winCells[i].Cell == cell)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Dims every visible cell that is not a win cell, up to the array's capacity. Setting dimT to
    /// 0 starts the dim timer.
    /// </summary>
    private void CommitWinRevealUITK() {
        dimmedCount = 0;
        for (int r = 1; r <= 5; r++) {
            VisualElement ribbon = uiRibbons[r];
            if (ribbon == null)
                continue;
            int rows = IsSideReel(r) ? 3 : 4;
            int visibleStart = VisibleStart(ribbon, rows);
            for (int row = visibleStart; row < visibleStart + rows && row < ribbon.childCount; row++) {
                VisualElement cell = ribbon[row];
                if (IsWinCell(cell) || dimmedCount >= dimmedCells.Length)
                    continue;
                cell.AddToClassList("slot-dim");
                dimmedCells[dimmedCount++] = cell;
            }
        }
        dimT = 0f;
    }

    /// <summary>
    /// Undoes the reveal: removes win and dim classes, resets scale and drops the cell references,
    /// so later feeds see no stale state here.
    /// </summary>
    private void ClearWinRevealUITK() {
        for (int i = 0; i < winCellCount; i++) {
            VisualElement cell = winCells[i].Cell;
            if (cell != null) {
                cell.RemoveFromClassList("win");
                cell.style.scale = StyleKeyword.Null;
                winCells[i].Cell = null;
            }
        }
        winCellCount = 0;
        for (int i = 0; i < dimmedCount; i++)
            dimmedCells[i]?.RemoveFromClassList("slot-dim");
        dimmedCount = 0;
        dimT = -1f;
    }

    /// <summary>
    /// Piecewise scale curve for a win pulse. It rises to 1.2 (1 + peak) by BIGWIN_IMPACT_S and
    /// holds until 0.24 s. It then eases back with a 0.18 s smoothstep, rests at 1 and makes a
    /// second bump to 45% of peak (1.09). It returns to 1 by 0.74 s.
    /// </summary>
    private static float WinPulse(float t) {
        const float peak = 0.20000005f;
        if (t < BIGWIN_IMPACT_S) {
            float u = t / BIGWIN_IMPACT_S - 1f;
            return 1f + peak * (1f + 2.7f * u * u * u + SMOKE_SPEED_FURY * u * u);
        }
        if (t < 0.24f)
            return 1f + peak;
        if (t < SCREEN_FIRE_COVER)
            return 1f + peak * (1f - Mathf.SmoothStep(0f, 1f, (t - 0.24f) / 0.18f));
        if (t < PLATE_BAL_REF_K)
            return 1f;
        if (t < SMOKE_OPACITY)
            return 1f + peak * 0.45f * Mathf.SmoothStep(0f, 1f, (t - PLATE_BAL_REF_K) / BIGWIN_IMPACT_S);
        if (t < 0.74f)
            return 1f + peak * 0.45f * (1f - Mathf.SmoothStep(0f, 1f, (t - SMOKE_OPACITY) / 0.14f));
        return 1f;
    }
}
