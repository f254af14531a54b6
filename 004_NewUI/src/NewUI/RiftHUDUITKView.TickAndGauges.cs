/*
 * Drives the rift fight HUD each frame and renders its transient effects. Tick decides whether the
 * root, the player side and the opponent side are visible, then pushes life and shield values into
 * each RiftSide. Each RiftSide caches its last life, max and shield, with int.MinValue meaning no
 * value has been seen yet, so effects fire only on real changes after the first update. Float
 * numbers, dialog bubbles and the banner are added to the same root, with world or UI camera
 * positions mapped into panel space first. Nothing runs until the built flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI {
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud {
        void Tick() {
            // The root's display is written only when the wanted state differs from the cached
            // rootShown, so it is not restyled every frame. goShown can keep the root visible with
            // no active rift step; when neither holds, the lane world is hidden and nothing else
            // updates.
            if (!built) return;
            var mng = RiftMng.Instance;
            var rift = mng != null ? mng.CurrentRift : null;
            bool onRift = Enabled && RiftScene.Instance != null
                          && rift != null && rift.Step != RiftConfig.STEP.NONE;
            bool showRoot = onRift || goShown;
            if (showRoot != rootShown) {
                root.style.display = showRoot ? DisplayStyle.Flex : DisplayStyle.None;
                rootShown = showRoot;
            }
            if (!showRoot) { HideLaneWorld(); return; }

            // Runs before the off-rift early return, so the chrome still updates when only goShown
            // keeps the root up.
            TickRunChrome(rift, onRift);

            // With the root kept up by goShown alone, both life panels are hidden and no values
            // are pushed.
            if (!onRift) {
                player.wrapper.style.display = DisplayStyle.None;
                opponent.wrapper.style.display = DisplayStyle.None;
                return;
            }
            player.wrapper.style.display = DisplayStyle.Flex;
            EnsureAnchors();
            UpdatePlayer(rift);

            // RiftScene.Instance is known to be non-null here because onRift requires it; the
            // opponent panel follows whether the scene's opponent UI object is active in the
            // hierarchy.
            var oppView = RiftScene.Instance.OpponentInRiftUI;
            bool oppShown = oppView != null && oppView.gameObject.activeInHierarchy;
            opponent.wrapper.style.display = oppShown ? DisplayStyle.Flex : DisplayStyle.None;
            if (oppShown) UpdateOpponent(rift);
        }

        /// <summary>
        /// Scene UI display values win whenever UITKDisplayLife is zero or more; otherwise the rift
        /// model is used, adding the last opponent perk's Value when that perk is MASTER. Example:
        /// PlayerLives 10 with a MASTER perk of Value 3 shows 13.
        /// </summary>
        void UpdatePlayer(Rift rift) {
            var sceneUI = RiftScene.Instance != null ? RiftScene.Instance.PlayerInRiftUI : null;
            int life, max;
            if (sceneUI != null && sceneUI.UITKDisplayLife >= 0) {
                life = sceneUI.UITKDisplayLife;
                max = sceneUI.UITKDisplayMax;
            } else {
                life = rift.PlayerLives;
                if (rift.LastOpponentPerk != null && rift.LastOpponentPerk.ID == (int)RiftConfig.PERK.MASTER)
                    life += rift.LastOpponentPerk.Value;
                max = rift.PlayerMaxLives;
            }
            UpdateLife(player, life, max, false);
            UpdateShield(player, rift.PlayerShield);
        }

        /// <summary>
        /// Same source choice as the player side, without any perk adjustment; life and max always
        /// come from the same source.
        /// </summary>
        void UpdateOpponent(Rift rift) {
            var sceneUI = RiftScene.Instance != null ? RiftScene.Instance.OpponentInRiftUI : null;
            int life = sceneUI != null && sceneUI.UITKDisplayLife >= 0
                       ? sceneUI.UITKDisplayLife : rift.OpponentLives;
            int max = sceneUI != null && sceneUI.UITKDisplayLife >= 0
                      ? sceneUI.UITKDisplayMax : rift.OpponentMaxLives;
            UpdateLife(opponent, life, max, true);
            UpdateShield(opponent, rift.OpponentShield);
        }

        void UpdateLife(RiftSide s, int life, int maxLife, bool koLabel) {
            // Forcing max to at least 1 keeps the percentage division below from dividing by zero;
            // a max of 0 becomes 1.
            maxLife = Mathf.Max(1, maxLife);
            // Identical life and max return early, so bumps, transitions and glitches run only
            // when something changed.
            if (life == s.lastLife && maxLife == s.lastMax) return;
            // The int.MinValue check skips every effect on the first call, which only records the
            // starting values.
            if (life != s.lastLife && s.lastLife != int.MinValue) Bump(s.lifeLbl);
            if (life < s.lastLife && s.lastLife != int.MinValue) {
                FlashHit(s);
                Shimmer(s, false);
            }
            // A heal effect needs the max to be unchanged, so a rise caused by a larger max is not
            // treated as a heal. Only the player side gets float text: going from 7 to 10 shows
            // "+3".
            if (life > s.lastLife && s.lastLife != int.MinValue && s.lastMax == maxLife) {
                Shimmer(s, true);
                if (s == player)
                    SpawnFloatText(s.lifebar.worldBound.center,
                        "+" + BradaRio.GetCleanNumber(life - s.lastLife), RiftFXsUI.TEXT_COLOR.INCREMENT, true, 1f);
            }
            // Must be computed before lastLife is overwritten below.
            bool realChange = s.lastLife != int.MinValue && life != s.lastLife;
            // KO plays only when life crosses from above 0 to 0 or less; a first update that is
            // already at 0 plays neither KO nor mend.
            if (s.lastLife != int.MinValue && s.lastLife > 0 && life <= 0)
                PlayKO(s);
            else if (life > 0)
                MendGauge(s);
            s.lastLife = life;
            s.lastMax = maxLife;

            // Example: life 30 of max 120 gives 25; clamping keeps overheal at 100 and negative
            // life at 0.
            float pct = Mathf.Clamp01((float)life / maxLife) * 100f;
            // The 0.2 floor caps the durations: at speed 1 the fill takes 0.16 s and the trail
            // 0.55 s, so the trail lags behind the fill; at the floor they take 0.8 s and 2.75 s.
            float speed = Mathf.Max(0.2f, RiftMotionSettings.Current.GaugeSpeed);
            s.lifeFill.style.transitionDuration = new StyleList<TimeValue>(
                new List<TimeValue> { new TimeValue(0.16f / speed) });
            s.lifeTrail.style.transitionDuration = new StyleList<TimeValue>(
                new List<TimeValue> { new TimeValue(0.55f / speed) });
            s.lifeFill.style.width = Length.Percent(pct);
            s.lifeTrail.style.width = Length.Percent(pct);
            if (realChange) LiquidGlitch(s, pct);
            // The K.O text is used only when koLabel is set, which is the opponent side.
            s.lifeLbl.text = koLabel && life <= 0
                ? T._("K.O")
                : BradaRio.GetCleanNumber(life) + " / " + BradaRio.GetCleanNumber(maxLife);
        }

        /// <summary>
        /// A negative ratio is a drain. The label pop scales as 0.8 + magnitude times 4, clamped to
        /// 0.8–1.8, so a ratio of -0.1 pops at 1.2.
        /// </summary>
        void GaugeHit(RiftSide s, float ratio) {
            bool drain = ratio < 0f;
            float mag = Mathf.Abs(ratio);
            bool heavy = drain && mag >= MAP_WEB_FAR_PARALLAX;
            RiftNumberMotion.Pop(s.lifeLbl, Mathf.Clamp(0.8f + mag * 4f, 0.8f, 1.8f),
                drain ? new Color(0.76862746f, 0f, 0f) : new Color(1f, 0.76862746f, 0f));
            float amp = RiftMotionSettings.Amp;
            // The label pop above still happens when amplitude is near zero or there is no
            // lifebar; only the bar animation is skipped.
            if (amp <= 0.01f || s.lifebar == null) return;
            // The white flash overlay is created once per side, fills the bar, ignores picking and
            // is reused by later hits.
            if (s.lifeFlash == null) {
                s.lifeFlash = new VisualElement { pickingMode = PickingMode.Ignore };
                s.lifeFlash.style.position = Position.Absolute;
                s.lifeFlash.style.left = 0; s.lifeFlash.style.right = 0;
                s.lifeFlash.style.top = 0; s.lifeFlash.style.bottom = 0;
                s.lifeFlash.style.backgroundColor = Color.white;
                s.lifeFlash.style.opacity = 0f;
                s.lifebar.Add(s.lifeFlash);
            }
            var settings = RiftMotionSettings.Current;
            bool flash = !RiftMotionSettings.Reduced && settings.FlashIntensity > 0f;
            // Heavy hits peak at 1 + 0.6 × amp vertical scale and last 420 ms before
            // DurationScale; light hits use 0.3 and 300 ms. Shake applies only to heavy hits
            // without reduced motion.
            float peakY = 1f + (heavy ? 0.6f : 0.3f) * amp;
            float shakePx = heavy && !RiftMotionSettings.Reduced ? 4f * settings.ShakeIntensity : 0f;
            int ms = Mathf.RoundToInt((heavy ? 420f : 300f) * settings.DurationScale);
            var bar = s.lifebar;
            var fl = s.lifeFlash;
            bar.experimental.animation.Start(0f, 1f, ms, (VisualElement e, float t) => {
                float y = 1f + (peakY - 1f) * RiftNumberMotion.Elastic(t);
                e.style.scale = new StyleScale(new Scale(new Vector2(1f, y)));
                // Shake oscillates only during the first 45% of the animation and fades linearly
                // to zero by then; the flash fades from 0.85 × intensity to 0 over the first 40%.
                float sx = shakePx > 0f && t < 0.45f
                    ? Mathf.Sin(t * 90f) * shakePx * (1f - t / 0.45f) : 0f;
                e.style.translate = new StyleTranslate(new Translate(sx, 0f));
                if (flash)
                    fl.style.opacity = t < 0.4f ? (1f - t / 0.4f) * 0.85f * settings.FlashIntensity : 0f;
            }).OnCompleted(() => {
                bar.style.scale = StyleKeyword.Null;
                bar.style.translate = StyleKeyword.Null;
                fl.style.opacity = 0f;
            });
        }

        /// <summary>
        /// The cached lastShield stops repeat work; at zero or below the shield block is hidden and
        /// its label is left as it was.
        /// </summary>
        void UpdateShield(RiftSide s, int shield) {
            if (shield == s.lastShield) return;
            s.lastShield = shield;
            s.shield.style.display = shield > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (shield > 0) {
                Bump(s.shieldLbl);
                s.shieldLbl.text = BradaRio.GetCleanNumber(shield);
            }
        }

        /// <summary>
        /// No tooltip appears before the first life update has replaced the int.MinValue sentinel.
        /// </summary>
        static void ShowLifeTooltip(RiftSide s) {
            if (s.lastLife == int.MinValue) return;
            GenericToolTipView.Instance.Show(
                T._("Life"),
                BradaRio.GetCleanNumber(s.lastLife) + " / " + BradaRio.GetCleanNumber(s.lastMax) + "\n\n"
                + T._("The red bars represent your Life and your opponent's Life. If your opponent slips to 0, you win the fight. But be careful, if you slip to 0, your game will end. You can choose your rewards and restart a game if you wish."));
        }

        static void ShowShieldTooltip(RiftSide s) {
            // The shield tooltip is shown only while the cached shield is positive.
            if (s.lastShield <= 0) return;
            GenericToolTipView.Instance.Show(
                T._("Shield points"),
                BradaRio.GetCleanNumber(s.lastShield) + "\n\n"
                + T._("You can also win Shield points with certain Factions or Perks. They protect you from direct damage from your opponent but do not protect you from the weather, Faction bonuses or your opponent's Perks."));
        }

        /// <summary>
        /// The "on" class is removed after a delay of 60 and "shake" after 120, so the two effects
        /// end at different times.
        /// </summary>
        void FlashHit(RiftSide s) {
            if (s.lifeHit == null) return;
            s.lifeHit.AddToClassList("on");
            UITK.Once(s.lifeHit, () => s.lifeHit.RemoveFromClassList("on"), 60);
            s.lifebar.AddToClassList("shake");
            UITK.Once(s.lifebar, () => s.lifebar.RemoveFromClassList("shake"), 120);
        }

        /// <summary>
        /// The wave sits at the fill's edge, measured from the side the bar grows from: the left
        /// side sets left, the right side mirrors with right. It is hidden at exactly 0 or 100
        /// percent.
        /// </summary>
        void LiquidGlitch(RiftSide s, float pct) {
            var wave = s.lifeWave;
            float dir = s.isLeft ? 1f : -1f;
            if (wave != null) {
                if (s.isLeft) { wave.style.left = Length.Percent(pct); wave.style.right = StyleKeyword.Auto; }
                else { wave.style.right = Length.Percent(pct); wave.style.left = StyleKeyword.Auto; }
                wave.style.display = (pct > 0f && pct < 100f) ? DisplayStyle.Flex : DisplayStyle.None;
                // Over 900 units the wave's jitter decays with the square of 1 − t, its horizontal
                // stretch falls from 2.2 to 1, and its opacity fades out.
                wave.experimental.animation.Start(0f, 1f, 900, (VisualElement e, float t) => {
                    float a = 1f - t;
                    float jit = Mathf.Sin(t * Mathf.PI * 6f) * 9f * a * a * dir;
                    e.style.translate = new StyleTranslate(new Translate(jit, 0f));
                    e.style.scale = new StyleScale(new Scale(new Vector2(
                        1f + 1.2f * a,
                        1f + 0.25f * Mathf.Sin(t * Mathf.PI * 4f) * a)));
                    e.style.opacity = a;
                }).Ease(Easing.Linear);
            }
            var fill = s.lifeFill;
            // The fill wobbles vertically for 520 units, then is set back to unit scale on
            // completion.
            fill.experimental.animation.Start(0f, 1f, 520, (VisualElement e, float t) => {
                float a = 1f - t;
                float wide = 1f + 0.16f * Mathf.Sin(t * Mathf.PI * 3f) * a;
                e.style.scale = new StyleScale(new Scale(new Vector2(1f, wide)));
            }).Ease(Easing.Linear).OnCompleted(() =>
                fill.style.scale = new StyleScale(new Scale(Vector2.one)));
            // Ghost and slices are drawn only when RiftGlitchesOn is set, and at most once every
            // 0.25 s per side; real time is used, so time scale does not affect the limit.
            if (!RiftGlitchesOn) return;
            float now = Time.realtimeSinceStartup;
            if (now - s.lastGlitchAt < 0.25f) return;
            s.lastGlitchAt = now;
            var prog = s.lifebar;
            var ghost = UITK.E("rhud-life-ghost");
            ghost.pickingMode = PickingMode.Ignore;
            if (s.isLeft) ghost.style.left = 0; else ghost.style.right = 0;
            ghost.style.width = Length.Percent(pct);
            ghost.style.translate = new StyleTranslate(new Translate(6f * dir, 0f));
            // Inserting at the fill's index places the ghost just before the fill in child order,
            // so the fill draws over it.
            prog.Insert(prog.IndexOf(fill), ghost);
            UITK.Once(ghost, () => ghost.RemoveFromHierarchy(), 110);
            // Each of the three slices gets a random top and height, and the middle "m" slice
            // shifts the other way. They appear at 0, 45 and 90 and are removed 110 later.
            for (int i = 0; i < 3; i++) {
                var slice = UITK.E("rhud-life-slice " + (i == 1 ? "m" : "c"));
                slice.pickingMode = PickingMode.Ignore;
                slice.style.top = Length.Percent(UnityEngine.Random.Range(0f, 70f));
                slice.style.height = Length.Percent(UnityEngine.Random.Range(18f, 32f));
                slice.style.translate = new StyleTranslate(new Translate(
                    UnityEngine.Random.Range(6f, RailInset) * (i == 1 ? -1f : 1f), 0f));
                slice.style.display = DisplayStyle.None;
                prog.Add(slice);
                UITK.Once(slice, () => slice.style.display = DisplayStyle.Flex, i * 45);
                UITK.Once(slice, () => slice.RemoveFromHierarchy(), i * 45 + 110);
            }
        }

        /// <summary>
        /// Toggles the glint class three times, starting at 0, 110 and 220, and holds it for 55
        /// each time.
        /// </summary>
        void Shimmer(RiftSide s, bool heal) {
            var bar = s.lifebar;
            string cls = heal ? "glint-heal" : "glint-hit";
            for (int i = 0; i < 3; i++) {
                UITK.Once(bar, () => bar.AddToClassList(cls), i * 110);
                UITK.Once(bar, () => bar.RemoveFromClassList(cls), i * 110 + 55);
            }
        }

        void Bump(VisualElement ve) {
            // Removing the class first, then adding it back in a deferred call, restarts the bump
            // even when it is already running.
            ve.RemoveFromClassList("bump");
            UITK.Once(ve, () => ve.AddToClassList("bump"), 0);
            UITK.Once(ve, () => ve.RemoveFromClassList("bump"), CARD_TAG_FOLD_MS);
        }

        Camera WorldCam => Camera.main;
        Camera UiCam => CameraUI.Instance;

        /// <summary>
        /// When WorldToPanel fails, the text is dropped silently; ShowUIText does the same through
        /// the UI camera.
        /// </summary>
        public void ShowWorldText(string text, Vector3 worldPos, RiftFXsUI.TEXT_COLOR color,
                                  bool goUp, float scale) {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out var panel)) return;
            SpawnFloatText(panel, text, color, goUp, scale);
        }

        public void ShowUIText(string text, Vector3 uiCamWorldPos, RiftFXsUI.TEXT_COLOR color,
                               bool goUp, float scale) {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(UiCam, uiCamWorldPos, root, out var panel)) return;
            SpawnFloatText(panel, text, color, goUp, scale);
        }

        public void ShowDialog(string text, Vector3 worldPos, bool isPlayerCard) {
            if (!built || root == null) return;
            // When HoldUntilMapGone returns true, it receives a closure that calls ShowDialog
            // again with the same arguments, and nothing is shown now.
            if (HoldUntilMapGone(() => ShowDialog(text, worldPos, isPlayerCard))) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out var panel)) return;
            // Bubble and tail are created once; the tail is added first, so the bubble draws over
            // it. The geometry callback repositions the bubble once its real size is known.
            if (dialogBubble == null) {
                dialogTail = UITK.E("chud-dialog-tail");
                dialogTail.pickingMode = PickingMode.Ignore;
                root.Add(dialogTail);
                dialogBubble = UITK.L("chud-dialog");
                dialogBubble.pickingMode = PickingMode.Ignore;
                root.Add(dialogBubble);
                dialogBubble.RegisterCallback<GeometryChangedEvent>(_ => PositionDialogBubble());
            }
            // The stored anchor lets PositionDialogBubble recompute placement whenever the
            // bubble's size changes.
            dialogAnchorX = panel.x;
            dialogAnchorY = panel.y;
            dialogAnchorIsPlayer = isPlayerCard;
            dialogBubble.text = text;
            dialogBubble.style.left = panel.x;
            dialogBubble.style.top = panel.y + (isPlayerCard ? -DIALOG_CARD_GAP : DIALOG_CARD_GAP);
            dialogBubble.style.display = DisplayStyle.Flex;
            dialogTail.style.display = DisplayStyle.Flex;
            // Pausing the pending hide gives each new dialog the full 4000 delay; locals are
            // captured so the hide closure acts on these elements.
            dialogHide?.Pause();
            var bubble = dialogBubble;
            var tail = dialogTail;
            dialogHide = UITK.Once(dialogBubble, () => {
                bubble.style.display = DisplayStyle.None;
                tail.style.display = DisplayStyle.None;
            }, 4000);
        }

        void PositionDialogBubble() {
            if (dialogTail == null || dialogBubble == null
                || dialogBubble.resolvedStyle.display == DisplayStyle.None) return;
            var b = dialogBubble.worldBound;
            var rootR = root.worldBound;
            float halfW = b.width * 0.5f, halfH = b.height * 0.5f;
            // Until the bubble has a laid-out size, placement waits for the next geometry change.
            if (halfW <= 1f || halfH <= 1f) return;
            // cx is the bubble centre, kept at least 8 from either edge of the root; player cards
            // place it above the anchor and opponent cards below.
            float cx = Mathf.Clamp(dialogAnchorX, halfW + 8f, rootR.width - halfW - 8f);
            float y = dialogAnchorIsPlayer
                ? dialogAnchorY - DIALOG_CARD_GAP - 8f - halfH
                : dialogAnchorY + DIALOG_CARD_GAP + 8f + halfH;
            // Styles are written only when they are more than half a pixel off, because each write
            // can raise GeometryChangedEvent and call this method again.
            if (Mathf.Abs(dialogBubble.style.left.value.value - cx) > 0.5f)
                dialogBubble.style.left = cx;
            if (Mathf.Abs(dialogBubble.style.top.value.value - y) > 0.5f)
                dialogBubble.style.top = y;

            // pcx and pcy are the bubble's top-left corner; the tail stays between 10 and width −
            // 24 from that corner, on the bottom edge for the player and the top edge for the
            // opponent.
            float pcx = cx - halfW;
            float pcy = y - halfH;
            dialogTail.style.left = Mathf.Clamp(
                dialogAnchorX - 7f, pcx + 10f, pcx + b.width - 24f);
            dialogTail.style.top = dialogAnchorIsPlayer
                ? pcy + b.height - 7f
                : pcy - 7f;
        }

        void SpawnFloatText(Vector2 panelPos, string text, RiftFXsUI.TEXT_COLOR color,
                            bool goUp, float scale) {
            var el = UITK.L("rhud-fx " + ColorClass(color), text);
            el.pickingMode = PickingMode.Ignore;
            el.style.position = Position.Absolute;
            el.style.translate = FxCenter;
            el.style.left = panelPos.x;
            // The end position is shifted by StackOffset, upward when goUp is set and downward
            // otherwise.
            float endY = panelPos.y + (goUp ? -1f : 1f) * RiftNumberMotion.StackOffset(panelPos);
            el.style.top = endY;
            int tier = RiftNumberMotion.Tier(text);
            // The size is 8 × max(0.5, scale) × (1 + tier × 0.12) before clamping; scale 2 at tier
            // 1 gives 17.92.
            el.style.fontSize = Mathf.Clamp(8f * Mathf.Max(0.5f, scale) * (1f + tier * 0.12f), 10f, DIALOG_CARD_GAP);
            root.Add(el);
            RiftNumberMotion.Float(el, endY, goUp, tier);
        }

        /// <summary>
        /// Any colour not listed maps to "normal".
        /// </summary>
        static string ColorClass(RiftFXsUI.TEXT_COLOR c) {
            switch (c) {
                case RiftFXsUI.TEXT_COLOR.DECREMENT: return "dec";
                case RiftFXsUI.TEXT_COLOR.INCREMENT: return "inc";
                case RiftFXsUI.TEXT_COLOR.DEC_PV1:   return "hit";
                case RiftFXsUI.TEXT_COLOR.POISON_V4: return "poison";
                default:                             return "normal";
            }
        }

        void BuildBanner() {
            banner = UITK.E("rhud-banner-wrap");
            bannerLbl = UITK.L("rhud-banner komik");
            bannerFigure = UITK.L("rhud-banner rhud-banner-figure komik");
            banner.Add(bannerLbl);
            banner.Add(bannerFigure);
            // The banner starts hidden, holding its text label and figure label together.
            banner.style.display = DisplayStyle.None;
            root.Add(banner);
        }
    }
}
