/*
 * Draws short-lived HUD effects on a UI Toolkit root, each pinned to a world position: a fighter
 * speech bubble, a red defeat glow, a glitch burst, a perk "punch" stamp, and text tags that
 * follow carousel cards. Each effect projects its world point to panel coordinates through
 * WorldAnchor and does nothing if the view is not built, the root is missing, or the point cannot
 * be projected. Bubbles, glitches and perk stamps remove themselves when their animation or
 * scheduler finishes. Card tags are kept in cardTags, keyed by card transform, and one repeating
 * 16 ms tick repositions them, drops tags whose card or anchor was destroyed, and arms pending
 * tags once neither the map nor a dimensional transition covers the stage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI {
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud {
        /// <summary>
        /// Panel pixels by which the bubble's top edge is raised above the projected world point.
        /// </summary>
        private const float FighterBubbleGap = 56f;

        /// <summary>
        /// Only one fighter bubble exists at a time; these keep the current bubble and its pending
        /// fade-out so a new bubble or HideFighterBubble can cancel both.
        /// </summary>
        private VisualElement fighterBubble;
        private IVisualElementScheduledItem fighterBubbleHide;

        public void ShowFighterBubble(string text, Vector3 worldPos, bool big, int holdMs = 1800) {
            if (!built || root == null) return;
            // While HoldUntilMapGone returns true, the call is handed over as a closure that
            // repeats it with the same arguments, and nothing is shown now.
            if (HoldUntilMapGone(() => ShowFighterBubble(text, worldPos, big, holdMs))) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out Vector2 p)) return;
            // Drops the previous bubble and pauses its scheduled fade so the old timer cannot act
            // after it is replaced.
            fighterBubble?.RemoveFromHierarchy();
            fighterBubbleHide?.Pause();
            VisualElement b = UITK.E("rhud-bubble" + (big ? " big" : ""));
            b.pickingMode = PickingMode.Ignore;
            b.Add(UITK.L("rhud-bubble-t" + (big ? " komik" : ""), text));
            VisualElement tail = UITK.E("rhud-bubble-tail");
            tail.pickingMode = PickingMode.Ignore;
            b.Add(tail);
            b.style.left = p.x;
            b.style.top = p.y - FighterBubbleGap;
            root.Add(b);
            fighterBubble = b;
            // Once the bubble's size is known, its centre is clamped to stay 8 px inside the panel
            // and the tail is moved back toward the anchor; e.g. width 200, p.x 50, panel 1000
            // gives cx 108, bubble left edge 8, tail left 50-8-10 = 32 (kept within 14..166).
            b.RegisterCallback<GeometryChangedEvent>(_ => {
                Rect panel = root.worldBound, bb = b.worldBound;
                float half = bb.width * 0.5f;
                float cx = Mathf.Clamp(p.x, half + 8f, panel.width - half - 8f);
                // Left is only rewritten when it is off by more than half a pixel, so the relayout
                // this write causes settles instead of re-triggering on tiny differences.
                if (Mathf.Abs(b.style.left.value.value - cx) > 0.5f) b.style.left = cx;
                tail.style.left = Mathf.Clamp(p.x - (cx - half) - 10f, 14f, bb.width - 34f);
            });
            // 260 ms pop: scale grows from 0.2 to 1.08 over the first 60% of t, then settles to 1,
            // while opacity reaches full by 30%.
            b.experimental.animation.Start(0f, 1f, 260, (e, t) => {
                float s = t < 0.6f ? Mathf.Lerp(0.2f, 1.08f, t / 0.6f) : Mathf.Lerp(1.08f, 1f, (t - 0.6f) / 0.4f);
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                e.style.opacity = Mathf.Clamp01(t / 0.3f);
            }).Ease(Easing.OutQuad);
            // With holdMs of zero or less no hide is scheduled, and the bubble stays until
            // HideFighterBubble or the next ShowFighterBubble removes it.
            if (holdMs > 0)
                fighterBubbleHide = UITK.Once(b, () => b.experimental.animation
                    .Start(1f, 0f, 160, (e, t) => e.style.opacity = t)
                    .OnCompleted(() => b.RemoveFromHierarchy()), holdMs);
        }

        public void HideFighterBubble() {
            fighterBubbleHide?.Pause();
            fighterBubble?.RemoveFromHierarchy();
            fighterBubble = null;
        }

        private VisualElement aura;
        private IVisualElementScheduledItem auraPulse;
        private static Texture2D auraTex;

        public void FlashDefeatAura() => SetDefeatAura(true, KO_HOLD_MS);

        /// <summary>
        /// Creates the aura element on first use and reuses it. on=false just hides it. on=true
        /// starts a 16 ms pulse that runs until SetDefeatAura(false) when forMs is 0, or stops
        /// itself after forMs.
        /// </summary>
        public void SetDefeatAura(bool on, int forMs = 0) {
            if (!built || root == null) return;
            if (aura == null) {
                aura = UITK.E("rhud-aura");
                aura.pickingMode = PickingMode.Ignore;
                aura.style.backgroundImage = new StyleBackground(AuraTexture());
                // Inserted at index 0 so it is drawn beneath every other HUD element on the root.
                root.Insert(0, aura);
            }
            auraPulse?.Pause();
            if (!on) {
                aura.style.opacity = 0f;
                return;
            }
            // Real time since startup keeps the pulse running at the same speed when the game's
            // time scale changes.
            float t0 = Time.realtimeSinceStartup;
            auraPulse = aura.schedule.Execute(() => {
                float t = Time.realtimeSinceStartup - t0;
                float fadeIn = Mathf.Clamp01(t / 0.18f);
                float breathe = 0.75f + 0.25f * Mathf.Sin(t * 4.5f);
                // Opacity is fade-in (0.18 s) times a 0.5..1.0 breathing wave times a fade-out
                // over the last 0.4 s; e.g. forMs 1000 at t 0.8 s gives fadeOut (1.0-0.8)/0.4 =
                // 0.5.
                float fadeOut = forMs > 0 ? Mathf.Clamp01((forMs / 1000f - t) / 0.4f) : 1f;
                aura.style.opacity = fadeIn * breathe * fadeOut;
                if (forMs > 0 && t > forMs / 1000f) {
                    aura.style.opacity = 0f;
                    auraPulse.Pause();
                }
            }).Every(16);
        }

        /// <summary>
        /// Builds the 64x64 glow texture once and caches it in the static field; DontSave keeps it
        /// out of saved scenes.
        /// </summary>
        internal static Texture2D AuraTexture() {
            if (auraTex != null) return auraTex;
            const int N = 64;
            auraTex = new Texture2D(N, N, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    // dx is measured from the horizontal centre and dy from row 0. Scaling dx² by
                    // 0.6 stretches the falloff into an ellipse wider than it is tall.
                    float dx = (x + 0.5f) / N - 0.5f, dy = (y + 0.5f) / N;
                    float d = Mathf.Sqrt(dx * dx * 0.6f + dy * dy);
                    float a = Mathf.Clamp01(1f - d / 0.85f);
                    // Alpha falls quadratically to zero at distance 0.85; e.g. d 0.425 gives a 0.5
                    // and alpha 0.25*210, about 52.
                    px[y * N + x] = new Color32(224, 38, 44, (byte)(a * a * 210f));
                }
            auraTex.SetPixels32(px);
            auraTex.Apply();
            return auraTex;
        }

        /// <summary>
        /// The glitch box is size wide and 1.3*size tall, centred horizontally on the point with
        /// the point 65% of the way down. It is skipped when RiftGlitchesOn is false.
        /// </summary>
        public void ShowGlitchAt(Vector3 worldPos, float size = 220f) {
            if (!built || root == null || !RiftGlitchesOn) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out Vector2 p)) return;
            VisualElement g = UITK.E("rhud-glitch");
            g.pickingMode = PickingMode.Ignore;
            g.style.left = p.x - size * 0.5f;
            g.style.top = p.y - size * 0.65f;
            g.style.width = size;
            g.style.height = size * 1.3f;
            VisualElement frame = UITK.E("rhud-glitch-frame");
            g.Add(frame);
            VisualElement[] slices = new VisualElement[8];
            string[] cls = { "red", "cyan", "white", "red", "cyan", "yellow", "white", "cyan" };
            for (int i = 0; i < slices.Length; i++) {
                slices[i] = UITK.E("rhud-glitch-s " + cls[i]);
                g.Add(slices[i]);
            }
            root.Add(g);
            int step = 0;
            // Declared before assignment so the tick's own closure can pause itself.
            IVisualElementScheduledItem tick = null;
            tick = g.schedule.Execute(() => {
                if (++step > 12) { tick.Pause(); g.RemoveFromHierarchy(); return; }
                // Steps 1–9 draw at full strength, then f falls to 0.67, 0.33 and 0 at steps
                // 10–12. Step 13 removes the element, about 400 ms after the first tick.
                float f = step < 9 ? 1f : (12 - step) / 3f;
                frame.style.opacity = (step % 2 == 0 ? 0.55f : 0.25f) * f;
                frame.style.translate = new Translate(UnityEngine.Random.Range(-10f, 10f), 0f);
                for (int i = 0; i < slices.Length; i++) {
                    VisualElement s = slices[i];
                    s.style.top = Length.Percent(UnityEngine.Random.Range(0f, 90f));
                    s.style.height = Length.Percent(UnityEngine.Random.Range(4f, 14f));
                    s.style.left = UnityEngine.Random.Range(-size * 0.3f, size * 0.2f);
                    s.style.width = Length.Percent(UnityEngine.Random.Range(50f, 130f));
                    s.style.opacity = f;
                }
            }).Every(33);
        }

        /// <summary>
        /// Adds a flash element that fades from 0.45 to 0 in 220 ms, plus a rotated text stamp at
        /// the projected point. An empty label falls back to the localized "Perk".
        /// </summary>
        public void ShowPerkPunch(Vector3 worldPos, string label) {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out Vector2 p)) return;
            VisualElement flash = UITK.E("rhud-flash");
            flash.pickingMode = PickingMode.Ignore;
            root.Add(flash);
            flash.experimental.animation.Start(0.45f, 0f, 220,
                (e, v) => e.style.opacity = v).OnCompleted(() => flash.RemoveFromHierarchy());
            VisualElement pow = UITK.E("rhud-perkpow");
            pow.pickingMode = PickingMode.Ignore;
            pow.Add(UITK.RichText("rhud-perkpow-t komik", string.IsNullOrEmpty(label) ? global::T._("Perk") : label, 30));
            pow.style.left = p.x; pow.style.top = p.y;
            root.Add(pow);
            // With linear easing, ms is elapsed time. Phases: 0–200 ms pop (scale 0.2 to 1.3 to 1,
            // rotation -30° to -8°), 200–2820 ms wobble, 2820–3000 ms growth to 1.5 scale while
            // fading out.
            pow.experimental.animation.Start(0f, 1f, 3000, (e, t) => {
                float ms = t * 3000f;
                float scale, rot, opacity = 1f;
                if (ms < 200f) {
                    float u = ms / 200f;
                    scale = u < 0.7f ? Mathf.Lerp(0.2f, 1.3f, u / 0.7f) : Mathf.Lerp(1.3f, 1f, (u - 0.7f) / 0.3f);
                    rot = Mathf.Lerp(-30f, -8f, u);
                } else if (ms < 200f + 2620f) {
                    float v = (ms - 200f) / 620f;
                    // The wobble amplitude decays to zero 1400 ms after the pop (at 1600 ms), so
                    // the stamp then holds still at scale 1 and -8° until the exit phase.
                    float wob = Mathf.Clamp01(1f - (ms - 200f) / 1400f);
                    scale = 1f + 0.04f * Mathf.Sin(v * Mathf.PI * 4f) * wob;
                    rot = -8f + 3f * Mathf.Sin(v * Mathf.PI * 3f) * wob;
                } else {
                    float w = (ms - 200f - 2620f) / 180f;
                    scale = Mathf.Lerp(1f, 1.5f, w);
                    rot = -8f;
                    opacity = 1f - w;
                }
                e.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
                e.style.rotate = new StyleRotate(new Rotate(new Angle(rot)));
                e.style.opacity = opacity;
            }).Ease(Easing.Linear).OnCompleted(() => pow.RemoveFromHierarchy());
        }

        // ── Card tags (cartouches flottants sur les cartes du carrousel) ──
        private const long CARD_TAG_SHOW_MS = 3000;
        private const long CARD_TAG_FOLD_MS = 220;
        private const float CARD_TAG_INFO_SIZE = 16f;
        private const float CARD_TAG_INFO_GAP = 2f;
        /// <summary>
        /// One shared repeating tick that runs UpdateCardTags; SetCardTag creates it the first time
        /// it finds it null.
        /// </summary>
        private IVisualElementScheduledItem cardTagTick;

        /// <summary>
        /// Reuses the card's existing tag unless its element is detached from any panel, in which
        /// case a new tag element and info button are built. Calling again with unchanged text only
        /// updates the anchor and position, so the tag's state is not reset.
        /// </summary>
        public void SetCardTag(Transform card, Transform anchor, string text, CardTagKind kind) {
            if (!built || root == null || card == null || anchor == null) return;
            if (!cardTags.TryGetValue(card, out CardTag t) || t.El.panel == null) {
                VisualElement el = UITK.E("rhud-ctag");
                el.pickingMode = PickingMode.Ignore;
                root.Add(el);
                t = new CardTag { Card = card, El = el };
                Label info = UITK.L("rhud-ctag-i fas", "\uF129"); // fa-info
                info.style.display = DisplayStyle.None;
                // Copied to a local so the click handler keeps this exact CardTag.
                CardTag tag = t;
                UITK.OnClick(info, () => ReplayCardTag(tag));
                root.Add(info);
                t.Info = info;
                cardTags[card] = t;
            }
            t.Anchor = anchor;
            if (t.Text == text) {
                PlaceCardTag(t);
                return;
            }
            t.Text = text;
            t.Gone = false;
            t.Armed = false;
            t.El.style.opacity = 1f;
            // When the stage is covered, arming waits for UpdateCardTags to see it uncovered.
            if (!StageCovered) ArmCardTag(t);
            // Any kind other than Bonus or Malus clears both classes.
            t.El.EnableInClassList("bonus", kind == CardTagKind.Bonus);
            t.El.EnableInClassList("malus", kind == CardTagKind.Malus);
            t.Info.EnableInClassList("bonus", kind == CardTagKind.Bonus);
            t.Info.EnableInClassList("malus", kind == CardTagKind.Malus);
            t.El.Clear();
            t.El.Add(UITK.RichText("rhud-ctag-t komik", text, 20));
            PlaceCardTag(t);
            if (cardTagTick == null) cardTagTick = root.schedule.Execute(UpdateCardTags).Every(16);
        }

        public void RemoveCardTag(Transform card) {
            if (card == null || !cardTags.TryGetValue(card, out CardTag t)) return;
            t.El.RemoveFromHierarchy();
            t.Info?.RemoveFromHierarchy();
            cardTags.Remove(card);
        }

        /// <summary>
        /// Runs every 16 ms. Destroyed cards or anchors compare equal to null in Unity, so their
        /// tags are removed from the panel and their keys collected.
        /// </summary>
        private void UpdateCardTags() {
            deadCardTags.Clear();
            foreach (KeyValuePair<Transform, CardTag> kv in cardTags) {
                CardTag t = kv.Value;
                if (kv.Key == null || t.Anchor == null) {
                    t.El.RemoveFromHierarchy();
                    t.Info?.RemoveFromHierarchy();
                    deadCardTags.Add(kv.Key);
                    continue;
                }
                if (!t.Armed && !StageCovered) ArmCardTag(t);
                PlaceCardTag(t);
            }
            // Keys are removed after the loop because changing a Dictionary while enumerating it
            // throws.
            foreach (Transform k in deadCardTags) cardTags.Remove(k);
        }

        /// <summary>
        /// True while the map is shown or a dimensional transition is running; card tags do not arm
        /// during this time.
        /// </summary>
        private bool StageCovered => mapShown
            || (DimensionalTransitionManager.Instance != null && DimensionalTransitionManager.Instance.IsRunning);
    }
}
