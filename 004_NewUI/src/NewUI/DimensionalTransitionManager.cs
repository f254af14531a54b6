using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The dimensional-collision transition between two screens, owned outside the menu flow.
    /// One effect shader draws the captured old screen, the new screen and the scenery behind
    /// them as straight cuts that slide along the navigation direction. Once the overlay covers
    /// the screen, the main UI panel is redirected to a render texture, so the navigation changes
    /// the screen while it is still covered; the peak may hold until Release, then the cuts
    /// settle into the new screen.
    /// One coroutine owns the effect, the panel redirect, the overlay display and the target
    /// textures; the transition runs on unscaled time and never changes the time scale.
    /// Awake/Start build once and start the device warm-up; nothing runs until the first Play.
    /// </summary>
    public class DimensionalTransitionManager : MonoBehaviour
    {
        public enum Direction { Forward, Back, Lateral }
        /// <summary>
        /// Creating the instance here makes sure a manager always exists and lives across scene
        /// loads; Boot touches it once after the first scene load.
        /// </summary>
        public static DimensionalTransitionManager Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("DimensionalTransition");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<DimensionalTransitionManager>();
                }
                return instance;
            }
        }
        /// <summary>
        /// Existing never creates an instance, so it can be read during shutdown without leaving a
        /// new object behind.
        /// </summary>
        public static DimensionalTransitionManager Existing => instance;

        static DimensionalTransitionManager instance;
        const string ReducedKey = "FX_REDUCED_TRANSITIONS";
        // A transition held this long with no release is released, and the warning says so.
        const float HoldWatchdogSeconds = 12f;
        // One frame's delta may not jump the transition past its hold point (and past a release).
        const float MaxFrameStep = 0.033333335f;
        // A released hold counts as settled after this many smooth frames, or after this long.
        const float SmoothFrameSeconds = 0.025f;
        const int SmoothFramesNeeded = 8;
        const float SettleMaxSeconds = 1.5f;
        const float MidPoint = 0.1f;
        // A transition that stopped advancing for this long runs its callback anyway and ends.
        const float StallSeconds = 2f;
        const int StallFrames = 30;
        // Capable devices drop one tier after this many consecutive slow frames.
        const float SlowFrameSeconds = 0.025f;
        const int SlowFramesToDrop = 3;
        const float HitchFrameSeconds = 0.1f;

        /// <summary>
        /// Speed through the navigation path (1 = the normal timing): the developer slow-motion
        /// control stretches the transition duration against unscaled time, which is what keeps
        /// the transition itself playing in real time under Time.timeScale = 0.
        /// </summary>
        public float SlowMotion = 1f;
        /// <summary>
        /// Developer control: drives the effect by hand while the transition runs, 0..1 over the
        /// whole path, negative value off.
        /// </summary>
        public float Scrub = -1f;

        public DimensionalTransitionSettings Settings;
        /// <summary>Developer control: keeps the transition on its peak.</summary>
        public bool FreezeAtPeak;
        /// <summary>Developer control: always draws the lite shader path.</summary>
        public bool ForceLite;

        Material mat;
        RenderTexture rtA;
        RenderTexture rtB;
        RenderTexture rtBg;
        RenderTexture rtOut;
        UIDocument overlayDoc;
        PanelSettings overlayPanel;
        VisualElement overlay;
        PanelSettings mainPanel;
        bool redirected;
        bool mainClearColor;
        Color mainClearValue;
        Coroutine run;
        bool released;
        float progress;
        Vector2 dir;
        float seed;
        int tier;
        bool wasHeld;
        int smoothFrames;
        float settleSince = -1f;
        bool midDone;
        Action pendingMid;
        float lastTick;
        int lastTickFrame;
        int slowFrames;

        // The whole match/battle open glitch is spent once per run.
        static bool openingSpent;

        /// <summary>The reduced-effects preference, kept in the saved settings.</summary>
        public static bool ReducedEffects
        {
            get => SaveHandler.GetValue<bool>(ReducedKey, false);
            set => SaveHandler.SetValue(ReducedKey, value);
        }

        /// <summary>True from Play until the path is complete.</summary>
        public bool IsRunning { get; private set; }
        /// <summary>Fires with true when a transition starts and with false when it ends.</summary>
        public event Action<bool> RunningChanged;
        /// <summary>True when Play can work: a transition runs or the opening glitch is still available, the shader is supported and the main screen host exists.</summary>
        public bool CanRun { get {
            // A run in progress can always take another Play; otherwise only a capable device that
            // has not spent its opening glitch can start one.
            if (!IsRunning && !OpeningGlitchAvailable) return false;
            EnsureMaterial();
            return mat != null && FindMainPanel() != null;
        } }
        /// <summary>True on a capable device until the first transition has played.</summary>
        public static bool OpeningGlitchAvailable => CapableDevice && !openingSpent;
        /// <summary>Capable devices: enough VRAM, enough system memory and a supported shader level.</summary>
        public static bool CapableDevice {
            get {
                if (capableDevice.HasValue) return capableDevice.Value;
                // The result is cached for the process; only the desktop memory floor is checked.
                capableDevice = SystemInfo.graphicsMemorySize >= MIN_GPU_MEMORY_MB
                                && SystemInfo.systemMemorySize >= MIN_SYSTEM_MEMORY_MB_DESKTOP
                                && SystemInfo.graphicsShaderLevel >= MIN_SHADER_LEVEL;
                return capableDevice.Value;
            }
        }

        const int MIN_GPU_MEMORY_MB = 2048;
        const int MIN_SYSTEM_MEMORY_MB_DESKTOP = 8000;
        const int MIN_SYSTEM_MEMORY_MB_MOBILE = 6000;
        const int MIN_SHADER_LEVEL = 45;
        const int MIN_MOBILE_CORES = 8;
        static bool? capableDevice;
        static bool startupStingPlayed;

        void Awake()
        {
            if (Settings == null)
                Settings = Resources.Load<DimensionalTransitionSettings>("Transitions/DimensionalTransitionSettings");
            if (Settings == null)
                Settings = ScriptableObject.CreateInstance<DimensionalTransitionSettings>();
            tier = DeviceTier();
        }

        // Every device starts on the full tier; slow frames during a transition lower it.
        static int DeviceTier()
        {
            return 0;
        }
        // ----- Play / Release / Snap -----

        void EnsureMaterial()
        {
            // A missing or unsupported shader leaves mat null, and Draw then does nothing.
            if (mat != null) return;
            Shader sh = Shader.Find("Hidden/UR/DimensionalGlitch");
            if (sh == null || !sh.isSupported) return;
            mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }

        static PanelSettings FindMainPanel()
        {
            var doc = UITK.FindScreenHostDocument();
            return doc != null ? doc.panelSettings : null;
        }

        static readonly int MixId = Shader.PropertyToID("_Mix");
        static readonly int FragId = Shader.PropertyToID("_Frag");
        static readonly int ChromaId = Shader.PropertyToID("_Chroma");
        static readonly int SatId = Shader.PropertyToID("_Sat");
        static readonly int HalftoneId = Shader.PropertyToID("_Halftone");
        static readonly int DistortId = Shader.PropertyToID("_Distort");
        static readonly int SpeedId = Shader.PropertyToID("_Speed");
        static readonly int DensityId = Shader.PropertyToID("_Density");
        static readonly int FragScaleId = Shader.PropertyToID("_FragScale");
        static readonly int SeedId = Shader.PropertyToID("_Seed");
        static readonly int FlipAId = Shader.PropertyToID("_FlipA");
        static readonly int FlipBId = Shader.PropertyToID("_FlipB");
        static readonly int AspectId = Shader.PropertyToID("_Aspect");
        static readonly int DirId = Shader.PropertyToID("_Dir");
        static readonly int TexBId = Shader.PropertyToID("_TexB");
        static readonly int TexBgId = Shader.PropertyToID("_TexBg");
        /// <param name="onMid">Runs once while the transition covers the screen: the navigation changes the scene/state there.</param>
        /// <param name="direction">Drives the collision angle.</param>
        /// <param name="hold">True keeps the transition on the collision peak until Release, for scene-loading screens.</param>
        public void Play(Action onMid, Direction direction = Direction.Lateral, bool hold = false)
        {
            if (IsRunning)
            {
                // The running transition takes the callback: queued before its peak, run at once after it.
                if (!midDone) pendingMid += onMid;
                else { try { onMid?.Invoke(); } catch (Exception e) { Debug.LogError("Transition callback failed\n" + e); } }
                // The progress goes back to the hold point at most, and a holding request holds again.
                progress = Mathf.Min(progress, Settings.HoldPoint);
                // Only a holding request clears the release; a non-holding one leaves the current
                // release state as it is.
                if (hold) released = false;
                return;
            }
            if (!startupStingPlayed && SoundMng.Instance != null) // once per launch
            {
                startupStingPlayed = true;
                SoundMng.Instance.PlaySFX("startup_glitch");
            }
            // The opening glitch counts as spent as soon as any transition starts.
            openingSpent = true;
            run = StartCoroutine(Run(onMid, direction, hold));
        }
        public void Release() => released = true;

        IEnumerator Run(Action onMid, Direction direction, bool hold)
        {
            IsRunning = true;
            released = !hold;
            progress = 0f;
            lastTick = Time.unscaledTime;
            lastTickFrame = Time.frameCount;
            midDone = false;
            pendingMid = onMid;
            RunningChanged?.Invoke(true);
            EnsureMaterial();
            EnsureTargets();
            PickLook(direction);
            yield return new WaitForEndOfFrame();
            // Capture the outgoing screen and the scenery, draw the first frame and cover the
            // screen with the overlay before the host panel is redirected.
            ScreenCapture.CaptureScreenshotIntoRenderTexture(rtA);
            RenderScenery();
            Draw(0f);
            // The overlay is shown before the redirect so no frame shows the screen with its host
            // panel missing.
            ShowOverlay();
            // The screenshot must be taken at end of frame, before the redirect, so rtA holds the
            // outgoing screen as last drawn; redirecting first would capture a screen without the
            // host UI.
            Redirect();
            float heldFor = 0f;
            wasHeld = false;
            settleSince = -1f;
            smoothFrames = 0;
            while (true)
            {
                lastTick = Time.unscaledTime;
                lastTickFrame = Time.frameCount;
                if (!midDone)
                {
                    // The navigation callback runs at the hold point for held transitions and
                    // early, at MidPoint, for the rest.
                    if (progress >= (hold ? Settings.HoldPoint : MidPoint)) InvokeMid();
                }
                // SlowMotion is floored at 0.1, so the duration is stretched at most tenfold and a
                // zero or negative value cannot divide by zero.
                float dur = (ReducedEffects ? Settings.ReducedDuration : Settings.TransitionDuration)
                    * Mathf.Max(0.1f, SlowMotion);
                // A long frame (a scene or bundle load) must not step the progress past the hold
                // point or a release; the step is clamped.
                float dt = Mathf.Min(Time.unscaledDeltaTime, MaxFrameStep);
                // Example: with a duration of 0.45 s and the step capped at about 0.0333 s, one
                // frame advances progress by at most about 0.074.
                float step = dt / dur;

                TrackSettle(wasHeld);
                // A release after a hold waits on the peak until the frames have settled.
                bool abandoned = released && wasHeld && progress <= Settings.HoldPoint && !Settled();
                // Unreleased, unsettled or frozen transitions stay on the peak.
                bool holding = ((!released) || abandoned || FreezeAtPeak) && progress + step >= Settings.HoldPoint;
                if (holding)
                {
                    progress = Settings.HoldPoint;
                    heldFor += dt;
                    wasHeld = true;
                    // The watchdog does not apply while FreezeAtPeak is on, so a frozen peak can
                    // hold for as long as needed.
                    if (!FreezeAtPeak && heldFor > HoldWatchdogSeconds)
                    {
                        Debug.LogError("Dimensional transition held " + HoldWatchdogSeconds + "s with no release: releasing it.");
                        released = true;
                    }
                }
                else
                {
                    progress += step;
                }
                // The loop exits before drawing a frame at or past 1, and the overlay is hidden in
                // Finish.
                if (progress >= 1f) break;
                // heldFor is passed only while holding and not frozen; -1 means the full intensity
                // and the fixed seed.
                Draw(Scrub >= 0f ? Scrub : progress, holding && !FreezeAtPeak ? heldFor : -1f);
                TrackSlowFrames(holding);
                yield return null;
            }
            // This covers a non-held run whose progress jumped past MidPoint and 1 before the
            // check, so onMid still runs exactly once.
            if (!midDone) InvokeMid(); // a transition released within the first frames still navigates
            Finish();
        }

        // Counts smooth frames once a held transition has been released.
        void TrackSettle(bool held)
        {
            if (!released || !held) return;
            if (settleSince < 0f) settleSince = Time.unscaledTime;
            // One frame over budget resets the count to zero; only a consecutive run counts.
            smoothFrames = (Time.unscaledDeltaTime <= SmoothFrameSeconds) ? smoothFrames + 1 : 0;
        }

        /// <summary>
        /// Settled after 8 consecutive frames of 25 ms or less, or 1.5 s after the release was
        /// first seen, whichever comes first, so a slow device still moves on.
        /// </summary>
        bool Settled() => smoothFrames >= SmoothFramesNeeded || settleSince >= 0f && Time.unscaledTime - settleSince > SettleMaxSeconds;

        void InvokeMid()
        {
            // midDone is set before the callbacks run, so a Play from inside a callback runs its
            // own callback at once instead of queuing it where it would be lost.
            midDone = true;
            Action cb = pendingMid;
            pendingMid = null;
            if (cb == null) return;
            // Each delegate runs on its own, so one failing callback does not stop the others.
            foreach (Action d in cb.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogError("Transition callback failed, the transition runs on\n" + e); }
            }
        }

        // A transition that stops updating ends itself after a beat: the effect, the panel
        // redirect and the host all belong to the manager, so nothing outside can free them.
        void Update()
        {
            // A frozen or scrubbed transition may sit still on purpose, so the stall check is
            // skipped.
            if (!IsRunning || FreezeAtPeak || Scrub >= 0f) return;
            // Both time and frame count must pass, so one long load frame of over 2 s alone does
            // not end the transition; it also takes 30 frames without a tick.
            if (lastTick > 0f && Time.unscaledTime - lastTick > StallSeconds
                              && Time.frameCount - lastTickFrame > StallFrames)
            {
                Debug.LogError("Dimensional transition stopped ticking for " + StallSeconds + "s: ending it.");
                if (!midDone) InvokeMid();
                Snap();
            }
        }

        // ----- capture, look, draw -----

        // The backbuffer behind the stack: every visible camera redirected to a plain target for
        // one frame, in camera depth order, so the low image is the current world and UI.
        void RenderScenery()
        {
            var prev = RenderTexture.active;
            RenderTexture.active = rtBg;
            // rtBg is cleared first so areas no camera draws come out black rather than holding
            // the previous transition's scenery.
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
            var cams = Camera.allCameras;
            Array.Sort(cams, (x, y) => x.depth.CompareTo(y.depth));
            foreach (var cam in cams)
            {
                // Cameras that already have a target texture are skipped, and each redirected
                // camera gets its null target back straight after its render.
                if (cam == null || !cam.enabled || cam.targetTexture != null) continue;
                // Only enabled cameras that draw to the screen.
                cam.targetTexture = rtBg;
                cam.Render();
                cam.targetTexture = null;
            }
        }

        void PickLook(Direction direction)
        {
            float up = 90f, left = 180f, right = 0f, down = -90f;
            float baseAngle;
            switch (direction)
            {
                case Direction.Back: baseAngle = up; break;
                case Direction.Forward: baseAngle = down; break;
                default: baseAngle = UnityEngine.Random.value < 0.5f ? right : left; break;
            }
            // Example: Back with a jitter of 25 gives an angle in 65..115 degrees, a direction
            // pointing mostly up.
            float angle = (baseAngle + UnityEngine.Random.Range(-Settings.DirectionJitter, Settings.DirectionJitter)) * Mathf.Deg2Rad;
            dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // A RandomSeed of 0 draws a new seed in 1..999 for each transition.
            seed = Settings.RandomSeed != 0f ? Settings.RandomSeed : UnityEngine.Random.Range(1f, 999f);
        }

        void Draw(float t, float heldFor = -1f)
        {
            if (mat == null || rtOut == null) return;
            var s = Settings;
            // The hold keeps the glitch visibly alive: the look eases down to HoldIntensity over
            // a beat and the seed steps six times a second.
            float intensity = 1f;
            float seedNow = seed;
            if (heldFor >= 0f)
            {
                const float easeSeconds = 0.4f;
                // Example: with HoldIntensity 0.55, after 0.2 s held the intensity is halfway,
                // 0.775; after 0.4 s it stays at 0.55.
                intensity = Mathf.Lerp(1f, s.HoldIntensity, Mathf.Clamp01(heldFor / easeSeconds));
                // The seed steps six times a second: after 0.5 s held, floor(3) gives seed + 1.11.
                seedNow = seed + Mathf.Floor(heldFor * 6f) * 0.37f;
            }

            if (ReducedEffects)
            {
                // Reduced effects dissolve from t = 0.1 to 0.9 along a smoothstep; before 0.1 the
                // old screen shows unchanged.
                mat.SetFloat(MixId, Ease(Mathf.Clamp01((t - MidPoint) / 0.8f)));
                mat.SetFloat(FragId, 0f); mat.SetFloat(ChromaId, 0f); mat.SetFloat(SatId, 0f);
                mat.SetFloat(HalftoneId, 0f); mat.SetFloat(DistortId, 0f); mat.SetFloat(SpeedId, 0f);
            }
            else
            {
                mat.SetFloat(MixId, s.MixCurve.Evaluate(t));
                mat.SetFloat(FragId, s.FragmentCurve.Evaluate(t) * intensity);
                mat.SetFloat(ChromaId, s.ChromaticCurve.Evaluate(t) * s.ChromaticOffset * intensity);
                mat.SetFloat(SatId, s.SaturationCurve.Evaluate(t) * s.SaturationBoost * intensity);
                mat.SetFloat(HalftoneId, s.HalftoneCurve.Evaluate(t) * s.HalftoneIntensity * intensity);
                mat.SetFloat(DistortId, s.DistortionCurve.Evaluate(t) * s.DistortionStrength * intensity);
                mat.SetFloat(SpeedId, s.SpeedLinesCurve.Evaluate(t) * s.SpeedLines * intensity);
            }
            mat.SetFloat(DensityId, s.FragmentDensity);
            mat.SetFloat(FragScaleId, s.FragmentScale);
            mat.SetFloat(SeedId, seedNow);
            mat.SetFloat(AspectId, (float)Screen.width / Mathf.Max(1, Screen.height));
            mat.SetVector(DirId, dir);
            // The flip follows the platform's UV origin, since rtA comes from a screen capture.
            mat.SetFloat(FlipAId, SystemInfo.graphicsUVStartsAtTop ? 1f : 0f);
            mat.SetFloat(FlipBId, 0f);
            mat.SetTexture(TexBId, rtB);
            mat.SetTexture(TexBgId, rtBg);
            // The lowest tier, or ForceLite, switches to the lite shader path.
            bool lite = tier == 2 || ForceLite;
            if (lite) mat.EnableKeyword("UR_DIM_LITE");
            else mat.DisableKeyword("UR_DIM_LITE");
            Graphics.Blit(rtA, rtOut, mat);
            overlay?.MarkDirtyRepaint();
        }

        /// <summary>
        /// Smoothstep: 0 and 1 at the ends, 0.5 at 0.5, with flat slopes at both ends.
        /// </summary>
        static float Ease(float x) => x * x * (3f - 2f * x);

        // ----- targets -----

        void EnsureTargets()
        {
            // The render targets always match the real screen size; the scale setting only
            // shrinks the output image (rtOut), the frame shown on the overlay.
            int w = Screen.width, h = Screen.height;
            // The tier picks the x, y or z component of ResolutionScale: high, medium, low.
            float scale = tier == 0 ? Settings.ResolutionScale.x : tier == 1 ? Settings.ResolutionScale.y : Settings.ResolutionScale.z;
            if (rtA == null || rtA.width != w || rtA.height != h)
            {
                ReleaseRT(ref rtA);
                rtA = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "DimTransition A" };
                rtA.Create();
            }
            if (rtB == null || rtB.width != w || rtB.height != h)
            {
                ReleaseRT(ref rtB);
                // rtB and rtBg carry a 24-bit depth buffer, since the host panel and the cameras
                // draw into them.
                rtB = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "DimTransition B" };
                rtB.Create();
            }
            if (rtBg == null || rtBg.width != w || rtBg.height != h)
            {
                ReleaseRT(ref rtBg);
                rtBg = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "DimTransition Scenery" };
                rtBg.Create();
            }
            // Example: a 1920x1080 screen on tier 2 with scale 0.5 gives a 960x540 output; the
            // output never goes under 64 pixels a side.
            int ow = Mathf.Max(64, Mathf.RoundToInt(w * scale));
            int oh = Mathf.Max(64, Mathf.RoundToInt(h * scale));
            if (rtOut == null || rtOut.width != ow || rtOut.height != oh)
            {
                ReleaseRT(ref rtOut);
                rtOut = new RenderTexture(ow, oh, 0, RenderTextureFormat.ARGB32) { name = "DimTransition Out" };
                rtOut.Create();
            }
        }

        static void ReleaseRT(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            Destroy(rt);
            rt = null;
        }

        // ----- overlay host -----

        /// <summary>
        /// The manager keeps one overlay panel for the rest of its life and only shows or hides
        /// it: no panel or layout allocation when a transition starts.
        /// </summary>
        bool EnsureOverlay()
        {
            if (overlayDoc != null) return true;
            var main = UITK.FindScreenHostDocument();
            if (main == null) return false;
            // The overlay copies the host panel settings so scale and reference resolution match,
            // but draws to the screen itself.
            overlayPanel = Instantiate(main.panelSettings);
            overlayPanel.name = "DimTransition Overlay";
            overlayPanel.targetTexture = null;
            // The overlay panel sorts above every screen panel.
            overlayPanel.sortingOrder = 9000f;
            var go = new GameObject("DimTransition Overlay");
            // The object is kept inactive until the panel settings are assigned, so the document
            // is enabled with its panel already set.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            overlayDoc = go.AddComponent<UIDocument>();
            overlayDoc.panelSettings = overlayPanel;
            go.SetActive(true);
            overlayDoc.rootVisualElement.style.display = DisplayStyle.None;
            return true;
        }

        /// <summary>
        /// The first draw of the shader is slow: one throwaway draw of each path shortly after
        /// launch keeps the first real transition clean.
        /// </summary>
        IEnumerator WarmUp()
        {
            while (!EnsureOverlay()) yield return new WaitForSecondsRealtime(0.5f);
            EnsureMaterial();
            yield return new WaitForSecondsRealtime(1f);
            // The warm-up is skipped on devices that would not run the full effect, and if a
            // transition has started in the meantime.
            if (mat == null || !CapableDevice || ReducedEffects || IsRunning) yield break;
            EnsureTargets();
            mat.SetTexture(TexBId, rtB);
            mat.SetTexture(TexBgId, rtBg);
            // Both shader paths, lite first and then full, are drawn once so neither pays its
            // first-draw cost during a real transition.
            mat.EnableKeyword("UR_DIM_LITE");
            Graphics.Blit(rtA, rtOut, mat);
            mat.DisableKeyword("UR_DIM_LITE");
            Graphics.Blit(rtA, rtOut, mat);
        }

        // Capable devices only: SlowFramesToDrop consecutive over-budget frames drop exactly one
        // tier, never sooner.
        void TrackSlowFrames(bool holding)
        {
            // Frames are not judged while holding, before a quarter of the path, or once on the
            // lowest tier; the count resets there.
            if (holding || progress < 0.25f || tier >= 2)
            {
                slowFrames = 0;
                return;
            }
            // A single hitch over 100 ms resets the count rather than adding to it, so one load
            // spike never drops the tier.
            if (Time.unscaledDeltaTime > HitchFrameSeconds) { slowFrames = 0; return; }
            slowFrames = Time.unscaledDeltaTime > SlowFrameSeconds ? slowFrames + 1 : 0;
            if (slowFrames < SlowFramesToDrop) return;
            slowFrames = 0;
            tier++;
            Debug.Log("Dimensional transition: frames over budget, tier " + tier + " from now on.");
        }

        // ----- lifecycle -----

        void Start() => StartCoroutine(WarmUp());

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => _ = Instance;

        void ShowOverlay()
        {
            EnsureOverlay();
            var root = overlayDoc.rootVisualElement;
            // The overlay element is rebuilt only when it has been detached from its panel.
            if (overlay == null || overlay.panel == null)
            {
                root.Clear();
                overlay = new VisualElement { pickingMode = PickingMode.Position };
                overlay.style.position = Position.Absolute;
                overlay.style.left = 0f;
                overlay.style.top = 0f;
                overlay.style.right = 0f;
                overlay.style.bottom = 0f;
                root.Add(overlay);
            }
            // The background is set on every show, since rtOut may have been recreated at a new
            // size.
            overlay.style.backgroundImage = Background.FromRenderTexture(rtOut);
            root.style.display = DisplayStyle.Flex;
            overlay.style.display = DisplayStyle.Flex;
        }

        void HideOverlay()
        {
            if (overlayDoc != null && overlayDoc.rootVisualElement != null)
                overlayDoc.rootVisualElement.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Redirect the main screen host panel to rtB for the duration, recorded and restored
        /// exactly. The host's clear is forced transparent while rtB fills: the scenery and the
        /// outgoing screen were already captured and its frame already drawn at t=0.
        /// </summary>
        void Redirect()
        {
            if (redirected) return;
            mainPanel = FindMainPanel();
            if (mainPanel == null) return;
            // The host's clear settings are recorded so Restore can put them back exactly.
            mainClearColor = mainPanel.clearColor;
            mainClearValue = mainPanel.colorClearValue;
            mainPanel.clearColor = true;
            mainPanel.colorClearValue = Color.clear;
            mainPanel.targetTexture = rtB;
            redirected = true;
        }

        void Restore()
        {
            // Restore is safe to call more than once; after the first call redirected is false and
            // it returns at once.
            if (!redirected || mainPanel == null) return;
            mainPanel.targetTexture = null;
            mainPanel.clearColor = mainClearColor;
            mainPanel.colorClearValue = mainClearValue;
            redirected = false;
        }

        void Finish()
        {
            Restore();
            HideOverlay();
            // Finish clears the run handle and the state before raising RunningChanged, so a
            // listener can call Play again straight away.
            run = null;
            IsRunning = false;
            progress = 0f;
            RunningChanged?.Invoke(false);
        }

        /// <summary>If a transition is running, end it now: restore the host and the overlay.</summary>
        public void Snap()
        {
            if (!IsRunning) return;
            if (run != null) StopCoroutine(run);
            Finish();
        }

        void OnApplicationPause(bool paused)
        {
            // Snap stops the coroutine, so a queued callback that has not run yet is dropped.
            if (paused) Snap(); // the host must not stay redirected across a pause
        }

        /// <summary>
        /// Only the redirect is undone here; the overlay and textures stay until OnDestroy.
        /// </summary>
        void OnDisable() => Restore();

        void OnApplicationQuit() => Restore();

        void OnDestroy()
        {
            Restore();
            ReleaseRT(ref rtA);
            ReleaseRT(ref rtB);
            ReleaseRT(ref rtBg);
            ReleaseRT(ref rtOut);
            // The material is created with HideAndDontSave, so it has to be destroyed here by
            // hand.
            if (mat != null) Destroy(mat);
            if (overlayPanel != null) Destroy(overlayPanel);
        }
    }

    /// <summary>
    /// Tunable parameters for the signature transition, kept in a project asset instead of the
    /// shader. Curves are 0..1 over the unscaled transition duration.
    /// </summary>
    [CreateAssetMenu(menuName = "DalraRix/Dimensional Transition Settings")]
    public class DimensionalTransitionSettings : ScriptableObject
    {
        public enum Preset { Soft, Signature, Max }
        public const string ResourcePath = "Transitions/DimensionalTransitionSettings";

        [Header("Timing")]
        [Tooltip("Whole transition, seconds. The phases are fractions of it.")]
        [Range(0.2f, 1.5f)] public float TransitionDuration = 0.45f;
        [Tooltip("Where a transition waiting on a scene load holds, as a fraction of the duration.")]
        [Range(0.2f, 0.6f)] public float HoldPoint = 0.4f;
        [Tooltip("Intensity kept while holding for a load, against the peak.")]
        [Range(0f, 1f)] public float HoldIntensity = 0.55f;

        [Header("Look")]
        [Tooltip("Straight cuts thrown across the screen: more cuts, smaller and more numerous fragments.")]
        [Range(2f, 14f)] public float FragmentDensity = 8f;
        [Range(0.2f, 3f)] public float FragmentScale = 1f;
        [Range(0f, 3f)] public float ChromaticOffset = 1f;
        [Range(0f, 3f)] public float SaturationBoost = 1.2f;
        [Range(0f, 1f)] public float HalftoneIntensity = 0.6f;
        [Range(0f, 3f)] public float DistortionStrength = 1f;
        [Range(0f, 1f)] public float SpeedLines = 0.6f;
        [Tooltip("Random spread of the collision angle around the navigation direction, degrees.")]
        [Range(0f, 90f)] public float DirectionJitter = 25f;

        [Header("Curves (0..1 over the duration, 0 at both ends)")]
        public AnimationCurve MixCurve = Curve(0f, 0f, 0.155f, 0f, 0.44f, 0.5f, 0.84f, 1f, 1f, 1f);
        public AnimationCurve FragmentCurve = Curve(0f, 0f, 0.155f, 0.25f, 0.33f, 1f, 0.44f, 1f, 0.84f, 0f, 1f, 0f);
        public AnimationCurve ChromaticCurve = Curve(0f, 0f, 0.155f, 0.4f, 0.3f, 1f, 0.44f, 1f, 0.84f, 0f, 1f, 0f);
        public AnimationCurve SaturationCurve = Curve(0f, 0f, 0.2f, 0.5f, 0.4f, 1f, 0.84f, 0f, 1f, 0f);
        public AnimationCurve HalftoneCurve = Curve(0f, 0f, 0.2f, 0f, 0.33f, 1f, 0.5f, 0f, 1f, 0f);
        public AnimationCurve DistortionCurve = Curve(0f, 0f, 0.155f, 0.3f, 0.33f, 1f, 0.44f, 0.9f, 0.84f, 0f, 1f, 0f);
        public AnimationCurve SpeedLinesCurve = Curve(0f, 0f, 0.155f, 0f, 0.3f, 1f, 0.5f, 0f, 1f, 0f);

        [Header("Devices")]
        [Tooltip("Output resolution against the screen, per tier: high, medium, low.")]
        public Vector3 ResolutionScale = new Vector3(1f, 0.75f, 0.5f);
        [Tooltip("Reduced effects: duration of the soft cross-dissolve that replaces the collision.")]
        [Range(0.1f, 0.6f)] public float ReducedDuration = 0.28f;
        [Tooltip("0 draws a new seed for every transition.")]
        public float RandomSeed;

        static AnimationCurve Curve(params float[] timeValue)
        {
            // Values come in time-value pairs; an odd trailing value is ignored.
            var keys = new Keyframe[timeValue.Length / 2];
            for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(timeValue[i * 2], timeValue[i * 2 + 1]);
            var c = new AnimationCurve(keys);
            // Tangents are smoothed with weight 0, so each key has a flat tangent.
            for (int i = 0; i < keys.Length; i++) c.SmoothTangents(i, 0f);
            return c;
        }

        /// <summary>Fills the look fields from a preset; the curves stay edited in the asset.</summary>
        public void ApplyPreset(Preset p)
        {
            switch (p)
            {
                case Preset.Soft:
                    FragmentDensity = 5f; FragmentScale = 0.6f; ChromaticOffset = 0.5f; SaturationBoost = 0.6f;
                    HalftoneIntensity = 0.3f; DistortionStrength = 0.5f; SpeedLines = 0.3f;
                    break;
                case Preset.Signature:
                    FragmentDensity = 8f; FragmentScale = 1f; ChromaticOffset = 1f; SaturationBoost = 1.2f;
                    HalftoneIntensity = 0.6f; DistortionStrength = 1f; SpeedLines = 0.6f;
                    break;
                case Preset.Max:
                    FragmentDensity = 12f; FragmentScale = 1.8f; ChromaticOffset = 2f; SaturationBoost = 2.2f;
                    HalftoneIntensity = 1f; DistortionStrength = 2f; SpeedLines = 1f;
                    break;
            }
        }
    }
}
