/*
 * Plays the fight HUD's knockout effects, its draggable coach speech bubble and its short-lived
 * floating effects (damage numbers, stamps, flair bands, orbs) on a shared effects layer under the
 * root. A knockout runs in three steps: KoSlowMotion halves Time.timeScale, KoFinale schedules the
 * ease back to normal speed and a darkening veil, and MendLifebars or EndKoFinale clear that state
 * and restore full speed. The coach bubble is built on first use and reused after that, and
 * coachOnTap, coachWaits and coachHide link showing, tapping, dragging and auto-hiding. Each
 * effect checks AnimationsOff and a live layer first, and each animated element removes itself
 * from the hierarchy when its animation ends.
 */
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UIElements = UnityEngine.UIElements;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Covers the bar's on-screen rect with nine shards that fly apart. The bar's world bounds
        /// are turned into the layer's local space so the shards line up with it. Shards cycle
        /// plain, red, ink by index. Sideways speed has a spread of (i - 4) * 45, which pushes the
        /// end shards outward (shard 0 gets -180 and shard 8 gets +180) before the random jitter is
        /// added.
        /// </summary>
        private void BreakLife(VisualElement layer, VisualElement bar, bool socket, float pace = 1f)
        {
            Rect wb = bar.worldBound;
            Vector2 tl = layer.WorldToLocal(wb.position);
            Vector2 br = layer.WorldToLocal(wb.max);
            if (socket) bar.AddToClassList("broken");
            float segW = (br.x - tl.x) / 9f;
            float segH = br.y - tl.y;
            for (int i = 0; i < 9; i++)
            {
                VisualElement shard = UITK.E("cfx-shard" + (i % 3 == 1 ? " red" : i % 3 == 2 ? " ink" : ""));
                shard.pickingMode = PickingMode.Ignore;
                shard.style.position = Position.Absolute;
                shard.style.left = tl.x + i * segW;
                shard.style.top = tl.y;
                shard.style.width = segW;
                shard.style.height = segH;
                layer.Add(shard);
                float vx = UnityEngine.Random.Range(-160f, 160f) + (i - 4f) * 45f;
                float vy = UnityEngine.Random.Range(-460f, -200f);
                float spin = UnityEngine.Random.Range(-600f, 600f);
                // Lifetime is 650 to 950 ms, scaled by pace, so a pace of 2 doubles the on-screen
                // time.
                int ms = Mathf.RoundToInt(UnityEngine.Random.Range(650, 950) * pace);
                shard.experimental.animation.Start(0f, 1f, ms, (e, t) =>
                {
                    // s is elapsed seconds divided by pace, so each shard follows the same arc at
                    // any pace, only slower. With gravity of 700 px/s², at s = 0.5 the shard has
                    // dropped 175 px from its launch height change.
                    float s = t * ms / 1000f / pace;
                    e.style.translate = new Translate(vx * s, vy * s + 700f * s * s);
                    e.style.rotate = new Rotate(new Angle(spin * s));
                    e.style.opacity = 1f - t * t;
                }).Ease(Easing.Linear).OnCompleted(() => shard.RemoveFromHierarchy());
            }
        }

        /// <summary>
        /// Only one KO banner exists at a time: an earlier banner is removed and koCall tracks the
        /// current one. The timeline is always measured in 1570 phase units, and pace only
        /// stretches real time.
        /// </summary>
        private void SlamKO(VisualElement layer, float pace = 1f)
        {
            koCall?.RemoveFromHierarchy();
            VisualElement ko = UITK.E("cfx-ko");
            ko.pickingMode = PickingMode.Ignore;
            ko.Add(UITK.L("cfx-ko-t komik", global::T._("K.O") + "!"));
            layer.Add(ko);
            koCall = ko;
            int ms = Mathf.RoundToInt(1570f * pace);
            ko.experimental.animation.Start(0f, 1f, ms, (e, t) =>
            {
                // Phases run as follows: 0 to 180 slam in from a large, tilted state; 180 to 270
                // overshoot to 1.08 and settle back to 1; 270 to 1370 hold with a decaying shake;
                // 1370 to 1570 grow and fade out.
                float ph = t * 1570f;
                float scale;
                float rot = -6f;
                float opacity = 1f;
                float shakeX = 0f;
                float shakeY = 0f;
                if (ph < 180f)
                {
                    float u = ph / 180f;
                    u *= u;
                    scale = Mathf.Lerp(3.2f, KO_VEIL_ALPHA, u);
                    rot = Mathf.Lerp(-22f, -6f, u);
                    // The banner reaches full opacity after the first 60 phase units of the slam.
                    opacity = Mathf.Clamp01(ph / 60f);
                }
                else if (ph < 270f)
                {
                    float u = (ph - 180f) / 90f;
                    scale = u < 0.5f ? Mathf.Lerp(KO_VEIL_ALPHA, 1.08f, u * 2f) : Mathf.Lerp(1.08f, 1f, (u - 0.5f) * 2f);
                }
                else if (ph < 1370f)
                {
                    // hold counts from the start of the hold phase (ph - 270). The shake amplitude
                    // falls from 4 px to 0 over 450 units, so at ph = 495 the amplitude is 2 px.
                    // After ph = 720 there is no shake.
                    float hold = ph - 180f - 90f;
                    float amp = Mathf.Clamp01(1f - hold / 450f) * 4f;
                    shakeX = UnityEngine.Random.Range(-amp, amp);
                    shakeY = UnityEngine.Random.Range(-amp, amp);
                    scale = 1f;
                }
                else
                {
                    // u goes from 0 to 1 over the last 200 units, which ends exactly at 1570.
                    float u = (ph - 1370f) / 200f;
                    scale = Mathf.Lerp(1f, 1.45f, u);
                    opacity = 1f - u;
                }
                e.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
                e.style.rotate = new Rotate(new Angle(rot));
                e.style.translate = new Translate(shakeX, shakeY);
                e.style.opacity = opacity;
            }).Ease(Easing.Linear).OnCompleted(() =>
            {
                // A newer banner may already have replaced koCall, so the field is cleared only
                // when it still points to this one.
                if (koCall == ko) koCall = null;
                ko.RemoveFromHierarchy();
            });
        }

        /// <summary>
        /// Clears the broken look from both sides' bars and pills, then ends any running KO slow
        /// motion and veil.
        /// </summary>
        private void MendLifebars()
        {
            player?.lifebar?.RemoveFromClassList("broken");
            opponent?.lifebar?.RemoveFromClassList("broken");
            player?.lifePill?.RemoveFromClassList("broken");
            opponent?.lifePill?.RemoveFromClassList("broken");
            EndKoFinale();
        }

        public void KoSlowMotion()
        {
            // Any pending ease back to normal speed is paused first so that it does not overwrite
            // the 0.5 scale.
            if (AnimationsOff || root == null) return;
            koTimeItem?.Pause();
            UnityEngine.Time.timeScale = 0.5f;
        }

        /// <summary>
        /// With animations off, the method only restores normal speed. Otherwise it holds the slow
        /// motion for 432 ms, then EaseTimeBack brings timeScale back to 1.
        /// </summary>
        public void KoFinale()
        {
            if (root == null) return;
            if (AnimationsOff)
            {
                UnityEngine.Time.timeScale = 1f;
                return;
            }
            int holdMs = 432;
            koTimeItem?.Pause();
            koTimeItem = root.schedule.Execute(EaseTimeBack).StartingIn(holdMs);
            koVeil?.RemoveFromHierarchy();
            VisualElement veil = UITK.E("cfx-ko-veil");
            veil.pickingMode = PickingMode.Ignore;
            veil.style.opacity = 0f;
            // The veil goes just below the result panel when that panel is a direct child of root,
            // so results stay visible above it. Otherwise the veil is added on top.
            int at = resultPanel != null && resultPanel.parent == root ? root.IndexOf(resultPanel) : root.childCount;
            root.Insert(at, veil);
            koVeil = veil;
            int veilDelay = 1488;
            // The veil stays invisible for 1488 ms and then fades up to KO_VEIL_ALPHA.
            veil.schedule.Execute(() => veil.experimental.animation.Start(0f, KO_VEIL_ALPHA, KO_VEIL_MS, (e, v) => e.style.opacity = v)
                .Ease(Easing.OutQuad)).StartingIn(veilDelay);
        }

        /// <summary>
        /// Starts from whatever timeScale is current and lerps it to 1 over 260 ms of real time,
        /// ticking every 16 ms. Real time is used because scaled time runs slow here. The repeating
        /// item pauses itself at u = 1, and koTimeItem refers to it so that EndKoFinale or
        /// KoSlowMotion can stop it.
        /// </summary>
        private void EaseTimeBack()
        {
            float from = UnityEngine.Time.timeScale;
            float t0 = UnityEngine.Time.realtimeSinceStartup;
            koTimeItem = root.schedule.Execute(() =>
            {
                float u = Mathf.Clamp01((UnityEngine.Time.realtimeSinceStartup - t0) * 1000f / 260f);
                UnityEngine.Time.timeScale = Mathf.Lerp(from, 1f, u);
                if (u >= 1f) koTimeItem?.Pause();
            }).Every(16);
        }

        private void EndKoFinale()
        {
            koTimeItem?.Pause();
            koTimeItem = null;
            // Only a slowed scale is reset, so a timeScale above 1 set somewhere else is left as
            // it is.
            if (UnityEngine.Time.timeScale < 1f) UnityEngine.Time.timeScale = 1f;
            koVeil?.RemoveFromHierarchy();
            koVeil = null;
            RestoreShatteredAvatars();
        }

        /// <summary>
        /// Does nothing before the HUD is built. A seconds value of 0 or less means the bubble
        /// stays until tapped and shows the continue hint. Otherwise it hides itself after that
        /// many seconds.
        /// </summary>
        public void ShowCoachDialog(string text, float seconds, Action onTap)
        {
            if (!built || root == null) return;
            EnsureCoachBubble();
            string rich = HtmlToRich(text);
            // Text containing a sprite tag is shown through the rich-text host instead of the
            // plain label, and only one of the two is displayed.
            bool hasSprite = rich.Contains("<sprite");
            coachText.text = hasSprite ? "" : rich;
            coachText.style.display = hasSprite ? DisplayStyle.None : DisplayStyle.Flex;
            coachRich.Clear();
            if (hasSprite) coachRich.Add(UITK.RichText("chud-coach-rich", rich, 18));
            coachRich.style.display = hasSprite ? DisplayStyle.Flex : DisplayStyle.None;
            coachOnTap = onTap;
            coachWaits = seconds <= 0f;
            coachNext.style.display = coachWaits ? DisplayStyle.Flex : DisplayStyle.None;
            // The bubble reappears at the last position the user dragged it to.
            coachBubble.style.translate = new Translate(coachOffset.x, coachOffset.y);
            coachBubble.style.display = DisplayStyle.Flex;
            coachBubble.AddToClassList("pre");
            VisualElement el = coachBubble;
            // The "pre" class is removed 20 ms later, so the bubble is first displayed with its
            // "pre" styling and then changes away from it.
            UITK.Once(el, () => el.RemoveFromClassList("pre"), 20);
            coachTalk?.Play();
            coachHide?.Pause();
            // Any earlier auto-hide is cancelled first, so showing a new line never lets an old
            // timer hide it early.
            coachHide = coachWaits ? null : UITK.Once(coachBubble, HideCoachDialog, Mathf.RoundToInt(seconds * 1000f));
        }

        public void HideCoachDialog()
        {
            coachHide?.Pause();
            coachTalk?.Stop();
            coachOnTap = null;
            if (coachBubble != null) coachBubble.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Builds the layer, bubble, face, text hosts, hint and grip once. The pointer handlers
        /// turn a press and release into either a tap or a drag.
        /// </summary>
        private void EnsureCoachBubble()
        {
            if (coachBubble != null) return;
            VisualElement layer = UITK.E("chud-coach-layer");
            layer.pickingMode = PickingMode.Ignore;
            root.Add(layer);
            coachBubble = UITK.E("chud-coach");
            coachFace = UITK.E("chud-coach-face");
            coachFace.pickingMode = PickingMode.Ignore;
            coachBubble.Add(coachFace);
            VisualElement body = UITK.E("chud-coach-body");
            body.pickingMode = PickingMode.Ignore;
            Label name = UITK.L("chud-coach-name komik", "KATE");
            name.pickingMode = PickingMode.Ignore;
            body.Add(name);
            coachText = UITK.L("chud-coach-text", "");
            coachText.enableRichText = true;
            coachText.pickingMode = PickingMode.Ignore;
            body.Add(coachText);
            coachRich = UITK.E("chud-coach-rich-host");
            coachRich.pickingMode = PickingMode.Ignore;
            body.Add(coachRich);
            coachNext = UITK.L("chud-coach-next", global::T._("Tap to continue") + " ›");
            coachNext.pickingMode = PickingMode.Ignore;
            body.Add(coachNext);
            coachBubble.Add(body);
            Label grip = UITK.L("fas chud-coach-grip", "\uF58E");
            grip.pickingMode = PickingMode.Ignore;
            coachBubble.Add(grip);
            layer.Add(coachBubble);
            coachBubble.style.display = DisplayStyle.None;
            coachBubble.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                coachDragging = true;
                coachMoved = false;
                coachDragStart = e.position;
                coachOffsetStart = coachOffset;
                // Capturing the pointer keeps move and up events coming to the bubble even after
                // the finger leaves it.
                PointerCaptureHelper.CapturePointer(coachBubble, e.pointerId);
            });
            coachBubble.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!coachDragging || !PointerCaptureHelper.HasPointerCapture(coachBubble, e.pointerId)) return;
                Vector2 d = (Vector2)e.position - coachDragStart;
                // Movement under 8 px still counts as a tap. Once the threshold is passed, the
                // gesture stays a drag.
                if (!coachMoved && d.magnitude < 8f) return;
                coachMoved = true;
                coachOffset = ClampCoach(coachOffsetStart + d);
                coachBubble.style.translate = new Translate(coachOffset.x, coachOffset.y);
                // Dragging cancels the auto-hide so the bubble does not vanish while it is held.
                coachHide?.Pause();
            });
            coachBubble.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!PointerCaptureHelper.HasPointerCapture(coachBubble, e.pointerId)) return;
                PointerCaptureHelper.ReleasePointer(coachBubble, e.pointerId);
                coachDragging = false;
                e.StopPropagation();
                if (coachMoved)
                {
                    // After a drag, a timed bubble gets a fresh 4 s before hiding. A drag never
                    // fires the tap action.
                    if (!coachWaits) coachHide = UITK.Once(coachBubble, HideCoachDialog, 4000);
                    return;
                }
                coachOnTap?.Invoke();
            });
            coachTalk = new KateTalk.Flipbook(coachFace);
        }

        /// <summary>
        /// Limits the offset to half the spare room on each axis. For example, a 1000 px wide root
        /// and a 400 px wide bubble give a horizontal limit of ±300. When the bubble is as large as
        /// the root or larger, the limit is 0.
        /// </summary>
        private Vector2 ClampCoach(Vector2 offset)
        {
            Rect rootWb = root.worldBound;
            Rect wb = coachBubble.worldBound;
            float mx = Mathf.Max(0f, (rootWb.width - wb.width) / 2f);
            float my = Mathf.Max(0f, (rootWb.height - wb.height) / 2f);
            return new Vector2(Mathf.Clamp(offset.x, -mx, mx), Mathf.Clamp(offset.y, -my, my));
        }

        /// <summary>
        /// Converts a small subset of HTML into rich-text markup. The order matters: line and
        /// paragraph breaks come first, then colour spans, bold and italic tags and list bullets,
        /// then all remaining tags are removed before entities are decoded. For example,
        /// "&lt;strong&gt;Hi&lt;/strong&gt;" becomes "&lt;b&gt;Hi&lt;/b&gt;".
        /// </summary>
        public static string HtmlToRich(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string t = html.Replace("\r\n", "\n").Replace("\\n", "\n");
            t = BrRx.Replace(t, "\n");
            t = ParaRx.Replace(t, "\n\n");
            t = ColorSpanRx.Replace(t, m => "<color=" + m.Groups[1].Value + ">" + m.Groups[2].Value + "</color>");
            // The first captured group is put back between "<" and the new tag name, so the
            // matching opening and closing forms both carry over.
            t = StrongRx.Replace(t, m => "<" + m.Groups[1].Value + "b>");
            t = EmRx.Replace(t, m => "<" + m.Groups[1].Value + "i>");
            t = LiRx.Replace(t, "\n• ");
            t = OtherTagRx.Replace(t, "");
            // Decoding entities can produce a literal "<" from text such as "&lt;". Every "<" then
            // gets a zero-width space after it, so no decoded text is read as a rich-text tag.
            t = System.Net.WebUtility.HtmlDecode(t).Replace("<", "<\u200B");
            // The zero-width space is removed again only in front of the listed tag names, so
            // those remain active rich-text tags.
            t = Regex.Replace(t, @"<\u200B(/?(?:b|i|u|s|color|size|sprite|link)\b)", "<$1");
            t = SpacesRx.Replace(t, " ");
            // Runs of blank lines collapse to one empty line, and the final Trim drops leading and
            // trailing breaks left by removed paragraphs.
            t = BlankLinesRx.Replace(t, "\n\n");
            return t.Trim();
        }

        /// <summary>
        /// Forwards to static state on FightHud, so every HUD instance reads and writes the same
        /// value.
        /// </summary>
        public static bool SuspenseEnabled
        {
            get => FightHud.SuspenseEnabled;
            set => FightHud.SuspenseEnabled = value;
        }

        /// <summary>
        /// Set each time a floating effect, stamp or flair is spawned, using real time since
        /// startup.
        /// </summary>
        public static float LastFxRealtime
        {
            get => FightHud.LastFxRealtime;
            set => FightHud.LastFxRealtime = value;
        }

        public static bool AnimationsOff => FightHud.AnimationsOff;

        /// <summary>
        /// Returns the cached layer when it is still attached. A detached layer is added to root
        /// again, or created first if there is none. Returns null with no root, and every caller
        /// returns early in that case.
        /// </summary>
        private VisualElement EnsureFxLayer()
        {
            if (fxLayer != null && fxLayer.parent != null) return fxLayer;
            if (root == null) return null;
            if (fxLayer == null)
            {
                fxLayer = UITK.E("cfx-layer");
                fxLayer.pickingMode = PickingMode.Ignore;
            }
            root.Add(fxLayer);
            return fxLayer;
        }

        /// <summary>
        /// Projects a world point through the fight camera into the effects layer's panel space. It
        /// returns false when there is no layer or the projection fails.
        /// </summary>
        private bool CardWorldToPanel(Vector3 world, out Vector2 p)
        {
            p = default;
            VisualElement layer = EnsureFxLayer();
            if (layer == null) return false;
            return WorldAnchor.WorldToPanel(FightCam, world, layer, out p);
        }

        /// <summary>
        /// Shows a one-second floating label at a panel position, with an optional suffix separated
        /// by two spaces.
        /// </summary>
        public void FxFloatDelta(Vector2 panelPos, string text, Color color, string smallSuffix = null)
        {
            if (AnimationsOff) return;
            VisualElement layer = EnsureFxLayer();
            if (layer == null) return;
            LastFxRealtime = UnityEngine.Time.realtimeSinceStartup;
            Label lbl = UITK.L("cfx-delta komik", smallSuffix != null ? text + "  " + smallSuffix : text);
            lbl.style.color = color;
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.translate = FxCenter;
            lbl.style.left = panelPos.x;
            lbl.style.top = panelPos.y;
            layer.Add(lbl);
            float startTop = panelPos.y;
            float h = layer.layout.height;
            // Labels in the top 22% of the layer drift 46 px downward and all others drift upward,
            // so text near the top edge stays on screen. If the layer has not been laid out yet
            // (height 0), the label drifts up.
            float dir = h > 0f && panelPos.y < h * 0.22f ? 1f : -1f;
            lbl.experimental.animation.Start(0f, 1f, 1000, (e, t) =>
            {
                e.style.top = startTop + dir * 46f * t;
                float s = t < 0.2f
                    ? PbFxBurstSeconds + HURT_OUT * (t / 0.2f)
                    : t < PbFxBtnFlame
                        ? 1.15f - 0.15f * ((t - 0.2f) / 0.1f)
                        : 1f;
                e.style.scale = new Scale(new Vector3(s, s, 1f));
                // Fades in over the first 18% (180 ms), then fades out in a straight line to 0 at
                // the end.
                e.style.opacity = t < 0.18f ? t / 0.18f : 1f - (t - 0.18f) / 0.82f;
            }).OnCompleted(() => lbl.RemoveFromHierarchy());
        }

        public void FxFloatDelta(VisualElement anchor, string text, Color color, string smallSuffix = null)
        {
            if (anchor == null) return;
            FxFloatDelta(anchor.worldBound.center, text, color, smallSuffix);
        }

        public void FxDeltaWorld(Vector3 world, string text, FightFXsUI.TEXT_COLOR color, string smallSuffix = null)
        {
            if (!CardWorldToPanel(world, out Vector2 p)) return;
            FxFloatDelta(p, text, DeltaColor(color), smallSuffix);
        }

        /// <summary>
        /// Floats the number over the life or pill counter and bumps the counter. Pill changes
        /// always use the pill colour. Life changes use the poison or heal colour when they match,
        /// and the damage colour otherwise.
        /// </summary>
        public void FxDeltaCounter(bool isPlayer, bool isLife, string text, FightFXsUI.TEXT_COLOR color, string smallSuffix = null)
        {
            if (AnimationsOff) return;
            SideHUD sd = isPlayer ? player : opponent;
            Label counter = isLife ? sd?.lifeLbl : sd?.pillzLbl;
            if (counter == null) return;
            Color c = !isLife ? CfxPillz : color == FightFXsUI.TEXT_COLOR.POISON ? CfxPoison : color == FightFXsUI.TEXT_COLOR.HEAL ? CfxHeal : CfxDmg;
            FxFloatDelta(counter.worldBound.center, text, c, smallSuffix);
            Bump(counter);
        }

        /// <summary>
        /// Curse shares the damage colour, and unlisted values fall back to white.
        /// </summary>
        private static Color DeltaColor(FightFXsUI.TEXT_COLOR c)
        {
            switch (c)
            {
                case FightFXsUI.TEXT_COLOR.DAMAGE: return CfxDmg;
                case FightFXsUI.TEXT_COLOR.POISON: return CfxPoison;
                case FightFXsUI.TEXT_COLOR.CURSE: return CfxDmg;
                case FightFXsUI.TEXT_COLOR.HEAL: return CfxDone;
                case FightFXsUI.TEXT_COLOR.ATTACK: return CfxAtk;
                default: return Color.white;
            }
        }

        private static string StampClass(StampColor c)
        {
            switch (c)
            {
                case StampColor.Red: return "red";
                case StampColor.Blue: return "blue";
                case StampColor.Gold: return "gold";
                case StampColor.Green: return "green";
                default: return "white";
            }
        }

        /// <summary>
        /// With no Y offset, or when the card cannot be projected, this goes through the
        /// world-position overload. That overload returns without drawing when the projection
        /// fails.
        /// </summary>
        public void FxStamp(bool isPlayerCard, string text, StampColor color, float panelYOffset = 0f)
        {
            Vector3 world = CardAnchorWorld(isPlayerCard);
            if (panelYOffset == 0f || !CardWorldToPanel(world, out Vector2 basePanel))
            {
                FxStamp(world, text, color);
                return;
            }
            FxStampAtPanel(new Vector2(basePanel.x, basePanel.y + panelYOffset), text, color);
        }

        public void FxStamp(Vector3 worldPos, string text, StampColor color)
        {
            if (!CardWorldToPanel(worldPos, out Vector2 p)) return;
            FxStampAtPanel(p, text, color);
        }

        private void FxStampAtPanel(Vector2 p, string text, StampColor color)
        {
            if (AnimationsOff) return;
            VisualElement layer = EnsureFxLayer();
            if (layer == null) return;
            LastFxRealtime = UnityEngine.Time.realtimeSinceStartup;
            Label lbl = UITK.L("cfx-stamp komik " + StampClass(color), text);
            lbl.style.translate = FxCenter;
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.left = p.x;
            lbl.style.top = p.y;
            layer.Add(lbl);
            // Bounces the stamp in over 380 ms. The label is removed after 1400 ms whether or not
            // its animation has finished.
            OverBounce(lbl, 380, -8f, -4f);
            UITK.Once(lbl, () => lbl.RemoveFromHierarchy(), 1400);
        }

        /// <summary>
        /// Shows a band that opens vertically over the first 180 ms, holds, and then fades out over
        /// the last 240 ms of 1.2 s.
        /// </summary>
        public void FxFlair(string text)
        {
            if (AnimationsOff) return;
            VisualElement layer = EnsureFxLayer();
            if (layer == null) return;
            LastFxRealtime = UnityEngine.Time.realtimeSinceStartup;
            VisualElement band = UITK.E("cfx-flair");
            band.pickingMode = PickingMode.Ignore;
            Label lbl = UITK.L("cfx-flair-lbl komik", text);
            band.Add(lbl);
            layer.Add(band);
            band.experimental.animation.Start(0f, 1f, 1200, (e, t) =>
            {
                float scaleY = t < 0.15f ? t / 0.15f : 1f;
                e.style.scale = new Scale(new Vector3(1f, scaleY, 1f));
                e.style.opacity = t < 0.8f ? 1f : 1f - (t - 0.8f) / 0.2f;
            }).OnCompleted(() => band.RemoveFromHierarchy());
        }

        public void FxOrb(Vector2 from, Vector2 to, Color color, Action onArrive)
        {
            FxOrb(from, () => to, color, onArrive);
        }

        /// <summary>
        /// The target is read on every frame, so the orb follows a destination that moves during
        /// its 420 ms flight.
        /// </summary>
        private void FxOrb(Vector2 from, Func<Vector2> to, Color color, Action onArrive)
        {
            VisualElement layer = EnsureFxLayer();
            // With no layer or with animations off, onArrive still runs right away, so whatever
            // follows the orb is not skipped.
            if (layer == null || AnimationsOff) { onArrive?.Invoke(); return; }
            VisualElement orb = UITK.E("cfx-orb");
            orb.style.backgroundColor = color;
            orb.pickingMode = PickingMode.Ignore;
            orb.style.position = Position.Absolute;
            orb.style.translate = FxCenter;
            orb.style.left = from.x;
            orb.style.top = from.y;
            layer.Add(orb);
            orb.experimental.animation.Start(0f, 1f, 420, (e, t) =>
            {
                Vector2 dest = to();
                e.style.left = Mathf.Lerp(from.x, dest.x, t);
                e.style.top = Mathf.Lerp(from.y, dest.y, t);
            }).Ease(Easing.OutQuad).OnCompleted(() =>
            {
                orb.RemoveFromHierarchy();
                onArrive?.Invoke();
            });
        }
    }
}
