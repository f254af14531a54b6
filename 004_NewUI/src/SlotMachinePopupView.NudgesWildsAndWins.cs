/*
 * Drives the slot machine popup's post-spin effects and its persistent state with UI Toolkit
 * animations and scheduled callbacks. Each effect takes an onDone callback and calls it when
 * finished, so steps can be chained: nudges play reel by reel, wilds flip in a staggered run, and
 * a detected win either shows a small win or climbs through tiered big-win screens. Shared fields
 * such as the unclip hold counter and the combo zoom values carry state between callbacks, so a
 * zoom or hold that one step starts is ended later by a timer or a tick. Bet, bonus and counter
 * changes go through the presenter P, which is built on first use and pushes bet changes back into
 * RefreshBetUITK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NewUI;
using UR.Game.Screens.SlotMachine;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// Win effects and state transitions: nudges, wilds, winning lines, small and big win screens,
/// special symbols, bonus mode, multiplier changes, combo zoom, bet controls and counters.
/// </summary>
public partial class SlotMachinePopupView : MonoBehaviour, ISlotMachinePopupViewCompositionHost
{
    /// <summary>
    /// Builds a (reel, amount) job for each of reels 2, 3 and 4 whose NudgeMultiplier is at least
    /// 1. The local go function then runs the jobs strictly one after another, and onDone runs only
    /// after the last job, or at once when there are none.
    /// </summary>
    private void AnimateNudgesUITK(SlotSpin spin, Action onDone)
    {
        var jobs = new List<KeyValuePair<int, int>>();
        foreach (var r in new[] { 2, 3, 4 })
        {
            // A reel that is missing from the spin or has a null list gets no job; it is not
            // treated as amount zero.
            if (!spin.SlotsByReel.TryGetValue(r, out var reelSlots) || reelSlots == null) continue;
            var m = NudgeMultiplier(reelSlots);
            if (m >= 1) jobs.Add(new KeyValuePair<int, int>(r, m));
        }
        if (jobs.Count == 0)
        {
            onDone?.Invoke();
            return;
        }
        // go captures ji and takes the next job on each call, and it calls itself again from a
        // timer, not recursively on the stack.
        var ji = 0;

        void go()
        {
            if (ji >= jobs.Count)
            {
                onDone?.Invoke();
                return;
            }
            var job = jobs[ji++];
            var r = job.Key;
            var cells = VisibleCellsUITK(r).ToList();
            // Each visible cell starts 125 px times (amount minus its row) below rest and slides
            // to 0. With amount 2, the top cell starts 250 px down over twice the landing time and
            // the second starts 125 px down.
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var n = job.Value - i;
                cell.experimental.animation
                    .Start(125f * n, 0f, (int)(LANDING_S * 1000) * n, (e, v) => e.style.translate = new Translate(0f, v));
            }
            // After the landing time, the ribbon's last child slides from -125·amount to
            // 125·(amount−1) over t ms, and only when that slide completes is the ribbon rebuilt.
            UITK.Once(uiSheet, () =>
            {
                var t = (int)((125 * job.Value - 5) * NUDGE_DECEL_PX_PER_S * 1000);
                var content = uiRibbons[r].Children().ToList();
                content[content.Count - 1].experimental.animation
                    .Start(-125f * job.Value, 125f * (job.Value - 1), t, (e, v) => e.style.translate = new Translate(0f, v))
                    .OnCompleted(() =>
                    {
                        var rib = uiRibbons[r];
                        foreach (var ch in rib.Children().ToList()) ch.RemoveFromHierarchy();
                        SetReelCells(r, 1, job.Value + 1); // one above + each shifted visible one
                        content = rib.Children().ToList();
                        // With amount 2 this hides children 0 and 1, which are the filler added
                        // above and the first reel row.
                        for (var i = 0; i < Mathf.Min(job.Value, rib.childCount); i++)
                            content[i].style.visibility = Visibility.Hidden; // the extra one above
                        // The cells are queried again because the earlier list points at elements
                        // that were just removed. The new cells start 125·n px up and settle at 0
                        // over the same t ms.
                        cells = VisibleCellsUITK(r).ToList();
                        for (var i = 0; i < cells.Count; i++)
                        {
                            var n = job.Value - i;
                            cells[i].experimental.animation
                                .Start(-125f * n, 0f, t, (e, v) => e.style.translate = new Translate(0f, v));
                        }
                        // The next reel's job starts t ms later, once the second slide has had
                        // time to finish.
                        UITK.Once(uiSheet, go, t);
                    });
            }, (int)(LANDING_S * 1000));
        }

        go();
    }

    /// <summary>Refills a cleared ribbon after a nudge: <paramref name="above"/> filler cells over the reel's
    /// rows, the first <paramref name="shifted"/> rows showing the reel's nudge design slices.</summary>
    private void SetReelCells(int r, int above, int shifted)
    {
        var ribbon = uiRibbons[r];
        int rows = IsSideReel(r) ? 3 : 4;
        for (int i = 0; i < above; i++) ribbon.Add(NewPlainCellUITK(FillerItem(false)));
        for (int i = 0; i < rows; i++)
        {
            var cell = NewPlainCellUITK(FillerItem(false));
            var slice = i < shifted ? NudgeSliceSprite(uiReelNudgeDesign[r], NudgeSlice(i, rows)) : null;
            if (slice != null) { cell.AddToClassList("scell-nudge"); cell.style.backgroundImage = new StyleBackground(slice); }
            ribbon.Add(cell);
        }
    }

    /// <summary>
    /// Collects the visible cells on reels 1 to 5 whose userData is a wild-type SlotInMachine other
    /// than ID 13. Each one is flipped: it scales to 0, its background swaps to uiIcons[0] when
    /// that exists, and it scales back to 1.
    /// </summary>
    private void AnimateWildsUITK(SlotSpin spin, Action onDone)
    {
        var wilds = new List<VisualElement>();
        for (var r = 1; r <= 5; r++)
        {
            foreach (var v in VisibleCellsUITK(r))
            {
                if (v.userData is SlotInMachine s && s.ID != 13 && s.Type == "wild")
                    wilds.Add(v);
            }
        }
        if (wilds.Count == 0)
        {
            onDone?.Invoke();
            return;
        }
        for (var k = 0; k < wilds.Count; k++)
        {
            // Up to 13 wilds take notes 1, 2, 3 and so on. Above that, notes are spread so the
            // first wild gets note 1 and the last gets 1 + round(PLATE_VALUE_MIN). Here count−1 is
            // at least 13, so the division is never by zero.
            var note = wilds.Count <= 13
                ? k + 1
                : 1 + Mathf.RoundToInt(k * PLATE_VALUE_MIN / (wilds.Count - 1));
            var v = wilds[k];
            var last = k == wilds.Count - 1;
            // Flips are staggered by 200 ms, so three wilds start at 0, 200 and 400 ms.
            UITK.Once(v, () =>
            {
                SlotSvc.Sound.PlaySFX("pillz_note_" + note, 1f);
                v.experimental.animation.Scale(0f, EPIC_WIN_MULTIPLIER).OnCompleted(() =>
                {
                    if (uiIcons != null && uiIcons.Length > 0 && uiIcons[0] != null)
                        v.style.backgroundImage = new StyleBackground(uiIcons[0]);
                    v.experimental.animation.Scale(1f, EPIC_WIN_MULTIPLIER).OnCompleted(() =>
                    {
                        // Only the last wild's flip calls onDone; all flips share one duration, so
                        // it also ends last.
                        if (last) onDone?.Invoke();
                    });
                });
            }, k * 200);
        }
    }

    /// <summary>
    /// Creates a WinningSymbol for each non-star symbol on reel 1, so a repeated ID there gives
    /// separate entries that are each counted. Reel 2 flags any match, and a wild on a reel matches
    /// every entry. Reels 3 to 5 copy the previous reel's flag, so an entry reaches reel 4 only if
    /// reels 2 and 3 also matched.
    /// </summary>
    private void ShowWinningSymbolsUITK(SlotSpin spin, Action onDone)
    {
        var winning = new List<WinningSymbol>();
        foreach (var s in Reel(spin, 1))
            if (!s.Type.Equals("star")) winning.Add(new WinningSymbol { ID = s.ID, InFirstReel = true });
        foreach (var s in Reel(spin, 2))
            foreach (var p in winning)
                if (s.Type.Equals("wild") || s.ID == p.ID) p.InSecondReel = true;
        foreach (var s in Reel(spin, 3))
            foreach (var p in winning)
                if (s.Type.Equals("wild") || s.ID == p.ID) p.InThirdReel = p.InSecondReel;
        foreach (var s in Reel(spin, 4))
            foreach (var p in winning)
                if (s.Type.Equals("wild") || s.ID == p.ID) p.InFourthReel = p.InThirdReel;
        foreach (var s in Reel(spin, 5))
            foreach (var p in winning)
                if (s.Type.Equals("wild") || s.ID == p.ID) p.InFifthReel = p.InFourthReel;
        var won = false;
        var deepestReel = 0;
        var connectedSymbols = 0;
        var connected = new List<WinningSymbol>();
        // A connected entry counts as at least depth 3; deepestReel becomes the furthest reel
        // reached by any connected entry.
        foreach (var p in winning)
            if (p.HasConnected())
            {
                won = true;
                connected.Add(p);
                connectedSymbols++;
                deepestReel = Mathf.Max(deepestReel, p.InFifthReel ? 5 : p.InFourthReel ? 4 : 3);
            }
        if (!won)
        {
            onDone?.Invoke();
            return;
        }

        // big wins hold behind the combo zoom; small wins run straight away
        Action<Action> placeHold = spin.Clintz >= uitkSpinBet * 10L
            ? hold => ComboZoomInHoldOutUITK(deepestReel, connectedSymbols, hold)
            : (Action<Action>)(hold => hold());
        placeHold(() =>
        {
            // Lets win cells draw past the reel masks for SMALL_WIN_MS on big wins too.
            HoldUnclippedUITK(SMALL_WIN_MS);
            foreach (var wsym in connected)
            {
                if (wsym.InFirstReel) WinReelCellsUITK(1, wsym.ID);
                if (wsym.InSecondReel) WinReelCellsUITK(2, wsym.ID);
                if (wsym.InThirdReel) WinReelCellsUITK(3, wsym.ID);
                if (wsym.InFourthReel) WinReelCellsUITK(4, wsym.ID);
                if (wsym.InFifthReel) WinReelCellsUITK(5, wsym.ID);
            }
            CommitWinRevealUITK();
            SlotSvc.Sound.PlaySFX("slotmachine_winningline_*", 1f);
            // A win of 10× the bet or more opens the tier-0 big-win screen counting from 0, and
            // that screen calls onDone after its last tier. From 3× up, the small win uses the
            // larger scale and stronger FX. Small wins call onDone after 1000 ms.
            if (spin.Clintz >= uitkSpinBet * 10L)
                ShowBigWinUITK(0, uitkSpinBet, 0, spin.Clintz, onDone);
            else
            {
                var hyper = spin.Clintz >= uitkSpinBet * 3L;
                ShowSmallWinUITK(spin.Clintz, hyper);
                GenericFXsUI.Instance.ShowClintzWon(hyper ? SMOKE_OPACITY_FURY : 0.45f);
                UITK.Once(uiSheet, () => onDone?.Invoke(), 1000);
            }
        });
    }

    /// <summary>
    /// Missing or null reels come back as a new empty list that is not stored in the spin, so
    /// callers can loop without checks.
    /// </summary>
    private static List<SlotInMachine> Reel(SlotSpin spin, int r)
    {
        return spin.SlotsByReel.TryGetValue(r, out var l) && l != null ? l : new List<SlotInMachine>();
    }

    /// <summary>
    /// Switches overflow on the machine and on each ribbon's parent. While unclipped, children
    /// outside the 3 or 4 real rows are hidden. first is 1 when the ribbon holds more children than
    /// rows: a main reel with 6 children shows children 1 to 4 and hides 0 and 5. Restoring
    /// clipping makes every child visible again.
    /// </summary>
    private void SetWinPulseUnclipped(bool unclipped)
    {
        if (uiMachine != null) uiMachine.style.overflow = unclipped ? Overflow.Visible : Overflow.Hidden;
        for (var r = 1; r <= 5; r++)
        {
            var ri = uiRibbons[r];
            if (ri == null) continue;
            if (ri.parent != null) ri.parent.style.overflow = unclipped ? Overflow.Visible : Overflow.Hidden;
            var sideReel = IsSideReel(r);
            var vis = sideReel ? 3 : 4;
            var first = ri.childCount > vis ? 1 : 0;
            for (var i = 0; i < ri.childCount; i++)
                ri[i].style.visibility = unclipped && (i < first || i >= first + vis)
                    ? Visibility.Hidden
                    : Visibility.Visible;
        }
    }

    // The win screen overlays the landscape stage when it has a size, otherwise the root.
    private VisualElement WinOverlay(out float stageH)
    {
        // The stage counts only when both resolved sizes exceed 1 px. In the root fallback stageH
        // stays 0, which tells callers to keep their default sizes.
        var overlay = UITK.E("slot-bigwin");
        stageH = 0f;
        var w = uiLandStage != null ? uiLandStage.resolvedStyle.width : 0f;
        var h = uiLandStage != null ? uiLandStage.resolvedStyle.height : 0f;
        var stageDevice = w > 1f && h > 1f;
        if (stageDevice)
        {
            stageH = h;
            overlay.AddToClassList("slot-bigwin--land");
            overlay.style.left = LAND_HOLE_L * w;
            overlay.style.width = 0.442f * w;
            overlay.style.top = LAND_HOLE_T * h;
            overlay.style.height = 0.5486f * h;
            uiLandStage.Add(overlay);
            return overlay;
        }
        uiRoot.Add(overlay);
        return overlay;
    }

    // gold amount text with the clintz currency icon
    private VisualElement WinAmountRow(string text, float stageH, out VisualElement glow)
    {
        // The glow text and the icon scale to 5% of the stage height, so a 720 px stage gives 36.
        // Without a stage the icon is 28 and the glow keeps 18. The glow is returned so callers
        // can update its text.
        var row = UITK.E("cur-suf");
        var amt = UITK.L("slot-bigwin-amt komik", text);
        glow = UITK.TextGlow(amt, UITK.GlowGold, 18f);
        var rowSize = 28f;
        if (stageH > 0f)
        {
            UITK.GlowFontSize(glow, stageH * 0.05f);
            rowSize = stageH * 0.05f;
        }
        row.Add(glow);
        row.Add(UITK.CurrencyIcon(UITK.Currency.Clintz, rowSize));
        return row;
    }

    /// <summary>
    /// The overlay's animation runs t from 0 to 1 over SMALL_WIN_MS, and the overlay is removed
    /// when it completes.
    /// </summary>
    private void ShowSmallWinUITK(long clintz, bool good)
    {
        var overlay = WinOverlay(out var stageH);
        overlay.pickingMode = PickingMode.Ignore; // passive: never steals taps from the reel
        var amount = WinAmountRow("+" + BradaRio.GetCleanNumber(clintz), stageH, out _);
        overlay.Add(amount);
        var size = good ? GOOD_WIN_SCALE : 1f;
        var fadeFrom = good ? SMOKE_OPACITY : 0.5f;
        overlay.experimental.animation.Start(0f, 1f, SMALL_WIN_MS, (e, t) =>
        {
            // k reaches 1 at 14% of the run. From then on the lerp factor is exactly 1, so the
            // scale holds at size: GOOD_WIN_SCALE for good wins, otherwise 1.
            var k = Mathf.Clamp01(t / 0.14f);
            var scale = size * Mathf.LerpUnclamped(0.5f, 1f, 1f + 2.7f * (k - 1) * (k - 1) * (k - 1) + SMOKE_SPEED_FURY * (k - 1) * (k - 1));
            e.style.scale = new Scale(new Vector2(scale, scale));
            // The rise starts after 10% of the run. Opacity stays 1 until t reaches fadeFrom, then
            // falls linearly to 0 at t = 1. With fadeFrom 0.5, t = 0.75 gives opacity 0.5.
            e.style.translate = new Translate(0, -50f * Mathf.Max(0f, t - 0.1f) / SCREEN_FIRE_RISE_S);
            e.style.opacity = t < fadeFrom ? 1f : 1f - (t - fadeFrom) / (1f - fadeFrom);
        }).OnCompleted(() => overlay.RemoveFromHierarchy());
    }

    /// <summary>
    /// Tiered win screen: the tier label, then the amount counts up; reaching the next
    /// tier's floor escalates to the next tier and continues the count.
    /// </summary>
    private void ShowBigWinUITK(int tier, long bet, long baseAmount, long amount, Action cb)
    {
        // tier is clamped to 0–4. The comparison is strict, so an amount exactly on the next floor
        // stays in this tier. With bet 100 and an amount above 100 × WIN_TIER_FLOOR[1], tier 0
        // counts from 0 up to that floor, and tier 1 then counts on from it.
        var labels = new[] { T._("BIG WIN"), T._("MEGA WIN"), T._("SUPER MEGA WIN"), T._("EPIC WIN"), T._("LEGENDARY WIN") };
        var lastTier = labels.Length - 1;
        tier = Mathf.Clamp(tier, 0, lastTier);
        var target = amount;
        var escalate = false;
        if (tier < lastTier && target > bet * WIN_TIER_FLOOR[tier + 1])
        {
            target = bet * WIN_TIER_FLOOR[tier + 1];
            escalate = true;
        }
        foreach (var sfx in WIN_TIER_SFX[tier]) SlotSvc.Sound.PlaySFX(sfx, 1f);
        if (GenericFXsUI.Instance != null) GenericFXsUI.Instance.ShowClintzWon(1f + 0.5f * tier);
        var overlay = WinOverlay(out var stageH);
        var label = UITK.L("slot-bigwin-label slot-bigwin-label--gold komik", labels[tier]);
        if (stageH > 0f) label.style.fontSize = stageH * 0.075f;
        var pillar = UITK.GradientText(label, GoldCrown, GoldMid, GoldFoot, 18, 0.06f);
        overlay.Add(pillar);
        StageBigWinUITK(overlay, pillar, tier);
        var row = WinAmountRow(BradaRio.GetCleanNumber(baseAmount), stageH, out var amtGlow);
        overlay.Add(row);
        // When escalating, this overlay is removed before the next tier builds its own, so one
        // screen shows at a time. cb is passed down, so it runs once, after the final tier's 1200
        // ms hold.
        AcuteTweens.TweenLong(baseAmount, target, 2.25f, v => UITK.GlowText(amtGlow, BradaRio.GetCleanNumber(v)), () =>
        {
            if (escalate)
            {
                overlay.RemoveFromHierarchy();
                ShowBigWinUITK(tier + 1, bet, target, amount, cb);
                return;
            }
            UITK.Once(overlay, () =>
            {
                overlay.RemoveFromHierarchy();
                cb?.Invoke();
            }, 1200);
        });
    }

    /// <summary>
    /// The presenter decides what landing this reel meant. A granted spin refreshes the counter and
    /// floats "+1 Spin" up from it. The sound is skipped when there is a star because
    /// SpecialFXCellUITK has just played the same effect for it.
    /// </summary>
    private void PingSpecialsUITK(SlotSpin spin, int reelNumber)
    {
        var ping = P.OnReelLanded(spin, reelNumber);
        if (ping.Star) SpecialFXCellUITK(reelNumber, "star");
        if (ping.Scatter) SpecialFXCellUITK(reelNumber, "scatter");
        if (ping.GrantedSpin)
        {
            if (!ping.Star) SlotSvc.Sound.PlaySFX("rift_perk_hp_up", 1f);
            UpdateBonusLeftUITK();
            if (uiBonusLeft != null)
                GenericFXsUI.Instance.SpawnFadingTextFromElement(
                    "+1 " + T._("Spin"), true, GenericFXsUI.TEXT_COLOR.INCREASE,
                    uiBonusLeft, 1f, SCREEN_FIRE_RISE_S);
        }
    }

    // pops every visible cell of the given special type, with one sound per reel
    private void SpecialFXCellUITK(int reel, string type)
    {
        // battered limits each call to one sound however many cells match. Each match scales to
        // WIN_SCALE over 250 ms with OutBack, returns to 1 over 300 ms, and gets a burst.
        var battered = false;
        foreach (var cell in VisibleCellsUITK(reel))
        {
            if (cell.userData is SlotInMachine m && m.Type.Equals(type))
            {
                if (!battered) SlotSvc.Sound.PlaySFX("rift_perk_hp_up", 1f);
                battered = true;
                VisualElement c = cell;
                c.experimental.animation.Scale(WIN_SCALE, 250).Ease(Easing.OutBack).OnCompleted(() =>
                    c.experimental.animation.Scale(1f, 300));
                SpecialBurstUITK(c);
            }
        }
    }

    // refcounted: the reels stay unclipped until the last hold ends
    private void HoldUnclippedUITK(int ms)
    {
        // The first hold unclips and each timer releases one hold. The counter is floored at 0. A
        // hold of 1000 at 0 ms and another of 1000 at 500 ms restore clipping at 1500 ms.
        if (uitkUnclipHolds++ == 0) SetWinPulseUnclipped(true);
        UITK.Once(uiSheet, () =>
        {
            if (--uitkUnclipHolds <= 0) { uitkUnclipHolds = 0; SetWinPulseUnclipped(false); }
        }, ms);
    }

    // ------------------------------------------------------------------
    // Basic state
    // ------------------------------------------------------------------

    private void ShowClassicBgUITK()
    {
        // A true result from ExitBonus means the bonus is being left. The end loop then plays
        // once, and 7000 ms later the regular loop resumes, unless the sheet has left its panel or
        // bonus mode has started again.
        var leftBonus = P.ExitBonus();
        ApplySlotSkinUITK(false);
        if (uiBonusRow != null) uiBonusRow.style.display = DisplayStyle.None;
        if (uiBonusMult != null) uiBonusMult.style.display = DisplayStyle.None;
        if (uiBal != null) uiBal.style.display = DisplayStyle.None;
        if (leftBonus)
        {
            SlotSvc.Sound.PlayMusic("music_slotmachine_bonus_endloop", false, false, false, 1f);
            UITK.Once(uiSheet, () =>
            {
                if (uiSheet != null && uiSheet.panel != null && !uitkBonusMode)
                    SlotSvc.Sound.PlayMusic("music_slotmachine_loop_1", true, true, false, 1f);
            }, 7000);
        }
        else
        {
            SlotSvc.Sound.PlayMusic("music_slotmachine_loop_1", true, true, false, 1f);
        }
    }

    /// <summary>
    /// Landscape frames take priority; the bonus one is used only if bgBonusLand exists, otherwise
    /// the classic one. The gradient backdrop is set only in that path. bgBonus and bgClassic are
    /// used only when the chosen landscape frame is null.
    /// </summary>
    private void ApplySlotSkinUITK(bool bonus)
    {
        SetScreenFxModeUITK(bonus);
        SetSmokePaletteUITK(bonus);
        ApplyPlateSkinUITK(bonus);
        var memes = bonus && bgBonusLand != null;
        var frame = memes ? bgBonusLand : bgClassicLand;
        if (frame != null)
        {
            if (uiFrameImg != null) uiFrameImg.image = frame.texture;
            if (uiBgImg != null)
                uiBgImg.style.backgroundImage =
                    new StyleBackground(UITK.GradientV(memes ? "#411a19,#722c23" : "#172631,#2c525e"));
            return;
        }
        var art = bonus ? bgBonus : bgClassic;
        if (art == null) art = bgClassic;
        if (uiFrameImg != null && art != null) uiFrameImg.image = art.texture;
    }

    /// <summary>
    /// The multiplier label is shown and reset to x1 every time bonus mode is entered.
    /// </summary>
    private void ShowBonusBgUITK()
    {
        P.EnterBonus();
        ApplySlotSkinUITK(true);
        if (uiBonusRow != null)
        {
            uiBonusRow.style.display = DisplayStyle.Flex;
            uiBonusRow.AddToClassList("bonusrow--fury");
            uiBonusRow.style.backgroundImage = StyleKeyword.None;
        }
        if (uiBal != null) uiBal.style.display = DisplayStyle.Flex;
        if (uiBonusMult != null)
        {
            uiBonusMult.style.display = DisplayStyle.Flex;
            uiBonusMult.text = "x1";
        }
        UpdateBonusLeftUITK();
        SlotSvc.Sound.PlayMusic("music_slotmachine_bonus_loop_1", true, true, false, 1f);
    }

    private void SetBonusLeftUITK(List<SlotSpin> spins)
    {
        P.SetBonusLeft(spins);
        UpdateBonusLeftUITK();
    }

    /// <summary>
    /// Negative counts show as 0. Skipping unchanged text keeps repeated refreshes from replaying
    /// the pop.
    /// </summary>
    private void UpdateBonusLeftUITK()
    {
        if (uiBonusLeft == null) return;
        var leftText = Mathf.Max(0, bonusSpinsLeft).ToString();
        if (leftText == uiBonusLeft.text) return; // no step, no pop
        uiBonusLeft.text = leftText;
        uiBonusLeft.experimental.animation.Scale(1.5f, 90).OnCompleted(() =>
            uiBonusLeft.experimental.animation.Scale(1f, 120));
    }

    /// <summary>
    /// The label changes only when the presenter accepts the value, and it shows bonusMultiplier as
    /// read after that call rather than the requested value.
    /// </summary>
    private void SetBonusMultiplierUITK(int value)
    {
        if (uiBonusMult == null || !P.SetBonusMultiplier(value)) return;
        uiBonusMult.text = "x" + bonusMultiplier;
        uiBonusMult.experimental.animation.Scale(1.4f, 90).OnCompleted(() =>
            uiBonusMult.experimental.animation.Scale(1.0f, 90));
    }

    /// <summary>
    /// Does nothing outside bonus mode.
    /// </summary>
    private void IncrementBonusMultiplierUITK()
    {
        if (uiBonusMult == null || !uitkBonusMode) return;
        SetBonusMultiplierUITK(bonusMultiplier + 1);
    }

    // ------------------------------------------------------------------
    // Combo zoom
    // ------------------------------------------------------------------

    private VisualElement ComboZoomStage => uiLandStage;

    /// <summary>
    /// The zoom target goes from COMBO_ZOOM_AT_MIN at reel 3 to COMBO_ZOOM_AT_TOP at reel 5, so
    /// reel 4 lands halfway. Each connected symbol past the first adds COMBO_ZOOM_PER_EXTRA_SYMBOL,
    /// and the total is capped at COMBO_ZOOM_MAX. The zoom starts from comboZoomCur, so a restart
    /// mid-zoom continues from the current scale.
    /// </summary>
    private void ComboZoomInHoldOutUITK(int deepestReel, int connectedSymbols, Action onHold)
    {
        var stage = ComboZoomStage;
        if (stage == null || deepestReel < 3) { onHold?.Invoke(); return; }
        var k = Mathf.InverseLerp(3f, 5f, deepestReel);
        comboZoomHold = Mathf.Min(
            Mathf.Lerp(COMBO_ZOOM_AT_MIN, COMBO_ZOOM_AT_TOP, k) + Mathf.Max(0, connectedSymbols - 1) * COMBO_ZOOM_PER_EXTRA_SYMBOL,
            COMBO_ZOOM_MAX);
        comboZoomFrom = comboZoomCur;
        comboZoomOnHold = onHold;
        comboZoomT0 = Time.realtimeSinceStartup;
        ComboZoomRunUITK(stage);
    }

    /// <summary>
    /// Drops any pending onHold without calling it and snaps the stage back to scale 1.
    /// </summary>
    private void ComboZoomCancelUITK()
    {
        comboZoomItem?.Pause();
        comboZoomItem = null;
        comboZoomOnHold = null;
        comboZoomCur = comboZoomHold = comboZoomFrom = 1f;
        var stage = ComboZoomStage;
        if (stage != null) stage.style.scale = new Scale(Vector2.one);
    }

    /// <summary>
    /// One 16 ms scheduled item is created and reused. The detach handler drops it, so the next run
    /// after re-attaching creates a fresh one.
    /// </summary>
    private void ComboZoomRunUITK(VisualElement stage)
    {
        stage.style.transformOrigin = new TransformOrigin(Length.Percent(49.99f), Length.Percent(50.37f));
        if (comboZoomItem == null)
        {
            comboZoomItem = stage.schedule.Execute(ComboZoomTickUITK).Every(16);
            stage.RegisterCallback<DetachFromPanelEvent>(
                _ => { comboZoomItem?.Pause(); comboZoomItem = null; });
        }
        comboZoomItem.Resume();
    }

    /// <summary>
    /// Elapsed time uses realtimeSinceStartup, so Time.timeScale does not affect the zoom. The zoom
    /// has three phases: an ease-out rise over COMBO_ZOOM_RISE_MS, a hold until 750 ms, then a
    /// smoothstep fall to 1 over COMBO_ZOOM_FALL_MS, after which ticking pauses.
    /// </summary>
    private void ComboZoomTickUITK()
    {
        var stage = ComboZoomStage;
        // Even without a stage, the pending hold still runs so the win sequence can continue.
        if (stage == null) { comboZoomItem?.Pause(); var h0 = comboZoomOnHold; comboZoomOnHold = null; h0?.Invoke(); return; }
        var elapsedMs = (Time.realtimeSinceStartup - comboZoomT0) * 1000f;
        const float fallStart = 750f;
        float scale;
        if (elapsedMs < COMBO_ZOOM_RISE_MS) // ease-out rise
        {
            var k = elapsedMs / COMBO_ZOOM_RISE_MS;
            // Halfway through the rise, k = 0.5 gives a factor of 0.75 of the way to
            // comboZoomHold.
            scale = Mathf.Lerp(comboZoomFrom, comboZoomHold, 1f - (1f - k) * (1f - k));
        }
        else if (elapsedMs < fallStart)
            scale = comboZoomHold;
        else
        {
            var k = Mathf.Min((elapsedMs - fallStart) / COMBO_ZOOM_FALL_MS, 1f); // ease-in-out fall
            scale = Mathf.Lerp(comboZoomHold, 1f, k * k * (3f - 2f * k));
            if (k >= 1f) comboZoomItem?.Pause();
        }
        // The field is cleared before the call, so the hold runs only once, 230 ms into the zoom.
        if (elapsedMs >= 230f && comboZoomOnHold != null)
        {
            var h = comboZoomOnHold;
            comboZoomOnHold = null;
            h();
        }
        comboZoomCur = scale;
        stage.style.scale = new Scale(new Vector2(scale, scale));
    }

    // ------------------------------------------------------------------
    // Bet controls
    // ------------------------------------------------------------------

    private void OnPreviousBetUITK()
    {
        // Sounds and refreshes happen only when the presenter reports that the bet changed.
        if (P.PreviousBet()) { SlotSvc.Sound.PlaySFX("slotmachine_bet_minus", 1f); RefreshBetUITK(); }
    }

    private void OnNextBetUITK()
    {
        if (P.NextBet()) { SlotSvc.Sound.PlaySFX("slotmachine_bet_plus", 1f); RefreshBetUITK(); }
    }

    private void OnMaxBetUITK()
    {
        if (P.MaxBet()) RefreshBetUITK();
    }

    private void OnMinBetChipUITK()
    {
        if (!P.MinBet()) return;
        SlotSvc.Sound.PlaySFX("slotmachine_bet_minus", 1f);
        RefreshBetUITK();
    }

    /// <summary>
    /// Plays the plus sound even if MaxBet reports no change.
    /// </summary>
    private void OnMaxBetChipUITK()
    {
        OnMaxBetUITK();
        SlotSvc.Sound.PlaySFX("slotmachine_bet_plus", 1f);
    }

    /// <summary>
    /// The wallet is read before ClampBetToWallet, and the current bet is marked unaffordable
    /// against that value before the chips are rebuilt.
    /// </summary>
    private void RefreshBetUITK()
    {
        if (uiBetVal == null || bets == null || bets.Count == 0) return;
        var wallet = SlotSvc.Clintz;
        P.ClampBetToWallet();
        uiBetVal.text = ShortBet(bets[currentBetIndex]);
        uiBetVal.EnableInClassList("unaffordable", bets[currentBetIndex] > wallet);
        BuildBetChipsUITK();
    }

    /// <summary>
    /// Bet chips picked by the presenter, the current bet lit, bets beyond the wallet
    /// greyed, followed by a Max chip.
    /// </summary>
    private void BuildBetChipsUITK()
    {
        // idx is copied for each chip so every click handler keeps its own index. The Max chip is
        // lit when the current bet is the highest affordable one.
        if (uiBetChips == null || bets == null || bets.Count == 0) return;
        uiBetChips.Clear();
        var wallet = SlotSvc.Clintz;
        foreach (var i in P.ChipPicks())
        {
            var idx = i;
            var chip = UITK.Btn(i == currentBetIndex ? "chip act" : "chip", ShortBet(bets[i]), () =>
            {
                if (!P.PickBet(idx)) return;
                SlotSvc.Sound.PlaySFX("slotmachine_bet_plus", 1f);
                RefreshBetUITK();
            });
            if (bets[i] > wallet) chip.AddToClassList("bet-off");
            uiBetChips.Add(chip);
        }
        var m = P.MaxAffordableIndex();
        var maxChip = UITK.Btn(currentBetIndex == m ? "chip act" : "chip", T._("Max"), OnMaxBetChipUITK);
        uiBetChips.Add(maxChip);
    }

    private static string ShortBet(long v) => SlotMachinePresenter.ShortBet(v);

    private void RefreshClintzUITK()
    {
        SetShownClintz(SlotSvc.Clintz);
    }
    /// <summary>
    /// uitkShownClintz records the value last put on both labels.
    /// </summary>
    private void SetShownClintz(long v)
    {
        uitkShownClintz = v;
        if (uiClintz != null) uiClintz.text = BradaRio.GetCleanNumber(v);
        if (uiSpClintz != null) uiSpClintz.text = BradaRio.GetCleanNumber(v);
        TopBarView.Instance?.RefreshMoney();
    }

    /// <summary>
    /// Returns before the counters when uiSpinsCount is missing; uiBetCount and uiWinCount are used
    /// without their own null checks.
    /// </summary>
    private void RefreshSessionInfosUITK()
    {
        RefreshSessionPanelUITK();
        if (uiSpinsCount == null) return;
        uiSpinsCount.text = BradaRio.GetCleanNumber(sessionSpinsCount);
        uiBetCount.text = BradaRio.GetShortNumber(sessionClintzSpentCount, 100000);
        uiWinCount.text = BradaRio.GetShortNumber(sessionClintzWonCount, 100000);
    }

    /// <summary>
    /// Built on first access. Its Changed subscription is added once, and it refreshes the bet UI
    /// whenever a change carries the Bet flag.
    /// </summary>
    private SlotMachinePresenter P
    {
        get
        {
            if (presenter == null)
            {
                presenter = new SlotMachinePresenter(new SlotMachineServices());
                presenter.Changed += c =>
                {
                    if ((c & SlotMachineChange.Bet) != 0) RefreshBetUITK();
                };
            }
            return presenter;
        }
    }

    /// <summary>
    /// Built once on first access, for the platform that is current at that moment.
    /// </summary>
    private ISlotMachinePopupViewComposition Composition =>
        composition ??= CreateComposition(NewUI.UiPlatforms.Current());
}
