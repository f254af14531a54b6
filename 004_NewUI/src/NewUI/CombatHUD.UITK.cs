/*
 * Draws the combat HUD's short hit effects and the torn-heart life-loss animation as absolutely
 * positioned, non-pickable elements on an effects layer, and builds the two side bands once the
 * UIDocument is ready. Each flash, ring, spark, ember and heart half removes itself when its
 * animation completes. Awake registers the view and makes a loaders container; Start waits frame
 * by frame for the document root and then runs Build, which clears the root, mounts the
 * composition, builds both bands and the other sections, hides the root and starts a 66 ms tick.
 * Sprites and the glow texture are made on first use and cached in statics. Safe-area insets are
 * read from the root and written onto the bands and edge-anchored elements.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    public partial class CombatHUDUITKView : MonoBehaviour, ICombatHUDUITKViewCompositionHost, IFightHud
    {
        /// <summary>
        /// Spawns a flash, an expanding ring and a burst of sparks at a layer-local point, each on
        /// its own animation. tint only counts with at least two colours: tint[0] colours the flash
        /// (mixed 60% toward white), the ring borders and odd sparks, tint[1] the even sparks. A
        /// null or shorter array falls back to the fire or white styling.
        /// </summary>
        private void Impact(VisualElement layer, Vector2 at, bool fire, bool onCard, Color[] tint)
        {
            bool tinted = tint != null && tint.Length >= 2;
            Texture2D glow = GlowTexture();
            // Flash diameter is 195 px for fire (150 × 1.3) and 156 px otherwise.
            VisualElement flash = Dot(layer, glow, (fire ? 150f : 120f) * 1.3f,
                tinted ? Color.Lerp(tint[0], Color.white, 0.6f) : fire ? new Color(1f, 0.6f, 0.15f) : Color.white);
            Place(flash, at);
            flash.experimental.animation.Start(0f, 1f, KO_SLAM_MS, (e, t) =>
            {
                // Scale grows linearly from 0.4 to 1.5 while opacity falls from 1 to 0.
                e.style.scale = new StyleScale(new Scale(Vector2.one * (0.4f + 1.1f * t)));
                e.style.opacity = 1f - t;
            }).OnCompleted(() => flash.RemoveFromHierarchy());
            VisualElement ring = UITK.E("cfx-vring" + (fire ? " fire" : ""));
            ring.pickingMode = PickingMode.Ignore;
            ring.style.position = Position.Absolute;
            ring.style.translate = FxCenter;
            if (tinted)
            {
                ring.style.borderLeftColor = ring.style.borderRightColor = ring.style.borderTopColor =
                    ring.style.borderBottomColor = tint[0];
            }
            Place(ring, at);
            layer.Add(ring);
            ring.experimental.animation.Start(0f, 1f, KO_TIME_BACK_MS, (e, t) =>
            {
                // Ease-out scale: 0.2 at t = 0, 1.4 at t = 0.5 (0.2 + 1.6 × 0.75) and 1.8 at t =
                // 1, so the ring expands fast and then slows.
                float s = 0.2f + 1.6f * (1f - (1f - t) * (1f - t));
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                e.style.opacity = 1f - t;
            }).OnCompleted(() => ring.RemoveFromHierarchy());
            // Card hits throw six sparks, others four; each spark gets its own random heading and
            // a travel distance of 50 to 110 px.
            int sparks = onCard ? 6 : 4;
            for (int i = 0; i < sparks; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(50f, 110f);
                VisualElement sp = UITK.E("cfx-vspark" + (fire ? " fire" : ""));
                sp.pickingMode = PickingMode.Ignore;
                sp.style.position = Position.Absolute;
                sp.style.translate = FxCenter;
                // The spark is rotated to its heading, so it lies along its flight line.
                sp.style.rotate = new StyleRotate(new Rotate(angle * Mathf.Rad2Deg));
                if (tinted)
                {
                    sp.style.backgroundColor = i % 2 == 0 ? tint[1] : tint[0];
                }
                Place(sp, at);
                layer.Add(sp);
                // to is the full offset from the impact point; a distance of 100 at angle 0 gives
                // (100, 0).
                Vector2 to = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                sp.experimental.animation.Start(0f, 1f, 240, (e, t) =>
                {
                    // Same ease-out as the ring: at t = 0.5 the spark has covered 75% of to, and
                    // it reaches at + to after 240 ms as it fades out.
                    float et = 1f - (1f - t) * (1f - t);
                    Place(e, at + to * et);
                    e.style.opacity = 1f - t;
                }).OnCompleted(() => sp.RemoveFromHierarchy());
            }
        }
        /// <summary>
        /// One drifting glow speck with a random size and a warm colour whose green channel is
        /// random. Over 360 ms it floats 28 to 56 px up (negative top) and up to 20 px sideways,
        /// shrinks to 40% of its size and fades out.
        /// </summary>
        private void Ember(VisualElement layer, Vector2 at)
        {
            VisualElement sp = Dot(layer, GlowTexture(), UnityEngine.Random.Range(PbFuryGapSub, 28f),
                new Color(1f, UnityEngine.Random.Range(0.35f, PbFxBurstSeconds), 0.1f));
            Place(sp, at);
            Vector2 drift = new Vector2(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(-56f, -28f));
            sp.experimental.animation.Start(0f, 1f, 360, (e, t) =>
            {
                Place(e, at + drift * t);
                e.style.scale = new StyleScale(new Scale(Vector2.one * (1f - 0.6f * t)));
                e.style.opacity = 1f - t;
            }).OnCompleted(() => sp.RemoveFromHierarchy());
        }
        /// <summary>
        /// Builds a non-pickable, absolutely positioned textured square and adds it to layer. The
        /// negative half-size margins make the left/top written by Place land on the square's
        /// centre rather than its corner.
        /// </summary>
        private static VisualElement Dot(VisualElement layer, Texture2D tex, float size, Color tint)
        {
            VisualElement e = new VisualElement();
            e.pickingMode = PickingMode.Ignore;
            e.style.position = Position.Absolute;
            e.style.width = size; e.style.height = size;
            e.style.marginLeft = -size * 0.5f; e.style.marginTop = -size * 0.5f;
            e.style.backgroundImage = new StyleBackground(tex);
            e.style.unityBackgroundImageTintColor = tint;
            layer.Add(e);
            return e;
        }
        /// <summary>
        /// Writes p into left/top of the element's parent space; for elements made by Dot this is
        /// the centre point.
        /// </summary>
        private static void Place(VisualElement e, Vector2 p) { e.style.left = p.x; e.style.top = p.y; }
        // Heart tear timeline, in strobe progress (0..1): the halves strobe in HeartStrobeStep steps and
        // split at HeartTearAt; the fall-away then runs HeartTearFadeOutMs. Distances are in px.
        const float HeartTearAt = 0.45f; const float HeartTearProgressMax = 1f; const float HeartStrobeStep = 0.075f;
        const float HeartStrobeScale = 1.12f; const float HeartTearGap = 10f; const float HeartHalfShift = 2f;
        /// <summary>
        /// HeartFuryPopBase is the floor, in px, on a half's size during the fall-away.
        /// </summary>
        const int HeartTearFadeOutMs = 380; const float HeartFuryPopBase = 8f;
        /// <summary>
        /// FlipBack values shape the fall-away. Size and opacity each lose up to half. The halves
        /// stand a further 6 px apart and slide another 24 px out. Spin grows to 2.2 times the tear
        /// angle (1 + 1.2).
        /// </summary>
        const float FlipBackScaleLoss = 0.5f; const float FlipBackGap = 6f; const float FlipBackDrop = 24f; const float FlipBackSpinMore = 1.2f;
        // How far each half's inner edge stands off the heart's centre line.
        static float I() => HeartHalfShift;
        // Strobe scale of step i: even steps rest, odd steps swell.
        static float Cycle(int i) => (i & 1) == 0 ? 1f : HeartStrobeScale;
        /// <summary>
        /// One half of the torn heart: a clip box half the heart wide showing the life sprite's left
        /// (dx &lt; 0) or right half, its inner edge dx off c and dy below it.
        /// </summary>
        static VisualElement Heart(VisualElement layer, Vector2 c, float size, float dx, float dy)
        {
            var half = new VisualElement { pickingMode = PickingMode.Ignore };
            half.style.position = Position.Absolute; half.style.overflow = Overflow.Hidden;
            half.style.width = size * 0.5f; half.style.height = size;
            // For the left half the box reaches leftward from the placed point, so its right edge
            // is the inner edge; the right half's box reaches rightward.
            half.style.marginLeft = dx < 0f ? -size * 0.5f : 0f; half.style.marginTop = -size * 0.5f;
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.style.position = Position.Absolute; art.style.width = size; art.style.height = size;
            // Shifting the full-size art by -size/2 inside the clipped box shows its right half,
            // and 0 shows its left. Example: size 60 gives a 30 px wide box and art offset 0 or
            // -30.
            art.style.left = dx < 0f ? 0f : -size * 0.5f;
            art.style.backgroundImage = new StyleBackground(LifeIcon);
            half.Add(art); layer.Add(half);
            Place(half, c + new Vector2(dx, dy));
            return half;
        }
        /// <summary>
        /// Plays the life-loss effect for one side: a squash-stretch on the band's heart, then two
        /// clipped halves of the life sprite that strobe, tear apart and fall away. The heart is
        /// the anchor when it is wider than 1 px; otherwise the life label is used. With no fx
        /// layer, no anchor or no life sprite nothing runs, and with AnimationsOff nothing is
        /// animated.
        /// </summary>
        public void FxHeartLost(bool isPlayer)
        {
            SideHUD side = (isPlayer ? player : opponent);
            VisualElement layer = EnsureFxLayer();
            VisualElement ref0 = (side?.heart != null && side.heart.worldBound.width > 1f) ? side.heart : side?.lifeLbl;
            if (layer == null || ref0 == null || LifeIcon == null)
            {
                return;
            }
            if (ref0 == side.heart && !AnimationsOff)
            {
                side.heart.experimental.animation.Start(0f, 1f, 220, (e, t) =>
                {
                    // Squash → overshoot stretch → settle, ending exactly at scale 1.
                    float squash = 1f + 0.35f * Mathf.Sin(t * Mathf.PI) * (1f - t);
                    // Y scale is 2 − x, so the heart narrows in height as it widens. At t = 0.25,
                    // squash ≈ 1 + 0.35 × 0.707 × 0.75 ≈ 1.19, giving scale (1.19, 0.81).
                    e.style.scale = new StyleScale(new Scale(new Vector2(squash, 2f - squash)));
                }).OnCompleted(() => { });
            }
            if (AnimationsOff)
            {
                return;
            }
            Rect wb = ref0.worldBound;
            // The anchor's world-space centre is converted into the fx layer's local space,
            // because Place writes local left/top.
            Vector2 c = layer.WorldToLocal(wb.center);
            // Halves are 1.5 times the anchor's larger side; a 40 × 36 heart gives size 60.
            float size = Mathf.Max(wb.width, wb.height) * 1.5f;
            // fall is how far above the anchor the halves end up, and during the tear it skews the
            // left and right drift. The player and the opponent use different values.
            float fall = isPlayer ? WEATHER_PANEL_MARGIN : 46f;
            bool torn = false;
            // The offsets passed here are overwritten by Strobe(0f) below, which puts both inner
            // edges on c.
            VisualElement l = Heart(layer, c, size, -I(), I());
            VisualElement r = Heart(layer, c, size, I(), I());
            // Random tear angle in degrees, mirrored between the halves: the left turns by -spin
            // and the right by +spin.
            float spin = UnityEngine.Random.Range(VS_SIDE_GAP, 34f);
            // Driven by the main animation, and called once directly before it starts. Before
            // HeartTearAt it strobes the scales and eases the halves apart. The first call at or
            // past HeartTearAt sets the tear pose and sets torn, and every later call returns at
            // once, so that pose holds until the fall-away starts.
            void Strobe(float t)
            {
                if (torn)
                    return;
                bool tornNow = t >= HeartTearAt;
                // li follows the raw progress while fi stops at HeartTearAt, so they agree before
                // the tear. t = 0.1 gives step 1 and both halves at 1.12; t = 0.2 gives step 2 and
                // both halves at rest.
                int li = (int)(t / HeartStrobeStep);
                int fi = (int)(Mathf.Min(t, HeartTearAt) / HeartStrobeStep);
                l.style.scale = new StyleScale(new Scale(Vector2.one * Cycle(li)));
                r.style.scale = new StyleScale(new Scale(Vector2.one * Cycle(fi)));
                // Both halves drop to 0.9 opacity from the tear on.
                l.style.opacity = r.style.opacity = tornNow ? 0.9f : 1;
                if (tornNow)
                {
                    torn = true;
                    float e = Mathf.Clamp01(t);
                    // Ease-out of the progress. At t = 0.45 with fall 46 and size 60: et = 0.6975.
                    // The left inner edge sits at c.x + 2 − 0.6975 × (10 − 5.175) ≈ c.x − 1.4 and
                    // the right at c.x + 2 + 0.6975 × 15.175 ≈ c.x + 12.6. Both rise by about 10.5
                    // px.
                    float et = 1f - (1f - e) * (1f - e);
                    l.style.left = c.x + I() - et * (HeartTearGap - fall * e * 0.25f);
                    l.style.top = c.y - et * size * 0.25f;
                    r.style.left = c.x + I() + et * (HeartTearGap + fall * e * 0.25f);
                    r.style.top = c.y - et * size * 0.25f;
                    l.style.rotate = new StyleRotate(new Rotate(-spin * et));
                    r.style.rotate = new StyleRotate(new Rotate(spin * et));
                }
                else
                {
                    // Before the tear the inner edges move out from c linearly with t. They are
                    // under HeartTearAt × I() = 0.9 px out by the time the tear starts.
                    Place(l, c + new Vector2(-I() * t, 0f));
                    Place(r, c + new Vector2(I() * t, 0f));
                }
                // Raising both halves on every call keeps them above effect elements added to the
                // layer since the last call.
                l.BringToFront();
                r.BringToFront();
            }
            // Positions and scales the halves before the animation's first tick.
            Strobe(0f);
            // This animation only drives Strobe. Its t is scaled to run from 0 to
            // HeartTearProgressMax, linearly over 650 ms.
            l.experimental.animation.Start(0f, 1f, 650, (e, t) => Strobe(t * HeartTearProgressMax)).Ease(Easing.Linear).OnCompleted(() =>
            {
                // The fade animations run from 0 to 1 with a cubic ease, so t starts at 0 and
                // rises. Each half removes itself when its fade completes.
                l.experimental.animation.Start(0f, 1f, HeartTearFadeOutMs, (e, t) =>
                {
                    // A half's size shrinks from size toward half of it, but never below
                    // HeartFuryPopBase px; size 60 gives s = 30 and scale 0.5 at t = 1. The top
                    // moves down by half of the lost size.
                    float s = Mathf.Max(HeartFuryPopBase, size * (1f - FlipBackScaleLoss * t));
                    // The left half's inner edge moves to HeartTearGap + FlipBackGap = 16 px left
                    // of c.x + I() and slides another 24 px out as t rises. Opacity ends at 0.5,
                    // just before the half removes itself.
                    l.style.left = c.x + I() - (HeartTearGap + FlipBackGap) - FlipBackDrop * t;
                    l.style.top = c.y - fall - s * 0.5f;
                    l.style.scale = new StyleScale(new Scale(Vector2.one * (s / size)));
                    l.style.rotate = new StyleRotate(new Rotate(-spin * (1f + FlipBackSpinMore * t)));
                    l.style.opacity = 1f - FlipBackScaleLoss * t;
                }).Ease((p) => p * p * p).OnCompleted(() => l.RemoveFromHierarchy());
                r.experimental.animation.Start(0f, 1f, HeartTearFadeOutMs, (e, t) =>
                {
                    float s = Mathf.Max(HeartFuryPopBase, size * (1f - FlipBackScaleLoss * t));
                    // Mirror of the left half: 16 px right of c.x + I(), sliding 24 px further
                    // right, with positive spin.
                    r.style.left = c.x + I() + (HeartTearGap + FlipBackGap) + FlipBackDrop * t;
                    r.style.top = c.y - fall - s * 0.5f;
                    r.style.scale = new StyleScale(new Scale(Vector2.one * (s / size)));
                    r.style.rotate = new StyleRotate(new Rotate(spin * (1f + FlipBackSpinMore * t)));
                    r.style.opacity = 1f - FlipBackScaleLoss * t;
                }).Ease((p) => p * p * p).OnCompleted(() => r.RemoveFromHierarchy());
            });
        }
        /// <summary>
        /// Returns the shared 64 × 64 radial glow used by the flash and ember effects, kept in
        /// volleyGlowTex. It is built on the first call, and again if the cached texture has been
        /// destroyed, since Unity's null check is then true.
        /// </summary>
        private static Texture2D GlowTexture()
        {
            if (volleyGlowTex != null)
            {
                return volleyGlowTex;
            }
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // DontSave keeps the generated texture from being saved with the scene or unloaded by
            // Resources.UnloadUnusedAssets.
            tex.hideFlags = HideFlags.DontSave;
            volleyGlowTex = tex;
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N - 0.5f;
                    float v = (y + 0.5f) / N - 0.5f;
                    // Pixel centres are offset by half a texel, so the grid is symmetric about the
                    // middle. d is 0 there and 1 at each edge midpoint. metal is non-zero only for
                    // d < 1/2.2 ≈ 0.45 and glow only for d < 1, so alpha is 0 in the corners
                    // outside the inscribed circle.
                    float d = Mathf.Sqrt(u * u + v * v) * 2f;
                    float metal = Mathf.Clamp01(1f - d * 2.2f);   // bright hot core, tight
                    float glow = Mathf.Clamp01(1f - d);           // wide soft bloom
                    float a = Mathf.Clamp01(metal + glow * glow * PbFxBurstSeconds);
                    // The colour is grey to white and whitest in the core; Dot tints it through
                    // unityBackgroundImageTintColor.
                    byte w = (byte)(255f * Mathf.Clamp01(PbFxPixelShare + metal));
                    px[y * N + x] = new Color32(w, w, w, (byte)(a * 255f));
                }
            }
            volleyGlowTex.SetPixels32(px);
            volleyGlowTex.Apply();
            return volleyGlowTex;
        }
        /// <summary>
        /// Reads and writes FightHud.Enabled, so this view and FightHud share one flag.
        /// </summary>
        public static bool Enabled
        {
            get { return FightHud.Enabled; }
            set { FightHud.Enabled = value; }
        }
        public UIDocument Document { get { return document; } }
        private static Sprite PillzIcon
        {
            get
            {
                // Scans every sprite under that Resources path and caches the first one named
                // exactly "pillz". If none matches, the field stays null and the scan repeats on
                // the next access.
                if (s_pillzIcon == null)
                {
                    foreach (Sprite s in Resources.LoadAll<Sprite>("Sprite Assets/urspriteassets"))
                    {
                        if (s != null && s.name == "pillz")
                        {
                            s_pillzIcon = s;
                            break;
                        }
                    }
                }
                return s_pillzIcon;
            }
        }
        private static Sprite LifeIcon
        {
            get
            {
                // Like the getters below, this loads from Resources on first access and caches the
                // sprite. A failed load leaves the field null, so the load is retried on each
                // later access. LifeIcon feeds the torn heart halves, and LifeIconWhite the band's
                // heart.
                if (s_lifeIcon == null) s_lifeIcon = Resources.Load<Sprite>("UITK/LifeIT");
                return s_lifeIcon;
            }
        }
        private static Sprite LifeIconWhite
        {
            get
            {
                if (s_lifeIconWhite == null) s_lifeIconWhite = Resources.Load<Sprite>("UITK/LifeWhite");
                return s_lifeIconWhite;
            }
        }
        private static Sprite SlotIcon
        {
            get
            {
                if (s_slotIcon == null) s_slotIcon = Resources.Load<Sprite>("UITK/PillzSlot");
                return s_slotIcon;
            }
        }
        private static Sprite FuryIcon
        {
            get
            {
                if (s_furyIcon == null) s_furyIcon = Resources.Load<Sprite>("UITK/FuryIcon");
                return s_furyIcon;
            }
        }
        private static Sprite PillzFullIcon
        {
            get
            {
                if (s_pillzFull == null) s_pillzFull = Resources.Load<Sprite>("UITK/PillzFull");
                return s_pillzFull;
            }
        }
        private static Sprite MuteIcon
        {
            get
            {
                if (s_muteIcon == null) s_muteIcon = Resources.Load<Sprite>("UITK/MuteIcon");
                return s_muteIcon;
            }
        }
        private void Awake()
        {
            // Awake runs before Start: it sets the static Instance and registers with FightHud
            // before the UI tree exists.
            Instance = this;
            FightHud.Register(this);
            EnsureHud();
            GameObject lp = new GameObject("CHUDLoaders");
            // The loaders object is parented without keeping world position (false) and stored as
            // loadersParent.
            lp.transform.SetParent(transform, false);
            loadersParent = lp.transform;
        }
        /// <summary>
        /// A coroutine that yields one frame at a time until the document and its root exist. Build
        /// therefore never runs against a missing root, and navigation and shortcuts are attached
        /// only after the tree is built.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            while (this.document == null || document.rootVisualElement == null)
            {
                yield return null;
            }
            Build();
            CombatHandNavScope.Attach(root);
            // Register one-shot shortcuts so rebinding works in-battle.
            RegisterCombatShortcuts();
        }
        /// <summary>
        /// Builds the whole HUD tree. The root is cleared first, so running it again replaces the
        /// content instead of adding a second copy.
        /// </summary>
        private void Build()
        {
            UITK.ApplyAppPanelContract(document);
            root = document.rootVisualElement;
            root.Clear();
            if (this.themeStyleSheet != null)
            {
                if (!root.styleSheets.Contains(this.themeStyleSheet))
                {
                    root.styleSheets.Add(this.themeStyleSheet);
                }
            }
            UR.Bootstrap.PlatformStyles.Add(root);
            root.AddToClassList("wa-overlay");
            root.AddToClassList("chud");
            root.pickingMode = PickingMode.Ignore;
            // The composition is picked for the current UI platform and mounted before any section
            // is built.
            composition = CreateComposition(UiPlatforms.Current());
            composition.Mount();
            // The opponent band is built before the player's. BuildSide sets oppMuteIco on the
            // opponent call and forfeitBtnLbl on the player call, and only the opponent call adds
            // the top-right buttons.
            opponent = BuildSide(false);
            player = BuildSide(true);
            BuildRibbon();
            BuildCenter();
            root.Add(opponent.panel);
            root.Add(player.panel);
            BuildPillzbox();
            BuildInfobox();
            BuildResolve();
            BuildResult();
            BuildBattleLog();
            BuildWaiting();
            BuildSmallResult();
            BuildTeamMates();
            BuildTipBox();
            root.style.display = DisplayStyle.None; // hidden until battle
            rootShown = false;
            // Safe-area insets are reapplied whenever the root's layout changes, and Tick runs
            // every 66 ms (about 15 times a second).
            root.RegisterCallback<GeometryChangedEvent>((_) => ApplySafeArea());
            root.schedule.Execute(Tick).Every(66);
            SkinPlates(this.root);
            // built is set before the queued solo pillz values are applied. Values sent before the
            // build are shown now and then cleared.
            built = true;
            if (pendingSoloPillzMine != null)
            {
                SetSoloPillz(true, pendingSoloPillzMine.Value);
                pendingSoloPillzMine = null;
            }
            if (pendingSoloPillzOpp != null)
            {
                SetSoloPillz(false, pendingSoloPillzOpp.Value);
                pendingSoloPillzOpp = null;
            }
            FightGame.RefreshLeftRanking(true);
        }
        /// <summary>
        /// Polls the four safe-area insets and reapplies layout only when they differ from the last
        /// set seen. Unity's Vector4 equality is approximate, so tiny float jitter does not count
        /// as a change. Nothing happens while root is not attached to a panel.
        /// </summary>
        private void TickSafeArea()
        {
            if (root?.panel == null)
            {
                return;
            }
            UITK.GetSafeArea(root, out float top, out float bottom);
            UITK.GetSafeAreaSides(root, out float left, out float right);
            Vector4 now = new Vector4(top, bottom, left, right);
            if (now == lastSafeInsets)
            {
                return;
            }
            lastSafeInsets = now;
            ApplySafeArea();
        }
        /// <summary>
        /// Both bands use the smaller of the top and bottom insets, so they sit the same distance
        /// from their edges. Insets of 44 top and 34 bottom put the top band 36 px from the top and
        /// the player band 36 px from the bottom. Nothing runs until both bands exist.
        /// </summary>
        private void ApplySafeArea()
        {
            if (opponent?.panel == null || player?.panel == null)
            {
                return;
            }
            UITK.GetSafeArea(root, out float top, out float bottom);
            float vTop = Mathf.Min(top, bottom);
            opponent.panel.style.top = 2f + vTop;
            player.panel.style.bottom = 2f + vTop;
            ApplySideInsets();
            ApplyRankPanelSpan();
        }
        private static void InsetLeft(VisualElement ve, float v) { if (ve != null) ve.style.left = v; }
        private static void InsetRight(VisualElement ve, float v) { if (ve != null) ve.style.right = v; }
        // Wide/fold panels put the transparent edge bars out of view — inset the side panels too.
        private void ApplySideInsets()
        {
            if (root?.panel == null)
            {
                return;
            }
            UITK.GetSafeAreaSides(root, out float l, out float r);
            // The rank panel and icon get the left inset only while rankPos is null.
            if (rankPos == null)
            {
                InsetLeft(rankPanel, 8f + l);
                InsetLeft(rankIcon, 8f + l);
            }
            InsetLeft(matesStrip, 10f + l);
            InsetLeft(weatherBtn, 10f + l);
            InsetLeft(weatherPanel, WEATHER_PANEL_MARGIN + l);
            InsetLeft(emotePicker, EMOTE_PICKER_MARGIN + l);
            InsetLeft(soloBubbleOpp, 14f + l);
            InsetLeft(soloPillzOpp, 14f + l);
            InsetRight(soloEmotePicker, 8f + r);
            InsetRight(soloBubbleMine, 14f + r);
            InsetRight(soloPillzMine, 14f + r);
            if (opponent?.panel != null)
            {
                opponent.panel.style.paddingLeft = 4f + l;
                opponent.panel.style.paddingRight = 4f + r;
            }
            if (player?.panel != null)
            {
                player.panel.style.paddingLeft = 4f + l;
                player.panel.style.paddingRight = 4f + r;
            }
        }
        /// <summary>
        /// Builds one band: the identity plate (avatar plus name column), the life pill, and the
        /// pillz pill, and keeps each part on the SideHUD. The player's children run forfeit
        /// button, spacer, pillz, life, then identity with the avatar last. The opponent's run
        /// identity with the avatar first, life, pillz, spacer, then the top-right buttons, so the
        /// two bands mirror each other.
        /// </summary>
        private SideHUD BuildSide(bool isPlayer)
        {
            SideHUD s = new SideHUD();
            s.panel = UITK.E("chud-band " + (isPlayer ? "bottom" : "top"));

            VisualElement ident = UITK.E("chud-ident chud-plate " + (isPlayer ? "mine" : "opp"));
            s.ident = ident;

            VisualElement av = UITK.E("chud-av");
            s.avatar = av;
            if (!isPlayer)
            {
                // Opponent's mute mark sits on the avatar; tapping the avatar toggles the mute.
                oppMuteIco = UITK.E("chud-mute-ico");
                if (MuteIcon != null)
                {
                    oppMuteIco.style.backgroundImage = new StyleBackground(MuteIcon);
                }
                oppMuteIco.style.display = DisplayStyle.None;
                av.Add(oppMuteIco);
                UITK.OnClick(av, OnOpponentMuteTapped);
            }
            else
            {
                UITK.OnClick(av, OnPlayerAvatarTapped);
            }

            VisualElement idcol = UITK.E("chud-idcol");
            s.nameLbl = UITK.L("chud-name", "");
            s.idcol = idcol;
            idcol.Add(s.nameLbl);
            if (isPlayer)
            {
                ident.Add(idcol); ident.Add(av);
            }
            else
            {
                ident.Add(av); ident.Add(idcol);
            }

            VisualElement hp = UITK.E("chud-hp " + (isPlayer ? "mine" : "opp"));

            VisualElement heart = UITK.E("chud-heart " + (isPlayer ? "mine" : "opp"));
            if (LifeIconWhite != null)
            {
                heart.style.backgroundImage = new StyleBackground(LifeIconWhite);
            }
            s.heart = heart;
            s.lifeLbl = UITK.L("chud-life-num", "");
            // The life bar, trail and fill are created and kept on the SideHUD, but this method
            // does not add the bar to the band.
            VisualElement lifebar = UITK.E("chud-lifebar");
            s.lifebar = lifebar;
            s.lifeTrail = UITK.E("chud-life-trail");
            s.lifeFill = UITK.E("chud-life-fill" + (isPlayer ? " mine" : ""));
            lifebar.Add(s.lifeTrail);
            lifebar.Add(s.lifeFill);

            VisualElement lifePill = UITK.E("chud-life-pill chud-plate");
            lifePill.Add(heart);
            lifePill.Add(s.lifeLbl);
            s.lifePill = lifePill;
            hp.Add(lifePill);

            VisualElement pillzPill = UITK.E("chud-pillz-pill chud-plate");
            s.pillzPill = pillzPill;
            VisualElement ico = UITK.E("chud-pillz-ico");
            if (PillzIcon != null)
            {
                ico.style.backgroundImage = new StyleBackground(PillzIcon);
            }
            s.pillzIco = ico;
            pillzPill.Add(ico);
            s.pillzLbl = UITK.L("chud-pillz-num", "");
            pillzPill.Add(s.pillzLbl);

            if (isPlayer)
            {
                forfeitBtnLbl = UITK.Btn("chud-obtn chud-forfeit chud-plate bl", T._("Forfeit"), OnForfeit);
                s.panel.Add(forfeitBtnLbl);
                // The flex-grow spacer takes up the free width, pushing the items after it toward
                // the far end of the band.
                s.panel.Add(Spacer());
                s.panel.Add(pillzPill); s.panel.Add(hp); s.panel.Add(ident);
            }
            else
            {
                s.panel.Add(ident); s.panel.Add(hp); s.panel.Add(pillzPill);
                s.panel.Add(Spacer());
                this.BuildHudButtons(s.panel);
            }
            return s;
        }
        public void SetTutorialButtonVisible(bool show)
        {
            this.EnsureHud().SetTutorialVisible(show);
        }
        private void BuildHudButtons(VisualElement band)
        {
            VisualElement side = UITK.E("chud-tr");
            VisualElement row = UITK.E("chud-tr-row");
            row.Add(this.BuildClock());

            row.Add(UITK.Btn("chud-iconbtn chud-plate", "\uf013", () => hud.OpenSettings()));
            this.chatBtn = UITK.Btn("chud-iconbtn chud-plate", "\uf075", this.OnChat);
            this.chatBadge = UITK.E("chud-iconbtn-badge");
            // The chat badge and the tutorial button both start hidden.
            this.chatBadge.style.display = DisplayStyle.None;
            this.chatBtn.Add(this.chatBadge);
            row.Add(this.chatBtn);
            this.tutorialBtnLbl = UITK.Btn("chud-iconbtn chud-plate", "?", () => hud.OpenTutorial());
            this.tutorialBtnLbl.style.display = DisplayStyle.None;
            row.Add(this.tutorialBtnLbl);
            side.Add(row);
            band.Add(side);
        }
        private VisualElement BuildClock()
        {
            // The clock's callback reapplies the fight's daytime tint. The clock is non-pickable
            // and is shown only while FightGame.FightClock is set.
            VisualElement clock = UITK.ClintCityClock("chud-clock chud-plate", (_) => CombatHUDUITKView.FightGame.ApplyDaytimeTint());
            clock.pickingMode = PickingMode.Ignore;
            clock.style.display = CombatHUDUITKView.FightGame.FightClock ? DisplayStyle.Flex : DisplayStyle.None;
            cityClock = clock;
            return clock;
        }
        private void OnChat()
        {
            hud.OpenChat();
        }
        private static VisualElement Spacer()
        {
            VisualElement s = UITK.E("chud-spacer");
            s.style.flexGrow = 1;
            return s;
        }
        public void SetForfeitLabel(string text)
        {
            this.EnsureHud().SetForfeitLabel(text);
        }
        public void SetForfeitVisible(bool visible)
        {
            this.EnsureHud().SetForfeitVisible(visible);
        }

        private void OnForfeit()
        {
            hud.Forfeit();
        }
        private static global::EmotesUI OpponentEmotesUI()
        {
            return CombatHUDUITKView.FightGame.EmotesOf(false);
        }
        /// <summary>
        /// Does nothing when the opponent has no emotes UI; otherwise it toggles that mute and
        /// refreshes the avatar's mute mark.
        /// </summary>
        private void OnOpponentMuteTapped()
        {
            global::EmotesUI emotes = OpponentEmotesUI();
            if (emotes == null)
            {
                return;
            }
            emotes.ToggleMute();
            RefreshMuteIcon();
        }
        private static global::EmotesUI PlayerEmotesUI()
        {
            return CombatHUDUITKView.FightGame.EmotesOf(true);
        }
        // Tapping my own avatar toggles my emote picker — only inside my own battle.
        private void OnPlayerAvatarTapped()
        {
            if (!CombatHUDUITKView.FightGame.OwnBattle)
            {
                return;
            }
            this.ToggleSoloEmotePicker();
        }
        public void ToggleSoloEmotePicker()
        {
            this.EnsureSoloPicker();
            // The open or closed state is read from the picker's display. Anything else that sets
            // display to Flex or None changes what the next toggle does.
            bool opening = this.soloEmotePicker.style.display != DisplayStyle.Flex;
            // While emotes are on cooldown the picker stays closed.
            global::EmotesUI emotes = PlayerEmotesUI();
            if (opening && emotes != null && emotes.IsEmoteOnCooldown)
            {
                return;
            }
            // Re-anchor above the avatar on every open.
            if (opening && player != null && (object)player.avatar != null && (object)player.avatar.panel != null)
            {
                // The picker is pinned by right and bottom after left, top and translate are
                // cleared. right keeps its right edge level with the avatar's, at least 8 px in,
                // and bottom puts its lower edge 8 px above the avatar's top. With a 1920 × 1080
                // root and an avatar whose right edge is 1880 and top is 960, right = 40 and
                // bottom = 128.
                Rect avBand = player.avatar.worldBound;
                Rect panelBand = this.root.worldBound;
                soloEmotePicker.style.left = StyleKeyword.Auto;
                soloEmotePicker.style.top = StyleKeyword.Auto;
                soloEmotePicker.style.translate = new Translate(0, 0);
                soloEmotePicker.style.right = Mathf.Max(8f, panelBand.xMax - avBand.xMax);
                soloEmotePicker.style.bottom = panelBand.yMax - avBand.yMin + 8f;
            }
            if (opening)
            {
                OpenPicker(soloEmotePicker);
            }
            else
            {
                ClosePicker(soloEmotePicker);
            }
        }
        // Staggered per-child pop: each emote button bubbles in a little apart, while the
        // row's own PopOpen animation runs alongside.
        private void OpenPicker(VisualElement picker)
        {
            if (picker == null)
            {
                return;
            }
            PopOpen(picker, null);
            int i = 0;
            foreach (var c in picker.Children())
            {
                VisualElement child = c;
                // Each child starts at scale 0 and pops 40 + i × TEXT_GRAD_BANDS ms later. The
                // first button waits 40 ms and each following one waits one more step.
                child.style.scale = new StyleScale(new Scale(new Vector3(0f, 0f, 1f)));
                UITK.Once(child, () => PopBubble(child), 40 + i * TEXT_GRAD_BANDS);
                i++;
            }
        }
        private void ClosePicker(VisualElement picker)
        {
            if (picker == null)
            {
                return;
            }
            // display becomes None only when the close animation finishes, so until then the
            // toggle still reads the picker as open.
            PopClose(picker, () => picker.style.display = DisplayStyle.None);
        }
        // Emote cooldown feedback: an overlay on my avatar shrinks away over the cooldown.
        public void StartEmoteCooldownFx(float seconds)
        {
            if (player == null || (object)player.avatar == null)
            {
                return;
            }
            // The overlay is created once, added to the player's avatar, and reused on later
            // calls.
            if (emoteCdOverlay == null)
            {
                emoteCdOverlay = UITK.E("chud-av-cd");
                emoteCdOverlay.pickingMode = PickingMode.Ignore;
                player.avatar.Add(emoteCdOverlay);
                UITK.RaiseAvatarBadges(player.avatar);
            }
            emoteCdOverlay.style.display = DisplayStyle.Flex;
            // Height runs from 100% to 0% of the avatar over seconds × 1000 ms, rounded, so 2.5 s
            // gives 2500 ms. The overlay is hidden when the animation completes.
            emoteCdOverlay.experimental.animation.Start(0f, 1f, Mathf.RoundToInt(seconds * 1000f), (e, t) =>
            {
                e.style.height = Length.Percent((1f - t) * 100f);
            }).OnCompleted(() => emoteCdOverlay.style.display = DisplayStyle.None);
        }
        public void HideSoloEmotePicker()
        {
            // Uses the same close path as the toggle, including its null check on the picker.
            ClosePicker(this.soloEmotePicker);
        }
    }
}
