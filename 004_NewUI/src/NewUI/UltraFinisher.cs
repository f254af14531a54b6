/*
 * Plays a timed finisher shot on a UI layer. Play checks the request, builds the dim, spotlight,
 * aura and logo pieces, and schedules Tick every 16 ms. Tick compares elapsed milliseconds with
 * the settings' phase boundaries to get a phase from 0 to 5, calls Enter once for each phase it
 * crosses, then runs that phase's per-frame motion, the heat and wave strengths, and the flying
 * bits. Finish runs when phase 5 is entered, or can be called from outside; it restores the card,
 * removes every piece and calls OnDone. OnHit fires on the impact phase, in Finish if the run ends
 * before impact, or at once when Play refuses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The ULTRA FINISHER on the combat HUD's fx layer: the winning card's logo tears off and
    /// charges, strikes the loser's avatar, freezes on the impact frame, blows it apart, then
    /// flies home and snaps into its card. The phases and knobs come from UltraFinisherSettings;
    /// the view hands in the geometry and its hooks through a Request. One run at a time.
    /// </summary>
    public sealed class UltraFinisher
    {
        /// <summary>
        /// The view's side of a run. LogoCenter is read again on every charge and aftermath frame,
        /// so the logo follows the card if it moves. CardRect is read only once, in Play. Only
        /// Tint[0] is used.
        /// </summary>
        public sealed class Request
        {
            public VisualElement Layer; public Sprite Logo; public Func<Vector2> LogoCenter; public float LogoSize;
            public Func<Rect> CardRect; public Action<bool> SetLogoVisible; public VisualElement Avatar; public Color[] Tint;
            public Action<float> CardScale; public Action<Vector2, float, int> Shake;
            public Action<string> PlaySfx; public Action<string, float> PlaySfxScaled; public Action<VisualElement> AvatarShattered;
            public Action OnHit; public Action OnBlast; public Action OnDone;
            public bool AllowShake; public bool OneShot; public bool ReduceFlashes;
            public Camera WaveCamera; public VisualElement WaveTarget;
        }

        // A flying piece: fragment, splinter or ember, moved by the run's own tick.
        sealed class Bit { public VisualElement El; public Vector2 P, V; public float Born, Life, Grow, Spin, Gravity; }

        /// <summary>
        /// Shared by all instances and built lazily by Soft.
        /// </summary>
        static Texture2D soft;
        /// <summary>
        /// tick is non-null only while a run plays, which is what stops a second Play. phase starts
        /// at -1 so that the first Tick enters phase 0.
        /// </summary>
        Request r; UltraFinisherSettings s; UltraFinisherSettings.Quality level;
        /// <summary>
        /// suction holds the fractional spark count carried between frames; nextGhostMs is the time
        /// at which the next afterimage may spawn.
        /// </summary>
        IVisualElementScheduledItem tick; float t0, lastMs, suction, nextGhostMs;
        VisualElement logo, aura, dim, spot, imprint; Label call;
        readonly List<VisualElement> extras = new List<VisualElement>();
        readonly List<Bit> bits = new List<Bit>();
        /// <summary>
        /// fly is the logo's charged size, diag is the layer diagonal that scales the wave reach,
        /// and avatarSize is the larger side of the avatar.
        /// </summary>
        Vector2 home, target, strikeFrom, strikeCtrl; float fly, avatarSize, diag; int phase = -1;
        /// <summary>
        /// snapped makes the snap on arrival happen only once per run.
        /// </summary>
        Color energy, hot; UltraFinisherWaveCamera camWave; bool waveOn, heatOn, mono, snapped;

        /// <summary>
        /// The shot's length in seconds; 0 for null settings.
        /// </summary>
        public static float TotalSeconds(UltraFinisherSettings s) => s != null ? s.TotalMs / 1000f : 0f;

        /// <summary>Plays the shot on the live combat HUD (hud null: the current one).</summary>
        public static bool Preview(UltraFinisherSettings settings, CombatHUDUITKView hud, bool invert)
        {
            if (hud == null) hud = CombatHUDUITKView.Instance;
            return hud != null && hud.PreviewUltraFinisher(settings, invert);
        }

        /// <summary>
        /// Starts the run. False when it cannot play (one already running, no panel, no avatar or
        /// logo); the hit still lands then, so the caller's fight goes on.
        /// </summary>
        public bool Play(Request req, UltraFinisherSettings settings)
        {
            // Refuses to play if a run is live, there are no settings, the layer has no panel,
            // there is no avatar or logo, or the avatar is under 1 px wide. Refusing still invokes
            // OnHit so that the caller's fight goes on.
            if (tick != null || settings == null || req?.Layer?.panel == null || req.Avatar == null || req.Logo == null
                || req.Avatar.worldBound.width < 1f)
            { req?.OnHit?.Invoke(); return false; }
            // Clears everything left from a previous run before any piece is built.
            r = req; s = settings; level = s.Active; phase = -1; snapped = false; lastMs = 0f; suction = 0f; nextGhostMs = 0f;
            energy = s.UseClanColor && r.Tint != null && r.Tint.Length > 0 ? r.Tint[0] : s.EnergyColor;
            // With clan colour, hot is the energy colour moved 75% toward white.
            hot = s.UseClanColor ? Color.Lerp(energy, Color.white, 0.75f) : s.HotColor;
            var ab = r.Avatar.worldBound;
            // target is the avatar centre in Layer-local coordinates, the same space Place writes
            // into.
            target = r.Layer.WorldToLocal(ab.center); avatarSize = Mathf.Max(ab.width, ab.height);
            home = strikeFrom = r.LogoCenter != null ? r.LogoCenter() : target;
            // Example: LogoSize 80, ChargeScale 1.5 and MinLogoSize 100 give max(120, 100) = 120.
            fly = Mathf.Max(r.LogoSize * s.ChargeScale, s.MinLogoSize);
            diag = new Vector2(r.Layer.resolvedStyle.width, r.Layer.resolvedStyle.height).magnitude;
            // Before the layer has a layout its resolved size is NaN, so a fixed diagonal is used.
            if (float.IsNaN(diag) || diag < 1f) diag = 2200f;
            // dim has size 0 and is then stretched to all four edges, with the centring margins
            // cleared. It is made first, so it stacks under everything added after it.
            dim = Piece(null, 0f, Color.black); dim.style.left = dim.style.top = dim.style.right = dim.style.bottom = 0f;
            dim.style.marginLeft = dim.style.marginTop = 0f; dim.style.opacity = 0f;
            var card = r.CardRect != null ? r.CardRect() : new Rect(home, Vector2.zero);
            // The spotlight diameter is twice SpotlightSize times the largest of the card's width,
            // the card's height and the logo size. It is centred on the card, or on home when the
            // card has no width.
            spot = Piece(Soft(), Mathf.Max(card.width, card.height, r.LogoSize) * s.SpotlightSize * 2f, Color.white);
            Place(spot, card.width > 1f ? card.center : home); spot.style.opacity = 0f;
            aura = Piece(Soft(), fly * 1.8f, energy); aura.style.opacity = 0f;
            logo = Piece(null, r.LogoSize, Color.white); logo.style.backgroundImage = new StyleBackground(r.Logo);
            // Heat haze needs the setting, a quality above Low, and a successful Apply; heatOn
            // then drives both SetStrength and Remove.
            heatOn = s.HeatHaze && level != UltraFinisherSettings.Quality.Low && UltraFinisherHeat.Apply(aura, s.HeatScale, s.HeatSpeed);
            // The card's own logo stays hidden while the flying copy stands in for it; Finish
            // shows it again.
            r.SetLogoVisible?.Invoke(false);
            t0 = Time.realtimeSinceStartup;
            tick = r.Layer.schedule.Execute(Tick).Every(16);
            // Tick runs once right away so that the first frame is placed before the scheduler
            // fires.
            Tick();
            return true;
        }

        void Tick()
        {
            // dt is clamped to 0–50 ms, so a stall moves the bits by at most 50 ms worth.
            float ms = (Time.realtimeSinceStartup - t0) * 1000f, dt = Mathf.Clamp(ms - lastMs, 0f, 50f) / 1000f; lastMs = ms;
            // Example: with StrikeAtMs 900 and ImpactAtMs 1200, ms 1000 gives phase 1. If a slow
            // frame jumps over several boundaries, the while loop still enters each skipped phase
            // in order, so OnHit and Blast are never skipped.
            int p = ms < s.StrikeAtMs ? 0 : ms < s.ImpactAtMs ? 1 : ms < s.DestructionAtMs ? 2 : ms < s.AftermathAtMs ? 3 : ms < s.TotalMs ? 4 : 5;
            while (phase < p) Enter(++phase);
            // Phase 5 ran Finish, which removed the pieces and cleared r, so nothing below may
            // run.
            if (phase == 5) return;
            // Charge progress goes from 0 to 1 over OverchargeMs; the logo stops vibrating for the
            // last SuspendMs before the strike.
            if (phase == 0) Charge(ms / s.OverchargeMs, ms > s.OverchargeMs - s.SuspendMs, dt);
            else if (phase == 1) Strike((ms - s.StrikeAtMs) / s.StrikeMs, ms);
            else if (phase == 2) Place(logo, target + UnityEngine.Random.insideUnitCircle * 2f);
            else if (phase == 4) Aftermath((ms - s.AftermathAtMs) / s.AftermathMs);
            // Heat strength rises with the charge, stays full through impact and destruction, and
            // fades over the aftermath.
            if (heatOn) UltraFinisherHeat.SetStrength(s.HeatStrength * (phase == 0 ? ms / s.OverchargeMs : phase == 4 ? 1f - (ms - s.AftermathAtMs) / s.AftermathMs : 1f));
            Wave(ms);
            MoveBits(ms, dt);
        }

        void Enter(int p)
        {
            switch (p)
            {
                case 0: Sfx(s.SfxCharge); Sfx(s.SfxTear); break;
                case 1:
                    // The strike starts wherever Charge last placed the logo. The control point is
                    // moved sideways by StrikeCurvature times the distance, since perp is as long
                    // as d, and the side is picked at random. Example: d = (300, 0) and curvature
                    // 0.3 put it 90 px off the midpoint.
                    strikeFrom = Center(logo);
                    var d = target - strikeFrom; var perp = new Vector2(-d.y, d.x);
                    strikeCtrl = (strikeFrom + target) * 0.5f + perp * s.StrikeCurvature * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    Sfx(s.SfxSuspend); Sfx(s.SfxBang); Sfx(s.SfxSpin); break;
                case 2:
                    // The impact frame: hit-stop on the avatar, crushed along the blow, the panel
                    // flashed black and white, every other sound held down.
                    r.OnHit?.Invoke();
                    r.PlaySfxScaled?.Invoke(s.SfxImpact, 1f - s.SoundDuck);
                    var blow = target - strikeFrom;
                    float c = 1f - s.AvatarCompression;
                    // The avatar is squeezed along the blow's dominant axis. Example:
                    // AvatarCompression 0.2 with a mostly horizontal blow gives a scale of (0.8,
                    // 1).
                    r.Avatar.style.scale = new Scale(Mathf.Abs(blow.x) > Mathf.Abs(blow.y) ? new Vector2(c, 1f) : new Vector2(1f, c));
                    if (!r.ReduceFlashes)
                    {
                        // A white disc with a thick black round border, sized by
                        // ImpactFrameRadius. It is kept in extras so that phase 4 removes it.
                        var frame = Piece(null, avatarSize * s.ImpactFrameRadius * 2f, Color.white);
                        frame.style.borderTopLeftRadius = frame.style.borderTopRightRadius = frame.style.borderBottomLeftRadius = frame.style.borderBottomRightRadius = Length.Percent(50f);
                        frame.style.borderTopWidth = frame.style.borderBottomWidth = frame.style.borderLeftWidth = frame.style.borderRightWidth = avatarSize * 0.35f;
                        frame.style.borderTopColor = frame.style.borderBottomColor = frame.style.borderLeftColor = frame.style.borderRightColor = Color.black;
                        Place(frame, target); extras.Add(frame);
                        // Black and white is only set when flashes are allowed.
                        mono = r.OneShot && s.OneShotMono;
                    }
                    if (r.AllowShake && s.ShakeIntensity > 0f) r.Shake?.Invoke(blow.normalized, s.ShakeIntensity, s.ShakeMs);
                    break;
                case 3: Blast(); break;
                case 4:
                    // Entering the aftermath clears the impact frame, the comic strokes and the
                    // rings together.
                    foreach (var e in extras) e.RemoveFromHierarchy();
                    extras.Clear(); Sfx(s.SfxReturn); break;
                case 5: Finish(); break;
            }
        }

        void Charge(float k, bool suspended, float dt)
        {
            var at = r.LogoCenter != null ? r.LogoCenter() : home;
            if (!suspended) at += UnityEngine.Random.insideUnitCircle * s.ChargeVibration * k;
            // The size grows with k squared: halfway through the charge it has covered a quarter
            // of the way to fly.
            float sz = Mathf.Lerp(r.LogoSize, fly, k * k);
            Size(logo, sz); Place(logo, at); Size(aura, sz * 1.8f); Place(aura, at);
            aura.style.opacity = Mathf.Clamp01(s.EnergyIntensity * k);
            r.CardScale?.Invoke(1f - s.CardRecoil * k);
            dim.style.opacity = s.ArenaDarkness * k; spot.style.opacity = k;
            // Sparks sucked into the logo, and a few arcs flickering back to the card.
            suction += s.SuctionRate * dt * (level == UltraFinisherSettings.Quality.Low ? 0.5f : 1f);
            for (; suction >= 1f; suction -= 1f)
            {
                var from = at + UnityEngine.Random.insideUnitCircle.normalized * sz * UnityEngine.Random.Range(1f, 2f);
                // A velocity of four times the offset over a 250 ms life carries each spark
                // exactly to the logo centre as it fades.
                Spark(from, (at - from) * 4f, 250f, 0f, hot, 6f);
            }
            // An arc appears with a chance of Arcs·dt·6 per frame, somewhere on the line between
            // the logo and home.
            if (UnityEngine.Random.value < s.Arcs * dt * 6f) Spark(Vector2.Lerp(at, home, UnityEngine.Random.value), UnityEngine.Random.insideUnitCircle * 40f, 120f, 0f, Color.white, 10f);
        }

        void Strike(float u, float ms)
        {
            // The eased progress drives the position, the spin and the card's recoil, which
            // relaxes back to 1 as the logo reaches the avatar.
            float p = s.StrikeEase.Evaluate(Mathf.Clamp01(u));
            var at = Bezier(strikeFrom, strikeCtrl, target, p);
            Place(logo, at); Size(logo, fly); Place(aura, at);
            logo.style.rotate = new Rotate(new Angle(s.StrikeTurns * 360f * p));
            r.CardScale?.Invoke(1f - s.CardRecoil * (1f - p));
            // Low quality caps afterimages at 2.
            int ghosts = level == UltraFinisherSettings.Quality.Low ? Mathf.Min(2, s.Afterimages) : s.Afterimages;
            if (ghosts > 0 && ms >= nextGhostMs)
            {
                // Ghosts are spaced by the larger of AfterimageSpacingMs and TrailMs divided by
                // the ghost count.
                nextGhostMs = ms + Mathf.Max(s.AfterimageSpacingMs, s.TrailMs / (float)ghosts);
                var g = Piece(null, fly * (1f + s.TrailWidth * 0.2f), energy); g.style.backgroundImage = new StyleBackground(r.Logo);
                g.style.unityBackgroundImageTintColor = Color.Lerp(energy, Color.white, s.TrailTurbulence); Place(g, at);
                // Each ghost fades from 0.6 to 0 over TrailMs and removes itself when done; it is
                // kept in neither extras nor bits.
                g.experimental.animation.Start(0.6f, 0f, s.TrailMs, (e, v) => e.style.opacity = v).OnCompleted(() => g.RemoveFromHierarchy());
            }
        }

        // The total destruction: the avatar goes, its pieces fly at the camera, two shock waves,
        // comic strokes and embers; the call slams in.
        void Blast()
        {
            r.OnBlast?.Invoke();
            // Clears the impact squeeze and hides the avatar; AvatarShattered then gets the
            // element to stand in for it.
            r.Avatar.style.scale = new Scale(Vector2.one); r.Avatar.style.opacity = 0f;
            r.AvatarShattered?.Invoke(r.Avatar);
            Sfx(s.SfxShatter); Sfx(s.SfxDebris); Sfx(s.SfxCall);
            r.PlaySfxScaled?.Invoke(r.OneShot ? s.VoiceOneShot : s.VoiceTko, s.VoiceVolume);
            float q = level == UltraFinisherSettings.Quality.Low ? 0.5f : 1f;
            // The counts are floats scaled by q: at Low quality, 7 large fragments give i < 3.5,
            // which makes 4 pieces.
            for (int i = 0; i < s.LargeFragments * q; i++) Fragment(avatarSize * 0.3f, 1f);
            for (int i = 0; i < s.SmallFragments * q; i++) Fragment(avatarSize * 0.12f, 1.4f);
            for (int i = 0; i < s.Embers * q; i++)
                Spark(target, UnityEngine.Random.insideUnitCircle * s.FragmentSpeed * 0.6f, s.BurnMs * 1.2f, -120f, Color.Lerp(energy, hot, UnityEngine.Random.value), 8f);
            Ring(avatarSize * s.ShockwaveRadius, 0);
            // The second ring is 70% of the size and starts SecondShockDelayMs later.
            Ring(avatarSize * s.ShockwaveRadius * 0.7f, s.SecondShockDelayMs);
            for (int i = 0; i < s.ComicStrokes; i++)
            {
                // Strokes are spread evenly around the circle with ±8° of jitter.
                float a = i * 360f / Mathf.Max(1, s.ComicStrokes) + UnityEngine.Random.Range(-8f, 8f);
                var st = Piece(null, 0f, Color.black); st.style.width = avatarSize * UnityEngine.Random.Range(0.5f, 1f); st.style.height = 4f;
                // With no centring margins and the origin at the left middle of the 4 px bar, each
                // stroke points outward from 0.6 avatarSize from the centre.
                st.style.marginLeft = st.style.marginTop = 0f; st.style.transformOrigin = new TransformOrigin(0f, 2f);
                st.style.rotate = new Rotate(new Angle(a));
                Place(st, target + (Vector2)(Quaternion.Euler(0f, 0f, a) * Vector3.right) * avatarSize * 0.6f); extras.Add(st);
            }
            // The imprint is not in extras, so it outlives the aftermath; Finish fades it.
            imprint = Piece(Soft(), avatarSize, new Color(0f, 0f, 0f, s.ImprintDarkness)); Place(imprint, target);
            call = new Label(r.OneShot ? "ONE SHOT!" : "TKO!") { pickingMode = PickingMode.Ignore };
            call.AddToClassList("cfx-call-t"); call.AddToClassList("komik");
            // A full-width row centred one avatarSize above the impact point.
            call.style.position = Position.Absolute; call.style.left = 0f; call.style.right = 0f; call.style.top = target.y - avatarSize;
            call.style.unityTextAlign = TextAnchor.MiddleCenter; call.style.color = hot;
            r.Layer.Add(call);
            // The call slams from 2.2× down to TkoScale in 180 ms.
            call.experimental.animation.Start(2.2f, s.TkoScale, 180, (e, v) => e.style.scale = new Scale(Vector2.one * v));
            if (s.ScreenWave && level != UltraFinisherSettings.Quality.Low)
            {
                // waveOn and camWave are what let Wave run; with neither, it returns at once.
                waveOn = r.WaveTarget != null && UltraFinisherWave.Apply(r.WaveTarget);
                camWave = UltraFinisherWaveCamera.On(r.WaveCamera);
            }
        }

        void Aftermath(float u)
        {
            dim.style.opacity = s.ArenaDarkness * (1f - u); spot.style.opacity = 1f - u;
            if (call != null) call.style.opacity = 1f - u;
            var at = r.LogoCenter != null ? r.LogoCenter() : home;
            // For the first ReturnShare of the aftermath the logo flies home, and after that it
            // sits in its card.
            if (u < s.ReturnShare)
            {
                float p = s.ReturnEase.Evaluate(u / s.ReturnShare);
                var d = at - target; var perp = new Vector2(-d.y, d.x);
                // The control point is pushed back past the avatar, away from home, by ReboundOut
                // times the distance, then sideways by ReturnCurvature.
                var ctrl = target - d * s.ReboundOut + perp * s.ReturnCurvature;
                Place(logo, Bezier(target, ctrl, at, p)); Size(logo, Mathf.Lerp(fly, r.LogoSize * 1.1f, p));
                // The rotation continues from the strike's final angle, so it does not jump.
                logo.style.rotate = new Rotate(new Angle(s.StrikeTurns * 360f + s.ReturnTurns * 360f * p));
                aura.style.opacity = 1f - p;
                return;
            }
            if (!snapped) { snapped = true; logo.style.rotate = new Rotate(new Angle(0f)); Sfx(s.SfxSnap); }
            // Maps the rest of the aftermath onto 0–1, and the Max guards a ReturnShare of 1.
            // Example: ReturnShare 0.6 and u 0.8 give w 0.5, where the card's pulse peaks at 1.06.
            float w = (u - s.ReturnShare) / Mathf.Max(0.01f, 1f - s.ReturnShare);
            Place(logo, at); Size(logo, r.LogoSize * (1f + 0.1f * (1f - w)));
            r.CardScale?.Invoke(1f + 0.06f * Mathf.Sin(w * Mathf.PI));
        }

        /// <summary>Ends the run at once (teardown, a new fight); the hit lands if it had not yet.</summary>
        public void Finish()
        {
            // r is null once a run has finished, so calling Finish again, or with no run, does
            // nothing.
            if (r == null) return;
            if (phase < 2) r.OnHit?.Invoke();
            // Finish runs from Enter(5) as well as from outside, so it sets phase 5 and stops the
            // tick itself.
            phase = 5; tick?.Pause(); tick = null;
            r.SetLogoVisible?.Invoke(true); r.CardScale?.Invoke(1f);
            if (heatOn) UltraFinisherHeat.Remove(aura);
            if (waveOn) UltraFinisherWave.Remove(r.WaveTarget);
            camWave?.Off(); camWave = null; waveOn = heatOn = mono = false;
            foreach (var e in new[] { logo, aura, dim, spot, call }) e?.RemoveFromHierarchy();
            foreach (var e in extras) e.RemoveFromHierarchy();
            foreach (var b in bits) b.El.RemoveFromHierarchy();
            extras.Clear(); bits.Clear(); call = null;
            // The print stays a moment where the avatar was, then fades.
            var im = imprint; imprint = null;
            // The imprint fades over 600 ms on its own animation after everything else is gone.
            im?.experimental.animation.Start(1f, 0f, 600, (e, v) => e.style.opacity = v).OnCompleted(() => im.RemoveFromHierarchy());
            // r is cleared before OnDone, so the callback can start a new Play on this instance.
            var done = r.OnDone; r = null;
            done?.Invoke();
        }

        // The rings bend the picture outward from the blast; the black and white of a ONE SHOT
        // holds through the destruction and gives way as the logo flies home.
        void Wave(float ms)
        {
            if (!waveOn && camWave == null) return;
            // Each ring's progress goes from 0 to 1 over WaveMs; the second starts
            // SecondShockDelayMs later. Radius grows with progress while amplitude fades, and the
            // second ring has no amplitude before it starts.
            float e1 = Mathf.Clamp01((ms - s.DestructionAtMs) / s.WaveMs), e2 = Mathf.Clamp01((ms - s.DestructionAtMs - s.SecondShockDelayMs) / s.WaveMs);
            float reach = s.WaveReach * diag, a1 = e1 < 1f ? s.WaveStrength * (1f - e1) : 0f, a2 = e2 > 0f && e2 < 1f ? s.WaveStrength * s.SecondWave * (1f - e2) : 0f;
            // The mono mix is 1 until the aftermath, then fades over OneShotMonoOutMs; a length of
            // 0 or less turns it off at once.
            float m = !mono ? 0f : ms < s.AftermathAtMs ? 1f : s.OneShotMonoOutMs <= 0 ? 0f : 1f - Mathf.Clamp01((ms - s.AftermathAtMs) / s.OneShotMonoOutMs);
            if (waveOn) UltraFinisherWave.Set(target, reach * e1, a1, reach * e2, a2, s.WaveWidth, m, s.OneShotContrast);
            if (camWave != null && r.Layer.panel != null)
            {
                float k = r.Layer.panel.scaledPixelsPerPoint; var w = r.Layer.LocalToWorld(target);
                // Converts to screen pixels by multiplying by scaledPixelsPerPoint, and flips y
                // because screen coordinates grow upward.
                camWave.Set(new Vector2(w.x * k, Screen.height - w.y * k), reach * e1 * k, a1 * k, reach * e2 * k, a2 * k, s.WaveWidth * k, m, s.OneShotContrast);
            }
        }

        void MoveBits(float ms, float dt)
        {
            // Walks backward so that RemoveAt does not skip the next bit.
            for (int i = bits.Count - 1; i >= 0; i--)
            {
                var b = bits[i]; float age = (ms - b.Born) / b.Life;
                if (age >= 1f) { b.El.RemoveFromHierarchy(); bits.RemoveAt(i); continue; }
                // Gravity is in units per second squared, and velocity in units per second.
                b.V.y += b.Gravity * dt; b.P += b.V * dt;
                Place(b.El, b.P);
                // Fragments grow with age, by FragmentDepth·2, as if flying at the camera; sparks
                // have no Grow or Spin.
                b.El.style.scale = new Scale(Vector2.one * (1f + b.Grow * age));
                b.El.style.rotate = new Rotate(new Angle(b.Spin * age));
                // Opacity 1 − age² stays bright longer: at half life it is still 0.75.
                b.El.style.opacity = 1f - age * age;
            }
        }

        void Fragment(float sz, float speed)
        {
            var el = Piece(null, sz * s.FragmentSize * UnityEngine.Random.Range(0.6f, 1.2f), Color.Lerp(Color.black, energy, UnityEngine.Random.Range(0.2f, 0.7f)));
            el.style.borderTopColor = el.style.borderBottomColor = el.style.borderLeftColor = el.style.borderRightColor = hot;
            el.style.borderTopWidth = el.style.borderBottomWidth = el.style.borderLeftWidth = el.style.borderRightWidth = 2f;
            // Born uses lastMs, which Tick sets before Enter runs, so ages are counted from the
            // spawning frame.
            bits.Add(new Bit { El = el, P = target, V = UnityEngine.Random.insideUnitCircle.normalized * s.FragmentSpeed * speed * UnityEngine.Random.Range(0.5f, 1f),
                Born = lastMs, Life = s.BurnMs, Grow = s.FragmentDepth * 2f, Spin = UnityEngine.Random.Range(-720f, 720f), Gravity = s.FragmentGravity });
        }

        void Spark(Vector2 from, Vector2 v, float life, float gravity, Color c, float sz)
        {
            bits.Add(new Bit { El = Piece(Soft(), sz, c), P = from, V = v, Born = lastMs, Life = life, Gravity = gravity });
        }

        void Ring(float radius, int delayMs)
        {
            // Each ring's final size is jittered by up to ±ShockwaveJag.
            float jag = 1f + UnityEngine.Random.Range(-s.ShockwaveJag, s.ShockwaveJag);
            var ring = Piece(null, 10f, Color.clear); Place(ring, target); ring.style.opacity = 0f; extras.Add(ring);
            ring.style.borderTopLeftRadius = ring.style.borderTopRightRadius = ring.style.borderBottomLeftRadius = ring.style.borderBottomRightRadius = Length.Percent(50f);
            ring.style.borderTopColor = ring.style.borderBottomColor = ring.style.borderLeftColor = ring.style.borderRightColor = hot;
            ring.schedule.Execute(() => ring.experimental.animation.Start(0f, 1f, 420, (e, t) =>
            {
                // The diameter eases out from 10 px to twice the radius; the border thins from 11
                // px to 1 px as the ring fades.
                float d = Mathf.Lerp(10f, radius * 2f * jag, 1f - (1f - t) * (1f - t));
                Size(e, d); Place(e, target);
                e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = 10f * (1f - t) + 1f;
                e.style.opacity = 1f - t;
            })).StartingIn(delayMs);
        }

        VisualElement Piece(Texture2D tex, float sz, Color c)
        {
            // Pieces ignore picking so they never block input. Each is appended to the layer, so
            // later pieces draw on top of earlier ones.
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.style.position = Position.Absolute;
            if (tex != null) { e.style.backgroundImage = new StyleBackground(tex); e.style.unityBackgroundImageTintColor = c; }
            else e.style.backgroundColor = c;
            Size(e, sz);
            r.Layer.Add(e);
            return e;
        }

        /// <summary>
        /// Negative half-size margins make left/top mark the element's centre, and Place relies on
        /// this.
        /// </summary>
        static void Size(VisualElement e, float sz) { e.style.width = sz; e.style.height = sz; e.style.marginLeft = -sz * 0.5f; e.style.marginTop = -sz * 0.5f; }
        static void Place(VisualElement e, Vector2 p) { e.style.left = p.x; e.style.top = p.y; }
        /// <summary>
        /// Reads back the values Place wrote, so it is only meaningful for elements positioned by
        /// Place.
        /// </summary>
        static Vector2 Center(VisualElement e) => new Vector2(e.style.left.value.value, e.style.top.value.value);
        /// <summary>
        /// A quadratic Bézier: t = 0 gives a, t = 1 gives b, and t = 0.5 gives 0.25a + 0.5c +
        /// 0.25b.
        /// </summary>
        static Vector2 Bezier(Vector2 a, Vector2 c, Vector2 b, float t) { float v = 1f - t; return v * v * a + 2f * v * t * c + t * t * b; }
        /// <summary>
        /// Empty sound names are skipped.
        /// </summary>
        void Sfx(string name) { if (!string.IsNullOrEmpty(name)) r.PlaySfx?.Invoke(name); }

        // A soft white disc, built once, tinted per piece.
        static Texture2D Soft()
        {
            if (soft != null) return soft;
            const int N = 32;
            soft = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // d is 0 at the centre and 1 at the middle of each edge; alpha is (1 − d)², so
                    // the corners are fully transparent.
                    float d = new Vector2((x + 0.5f) / N - 0.5f, (y + 0.5f) / N - 0.5f).magnitude * 2f;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
                }
            // The texture is kept, marked DontSave, and shared by every soft piece of every run.
            soft.SetPixels32(px); soft.Apply();
            return soft;
        }
    }
}
