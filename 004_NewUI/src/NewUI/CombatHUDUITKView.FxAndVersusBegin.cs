/*
 * Draws the fight HUD's transient effects and the versus overlay on a UI Toolkit layer above the
 * 3D arena. World positions of cards come from CardAnchorWorld and are projected with
 * CardWorldToPanel, and scheduled items re-run that projection every tick so elements stay on
 * moving cards. Per-side state lives in instance fields: the perm chip maps and rows, and the
 * versus elements, whose follow items collect in versusAnchors. Most effects return at once when
 * AnimationsOff is set or the fx layer is missing, but callbacks passed in are still invoked so
 * the caller's sequence goes on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;


namespace NewUI
{
    // ── FX & VFX ──
    // Element animations and schedule timers on the UI panel, so they keep
    // running while Time.timeScale == 0.
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Returns a position getter that remembers the last valid centre. While the anchor is
        /// attached to a panel and its centre is not NaN, each call refreshes the cached value;
        /// once the element leaves the panel, the getter keeps returning the last good point, so an
        /// orb in flight still has a target.
        /// </summary>
        private static Func<Vector2> LiveCenter(VisualElement anchor)
        {
            var last = anchor.worldBound.center;
            return () =>
            {
                var c = anchor.worldBound.center;
                if (anchor.panel != null && !float.IsNaN(c.x) && !float.IsNaN(c.y)) last = c;
                return last;
            };
        }

        /// <summary>
        /// Only the destination is tracked live; the start point is read once. With either end
        /// missing there is no flight and onArrive runs at once, so a caller waiting on it is not
        /// stalled.
        /// </summary>
        public void FxOrb(VisualElement from, VisualElement to, Color color,
                          Action onArrive)
        {
            if (from == null || to == null)
            {
                onArrive?.Invoke();
                return;
            }
            FxOrb(from.worldBound.center, LiveCenter(to), color, onArrive);
        }

        public void FxShake(bool big)
        {
            // The UI layer shakes 9 px for 300 ms when big and 5 px for 220 ms otherwise; the
            // arena shake is requested in the same call.
            if (!FightGame.ScreenShake || AnimationsOff) return;
            var fx = EnsureFxLayer();
            if (fx != null) ShakeElement(fx, big ? 9f : 5f, big ? 300 : 220);
            FightGame.ShakeArena(big ? 0.4f : 0.15f, big ? PbFxBtnFlame : 0.2f);
        }

        public void FxHitStop(float ms, Action then)
        {
            var fx = EnsureFxLayer();
            // Without a layer or with animations off, the pause is skipped and the continuation
            // runs synchronously.
            if (fx == null || AnimationsOff)
            {
                then?.Invoke();
                return;
            }
            // The flash element is made once and reused; it is rebuilt only when it no longer sits
            // under the current fx layer.
            if (fxFlash == null || fxFlash.parent != fx)
            {
                fxFlash = UITK.E("cfx-flash");
                fxFlash.pickingMode = PickingMode.Ignore;
                fx.Add(fxFlash);
            }
            fxFlash.style.opacity = PILLZBOX_GAP_CARD_WIDTHS_MOB;
            // The delay is at least 1 ms. After it, the flash is hidden before the continuation
            // runs, so the next effect starts on a clear screen.
            UITK.Once(fxFlash, () =>
            {
                if (fxFlash != null) fxFlash.style.opacity = 0f;
                then?.Invoke();
            }, (long)Mathf.Max(1f, ms));
        }

        public void FxHurt()
        {
            // Inserted at index 0 of root, the glow is drawn behind the other HUD children.
            if (!built || root == null || AnimationsOff) return;
            if (hurtGlow == null || hurtGlow.parent != root)
            {
                hurtGlow = UITK.E("cfx-hurt");
                hurtGlow.pickingMode = PickingMode.Ignore;
                hurtGlow.style.backgroundImage = new StyleBackground(FightGame.AuraTexture());
                hurtGlow.style.opacity = 0f;
                root.Insert(0, hurtGlow);
            }
            // The pulse starts from the glow's current opacity, so a hit landing mid-fade ramps up
            // without a jump.
            var from = hurtGlow.resolvedStyle.opacity;
            var t0 = Time.realtimeSinceStartup;
            // A running pulse is paused before a new one is scheduled, so only one timer ever
            // writes the glow's opacity.
            hurtGlowPulse?.Pause();
            hurtGlowPulse = hurtGlow.schedule.Execute(() =>
            {
                var t = Time.realtimeSinceStartup - t0;
                // Timeline, measured in real time: 0 to 0.1 s ramps to HURT_ALPHA, 0.1 to 0.35 s
                // holds it, then it fades over HURT_OUT. At t = 0.05 s the value is halfway
                // between the start opacity and HURT_ALPHA.
                float a = t < 0.1f ? Mathf.Lerp(from, HURT_ALPHA, t / 0.1f)
                        : t < 0.35f ? HURT_ALPHA
                        : HURT_ALPHA * Mathf.Clamp01(1f - (t - 0.1f - 0.25f) / HURT_OUT);
                hurtGlow.style.opacity = a;
                // Just under 0.8 s the glow is forced to 0 and the timer stops, whatever HURT_OUT
                // leaves.
                if (t > 0.79999995f)
                {
                    hurtGlow.style.opacity = 0f;
                    hurtGlowPulse.Pause();
                }
            }).Every(16);

            // At most one hurt shake per 0.25 s.
            if (Time.realtimeSinceStartup - lastHurtShake < 0.25f) return;
            // lastHurtShake is updated only when a shake really happens, so a hit blocked by the
            // ScreenShakeSafe setting does not start the cooldown.
            if (!FightGame.ScreenShakeSafe) return;
            lastHurtShake = Time.realtimeSinceStartup;
            var layer = EnsureFxLayer();
            if (layer != null) ShakeElement(layer, 3f, KO_OUT_MS);
            FightGame.ShakeArena(0.08f, 0.18f);
        }

        // ---- perm family: one chip per permanent effect -----------------------------
        private static void PermMeta(PermKind kind, out string glyph, out string cls,
                                     out string label, out Color color)
        {
            // Maps each kind to its icon glyph, USS class suffix, label and tint; every kind not
            // listed here, including Leader, gets the last row.
            switch (kind)
            {
                case PermKind.Poison:      glyph = "\uF714"; cls = "poison";   label = "POISON";   color = CfxPoison; break;
                case PermKind.Heal:        glyph = "\uF067"; cls = "heal";     label = "HEAL";     color = CfxHeal; break;
                case PermKind.Dope:        glyph = "\uF484"; cls = "dope";     label = "DOPE";     color = CfxPillz; break;
                case PermKind.Consume:     glyph = "\uF043"; cls = "consume";  label = "CONSUME";  color = UITK.Hex("#C86BF2"); break;
                case PermKind.Backlash:    glyph = "\uF54C"; cls = "backlash"; label = "BACKLASH"; color = UITK.Hex("#FF8A3C"); break;
                default:                   glyph = "\uF521"; cls = "leader";   label = "LEADER";   color = CfxAtk; break;
            }
        }

        /// <summary>
        /// Keeps one chip per kind and side in permChipsMine or permChipsOpp. If a chip for the
        /// kind is already mounted, it is replaced: at once when animations are off, otherwise
        /// after a 300 ms shrink-out. A missing row means no chip is made and the map is left
        /// unchanged.
        /// </summary>
        public void FxPermChip(bool isPlayer, PermKind kind, int value, string minMax, string labelOverride = null)
        {
            var row = PermsRow(isPlayer);
            if (row == null) return;
            var defaultStats = isPlayer ? permChipsMine : permChipsOpp;
            PermMeta(kind, out var glyph, out var cls, out var label, out var color);
            // An override replaces the default label and is upper-cased to match it.
            if (!string.IsNullOrEmpty(labelOverride)) label = labelOverride.ToUpperInvariant();
            if (defaultStats.TryGetValue(kind, out var old) && old != null && old.parent != null && AnimationsOff)
            {
                old.RemoveFromHierarchy();
                Fly();
                return;
            }

            // Shrink and fade out the predecessor before the replacement lands
            // in the same slot.
            if (old != null && old.parent != null)
                old.experimental.animation.Start(0f, 1f, 300, (e, t) =>
                {
                    float s = 1f - t;
                    e.style.scale = new Scale(new Vector3(s, s, 1f));
                    e.style.opacity = s;
                }).OnCompleted(OutDone);
            else Fly();
            return;

            // The new chip takes the slot of the one it replaces, with its label as a tooltip.
            void Fly()
            {
                var chip = UITK.E("cfx-perm " + cls);
                // All four borders take the kind's colour.
                chip.style.borderTopColor = chip.style.borderBottomColor = chip.style.borderLeftColor = chip.style.borderRightColor = color;
                var ico = UITK.L("cfx-perm-ico fa", glyph); ico.style.color = color; chip.Add(ico);
                chip.Add(UITK.L("cfx-perm-val komik", value.ToString()));
                if (!string.IsNullOrEmpty(minMax)) chip.Add(UITK.L("cfx-perm-mm", minMax));
                var tip = UITK.L("cfx-perm-tip", label); chip.Add(tip);
                MakePermChipCollapsible(chip, tip);
                int at = old != null && old.parent == row ? row.IndexOf(old) : -1;
                if (at >= 0) { old.RemoveFromHierarchy(); row.Insert(at, chip); } else row.Add(chip);
                defaultStats[kind] = chip;
                if (!AnimationsOff) OverBounce(chip, 300, -8f, 0f);
            }
            void OutDone() => Fly();
        }

        // The side's row of perm chips under its identity column, built on first use.
        private VisualElement PermsRow(bool isPlayer)
        {
            var s = isPlayer ? player : opponent;
            if (!built || s?.idcol == null) return null;
            var row = isPlayer ? permsRowMine : permsRowOpp;
            if (row != null) return row;
            row = UITK.E("cfx-perms " + (isPlayer ? "mine" : "opp"));
            s.idcol.Add(row);
            if (isPlayer) permsRowMine = row; else permsRowOpp = row;
            return row;
        }

        // Chip tooltip: its opacity while closed, and how long a tap keeps it open.
        private static class CfxPerms
        {
            public const float TIP_RESTING = 0f;
            public const long AUTO_CLOSE_MS = PERM_CHIP_TAP_OPEN_MS;
        }

        // Tooltip behaviour of a perm chip: hover on desktop, tap to toggle on touch.
        private static void MakePermChipCollapsible(VisualElement chip, VisualElement tip)
        {
            // Per-chip state held in the closures: whether a tap opened the tooltip, and its
            // pending auto-close timer.
            IVisualElementScheduledItem autoClose = null;
            var open = false;
            void Set(bool show)
            {
                tip.style.opacity = show ? 1f : CfxPerms.TIP_RESTING;
                // The tooltip never takes taps.
                tip.pickingMode = PickingMode.Ignore;
            }

            Set(false);
            // On mouse, hover shows the tip; leaving hides it unless a tap opened it. Mouse
            // PointerUp never toggles, so for mouse open stays false.
            chip.RegisterCallback<PointerEnterEvent>(_ => Set(true));
            chip.RegisterCallback<PointerLeaveEvent>(_ => Set(open));
            chip.RegisterCallback<PointerUpEvent>(e =>
            {
                // A touch tap toggles the tip. Opening restarts the auto-close timer; closing
                // cancels it, so a stale timer cannot hide a later tap's tip early.
                if (e.pointerType != PointerType.mouse)
                {
                    open = !open;
                    Set(open);
                    if (open)
                    {
                        autoClose?.Pause();
                        autoClose = chip.schedule.Execute(() => { open = false; Set(false); }).StartingIn(CfxPerms.AUTO_CLOSE_MS);
                    }
                    else
                    {
                        autoClose?.Pause();
                        autoClose = null;
                    }
                }
            });
            // Touch presses stay on the chip.
            chip.RegisterCallback<PointerDownEvent>(e =>
            {
                // Stopping propagation keeps parent elements from reacting to a touch press aimed
                // at the chip.
                if (e.pointerType != PointerType.mouse) e.StopPropagation();
            });
        }

        // A mounted chip that ticks gets a short scale pulse.
        public void FxPermTick(bool isPlayer, PermKind kind)
        {
            if (AnimationsOff) return;
            var defaultStats = isPlayer ? permChipsMine : permChipsOpp;
            // Nothing happens when no chip exists for the kind or the chip is not in a panel.
            if (!defaultStats.TryGetValue(kind, out var ve) || ve == null || ve.panel == null) return;
            ve.experimental.animation.Start(0f, 1f, 450, (e, t) =>
            {
                // Sine bump: scale is 1 at t = 0, peaks at 1 + PbFxBtnFlame at t = 0.5 and returns
                // to 1 at t = 1.
                float s = 1f + Mathf.Sin(t * Mathf.PI) * PbFxBtnFlame;
                e.style.scale = new Scale(new Vector3(s, s, 1f));
            });
        }

        public void FxConvertOrb(bool fromPlayerCard, bool toPlayer, bool toLife,
                                 Action onArrive)
        {
            // Picks the target label from the receiving side: life label for life, pillz label
            // otherwise. The orb starts at the card anchor and uses the heal or pillz colour.
            var hud = toPlayer ? player : opponent;
            var target = toLife ? hud?.lifeLbl : hud?.pillzLbl;
            // When the label is detached or the card anchor does not project, onArrive runs
            // immediately.
            if (target == null || target.panel == null
                || !CardWorldToPanel(CardAnchorWorld(fromPlayerCard), out var c))
            {
                onArrive?.Invoke();
                return;
            }
            FxOrb(c, LiveCenter(target), toLife ? CfxHeal : CfxPillz, onArrive);
        }

        // Battle over: drop the chips.
        public void FxPermsClear()
        {
            // Rows are emptied but kept, so PermsRow reuses them in the next battle.
            permChipsMine.Clear();
            permChipsOpp.Clear();
            permsRowMine?.Clear();
            permsRowOpp?.Clear();
        }

        // Scale overshoot 0 → 1.2 → 1, with a rotation settling from
        // rotStartDeg to rotEndDeg.
        private static void OverBounce(VisualElement ve, int ms,
                                       float rotStartDeg,
                                       float rotEndDeg)
        {
            ve.style.scale = new Scale(Vector3.zero);
            ve.experimental.animation.Start(0f, 1f, ms, (e, t) =>
            {
                // Scale rises linearly to 1.2 over the first 60 % of the time, then falls to 1. At
                // t = 0.3 it is 0.6, at t = 0.6 it is 1.2, at t = 0.8 it is 1.1.
                float s = t < 0.6f ? 1.2f * (t / 0.6f) : 1.2f - 0.2f * ((t - 0.6f) / 0.4f);
                float r = Mathf.Lerp(rotStartDeg, rotEndDeg, t);
                e.style.scale = new Scale(new Vector3(s, s, 1f));
                e.style.rotate = new Rotate(new Angle(r));
            }).OnCompleted(() =>
            {
                if (ve == null) return;
                ve.style.scale = new Scale(Vector3.one);
                ve.style.rotate = new Rotate(new Angle(rotEndDeg));
            });
        }

        public void FxClampBadge(bool isPlayerCard, string txt)
        {
            if (AnimationsOff) return;
            var layer = EnsureFxLayer();
            // The badge sits 52 px above the card anchor, centred by FxCenter, and removes itself
            // after 1600 ms.
            if (layer == null || !CardWorldToPanel(CardAnchorWorld(isPlayerCard), out var a)) return;
            var lbl = UITK.L("cfx-clamp komik", txt);
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.translate = FxCenter;
            lbl.style.left = a.x;
            lbl.style.top = a.y - 52f;
            layer.Add(lbl);
            OverBounce(lbl, 300, -8f, 0f);   // crit-stamp style: overshoot + snap
            UITK.Once(lbl, () => lbl.RemoveFromHierarchy(), 1600);
        }

        /// <summary>
        /// The corners getter is called every tick while the frame lives, so it must keep returning
        /// the slab's current world corners.
        /// </summary>
        public void FxShine(Func<Vector3[]> corners)
        {
            var layer = EnsureFxLayer();
            if (layer == null || AnimationsOff || corners == null) return;
            var frame = UITK.E("cfx-shine");
            frame.pickingMode = PickingMode.Ignore;
            frame.style.position = Position.Absolute;

            // Soft glow behind the frame.
            var glow = new VisualElement {pickingMode = PickingMode.Ignore};
            glow.AddToClassList("cfx-shine-glow");
            glow.style.backgroundImage = new StyleBackground(GlowTexture());
            frame.Add(glow);

            // A light band clipped to the frame.
            var clip = UITK.E("cfx-shine-clip");
            clip.pickingMode = PickingMode.Ignore;
            var band = UITK.E("cfx-shine-band");
            band.pickingMode = PickingMode.Ignore;
            band.style.backgroundImage = new StyleBackground(SheenTexture());
            clip.Add(band);
            frame.Add(clip);

            layer.Add(frame);
            // If the corners do not project when the shine starts, the frame is dropped and no
            // animation starts.
            if (!TrackSlab(frame, corners))
            {
                frame.RemoveFromHierarchy();
                return;
            }
            LastFxRealtime = Time.realtimeSinceStartup;
            frame.style.opacity = 0f;
            // The frame fades in over 950 ms; on completion FxPoolClient.Detach removes the oldest
            // tracked slab, which is this frame when all shines share this duration.
            frame.experimental.animation
                 .Start(0f, 1f, 950, (e, t) => e.style.opacity = t)
                 .Ease(Easing.Linear)
                 .OnCompleted(FxPoolClient.Detach);
            return;
        }

        // Keeps an fx element over a moving 3D slab: every frame its box is the panel bounds of the
        // slab's world corners. False when the corners do not project now.
        private bool TrackSlab(VisualElement e, Func<Vector3[]> corners)
        {
            bool Fit()
            {
                // The box is the axis-aligned panel rectangle around all projected corners; one
                // corner that fails to project aborts the fit and the box keeps its previous
                // values.
                var cs = corners();
                if (cs == null || cs.Length == 0) return false;
                var min = new Vector2(float.MaxValue, float.MaxValue); var max = -min;
                foreach (var c in cs)
                {
                    if (!CardWorldToPanel(c, out var p)) return false;
                    min = Vector2.Min(min, p); max = Vector2.Max(max, p);
                }
                e.style.left = min.x; e.style.top = min.y;
                e.style.width = max.x - min.x; e.style.height = max.y - min.y;
                return true;
            }
            if (!Fit()) return false;
            IVisualElementScheduledItem follow = null;
            // The follow timer pauses itself once the element leaves its panel, so removed frames
            // stop costing work.
            follow = e.schedule.Execute(() => { if (e.panel == null) follow.Pause(); else Fit(); }).Every(16);
            FxPoolClient.Attach(e, follow);
            return true;
        }

        /// <summary>
        /// The tracked slabs (card shines) in start order. They all live equally long, so the one
        /// whose animation completes is always the oldest: Detach stops and removes it.
        /// </summary>
        private static class FxPoolClient
        {
            /// <summary>
            /// One static queue shared by all views; entries pair a frame with its follow timer in
            /// start order. Detach on an empty queue does nothing.
            /// </summary>
            static readonly Queue<KeyValuePair<VisualElement, IVisualElementScheduledItem>> live = new Queue<KeyValuePair<VisualElement, IVisualElementScheduledItem>>();
            public static void Attach(VisualElement e, IVisualElementScheduledItem follow) => live.Enqueue(new KeyValuePair<VisualElement, IVisualElementScheduledItem>(e, follow));
            public static void Detach()
            {
                if (live.Count == 0) return;
                var c = live.Dequeue();
                c.Value?.Pause();
                c.Key.RemoveFromHierarchy();
            }
        }

        private static Texture2D SheenTexture()
        {
            // Built once and cached in sheenTex.
            if (sheenTex != null) return sheenTex;
            var pix = new Color32[64];
            for (int i = 0; i < 64; i++)
            {
                // u runs from 1 at both ends to near 0 at the middle, so alpha is 0 at i = 0 and i
                // = 63 and about 248 at i = 31.
                float u = Mathf.Abs(i / 63f * 2f - 1f);   // 0 at the band centre
                pix[i] = new Color32(255, 255, 255, (byte)(255f * Mathf.Pow(1f - u, 1.6f)));
            }
            sheenTex = new Texture2D(64, 1, TextureFormat.RGBA32, false)
            {wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave};
            sheenTex.SetPixels32(pix);
            // Uploads with no mipmaps and releases the CPU-side copy; the pixels cannot be read
            // back afterwards.
            sheenTex.Apply(false, true);
            return sheenTex;
        }

        public void FxStopInverted(bool isPlayerCard)
        {
            if (AnimationsOff) return;
            // Two stamps: "Stopped!" at once and "Activated!" 350 ms later. The delay is scheduled
            // on the fx layer, so with no layer only the first stamp shows.
            FxStamp(isPlayerCard, T._("Stopped!"), StampColor.Water, 62f);
            var layer = EnsureFxLayer();
            if (layer == null) return;
            UITK.Once(layer, () => FxStamp(isPlayerCard, T._("Activated!"),
                StampColor.Purple, 62f), 350);
        }

        // Floating "+2" FURY delta over the card.
        public void FxFuryDelta(bool isPlayerCard)
        {
            if (!CardWorldToPanel(CardAnchorWorld(isPlayerCard), out var a)) return;
            FxFloatDelta(a, "+2", CfxDmg, T._("FURY"));
        }

        // Inverted FURY: "-2" over the card, and the delta counter gets "+2".
        public void FxOverdoseDelta(bool isPlayerCard)
        {
            if (CardWorldToPanel(CardAnchorWorld(isPlayerCard), out var a))
                FxFloatDelta(a, "-2", CfxPillz, T._("FURY INV."));
            // The counter is updated even when the card anchor does not project and no floating
            // text appears.
            FxDeltaCounter(isPlayerCard, false, "+2", FightFXsUI.TEXT_COLOR.PINK);
        }

        // ---- versus overlay ----------------------------------------------------------
        private Vector3 CardAnchorWorld(bool isPlayer)
        {
            // Prefers the scene's versus card transform; otherwise falls back to the side's life
            // bar position in 3D.
            if (FightGame.HasScene)
            {
                var t = FightGame.VSCardPos(isPlayer);
                if (t != null) return t.position;
            }
            return LifeBarWorld3D(isPlayer);
        }

        // The renderers of the card in the versus overlay, looked up again when the card changes.
        private Renderer[] VersusCardRenderers(bool isPlayer)
        {
            // Renderers are cached per side and fetched again only when the current card object
            // changes. Passing false to GetComponentsInChildren leaves out inactive children.
            var card = FightGame.CurrentCard(isPlayer);
            if (card == null) return null;
            if (isPlayer)
            {
                if (vsCardMine != card || vsRendsMine == null) { vsCardMine = card; vsRendsMine = card.GetComponentsInChildren<Renderer>(false); }
                return vsRendsMine;
            }
            if (vsCardOpp != card || vsRendsOpp == null) { vsCardOpp = card; vsRendsOpp = card.GetComponentsInChildren<Renderer>(false); }
            return vsRendsOpp;
        }

        // Vertical span of the card's renderers in panel space.
        private bool CardSpanPanel(bool isPlayer, out float min, out float max)
        {
            min = 0f;
            max = 0f;
            var rends = VersusCardRenderers(isPlayer);
            if (rends == null || rends.Length == 0) return false;
            // The world bounds are the union of renderers that are enabled and active; disabled
            // ones would stretch the span with parts that are not drawn.
            var bounds = default(Bounds);
            bool any = false;
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else bounds.Encapsulate(r.bounds);
            }
            if (!any) return false;
            var center = bounds.center;
            var ext = bounds.extents;
            float top = float.MaxValue;
            float bottom = float.MinValue;
            // The three low bits of k pick the sign on each axis, so the loop visits all eight box
            // corners. For k = 5 (binary 101) the corner is +x, −y, +z.
            for (int k = 0; k < 8; k++)
            {
                var corner = center + new Vector3((k & 1) == 0 ? -ext.x : ext.x,
                                                  (k & 2) == 0 ? -ext.y : ext.y,
                                                  (k & 4) == 0 ? -ext.z : ext.z);
                if (!CardWorldToPanel(corner, out var p)) return false;
                if (p.y < top) top = p.y;
                if (p.y > bottom) bottom = p.y;
            }
            // A zero or negative span, or any corner that does not project, reports failure, and
            // callers use their own fallback.
            if (bottom <= top) return false;
            float mid = (top + bottom) * 0.5f;
            float half = (bottom - top) * 0.5f;
            min = mid - half;
            max = mid + half;
            return true;
        }

        private float VersusEdge(bool isPlayer, Vector2 anchor)
        {
            // Without a card span, the side is placed 120 px above the anchor for the player or
            // below it for the opponent. With a span, the edge is pushed at least VS_SIDE_GAP past
            // the card's top or bottom, whichever is farther out.
            float fallback = anchor.y + (isPlayer ? -120f : 120f);
            if (!CardSpanPanel(isPlayer, out var min, out var max)) return fallback;
            if (!isPlayer) return Mathf.Max(max + VS_SIDE_GAP, fallback);
            return Mathf.Min(min - VS_SIDE_GAP, fallback);
        }

        public void VersusBegin(bool tuneOut)
        {
            var layer = EnsureFxLayer();
            if (layer == null) return;
            // VersusEnd(0) is called before the new root is created.
            VersusEnd(0);
            versusRoot = UITK.E("cfx-versus");
            versusRoot.pickingMode = PickingMode.Ignore;
            layer.Add(versusRoot);
            // Clearing the cached cards forces VersusCardRenderers to look the renderers up again
            // for this clash.
            vsCardMine = vsCardOpp = null;
            vsRendsMine = vsRendsOpp = null;
            vsFuryOpp = BuildVersusSide(false, tuneOut, out vsPzRowOpp, out vsLabelOpp, out vsAtkOpp);
            vsFuryMine = BuildVersusSide(true, tuneOut, out vsPzRowMine, out vsLabelMine, out vsAtkMine);
            BuildClash();
            vsVerdict = UITK.L("cfx-verdict komik", "");
            vsVerdict.pickingMode = PickingMode.Ignore;
            vsVerdict.style.display = DisplayStyle.None;
            versusRoot.Add(vsVerdict);
            // The verdict sits at the cards' midpoint, raised by 16 % of the panel height.
            AnchorMid(vsVerdict, 0f, -0.16f);
            VersusSetRatio(1f, 1f, false);
        }

        /// <summary>
        /// Returns the hidden FURY label; the pillz row, caption and attack number come back
        /// through the out parameters.
        /// </summary>
        private VisualElement BuildVersusSide(bool isPlayer, bool tuneOut, out VisualElement pzRow,
                                              out Label lbl, out Label atk)
        {
            var col = UITK.E("cfx-vs-side " + (isPlayer ? "mine" : "opp"));
            col.pickingMode = PickingMode.Ignore;
            var fury = UITK.L("cfx-vs-fury komik", T._("FURY +2"));
            fury.style.display = DisplayStyle.None;
            pzRow = UITK.E("cfx-vs-pzrow chud-plate ur-skin");
            UrSkin.Attach(pzRow);
            lbl = UITK.L("cfx-vs-lab komik", isPlayer ? T._("YOUR ATTACK") : T._("OPPONENT ATTACK"));
            atk = UITK.L("cfx-vs-num komik", "-");
            col.Add(fury);
            // The player column stacks number, caption, pillz row; the opponent's reverses those
            // three. The FURY label is first in both.
            if (isPlayer)
            {
                col.Add(atk);
                col.Add(lbl);
                col.Add(pzRow);
            }
            else
            {
                col.Add(pzRow);
                col.Add(lbl);
                col.Add(atk);
            }
            versusRoot.Add(col);
            // The player column is shifted up by its full height so its bottom sits on the
            // computed edge; the opponent's top sits on it.
            col.style.translate = new Translate(Length.Percent(-50f), Length.Percent(isPlayer ? -100 : 0));

            // Follow the card every frame, kept inside the safe area.
            var follow = col.schedule.Execute(() =>
            {
                if (!CardWorldToPanel(CardAnchorWorld(isPlayer), out var a))
                {
                    col.style.display = DisplayStyle.None;
                    return;
                }
                col.style.display = DisplayStyle.Flex;
                col.style.left = a.x;
                float top = VersusEdge(isPlayer, a);
                var tree = col.panel?.visualTree;
                float h = col.resolvedStyle.height;
                if (tree != null && !float.IsNaN(h) && h > 0f)
                {
                    UITK.GetSafeArea(col, out var safeTop, out var safeBottom);
                    float panelH = tree.layout.height;
                    if (panelH > 0f)
                        top = isPlayer ? Mathf.Max(top, h + safeTop) : Mathf.Min(top, panelH - safeBottom - h);
                }
                col.style.top = top;
            }).Every(0);
            versusAnchors.Add(follow);
            return fury;
        }

        private void BuildClash()
        {
            vsClashWrap = UITK.E("cfx-clash");
            vsClashWrap.pickingMode = PickingMode.Ignore;
            vsClashInner = UITK.E("cfx-clash-inner");
            vsClashInner.pickingMode = PickingMode.Ignore;
            vsClashInner.style.rotate = new Rotate(new Angle(-6f));
            vsClashWrap.Add(vsClashInner);

            // Ink outline: an offset shadow plus a ring of copies around the fill.
            var shadow = UITK.L("cfx-vs-ink komik", "VS");
            shadow.style.left = 7f;
            shadow.style.top = 7f;
            vsClashInner.Add(shadow);
            for (int i = 0; i < 12; i++)
            {
                float ang = i / LIFE_SEQ_MAX_HOLD * Mathf.PI * 2f;
                var ink = UITK.L("cfx-vs-ink komik", "VS");
                ink.style.left = Mathf.Cos(ang) * 4f;
                ink.style.top = Mathf.Sin(ang) * 4f;
                vsClashInner.Add(ink);
            }
            vsClashInner.Add(UITK.L("cfx-vs-fill komik", "VS"));

            // The clip element starts hidden and the ring fully transparent.
            vsClipYou = UITK.E("cfx-vs-clip");
            vsClipYou.style.display = DisplayStyle.None;
            vsClashInner.Add(vsClipYou);
            vsRing = UITK.E("cfx-ring");
            vsRing.style.opacity = 0f;
            vsClashWrap.Add(vsRing);
            versusRoot.Add(vsClashWrap);
            AnchorMid(vsClashWrap, 0f, 0f);
        }

        // Pins an element to the midpoint between both cards, offset by a
        // fraction of the panel size.
        private void AnchorMid(VisualElement el, float fx, float fy)
        {
            el.style.position = Position.Absolute;
            el.style.translate = FxCenter;
            var follow = el.schedule.Execute(() =>
            {
                // The midpoint is taken in world space and then projected. With fy = −0.16 on a
                // 1080 px tall panel, the element sits 172.8 px above that point.
                var mid = (CardAnchorWorld(true) + CardAnchorWorld(false)) * 0.5f;
                if (CardWorldToPanel(mid, out var p))
                {
                    var tree = el.panel?.visualTree;
                    float w = tree != null ? tree.layout.width : 0f;
                    float h = tree != null ? tree.layout.height : 0f;
                    el.style.display = DisplayStyle.Flex;
                    el.style.left = p.x + fx * w;
                    el.style.top = p.y + fy * h;
                    return;
                }
                // The element is hidden when the midpoint does not project.
                el.style.display = DisplayStyle.None;
            }).Every(0);
            versusAnchors.Add(follow);
        }

        private static VisualElement MakePillzDot(bool filled, bool mystery)
        {
            var dot = UITK.E("cfx-pz" + (mystery ? " mystery" : ""));
            dot.pickingMode = PickingMode.Ignore;
            var slot = UITK.E("cfx-pz-slot");
            if (SlotIcon != null) slot.style.backgroundImage = new StyleBackground(SlotIcon);
            dot.Add(slot);
            // A mystery dot shows "?" and never a fill, whatever filled says.
            if (mystery)
            {
                dot.Add(UITK.L("cfx-pz-q", "?"));
            }
            else if (filled)
            {
                var fill = UITK.E("cfx-pz-fill");
                if (PillzFullIcon != null) fill.style.backgroundImage = new StyleBackground(PillzFullIcon);
                dot.Add(fill);
            }
            SizePillzDot(dot, 14f);
            return dot;
        }

        private static void SizePillzDot(VisualElement dot, float w)
        {
            // Height keeps a 14:30 ratio: w = 14 gives h = 30. The fill is square at 27/14 of the
            // width, so 27 px for w = 14, wider than the dot. That gives left = (14 − 27) / 2 +
            // 1.4 = −5.1 and top = 1.5.
            float h = w * 30f / 14f;
            dot.style.width = w;
            dot.style.height = h;
            var fill = dot.Q(className: "cfx-pz-fill");
            if (fill != null)
            {
                float s = w * 27f / 14f;
                fill.style.width = s;
                fill.style.height = s;
                fill.style.left = (w - s) / 2f + 0.1f * w;
                fill.style.top = (h - s) / 2f;
            }
        }
    }
}
