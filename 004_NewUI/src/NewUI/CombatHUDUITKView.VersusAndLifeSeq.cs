using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    // Feature: Versus — the fight screen's head-to-head readout of a round.
    //
    // Composition, player LEFT / opponent RIGHT, mirrored: each side has its
    // fury badge, its pillz row and its attack counter; between them sit the
    // clash (ratio seam, ring, sparks) and the verdict. All per-round animation
    // (mystery breathing, ratio jitter) is tracked in versusAnchors and stops
    // at VersusEnd.

    public partial class CombatHUDUITKView
    {
        // One dot in the pillz row. A real dot pops in with an overshoot; a
        // mystery dot is added as it is.
        static void AddPillzDot(VisualElement row, bool mystery)
        {
            var g = MakePillzDot(!mystery, mystery);
            row.Add(g);
            if (!mystery)
            {
                g.style.scale = new StyleScale(new Scale(Vector3.zero));
                // ease-out-back pop-in with release overshoot — the commitment beat.
                g.experimental.animation
                    .Start(0f, 1f, 300, (e, t) =>
                    {
                        // The scale rises linearly to 1.25 by t=0.7, then falls to 1.0 by t=1. For
                        // example, t=0.85 gives 1.125.
                        float s = t < 0.7f ? 1.25f * (t / 0.7f) : 1.25f - 0.25f * ((t - 0.7f) / 0.3f);
                        e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                    })
                    .OnCompleted(() => g.style.scale = new StyleScale(new Scale(Vector3.one)));
            }
            // Once the row crowds, dots compress — the bank has no count ceiling.
            ShrinkPillzRow(row);
        }

        static void ShrinkPillzRow(VisualElement row)
        {
            int n = row.childCount;
            // The size steps by count: up to 10 dots use 14, 11 to 14 use 11, and 15 or more use
            // 8. Every dot is resized, including older ones.
            float sz = n > 14 ? 8f : n > 10 ? 11f : 14f;
            foreach (var child in row.Children())
                SizePillzDot(child, sz);
        }

        // The player's own pillz pop into their row; their attack shows as leading.
        public void VersusSetMyPillz(int pillz, int attack)
        {
            if (versusRoot == null) return;
            for (int i = 0; i < pillz; i++) AddPillzDot(vsPzRowMine, false);
            SetCounter(vsAtkMine, attack.ToString(), true, CfxClanYou);
        }

        // The rival's pillz are hidden: its row starts as ONE breathing mystery
        // dot, next to its public base attack.
        public void VersusShowOppMystery(int baseAttack)
        {
            if (versusRoot == null || vsPzRowOpp == null) return;
            vsMysteryDot = MakePillzDot(false, true);
            vsPzRowOpp.Add(vsMysteryDot);
            float t0 = Time.realtimeSinceStartup;
            var it = vsMysteryDot.schedule.Execute(() =>
            {
                if (vsMysteryDot == null) return;
                // A sine with a 0.6s period maps into 0.9 to 1.15. Real time is used, so the
                // breathing ignores timeScale.
                float s = Mathf.Lerp(0.9f, 1.15f, 0.5f + 0.5f * Mathf.Sin((Time.realtimeSinceStartup - t0) * Mathf.PI * 2f / 0.6f));
                vsMysteryDot.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
            }).Every(0);
            // Tracked so VersusEnd pauses the breathing. The null check only stops writes once the
            // dot is released.
            versusAnchors.Add(it);
            SetCounter(vsAtkOpp, baseAttack.ToString(), false, CfxClanOpp);
        }

        // The reveal — its own animation, never a mystery substitution.
        // While the mystery is still in the row, the revealed dot lands LEFT
        // of it; otherwise it is appended.
        public void VersusRevealOppPillz(int oppAttack, bool overtake)
        {
            if (versusRoot == null || vsPzRowOpp == null) return;
            var dot = MakePillzDot(true, false);
            // The parent check matters because a dissolved mystery may still sit in the row while
            // it fades, and it is nulled before removal.
            if (vsMysteryDot != null && vsMysteryDot.parent == vsPzRowOpp)
                vsPzRowOpp.Insert(vsPzRowOpp.IndexOf(vsMysteryDot), dot);
            else vsPzRowOpp.Add(dot);
            dot.style.scale = new StyleScale(new Scale(Vector3.zero));
            dot.experimental.animation
                .Start(0f, 1f, 300, (e, t) =>
                {
                    float s = t < 0.7f ? 1.25f * (t / 0.7f) : 1.25f - 0.25f * ((t - 0.7f) / 0.3f);
                    e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                })
                .OnCompleted(() => dot.style.scale = new StyleScale(new Scale(Vector3.one)));
            ShrinkPillzRow(vsPzRowOpp);
            SetCounter(vsAtkOpp, oppAttack.ToString(), overtake, CfxClanOpp);
            // The player's counter is re-set with its own text, now not leading, so it also
            // bounces.
            if (overtake) SetCounter(vsAtkMine, vsAtkMine.text, false, CfxClanYou);  // trail honestly
        }

        // Picking a target flips the A fields to the forecast; ties go to the player.
        public void VersusSetAttacks(int myAttack, int oppAttack)
        {
            if (versusRoot == null) return;
            // Ties go to the player: at equal values, >= marks the player as leading and > marks
            // the rival as not.
            SetCounter(vsAtkMine, myAttack.ToString(), myAttack >= oppAttack, CfxClanYou);
            SetCounter(vsAtkOpp, oppAttack.ToString(), oppAttack > myAttack, CfxClanOpp);
        }

        // The verdict beat: the final attacks of the round.
        public void VersusSetFinalAttacks(int myAttack, int oppAttack)
        {
            if (versusRoot == null) return;
            SetCounter(vsAtkMine, myAttack.ToString(), myAttack >= oppAttack, CfxClanYou);
            SetCounter(vsAtkOpp, oppAttack.ToString(), oppAttack > myAttack, CfxClanOpp);
        }

        public void VersusDissolveMystery()
        {
            if (vsMysteryDot == null) return;
            // The field is nulled first, so a second call or a reveal will not target a dot that
            // is fading out.
            var g = vsMysteryDot; vsMysteryDot = null;
            g.experimental.animation.Start(1f, 0f, 300, (e, t) => e.style.opacity = t)
                .OnCompleted(() => g.RemoveFromHierarchy());
        }

        void SetCounter(Label num, string text, bool lead, Color clan)
        {
            if (num == null) return;
            // Versus A-fields may be glow text: update through the helper, bounce
            // the pane, recolor white when leading, else by clan.
            var pane = num?.parent != null && num.parent.ClassListContains("text-glow") ? num.parent : null;
            // Glow panes go through the UITK helpers and also get a color; a plain label only gets
            // its text.
            if (pane != null) { UITK.GlowText(pane, text); UITK.GlowColor(pane, lead ? Color.white : clan); }
            else if (num != null) num.text = text;
            num.EnableInClassList("lead", lead);
            (pane ?? (VisualElement)num).experimental.animation
                .Start(0f, 1f, 160, (e, t) =>
                {
                    // The scale peaks at 1.22 at mid-tween and returns to 1 at the end.
                    float s = 1f + Mathf.Sin(t * Mathf.PI) * 0.22f;
                    e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                });
        }

        // The ratio seam: the clip's width is the opponent's share of the combined
        // attack, in percent, clamped so neither side vanishes. `hot` makes the
        // clash jitter until it cools again.
        public void VersusSetRatio(float myAtk, float oppAtk, bool hot)
        {
            if (vsClashWrap == null || vsClipYou == null) return;
            // Divided by at least 1, so 0 against 0 gives 0 and clamps to 16. For 30 against 10,
            // 10 divided by 40 gives 25 percent.
            float pct = Mathf.Clamp(oppAtk / Mathf.Max(1f, myAtk + oppAtk) * 100f, 16f, 84f);
            vsClipYou.style.width = Length.Percent(pct);
            vsClashWrap.experimental.animation
                .Start(0f, 1f, KO_OUT_MS, (e, t) =>
                {
                    float s = 1f + Mathf.Sin(t * Mathf.PI) * 0.28f;
                    e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                });
            // The jitter is started only once while hot, so repeated hot calls keep one ticker.
            // Cooling pauses it and clears the offset.
            if (hot && vsJitter == null)
            {
                float t0 = Time.realtimeSinceStartup;
                vsJitter = vsClashInner.schedule.Execute(() =>
                {
                    if (vsClashInner == null) return;
                    float tt = Time.realtimeSinceStartup - t0;
                    vsClashInner.style.translate = new StyleTranslate(new Translate(
                        Mathf.Sin(tt * 53f) * 1.8f, Mathf.Sin(tt * 41f + 1.3f) * 1.4f));
                }).Every(0);
                versusAnchors.Add(vsJitter);
            }
            else if (!hot && vsJitter != null)
            {
                vsJitter.Pause(); vsJitter = null;
                // The inner element's translate is reset so a paused jitter does not leave it
                // offset.
                vsClashInner.style.translate = new StyleTranslate(new Translate(0, 0));
            }
        }

        // Clash punctuation: one ring flaring out of the centre, with a handful
        // of spark pixels launching off it, some of them gold.
        public void VersusClashBurst()
        {
            if (vsClashWrap == null || vsRing == null) return;
            vsRing.style.opacity = 1f;
            vsRing.style.scale = new StyleScale(new Scale(Vector3.one));
            vsRing.experimental.animation
                .Start(0f, 1f, 550, (e, t) =>
                {
                    float s = 1f + t * 2.4f;
                    e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                    e.style.opacity = 1f - t;
                });
            // Each spark takes a random angle and a distance of 46 to 84, and about half are gold.
            // Each one removes itself after 500 ms.
            for (int i = 0; i < 10; i++)
            {
                var spark = UITK.E("cfx-spark");
                spark.pickingMode = PickingMode.Ignore;
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = 46f + UnityEngine.Random.value * 38f;
                float dx = Mathf.Cos(ang) * dist, dy = Mathf.Sin(ang) * dist;
                if (UnityEngine.Random.value < 0.5f) spark.style.backgroundColor = UITK.Hex("#FFE76B"); // some gold
                vsClashWrap.Add(spark);
                spark.experimental.animation
                    .Start(0f, 1f, 500, (e, t) =>
                    {
                        e.style.translate = new StyleTranslate(new Translate(dx * t, dy * t));
                        float s = 1f - 0.8f * t;
                        e.style.scale = new StyleScale(new Scale(new Vector3(s, s, 1f)));
                        e.style.opacity = 1f - t;
                    })
                    .OnCompleted(() => spark.RemoveFromHierarchy());
            }
        }

        // A fury badge shows (display toggle), then bounces.
        public void VersusFury(bool isPlayer)
        {
            var badge = isPlayer ? vsFuryMine : vsFuryOpp;
            if (badge == null) return;
            badge.style.display = DisplayStyle.Flex;
            OverBounce(badge, 400, -18f, 0f);
        }

        // Central outcome readout: won/lost text and class, shown with a bounce.
        public void VersusVerdict(bool won)
        {
            if (vsVerdict == null) return;
            vsVerdict.text = won ? T._("ROUND WON") : T._("ROUND LOST");
            vsVerdict.EnableInClassList("won", won);
            vsVerdict.EnableInClassList("lost", !won);
            vsVerdict.style.display = DisplayStyle.Flex;
            OverBounce(vsVerdict, 500, -6f, 0f);   // a calm settle, not a slam
        }

        // Pauses every versus timer; fadeMs>0 fades the whole versus element out
        // before removing it, otherwise it is removed at once.
        public void VersusEnd(int fadeMs = 0)
        {
            foreach (var it in versusAnchors) it?.Pause();
            versusAnchors.Clear();
            // A fade still in flight from an earlier versus is cut short here.
            if (vsFadingRoot != null) { vsFadingRoot.RemoveFromHierarchy(); vsFadingRoot = null; }
            vsJitter = null; vsMysteryDot = null;
            if (versusRoot == null) return;
            // versusRoot is cleared before the fade, so Versus setters called during the fade exit
            // early.
            var root = versusRoot; versusRoot = null;
            if (fadeMs <= 0) { root.RemoveFromHierarchy(); return; }
            vsFadingRoot = root;
            root.experimental.animation
                .Start(root.resolvedStyle.opacity, 0f, fadeMs, (e, t) => e.style.opacity = t)
                .OnCompleted(() => { if (vsFadingRoot == root) vsFadingRoot = null; root.RemoveFromHierarchy(); });
        }

        // The screen-centre focal point: the midpoint between the two card
        // anchors, mapped into panel space.
        bool CenterPanel(out Vector2 p)
        {
            // The focal point is the midpoint of the two card anchors. A failed panel mapping
            // stops the stamp from showing.
            Vector3 mid = (CardAnchorWorld(true) + CardAnchorWorld(false)) * 0.5f;
            return CardWorldToPanel(mid, out p);
        }

        // ── Center focal stamps ──────────────────────────────────────────────
        // A komik label at screen-center, scaled past full then released.
        // `subtitle` renders the smaller .cfx-center-sub caption beneath.
        public void FxCenterStamp(string text, StampColor color, string subtitle = null)
        {
            if (AnimationsOff) return;
            var layer = EnsureFxLayer();
            if (layer == null || !CenterPanel(out var p)) return;
            var col = UITK.E("cfx-center-stamp"); col.pickingMode = PickingMode.Ignore;
            col.style.position = Position.Absolute;
            col.style.translate = FxCenter;
            col.style.left = p.x; col.style.top = p.y;
            var lbl = UITK.L("cfx-stamp komik " + StampClass(color), text);
            col.Add(lbl);
            if (!string.IsNullOrEmpty(subtitle)) col.Add(UITK.L("cfx-center-sub", subtitle));
            layer.Add(col);
            OverBounce(lbl, 380, -8f, -4f);
            // Remove the whole col (label + caption) so no orphaned caption outlives the label.
            UITK.Once(col, () => col.RemoveFromHierarchy(), 1400L);
        }

        // Day / Night tag, landed where the eye already is between the cards.
        public void FxDayNight(bool day)
        {
            if (AnimationsOff) return;
            var layer = EnsureFxLayer();
            if (layer == null || !CenterPanel(out var p)) return;
            var tag = UITK.L("cfx-daynight komik", day ? T._("Day") : T._("Night"));
            tag.pickingMode = PickingMode.Ignore;
            tag.style.position = Position.Absolute;
            tag.style.translate = FxCenter;
            tag.style.left = p.x; tag.style.top = p.y;
            tag.style.color = day ? CfxAtk : CfxHeal;
            tag.style.opacity = 0f;
            layer.Add(tag);
            tag.experimental.animation
                .Start(0f, 1f, 900, (e, t) =>
                {
                    // Fade in over the first 0.4, hold, fade out over the last quarter.
                    e.style.opacity = t < 0.4f ? t / 0.4f : t > 0.75f ? 1f - ((t - 0.75f) / 0.25f) : 1f;
                })
                .OnCompleted(() => tag.RemoveFromHierarchy());
        }

        // A badge above a specific card's anchor. isPlayerCard true=player.
        public void FxClampBadge(bool isPlayerCard, string txt, Color bg, Color fg)
        {
            if (AnimationsOff) return;
            var layer = EnsureFxLayer();
            if (layer == null) return;
            var anchor = CardAnchorWorld(isPlayerCard);
            if (!CardWorldToPanel(anchor, out var p)) return;
            var lbl = UITK.L("cfx-clamp komik", txt);
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.translate = FxCenter;
            lbl.style.left = p.x;
            // The offset is in panel units, before FxCenter recentres the label.
            lbl.style.top = p.y - 52f;       // a step above the anchor
            lbl.style.backgroundColor = bg;
            lbl.style.color = fg;
            layer.Add(lbl);
            OverBounce(lbl, 300, -8f, 0f);
            UITK.Once(lbl, () => lbl.RemoveFromHierarchy(), 1600L);
        }

        // "Infiltrated" badge over the given card, in the opponent's clan colour.
        public void FxInfiltrated(bool isPlayerCard)
        {
            FxClampBadge(isPlayerCard, T._("Infiltrated"), CfxClanOpp, Color.white);
        }

        // =====================================================================
        // Life sequencing — the presentation half of viewer-clocked life.
        //
        // A value in an override field means the table is mid-drain: the card
        // reads (and tweens to) the override, never the model. While ANY field
        // is held, the watchdog reconciles against the model every 12s of
        // continuous hold so the headline can't jam. LifeSeqReconcile pulls the
        // held fields back to the model's values.
        // =====================================================================

        // Displayed life: the held override for that seat, else the model's.
        int LifeDisplayFor(SideHUD s, global::PlayerInBattle p)
        {
            // The seat is picked by reference against the player HUD, so any other SideHUD reads
            // the opponent's fields.
            int o = ReferenceEquals(s, player) ? lifeSeqOverrideMine : lifeSeqOverrideOpp;
            // int.MinValue marks "not held" for every override, goal and stamp in this section.
            return o == int.MinValue ? p.Life : o;
        }

        public bool LifeSeqActive(bool isPlayer) =>
            (isPlayer ? lifeSeqOverrideMine : lifeSeqOverrideOpp) != int.MinValue;

        public void LifeSeqBegin(bool isPlayer, int fromLife)
        {
            // A negative start is clamped to zero. A new Begin stops any tween on that side and
            // resets the goal to the start value.
            if (fromLife < 0) fromLife = 0;
            if (isPlayer) { lifeSeqAnimMine?.Stop(); lifeSeqOverrideMine = fromLife; lifeSeqGoalMine = fromLife; }
            else { lifeSeqAnimOpp?.Stop(); lifeSeqOverrideOpp = fromLife; lifeSeqGoalOpp = fromLife; }
            lifeSeqHeldSince = Time.unscaledTime;   // a fresh hold
            StampSeqRound();
        }

        // Every 12s of continuous hold, re-pull the fields from the model.
        // Disarms once nothing is held; waits while a reminder is pumping.
        void TickLifeSeqWatchdog()
        {
            if (lifeSeqHeldSince < 0f) return;
            // Pillz holds keep the watchdog armed as well, even though it is stamped only by
            // LifeSeqBegin.
            if (lifeSeqOverrideMine == int.MinValue && lifeSeqOverrideOpp == int.MinValue && pillzSeqOverrideMine == int.MinValue && pillzSeqOverrideOpp == int.MinValue)
            {
                lifeSeqHeldSince = -1f;               // both sides quiet — disarm
                return;
            }
            if (lifeSeqSilent > 0) return;            // reminders mid-flight
            // Each pass waits LIFE_SEQ_MAX_HOLD of unscaled time, so pausing or slowing the game
            // clock does not stretch the hold.
            if (Time.unscaledTime - lifeSeqHeldSince < LIFE_SEQ_MAX_HOLD) return;
            // The re-arm happens before reconciling, so a reconcile that cannot run because the
            // model is not yet current is tried again a full interval later.
            lifeSeqHeldSince = Time.unscaledTime;     // re-arm for the next 12s
            LifeSeqReconcile();
        }

        // A settled delta lands on the sequence goal, not the model — so three
        // queued deltas read "100→80→60→40" while the model jumps to 40.
        public void LifeSeqApplyDelta(bool isPlayer, int signedDelta)
        {
            if (isPlayer && signedDelta < 0) FxHurt();
            var layer = EnsureFxLayer();
            int cur = isPlayer ? lifeSeqOverrideMine : lifeSeqOverrideOpp;
            // FxHurt above has already fired by this point, so the player's hurt cue plays even
            // when nothing is held and the delta is not sequenced.
            if (cur == int.MinValue || layer == null) return;       // no hold → nothing to sequence
            int goal = isPlayer ? lifeSeqGoalMine : lifeSeqGoalOpp;
            // The step chains from the last goal rather than the shown value, so a delta queued
            // mid-tween adds onto where the previous tween will land; a goal of 100 with deltas
            // -20, -20, -20 gives goals 80, 60, 40 while the display follows behind. The result
            // never drops below zero.
            int to = Mathf.Max(0, (goal != int.MinValue ? goal : cur) + signedDelta);
            if (isPlayer) lifeSeqGoalMine = to; else lifeSeqGoalOpp = to;
            if (AnimationsOff)
            {
                if (isPlayer) { lifeSeqAnimMine?.Stop(); lifeSeqOverrideMine = to; }
                else { lifeSeqAnimOpp?.Stop(); lifeSeqOverrideOpp = to; }
                return;
            }
            // Captured before the tween starts, so the lerp runs from the value on screen at the
            // moment the delta arrives, even if an earlier tween was partway.
            int from = cur;
            var anim = layer.experimental.animation
                .Start(0f, 1f, 420, (e, t) =>
                {
                    int v = Mathf.RoundToInt(Mathf.Lerp(from, to, t));
                    if (isPlayer) lifeSeqOverrideMine = v; else lifeSeqOverrideOpp = v;
                })
                .Ease(Easing.OutQuad)
                .KeepAlive();
            if (isPlayer) lifeSeqAnimMine = anim; else lifeSeqAnimOpp = anim;
        }

        // Provenance: every Begin stamps the round its snapshot was captured in.
        void StampSeqRound()
        {
            var b = FightGame.CurrentBattle;
            if (b != null) seqArmedRound = b.LocalRound;
        }

        // The model counts as current when there is a battle and either nothing
        // is armed or its round has reached the armed stamp.
        bool ModelIsCurrent()
        {
            var b = FightGame.CurrentBattle;
            if (b == null) return false;
            // int.MinValue means no stamp, so any live battle counts as current. A Begin stamps
            // LocalRound, and the check waits for Round to catch up to it.
            return seqArmedRound == int.MinValue || b.Round >= seqArmedRound;
        }

        public void LifeSeqReconcile()
        {
            var b = FightGame.CurrentBattle;
            if (b == null || b.Player == null || b.Opponent == null) { LifeSeqClearAll(force: true); return; }
            // While the model is still on a round older than the stamp taken at Begin, its values
            // predate the held snapshot and are left alone.
            if (!ModelIsCurrent()) return;
            ReconcileLifeSide(isPlayer: true, model: b.Player.Life);
            ReconcileLifeSide(isPlayer: false, model: b.Opponent.Life);
            ReconcilePillzSide(isPlayer: true, model: b.Player.Pillz);
            ReconcilePillzSide(isPlayer: false, model: b.Opponent.Pillz);
            // The armed stamp clears only once all four fields are released. A life tween still
            // pumping keeps it armed until a later reconcile.
            if (lifeSeqOverrideMine == int.MinValue && lifeSeqOverrideOpp == int.MinValue && pillzSeqOverrideMine == int.MinValue && pillzSeqOverrideOpp == int.MinValue)
                seqArmedRound = int.MinValue;             // both sides match → disarmed
        }

        // True while a reconcile reminder is pumping.
        public bool LifeSeqSilent => lifeSeqSilent > 0;

        void ClearLifeSide(bool isPlayer)
        {
            if (isPlayer) { lifeSeqAnimMine?.Stop(); lifeSeqAnimMine = null; lifeSeqOverrideMine = int.MinValue; lifeSeqGoalMine = int.MinValue; }
            else { lifeSeqAnimOpp?.Stop(); lifeSeqAnimOpp = null; lifeSeqOverrideOpp = int.MinValue; lifeSeqGoalOpp = int.MinValue; }
        }

        // A held value that drifted from the model: pump silently to the model's
        // value, then clear — the displayed number never jumps, but the reminder
        // is never a life beat.
        void ReconcileLifeSide(bool isPlayer, int model)
        {
            int cur = isPlayer ? lifeSeqOverrideMine : lifeSeqOverrideOpp;
            if (cur == int.MinValue) return;
            // A held value that already equals the model clears at once, with no tween and no
            // silent count.
            if (cur == model) { ClearLifeSide(isPlayer); return; }
            var layer = EnsureFxLayer();
            // Without an fx layer there is nothing to tween on, so the hold is dropped and the
            // model shows straight away.
            if (layer == null) { ClearLifeSide(isPlayer); return; }
            if (isPlayer) lifeSeqAnimMine?.Stop(); else lifeSeqAnimOpp?.Stop();
            int from = cur;
            // The silent counter goes up before the tween starts and comes down only in its
            // completion, so the watchdog stays paused for the whole pump.
            lifeSeqSilent++;
            // The guard keeps the completion to a single run, so lifeSeqSilent is decremented once
            // per increment.
            bool done = false;
            var anim = layer.experimental.animation
                .Start(0f, 1f, 420, (e, t) =>
                {
                    int v = Mathf.RoundToInt(Mathf.Lerp(from, model, t));
                    if (isPlayer) lifeSeqOverrideMine = v; else lifeSeqOverrideOpp = v;
                })
                .Ease(Easing.OutQuad)
                .KeepAlive();
            anim.OnCompleted(() =>
            {
                if (done) return; done = true;
                ClearLifeSide(isPlayer);
                lifeSeqSilent--;
            });
            if (isPlayer) lifeSeqAnimMine = anim; else lifeSeqAnimOpp = anim;
        }

        void ReconcilePillzSide(bool isPlayer, int model)
        {
            int cur = isPlayer ? pillzSeqOverrideMine : pillzSeqOverrideOpp;
            if (cur == int.MinValue) return;
            // Pillz has no tween of its own: the hold clears at once, and a mismatch keeps the
            // counter raised until the next scheduler pass.
            if (cur != model) lifeSeqSilent++;
            if (isPlayer) pillzSeqOverrideMine = int.MinValue; else pillzSeqOverrideOpp = int.MinValue;
            if (cur != model) ScheduleSilentRelease();
        }

        void ScheduleSilentRelease()
        {
            var layer = EnsureFxLayer();
            // The increment made by the caller is undone here when no layer exists, keeping the
            // count balanced.
            if (layer == null) { lifeSeqSilent--; return; }
            // ExecuteLater(0) defers the decrement to a later scheduler tick, so lifeSeqSilent
            // stays above zero through the frame in which the pillz jumped.
            layer.schedule.Execute(() => lifeSeqSilent--).ExecuteLater(0);
        }

        // Stop any in-flight animation and clear seq state; next SetBattle repaints
        // plain. force:true from the exit path where we no longer have a model
        // to witness — fresh repaint beats a gate that decides wrong.
        public void LifeSeqClearAll(bool force = false)
        {
            // Without force, the call is skipped while the model lags the armed round, so a clear
            // cannot reveal stale model values mid-drain.
            if (!force && !ModelIsCurrent()) return;
            lifeSeqAnimMine?.Stop(); lifeSeqAnimOpp?.Stop();
            lifeSeqAnimMine = null; lifeSeqAnimOpp = null;
            // The counter is zeroed outright because the stopped tweens may never run their
            // completions to decrement it.
            lifeSeqSilent = 0;
            lifeSeqOverrideMine = int.MinValue; lifeSeqGoalMine = int.MinValue;
            lifeSeqOverrideOpp = int.MinValue; lifeSeqGoalOpp = int.MinValue;
            pillzSeqOverrideMine = int.MinValue; pillzSeqOverrideOpp = int.MinValue;
            pillzPreviewMine = int.MinValue;
            seqArmedRound = int.MinValue;
        }

        // A transient presentation override of the player's pillz at the commit,
        // used only while it is below the model — it can only PREVIEW removal,
        // never add a dot the model doesn't hold.
        public void SetPillzPreview(int remaining) => pillzPreviewMine = Mathf.Max(0, remaining);
        public void ClearPillzPreview() => pillzPreviewMine = int.MinValue;

        int PillzDisplayFor(SideHUD s, global::PlayerInBattle p)
        {
            int o = ReferenceEquals(s, player) ? pillzSeqOverrideMine : pillzSeqOverrideOpp;
            if (o != int.MinValue) return o;
            // Once the model has come down to the preview, the preview retires.
            if (ReferenceEquals(s, player) && pillzPreviewMine != int.MinValue)
            {
                // The preview is dropped once the model reaches it, so it can only hide dots the
                // model still holds and cannot stick after the model passes it.
                if (p.Pillz <= pillzPreviewMine) pillzPreviewMine = int.MinValue;
                else return pillzPreviewMine;
            }
            return p.Pillz;
        }

        // ── Pillz sequencing ─────────────────────────────────────────────────
        // Same device as the life seq for the pillz bank. A sequence begun below
        // the model because of a pending preview counts as prepaid.
        public bool PillzSeqPrepaid(bool isPlayer) => isPlayer && pillzSeqMinePrepaid;

        public void PillzSeqBegin(bool isPlayer, int fromPillz)
        {
            if (fromPillz < 0) fromPillz = 0;
            if (isPlayer)
            {
                // SHRINK, never grow: only a preview below the starting value
                // replaces it, and marks this beat as prepaid.
                pillzSeqMinePrepaid = pillzPreviewMine != int.MinValue && pillzPreviewMine < fromPillz;
                if (pillzSeqMinePrepaid) fromPillz = pillzPreviewMine;
                pillzPreviewMine = int.MinValue;
            }
            if (isPlayer) pillzSeqOverrideMine = fromPillz; else pillzSeqOverrideOpp = fromPillz;
            StampSeqRound();
        }

        public int PillzSeqValue(bool isPlayer) => isPlayer ? pillzSeqOverrideMine : pillzSeqOverrideOpp;

        // Moves a held pillz value by the delta, never below zero.
        public void PillzSeqApplyDelta(bool isPlayer, int signedDelta)
        {
            int cur = isPlayer ? pillzSeqOverrideMine : pillzSeqOverrideOpp;
            if (cur == int.MinValue) return;
            int to = Mathf.Max(0, cur + signedDelta);
            if (isPlayer) pillzSeqOverrideMine = to; else pillzSeqOverrideOpp = to;
        }
    }
}
