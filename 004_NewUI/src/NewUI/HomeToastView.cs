/*
 * Shows a home top-bar toast and a level-up modal with UI Toolkit, with HomeToastPresenter
 * deciding what to show. Awake creates the presenter and a platform composition, and Start waits
 * for the UIDocument root, mounts through the composition (which calls back into MountToast), then
 * calls presenter.Ready. Presenter change flags drive opening, text refresh and fade-out, and a
 * shared showToken counter lets only the most recent auto-dismiss timer act. The level-up modal is
 * built here when the root is attached to a panel, otherwise it is handed to the presenter; one 16
 * ms scheduled tick computes every frame of it from elapsed real time.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.HomeToast;
using UR.Bootstrap;

namespace NewUI {
    /// <summary>
    /// Home top-bar toast in UI Toolkit: toast with action button and confetti,
    /// level-up modal, grade-up and anniversary notices.
    /// </summary>
    public class HomeToastView : MonoBehaviour, IHomeToastViewCompositionHost {
        /// <summary>
        /// Parsed by UITK.Hex in Spray, which picks one entry uniformly at random for each confetti
        /// piece.
        /// </summary>
        static readonly string[] ConfettiColors = {
            "#FFE76B", "#EFA200", "#FF4D6D", "#4DD0E1", "#7C4DFF", "#43D67A", "#FF8A3D", "#FFFFFF" };

        // Level-up timing (ms).
        const int LU_PASS_MS = 820,   // whoosh-across duration
                  LU_NEW_AT_MS = 690, // new number takes over mid-pass
                  LU_IN_MS = 380,     // new number zooms in + bounce
                  LU_SETTLE_MS = 240; // settle into the lingering pop
        /// <summary>
        /// Each Spray call adds 22 pieces, so a two-sided burst creates 44 elements, each removed
        /// after 2600 ms; Spray multiplies its 0..1 progress by 2.6 to match this duration in
        /// seconds.
        /// </summary>
        const int LU_SPARKLES = 7,
            ConfettiPerSide = 22,     // per side
            ConfettiDurationMs = 2600;

        VisualElement levelUp_;              // modal; send/Shown supersede actions find it here
        /// <summary>
        /// Handle for the repeating tick; CloseLevelUp pauses and drops it so a removed veil is no
        /// longer updated.
        /// </summary>
        IVisualElementScheduledItem levelUpTick_;

        /// <summary>
        /// Level-up modal. Beats:
        ///   whoosh  (0-820)    the old level flies across: zoom in, drift, then away
        ///   arrival (690-1070) the new level shoots in with a bounce (BackOut 1.6), then settles
        ///   pop     (1070-...) lingers: glow + 7 spinning sparkles + caption + "Rewards"/"Continue"
        /// The first tap skips ahead to the pop.
        /// </summary>
        void ShowLevelUpCall(int newLevel, Action onDone, Action onClaim) {
            Telemetry.ScreenView("level_up");
            // Removes any modal still open without animation, so at most one veil and one tick
            // exist at a time.
            CloseLevelUp(false);
            // Default previous level is newLevel-1, floored at 1, so newLevel 1 shows 1 → 1.
            int oldLevel = Mathf.Max(1, newLevel - 1);
            // The player's recorded OldLevel is used only when it lies in 1..newLevel-1; a jump
            // from 5 to 8 shows 5 flying out instead of 7.
            if (PlayerMng.Instance != null && PlayerMng.Instance.Player != null &&
                PlayerMng.Instance.Player.OldLevel > 0 &&
                PlayerMng.Instance.Player.OldLevel < newLevel) {
                oldLevel = PlayerMng.Instance.Player.OldLevel;
            }
            var veil = UITK.E("lu-veil");                 // full-screen, picking-blocking
            var stage = UITK.E("lu-stage");               // anchor for everything below
            stage.pickingMode = PickingMode.Ignore;
            veil.Add(stage);
            var glow = UITK.E("lu-glow");
            glow.pickingMode = PickingMode.Ignore;
            glow.style.backgroundImage = new StyleBackground(KOBoomerang.GlowTex());
            glow.style.opacity = 0;
            stage.Add(glow);
            var sparkles = new VisualElement[LU_SPARKLES];
            for (int i = 0; i < LU_SPARKLES; i++) {
                var sp = UITK.L("fas lu-spark", "\uF005");
                sp.pickingMode = PickingMode.Ignore;
                // Sparkles are spaced evenly on an ellipse with radii 150 and 95, rotated by 0.4
                // rad; i = 0 sits at about left 138, top 37.
                float ang = i * Mathf.PI * 2f / LU_SPARKLES + 0.4f;
                sp.style.left = Mathf.Cos(ang) * 150f;
                sp.style.top = Mathf.Sin(ang) * 95f;
                sp.style.opacity = 0;
                stage.Add(sp);
                sparkles[i] = sp;
            }
            var oldWord = LevelWord(oldLevel, "old");
            var newWord = LevelWord(newLevel, "new");
            newWord.style.opacity = 0;
            stage.Add(oldWord); stage.Add(newWord);
            var bottom = UITK.E("lu-bottom");
            bottom.pickingMode = PickingMode.Ignore;
            veil.Add(bottom);
            var caption = UITK.L("lu-caption komik", T._("Level reached!").ToUpperInvariant());
            caption.pickingMode = PickingMode.Ignore;
            caption.style.opacity = 0;
            bottom.Add(caption);
            // Guards DoClaim so repeated taps during the fade start CloseLevelUp only once.
            bool closing = false;
            void DoClaim() {
                if (closing) return;
                closing = true;
                // The callbacks run only after the veil has faded and been removed, onDone before
                // onClaim.
                CloseLevelUp(animate: true, then: () => { onDone?.Invoke(); onClaim?.Invoke(); });
            }
            var btn = UITK.Btn("gbtn lu-btn komik",
                (onClaim != null ? T._("Rewards") : T._("Continue")).ToUpperInvariant(), DoClaim);
            UITK.ApplyGoldRelief(btn);
            btn.style.opacity = 0;
            btn.style.scale = new Scale(new Vector3(0.6f, 0.6f, 1f));
            bottom.Add(btn);
            // The veil goes directly below fxLayer when fxLayer is a child of root, so confetti
            // from Spray draws above it; otherwise it is appended last.
            int insertAt = fxLayer != null && fxLayer.parent == root ? root.IndexOf(fxLayer) : root.childCount;
            root.Insert(insertAt, veil);                 // under the tutorial + hitboxes
            levelUp_ = veil;
            veil.style.opacity = 0;
            if (SoundMng.Instance != null) SoundMng.Instance.PlaySFX("card_level_max", 1f);
            // Unscaled real time, so the animation is unaffected by Time.timeScale; the click
            // handler shifts this start time to skip ahead.
            float t0 = Time.realtimeSinceStartup;
            bool arrived = false;
            // Moving t0 back by 10 s pushes localMs past every beat (the last ends at 1310 ms), so
            // the next tick jumps straight to the full pop; once arrived is set, taps are only
            // swallowed.
            veil.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); if (!arrived) t0 -= 10f; }); // first tap = skip to pop
            levelUpTick_ = veil.schedule.Execute(() => {
                // Once the veil is detached from its panel, the tick pauses itself.
                if (veil.panel == null) { levelUpTick_?.Pause(); return; }
                float localMs = (Time.realtimeSinceStartup - t0) * 1000f;
                // Falls back to 430 px while the root width is unresolved, so the fly-in and
                // fly-out distances stay finite.
                float W = root.resolvedStyle.width > 1 ? root.resolvedStyle.width : 430f;
                veil.style.opacity = Mathf.Clamp01(localMs / 160f);          // 0.16s veil fade
                // --- beat 1: whoosh across ---
                const float tA = 0.20731707f, tB = 0.73170733f;              // phase ends as fractions of the pass
                if (localMs < LU_PASS_MS) {
                    float p = localMs / LU_PASS_MS;
                    float x, sc;
                    if (p < tA) {                                            // in from the left, fast zoom
                        // Cubic ease-out, so the word arrives fast and slows near x = -24.
                        float u = p / tA; u = 1f - (1f - u) * (1f - u) * (1f - u);
                        x = Mathf.Lerp(-W, -24f, u); sc = Mathf.Lerp(1.3f, 1.05f, u);
                    } else if (p < tB) {                                     // travel across, growing
                        float u = (p - tA) / (tB - tA);
                        x = Mathf.Lerp(-24f, 24f, u); sc = Mathf.Lerp(1.05f, 1.1f, u);
                    } else {                                                 // whoosh away, slam zoom
                        // Cubic ease-in, so the word leaves slowly, then accelerates off the right
                        // edge.
                        float u = (p - tB) / (1f - tB); u = u * u * u;
                        x = Mathf.Lerp(24f, W, u); sc = Mathf.Lerp(1.1f, 1.3f, u);
                    }
                    Place(oldWord, x, 0f, sc, -6f, 1f);
                } else oldWord.style.opacity = 0;
                // --- beat 2: arrival + pop-wiggle, then the lingering pop ---
                float lt = localMs - LU_NEW_AT_MS;
                // lt is negative before 690 ms, so the new word stays at its initial zero opacity
                // until then.
                if (lt >= 0f) {
                    if (lt < LU_IN_MS) {                                     // shoots in, bounces
                        // BackOut overshoots 1 before settling, and LerpUnclamped lets x pass 0;
                        // at u = 0.5, v = 1.075, so x is about 32 px right of centre when W is
                        // 430.
                        float u = lt / LU_IN_MS, v = BackOut(u, 1.6f);
                        Place(newWord, Mathf.LerpUnclamped(-W, 0f, v), 0f,
                              Mathf.Lerp(1.35f, 1.16f, u), Mathf.Lerp(-6f, 0f, u), 1f);
                    } else if (lt < LU_IN_MS + LU_SETTLE_MS) {               // settle, straighten
                        float u = (lt - LU_IN_MS) / LU_SETTLE_MS;
                        // Quadratic ease-out of the scale from 1.16 to 1 while rotation is held at
                        // 0.
                        Place(newWord, 0f, 0f, Mathf.Lerp(1.16f, 1f, 1f - (1f - u) * (1f - u)), 0f, 1f);
                    } else {                                                 // lingering wiggle
                        // Runs once, at 1310 ms: two confetti sprays 40 px either side of the root
                        // centre, and from then on taps no longer skip.
                        if (!arrived) {
                            arrived = true;
                            float cy = stage.worldBound.center.y;
                            // If the stage has no resolved layout yet, this modal gets no
                            // confetti, because arrived is already set and the spray is never
                            // retried.
                            if (!float.IsNaN(cy)) {
                                Spray(root.worldBound.center.x - 40f, cy, -1);
                                Spray(root.worldBound.center.x + 40f, cy, +1);
                            }
                        }
                        float tp = (lt - LU_IN_MS - LU_SETTLE_MS) / 1000f;
                        // A ±2.5% breathing scale with a period of about 2π/3.2 ≈ 1.96 s.
                        Place(newWord, 0f, 0f, 1f + 0.025f * Mathf.Sin(tp * 3.2f), 0f, 1f);
                    }
                    // --- pop theatrics: glow/sparkles/caption/button once the arrival has landed ---
                    float pop = lt - LU_IN_MS;
                    // pop passes 0 at 1070 ms, when the arrival bounce ends and the settle begins.
                    if (pop > 0f) {
                        // intro ramps from 0 to 1 over the first 300 ms of the pop and scales
                        // every effect below.
                        float intro = Mathf.Clamp01(pop / 300f);
                        float beat = 0.5f + 0.5f * Mathf.Sin(pop / 1000f * 3.9f);              // glow beat
                        // At full intro the glow's opacity swings between 0.28 and 0.44 with a
                        // period of about 1.61 s.
                        glow.style.opacity = intro * (0.28f + 0.16f * beat);
                        float gs = Mathf.Lerp(0.6f, 1.25f, intro) * (0.95f + 0.1f * beat);
                        glow.style.scale = new Scale(new Vector3(gs, gs, 1f));
                        for (int i = 0; i < sparkles.Length; i++) {
                            // Each sparkle is offset by 1.7 rad; clipping the sine at zero keeps
                            // each sparkle hidden for half of every cycle.
                            float spin = pop / 1000f * 2.6f + i * 1.7f;
                            float pulse = Mathf.Max(0f, Mathf.Sin(spin));
                            sparkles[i].style.opacity = intro * pulse;
                            float ss = 0.5f + 0.7f * pulse;
                            sparkles[i].style.scale = new Scale(new Vector3(ss, ss, 1f));
                            sparkles[i].style.rotate = new Rotate(new Angle(spin * 40f));
                        }
                        // The caption fades in from 150 to 370 ms after the pop starts while
                        // rising the last 10 px.
                        caption.style.opacity = Mathf.Clamp01((pop - 150f) / 220f);
                        caption.style.translate = new Translate(0, 10f * (1f - Mathf.Clamp01((pop - 150f) / 220f)));
                        // bin goes 0 → 1 between 330 and 590 ms; opacity is full by bin 0.5 (460
                        // ms) while the scale grows from 0.6 with a BackOut 1.8 overshoot.
                        float bin = Mathf.Clamp01((pop - 330f) / 260f);
                        btn.style.opacity = Mathf.Clamp01(bin * 2f);
                        float bs = bin <= 0f ? 0.6f : Mathf.LerpUnclamped(0.6f, 1f, BackOut(bin, 1.8f));
                        btn.style.scale = new Scale(new Vector3(bs, bs, 1f));
                    }
                }
            }).Every(16);
        }

        /// <summary>
        /// Builds a container with class "lu-word" plus kind, holding a localized uppercase "Level"
        /// label and the number.
        /// </summary>
        static VisualElement LevelWord(int level, string kind) {
            var w = UITK.E("lu-word " + kind);
            w.pickingMode = PickingMode.Ignore;
            var t = UITK.L("lu-word-t komik", T._("Level").ToUpperInvariant());
            t.pickingMode = PickingMode.Ignore;
            var n = UITK.L("lu-word-n komik", level.ToString());
            n.pickingMode = PickingMode.Ignore;
            w.Add(t); w.Add(n);
            return w;
        }

        /// <summary>
        /// The -50% translate on both axes centres the element on the point given by left and top.
        /// </summary>
        static void Place(VisualElement e, float x, float y, float scale, float rotate, float opacity) {
            e.style.translate = new Translate(new Length(-50f, LengthUnit.Percent), new Length(-50f, LengthUnit.Percent));
            e.style.left = x; e.style.top = y;
            e.style.scale = new Scale(new Vector3(scale, scale, 1f));
            e.style.rotate = new Rotate(new Angle(rotate));
            e.style.opacity = opacity;
        }

        /// <summary>
        /// Back ease-out: the input is clamped to 0..1, 0 maps to 0 and 1 to 1, and values in
        /// between overshoot above 1 when s is positive.
        /// </summary>
        static float BackOut(float t, float s) {
            t = Mathf.Clamp01(t) - 1f;
            return t * t * ((s + 1f) * t + s) + 1f;
        }

        /// <summary>
        /// Clears both fields first, so a second call finds nothing to close; then is invoked
        /// exactly once on every path, at once or after the fade.
        /// </summary>
        void CloseLevelUp(bool animate, Action then = null) {
            levelUpTick_?.Pause(); levelUpTick_ = null;
            var veil = levelUp_; levelUp_ = null;
            if (veil == null) { then?.Invoke(); return; }
            if (!animate || veil.panel == null) { veil.RemoveFromHierarchy(); then?.Invoke(); return; }
            // Stops the veil itself from catching taps during the 180 ms fade, which starts from
            // its current opacity so a half-faded veil does not jump.
            veil.pickingMode = PickingMode.Ignore;
            float start = veil.resolvedStyle.opacity;
            veil.experimental.animation.Start(start, 0f, 180,
                (e, o) => e.style.opacity = o).OnCompleted(() => { veil.RemoveFromHierarchy(); then?.Invoke(); });
        }

        [HeaderAttribute("UI Toolkit")]
        [SerializeField]
        UIDocument document;

        [SerializeField]
        StyleSheet themeStyleSheet;
        /// <summary>
        /// Set by MountToast to the UIDocument root; ShowLevelUp uses root.panel to tell whether
        /// the view is mounted.
        /// </summary>
        VisualElement root;
        VisualElement toast, fxLayer;
        Label textLbl;
        Label actionBtn;
        IHomeToastViewComposition composition;
        HomeToastPresenter presenter;
        /// <summary>
        /// Incremented by Shown and ArmDismiss; a pending dismiss timer acts only if the value is
        /// unchanged since it was armed.
        /// </summary>
        int showToken;
        DragHandleManipulator drag;
        float animY;   // open slide offset, separate from the drag grip translation

        /// <summary>
        /// Set in Awake, so the last instance to wake is the one exposed.
        /// </summary>
        public static HomeToastView Instance;
        // --- public surface ---

        /// <summary>The presenter behind this view.</summary>
        public HomeToastPresenter Presenter { get { return presenter; } }

        /// <summary>
        /// Clears root, so calling it again rebuilds everything; the presenter must already exist
        /// because the action button is bound to presenter.Act.
        /// </summary>
        void MountToast() {
            root = document.rootVisualElement;
            root.Clear();
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
            PlatformStyles.Add(root);
            root.AddToClassList("root"); root.AddToClassList("topbar-root");
            // The root passes taps through, so only the toast and its children intercept input.
            root.pickingMode = PickingMode.Ignore;

            toast = UITK.E("home-toast ur-skin");
            var grip = DragHandleManipulator.CreateHandle("ht-grip");   // drag the toast to move it
            toast.Add(grip);
            textLbl = UITK.L("ht-text", "");
            toast.Add(textLbl);
            actionBtn = UITK.Btn("btn sm primary ht-ok", T._("Ok"), presenter.Act);
            toast.Add(actionBtn);
            toast.style.display = DisplayStyle.None;
            root.Add(toast);
            // The drag callback reapplies the combined translate, so dragging keeps any slide
            // offset in progress.
            drag = new DragHandleManipulator(toast, "home-toast", _ => ApplyTranslate());
            grip.AddManipulator(drag);

            fxLayer = UITK.E("ht-fx"); fxLayer.pickingMode = PickingMode.Ignore;
            root.Add(fxLayer);
            // Runs on every geometry change; with a safe-area top of 44 px, the toast top becomes
            // 54+44+8 = 106 px.
            root.RegisterCallback<GeometryChangedEvent>(evt => {
                UITK.GetSafeArea(root, out float top, out _);
                toast.style.top = 54f + top + 8f;     // below the top bar
            });
        }

        void SetAnimY(float y) { animY = y; ApplyTranslate(); }
        void ApplyTranslate() {
            // Drag offset and slide offset share one translate property, so both are summed here;
            // setting either alone would overwrite the other.
            Vector2 o = drag != null ? drag.Offset : Vector2.zero;
            toast.style.translate = new Translate(o.x, o.y + animY);
        }

        void Awake() {
            Instance = this;
            presenter = new HomeToastPresenter(new Host());
            presenter.Changed += OnPresenterChanged;
            // The composition is chosen once from the current platform and later mounts the view
            // through the host interface.
            composition = CreateComposition(UiPlatforms.Current());
        }

        void OnDestroy() { presenter?.Dispose(); }

        IHomeToastViewComposition CreateComposition(UiPlatform p) {
            return UiCompositions.Create<IHomeToastViewCompositionHost, IHomeToastViewComposition>(p, this);
        }

        void IHomeToastViewCompositionHost.MountToast() { MountToast(); }

        /// <summary>
        /// Waits one frame at a time until the document and its root exist, then mounts before
        /// calling Ready, so the toast elements exist before the presenter is told the view is
        /// ready.
        /// </summary>
        IEnumerator Start() {
            while (document == null || document.rootVisualElement == null) yield return null;
            composition.Mount();
            presenter.Ready();
        }

        /// <summary>
        /// Flags are tested independently, so one change can open the toast, refresh its text and
        /// start a fade-out, in that order.
        /// </summary>
        void OnPresenterChanged(HomeToastChange c) {
            if ((c & HomeToastChange.Shown) != 0) Shown(presenter.Current);
            if ((c & HomeToastChange.Folded) != 0) {
                // A folded entry updates the text of the visible toast and restarts the 4.5 s
                // dismiss timer.
                textLbl.text = TextOf(presenter.Current);
                ArmDismiss();
            }
            // The presenter's completion callback is passed through FadeOut to presenter.Hidden
            // after the fade.
            if ((c & HomeToastChange.Dismissing) != 0) FadeOut(presenter.TakeDismissedDone());
        }

        /// <summary>
        /// A null TextKey means the literal text is shown as is; otherwise the prefix is joined to
        /// the localized key, formatted with Args when there are any.
        /// </summary>
        static string TextOf(ToastEntry e) {
            if (e.TextKey == null) return e.TextLiteral;
            return e.Prefix + (e.Args.Length != 0 ? T._(e.TextKey, e.Args) : T._(e.TextKey));
        }

        /// <summary>Level-up modal; with onClaim set its button reads "Rewards" instead of "Continue".</summary>
        public void ShowLevelUp(int newLevel, Action onDone) { ShowLevelUp(newLevel, onDone, null); }
        /// <summary>
        /// A root attached to a panel means the view is mounted, so the modal opens at once;
        /// otherwise the presenter receives the request.
        /// </summary>
        public void ShowLevelUp(int newLevel, Action onDone, Action onClaim) { if (root?.panel != null) ShowLevelUpCall(newLevel, onDone, onClaim); else presenter.LevelUp(newLevel, onDone, onClaim); }   // before mount the presenter takes it

        /// <summary>Grade-up notice.</summary>
        public void ShowGradeUp(string newGrade, Action onDone) { presenter.GradeUp(newGrade, onDone); }

        /// <summary>Anniversary notice.</summary>
        public void ShowUrbanniversary(Action onDone) { presenter.Urbanniversary(onDone); }

        /// <summary>Plain toast.</summary>
        public void ShowToast(string text) { presenter.Toast(text); }

        /// <summary>Toast with an action button.</summary>
        public void ShowActionToast(string text, string actionLabel, Action onAction) { presenter.ActionToast(text, actionLabel, onAction); }

        /// <summary>Wave from another player.</summary>
        public void ShowWave(string senderName, int senderID) { presenter.Wave(senderName, senderID); }

        void Shown(ToastEntry entry) {
            // An empty label falls back to the localized Ok key; ActionIsKey decides whether the
            // label itself is localized.
            actionBtn.text = string.IsNullOrEmpty(entry.ActionLabel) ? T._(HomeToastPresenter.OkKey) :
                entry.ActionIsKey ? T._(entry.ActionLabel) : entry.ActionLabel;
            actionBtn.EnableInClassList("ht-claim", entry.OnAction != null);
            // Invalidates any dismiss timer still pending from a previous entry.
            showToken++;
            textLbl.text = TextOf(entry);
            toast.EnableInClassList("land", Screen.width > Screen.height);
            // open: slide + fade once the layout resolves
            toast.style.display = DisplayStyle.Flex;
            // The toast starts 12 px up and transparent; 16 ms later the callback sets it to its
            // resting place and full opacity.
            toast.style.opacity = 0; SetAnimY(-12f);
            UITK.Once(toast, () => {
                toast.style.opacity = 1; SetAnimY(0f);
                if (entry.Confetti) BurstConfetti();
            }, 16);
            // Sticky entries arm no timer, so they stay until the presenter dismisses them.
            if (!entry.Sticky) ArmDismiss();
        }

        void ArmDismiss() {
            // For example, Shown leaves the token at 1 and this arms 2; a fold arms 3, so the
            // first timer sees 2 ≠ 3 and does nothing.
            int token = ++showToken;
            UITK.Once(toast, () => { if (token == showToken) presenter.Dismiss(); }, 4500);
        }

        void FadeOut(Action done) {
            // Same offset as the opening, so the toast leaves the way it came; after 240 ms it is
            // hidden and the presenter is told.
            toast.style.opacity = 0; SetAnimY(-12f);
            UITK.Once(toast, () => {
                toast.style.display = DisplayStyle.None;
                presenter.Hidden(done);
            }, 240);
        }

        void BurstConfetti(bool retry = true) {
            if (fxLayer == null) return;
            var wb = toast.worldBound;
            // An unresolved or collapsed toast gets one retry after 32 ms; if the second attempt
            // still has no width, the burst is dropped.
            if (float.IsNaN(wb.width) || wb.width <= 1f) {              // not laid out yet
                if (retry) UITK.Once(toast, () => BurstConfetti(false), 32);
                return;
            }
            // Sprays start 10 px inside each edge, with the left side thrown left and the right
            // side thrown right.
            Spray(wb.xMin + 10f, wb.center.y, -1);
            Spray(wb.xMax - 10f, wb.center.y, +1);
        }

        void Spray(float x, float y, int dirX) {
            // Falls back to Screen.height when the root height is unresolved, so the below-screen
            // cutoff still has a value.
            float screenH = root.resolvedStyle.height;
            if (float.IsNaN(screenH) || screenH <= 0) screenH = Screen.height;
            for (int i = 0; i < ConfettiPerSide; i++) {
                var p = UITK.E("ht-confetti");
                p.pickingMode = PickingMode.Ignore;
                float size = UnityEngine.Random.Range(5f, 10f);
                p.style.width = size;
                p.style.height = size * UnityEngine.Random.Range(0.5f, 1.1f);
                p.style.backgroundColor = UITK.Hex(ConfettiColors[UnityEngine.Random.Range(0, ConfettiColors.Length)]);
                if (UnityEngine.Random.value < 0.35f) p.style.borderTopLeftRadius = size;
                p.style.left = x; p.style.top = y;
                fxLayer.Add(p);
                // Velocities are in px/s; vy is negative, so every piece is first thrown upward.
                float vx = dirX * UnityEngine.Random.Range(90f, 340f);
                float vy = -UnityEngine.Random.Range(180f, 420f);
                float gravity = UnityEngine.Random.Range(900f, 1400f);
                float spin = UnityEngine.Random.Range(-900f, 900f);
                float sway = UnityEngine.Random.Range(6f, 22f), swayFreq = UnityEngine.Random.Range(2f, 5f);
                // Distance from the start point to 60 px below the bottom of the screen, measured
                // in the same units as cy.
                float fall = screenH - y + 60f;
                p.experimental.animation.Start(0f, 1f, ConfettiDurationMs, (e, t) => {
                    float ts = t * 2.6f;                                 // seconds
                    float cx = vx * ts + Mathf.Sin(ts * swayFreq) * sway;
                    // Projectile motion: with vy -300 and gravity 1200, the piece peaks at ts 0.25
                    // s, 37.5 px above its start.
                    float cy = vy * ts + 0.5f * gravity * ts * ts;
                    e.style.translate = new Translate(cx, cy);
                    e.style.rotate = new Rotate(new Angle(spin * ts));
                    float deep = cy > fall ? 1f : 0f;                    // hidden once below the screen
                    // Opacity fades out over the last third of the 2.6 s (from about 1.72 s) and
                    // drops to zero at once when the piece falls past the cutoff.
                    e.style.opacity = Mathf.Max(0f, 1f - Mathf.Max(deep, Mathf.InverseLerp(0.66f, 1f, t)));
                }).OnCompleted(() => p.RemoveFromHierarchy());
            }
        }
        /// <summary>
        /// Gives the presenter a level-up telemetry call and profile lookup; a profile popup opens
        /// only when the lookup returns a player.
        /// </summary>
        sealed class Host : IHomeToastHost {
            public void LevelUpScreenView() { Telemetry.ScreenView("level_up"); }
            public void ShowProfileById(int playerId) { CommunityHandler.FindPlayerByID(playerId, p => { if (p != null) PopupsMng.Instance.ShowProfile(p); }); }
        }
    }
}
