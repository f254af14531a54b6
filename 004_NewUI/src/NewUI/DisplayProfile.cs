using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace NewUI
{
    /// <summary>
    /// Central display-profile detection. Hands back a Kind that screens consult instead of
    /// hard-coding a single layout.
    ///
    /// Screens subscribe to <see cref="Changed"/> and rebuild their active panel; DisplayProfileWatcher
    /// polls <see cref="Refresh(bool)"/> so orientation / window-size changes propagate without a
    /// restart. <see cref="Refresh"/> is asked to re-tag on every check so a screen's own rescale
    /// can't wipe a profile class from the documents.
    /// </summary>
    public static class DisplayProfile
    {
        public enum Kind
        {
            /// <summary>Everything else.</summary>
            Desktop,
            /// <summary>Steam Deck handheld.</summary>
            SteamDeck,
            /// <summary>Phone touch layout.</summary>
            Phone,
            /// <summary>Tablet held in landscape.</summary>
            TabletLandscape,
            /// <summary>Tablet held in portrait.</summary>
            TabletPortrait,
            /// <summary>WebGL-light layout.</summary>
            WebLight
        }

        public static event Action<Kind> Changed;

        /// <summary>The profile found by the last detection pass.</summary>
        public static Kind Current { get; private set; } = Detect();

        /// <summary>
        /// True when the active profile is any handheld (touch) layout.
        /// </summary>
        public static bool IsTouch => Current == Kind.Phone || Current == Kind.TabletLandscape
            || Current == Kind.TabletPortrait;

        /// <summary>True when the active profile is the Steam Deck handheld layout.</summary>
        public static bool IsGamepadFirst => Current == Kind.SteamDeck;

        /// <summary>
        /// True when the active layout is built for landscape orientation (anything but Phone
        /// and TabletPortrait).
        /// </summary>
        public static bool IsLandscapeLayout =>
            Current != Kind.Phone && Current != Kind.TabletPortrait;

        /// <summary>Profile class added to a screen's root VisualElement (CSS-style hook).</summary>
        public static string ClassOf(Kind k) => k switch
        {
            Kind.SteamDeck      => "profile--deck",
            Kind.Phone          => "profile--phone",
            Kind.TabletLandscape => "profile--tablet-land",
            Kind.TabletPortrait  => "profile--tablet-port",
            Kind.WebLight       => "profile--web",
            _                   => "profile--desktop"
        };

        /// <summary>
        /// Run the detection pass on demand.
        /// </summary>
        public static Kind Detect()
        {
            // Only SteamDeck or Desktop can come out of this pass, so the phone, tablet and web
            // kinds are reached only if Current is set some other way.
            return OnSteamDeck() ? Kind.SteamDeck : Kind.Desktop;
        }

        /// <summary>
        /// When set, <see cref="TagRoots"/> leaves the panel scaling alone and only re-tags classes.
        /// </summary>
        public static bool ContractDrivenByScreen;

        public const float PhoneMinAspect = 1.85f;

        /// <summary>
        /// Short-side diagonal (in inches) at or above which a device counts as a tablet.
        /// </summary>
        public const float TabletMinDiagonalInches = 7.0f;

        /// <summary>
        /// True only for a genuine tablet.
        /// </summary>
        public static bool IsTabletScreen() => false;

        /// <summary>
        /// True on iOS/iPadOS.
        /// </summary>
        public static bool OnIOS => Application.platform == RuntimePlatform.IPhonePlayer;

        /// <summary>
        /// Tablet canvas computed from the current screen size and DPI.
        /// </summary>
        public static Vector2Int TabletCanvas()
        {
            // Reads the live Screen size and DPI on each call, so the canvas follows rotation and
            // window resizes.
            PanelContract.TabletCanvas(Screen.width, Screen.height, Screen.dpi, OnIOS, out int rw, out int rh);
            return new Vector2Int(rw, rh);
        }

        /// <summary>
        /// Tablet-only sidebar seam. Screens branch their page shells on this for the sidebar rail.
        /// </summary>
        public static bool SideRail => Current == Kind.TabletLandscape;

        /// <summary>
        /// Tracks panels put on the tablet contract so TagRoots can restore them when the profile
        /// leaves tablet. A HashSet keeps a panel shared by several documents listed once.
        /// </summary>
        private static readonly HashSet<PanelSettings> tabletPanels =
            new HashSet<PanelSettings>();

        /// <summary>
        /// Single place that applies the tablet canvas contract, and registers the panel so a later
        /// refresh keeps it tablet-driven.
        /// </summary>
        public static void ApplyTabletContract(PanelSettings ps)
        {
            if (ps == null) return;
            var r = TabletCanvas();
            tabletPanels.Add(ps);
            // Early exit when the panel already matches the contract, so repeated refreshes make
            // no writes to the PanelSettings asset. The panel is still registered first, so a
            // later non-tablet refresh can restore it.
            if (ps.scaleMode == PanelScaleMode.ScaleWithScreenSize &&
                ps.referenceResolution == r && Mathf.Approximately(ps.match, 0.5f)) return;
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            ps.match = 0.5f;
            ps.scale = 1f;
            ps.referenceResolution = r;
        }

        static bool OnSteamDeck() => false;


        // -----------------------------------------------------------------------
        // Internal detection
        // -----------------------------------------------------------------------

        /// <summary>
        /// Re-run detection and, when it changed <em>or</em> <paramref name="retagAlways"/> is set,
        /// re-tag the live documents for the current profile.
        /// </summary>
        internal static void Refresh(bool retagAlways)
        {
            Kind detected = Detect();
            // Changed fires only on a real profile switch, after the documents have been
            // re-tagged, so subscribers rebuild against roots that already carry the new class.
            bool changed = detected != Current;
            // Current is assigned before TagRoots and the event, since both read it rather than
            // the local value.
            Current = detected;
            if (retagAlways || changed) TagRoots();
            if (changed) Changed?.Invoke(Current);
        }

        static void TagRoots()
        {
            string klass = ClassOf(Current);
            bool tabletProfile = Current == Kind.TabletLandscape || Current == Kind.TabletPortrait;
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None))
            {
                if (!ContractDrivenByScreen)
                {
                    // Only a panel whose reference width plus height totals 1362 is switched to
                    // the tablet contract on first sight; any other panel is left at its own
                    // scaling unless it was registered earlier.
                    if (tabletProfile && doc != null && doc.panelSettings != null
                        && doc.panelSettings.referenceResolution.x
                         + doc.panelSettings.referenceResolution.y == 1362)
                        ApplyTabletContract(doc.panelSettings);
                    else if (doc != null && doc.panelSettings != null
                        && tabletPanels.Contains(doc.panelSettings))
                    {
                        // A registered tablet panel: keep it tablet-driven on a tablet profile,
                        // otherwise restore the phone reference (match 0.7) and forget it.
                        if (tabletProfile)
                            ApplyTabletContract(doc.panelSettings);
                        else
                        {
                            // Leaving the tablet profile puts the panel back on the 430x932
                            // reference with match 0.7 and drops it from the set, so a later
                            // tablet profile only picks it up again through the 1362 sum test.
                            doc.panelSettings.referenceResolution = new Vector2Int(430, 932);
                            doc.panelSettings.match = 0.7f;
                            tabletPanels.Remove(doc.panelSettings);
                        }
                    }
                }
                // Tagging runs even when ContractDrivenByScreen skips the scaling work, so the
                // profile class is kept on every root either way.
                var root = doc != null ? doc.rootVisualElement : null;
                // A root that already carries the current class is left untouched, so repeated
                // two-second checks do no class churn.
                if (root == null || root.ClassListContains(klass)) continue;
                // Rewrite only when the root lacks the current profile class.
                foreach (var c in AllClasses) root.RemoveFromClassList(c);
                root.AddToClassList(klass);
            }
        }

        /// <summary>
        /// Must list every string ClassOf can return, or an old profile class would stay on a root
        /// next to the new one.
        /// </summary>
        static readonly string[] AllClasses =
        {
            "profile--desktop", "profile--deck", "profile--phone",
            "profile--tablet-land", "profile--tablet-port", "profile--web"
        };
    }

    /// <summary>
    /// Re-detects the display profile while the game runs: on every scene load, whenever the
    /// screen size or orientation changes, and otherwise on a fixed timer.
    /// </summary>
    public sealed class DisplayProfileWatcher : MonoBehaviour
    {
        const float RescanSeconds = 2f;

        float nextRescan;
        int lastWidth;
        int lastHeight;
        ScreenOrientation lastOrientation;

        /// <summary>
        /// Runs once after the first scene loads and creates one persistent watcher; it survives
        /// later loads through DontDestroyOnLoad.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            var go = new GameObject("DisplayProfileWatcher");
            DontDestroyOnLoad(go);
            go.AddComponent<DisplayProfileWatcher>();
        }

        void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene,
                           UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // A newly loaded scene brings fresh UIDocuments with no profile class, so every load
            // forces a check.
            Check(true);
        }

        void Update()
        {
            // Width, height and orientation are compared with the last values seen, so a rotation
            // that keeps the same pixel size still triggers a check.
            bool screenChanged = Screen.width != lastWidth || Screen.height != lastHeight
                || Screen.orientation != lastOrientation;
            // Unscaled time keeps the two-second rescan going while the game is paused or
            // time-scaled.
            if (screenChanged || Time.unscaledTime >= nextRescan) Check(screenChanged);
        }

        void Check(bool screenChanged)
        {
            // The last values are saved before Refresh, so a change made during the refresh is
            // picked up on the next frame.
            lastWidth = Screen.width;
            lastHeight = Screen.height;
            lastOrientation = Screen.orientation;
            // Any check, including one from a scene load or screen change, pushes the next timed
            // rescan two seconds out.
            nextRescan = Time.unscaledTime + RescanSeconds;
            // retagAlways: screens rescale after rebuilding and can wipe the tag — see Refresh.
            DisplayProfile.Refresh(retagAlways: true);
        }
    }
}
