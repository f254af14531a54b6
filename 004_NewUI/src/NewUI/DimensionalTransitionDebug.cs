/*
 * Builds an in-game tuning panel, in the editor or debug builds only, for the dimensional
 * transition and the city clock. Boot creates one persistent host object after the first scene
 * loads. F9 or Toggle flips visibility, and the first show builds a separate UIDocument on a copy
 * of the host's PanelSettings. Each slider and toggle is wired through get/set delegates to
 * DimensionalTransitionManager.Instance, its Settings, or ClintCityTimeManager's static override.
 * Applying a preset tears the panel down through Rebuild, so the next build reads the new values
 * back into the controls.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// Q.A. panel for the dimensional transition.
    /// It's a plain MonoBehaviour created automatically on editor/debug play,
    /// so there is nothing to wire in any scene: replay
    /// preview, the style presets, every parameter as a live slider, the study
    /// toggles (slow-motion / freeze / scrub), and a Clint City day/night
    /// override with a live phase readout.
    /// Toggle: F9 in play mode, or NewUI.DimensionalTransitionDebug.Toggle().
    public class DimensionalTransitionDebug : MonoBehaviour
    {
        /// <summary>
        /// Set only by Boot, so it stays null in non-debug players and Toggle then does nothing.
        /// </summary>
        static DimensionalTransitionDebug instance;

        /// <summary>
        /// doc and panel are created together by Build and destroyed together by Rebuild; a null
        /// doc means the UI still has to be built.
        /// </summary>
        UIDocument doc;
        PanelSettings panel;
        VisualElement root, box;
        /// <summary>
        /// Holds the requested visibility, but SetVisible resets it to false when Build fails.
        /// </summary>
        bool visible;
        Slider scrub;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Non-debug players return here before any object exists, so nothing else in this
            // class runs there.
            if (!Application.isEditor && !Debug.isDebugBuild) return;
            var go = new GameObject("DimensionalTransitionDebug");
            // Kept across scene loads so the F9 handler and the built panel survive scene changes.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<DimensionalTransitionDebug>();
        }

        public static void Toggle()
        {
            if (instance != null) instance.SetVisible(!instance.visible);
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9)) SetVisible(!visible);
        }

        void SetVisible(bool on)
        {
            visible = on;
            // Builds on the first show. If Build returns false because no host document was found,
            // visible goes back to false, so the next F9 tries again.
            if (on && doc == null && !Build()) { visible = false; return; }
            // Hiding only sets display to None, so the tree and its slider positions persist
            // between toggles.
            if (root != null) root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        bool Build()
        {
            var host = UITK.FindScreenHostDocument(null);
            if (host == null) return false;
            // A copy of the host's settings, so this panel can change its target and sort order
            // without altering the host's asset.
            panel = Instantiate(host.panelSettings);
            panel.name = "DimTransition Debug";
            // A null target texture draws to the screen, and sort order 8000 puts this panel above
            // panels with a lower order.
            panel.targetTexture = null;
            panel.sortingOrder = 8000f;
            var go = new GameObject("DimTransition Debug Panel");
            // The object stays inactive while the UIDocument is added and its panelSettings
            // assigned, so it is enabled with the copied panel already in place.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            go.SetActive(true);
            root = doc.rootVisualElement;
            // The full-screen root ignores picking so clicks outside the box fall through to the
            // UI beneath.
            root.pickingMode = PickingMode.Ignore;

            box = new VisualElement();
            box.style.position = Position.Absolute;
            box.style.right = 12;
            box.style.top = 90;
            box.style.width = 360;
            box.style.paddingLeft = box.style.paddingRight = 12;
            box.style.paddingTop = box.style.paddingBottom = 10;
            box.style.backgroundColor = new Color(0.06f, 0.06f, 0.08f, 0.94f);
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 10;
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            // Screen height is read once, at build time; on a 1080-pixel screen the list scrolls
            // past 756 pixels.
            scroll.style.maxHeight = Screen.height * 0.7f;
            box.Add(scroll);
            root.Add(box);

            var m = DimensionalTransitionManager.Instance;
            var s = m.Settings;
            // Hides the box while a transition runs and shows it when it stops. It uses visibility
            // rather than display, so the layout is kept.
            m.RunningChanged += running =>
            {
                if (visible && box != null)
                    box.style.visibility = running ? Visibility.Hidden : Visibility.Visible;
            };

            scroll.Add(Title("Dimensional transition"));
            // The ?. calls make these buttons do nothing when there is no HomeScene instance.
            scroll.Add(Row(Button("Home", () => HomeScene.Instance?.OnHome(false)),
                           Button("Collection", () => HomeScene.Instance?.OnCollection()),
                           Button("Market", () => HomeScene.Instance?.OnMarket())));
            scroll.Add(Row(Button("Shop", () => HomeScene.Instance?.OnShop()),
                           Button("Missions", () => HomeScene.Instance?.OnMissions()),
                           Button("Replay here", () => m.Play(null, DimensionalTransitionManager.Direction.Lateral, false))));

            scroll.Add(Title("Intensity"));
            // A preset changes many settings at once, but each slider shows the value it read at
            // build time, so Rebuild recreates the controls to show the preset.
            scroll.Add(Row(Button("Soft", () => { s.ApplyPreset(DimensionalTransitionSettings.Preset.Soft); Rebuild(); }),
                           Button("Signature", () => { s.ApplyPreset(DimensionalTransitionSettings.Preset.Signature); Rebuild(); }),
                           Button("Max", () => { s.ApplyPreset(DimensionalTransitionSettings.Preset.Max); Rebuild(); })));
            scroll.Add(SliderFor("Duration (s)", 0.2f, 1.5f, () => s.TransitionDuration, v => s.TransitionDuration = v));
            scroll.Add(SliderFor("Fragment cuts", 2, 14, () => s.FragmentDensity, v => s.FragmentDensity = v));
            scroll.Add(SliderFor("Fragment scale", 0.2f, 3f, () => s.FragmentScale, v => s.FragmentScale = v));
            scroll.Add(SliderFor("Chromatic offset", 0f, 3f, () => s.ChromaticOffset, v => s.ChromaticOffset = v));
            scroll.Add(SliderFor("Saturation boost", 0f, 3f, () => s.SaturationBoost, v => s.SaturationBoost = v));
            scroll.Add(SliderFor("Halftone", 0f, 1f, () => s.HalftoneIntensity, v => s.HalftoneIntensity = v));
            scroll.Add(SliderFor("Distortion", 0f, 3f, () => s.DistortionStrength, v => s.DistortionStrength = v));
            scroll.Add(SliderFor("Speed lines", 0f, 1f, () => s.SpeedLines, v => s.SpeedLines = v));
            scroll.Add(SliderFor("Direction jitter (deg)", 0f, 90f, () => s.DirectionJitter, v => s.DirectionJitter = v));
            // The seed is rounded to a whole number before it is stored.
            scroll.Add(SliderFor("Seed (0 = random)", 0f, 500f, () => s.RandomSeed, v => s.RandomSeed = Mathf.Round(v)));

            scroll.Add(Title("Study"));
            // Maps the toggle to a factor of 4 or 1, and reads as on for any factor above 1.
            scroll.Add(ToggleFor("Slow motion x4", () => m.SlowMotion > 1f, v => m.SlowMotion = v ? 4f : 1f));
            scroll.Add(ToggleFor("Freeze at peak", () => m.FreezeAtPeak, v => m.FreezeAtPeak = v));
            scroll.Add(scrub = new Slider("Scrub (while frozen)", 0f, 1f) { value = 0.4f });
            // Scrub is forwarded only while FreezeAtPeak is set; otherwise -1 is written, the same
            // value the release button uses. The 0.4 start value is not sent until the slider
            // moves.
            scrub.RegisterValueChangedCallback(e => m.Scrub = m.FreezeAtPeak ? e.newValue : -1f);
            scroll.Add(ToggleFor("Lite shader (low-end)", () => m.ForceLite, v => m.ForceLite = v));
            scroll.Add(ToggleFor("Reduced effects", () => DimensionalTransitionManager.ReducedEffects,
                v => DimensionalTransitionManager.ReducedEffects = v));
            // Freeze and scrub are cleared before Release is called.
            scroll.Add(Button("Release frozen transition", () => { m.FreezeAtPeak = false; m.Scrub = -1; m.Release(); }));

            scroll.Add(Title("Clint City time"));
            phaseLbl = new Label();
            phaseLbl.style.color = Color.white;
            scroll.Add(phaseLbl);
            // Starts at the live progress; moving the slider sets an override that stays until
            // Live clears it.
            scroll.Add(cycle = new Slider("Cycle (0 = sunrise)", 0f, 1f) { value = ClintCityTimeManager.CycleProgress });
            cycle.RegisterValueChangedCallback(e => ClintCityTimeManager.OverrideProgress = e.newValue);
            scroll.Add(Row(Button("Dawn", () => SetPhase(ClintCityTimeManager.Phase.Dawn)),
                           Button("Day", () => SetPhase(ClintCityTimeManager.Phase.Day)),
                           Button("Dusk", () => SetPhase(ClintCityTimeManager.Phase.Dusk)),
                           Button("Night", () => SetPhase(ClintCityTimeManager.Phase.Night)),
                           Button("Live", () =>
                           {
                               ClintCityTimeManager.OverrideProgress = null;
                               // SetValueWithoutNotify syncs the slider without firing its
                               // callback, which would otherwise set the override again.
                               cycle.SetValueWithoutNotify(ClintCityTimeManager.CycleProgress);
                           })));
            // Refreshes the readout every 500 ms. Hours come from TotalHours, so spans over a day
            // still show in full, e.g. 1 day 2 h 5 min prints 26h05.
            phaseLbl.schedule.Execute(() =>
            {
                var next = ClintCityTimeManager.TimeUntilNextPhase;
                phaseLbl.text = $"{ClintCityTimeManager.CurrentPhase} " +
                    $"({(ClintCityTimeManager.IsDay ? "day" : "night")}) · light " +
                    $"{ClintCityTimeManager.DaylightIntensity:0.00} · next phase in " +
                    $"{(int)next.TotalHours}h{next.Minutes:00}" +
                    (ClintCityTimeManager.OverrideProgress.HasValue ? " · OVERRIDE" : "");
            }).Every(500);
            return true;
        }

        Slider cycle;
        Label phaseLbl;

        void SetPhase(ClintCityTimeManager.Phase ph)
        {
            // Jumps to the phase's center value and mirrors it on the slider without raising the
            // slider's callback.
            ClintCityTimeManager.OverrideProgress = ClintCityTimeManager.PhaseCenter(ph);
            cycle.SetValueWithoutNotify(ClintCityTimeManager.OverrideProgress.Value);
        }

        void Rebuild()
        {
            // Drops the document and its copied PanelSettings. If the panel was showing, it
            // rebuilds at once through SetVisible; a hidden panel stays unbuilt until it is next
            // shown.
            bool wasVisible = visible;
            if (doc != null) { Destroy(doc.gameObject); doc = null; }
            if (panel != null) { Destroy(panel); panel = null; }
            root = null; box = null; visible = false;
            if (wasVisible) SetVisible(true);
        }

        // ---------------------------------------------------------------- UI

        static Label Title(string t) => new Label(t)
        {
            style = { color = new Color(1f, 0.77f, 0f), unityFontStyleAndWeight = FontStyle.Bold, marginTop = 8, marginBottom = 4 }
        };

        /// <summary>
        /// Each child gets flexGrow 1, so the items split the free width of the row equally.
        /// </summary>
        static VisualElement Row(params VisualElement[] items)
        {
            var r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            foreach (var it in items) { it.style.flexGrow = 1; r.Add(it); }
            return r;
        }

        static Button Button(string label, Action onClick) => new Button(onClick) { text = label };

        /// <summary>
        /// get() is read only here, so later changes made elsewhere don't show until a rebuild;
        /// each user edit goes straight to set.
        /// </summary>
        static Slider SliderFor(string label, float lo, float hi, Func<float> get, Action<float> set)
        {
            var s = new Slider(label, lo, hi) { value = get() };
            s.showInputField = true;
            s.RegisterValueChangedCallback(e => set(e.newValue));
            return s;
        }

        /// <summary>
        /// Boolean counterpart of SliderFor: reads get() once and sends each change to set.
        /// </summary>
        static Toggle ToggleFor(string label, Func<bool> get, Action<bool> set)
        {
            var t = new Toggle(label) { value = get() };
            t.RegisterValueChangedCallback(e => set(e.newValue));
            return t;
        }
    }
}
