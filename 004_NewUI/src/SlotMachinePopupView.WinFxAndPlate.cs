/*
 * Drives the popup's UI Toolkit win effects and its bottom control plate. Tick methods for the
 * win-cell reveal and dimming, the big-win plaque and the notable-symbol pulse advance timers held
 * in fields and write inline scale, translate, rotate and opacity styles; the Stage and Start
 * methods seed those fields, and the Stop and detach paths reset them. Ring, ray and glow sprites
 * are rasterised into RGBA textures and cached in static fields. The plate is built once, skinned
 * with classic or fury art from Resources, and laid out from native plate coordinates through
 * plateK, which must be set before any button can be placed.
 */
using DG.Tweening;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using NewUI;
using TMPro;

public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
    /// <summary>
    /// Advances the staggered win highlight of each cell and the timed clearing of dimmed cells;
    /// called once per frame with the elapsed time.
    /// </summary>
    private void TickWinRevealUITK(float dt)
    {
        if (winCellCount > 0)
        {
            bool alive = false;
            for (int i = 0; i < winCellCount; i++)
            {
                // WinCell is taken by ref because it is a struct; a copy would drop the updates to
                // T, Classed and Cell.
                ref WinCell w = ref winCells[i];
                if (w.Cell == null) continue;
                // alive is set before the finish check, so in the frame the last cell finishes the
                // count survives and is reset on the next tick, once every slot is null.
                alive = true;
                w.T += dt;
                if (w.T < 0f) continue;                    // dark lead-in
                if (!w.Classed)
                {
                    w.Cell.AddToClassList("win");
                    w.Classed = true;
                }
                // Once a cell has run SCREEN_FIRE_RISE_S it loses the win class, its inline scale
                // is cleared so the stylesheet applies again, and its slot is nulled so later
                // ticks skip it.
                if (w.T >= SCREEN_FIRE_RISE_S)
                {
                    w.Cell.RemoveFromClassList("win");     // back to idle/stopped
                    w.Cell.style.scale = StyleKeyword.Null;
                    w.Cell = null;
                }
                else
                {
                    float p = WinPulse(w.T);
                    w.Cell.style.scale = new Scale(new Vector2(p, p));
                }
            }
            if (!alive) winCellCount = 0;
        }
        // A negative dimT means no dimming is pending; it is set back to -1 once the dimmed cells
        // are restored.
        if (dimT >= 0f)
        {
            dimT += dt;
            if (dimT >= 0.95f)
            {
                for (int i = 0; i < dimmedCount; i++)
                    dimmedCells[i]?.RemoveFromClassList("slot-dim");
                dimmedCount = 0;
                dimT = -1f;
            }
        }
    }

    /// <summary>
    /// Seeds the state that TickBigWinUITK animates: the plaque head starts invisible, and a ring,
    /// plus rays unless effects are reduced, go behind the overlay's children.
    /// </summary>
    private void StageBigWinUITK(VisualElement overlay, VisualElement head, int tier)
    {
        bigWinHead = head;
        bigWinTier = tier;
        bigWinT = 0f;
        bigWinBurstDue = !fxReduced;
        head.style.opacity = 0f;

        bigWinRing = UITK.E("slot-bigwin-ring");
        bigWinRing.pickingMode = PickingMode.Ignore;
        bigWinRing.style.backgroundImage = new StyleBackground(RingTexture());
        bigWinRing.style.opacity = 0f;
        overlay.Insert(0, bigWinRing);

        VisualElement ring = bigWinRing;
        VisualElement rays = null;
        if (!fxReduced)
        {
            rays = UITK.E("slot-bigwin-rays");
            rays.pickingMode = PickingMode.Ignore;
            rays.style.backgroundImage = new StyleBackground(RaysTexture());
            // Inserting at index 0 after the ring puts the rays first in paint order, so they are
            // drawn behind the ring, which is drawn behind the plaque.
            overlay.Insert(0, rays);
        }
        bigWinRays = rays;

        // Higher tiers widen the rays: tier 2 gives 1 + 0.36 = 1.36.
        float extra = 1f + 0.18f * tier;
        overlay.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            float w = overlay.resolvedStyle.width, h = overlay.resolvedStyle.height;
            // Sizes follow the overlay's resolved size on each layout change. For a 1000×600
            // overlay at tier 2, rays are max(800, 840)·1.36 ≈ 1142 px and the ring is max(450,
            // 480) = 480 px.
            float rd = Mathf.Max(w * 0.8f, h * 1.4f) * extra;
            float rg = Mathf.Max(w * 0.45f, h * 0.8f);
            if (rays != null) { rays.style.width = rd; rays.style.height = rd; }
            ring.style.width = rg;
            ring.style.height = rg;
        });
    }

    /// <summary>
    /// now is an absolute time used only for the ray spin, so the rotation does not depend on when
    /// the plaque was staged.
    /// </summary>
    private void TickBigWinUITK(float dt, float now)
    {
        // An element whose panel is null has been detached. Dropping the plaque also drops the
        // ring and stops the timeline, but rays still attached are kept spinning below.
        if (bigWinRays != null && bigWinRays.panel == null) bigWinRays = null;
        if (bigWinHead != null && bigWinHead.panel == null) { bigWinHead = bigWinRing = null; bigWinT = -1f; }

        if (bigWinHead == null)
        {
            if (bigWinRays != null) // leftovers of a sheet that closed with the plaque mid-air
                bigWinRays.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(now * 24f % 360f)));
            return;
        }
        bigWinT += dt;
        float t = bigWinT;

        float s;
        float beat = 0f;
        // During the slam the lerp parameter reaches exactly 1 at t = BIGWIN_SLAM_S, since a is
        // then 0, so the scale comes down from 1.9 and lands on 1.
        if (t < BIGWIN_SLAM_S)
        {
            float a = t / BIGWIN_SLAM_S - 1f;
            s = Mathf.LerpUnclamped(1.9f, 1f, 1f + 2.7f * a * a * a + SMOKE_SPEED_FURY * a * a);
        }
        else
        {
            // The beat jumps to 1 at the start of each beat cycle and decays as e^(−9·phase):
            // halfway through a cycle it is about e^−4.5 ≈ 0.011. This gives a sharp thump
            // followed by a quick settle.
            if (!fxReduced) beat = Mathf.Exp(-((t - BIGWIN_SLAM_S) * BIGWIN_BEAT_HZ % 1f) * 9f);
            s = 1f + 0.045f * beat;
        }
        s *= 1f + BIGWIN_TIER_GROWTH * bigWinTier;
        bigWinHead.style.scale = new Scale(new Vector2(s, s));
        bigWinHead.style.opacity = Mathf.Clamp01(t / BIGWIN_TIER_GROWTH);

        float dx = 0f, dy = 0f, tilt = 0f;
        // A decaying shake after impact. The amplitude starts at 4 px for tier 0 and 8 px for tier
        // 2, shrinks by e^(−14u), and uses different sine and cosine rates per axis so the motion
        // does not trace a simple loop.
        if (!fxReduced && t >= BIGWIN_IMPACT_S && t < 0.42000002f)
        {
            float u = t - BIGWIN_IMPACT_S;
            float k = (4f + 2f * bigWinTier) * Mathf.Exp(-u * 14f);
            dx = k * Mathf.Sin(u * 90f);
            dy = k * Mathf.Cos(u * 71f);
            tilt = k * SMOKE_PIXEL_SHARE * Mathf.Sin(u * 63f);
        }
        bigWinHead.style.translate = new Translate(dx, dy);
        bigWinHead.style.rotate = new Rotate(Angle.Degrees(-3f + tilt));

        // The burst fires once, on the first tick at or after impact; bigWinBurstDue is cleared
        // first so it cannot repeat.
        if (bigWinBurstDue && t >= BIGWIN_IMPACT_S)
        {
            bigWinBurstDue = false;
            BigWinBurstUITK();
        }

        if (bigWinRing != null)
        {
            // g is progress through the 0.5 s after impact. Before impact it stays 0 and nothing
            // is written, so the ring keeps the opacity 0 it got when staged.
            float g = Mathf.Max(0f, t - BIGWIN_IMPACT_S) / 0.5f;
            if (g >= 1f)
            {
                bigWinRing.style.visibility = Visibility.Hidden;
                bigWinRing = null;
            }
            else if (t >= BIGWIN_IMPACT_S)
            {
                // A cubic ease-out on the ring's growth: at g = 0.5, e = 0.875 and the scale is
                // 0.4 + 2.2·0.875 ≈ 2.33. When g reaches 1 the ring is hidden and released.
                float e = 1f - (1f - g) * (1f - g) * (1f - g);
                float rs = Mathf.Lerp(0.4f, 2.6f, e);
                bigWinRing.style.scale = new Scale(new Vector2(rs, rs));
                bigWinRing.style.opacity = SCREEN_FIRE_RISE_S * (1f - g) * (1f - g);
            }
        }
        if (bigWinRays != null)
        {
            // The rays grow from half size to full size over 0.35 s with a quadratic ease-out,
            // turn at 24°/s, and brighten slightly with tier and with each beat.
            float o = Mathf.Clamp01(t / 0.35f);
            float oo = 1f - (1f - o) * (1f - o);
            float rs = 0.5f + 0.5f * oo;
            bigWinRays.style.scale = new Scale(new Vector2(rs, rs));
            bigWinRays.style.rotate = new Rotate(Angle.Degrees(now * 24f % 360f));
            bigWinRays.style.opacity = (0.3f + 0.06f * bigWinTier) * (0.8f + 0.2f * beat);
        }
    }

    /// <summary>
    /// Spreads sparks around the plaque's centre in uiFxLayer's local space, scaled by the plaque's
    /// half-width there. It returns early when the layer is detached or the width has not yet been
    /// laid out.
    /// </summary>
    private void BigWinBurstUITK()
    {
        if (uiFxLayer == null || uiFxLayer.panel == null || bigWinHead == null) return;
        Rect w = bigWinHead.worldBound;
        Vector2 o = uiFxLayer.WorldToLocal(w.center);
        float xHalf = (uiFxLayer.WorldToLocal(new Vector2(w.xMax, 0f)).x - uiFxLayer.WorldToLocal(new Vector2(w.xMin, 0f)).x) * 0.5f; // body half-width in buffer
        if (xHalf <= 1f) return;
        // The count is 16 at tier 0 and 28 at tier 2, capped so that 8 slots of the sparks array
        // stay free.
        int n = Mathf.Min(16 + 6 * bigWinTier, sparks.Length - 8);
        for (int i = 0; i < n; i++)
        {
            // The angles are evenly spaced at 2π/n, each pushed forward by a random fraction of
            // one step.
            float a = (i + UnityEngine.Random.value * SMOKE_OPACITY_FURY) * (Mathf.PI * 2f / n);
            float life = UnityEngine.Random.Range(0.5f, FURY_CRUISE_SHARE);
            // The same rate of 4.5 is passed to EmitSpark. Dividing by (1 − e^(−4.5·life)) makes
            // short-lived sparks launch faster, so under exponential slowing at that rate each
            // spark would cover about xHalf times its random factor, whatever its life.
            float sp = xHalf * UnityEngine.Random.Range(SMOKE_OPACITY_FURY, 1.3f) * 4.5f / (1f - Mathf.Exp(-4.5f * life));
            EmitSpark(o, Mathf.Cos(a) * sp, Mathf.Sin(a) * sp * STOP_ZETA, xHalf * SMOKE_OPACITY, 4.5f, life, UnityEngine.Random.Range(7f, 11f), true, 0f);
        }
    }

    /// <summary>
    /// Collects the visible notable cells, skipping ID 13, into notableCells. Any earlier set is
    /// reset first so scales are not left behind, and nothing is collected when effects are
    /// reduced.
    /// </summary>
    private void StartNotablePulseUITK()
    {
        StopNotablePulseUITK();
        if (fxReduced) return;
        for (int c = 1; c <= 5; c++)
        {
            VisualElement cont = uiRibbons[c]; if (cont == null) continue;
            // Reels 1 to 5 are scanned; side reels show 3 cells and the others show 4, counted
            // from VisibleStart.
            int keep = IsSideReel(c) ? 3 : 4;
            int start = VisibleStart(cont, keep);
            for (int i = start; i < start + keep && i < cont.childCount; i++)
            {
                var d = cont[i].userData as SlotInMachine;
                if (d == null || d.ID == 13 || !IsNotable(d)) continue;
                if (notableCount >= notableCells.Length) break;
                notableCells[notableCount++] = cont[i];
            }
        }
        // The real-time clock is used because TickNotablePulseUITK phases the pulse against this
        // same clock.
        notableT0 = Time.realtimeSinceStartup;
    }

    private void StopNotablePulseUITK()
    {
        for (int i = 0; i < notableCount; i++)
            if (notableCells[i] != null) notableCells[i].style.scale = StyleKeyword.Null;
        notableCount = 0;
    }

    /// <summary>
    /// Any spin ends the pulse and restores the stylesheet scale.
    /// </summary>
    private void TickNotablePulseUITK(float now)
    {
        if (notableCount == 0) return;
        if (uitkSpinning) { StopNotablePulseUITK(); return; }
        // A raised cosine that runs from 1 up to 1 + FURY_JOLT_CELLS and back over 4/3 s, peaking
        // at 2/3 s.
        float p = 1f + FURY_JOLT_CELLS * (0.5f - 0.5f * Mathf.Cos((now - notableT0) * Mathf.PI * 1.5f));
        for (int i = 0; i < notableCount; i++)
            if (notableCells[i] != null) notableCells[i].style.scale = new Scale(new Vector2(p, p));
    }

    /// <summary>
    /// Each reel starts 0.06 s after the one before it, so reel 5 starts at 0.24 s.
    /// </summary>
    private void FuryIgniteUITK()
    {
        for (int c = 1; c <= 5; c++)
        {
            FlashReelUITK(c, 1f, 0.3f, false, (c - 1) * 0.06f);
            SpawnStopSparksUITK(c, 6, false, (c - 1) * 0.06f);
        }
    }

    // Reusable rasterized FX sprites.
    private static Texture2D NewFxTexture(int w, int h)
    {
        // No mipmaps, clamped edges so the border does not bleed when sliced or scaled, and
        // DontSave so the runtime texture is not written to the scene.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.DontSave;
        return t;
    }

    // White round glow around a rounded-box SDF; `radius` is the body's half-extent in texture px.
    private static Texture2D RoundGlowTexture(float radius, float falloff, float slice, float fill)
    {
        // The texture is drawn at twice the layout density (SetRoundGlow slices at 2·slice with
        // scale 0.5). Side n = ceil((2·slice + 4)·2), so slice 10 gives 48 px.
        int n = Mathf.CeilToInt((slice * 2f + 4f) * 2f);
        float cx = n * 0.5f, r = radius * 2f, Lo = falloff * 2f;
        float peak = Mathf.Exp(-slice * 2f / Lo);
        var tex = NewFxTexture(n, n);
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // d is the signed distance to a rounded square whose corner radius is r and whose
                // outline touches the texture border; it is negative inside.
                float hx = Mathf.Abs(x + 0.5f - cx) - (cx - r), hy = Mathf.Abs(y + 0.5f - cx) - (cx - r);
                float d = new Vector2(Mathf.Max(hx, 0f), Mathf.Max(hy, 0f)).magnitude
                        + Mathf.Min(Mathf.Max(hx, hy), 0f) - r;
                // exp(d/Lo) minus peak, renormalised, is 0 at depth 2·slice and 1 at the outline,
                // and is clamped to 0 deeper in. fill lifts that floor, and the factor clamp01(0.5
                // − d) antialiases the outline over about one pixel.
                float v = Mathf.Clamp01(Mathf.Max(0f, Mathf.Exp(d / Lo) - peak) / (1f - peak) * SCREEN_FIRE_RISE_S + fill)
                        * Mathf.Clamp01(0.5f - d);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // 9-sliced glow wrapping a body.
    private static void SetRoundGlow(VisualElement ve, Texture2D tex, float slice)
    {
        // The slice is doubled to match the double-density texture; unitySliceScale 0.5 then draws
        // the border at slice layout units.
        int px = Mathf.RoundToInt(slice * 2f);
        ve.style.backgroundImage = new StyleBackground(tex);
        ve.style.unitySliceLeft = px;
        ve.style.unitySliceTop = px;
        ve.style.unitySliceRight = px;
        ve.style.unitySliceBottom = px;
        ve.style.unitySliceScale = 0.5f;
    }

    // One reel-mouth window frame, per cell.
    private static Texture2D ReelLightTexture() =>
        reelLightTex ?? (reelLightTex = RoundGlowTexture(10f, 5f, REEL_GLOW_SLICE, FURY_JOLT_CELLS));

    // Shared radial-gradient textures, generated once.
    private static Texture2D RingTexture()
    {
        // Generated once and cached in a static field, so every big win shares it.
        if (ringTex != null) return ringTex;
        const int N = 64;
        ringTex = NewFxTexture(N, N);
        var px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float dx = (x + 0.5f) / N - 0.5f, dy = (y + 0.5f) / N - 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) / 0.5f;
                // The alpha is a Gaussian band peaking at 74% of the radius with a width of 0.13,
                // forced to zero outside the circle so the corners stay clear.
                float t = (r - 0.74f) / 0.13f;
                float a = r > 1f ? 0f : Mathf.Exp(-t * t);
                px[y * N + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        ringTex.SetPixels32(px);
        ringTex.Apply();
        return ringTex;
    }

    private static Texture2D RaysTexture()
    {
        if (raysTex != null) return raysTex;
        const int N = 128;
        raysTex = NewFxTexture(N, N);
        var px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float dx = (x + 0.5f) / N - 0.5f, dy = (y + 0.5f) / N - 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) / 0.5f;
                float th = Mathf.Atan2(dy, dx);
                // The shafts are cosine lobes around the angle; the fifth power narrows them into
                // thin beams.
                float shafts = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(PLATE_VALUE_MIN * th), 5f);
                // The brightness fades to zero at the rim, and the smoothstep over the inner 20%
                // of the radius keeps the centre, where the shafts converge, from forming a bright
                // point.
                float falloff = Mathf.Pow(Mathf.Clamp01(1f - r), WIN_SCALE) * Mathf.SmoothStep(0f, 1f, r / 0.2f);
                px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(shafts * falloff) * 255f));
            }
        raysTex.SetPixels32(px);
        raysTex.Apply();
        return raysTex;
    }

    // ---- UITK bottom plate ---------------------------------------------------------------
    private void BuildPlateBarUITK(VisualElement bar)
    {
        // Builds the plate: the skin image, three stat slots (bet with steppers, bet count,
        // winnings), four absolutely placed art buttons, and the happy-hour and balance widgets.
        // Sizes are set later by LayoutPlateBarUITK.
        bar.AddToClassList("slot-plate--land");
        bar.pickingMode = PickingMode.Ignore;

        uiPlateImg = new Image { scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
        uiPlateImg.AddToClassList("slot-plate-img");
        bar.Add(uiPlateImg);
        for (int i = 0; i < 3; i++)
        {
            uiPlateSlots[i] = UITK.E("slot-plate-slot");
            bar.Add(uiPlateSlots[i]);
        }

        var bet = uiPlateSlots[0];
        bet.AddToClassList("slot-plate-slot--bet");
        bet.Add(UITK.Btn("slot-plate-step komik", "−", OnPreviousBetUITK));
        uiBetVal = UITK.L("slot-plate-v komik", "0");
        bet.Add(uiBetVal);
        bet.Add(UITK.Btn("slot-plate-step komik", "+", OnNextBetUITK));
        uiBetCount = PlateStat(uiPlateSlots[1], T._("Bets"));
        uiWinCount = PlateStat(uiPlateSlots[2], T._("Winnings"));

        ExactTip(uiBetVal, T._("Bet"), btm);
        ExactTip(uiPlateSlots[1], T._("Bets"), bto);
        ExactTip(uiPlateSlots[2], T._("Winnings"), btp);

        uiSpinsCount = UITK.L("slot-plate-v", "0");

        // The button order must match PLATE_BUTTONS and PLATE_SOCKETS, and PlateButtonIn assumes
        // index 1 is spin and index 3 is auto.
        var actions = new Action[] { OnMinBetChipUITK, OnSpinUITK, OnMaxBetChipUITK, OnAutoSpinUITK };
        for (int i = 0; i < 4; i++)
        {
            // idx is copied per iteration so each lambda captures its own index, not the shared
            // loop variable.
            int idx = i;
            var b = UITK.Btn("slot-plate-btn", "", actions[i]);
            b.style.position = Position.Absolute; b.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
            // Registered on the trickle-down phase so the pressed art swaps in when the pointer
            // goes down. Releasing or leaving the button restores it.
            b.RegisterCallback<PointerDownEvent>(_ => { plateBtnDown[idx] = true; RefreshPlateButtonUITK(idx); }, TrickleDown.TrickleDown);
            b.RegisterCallback<PointerUpEvent>(_ => PlateButtonOut(idx));
            b.RegisterCallback<PointerLeaveEvent>(_ => PlateButtonOut(idx));
            uiPlateBtns[i] = b; bar.Add(b);
        }
        uiSpinBtn = uiPlateBtns[1]; uiSpinLabel = uiSpinBtn; uiAutoBtn = uiPlateBtns[3];
        spinHeld = false;
        // The held state of spin is polled every 100 ms, not driven by events.
        uiSpinBtn.schedule.Execute(RefreshSpinHeldUITK).Every(100);

        // The happy-hour button goes into the sheet header when one exists, otherwise onto the
        // plate itself.
        var hinch = uiSheet != null ? uiSheet.Q(null, "fs-header") : null;
        var happy = BuildHappyHourBtnUITK("slot-hh--plate");
        happy.RemoveFromClassList("block");
        (hinch ?? bar).Add(happy);

        if (uiBal != null)
        {
            uiBal.style.position = Position.Absolute;
            uiBal.AddToClassList("slot-bal--plate");
            bar.Add(uiBal);
        }
        if (uiBonusRow != null) { uiBonusRow.AddToClassList("bonusrow--plate"); uiBonusRow.style.backgroundImage = StyleKeyword.None; }
        // Clearing plateSkin defeats the unchanged-skin early return, so the skin is always
        // applied to the new image.
        plateSkin = null;
        ApplyPlateSkinUITK(uitkBonusMode);
    }

    // A stat cell: the key label above its number.
    private Label PlateStat(VisualElement slot, string key)
    {
        slot.Add(UITK.L("slot-plate-k", key));
        var v = UITK.L("slot-plate-v komik", "0");
        slot.Add(v);
        return v;
    }

    private static Texture2D PlateTex(string name) =>
        Resources.Load<Texture2D>("UITK/TempleBar/" + name);

    /// <summary>
    /// Switches between the fury and classic art. It does nothing when the skin is unchanged or the
    /// plate has not been built.
    /// </summary>
    private void ApplyPlateSkinUITK(bool bonus)
    {
        string skin = bonus ? "fury" : "classic";
        if (skin == plateSkin || uiPlateImg == null) return;
        plateSkin = skin;
        uiPlateImg.image = PlateTex(skin + "-plate");
        if (uiBonusRow != null)
        {
            uiBonusRow.EnableInClassList("bonusrow--fury", bonus);
            // The old glow is removed before a new one is added so glows do not stack on each skin
            // change.
            uiBonusGlow?.RemoveFromHierarchy();
            uiBonusGlow = UITK.AddGlow(uiBonusRow, bonus ? new Color32(0xef, 0xa2, 0x00, 0xff) : new Color32(0x8c, 0xfd, 0xf7, 0xff), PLATE_VALUE_MIN, PLATE_VALUE_MIN, 0.45f);
        }
        for (int i = 0; i < 4; i++) RefreshPlateButtonUITK(i);
    }

    /// <summary>
    /// Shows a button as pressed while a pointer holds it; otherwise spin follows spinHeld, auto
    /// follows uitkAuto, and min and max bet follow uitkSpinning.
    /// </summary>
    private bool PlateButtonIn(int i)
    { if (plateBtnDown[i]) return true; return i == 1 ? spinHeld : i == 3 ? uitkAuto : uitkSpinning; }

    private void PlateButtonOut(int i) { plateBtnDown[i] = false; RefreshPlateButtonUITK(i); }

    // Swaps the per-skin button art in and re-fits it to its socket.
    private void RefreshPlateButtonUITK(int i)
    {
        var btn = uiPlateBtns[i];
        if (btn == null || plateSkin == null) return;
        // The pressed state loads the "-off" variant, for example classic-<name>-off. If the
        // texture is missing, the current art is kept.
        var tex = PlateTex(plateSkin + "-" + PLATE_BUTTONS[i] + (PlateButtonIn(i) ? "-off" : ""));
        if (tex == null) return;
        btn.style.backgroundImage = new StyleBackground(tex);
        PlaceOnPlate(btn, tex, i);
    }

    private void RefreshPlateButtonsUITK() { for (int i = 0; i < 4; i++) RefreshPlateButtonUITK(i); }

    // Socket-centered, native art scaled by plateK.
    private void PlaceOnPlate(VisualElement b, Texture2D tex, int i)
    {
        // Does nothing until a layout has set plateK. Example: socket (400, 100), 200×80 art and
        // plateK 0.5 give a 100×40 button at left 150 and top 30.
        if (plateK <= 0) return;
        var s = PLATE_SOCKETS[i];
        b.style.width = tex.width * plateK;
        b.style.height = tex.height * plateK;
        b.style.left = s.x * plateK - tex.width * plateK * 0.5f;
        b.style.top = s.y * plateK - tex.height * plateK * 0.5f;
    }

    private void LayoutPlateBarUITK(float sheetW, float sheetH, float stageW)
    {
        if (uiLandBar == null) return;
        // The width is the stage share, raised to at least PLATE_MIN_W and capped at sheetW −
        // REEL_GLOW_SLICE. It is then capped again so the plate's height stays at or under 24% of
        // the sheet height.
        float plateW = Mathf.Min(Mathf.Max(stageW * PLATE_STAGE_SHARE, PLATE_MIN_W), sheetW - REEL_GLOW_SLICE);
        plateW = Mathf.Min(plateW, sheetH * 0.24f * PLATE_W / PLATE_H);
        if (plateW <= 1f) return;
        // plateK converts native plate pixels to layout units, and every slot, button and balance
        // position below is scaled by it.
        plateK = plateW / PLATE_W;
        float plateH = PLATE_H * plateK;
        uiLandBar.style.width = plateW;
        uiLandBar.style.height = plateH;
        uiLandBar.style.left = (sheetW - plateW) * 0.5f;
        uiLandBar.style.top = sheetH - plateH;
        for (int i = 0; i < 3; i++)
        {
            // PLATE_SLOTS entries are read as (xMin, yMin, xMax, yMax) in native pixels.
            var r = PLATE_SLOTS[i];
            var cell = uiPlateSlots[i];
            cell.style.left = r.x * plateK; cell.style.top = r.y * plateK;
            cell.style.width = (r.z - r.x) * plateK; cell.style.height = (r.w - r.y) * plateK;
            float pH = (r.w - r.y) * plateK;
            foreach (var ch in cell.Children())
            {
                // Font sizes follow the slot height with minimums, and the stepper buttons are
                // made square by setting their width to that height.
                if (ch.ClassListContains("slot-plate-k")) ch.style.fontSize = Mathf.Max(Mathf.Round(pH * SCREEN_FIRE_COVER), 10f);
                else if (ch.ClassListContains("slot-plate-step")) { ch.style.fontSize = Mathf.Max(Mathf.Round(pH * SMOKE_OPACITY_FURY), PLATE_VALUE_MIN); ch.style.width = pH; }
                else ch.style.fontSize = Mathf.Max(Mathf.Round(pH * 0.62f), PLATE_VALUE_MIN);
            }
        }
        // Buttons are re-placed because plateK may have changed.
        RefreshPlateButtonsUITK();
        // The balance is fitted only once it has a resolved size; on an earlier pass its width and
        // height can still be 0.
        if (uiBal != null && uiBal.parent == uiLandBar)
        {
            float bw = uiBal.resolvedStyle.width, bh = uiBal.resolvedStyle.height;
            if (bw > 1f && bh > 1f)
            {
                float bs = Mathf.Clamp(plateK / PLATE_BAL_REF_K, SMOKE_OPACITY, 1f);
                // Scaling from the bottom centre keeps the balance anchored at PLATE_BAL_BOTTOM.
                // The bottom style is cleared so top alone decides its position.
                uiBal.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50f), Length.Percent(100f)));
                uiBal.style.scale = new Scale(new Vector2(bs, bs));
                uiBal.style.left = PLATE_BAL_CX * plateK - bw * 0.5f;
                uiBal.style.top = PLATE_BAL_BOTTOM * plateK - bh;
                uiBal.style.bottom = StyleKeyword.Null;
            }
        }
    }

    // Two screen-space fog decks over the whole sheet: storm below, fire above.
    private UnityEngine.UIElements.VisualElement BuildScreenFxUITK()
    {
        // Both materials are loaded and cloned only once. If an asset is missing, its field stays
        // null and that null is passed to NewFxLayer.
        if (screenStormMat == null)
        {
            var sm = Resources.Load<Material>("VFX/TempleStorm");
            var fm = Resources.Load<Material>("VFX/TempleBlaze");
            if (sm != null) screenStormMat = new Material(sm); // shared asset: own the instance
            if (fm != null) screenFuryMat = new Material(fm);
        }
        uiScreenFx = UITK.E("slot-screen-fx");
        uiScreenFx.pickingMode = PickingMode.Ignore;
        uiScreenFx.style.position = Position.Absolute;
        stormLayer = NewFxLayer(screenStormMat);
        fireLayer = NewFxLayer(screenFuryMat);
        uiScreenFx.Add(stormLayer.El); // declaration order is paint order: fire rides the storm
        uiScreenFx.Add(fireLayer.El);
        // Any earlier scheduler is paused so a rebuild does not leave two renders running.
        // Every(0) runs the render on each scheduler update.
        screenFxTick?.Pause();
        screenFxTick = uiScreenFx.schedule.Execute(RenderScreenFxUITK).Every(0L);
        // The fx resources are released when the element leaves its panel.
        uiScreenFx.RegisterCallback<DetachFromPanelEvent>(_ => ReleaseScreenFxUITK());
        // Both the current and target cover are set, so a rebuild starts at the final fire
        // coverage with no fade.
        fireCover = fireCoverTarget = uitkBonusMode ? SCREEN_FIRE_COVER : 0f;
        ApplyFireCover();
        return uiScreenFx;
    }
}
