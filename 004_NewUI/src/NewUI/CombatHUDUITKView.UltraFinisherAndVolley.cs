/*
 * Drives several combat HUD pieces: the narration panel, the lazily built HUD presenter and its
 * change handler, the relayout pass run when the platform regime changes, the ultra finisher shot
 * and its preview, screen-rect helpers, and the card volley. FxUltraFinisher and
 * PreviewUltraFinisher both build an UltraFinisher.Request through UltraRequest. Its closures
 * re-read the logo and card positions each time they are called, and the request is handed to a
 * single shared UltraFinisher instance. FxVolley schedules one Shot per hit. Each Shot animates a
 * ShotTracer whose Tick moves the head and tail and whose Draw emits three CurveRibbon meshes.
 * Finish removes the tracer and reports the arrival, and the volley counts arrivals so onDone
 * fires once. LastFxRealtime, shatteredAvatars and the cached ultraSettings are shared across
 * these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UnityEngine.TextCore;
using UR.Game.Screens;
using UR.Game.Screens.FightHudScreen;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// When the panel is closed, this hides it and pauses the placement timer. When open, it
        /// places the panel right away and then keeps re-placing it every 250 ms through one
        /// scheduled item, which is created once and resumed on later opens. The line at narrIndex
        /// is shown, or a placeholder when there is nothing to show. pop adds a fade-in.
        /// </summary>
        private void RefreshNarration(bool pop)
        {
            if (narrBox == null) return;
            if (!narrOpen)
            {
                narrBox.style.display = DisplayStyle.None;
                // narrPlace stays null until the panel is first opened. Pausing keeps the
                // scheduled item so it can be resumed later rather than rebuilt.
                narrPlace?.Pause();
                return;
            }
            // Placing immediately avoids showing the panel for up to 250 ms at a stale position
            // before the first scheduled tick.
            PlaceNarration();
            if (narrPlace == null) narrPlace = narrBox.schedule.Execute(PlaceNarration).Every(250);
            else narrPlace.Resume();
            if (narrLines.Count == 0 || narrIndex < 0)
            {
                // Mathf.Max makes the header read "ROUND 1" before any round has started, when
                // pbRound is 0.
                narrHead.text = T._("Round").ToUpper() + " " + Mathf.Max(1, pbRound);
                narrText.text = T._("The story of the fight starts with the first duel.");
                narrPrev.SetEnabled(false); narrNext.SetEnabled(false);
                narrBox.style.display = DisplayStyle.Flex; narrBox.BringToFront();
                return;
            }
            var l = narrLines[narrIndex];
            // Example: narrIndex 2 of 5 lines, with the line in round 3, gives "ROUND 3 · 3/5".
            // The buttons below disable themselves at either end of the list.
            narrHead.text = T._("Round").ToUpper() + " " + l.Round + " · " + (narrIndex + 1) + "/" + narrLines.Count;
            narrText.text = l.Text;
            narrPrev.SetEnabled(narrIndex > 0);
            narrNext.SetEnabled(narrIndex < narrLines.Count - 1);
            // The "past" class is on only while narrFollow is false, marking a line that is not
            // the one being followed.
            narrBox.EnableInClassList("past", !narrFollow);
            narrBox.style.display = DisplayStyle.Flex;
            narrBox.BringToFront();
            // Without pop, or with animations off, the text keeps whatever opacity and translate
            // it already has.
            if (!pop || AnimationsOff) return;
            narrText.experimental.animation.Start(0f, 1f, 220, (e, t) =>
            {
                // Ease-out quadratic: at t = 0.5, c = 0.75, so the text is at 75% opacity and 2
                // units below its rest position.
                float c = 1f - (1f - t) * (1f - t);
                e.style.opacity = c;
                e.style.translate = new StyleTranslate(new Translate(0f, (1f - c) * 8f));
            });
        }
        /// <summary>
        /// Explicit implementations expose root and chrome mounting to the composition only through
        /// the host interface.
        /// </summary>
        UnityEngine.UIElements.VisualElement ICombatHUDUITKViewCompositionHost.Root => root;
        void ICombatHUDUITKViewCompositionHost.MountDesktopChrome() => MountDesktopChrome();
        void ICombatHUDUITKViewCompositionHost.UnmountDesktopChrome() => UnmountDesktopChrome();
        private FightHudPresenter hud => EnsureHud();
        /// <summary>
        /// The presenter is built on first use of hud, and Changed is subscribed exactly once here.
        /// Every later call returns the same instance.
        /// </summary>
        private FightHudPresenter EnsureHud()
        {
            if (hudPresenter != null) return hudPresenter;
            hudPresenter = new FightHudPresenter(new HudHost());
            hudPresenter.Changed += OnHudChanged;
            return hudPresenter;
        }
        private ICombatHUDUITKViewComposition CreateComposition(UiPlatform p) =>
            UiCompositions.Create<ICombatHUDUITKViewCompositionHost, ICombatHUDUITKViewComposition>(p, this);
        /// <summary>
        /// c is a flag set, so one notification can carry several changes; each set bit updates
        /// only its own widget. The forfeit label is written only when it actually differs.
        /// </summary>
        private void OnHudChanged(FightHudChange c)
        {
            if ((c & FightHudChange.ForfeitLabel) != 0 && forfeitBtnLbl != null && hud.ForfeitLabel != null && forfeitBtnLbl.text != hud.ForfeitLabel) forfeitBtnLbl.text = hud.ForfeitLabel;
            if ((c & FightHudChange.ForfeitVisible) != 0 && forfeitBtnLbl != null) forfeitBtnLbl.style.display = hud.ForfeitVisible ? DisplayStyle.Flex : DisplayStyle.None;
            if ((c & FightHudChange.Tutorial) != 0) if (tutorialBtnLbl != null) tutorialBtnLbl.style.display = hud.TutorialVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // The timer is not rendered before the view is built, even when the Timer flag is set.
            if ((c & FightHudChange.Timer) != 0) if (built) RenderTimer();
            if ((c & FightHudChange.GG) != 0) RefreshResultGG();
        }
        /// <summary>
        /// Does nothing before the view is built. The composition is recreated only when the
        /// platform kind differs from the mounted one, and the old composition is unmounted before
        /// the new one mounts.
        /// </summary>
        public void Relayout()
        {
            if (!built || root == null) return;
            // A live regime flip - the window crossing a platform aspect band
            // in the editor - hot-swaps the chrome painter in place.
            var kind = UiPlatforms.Current();
            if (composition == null || composition.Kind != kind)
            {
                composition?.Unmount();
                composition = CreateComposition(kind);
                composition.Mount();
            }
            // Mirror the regime classes onto the 3D avatar plate.
            if (centerWorldRoot != null)
            {
                // Each of the three regime classes is turned on or off on the avatar plate to
                // match its presence on root.
                foreach (string c in new[] { "chud--land", "chud--mob", "chud--compact" })
                    centerWorldRoot.EnableInClassList(c, root.ClassListContains(c));
            }
            // Modes share one DOM: drop the persistent mode-dependent geometry
            // so the layout calls below rebuild it for the new regime.
            lastSafeInsets = new Vector4(float.NaN, 0f, 0f, 0f);
            // Both sides' identity caps are cleared; a side that is null is skipped.
            foreach (var sd in new[] { player, opponent })
                if (sd != null) { sd.lastIdentCap = float.NaN; sd.fullIdentH = float.NaN; }
            identFlatLatched = false;
            // These are reset before ApplySafeArea and ApplyRankPos run just below, so those calls
            // start from unset values.
            rankSpanTop = rankSpanH = -1f;
            ApplySafeArea();
            ApplyRankPos();
            // Pill skin AFTER the safe-area layout settled, so its bar tops and
            // card heights come from the same final geometry.
            LayoutPillzboxSkin();
            // The remaining placement steps run after the pill skin, so they see the same settled
            // geometry.
            KeepClearOfZoomedCard();
            ApplyModeLogoWidth();
            PositionDialogBubble();
            RefreshRightFade();
        }
        // ====================================================ULTRA FINISHER==
        global::UltraFinisherSettings UltraSettings => ultraSettings != null ? ultraSettings : (ultraSettings = global::UltraFinisherSettings.LoadOrDefault());
        /// <summary>
        /// Requires animations on, a settings manager with the finisher option enabled, and a round
        /// strictly between 0 and pbMaxRound. With pbMaxRound 5, rounds 1–4 qualify but round 5
        /// does not.
        /// </summary>
        public bool UltraFinisherApplies =>
            !AnimationsOff && SettingsMng.Instance != null && SettingsMng.Instance.CurrentUltraFinisher &&
            pbRound > 0 && pbRound < pbMaxRound;
        // The finishing shot: logo breaks off the card, zooms into the loser's
        // life bar, blast. onHit runs at the hit frame. Returns the FX length;
        // 0 = not played (gate/geometry/missing backend) and onHit has already run.
        public float FxUltraFinisher(SpriteRenderer logo, Sprite art, bool loserIsPlayer,
            UnityEngine.Color[] tint, Action onHit)
        {
            // The shot lands on the loser's side.
            var side = loserIsPlayer ? player : opponent;
            var layer = EnsureFxLayer();
            // On any failed precondition, onHit still runs, so the caller's hit logic is not
            // skipped; returning 0 tells the caller no FX time is needed.
            if (AnimationsOff || layer == null || logo == null || side?.avatar == null ||
                !LogoOnPanel(logo, out _, out float size)) { onHit?.Invoke(); return 0f; }
            var s = UltraSettings;
            var r = UltraRequest(layer, logo, art, size, side.avatar, tint, onHit);
            // The request is marked as a one-shot only in round 1.
            r.OneShot = pbRound == 1;
            // At the blast, the loser's life bar is broken if it is laid out, otherwise the life
            // pill; if neither is laid out, nothing breaks.
            r.OnBlast = () =>
            {
                if (Laid(side.lifebar)) BreakLife(layer, side.lifebar, true, 1.6f);
                else if (Laid(side.lifePill)) BreakLife(layer, side.lifePill, true, 1.6f);
            };
            // One UltraFinisher instance is created lazily and shared with PreviewUltraFinisher.
            if (ultraFinisher == null) ultraFinisher = new UltraFinisher();
            bool played = ultraFinisher.Play(r, s);
            // LastFxRealtime is stamped only when Play reports that the shot actually played.
            if (played) LastFxRealtime = Time.realtimeSinceStartup;
            return played ? UltraFinisher.TotalSeconds(s) : 0f;
        }
        // Preview: play the shot onto the nearest card logo with invert, else
        // the furthest, at the caller's settings - unsaved slider values
        // preview live.
        public bool PreviewUltraFinisher(global::UltraFinisherSettings settings, bool invert, bool oneShot = false)
        {
            // invert true asks PickPreviewShot for the nearest logo; false asks for the furthest.
            if (!PickPreviewShot(invert, out var card, out var target, out float size)) return false;
            var layer = EnsureFxLayer();
            ultraSettings = settings;
            var clan = card.Card != null ? card.Card.Clan : null;
            // og is the clan sprite, or null when there is no clan or no manager. A null og makes
            // UltraRequest fall back to the renderer's own sprite.
            var og = clan != null && ClansMng.Instance != null ? ClansMng.Instance.GetClanSprite(clan, false) : null;
            // There is no hit callback in preview, so no game state reacts.
            var r = UltraRequest(layer, card.ClanSprite, og, size, target, ClanTint.For(clan), null);
            r.OneShot = oneShot;
            // Shattered avatars are restored 600 ms after the shot completes.
            r.OnDone = () => layer.schedule.Execute(RestoreShatteredAvatars).StartingIn(600);
            if (ultraFinisher == null) ultraFinisher = new UltraFinisher();
            return ultraFinisher.Play(r, settings);
        }
        /// <summary>
        /// Pass true pairs the opponent's avatar with FightGame.RowCards(true), and pass false
        /// pairs the player's avatar with RowCards(false). Each visible logo is scored by its
        /// distance to that pass's avatar centre. Nearest keeps the minimum; otherwise the start
        /// value of -1 lets any distance win, and the maximum is kept.
        /// </summary>
        bool PickPreviewShot(bool nearest, out CardPrefab card, out VisualElement target, out float size)
        {
            card = null; target = null; size = 0f;
            var layer = EnsureFxLayer();
            if (layer == null) return false;
            float distBest = nearest ? float.MaxValue : -1f;
            foreach (bool s in new[] { true, false })
            {
                var sd = s ? opponent : player;
                var avatar = sd?.avatar;
                var cards = FightGame.RowCards(s);
                // A side is skipped when its avatar is missing or collapsed below 1 unit wide, or
                // when it has no cards.
                if (avatar == null || avatar.worldBound.width < 1f || cards == null) continue;
                foreach (var c in cards)
                {
                    if (c == null || c.ClanSprite == null || c.ClanSprite.sprite == null ||
                        !c.gameObject.activeInHierarchy || !LogoOnPanel(c.ClanSprite, out var lc, out float sz))
                        continue;
                    // The avatar centre is converted into the layer's local space before it is
                    // measured against lc.
                    float d = Vector2.Distance(lc, layer.WorldToLocal(avatar.worldBound.center));
                    // The comparison is strict, so on a tie the first card found is kept.
                    if (nearest ? d < distBest : d > distBest)
                    { distBest = d; card = c; target = avatar; size = sz; }
                }
            }
            return card != null;
        }
        /// <summary>
        /// The card, its transform, its base scale and its active renderers are captured once. The
        /// closures reuse them on every call, and each closure guards against the objects being
        /// destroyed.
        /// </summary>
        UltraFinisher.Request UltraRequest(VisualElement layer, SpriteRenderer logo, Sprite art, float size,
            VisualElement avatar, UnityEngine.Color[] tint, Action onHit)
        {
            // Holds the last good logo centre. Vector2.zero is returned if the logo is never found
            // on the panel.
            var last = Vector2.zero;
            // The card the logo rides; its renderers bound the card rect.
            var card = logo.GetComponentInParent<CardPrefab>();
            var cardT = card != null ? card.transform : null;
            var cardBase = cardT != null ? cardT.localScale : Vector3.one;
            // The false argument collects only renderers on active children.
            var renderers = card != null ? card.GetComponentsInChildren<Renderer>(false) : null;
            // Cards can leave mid-FX; the last known screen rect is held.
            var lastCard = default(Rect);
            return new UltraFinisher.Request
            {
                Layer = layer,
                // The processed logo art, when given, replaces the renderer's sprite.
                Logo = art != null ? art : logo.sprite,
                LogoCenter = () => { if (logo != null && LogoOnPanel(logo, out var lc, out _)) last = lc; return last; },
                LogoSize = size,
                CardRect = () =>
                {
                    // When the card cannot be projected, the last rect that could be is returned
                    // instead; it is a zero rect if none ever could.
                    if (CardOnPanel(renderers, out var cr)) lastCard = cr;
                    return lastCard;
                },
                SetLogoVisible = v => { if (logo != null) logo.enabled = v; },
                Avatar = avatar,
                Tint = tint,
                CardScale = k => { if (cardT != null) cardT.localScale = cardBase * k; },
                Shake = (dir, amp, ms) =>
                {
                    // amp / 28 is clamped to 0.1–0.7: amp 14 gives 0.5, amp 1 gives 0.1 and amp 40
                    // gives 0.7. The duration is converted from milliseconds to seconds.
                    if (FightGame.ScreenShake)
                        FightGame.ShakeArena(Mathf.Clamp(amp / 28f, 0.1f, 0.7f), ms / 1000f);
                },
                PlaySfx = n => { if (SoundMng.Instance != null) SoundMng.Instance.PlayFightSFX(n); },
                PlaySfxScaled = (n, v) => { if (SoundMng.Instance != null) SoundMng.Instance.PlayFightSFXScaled(n, v); },
                AvatarShattered = av => { if (!shatteredAvatars.Contains(av)) shatteredAvatars.Add(av); },
                OnHit = onHit,
                AllowShake = FightGame.ScreenShakeSafe,
                WaveCamera = FightCam,
                WaveTarget = root,
                ReduceFlashes = !QualityTier.RichMotion
            };
        }
        /// <summary>
        /// Merges the bounds of enabled, active, non-particle renderers, then projects all eight
        /// corners of the combined box and keeps their 2D min and max. If any corner fails to
        /// project, the whole call fails. A rect narrower or shorter than 1 unit also returns
        /// false, though rect is still set.
        /// </summary>
        bool CardOnPanel(Renderer[] renderers, out Rect rect)
        {
            rect = default;
            if (renderers == null || renderers.Length == 0) return false;
            bool any = false; Bounds b = default;
            foreach (var r in renderers)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            if (!any) return false;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max for x, y and z. For example, i = 5
                // (binary 101) gives max.x, min.y and max.z.
                var c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                    (i & 2) == 0 ? b.min.y : b.max.y,
                                    (i & 4) == 0 ? b.min.z : b.max.z);
                if (!CardWorldToPanel(c, out var p)) return false;
                min = Vector2.Min(min, p); max = Vector2.Max(max, p);
            }
            rect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return rect.width > 1f && rect.height > 1f;
        }
        // Screen point (pixels, bottom-left origin) of a side's avatar centre.
        public bool TryGetAvatarScreenPoint(bool isPlayer, out Vector2 screen)
        {
            // Panel points use a top-left origin, so the point is scaled by scaledPixelsPerPoint
            // and y is flipped. With k = 2, centre (100, 50) and Screen.height 1080, the result is
            // (200, 980).
            screen = default;
            var a = (isPlayer ? player : opponent)?.avatar;
            if (a == null || a.panel == null || a.worldBound.width < 1f) return false;
            float k = a.panel.scaledPixelsPerPoint;
            var c = a.worldBound.center;
            screen = new Vector2(c.x * k, Screen.height - c.y * k);
            return true;
        }
        // Screen rects (pixels, bottom-left origin) of the visible chrome plates.
        public void CollectChromeScreenRects(List<Rect> into)
        {
            // Appends to into without clearing it, and adds nothing while the root has no panel.
            if (root == null || root.panel == null) return;
            float ppp = root.panel.scaledPixelsPerPoint;
            root.Query(className: "chud-plate").ForEach(e =>
            {
                // The narration plate and the centre plate are never collected.
                if (e.ClassListContains("chud-narr") || e.ClassListContains("chud-center-plate")) return;
                // The plate and every ancestor below root must be displayed, visible and at least
                // 5% opaque, and none may carry a class starting with "cfx-".
                for (var p = e; p != null && p != root; p = p.parent)
                {
                    if (p.resolvedStyle.display == DisplayStyle.None
                        || p.resolvedStyle.visibility == Visibility.Hidden || p.resolvedStyle.opacity < 0.05f)
                        return;
                    foreach (var c in p.GetClasses())
                        if (c.StartsWith("cfx-")) return;
                }
                var wb = e.worldBound;
                if (float.IsNaN(wb.width) || wb.width < 1f || wb.height < 1f) return;
                // With bottom-left origin, the rect's y is Screen.height minus the scaled yMax,
                // the plate's lower edge in panel space.
                into.Add(new Rect(wb.xMin * ppp, Screen.height - wb.yMax * ppp, wb.width * ppp, wb.height * ppp));
            });
        }
        // ========================================================CARD CLASH ==
        // A volley of shots from a card: card hits land on the card, life hits
        // on the loser's avatar (or its life label).
        public void FxVolley(Vector3 fromWorld, Vector3 cardWorld, bool loserIsPlayer, int cardHits, int lifeHits,
            bool fire, Action<int> onCardHit, Action<int> onLifeHit, Action onDone, float pace = 1f,
            UnityEngine.Color[] tint = null)
        {
            // When FX can't run, every card callback fires synchronously in index order, then
            // every life callback, then onDone, so callers still see each hit.
            var layer = EnsureFxLayer();
            var side = loserIsPlayer ? player : opponent;
            if (layer == null || AnimationsOff || !CardWorldToPanel(fromWorld, out var from) ||
                !CardWorldToPanel(cardWorld, out var cardAt))
            {
                for (int i = 0; i < cardHits; i++) onCardHit?.Invoke(i);
                for (int i = 0; i < lifeHits; i++) onLifeHit?.Invoke(i);
                onDone?.Invoke();
                return;
            }
            // The life target falls back from the avatar centre to the life label, and then to the
            // card position.
            var lifeAt = side != null && side.avatar != null && side.avatar.worldBound.width > 1f
                ? side.avatar.worldBound.center
                : side != null && side.lifeLbl != null ? side.lifeLbl.worldBound.center : cardAt;
            int total = cardHits + lifeHits;
            // With no hits, onDone runs at once and no sound plays.
            if (total == 0) { onDone?.Invoke(); return; }
            LastFxRealtime = Time.realtimeSinceStartup;
            // landed is shared by every shot's closure. onDone fires when the last shot lands,
            // whatever order the shots arrive in.
            int landed = 0;
            for (int h = 0; h < total; h++)
            {
                // A copy is needed because the for-loop variable h is one variable shared by every
                // closure, and it would read total by the time the closures run.
                int idx = h;
                // The first cardHits shots go to the card and the rest go to life, with the life
                // index rebased. With cardHits 2 and lifeHits 3, shot h = 3 reports onLifeHit(1).
                bool toCard = h < cardHits;
                var to = toCard ? cardAt : lifeAt;
                // Shot idx starts at idx × VOLLEY_INTERVAL_MS plus up to ±18 ms of jitter (the
                // first shot gets none), all scaled by pace.
                UITK.Once(layer, () =>
                {
                    LastFxRealtime = Time.realtimeSinceStartup;
                    // The integer Random.Range excludes its upper bound, so the number is 1, 2 or
                    // 3.
                    FightGame.PlaySFX("round_launch" + UnityEngine.Random.Range(1, 4));
                    Shot(layer, from, to, fire, pace, tint, () =>
                    {
                        if (toCard) onCardHit?.Invoke(idx);
                        else onLifeHit?.Invoke(idx - cardHits);
                        Impact(layer, to, fire, toCard, tint);
                        if (++landed == total) onDone?.Invoke();
                    });
                }, Mathf.RoundToInt((idx * VOLLEY_INTERVAL_MS + (idx > 0 ? UnityEngine.Random.Range(-18f, 18f) : 0f)) * pace));
            }
        }
        // State of one shot in flight; drawn and advanced per frame.
        private partial class ShotTracer
        {
            /// <summary>
            /// Used to spawn embers through the view.
            /// </summary>
            public CombatHUDUITKView owner;
            public VisualElement layer, tracer;
            public Vector2 from, to, ctrl;
            public bool fire;
            public Action onArrive;
            /// <summary>
            /// headT, tailT, streakT and lastEmber are fractions of the path, 0 to 1. w is the base
            /// ribbon width.
            /// </summary>
            public float streakT, accel, headT, tailT, flicker, haloAlpha, w, lastEmber;
            public Color halo, mid, core;
            // The flight path: a quadratic curve from the muzzle through ctrl to the target.
            Vector2 Path(float e) { float v = 1f - e; return v * v * from + 2f * v * e * ctrl + e * e * to; }
            // Per frame: the head accelerates along the path (accel bends the linear t), the tail
            // trails it by streakT, fire shots drop embers every 0.12 of the flight.
            public void Tick(VisualElement e, float t)
            {
                // accel blends the linear t toward t². With t = 0.5 and accel 0.5, headT is 0.375,
                // so the head speeds up toward the target.
                headT = Mathf.Lerp(t, t * t, accel);
                tailT = Mathf.Max(0f, headT - streakT);
                flicker = UnityEngine.Random.Range(0.85f, 1f);
                // lastEmber starts at 0, so the first ember drops once the head reaches 0.12.
                if (fire && headT - lastEmber >= 0.12f) { lastEmber = headT; owner.Ember(layer, Path(headT)); }
                // The repaint request is what makes Draw run again with the new head and tail.
                tracer.MarkDirtyRepaint();
            }
            // Three ribbons over the streak: a wide faint halo, the coloured body and a thin hot core.
            public void Draw(MeshGenerationContext mgc)
            {
                // At the start, head and tail are both 0, so nothing is drawn.
                if (headT <= tailT) return;
                // One allocation holds all three ribbons; CurveRibbon writes each into its own
                // slot, 0 to 2.
                var mwd = mgc.Allocate(RIBBON_VERTS * 3, RIBBON_INDICES * 3);
                CurveRibbon(mwd, 0, Path, tailT, headT, w * 9f, halo, haloAlpha * flicker);
                CurveRibbon(mwd, 1, Path, tailT, headT, w * 4f, mid, 0.9f * flicker);
                CurveRibbon(mwd, 2, Path, tailT, headT, w * 1.6f, core, flicker);
            }
            public void Finish()
            {
                // The tracer is removed before the callback runs, so the arrival code never sees
                // the streak still on the layer.
                tracer.RemoveFromHierarchy();
                onArrive?.Invoke();
            }
        }
        /// <summary>
        /// When the jittered ends fall less than 1 unit apart, the callback runs immediately with
        /// no tracer. Otherwise, a curved tracer animates from the muzzle to the target and calls
        /// onArrive when it completes.
        /// </summary>
        private void Shot(VisualElement layer, Vector2 from, Vector2 to, bool fire, float pace,
            UnityEngine.Color[] tint, Action onArrive)
        {
            var shot = new ShotTracer { owner = this, layer = layer, fire = fire, onArrive = onArrive };
            // Jitter both ends so hits spread instead of stacking on one spot.
            shot.from = from + UnityEngine.Random.insideUnitCircle * LIFE_SEQ_MAX_HOLD;
            shot.to = to + UnityEngine.Random.insideUnitCircle * VS_SIDE_GAP;
            var dir = shot.to - shot.from;
            float dist = dir.magnitude;
            if (dist < 1f) { onArrive?.Invoke(); return; }
            // This is the unit perpendicular; the dist < 1 check above keeps the division away
            // from zero.
            var perp = new Vector2(-dir.y, dir.x) / dist;
            float magS = UnityEngine.Random.Range(PbFxPadSide, 0.26f);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The control point sits off the midpoint by a random fraction of the distance on a
            // random side, plus a small random shift along the shot direction, so each shot bends
            // differently.
            shot.ctrl = (shot.from + shot.to) * 0.5f + perp * dist * magS * side
                       + dir * UnityEngine.Random.Range(-0.08f, 0.08f);
            // streakT converts a streak length into a fraction of the path. That length is capped
            // at 300 units for fire shots and 260 otherwise, and the fraction is clamped to 0–1.
            shot.streakT = Mathf.Clamp01(Mathf.Min(dist * PILLZBOX_GAP_CARD_WIDTHS_MOB, fire ? 300f : 260f) / dist);
            // Duration is dist / 4.2 clamped to 110–230 ms, times pace and a random 0.82–1.22. A
            // 630-unit shot at pace 1 lasts 150 × (0.82–1.22), about 123–183 ms.
            int ms = Mathf.RoundToInt(Mathf.Clamp(dist / 4.2f, 110f, 230f) * pace * UnityEngine.Random.Range(0.82f, 1.22f));
            shot.accel = UnityEngine.Random.Range(0.25f, 0.5f);
            // The element stretches over the whole layer so ribbons can be drawn anywhere on it,
            // and it ignores picking so it never catches input.
            var tracer = new VisualElement { pickingMode = PickingMode.Ignore };
            tracer.style.position = Position.Absolute;
            tracer.style.left = 0; tracer.style.top = 0;
            tracer.style.right = 0; tracer.style.bottom = 0;
            layer.Add(tracer);
            shot.tracer = tracer;
            shot.headT = 0f; shot.tailT = 0f;
            shot.flicker = 1f;
            // Colours drift in hue per shot; a clan tint overrides them.
            float hueDrift = UnityEngine.Random.Range(0f - 0.06f, PbFxPadSide);
            var halo = fire ? new Color(1f, 0.28f + hueDrift, 0.04f) : new Color(1f, PbFxBtnRaise + hueDrift, 0.18f);
            var mid = fire ? new Color(1f, PbFxBtnRaise + hueDrift, 0.12f)
                           : new Color(1f, CARD_VEIL_ALPHA + hueDrift * 0.5f, 0.5f);
            var core = fire ? new Color(1f, 0.93f, PbFxBurstSeconds) : Color.white;
            float haloA = 0.28f;
            // A tint needs at least two colours. tint[0] drives the body and core, tint[1] the
            // halo, both with the per-shot hue drift applied.
            if (tint != null && tint.Length >= 2)
            {
                var cT = Shade(tint[0], hueDrift); var cB = Shade(tint[1], hueDrift);
                halo = fire ? Color.Lerp(cB, halo, 0.35f) : cB;
                mid = fire ? Color.Lerp(cT, mid, 0.35f) : cT;
                core = Color.Lerp(cT, Color.white, PILLZBOX_GAP_CARD_WIDTHS_MOB);
                haloA = HURT_OUT;
            }
            shot.halo = halo; shot.mid = mid; shot.core = core; shot.haloAlpha = haloA;
            // Fire shots are 1.35 times wider, and every shot varies randomly by ±20%.
            shot.w = (fire ? 1.35f : 1f) * VolleyWidth * UnityEngine.Random.Range(0.8f, 1.2f);
            tracer.generateVisualContent += shot.Draw;
            // ctrl − from is the quadratic curve's starting tangent, so the flash points along the
            // initial flight direction.
            var heading = (shot.ctrl - shot.from).normalized;
            MuzzleFlash(layer, shot.from, heading, fire, tint);
            shot.lastEmber = 0f;
            // Linear easing is used because Tick applies its own acceleration through accel.
            tracer.experimental.animation.Start(0f, 1f, ms, shot.Tick).Ease(Easing.Linear)
                .OnCompleted(shot.Finish);
        }
        /// <summary>
        /// Writes RIBBON_SEG + 1 vertex pairs, starting at slot × RIBBON_VERTS, each pair
        /// straddling the path point along the normal. Width tapers with u, the final 7% narrows
        /// toward 15%, and alpha grows as u². The tail end is thin and faint while the head end is
        /// wide and bright. At u = 0.965, fade is 0.575.
        /// </summary>
        static void CurveRibbon(MeshWriteData mwd, int slot, Func<float, Vector2> path, float t0, float t1,
            float width, UnityEngine.Color c, float alpha)
        {
            ushort a = (ushort)(slot * RIBBON_VERTS);
            for (int i = 0; i <= RIBBON_SEG; i++)
            {
                float u = i / (float)RIBBON_SEG;
                float e = Mathf.Lerp(t0, t1, u);
                var p = path(e);
                // The tangent is a central difference clamped to the 0–1 path, so the endpoints
                // still get a direction.
                var d = path(Mathf.Min(1f, e + 0.01f)) - path(Mathf.Max(0f, e - 0.01f));
                // A degenerate tangent falls back to an up normal, which keeps the normalize away
                // from zero.
                var n = (d.sqrMagnitude > 1e-6f ? new Vector2(-d.y, d.x) : Vector2.up).normalized;
                float taper = Mathf.Pow(u, PILLZBOX_GAP_CARD_WIDTHS_MOB);
                float fade = u > 0.93f ? Mathf.Lerp(1f, 0.15f, (u - 0.93f) / (1f - 0.93f)) : 1f;
                float half = 0.5f * width * taper * fade;
                float ua = alpha * u * u;
                var cc = new UnityEngine.Color(c.r, c.g, c.b, ua);
                mwd.SetNextVertex(new Vertex { position = new Vector3(p.x + n.x * half, p.y + n.y * half, Vertex.nearZ), tint = cc });
                mwd.SetNextVertex(new Vertex { position = new Vector3(p.x - n.x * half, p.y - n.y * half, Vertex.nearZ), tint = cc });
            }
            // Each segment joins two consecutive vertex pairs with two triangles.
            for (int i = 0; i < RIBBON_SEG; i++)
            {
                ushort b = (ushort)(a + i * 2);
                ushort b0 = (ushort)(b + 1), b1 = (ushort)(b + 2), b2 = (ushort)(b + 3);
                Tri(mwd, b, b0, b1);
                Tri(mwd, b0, b2, b1);
            }
        }
        static void Tri(MeshWriteData mwd, ushort a, ushort b, ushort c)
        {
            mwd.SetNextIndex(a); mwd.SetNextIndex(b); mwd.SetNextIndex(c);
        }
        /// <summary>
        /// Shifts the hue by a quarter of tone, wrapping around. Hue 0.95 with tone 0.4 becomes
        /// 1.05, which wraps to 0.05; saturation and value are kept.
        /// </summary>
        static Color Shade(Color c, float tone)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return Color.HSVToRGB(Mathf.Repeat(h + tone * 0.25f, 1f), s, v);
        }
        void MuzzleFlash(VisualElement layer, Vector2 at, Vector2 u, bool fire, UnityEngine.Color[] tint)
        {
            // Tinted shots flash in their own colour, lightened.
            var flash = fire ? new Color(1f, PbFxBurstSeconds, PbFxBtnFlame) : new Color(1f, 0.95f, PbFxPixelShare);
            if (tint != null && tint.Length >= 2) flash = Color.Lerp(tint[0], Color.white, PILLZBOX_GAP_CARD_WIDTHS_MOB);
            // The flash is placed 10 units ahead of the muzzle along the heading. Over
            // KO_SETTLE_MS it grows from 0.6 to 1.2 scale while fading to nothing, and then it is
            // removed.
            var flashNode = Dot(layer, GlowTexture(), (fire ? 74f : 58f) * 1.3f, flash);
            Place(flashNode, at + u * 10f);
            flashNode.experimental.animation.Start(0f, 1f, KO_SETTLE_MS,
                (e, t) =>
                {
                    e.style.scale = new Scale(Vector2.one * (0.6f + 0.6f * t));
                    e.style.opacity = 1f - t;
                }).OnCompleted(() => flashNode.RemoveFromHierarchy());
        }
    }
}
