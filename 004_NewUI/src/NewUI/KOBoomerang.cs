/*
 * Plays a timed UI Toolkit effect in which a clan logo leaves its card, spins along a curved path
 * into an avatar, shatters it into textured shards, loops back and settles into the card again.
 * Play checks the Request, derives durations, colours and geometry, builds an overlay of elements,
 * and schedules Tick on every panel update. Each Tick turns real elapsed time into milliseconds,
 * and Step uses them to pick a phase, place the logo and spawn trail, spark and speed-line data.
 * The generateVisualContent callbacks DrawBack and DrawShards paint that shared data when
 * repainted. Finish stops the clock, restores the card and fires the Request's callbacks, and it
 * can be called at any point. The static Preview entry points run the effect in Play mode, either
 * on the combat HUD or on a stage the code builds itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// One instance runs one effect at a time: calling Play again settles the previous run through
    /// Finish before the new one starts, so the same instance can be reused.
    /// </summary>
    public sealed class KOBoomerang
    {
        // ─── Public API ───────────────────────────────────────────────
        public sealed class Request
        {
            /// <summary>
            /// Play needs Layer, Logo, LogoCenter and Avatar, with both elements attached to a
            /// panel and the avatar at least 1 px wide. Without them it fires OnHit and OnDone at
            /// once and returns false.
            /// </summary>
            public VisualElement Layer;            // where the fx live (screen overlay)
            public Sprite Logo;                    // clan logo, clean atlas sprite
            /// <summary>
            /// Read again on every Step through SafeHome, so the logo follows the card if the card
            /// moves during the run.
            /// </summary>
            public Func<Vector2> LogoCenter;      // live "home" of the logo, layer space
            public float LogoSize;                 // resting logo size (px)
            public Action<bool> SetLogoVisible;    // hide/show the real logo

            public VisualElement Avatar;           // the avatar that gets hit
            /// <summary>
            /// Element 0 sets the main energy colour and element 1 the secondary one, but only when
            /// the settings' UseClanColor is on.
            /// </summary>
            public Color[] Tint;                   // clan tints, may be null
            public Action<float> CardScale;        // small card scale when it hits
            public Action<Vector2, float, int> Shake; // screen shake hook, called on impact
            public Action<string> PlaySfx;         // slot name from the profile
            public Action<VisualElement> AvatarShattered; // hook for the real destruction
            public Action OnHit;                   // gold, HP: right at impact
            public Action OnDone;                  // final cleanup
        }

        /// <summary>
        /// Trail, sparks and speed lines are filled by Step and read, and partly pruned, by
        /// DrawBack on repaint; shards are built at impact and drawn by DrawShards.
        /// </summary>
        readonly List<TrailPoint> trail = new();
        readonly List<Spark> sparks = new();
        readonly List<Line> speedLines = new();
        readonly List<Shard> shards = new();
        /// <summary>
        /// Millisecond timestamps for one-shot effects; -1 means the effect is idle. DrawBack,
        /// UpdateFlash and ApplyShake read them to get each effect's age.
        /// </summary>
        float shockAt = -1f, snapRingAt = -1f, flashAt = -1f, shakeAt = -1f;

        KOBoomerangSettings s;
        KOBoomerangSettings.Quality q;
        Request r;
        VisualElement fx, back, shardsEl, flashEl, logoRoot, glowEl, shadowEl, rimEl, faceEl, heatEl;
        IVisualElementScheduledItem tick;
        float t0, nowMs;
        bool hitDone, finished, logoBack, impactBuilt, shattered;
        Color energy, energy2;
        /// <summary>
        /// sBig is the pixel size the logo elements are laid out at. s0 is the scale that shrinks
        /// them back to the card logo's resting size.
        /// </summary>
        float sBig, s0;
        /// <summary>
        /// Every point is in the coordinate space of the fx element. dir points from home to the
        /// avatar centre, and nrm is perpendicular to it.
        /// </summary>
        Vector2 home, target, dir, nrm, detachEnd, overshootEnd, pos, prevPos;
        float side, dist, angle;
        Rect avatarRect;
        Texture shardTex;
        float lastLineMs, lastSparkMs;
        float[] shockJag;
        /// <summary>
        /// Phase durations in ms, copied from the settings in Play: charge, detach, throw, impact,
        /// hit-stop, return and reintegrate.
        /// </summary>
        int C, D, T, I, H, R, G;
        bool flashedDetach, threw, returned;
        float flashMs, flashSize;

        /// <summary>
        /// Phase boundaries add up the durations. For example, C=300, D=150, T=400, I=200, R=500
        /// and G=300 give impact at 850, return at 1050, snap at 1550 and end at 1850 ms.
        /// </summary>
        int ImpactAt => C + D + T;
        int ReturnAt => ImpactAt + I;
        int SnapAt => ReturnAt + R;
        int EndAt => SnapAt + G;

        public bool Play(Request request, KOBoomerangSettings settings = null)
        {
            // Settles any earlier run first, so its card is restored and its OnDone fires before
            // this run's state is reset below.
            Finish();
            r = request;
            s = settings != null ? settings : KOBoomerangSettings.LoadOrDefault();
            q = s.Active;
            finished = hitDone = logoBack = impactBuilt = shattered = false;
            flashedDetach = threw = returned = false;
            trail.Clear(); sparks.Clear(); speedLines.Clear(); shards.Clear();
            shockAt = snapRingAt = flashAt = shakeAt = -1f;
            lastSparkMs = lastLineMs = 0f;

            // Any missing piece, a detached element or an avatar with no layout width ends the run
            // before any element is built.
            if (r == null || r.Layer == null || r.Layer.panel == null
                || r.Logo == null || r.LogoCenter == null
                || r.Avatar == null || r.Avatar.panel == null
                || r.Avatar.worldBound.width < 1f)
            {
                // finished is set with tick still null, so a later Finish returns early and OnHit
                // and OnDone are not fired a second time.
                finished = true;
                // Nothing animates, so fire the hit and the end right away.
                r?.OnHit?.Invoke();
                r?.OnDone?.Invoke();
                return false;
            }

            C = s.ChargeMs;
            D = s.DetachMs;
            T = s.ThrowMs;
            // Impact lasts at least 40 ms longer than the hit-stop, so the overshoot that follows
            // it never divides by zero. ImpactMs 100 with HitStopMs 120 gives I = 160.
            I = System.Math.Max(s.ImpactMs, s.HitStopMs + 40);
            H = s.HitStopMs;
            R = s.ReturnMs;
            G = s.ReintegrateMs;

            Color def = s.EnergyColor;
            // Clan tints are pushed to at least 0.75 saturation and 0.95 value. Without a second
            // tint, the secondary colour is the main one blended 40% toward white.
            energy = s.UseClanColor && r.Tint != null && r.Tint.Length > 0
                ? Saturate(r.Tint[0]) : def;
            energy2 = s.UseClanColor && r.Tint != null && r.Tint.Length > 1
                ? Saturate(r.Tint[1]) : Color.Lerp(energy, Color.white, 0.4f);

            BuildElements();

            // The avatar rect is taken into fx space once, so target and the shard geometry stay
            // fixed even if the avatar moves later.
            avatarRect = fx.WorldToLocal(r.Avatar.worldBound);
            target = avatarRect.center;
            // The avatar centre doubles as the fallback home if LogoCenter throws or returns NaN
            // on this first read.
            home = SafeHome(target);
            pos = prevPos = home;

            // The logo is drawn at the larger of the scaled size and the minimum. With LogoSize
            // 44, MaxLogoScale 3 and MinLogoSize 100, sBig is 132 and s0 is 0.33, so at scale s0
            // the overlay matches the card logo.
            sBig = System.Math.Max(r.LogoSize * s.MaxLogoScale, s.MinLogoSize);
            s0 = Mathf.Clamp(r.LogoSize / sBig, 0.1f, 1f);

            Vector2 d = target - home;
            // Clamped to 1 so an avatar that sits exactly on the logo still gives a finite
            // direction.
            dist = System.Math.Max(1f, d.magnitude);
            dir = d / dist;
            nrm = new Vector2(-dir.y, dir.x);
            // The curve side flips with horizontal direction, so throws to the left and to the
            // right bend as mirror images.
            side = dir.x >= 0f ? 1f : -1f;
            detachEnd = home;
            overshootEnd = target + dir * s.Overshoot * dist;

            SizeLogo();
            // The real card logo is hidden from here on; the overlay copy stands in for it until
            // the lift phase shows it again.
            r.SetLogoVisible?.Invoke(false);

            // Elapsed time comes from realtimeSinceStartup, so the timing does not change with
            // Time.timeScale.
            t0 = Time.realtimeSinceStartup;
            nowMs = 0f;
            Sfx(s.SfxCharge);
            // Every(0) runs Tick on each scheduler update. The direct call that follows places the
            // logo before the first frame is drawn.
            tick = fx.schedule.Execute(Tick).Every(0);
            Tick();
            return true;
        }

        /// <summary>Safe to call any time. Settles whatever is left and gives the card back.</summary>
        public void Finish()
        {
            // Returns when there is nothing to settle: no run yet, or a run that has already been
            // finished.
            if (r == null || (finished && tick == null))
                return;
            bool wasDone = finished;
            finished = true;
            tick?.Pause();
            tick = null;

            // If the run stopped before impact, the avatar is still hidden and OnHit fired here,
            // so callers get the hit in every case.
            if (!hitDone)
            {
                hitDone = true;
                HideAvatar();
                Safe(r.OnHit);
            }
            // Card logo visibility and card scale go back to their resting state however the run
            // ended.
            Safe(() => r.SetLogoVisible?.Invoke(true));
            Safe(() => r.CardScale?.Invoke(1f));
            if (fx != null)
                fx.RemoveFromHierarchy();
            // OnDone fires only if this call did the finishing, not when the failed path in Play
            // already fired it.
            if (!wasDone)
                Safe(r.OnDone);
        }

        /// <summary>Seconds from Play until the punishment lands.</summary>
        public static float HitSeconds(KOBoomerangSettings set) => set.ImpactAtMs / 1000f;
        /// <summary>
        /// Static length helpers that read the settings, so callers can schedule around the effect
        /// without playing it.
        /// </summary>
        public static float TotalSeconds(KOBoomerangSettings set) => set.TotalMs / 1000f;
        /// <summary>
        /// True only between a successful Play and its Finish.
        /// </summary>
        public bool Running => tick != null && !finished;

        // ─── Build ────────────────────────────────────────────────────
        void BuildElements()
        {
            // The root fx element fills the Layer, and ApplyShake moves it as a whole. Children
            // added later draw on top, so the order is back effects, shards, flash and then the
            // logo.
            fx = Abs();
            fx.style.left = fx.style.top = fx.style.right = fx.style.bottom = 0;
            r.Layer.Add(fx);

            back = Abs();
            back.style.left = back.style.top = back.style.right = back.style.bottom = 0;
            back.generateVisualContent += DrawBack;
            fx.Add(back);

            shardsEl = Abs();
            shardsEl.style.left = shardsEl.style.top = shardsEl.style.right = shardsEl.style.bottom = 0;
            shardsEl.generateVisualContent += DrawShards;
            fx.Add(shardsEl);

            flashEl = Abs();
            // The flash is centred on its left/top point by the -50% translate, so Flash can place
            // it by its centre.
            flashEl.style.backgroundImage = new StyleBackground(GlowTex());
            flashEl.style.opacity = 0f;
            flashEl.style.translate = new StyleTranslate(
                new Translate(Length.Percent(-50f), Length.Percent(-50f)));
            fx.Add(flashEl);

            logoRoot = Abs();
            // The logo root is centred the same way, so ApplyLogo's position is the logo centre
            // and it rotates and scales about that centre.
            logoRoot.style.translate = new StyleTranslate(
                new Translate(Length.Percent(-50f), Length.Percent(-50f)));

            glowEl = Abs();
            glowEl.style.backgroundImage = new StyleBackground(GlowTex());

            // Four silhouettes of the same sprite, each tinted differently: a 60% black shadow, a
            // hot rim, the white face that shows the sprite's own colours, and a hot overlay on
            // top. Their order decides what covers what.
            shadowEl = Fill(r.Logo, UITK.Alpha(Color.black, 0.6f));
            rimEl = Fill(r.Logo, s.HotColor);
            faceEl = Fill(r.Logo, Color.white);
            heatEl = Fill(r.Logo, s.HotColor);

            logoRoot.Add(glowEl);
            logoRoot.Add(shadowEl);
            logoRoot.Add(rimEl);
            logoRoot.Add(faceEl);
            logoRoot.Add(heatEl);
            fx.Add(logoRoot);
        }

        /// <summary>
        /// The root is always sized sBig and shrunk by scale in ApplyLogo. The glow is 2.3 times
        /// that size and centred by the negative offset: with sBig 132 it is 303.6 px wide at left
        /// -85.8.
        /// </summary>
        void SizeLogo()
        {
            logoRoot.style.width = sBig;
            logoRoot.style.height = sBig;
            float g = sBig * 2.3f;
            glowEl.style.width = g;
            glowEl.style.height = g;
            glowEl.style.left = (sBig - g) * 0.5f;
            glowEl.style.top = (sBig - g) * 0.5f;
        }

        // ─── Clock ────────────────────────────────────────────────────
        void Tick()
        {
            // Tick can still fire after Finish in the same update, so this guard stops it from
            // touching elements that were removed.
            if (finished)
                return;
            try
            {
                // If the layer leaves the panel mid-run, the run is settled instead of drawing
                // into a detached tree.
                if (fx == null || fx.panel == null)
                {
                    Finish();
                    return;
                }
                nowMs = (Time.realtimeSinceStartup - t0) * 1000f;
                Step(nowMs);
                if (nowMs >= EndAt)
                    Finish();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish();
            }
        }

        void Step(float ms)
        {
            // The live logo position replaces home, and the previous home serves as the fallback,
            // so one bad read keeps the last good spot.
            Vector2 live = SafeHome(home);
            home = live;
            // Keeping the last position lets SpeedLines and TrailSpark work out the direction of
            // motion this frame.
            prevPos = pos;

            float lScale;
            float lSquash = 0f, relief = 0f, glow = 0f, heat = 0f;
            float cardScale = 1f;

            // Exactly one impact edge for the whole run. If it never comes, Finish
            // calls OnHit itself.
            if (ms >= ImpactAt && !impactBuilt)
            {
                impactBuilt = true;
                OnImpact(ms);
            }
            if (ms >= ImpactAt + H && impactBuilt && !shattered)
            {
                shattered = true;
                Explode(ms);
            }

            if (ms < C)
            {
                // BUILDUP: logo vibrates, heats, sucks in.
                float t = ms / System.Math.Max(1, C);
                // The jitter radius grows from 0.3 to 1.3 times ChargeVibration as the charge
                // builds. The scale pulse makes two full sine cycles, with a size that grows with
                // t.
                pos = home + UnityEngine.Random.insideUnitCircle * s.ChargeVibration * (0.3f + t);
                angle = UnityEngine.Random.Range(-3f, 3f) * t;
                lScale = s0 * (1f + 0.07f * Mathf.Sin(t * Mathf.PI * 4f) * t);
                glow = 0.9f * t;
                heat = 0.3f * t;
                // The card dips to 95.5% of its size by the end of the charge, and the detach
                // phase brings it back to 100%.
                cardScale = 1f - 0.045f * Mathf.Sin(t * Mathf.PI * 0.5f);
                // On Low quality no charge sparks spawn; otherwise one spawns when at least 28 ms
                // have passed since the last.
                if (q != KOBoomerangSettings.Quality.Low && ms - lastSparkMs > 28f)
                {
                    lastSparkMs = ms;
                    ChargeSpark(ms);
                }
            }
            else if (ms < C + D)
            {
                // DETACH: the logo lifts out of the card.
                float rel = (ms - C) / System.Math.Max(1, D);
                if (!flashedDetach)
                {
                    flashedDetach = true;
                    Flash(home, sBig * 1.7f, 140, Color.white);
                    Sfx(s.SfxDetach);
                }
                // A cubic ease-out. The logo rises 0.22 sBig, steps back 0.12 sBig against the
                // throw direction, and tips to -55 degrees, the angle the throw starts from.
                float e = 1f - Mathf.Pow(1f - rel, 3f);
                pos = home + new Vector2(0f, -sBig * 0.22f) * e - dir * sBig * 0.12f * e;
                // The last detach point is where the throw curve starts, so the path stays
                // continuous between phases.
                detachEnd = pos;
                angle = -55f * rel * rel;
                // BackOut makes the scale pass 1 slightly before it settles, a pop as the logo
                // grows to full size.
                lScale = Mathf.LerpUnclamped(s0, 1f, BackOut(rel, 1.4f));
                relief = e;
                glow = 0.9f + 0.4f * (1f - rel);
                heat = 0.35f;
                cardScale = 1f - 0.045f * (1f - rel);
            }
            else if (ms < ImpactAt)
            {
                // THROW: spin + arc toward the avatar.
                float rel = (ms - C - D) / System.Math.Max(1, T);
                if (!threw)
                {
                    threw = true;
                    Sfx(s.SfxSpin);
                }
                float e = Mathf.Clamp01(s.ThrowEase.Evaluate(rel));
                // Both control points are pushed to the same side by ThrowCurvature times
                // distance, the second one by 70% as much, so the arc bows to one side and
                // straightens into the avatar.
                Vector2 c1 = detachEnd + dir * dist * 0.33f + nrm * side * s.ThrowCurvature * dist;
                Vector2 c2 = target - dir * dist * 0.3f
                    + nrm * side * s.ThrowCurvature * dist * 0.7f;
                pos = Bezier(detachEnd, c1, c2, target, e);
                // The blend 0.85 rel + 0.15 rel² equals 1 at rel = 1, so the spin speeds up
                // slightly and ends at exactly ThrowTurns turns past -55. That is the angle k the
                // impact phase starts from.
                angle = -55f + 360f * s.ThrowTurns * (rel * 0.85f + rel * rel * 0.15f);
                lScale = Mathf.Lerp(1f, 0.93f, rel);
                lSquash = 1f;
                relief = 1f;
                glow = 0.85f;
                heat = 0.4f + 0.1f * Mathf.Sin(ms * 0.05f);
                Trail(ms);
                if (q != KOBoomerangSettings.Quality.Low)
                {
                    SpeedLines(ms);
                }
                // Trail sparks come every 14 ms on High and every 26 ms otherwise, Low included.
                if (ms - lastSparkMs > (q == KOBoomerangSettings.Quality.High ? 14f : 26f))
                {
                    lastSparkMs = ms;
                    TrailSpark(ms);
                }
            }
            else if (ms < ReturnAt)
            {
                // IMPACT: folds around the avatar, then shatters.
                float k = -55f + 360f * s.ThrowTurns; // keep whatever angle the arc had
                float rel = ms - ImpactAt - H;        // negative until the hit-stop is over
                if (rel < 0f)
                {
                    // the hit-stop: parked on the avatar while the fracture builds
                    pos = target;
                    angle = k;
                    lScale = 1.12f;
                }
                else
                {
                    // After the hit-stop, a quadratic ease-out carries the logo on to overshootEnd
                    // and adds 140 degrees. At ReturnAt it stands at overshootEnd at angle k +
                    // 140, where the return curve and baseAngle begin.
                    float f = rel / Mathf.Max(1, I - H);
                    float p = 1f - (1f - f) * (1f - f);
                    pos = target + dir * s.Overshoot * dist * p;
                    angle = k + 140f * p;
                    lScale = Mathf.Lerp(1.05f, 0.95f, f);
                }
                overshootEnd = target + dir * s.Overshoot * dist;
                lSquash = 1f;
                relief = 1f;
                glow = 1f;
                heat = 0.45f;
                Trail(ms);
            }
            else if (ms < SnapAt)
            {
                // RETURN: comes back curved.
                float rel = (ms - ReturnAt) / System.Math.Max(1, R);
                if (!returned)
                {
                    returned = true;
                    Sfx(s.SfxReturn);
                }
                float e = Mathf.Clamp01(s.ReturnEase.Evaluate(rel));
                float travelled = s.Overshoot * dist;
                // These control points use -nrm, the side opposite to the throw arc, so the way
                // out and the way back together form a loop.
                Vector2 c1 = overshootEnd + dir * travelled * 0.8f - nrm * side * s.ReturnCurvature * dist;
                Vector2 c2 = home + (overshootEnd - home) * 0.25f - nrm * side * s.ReturnCurvature * dist * 0.9f;
                // The curve ends at the live home, so the return lands on the card even if the
                // card has moved.
                pos = Bezier(overshootEnd, c1, c2, home, e);
                float baseAngle = -55f + 360f * s.ThrowTurns + 140f;
                angle = baseAngle + 360f * s.ReturnTurns * (1f - (1f - rel) * (1f - rel));
                // By the end of the return the scale grows to 1.15 times the resting scale, ready
                // for the squeeze in the lift phase.
                lScale = Mathf.Lerp(0.95f, s0 * 1.15f, rel * rel);
                lSquash = 1f - rel;
                relief = 1f;
                glow = Mathf.Lerp(0.75f, 0.4f, rel);
                heat = Mathf.Lerp(0.4f, 0.15f, rel);
                Trail(ms);
                // On High, speed lines continue only through the first half of the return.
                if (q == KOBoomerangSettings.Quality.High && rel < 0.5f)
                {
                    SpeedLines(ms);
                }
            }
            else
            {
                // LIFT: reintegrates.
                float rel = Mathf.Clamp01((ms - SnapAt) /
                    System.Math.Max(1, G));
                // On the first lift frame the real card logo shows again, and the overlay copy
                // fades over it from rel 0.55 onward.
                if (!logoBack)
                {
                    logoBack = true;
                    Safe(() => r.SetLogoVisible?.Invoke(true));
                    Sfx(s.SfxSnap);
                    snapRingAt = ms;
                    SnapSparks(ms);
                }
                pos = home;
                float k0 = -55f + 360f * s.ThrowTurns + 140f + 360f * s.ReturnTurns;
                // k1 is the next multiple of 360 at or above k0, so the logo spins forward and
                // comes to rest upright. With ThrowTurns 2 and ReturnTurns 1, k0 = 1165 and k1 =
                // 1440, a further 275 degrees.
                float k1 = Mathf.Ceil(k0 / 360f) * 360f;
                // The rel × 1.6 factor finishes the rotation by rel 0.625, before the overlay has
                // faded much.
                angle = Mathf.LerpUnclamped(k0, k1, BackOut(Mathf.Min(1f, rel * 1.6f), 1.2f));
                // The scale squeezes to 0.9 times resting by rel 0.45, then springs back to
                // resting with an overshoot.
                lScale = rel < 0.45f
                    ? Mathf.Lerp(s0 * 1.15f, s0 * 0.9f, rel / 0.45f)
                    : Mathf.LerpUnclamped(s0 * 0.9f, s0, BackOut((rel - 0.45f) / 0.55f, 1.6f));
                relief = 1f - rel;
                glow = rel < 0.3f
                    ? Mathf.Lerp(0.4f, 1f, rel / 0.3f)
                    : Mathf.Lerp(1f, 0f, (rel - 0.3f) / 0.7f);
                heat = 0.25f * (1f - rel);
                // The card swells by up to 5% and returns to 1 as the logo settles, since sin(π)
                // is 0.
                cardScale = 1f + 0.05f * Mathf.Sin(rel * Mathf.PI) * (1f - 0.5f * rel);
                logoRoot.style.opacity = rel < 0.55f ? 1f : 1f - (rel - 0.55f) / 0.45f;
            }

            ApplyLogo(pos, angle, lScale, lSquash, relief, glow * s.GlowIntensity, heat);

            // The card scale is pushed on every frame, so phases that leave it at 1 undo any
            // earlier squeeze.
            Safe(() => r.CardScale?.Invoke(cardScale));
            ApplyShake(ms);
            UpdateFlash(ms);

            // Effects are drawn from the shared lists only on repaint, so each Step marks the back
            // layer dirty, and the shard layer only once shards exist.
            back.MarkDirtyRepaint();
            if (shards.Count > 0)
                shardsEl.MarkDirtyRepaint();
        }

        // ─── The logo, drawn in UI Toolkit ────────────────────────────
        void ApplyLogo(Vector2 at, float deg, float scale, float squash, float relief, float glow, float heat)
        {
            logoRoot.style.left = at.x;
            logoRoot.style.top = at.y;
            logoRoot.style.rotate = new StyleRotate(new Rotate(new Angle(deg)));
            float sxScale = scale * (1f - 0.13f * squash);
            // Squash flattens only the vertical axis, by up to 13%, which gives a flying disc look
            // while the logo travels.
            logoRoot.style.scale = new StyleScale(new Scale(new Vector3(scale, sxScale, 1f)));

            // The relief: the logo is solid, the shadow shifts away and fades in. No 3D anywhere.
            float off = s.ReliefOffset * relief;
            // The shadow is a child of the rotating root, so its offset (off, off) is turned by
            // minus the root angle. On screen it keeps the same diagonal direction while the logo
            // spins.
            float rad = -deg * Mathf.Deg2Rad;
            Vector2 o = new Vector2(Mathf.Cos(rad) * off - Mathf.Sin(rad) * off,
                                    Mathf.Sin(rad) * off + Mathf.Cos(rad) * off);
            shadowEl.style.translate = new StyleTranslate(new Translate(o.x, o.y));
            shadowEl.style.opacity = relief;

            glowEl.style.unityBackgroundImageTintColor = UITK.Alpha(energy, Mathf.Clamp01(glow));
            // The rim reaches full strength at heat 0.625 and sits 10% larger than the face, so it
            // shows as a hot edge around it.
            rimEl.style.opacity = Mathf.Clamp01(heat * 1.6f);
            rimEl.style.scale = new StyleScale(new Scale(new Vector3(1.10f, 1.10f, 1f)));
            heatEl.style.opacity = Mathf.Clamp01(heat);
        }

        // ─── Impact, chip, shatter ────────────────────────────────────
        void OnImpact(float ms)
        {
            // hitDone is set here so Finish will not fire OnHit again.
            hitDone = true;
            Sfx(s.SfxImpact);
            Sfx(s.SfxCall);
            float span = Mathf.Max(avatarRect.width, avatarRect.height);
            Flash(target, span * s.FlashSize, 220, Color.Lerp(Color.white, energy, 0.25f));
            shockAt = ms;
            // 28 random values fix the shape of the shockwave ring for this impact, so it does not
            // flicker from one repaint to the next.
            shockJag = new float[28];
            for (int i = 0; i < shockJag.Length; i++)
                shockJag[i] = UnityEngine.Random.Range(-1f, 1f);
            // Shards are built before the avatar is hidden, because BuildShards reads the avatar's
            // resolved background and radius.
            BuildShards();
            HideAvatar();
            // The burst has 6, 14 or 22 sparks for Low, Medium and High. Each flies 160 to 420
            // px/s in a random direction, plus 120 px/s along the throw.
            int burst = q == KOBoomerangSettings.Quality.Low ? 6
                : q == KOBoomerangSettings.Quality.High ? 22 : 14;
            for (int i = 0; i < burst; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                var v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(160f, 420f)
                    + dir * 120f;
                AddSpark(target, v, ms, UnityEngine.Random.Range(260f, 460f),
                    UnityEngine.Random.Range(4f, 9f), UnityEngine.Random.value < 0.5f ? energy : s.HotColor);
            }
            shakeAt = ms;
            if (s.ShakeIntensity > 0f)
            {
                // The shake hook gets the throw direction, intensity and duration; ApplyShake also
                // shakes the fx layer itself from shakeAt.
                Safe(() => r.Shake?.Invoke(dir, s.ShakeIntensity, s.ShakeMs));
            }
            Safe(r.OnHit);
        }

        void HideAvatar()
        {
            if (r?.Avatar == null)
                return;
            // The avatar is hidden with opacity rather than removed, so its layout slot stays. The
            // AvatarShattered hook is where the caller's own handling happens.
            r.Avatar.style.opacity = 0f;
            Safe(() => r.AvatarShattered?.Invoke(r.Avatar));
        }

        /// <summary>
        /// Shards wait with Delay at float.MaxValue during the hit-stop. Here each gets a release
        /// time 0 to 40 ms from now, so the pieces burst out staggered.
        /// </summary>
        void Explode(float ms)
        {
            Sfx(s.SfxShatter);
            foreach (var sh in shards)
                sh.Delay = ms + UnityEngine.Random.Range(0f, 40f);
        }

        /// <summary>
        /// Pieces cut out of the avatar's own texture. Pieces are clipped polygons whose UVs
        /// sample the avatar texture.
        /// </summary>
        void BuildShards()
        {
            shards.Clear();
            // The texture is chosen from the avatar's resolved background: a texture cropped as by
            // cover, a sprite's atlas rect, or a render texture across its full UV range. With
            // none of these, DrawShards uses flat colour.
            Background bg = r.Avatar.resolvedStyle.backgroundImage;
            Rect uvRect = new Rect(0, 0, 1, 1);
            shardTex = null;
            if (bg.texture != null)
            {
                shardTex = bg.texture;
                uvRect = CoverUv(bg.texture.width, bg.texture.height);
            }
            else if (bg.sprite != null && bg.sprite.texture != null)
            {
                shardTex = bg.sprite.texture;
                var tr = bg.sprite.textureRect;
                uvRect = new Rect(tr.x / shardTex.width, tr.y / shardTex.height,
                                  tr.width / shardTex.width, tr.height / shardTex.height);
            }
            else if (bg.renderTexture != null)
            {
                shardTex = bg.renderTexture;
            }

            // Low caps the count at 6 and High multiplies it by 1.3. Each wedge gives two shards,
            // so Fragments 16 on Medium gives 8 wedges and 16 shards.
            int n = s.Fragments;
            if (q == KOBoomerangSettings.Quality.Low)
                n = Mathf.Min(n, 6);
            else if (q == KOBoomerangSettings.Quality.High)
                n = Mathf.RoundToInt(n * 1.3f);
            int frags = Mathf.Clamp(n / 2, 3, 24);
            // An avatar whose corner radius is at least 40% of its width is cut as a circle, not a
            // rectangle.
            bool round = r.Avatar.resolvedStyle.borderTopLeftRadius >= avatarRect.width * 0.4f;
            Rect b = avatarRect;

            // The break centre is moved back against the throw by 12% of the avatar's shorter
            // side, toward the side the logo came from.
            Vector2 c = b.center - dir * Mathf.Min(b.width, b.height) * 0.12f;
            float[] ang = new float[frags];
            float step = Mathf.PI * 2f / frags;
            // A random starting offset and up to ±32% jitter per wedge keep the cuts from looking
            // regular, while each angle stays in its own step.
            float offs = UnityEngine.Random.Range(0f, step);
            for (int i = 0; i < frags; i++)
                ang[i] = offs + i * step + UnityEngine.Random.Range(-0.32f, 0.32f) * step;

            var p = new Vector2[frags];
            for (int i = 0; i < frags; i++)
            {
                Vector2 edge = Boundary(b, c, ang[i], round);
                // Inner ring points fall 32% to 58% of the way from the centre to the outline.
                p[i] = Vector2.Lerp(c, edge, UnityEngine.Random.Range(0.32f, 0.58f));
            }
            for (int i = 0; i < frags; i++)
            {
                int j = (i + 1) % frags;
                float fi = ang[i];
                float fj = ang[j];
                // For the last wedge the next angle wraps past 2π, so Corners still gets a rising
                // range.
                if (fj < fi)
                    fj += Mathf.PI * 2f;
                var a = new List<Vector2>();
                a.Add(c);
                a.Add(p[i]);
                a.Add(p[j]);
                // The inner triangle flies at 0.7 times the speed of the outer piece.
                AddShard(a, b, uvRect, c, 0.7f);
                var d = new List<Vector2>();
                d.Add(p[i]);
                d.Add(Boundary(b, c, fi, round));
                // e refers to the same list as d, so the outer shard runs: inner point, outline at
                // the first angle, corners between, outline at the second angle, inner point.
                var e = d;
                foreach (var k in Corners(b, c, fi, fj, round))
                    e.Add(k);
                e.Add(Boundary(b, c, fj, round));
                e.Add(p[j]);
                AddShard(e, b, uvRect, c, 1.0f);
            }
        }

        void AddShard(List<Vector2> poly, Rect b, Rect uvRect, Vector2 c, float speed)
        {
            var ce = Vector2.zero;
            foreach (var q in poly)
                ce += q;
            // The centroid is the mean of the vertices. It becomes the shard's pivot and start
            // position, and the outline is stored relative to it for spinning.
            ce /= poly.Count;
            var sh = new Shard
            {
                Local = new Vector2[poly.Count],
                Uv = new Vector2[poly.Count],
                Home = ce
            };
            for (int i = 0; i < poly.Count; i++)
            {
                sh.Local[i] = poly[i] - ce;
                float fu = (poly[i].x - b.xMin) / b.width;
                // v is flipped because the UI's y grows downward while texture v grows upward.
                float fv = 1f - (poly[i].y - b.yMin) / b.height;
                sh.Uv[i] = new Vector2(uvRect.xMin + fu * uvRect.width,
                                       uvRect.yMin + fv * uvRect.height);
            }
            Vector2 outDir = ce - c;
            // A shard sitting on the break centre gets a random outward direction instead of a
            // zero vector.
            outDir = outDir.sqrMagnitude > 0.01f ? outDir.normalized : (Vector2)UnityEngine.Random.insideUnitCircle.normalized;
            // The outward direction is mixed with the throw direction, so pieces fly away from the
            // hit.
            sh.Vel = (outDir * 0.8f + dir * 0.55f).normalized
                * s.FragmentSpeed * UnityEngine.Random.Range(0.6f, 1.25f) * speed;
            sh.Spin = UnityEngine.Random.Range(220f, 620f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // float.MaxValue marks a shard that is built but not released. DrawShards then draws
            // it in place, so during the hit-stop the shards show the avatar image.
            sh.Delay = float.MaxValue;
            shards.Add(sh);
        }

        // ─── Drawing ──────────────────────────────────────────────────
        void DrawShards(MeshGenerationContext mgc)
        {
            if (shards.Count == 0)
                return;
            int verts = 0, idx = 0;
            foreach (var sh in shards)
            {
                // Each shard is a fan: one centre vertex, one vertex per outline point, and one
                // triangle per outline edge.
                verts += sh.Local.Length + 1;
                idx += sh.Local.Length * 3;
            }
            // Indices are 16-bit, so a mesh this large is skipped rather than allowed to overflow
            // them.
            if (verts > 60000)
                return;
            var md = shardTex != null ? mgc.Allocate(verts, idx, shardTex) : mgc.Allocate(verts, idx);
            ushort baseV = 0;
            float burn = Mathf.Max(1, s.BurnMs);
            foreach (var sh in shards)
            {
                // An unreleased shard gives et = 0, so it has not moved, cooled or spun.
                float et = Mathf.Max(0f, nowMs - sh.Delay) / 1000f;
                float cool = Mathf.Clamp01(et * 1000f / burn);
                // Released shards shrink from 94% toward 55% of their size on a squared curve over
                // BurnMs.
                float shrink = sh.Delay == float.MaxValue ? 0.94f : Mathf.Lerp(0.94f, 0.55f, cool * cool);
                // Constant velocity plus half of FragmentGravity times t² downward. A shard at 300
                // px/s with gravity 1200 after 0.2 s has moved 60 px along its velocity and 24 px
                // down.
                var q = sh.Home + sh.Vel * et + new Vector2(0f, 0.5f * s.FragmentGravity * et * et);
                float rot = sh.Spin * et * Mathf.Deg2Rad;
                float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
                // Hot, cooling to the clan colour, then out.
                Color col = cool < 0.3f
                    ? Color.white
                    : cool < 0.65f
                        ? Color.Lerp(Color.white, s.HotColor, (cool - 0.3f) / 0.35f)
                        : Color.Lerp(s.HotColor, energy * 0.7f, (cool - 0.65f) / 0.35f);
                col.a = cool < 0.55f ? 1f : 1f - (cool - 0.55f) / 0.45f;
                if (shardTex == null)
                    col = Color.Lerp(energy, col, 0.5f); // no texture: fall back to flat tint
                Color32 c32 = col;
                // The fan centre samples the mean of the outline UVs, so the texture runs across
                // the fan without a seam.
                Vector2 uvC = Vector2.zero;
                foreach (var u in sh.Uv)
                    uvC += u;
                uvC /= sh.Uv.Length;
                md.SetNextVertex(new Vertex
                {
                    position = new Vector3(q.x, q.y, Vertex.nearZ),
                    tint = c32,
                    uv = uvC
                });
                for (int i = 0; i < sh.Local.Length; i++)
                {
                    Vector2 l = sh.Local[i] * shrink;
                    Vector2 wp = q + new Vector2(l.x * cs - l.y * sn, l.x * sn + l.y * cs);
                    md.SetNextVertex(new Vertex
                    {
                        position = new Vector3(wp.x, wp.y, Vertex.nearZ),
                        tint = c32,
                        uv = sh.Uv[i]
                    });
                }
                int n = sh.Local.Length;
                for (int i = 0; i < n; i++)
                {
                    // Triangle i joins the centre to outline points i and i+1, and the last one
                    // wraps back to point 0.
                    md.SetNextIndex(baseV);
                    md.SetNextIndex((ushort)(baseV + 1 + i));
                    md.SetNextIndex((ushort)(baseV + 1 + (i + 1) % n));
                }
                baseV += (ushort)(n + 1);
            }
        }

        void DrawBack(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            float now = nowMs;

            // Charging ring around the home spot.
            if (now < C + D && q != KOBoomerangSettings.Quality.Low)
            {
                // Three 70-degree arcs, 120 degrees apart, turn at 0.6 degrees per ms. Their
                // radius shrinks from 1.25 to 0.9 times the resting logo size, plus 6 px, as the
                // charge builds. The ring stays at full strength through the detach phase.
                float t = Mathf.Clamp01(now / System.Math.Max(1, C));
                float rad = sBig * s0 * (1.25f - 0.35f * t) + 6f;
                p.lineWidth = 3f;
                for (int i = 0; i < 3; i++)
                {
                    float a = now * 0.6f + i * 120f;
                    p.strokeColor = UITK.Alpha(energy, 0.85f * t);
                    p.BeginPath();
                    p.Arc(home, rad, new Angle(a), new Angle(a + 70f));
                    p.Stroke();
                }
            }

            // The trail: layered energy streak that fades out on the way back.
            float trailA = showTrail();
            // Trail strength is 1 until the return, fades linearly across it, and is 0 afterwards.
            float showTrail() => now < ReturnAt ? 1f : now < SnapAt ? 1f - (now - ReturnAt) / System.Math.Max(1, R) : 0f;
            if (trail.Count > 1 && trailA > 0f)
            {
                float w = s.TrailWidth * sBig;
                // Three ribbons of falling width and rising brightness make the streak; Low
                // quality skips the hot core.
                DrawRibbon(p, w, energy, 0.8f * trailA);
                DrawRibbon(p, w * 0.55f, energy2, 0.55f * trailA);
                if (q != KOBoomerangSettings.Quality.Low)
                    DrawRibbon(p, w * 0.3f, s.HotColor, 0.95f * trailA);
            }

            // Speed lines, brief directional strokes off the fast side.
            p.lineWidth = 2.5f;
            // Going through the list backwards allows RemoveAt while it loops. Expired items are
            // pruned here on repaint, not in Step.
            for (int i = speedLines.Count - 1; i >= 0; i--)
            {
                // Speed lines live 160 ms and shrink toward their start point to half length while
                // they fade.
                float age = (now - speedLines[i].Born) / 160f;
                if (age >= 1f)
                {
                    speedLines.RemoveAt(i);
                    continue;
                }
                p.strokeColor = UITK.Alpha(Color.white, 0.75f * (1f - age));
                p.BeginPath();
                p.MoveTo(speedLines[i].A);
                p.LineTo(Vector2.Lerp(speedLines[i].A, speedLines[i].B, 1f - age * 0.5f));
                p.Stroke();
            }

            // Heat sparks: short tapered streaks along velocity.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark sp = sparks[i];
                float age = (now - sp.Born) / sp.Life;
                if (age >= 1f)
                {
                    sparks.RemoveAt(i);
                    continue;
                }
                float et = (now - sp.Born) / 1000f;
                // The (1 - age/2) factor slows sparks as they age: by the end of its life a spark
                // has covered half of velocity times life.
                Vector2 q = sp.P + sp.V * et * (1f - age * 0.5f);
                Vector2 u = sp.V.sqrMagnitude > 1f ? sp.V.normalized : Vector2.up;
                Vector2 n = new Vector2(-u.y, u.x);
                float len = sp.Size * (1f - age) * 1.8f;
                float w = sp.Size * 0.35f * (1f - age);
                p.fillColor = UITK.Alpha(sp.C, 1f - age);
                p.BeginPath();
                // A kite shape: 1.8 times the size forward along the velocity and 0.6 of that
                // backward, narrowing as it ages.
                p.MoveTo(q + u * len);
                p.LineTo(q + n * w);
                p.LineTo(q - u * len * 0.6f);
                p.LineTo(q - n * w);
                p.ClosePath();
                p.Fill();
            }

            // Shockwave on impact: jagged ring with a hot core.
            if (shockAt >= 0f && shockJag != null)
            {
                // The shockwave lasts 320 ms and grows on an ease-out from 0.3 times the avatar
                // span to 0.3 + ShockwaveRadius times it, with a thinner white ring inside the
                // coloured one.
                float age = (now - shockAt) / 320f;
                if (age < 1f)
                {
                    float max = Mathf.Max(avatarRect.width, avatarRect.height);
                    float rad = max * 0.3f + max * s.ShockwaveRadius * (1f - (1f - age) * (1f - age));
                    p.lineWidth = Mathf.Lerp(9f, 1.5f, age);
                    p.strokeColor = UITK.Alpha(energy, 1f - age);
                    JaggedRing(p, target, rad, s.ShockwaveJag);
                    p.lineWidth = Mathf.Lerp(3f, 0.5f, age);
                    p.strokeColor = UITK.Alpha(Color.white, 1f - age);
                    JaggedRing(p, target, rad * 0.92f, s.ShockwaveJag * 0.6f);
                }
            }

            // Re-snap pop.
            if (snapRingAt >= 0f)
            {
                // The snap ring lasts 220 ms and grows from 0.6 to 1.5 times the resting logo
                // size.
                float age = (now - snapRingAt) / 220f;
                if (age < 1f)
                {
                    p.lineWidth = Mathf.Lerp(4f, 0.5f, age);
                    p.strokeColor = UITK.Alpha(energy, 1f - age);
                    p.BeginPath();
                    p.Arc(home, sBig * s0 * (0.6f + 0.9f * age), new Angle(0f), new Angle(360f));
                    p.Stroke();
                }
            }
        }

        void DrawRibbon(Painter2D p, float width, Color col, float alpha)
        {
            int n = trail.Count;
            float L = Mathf.Max(1, s.TrailMs);
            // Segments run from newest to oldest. Each is a quad whose half-width shrinks with the
            // age of its ends on a power 0.8 curve, so the streak narrows and fades behind the
            // logo.
            for (int i = n - 1; i > 0; i--)
            {
                TrailPoint a = trail[i];
                TrailPoint b = trail[i - 1];
                float ta = Mathf.Clamp01((nowMs - a.T) / L);
                float tb = Mathf.Clamp01((nowMs - b.T) / L);
                if (ta >= 1f && tb >= 1f)
                    continue;
                Vector2 v = b.P - a.P;
                // Segments shorter than 0.5 px are skipped, since their normal would be unstable.
                if (v.sqrMagnitude < 0.25f)
                    continue;
                Vector2 n2 = new Vector2(-v.y, v.x).normalized;
                float wa = width * Mathf.Pow(1f - ta, 0.8f) * 0.5f;
                float wb = width * Mathf.Pow(1f - tb, 0.8f) * 0.5f;
                p.fillColor = UITK.Alpha(col, alpha * (1f - (ta + tb) * 0.5f));
                p.BeginPath();
                p.MoveTo(a.P + n2 * wa);
                p.LineTo(b.P + n2 * wb);
                p.LineTo(b.P - n2 * wb);
                p.LineTo(a.P - n2 * wa);
                p.ClosePath();
                p.Fill();
            }
        }

        void JaggedRing(Painter2D p, Vector2 c, float rad, float jag)
        {
            int n = shockJag.Length;
            p.BeginPath();
            // n + 1 points, with the last equal to the first, close the loop. Even points get the
            // full jag and odd ones 40%, which makes the outline spiky.
            for (int i = 0; i <= n; i++)
            {
                int k = i % n;
                float a = k * Mathf.PI * 2f / n;
                float rr = rad * (1f + jag * shockJag[k] * (k % 2 == 0 ? 1f : 0.4f));
                Vector2 pt = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                if (i == 0)
                    p.MoveTo(pt);
                else
                    p.LineTo(pt);
            }
            p.Stroke();
        }

        // ─── FX bookkeeping ───────────────────────────────────────────
        void Trail(float ms)
        {
            // One point is added per Step in trail phases. Old points are dropped by age, keeping
            // at least two so a segment survives.
            trail.Add(new TrailPoint { P = pos, T = ms });
            // Drop by age.
            float span = Mathf.Max(1, s.TrailMs);
            while (trail.Count > 2 && ms - trail[0].T > span)
                trail.RemoveAt(0);
            // The cap keeps at most 48 points, since each call adds one point and removes at most
            // one here.
            if (trail.Count > 48)       // hard cap
                trail.RemoveAt(0);
        }

        void SpeedLines(float ms)
        {
            // Speed lines spawn at most every 45 ms and only while the logo moved at least 1 px
            // since the last frame.
            if (ms - lastLineMs < 45f)
                return;
            lastLineMs = ms;
            Vector2 v = pos - prevPos;
            if (v.sqrMagnitude < 1f)
                return;
            v.Normalize();
            Vector2 n = new Vector2(-v.y, v.x);
            int count = q == KOBoomerangSettings.Quality.High ? 3 : 2;
            for (int i = 0; i < count; i++)
            {
                // Each line starts 0.7 to 1.3 sBig behind the logo, within 0.7 sBig to either
                // side, and reaches a further 1 to 2.4 sBig back.
                Vector2 b = pos - v * sBig * UnityEngine.Random.Range(0.7f, 1.3f)
                    + n * sBig * UnityEngine.Random.Range(-0.7f, 0.7f);
                speedLines.Add(new Line
                {
                    A = b,
                    B = b - v * sBig * UnityEngine.Random.Range(1f, 2.4f),
                    Born = ms
                });
            }
        }

        void ChargeSpark(float ms)
        {
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float rad = sBig * UnityEngine.Random.Range(1.1f, 1.6f);
            Vector2 at = home + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
            float life = UnityEngine.Random.Range(140f, 200f);
            // The velocity aims at home over the spark's life. With the slowing in DrawBack, a
            // spark ends about half way in, as if drawn toward the logo.
            Vector2 v = (home - at) / (life / 1000f);
            AddSpark(at, v, ms, life, UnityEngine.Random.Range(3f, 6f),
                UnityEngine.Random.value < 0.5f ? energy : s.HotColor);
        }

        void TrailSpark(float ms)
        {
            Vector2 v = pos - prevPos;
            // Sparks shed backward from the motion; when the logo hardly moved they use the throw
            // direction instead.
            Vector2 back = v.sqrMagnitude > 0.01f ? -v.normalized : -dir;
            AddSpark(pos, back * UnityEngine.Random.Range(60f, 160f) + (Vector2)UnityEngine.Random.insideUnitCircle * 90f,
                ms, UnityEngine.Random.Range(180f, 320f), UnityEngine.Random.Range(3f, 7f),
                UnityEngine.Random.value < 0.6f ? s.HotColor : energy);
        }

        void SnapSparks(float ms)
        {
            // Six sparks go out evenly around home, each angle jittered by ±0.2 rad; Low quality
            // spawns none.
            int n = q == KOBoomerangSettings.Quality.Low ? 0 : 6;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n + UnityEngine.Random.Range(-0.2f, 0.2f);
                AddSpark(home, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(120f, 200f),
                    ms, 200f, 4f, energy);
            }
        }

        void AddSpark(Vector2 at, Vector2 v, float ms, float life, float size, Color c)
        {
            // The list is capped, so bursts add nothing once it holds more than 90 sparks.
            if (sparks.Count > 90)
                return;
            sparks.Add(new Spark { P = at, V = v, Born = ms, Life = life, Size = size, C = c });
        }

        void Flash(Vector2 at, float size, int ms, Color c)
        {
            // The flash's age is counted from nowMs, so Tick must update nowMs before any Step
            // that calls Flash.
            flashAt = nowMs;
            flashMs = ms;
            flashSize = size;
            flashEl.style.left = at.x;
            flashEl.style.top = at.y;
            flashEl.style.width = size;
            flashEl.style.height = size;
            flashEl.style.unityBackgroundImageTintColor = c;
        }

        void UpdateFlash(float ms)
        {
            if (flashAt < 0f)
                return;
            float age = (ms - flashAt) / Mathf.Max(1f, flashMs);
            if (age >= 1f)
            {
                flashEl.style.opacity = 0f;
                flashAt = -1f;
                return;
            }
            // Opacity falls as 1 - age² while scale eases out from 0.5 to 1.3 over the flash's
            // duration.
            flashEl.style.opacity = 1f - age * age;
            float sc = 0.5f + 0.8f * (1f - (1f - age) * (1f - age));
            flashEl.style.scale = new StyleScale(new Scale(new Vector3(sc, sc, 1f)));
        }

        void ApplyShake(float ms)
        {
            if (shakeAt < 0f || s.ShakeIntensity <= 0f)
                return;
            // The fx layer oscillates 3.5 times along the throw direction, with a quarter of that
            // perpendicular, and dies out linearly over ShakeMs. It then returns to zero offset.
            float age = (ms - shakeAt) / Mathf.Max(1, s.ShakeMs);
            if (age >= 1f)
            {
                fx.style.translate = new StyleTranslate(new Translate(0, 0));
                shakeAt = -1f;
                return;
            }
            float amp = Mathf.Sin(age * Mathf.PI * 7f) * s.ShakeIntensity * (1f - age);
            Vector2 o = dir * amp + nrm * amp * 0.25f;
            fx.style.translate = new StyleTranslate(new Translate(o.x, o.y));
        }

        // ─── Small helpers ────────────────────────────────────────────
        /// <summary>
        /// The logo's live centre, or the fallback when the callback throws or returns NaN.
        /// </summary>
        Vector2 SafeHome(Vector2 fallback)
        {
            try
            {
                Vector2 p = r.LogoCenter();
                // Only NaN is rejected; any other value from the callback is used as it is.
                return float.IsNaN(p.x) || float.IsNaN(p.y) ? fallback : p;
            }
            catch
            {
                return fallback;
            }
        }

        void Sfx(string name)
        {
            if (!string.IsNullOrEmpty(name))
                Safe(() => r.PlaySfx?.Invoke(name));
        }

        /// <summary>
        /// Runs a caller's hook and logs anything it throws, so a faulty callback cannot stop the
        /// animation or skip cleanup.
        /// </summary>
        static void Safe(Action a)
        {
            if (a == null)
                return;
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>The sub-rect of the avatar's texture that object-fit:cover shows.</summary>
        Rect CoverUv(int w, int h)
        {
            // The side that overflows the box is cropped and centred. A 200x100 image in a 96x96
            // avatar gives img 2 and box 1, so the rect is (0.25, 0, 0.5, 1).
            float img = w / (float)Mathf.Max(1, h);
            float box = avatarRect.width / Mathf.Max(1f, avatarRect.height);
            if (img > box)
            {
                float cropU = box / img;
                return new Rect((1f - cropU) * 0.5f, 0f, cropU, 1f);
            }
            float cropV = img / box;
            return new Rect(0f, (1f - cropV) * 0.5f, 1f, cropV);
        }

        static Vector2 Boundary(Rect b, Vector2 c, float a, bool round)
        {
            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            // For the round case this is a ray-circle intersection that takes the far root, the
            // exit point of a ray starting inside the circle. The max(0) keeps the root real if c
            // lies outside.
            if (round)
            {
                Vector2 o = b.center;
                float rr = Mathf.Min(b.width, b.height) * 0.5f;
                Vector2 w = c - o;
                float bq = Vector2.Dot(w, d);
                float cq = w.sqrMagnitude - rr * rr;
                float tt = -bq + Mathf.Sqrt(Mathf.Max(0f, bq * bq - cq));
                return c + d * tt;
            }
            // For a rectangle the ray stops at the nearest side it reaches; a zero direction part
            // gives float.MaxValue so that axis is ignored.
            float tx = d.x > 0 ? (b.xMax - c.x) / d.x : d.x < 0 ? (b.xMin - c.x) / d.x : float.MaxValue;
            float ty = d.y > 0 ? (b.yMax - c.y) / d.y : d.y < 0 ? (b.yMin - c.y) / d.y : float.MaxValue;
            return c + d * Mathf.Min(tx, ty);
        }

        /// <summary>Outline points strictly between two angles, in order.</summary>
        static IEnumerable<Vector2> Corners(Rect b, Vector2 c, float a0, float a1, bool round)
        {
            if (round)
            {
                // On a circle, points are added so no gap exceeds π/10 (18 degrees), which keeps
                // the curved edge smooth.
                int steps = Mathf.CeilToInt((a1 - a0) / (Mathf.PI / 10f));
                for (int i = 1; i < steps; i++)
                    yield return Boundary(b, c, Mathf.Lerp(a0, a1, i / (float)steps), true);
                yield break;
            }
            var list = new List<(float, Vector2)>();
            foreach (var co in new[] { new Vector2(b.xMax, b.yMax), new Vector2(b.xMin, b.yMax),
                                       new Vector2(b.xMin, b.yMin), new Vector2(b.xMax, b.yMin) })
            {
                float a = Mathf.Atan2(co.y - c.y, co.x - c.x);
                while (a < a0) a += Mathf.PI * 2f;
                if (a < a1)
                    list.Add((a, co));
            }
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            foreach (var co in list)
                yield return co.Item2;
        }

        static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
        {
            float u = 1f - t;
            // A standard cubic Bezier: t = 0 gives a and t = 1 gives d, while b and c pull the
            // curve without lying on it.
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        static float BackOut(float t, float s)
        {
            // Back-out easing: 0 at t = 0 and 1 at t = 1, rising past 1 in between, more so with
            // larger s. Input is clamped first.
            t = Mathf.Clamp01(t) - 1f;
            return t * t * ((s + 1f) * t + s) + 1f;
        }

        static Color Saturate(Color c)
        {
            Color.RGBToHSV(c, out float h, out float sa, out float v);
            return Color.HSVToRGB(h, Mathf.Max(sa, 0.75f), Mathf.Max(v, 0.95f));
        }

        /// <summary>
        /// Every fx element is absolute and ignores picking, so the overlay never takes input from
        /// the UI beneath it.
        /// </summary>
        static VisualElement Abs() => new() { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute } };

        static VisualElement Fill(Sprite sprite, Color tint)
        {
            var e = Abs();
            e.style.left = e.style.top = e.style.right = e.style.bottom = 0;
            e.style.backgroundImage = new StyleBackground(sprite);
            e.style.unityBackgroundImageTintColor = tint;
            return e;
        }

        /// <summary>
        /// The glow texture is built once and shared by all instances and by the preview.
        /// </summary>
        static Texture2D glowTex;
        internal static Texture2D GlowTex()
        {
            if (glowTex != null)
                return glowTex;
            const int res = 64;
            glowTex = new Texture2D(res, res, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            var px = new Color32[res * res];
            for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                float u = (x + 0.5f) / res - 0.5f;
                float v = (y + 0.5f) / res - 0.5f;
                float r = Mathf.Sqrt(u * u + v * v) * 2f; // 0 center, 1 edge
                // The halo fades to zero at r ≈ 0.42, and the core falls off to the edge squared
                // at 75%. Their sum is clamped, so the centre is fully opaque.
                float halo = Mathf.Clamp01(1f - r * 2.4f);
                float core = Mathf.Clamp01(1f - r);
                float a = Mathf.Clamp01(halo + core * core * 0.75f);
                px[y * res + x] = UITK.Alpha(Color.white, a);
            }
            glowTex.SetPixels32(px);
            glowTex.Apply();
            return glowTex;
        }

        // ─── Preview ──────────────────────────────────────────────────
        static KOBoomerang preview;
        static VisualElement previewStage;
        static GameObject previewGo;

        public static void Preview(KOBoomerangSettings settings = null)
        {
            if (!Application.isPlaying)
            {
                Debug.LogWarning("[KOBoomerang] The preview runs in Play mode.");
                return;
            }
            settings = settings != null ? settings : KOBoomerangSettings.LoadOrDefault();

            // First choice: run on the real loser card.
            var hud = CombatHUDUITKView.Instance;
            // A running HUD that reports it handled the preview wins; otherwise the code builds
            // its own stage.
            if (hud != null && hud.PreviewKOBoomerang(settings))
                return;

            // Second choice: a stand-alone stage of our own.
            PreviewStage(settings);
        }

        static void PreviewStage(KOBoomerangSettings settings)
        {
            var sd = UITK.FindScreenHostDocument(null);
            if (sd == null)
            {
                Debug.LogWarning("[KOBoomerang] No UI panel to preview on.");
                return;
            }
            // Only one preview stage exists at a time; a new preview destroys the last one's
            // GameObject.
            if (previewGo != null)
                UnityEngine.Object.Destroy(previewGo);
            previewGo = new GameObject("KOBoomerangPreview");
            // The object is created inactive so the UIDocument has its panel settings and sort
            // order before it is enabled.
            previewGo.SetActive(false);
            var doc = previewGo.AddComponent<UIDocument>();
            doc.panelSettings = sd.panelSettings;
            doc.sortingOrder = 30000f;
            previewGo.SetActive(true);
            doc.rootVisualElement.pickingMode = PickingMode.Ignore;

            var clans = new List<Clan>();
            // Clans are usable for the preview only with a positive ID, a codename other than
            // "all" and a logo sprite.
            if (ClansMng.Instance != null && ClansMng.Instance.Clans != null)
                foreach (var c in ClansMng.Instance.Clans)
                    if (c != null && c.ID > 0 && c.GetCodename() != "all"
                        && ClansMng.Instance.GetClanSprite(c, false) != null)
                        clans.Add(c);
            var clan = clans.Count > 0 ? clans[UnityEngine.Random.Range(0, clans.Count)] : null;
            Sprite logo = clan != null ? ClansMng.Instance.GetClanSprite(clan, false) : null;
            if (logo == null)
            {
                Debug.LogWarning("[KOBoomerang] No clan logo to preview with.");
                return;
            }

            previewStage?.RemoveFromHierarchy();
            var stage = Abs();
            stage.style.left = stage.style.top = stage.style.right = stage.style.bottom = 0;
            stage.style.backgroundColor = UITK.Alpha(Color.Lerp(Color.black, UITK.Plate, 0.5f), 0.88f);
            doc.rootVisualElement.Add(stage);
            previewStage = stage;

            // A stand-in for the loser card: logo on the clan's own tint plate.
            var card = Abs();
            card.style.left = Length.Percent(18f);
            card.style.top = Length.Percent(42f);
            card.style.width = 150f;
            card.style.height = 210f;
            card.style.backgroundColor = UITK.Plate;
            card.style.borderLeftWidth = card.style.borderRightWidth = card.style.borderTopWidth =
                card.style.borderBottomWidth = 3f;
            card.style.borderLeftColor = card.style.borderRightColor = card.style.borderTopColor =
                card.style.borderBottomColor = Color.black;
            card.style.borderTopLeftRadius = card.style.borderTopRightRadius =
                card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 10f;
            stage.Add(card);
            var cardLogo = Abs();
            cardLogo.style.left = 8f;
            cardLogo.style.top = 8f;
            cardLogo.style.width = 44f;
            cardLogo.style.height = 44f;
            cardLogo.style.backgroundImage = new StyleBackground(logo);
            card.Add(cardLogo);

            // The avatar: rounded, with a clan-flavoured background.
            var avatar = Abs();
            avatar.style.left = Length.Percent(72f);
            avatar.style.top = Length.Percent(12f);
            avatar.style.width = 96f;
            avatar.style.height = 96f;
            // A radius of half the 96 px size makes the avatar a circle, so BuildShards cuts it on
            // the round path.
            avatar.style.borderTopLeftRadius = avatar.style.borderTopRightRadius =
                avatar.style.borderBottomLeftRadius = avatar.style.borderBottomRightRadius = 48f;
            avatar.style.overflow = Overflow.Hidden;
            Sprite bg = clan != null ? ClansMng.Instance.GetClanBackground(clan) : null;
            if (bg != null)
                avatar.style.backgroundImage = new StyleBackground(bg);
            else
                avatar.style.backgroundColor = Color.Lerp(UITK.Plate, Color.white, 0.35f);
            avatar.style.backgroundSize =
                new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            stage.Add(avatar);

            // FX layer.
            var layer = Abs();
            layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
            stage.Add(layer);

            var tint = ClanTint.For(clan);
            // Play waits 32 ms so layout has given the avatar and card logo real bounds; Play
            // rejects an avatar under 1 px wide.
            stage.schedule.Execute(() =>
            {
                preview ??= new KOBoomerang();
                preview.Play(new Request
                {
                    Layer = layer,
                    Logo = logo,
                    LogoCenter = () => layer.WorldToLocal(cardLogo.worldBound.center),
                    LogoSize = cardLogo.worldBound.width,
                    SetLogoVisible = v => cardLogo.style.visibility =
                        v ? Visibility.Visible : Visibility.Hidden,
                    Avatar = avatar,
                    Tint = tint,
                    CardScale = k => card.style.scale = new StyleScale(new Scale(new Vector3(k, k, 1f))),
                    PlaySfx = n => SoundMng.Instance?.PlaySFX(n, 1f),
                    OnDone = () => stage.schedule.Execute(() =>
                    {
                        stage.RemoveFromHierarchy();
                        if (previewStage == stage)
                        {
                            previewStage = null;
                            if (previewGo != null)
                                UnityEngine.Object.Destroy(previewGo);
                            previewGo = null;
                        }
                    }).StartingIn(700)
                }, settings);
                Debug.Log($"[KOBoomerang] Preview: {clan?.GetCodename() ?? "?"}, {settings.Active}, {settings.TotalMs} ms");
            }).StartingIn(32);
        }

        struct TrailPoint { public Vector2 P; public float T; }
        struct Spark { public Vector2 P, V; public float Born, Life, Size; public Color C; }
        struct Line { public Vector2 A, B; public float Born; }
        /// <summary>
        /// Shard is a class, not a struct, so Explode can set Delay on each item while it loops
        /// through the list.
        /// </summary>
        sealed class Shard { public Vector2[] Local, Uv; public Vector2 Home, Vel; public float Spin, Delay; }
    }
}
