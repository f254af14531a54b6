/*
 * Builds and drives the Rift fight HUD on UI Toolkit. Awake registers the view and wires the
 * presenter. Start waits for the UIDocument root, then Build assembles both fighter sides, the run
 * chrome, the banner and the game-over layer, and schedules Tick every 66 ms. While the road map
 * is open, TickMap copies weather, station number, XP fill, level-up state, XP gain pops and nav
 * badges into it. Actions passed to HoldUntilMapGone wait in the afterMap queue, polled every 100
 * ms, until MapCovering turns false; the veil fade sets veilBusy, so held actions also wait
 * through a transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;

using UnityEngine;
using UnityEngine.UIElements;
using Experimental = UnityEngine.UIElements.Experimental;

using UR.Bootstrap;
using UR.Game.Screens.RiftHud;

namespace NewUI
{
    /// <summary>
    /// The Rift fight HUD on UI Toolkit, rooted at its own UIDocument. Toggled
    /// through <see cref="Enabled"/>, which forwards to RiftHud.
    /// </summary>
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        #region Road map legend

        /// <summary>
        /// The Chemin legend: stations, stages, weather, threat and the line
        /// rarities. Rebuilt from scratch on every call and left hidden.
        /// </summary>
        void RefreshMapLegend()
        {
            // With no list the method returns before touching cheminScrim. Clearing first means
            // repeated calls never duplicate rows, and resetting mapLegendShown together with
            // hiding the scrim leaves the legend closed.
            if (cheminLegendList == null) return;
            cheminLegendList.Clear();
            mapLegendShown = false;
            cheminScrim.style.display = DisplayStyle.None;

            LegendSection(T._("Stations"));
            // Each ring row pairs a colour swatch with a title and a description, and the hex
            // colours go straight to LegendRing.
            LegendRing(UITK.Hex("#FFCC33"), T._("You are here"),
                T._("Your current station."));
            LegendRing(UITK.Hex("#34C4D4"), T._("Reachable"),
                T._("Ringed with a pulsing halo. Tapping it travels there."));
            LegendRing(UITK.Hex("#5A616F"), T._("Further along"),
                T._("Dimmed. Tap to read it without going there."));
            LegendRing(UITK.Hex("#7C8494"), T._("Unknown"),
                T._("Marked with a ?. Nothing is known about it yet, and the line dissolves into fog past the last known station."));
            // Two sample dots stand in for the reward marker; LegendRow accepts any element as its
            // swatch.
            var dots = UITK.E("rchemin-legdots");
            dots.Add(UITK.E("rchemin-dot"));
            dots.Add(UITK.E("rchemin-dot"));
            LegendRow(dots, T._("Rewards"),
                T._("Dots under a station: one per reward, two meaning two or more."));

            LegendSection(T._("Stages"));
            LegendIcon("fight", T._("Fight"), T._("A standard fight, or one with a rule change."));
            LegendIcon("mirror", T._("Mirror"), T._("Your own deck faces you."));
            LegendIcon("bivouac", T._("Rest stop"), T._("Camp, leader, shield factory or training: no fight."));
            LegendIcon("unknown", T._("Special"), T._("A stage that does not announce itself."));

            LegendSection(T._("Weather"));
            // Names and descriptions come from RiftConfig with a bonus argument of 0, so each row
            // shows the base text for that weather; the description still passes through T._ like
            // the fixed strings.
            LegendIcon("wind", WeatherName(RiftConfig.WEATHER.WINDY_SKIES),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.WINDY_SKIES, 0)));
            LegendIcon("foggy", WeatherName(RiftConfig.WEATHER.FOGGY),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.FOGGY, 0)));
            LegendIcon("blizzard", WeatherName(RiftConfig.WEATHER.BLIZZARD),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.BLIZZARD, 0)));
            LegendIcon("rainy", WeatherName(RiftConfig.WEATHER.RAINY_WEATHER),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.RAINY_WEATHER, 0)));
            LegendIcon("storm", WeatherName(RiftConfig.WEATHER.STORM),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.STORM, 0)));
            LegendIcon("sandstorm", WeatherName(RiftConfig.WEATHER.SANDSTORM),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.SANDSTORM, 0)));
            LegendIcon("magnetic-storm", WeatherName(RiftConfig.WEATHER.MAGNETIC_STORM),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.MAGNETIC_STORM, 0)));
            LegendIcon("ashesClouds", WeatherName(RiftConfig.WEATHER.ASHES),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.ASHES, 0)));
            LegendIcon("aurora", WeatherName(RiftConfig.WEATHER.GAIA),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.GAIA, 0)));
            LegendIcon("radioactive", WeatherName(RiftConfig.WEATHER.RADIOACTIVE),
                T._(RiftConfig.GetWeatherBonusDescription(RiftConfig.WEATHER.RADIOACTIVE, 0)));
            // Clear and hidden weather take no RiftConfig lookup here, so they use fixed localised
            // text.
            LegendIcon("sunny", T._("Clear"), T._("No weather on this station."));
            LegendIcon("unknown", T._("Hidden weather"), T._("Revealed only once you are there."));

            LegendSection(T._("Threat"));
            // Only the first pips row carries a description. The 3-bar and 5-bar rows pass null
            // and rely on it, and the count argument sets how many bars are drawn.
            LegendPips(UITK.Hex("#34C4D4"), 1, T._("Low"),
                T._("One to five bars: the more bars, the harder the station."));
            LegendPips(UITK.Hex("#FFCC33"), 3, T._("Medium"), null);
            LegendPips(UITK.Hex("#E8483C"), 5, T._("High"), null);
            // An empty pips container illustrates the no-bars case.
            LegendRow(UITK.E("rchemin-legpips"), T._("No bars"),
                T._("Nothing is known about the threat, or the station carries none."));

            LegendSection(T._("Lines"));
            // Passing the same rarity twice to GetPathColor gives each rarity's own line colour.
            // GetPathRarityName with false returns the plain name, while the prismatic section
            // below passes true.
            LegendRail(RiftConfig.GetPathColor(RiftConfig.PATH_RARITIES.COMMON, RiftConfig.PATH_RARITIES.COMMON),
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.COMMON, false), null);
            LegendRail(RiftConfig.GetPathColor(RiftConfig.PATH_RARITIES.RARE, RiftConfig.PATH_RARITIES.RARE),
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.RARE, false), null);
            LegendRail(RiftConfig.GetPathColor(RiftConfig.PATH_RARITIES.EPIC, RiftConfig.PATH_RARITIES.EPIC),
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.EPIC, false), null);
            LegendRail(RiftConfig.GetPathColor(RiftConfig.PATH_RARITIES.LEGENDARY, RiftConfig.PATH_RARITIES.LEGENDARY),
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.LEGENDARY, false), null);
            LegendRail(RiftConfig.GetPathColor(RiftConfig.PATH_RARITIES.WONDER, RiftConfig.PATH_RARITIES.WONDER),
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.WONDER, false), null);
            // Lines of unknown rarity are shown in plain white with a fixed label.
            LegendRail(Color.white, T._("Undiscovered"),
                T._("A line whose rarity is not known yet."));

            LegendSection(T._("Prismatic lines"));
            // A description label placed in the swatch slot, with an empty title, introduces the
            // prismatic section.
            LegendRow(UITK.L("rchemin-legdesc",
                T._("These scroll, and their station dot turns white.")), "", null);
            // The first argument is the resource name handed to LegendPattern, paired with the
            // prismatic name of the matching rarity.
            LegendPattern("RiftPathPrismatic",
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.COMMON, true), null);
            LegendPattern("RiftPathGolden",
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.RARE, true), null);
            LegendPattern("RiftPathSapphire",
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.EPIC, true), null);
            LegendPattern("RiftPathFrost",
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.LEGENDARY, true), null);
            LegendPattern("RiftPathWonder",
                RiftConfig.GetPathRarityName(RiftConfig.PATH_RARITIES.WONDER, true), null);
        }

        #endregion

        #region Safe area

        /// <summary>
        /// Pulls the HUD's chrome off a blocked edge, or puts it back on a clear
        /// one.
        /// </summary>
        void ApplyRiftSafeArea()
        {
            // Nothing can be measured or inset until the root is attached to a panel.
            if (root?.panel == null) return;
            // safeEls and safeEdges are parallel arrays: element i is pulled off edge i, so
            // cheminTop, listed three times, is inset on its left, right and top. Keep both arrays
            // the same length and order when editing.
            if (safeEls == null)
            {
                // The player and opponent panels belong to the list, so the arrays are not built
                // until both sides are on a panel; the method returns and tries again on its next
                // call.
                if (player?.panel == null || opponent?.panel == null) return;
                safeEls = new[]
                {
                    cheminTop, cheminTop, cheminTop,
                    bottomBar, bottomBar, stagePanel, stagePanel,
                    runButtons, runButtons, stageWeather, stageWeather,
                    player.panel, opponent.panel, opponent.panel,
                    cheminDetail, mapCenterBtn
                };
                safeEdges = new[]
                {
                    UITK.SafeEdge.Left, UITK.SafeEdge.Right, UITK.SafeEdge.Top,
                    UITK.SafeEdge.Left, UITK.SafeEdge.Right, UITK.SafeEdge.Left, UITK.SafeEdge.Top,
                    UITK.SafeEdge.Right, UITK.SafeEdge.Top, UITK.SafeEdge.Right, UITK.SafeEdge.Top,
                    UITK.SafeEdge.Left, UITK.SafeEdge.Left, UITK.SafeEdge.Top,
                    UITK.SafeEdge.Right, UITK.SafeEdge.Left
                };
            }
            // Base margins are captured once and then passed to ApplyEdgeInsets as the starting
            // margins; if the capture returns null, the method gives up and retries on the next
            // call.
            if (safeBases == null) safeBases = UITK.CaptureEdgeMargins(safeEls, safeEdges);
            if (safeBases == null) return;
            // Only left, right and top are read. The bottom value from GetSafeArea is discarded,
            // and 0 is passed as the bottom inset.
            UITK.GetSafeAreaSides(root, out var left, out var right);
            UITK.GetSafeArea(root, out var top, out _);
            // When all three insets match the last applied values the restyle is skipped, so
            // repeated calls only cost the reads.
            if (Mathf.Approximately(left, lastSafeLeft) &&
                Mathf.Approximately(right, lastSafeRight) &&
                Mathf.Approximately(top, lastSafeTop)) return;
            lastSafeLeft = left;
            lastSafeRight = right;
            lastSafeTop = top;
            UITK.ApplyEdgeInsets(safeEls, safeEdges, safeBases, left, right, top, 0f);
        }

        #endregion

        #region Road map

        /// <summary>
        /// Does nothing while the map is hidden. It closes the map once the battle is no longer
        /// live, or once the bound map is missing or inactive in the hierarchy; otherwise it
        /// refreshes the overlay's text, bar and badges.
        /// </summary>
        void TickMap(bool battleLive)
        {
            if (!mapShown) return;
            if (!battleLive || boundMap == null || !boundMap.gameObject.activeInHierarchy)
            {
                HideRiftMap();
                return;
            }
            // Weather and station text update only when there is a current rift with a stage;
            // otherwise the labels keep their previous text.
            var rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
            if (rift != null && rift.Stage != null)
            {
                var stage = rift.Stage;
                string wname = "", desc = "";
                // A stage without weather, a missing weather manager or a null weather leaves
                // wname empty, which falls through to "The Void" with an empty description.
                if (StageHasWeather(stage) && RiftWeathersMng.Instance != null)
                {
                    var w = RiftWeathersMng.Instance.GetWeather(stage);
                    if (w != null)
                    {
                        wname = WeatherName(w.WeatherType);
                        // The visibility text is localised with colour tags as its format
                        // arguments. Everything up to and including the first "<br>" (4
                        // characters) is cut and the rest trimmed, so "Fog<br> Less is seen"
                        // becomes "Less is seen".
                        desc = T._(w.WeatherVisibilityDescription, "<color=#FFCC33>", "</color>");
                        var brk = desc.IndexOf("<br>", StringComparison.Ordinal);
                        if (brk >= 0) desc = desc.Substring(brk + 4).Trim();
                    }
                }
                if (string.IsNullOrEmpty(wname)) wname = T._("The Void");
                // Labels are written only when their text differs, so an unchanged state causes no
                // text updates.
                if (weatherName.text != wname) weatherName.text = wname;
                if (weatherDesc.text != desc) weatherDesc.text = desc;
                // The stage number is zero-padded to two digits: stage 7 reads "STATION 07", while
                // 123 stays "123".
                var count = T._("STATION") + " " + stage.StageNumber.ToString("00");
                if (progCount.text != count) progCount.text = count;
            }
            var fill = boundMap.UITKXpBarFill;
            // The bar width is restyled only when the map's fill value changes. The value is
            // clamped to 0..1 before scaling, so 0.45 gives 45% and 1.3 gives 100%.
            if (!Mathf.Approximately(fill, lastMapXp))
            {
                lastMapXp = fill;
                progFill.style.width = Length.Percent(Mathf.Clamp01(fill) * 100f);
            }
            mapLevelUp.style.display = boundMap.UITKLevelUpShown
                ? DisplayStyle.Flex : DisplayStyle.None;
            // A non-empty gain text spawns one floating label on the map overlay.
            var gain = boundMap.ConsumeXpGainText();
            if (!string.IsNullOrEmpty(gain))
            {
                var pop = UITK.L("rmap-xpgain", gain);
                pop.pickingMode = PickingMode.Ignore;
                // The label is placed 4 px under the progress track, using the world bounds of
                // progFill's parent. While the track has no width (missing or not laid out yet),
                // the stylesheet position is kept.
                var barTrack = progFill != null && progFill.parent != null
                    ? progFill.parent.worldBound : new Rect();
                if (barTrack.width > 0f)
                {
                    pop.style.left = barTrack.xMin;
                    pop.style.top = barTrack.yMax + 4f;
                    pop.style.right = StyleKeyword.Auto;
                }
                mapOverlay.Add(pop);
                var popRef = pop;
                // Over 1.5 s the label fades from opacity 1 to 0 and rises 30 px (at v = 0.5:
                // opacity 0.5, 15 px up), then it is removed. The panel check skips updates for a
                // label that has already left the panel.
                LeanTween.value(gameObject, v =>
                {
                    if (popRef.panel == null) return;
                    popRef.style.opacity = 1f - v;
                    popRef.style.translate = new StyleTranslate(
                        new Translate(0f, -30f * v));
                }, 0f, 1f, 1.5f).setOnComplete(() => popRef.RemoveFromHierarchy());
            }
            // A missing manager or player counts as 0 skill points. Each badge shows only for a
            // positive count, and its label is written only then.
            var skillPts = RiftMng.Instance != null && RiftMng.Instance.RiftPlayer != null
                ? RiftMng.Instance.RiftPlayer.AvailableSkillPoints : 0;
            navSkillBadge.style.display = skillPts > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (skillPts > 0) navSkillBadgeLbl.text = skillPts.ToString();
            var objCount = RiftDialogsUITKView.Instance != null
                ? RiftDialogsUITKView.Instance.NotificationObjectivesIDs.Count : 0;
            navObjBadge.style.display = objCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (objCount > 0) navObjBadgeLbl.text = objCount.ToString();
            // Truncating Time.time × 2 flips parity every half second: 0 to 0.49 s is on and 0.5
            // to 0.99 s is off. The pulse class therefore blinks with a one-second period however
            // often this runs.
            var pulseOn = ((int)(Time.time * 2f)) % 2 == 0;
            foreach (var n in mapPulseNodes) n.EnableInClassList("pulse", pulseOn);
        }

        // The map is showing, its overlay is up, the veil is fading, or the
        // dimensional transition is still running.
        bool MapCovering
        {
            get
            {
                // Any one condition is enough to keep held actions waiting. The transition manager
                // counts only while an instance exists and reports that it is running.
                return mapShown
                    || (mapOverlay != null && mapOverlay.style.display.value != DisplayStyle.None)
                    || veilBusy
                    || (DimensionalTransitionManager.Existing != null
                        && DimensionalTransitionManager.Existing.IsRunning);
            }
        }

        /// <summary>
        /// Runs <paramref name="show"/> once the map no longer covers the screen.
        /// Returns false, holding nothing, when it does not cover it now.
        /// </summary>
        bool HoldUntilMapGone(Action show)
        {
            // Actions queue in call order. The first held call creates the 100 ms poll on the
            // root's scheduler and later calls resume it, so only one poll exists; root must
            // already be built.
            if (!MapCovering) return false;
            afterMap.Add(show);
            if (afterMapPoll == null) afterMapPoll = root.schedule.Execute(FlushAfterMap).Every(100);
            else afterMapPoll.Resume();
            return true;
        }

        void FlushAfterMap()
        {
            // Polling continues while the map still covers the screen. Once it is clear, the poll
            // pauses, and a copy of the queue is run after the queue is cleared. An action that
            // holds itself again is then queued for the next round instead of changing the list
            // being iterated.
            if (MapCovering) return;
            afterMapPoll?.Pause();
            var run = new List<Action>(afterMap);
            afterMap.Clear();
            foreach (var call in run) call();
        }

        /// <summary>
        /// Runs <paramref name="onMid"/> under the veil, or straight away while
        /// the HUD is not built yet.
        /// </summary>
        public void PlayRiftTransition(Action onMid, bool toFight)
        {
            // Before Build has finished there is no root to host the veil, so the action runs at
            // once without a fade.
            if (!built || root == null)
            {
                onMid?.Invoke();
                return;
            }
            Veil(onMid);
        }

        /// <summary>
        /// Fades the veil in over <see cref="VeilInMs"/>, runs <paramref name="onMid"/>
        /// under it, then fades it back out over <see cref="VeilOutMs"/>.
        /// </summary>
        void Veil(Action onMid)
        {
            // The veil is created once and reused; picking is off, so it never catches input.
            if (veil == null)
            {
                veil = UITK.E("rhud-veil");
                veil.pickingMode = PickingMode.Ignore;
            }
            // veilBusy is set before the fade-in and cleared only after the fade-out. MapCovering
            // therefore stays true for the whole transition, and held actions wait for it.
            veilBusy = true;
            // The veil is re-added and raised each time so it sits above elements added since the
            // last veil.
            root.Add(veil);
            veil.BringToFront();
            veil.style.opacity = 0f;
            veil.experimental.animation
                .Start(0f, 1f, VeilInMs, (e, v) => e.style.opacity = v)
                .OnCompleted(() =>
                {
                    // An exception thrown by onMid is logged rather than propagated, so the
                    // fade-out still runs and veilBusy is reset; otherwise the veil would stay
                    // opaque and held actions would never run.
                    try { onMid?.Invoke(); }
                    catch (Exception ex) { Debug.LogException(ex); }
                    // onMid may add elements to the root, so the veil is raised again before it
                    // fades out.
                    veil.BringToFront();
                    veil.experimental.animation
                        .Start(1f, 0f, VeilOutMs, (e, v) => e.style.opacity = v)
                        .Ease(Experimental.Easing.OutQuad)
                        .OnCompleted(() =>
                        {
                            veil.RemoveFromHierarchy();
                            veilBusy = false;
                        });
                });
        }

        #endregion

        #region Entry

        void DropFightBubbles()
        {
            // Queued after-map actions are dropped and the poll paused first, so nothing held
            // before this call runs afterwards; the fighter and dialog bubbles are then hidden.
            afterMap.Clear();
            afterMapPoll?.Pause();
            HideFighterBubble();
            dialogHide?.Pause();
            if (dialogBubble != null) dialogBubble.style.display = DisplayStyle.None;
            if (dialogTail != null) dialogTail.style.display = DisplayStyle.None;
        }

        #endregion

        #region Public surface

        public static bool Enabled
        {
            get { return RiftHud.Enabled; }
            set { RiftHud.Enabled = value; }
        }

        /// <summary>
        /// Returns whatever RiftHud.Current holds, which need not be this instance.
        /// </summary>
        public static IRiftHud Hud { get { return RiftHud.Current; } }

        void Awake()
        {
            // Registration happens in Awake, so other code can reach the view before the deferred
            // build. The presenter is wired and the platform composition chosen here, because
            // Build calls composition.Mount and Start calls AfterBuild.
            Instance = this;
            RiftHud.Register(this);
            presenter = new RiftHudPresenter(new HudRewards(), new HudRun());
            presenter.Changed += OnPresenterChanged;
            composition = CompositionFor(UiPlatforms.Current());
        }

        // Defer the build until the document and its root exist.
        System.Collections.IEnumerator Start()
        {
            // Wait on the component's own UIDocument.
            while (document == null || document.rootVisualElement == null)
                yield return null;
            // AfterBuild runs only after Build has created the whole tree.
            Build();
            composition.AfterBuild();
        }

        void Build()
        {
            // Use the project's shared PanelSettings asset when it loads.
            var ps = Resources.Load<PanelSettings>("UITK/RiftPanelSettings");
            // Without the resource, the document keeps whatever panel settings it already has.
            if (ps != null) document.panelSettings = ps;
            UITK.ApplyAppPanelContract(document);
            root = document.rootVisualElement;
            // Clearing the root drops any tree already on it, so Build starts from empty; the
            // theme sheet is added only if it is absent, so it is never listed twice.
            root.Clear();
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
                root.styleSheets.Add(themeStyleSheet);
            PlatformStyles.Add(root);
            EnsureRiftTheme();
            root.AddToClassList("wa-overlay");
            root.AddToClassList("rhud");
            // Picking is left to the named elements, so the 3-D spell cards and
            // buttons underneath still get input.
            root.pickingMode = PickingMode.Ignore;

            // The composition mounts before the sides and chrome are built. The player wrapper is
            // added before the opponent's, and the chrome added afterwards draws above both.
            composition.Mount();
            player = BuildSide(true);
            opponent = BuildSide(false);
            root.Add(player.wrapper);
            root.Add(opponent.wrapper);
            BuildRunChrome();
            BuildBanner();
            BuildGameOver();

            // Start hidden; the tick decides its visibility from then on.
            root.style.display = DisplayStyle.None;
            // rootShown matches the hidden root. built is set only after the tree and the 66 ms
            // Tick schedule exist, and the public methods check it before touching elements.
            rootShown = false;
            root.schedule.Execute(Tick).Every(66);
            built = true;

            RenderSideInfos();

            // Side infos and the scene's other infos are refreshed once the tree exists, so data
            // that arrived before the build appears.
            var scene = RiftScene.Instance;
            if (scene != null && scene.OtherInfosInRiftUI != null)
                scene.OtherInfosInRiftUI.Refresh(false);
            // Pick up a game over screen that was already shown before this build.
            var uiGo = FindAnyObjectByType<ResultInRiftUI>();
            // goShown stops ShowGameOver from running again when the game-over screen is already
            // on this HUD.
            if (uiGo != null && uiGo.IsGameOverShown && !goShown)
            {
                ShowGameOver(uiGo);
                RefreshGameOver();
            }
        }

        void EnsureAnchors()
        {
            // The one-time block stretches both wrappers over the root with picking off, pins the
            // opponent panel 12 px from the top and the player panel 6 px from the bottom, and
            // sets the player's left to StageRailClearance once.
            if (!anchorsBound)
            {
                player.wrapper.style.left = 0f;
                player.wrapper.style.top = 0f;
                player.wrapper.style.right = 0f;
                player.wrapper.style.bottom = 0f;
                player.wrapper.pickingMode = PickingMode.Ignore;
                opponent.wrapper.style.left = 0f;
                opponent.wrapper.style.top = 0f;
                opponent.wrapper.style.right = 0f;
                opponent.wrapper.style.bottom = 0f;
                opponent.wrapper.pickingMode = PickingMode.Ignore;
                opponent.panel.style.top = 12f;
                opponent.panel.style.bottom = StyleKeyword.Auto;
                player.panel.style.bottom = 6f;
                player.panel.style.top = StyleKeyword.Auto;
                player.panel.style.left = StageRailClearance;
                anchorsBound = true;
            }
            // From then on, only the opponent panel's left follows StageRailClearance, restyled
            // only when it changes, as tracked by lastHudBarX.
            if (!Mathf.Approximately(StageRailClearance, lastHudBarX))
            {
                lastHudBarX = StageRailClearance;
                opponent.panel.style.left = StageRailClearance;
            }
        }

        /// <summary>World position of this HUD's own life bar (the bar
        /// the fight's 3-D reward coins converge on), or a safe placeholder
        /// if the rows don't exist yet.</summary>
        public Vector3 BarWorld3D(bool isPlayer)
        {
            // A side that has not been built passes null, which ElWorld3D turns into its fallback
            // point.
            return ElWorld3D(isPlayer ? player?.lifebar : opponent?.lifebar);
        }

        /// <summary>World position of the opponent's shield badge.</summary>
        public Vector3 OpponentShieldWorld3D()
        {
            return ElWorld3D(opponent?.shield);
        }

        Vector3 ElWorld3D(VisualElement el)
        {
            // The fallback point (0, 0, 20) is returned when there is no main camera, the element
            // is not on a panel, or the panel tree has no size.
            var cam = Camera.main;
            if (cam == null || el == null || el.panel == null)
                return new Vector3(0f, 0f, 20f);
            var tree = el.panel.visualTree;
            if (tree.layout.width <= 0 || tree.layout.height <= 0)
                return new Vector3(0f, 0f, 20f);
            // The element's centre is divided by the tree size and y is flipped, because panel y
            // grows downward and viewport y upward. A centre of (480, 135) in a 960×540 tree gives
            // viewport (0.5, 0.75), projected 8 units in front of the camera.
            var c = el.worldBound.center;
            return cam.ViewportToWorldPoint(new Vector3(
                c.x / tree.layout.width, 1f - c.y / tree.layout.height, 8f));
        }

        public void ShowTicker(string msg)
        {
            if (!built || root == null) return;
            // The band and its label are built once, hidden, and added to the root; later calls
            // only change the text.
            if (tickerBand == null)
            {
                tickerBand = UITK.E("rhud-ticker");
                tickerBand.pickingMode = PickingMode.Ignore;
                tickerLbl = UITK.L("rhud-ticker-lbl", "");
                tickerBand.Add(tickerLbl);
                tickerBand.style.display = DisplayStyle.None;
                root.Add(tickerBand);
            }
            tickerLbl.text = msg;
            tickerBand.style.display = DisplayStyle.Flex;
            // Sweeps the label from the band's right edge to just past its left
            // over 15 s, then hides the band.
            tickerLbl.experimental.animation.Start(0f, 1f, 15000, (e, t) => {
                var w = tickerBand.layout.width;
                var tw = e.layout.width;
                // Before the first layout pass the widths are NaN, so those frames are skipped.
                // Example: a band 800 wide and a label 200 wide give left 800 at t = 0, 300 at t =
                // 0.5 and −200 at t = 1.
                if (float.IsNaN(w) || float.IsNaN(tw)) return;
                e.style.left = Mathf.Lerp(w, -tw, t);
            }).OnCompleted(() => tickerBand.style.display = DisplayStyle.None);
        }

        public void BumpLife(bool isPlayer)
        {
            if (!built) return;
            // Nothing bumps before the build or when that side has no label yet.
            var lbl = isPlayer ? player?.lifeLbl : opponent?.lifeLbl;
            if (lbl != null) Bump(lbl);
        }

        public void ShowBarText(string text, bool isPlayer, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale)
        {
            if (!built || root == null) return;
            var el = isPlayer ? player?.lifebar : opponent?.lifebar;
            if (el == null) return;
            // The floating text spawns at the centre of the life bar's world bounds.
            SpawnFloatText(el.worldBound.center, text, color, goUp, scale);
        }

        public void ShowShieldText(string text, bool isPlayer, RiftFXsUI.TEXT_COLOR color, bool goUp, float scale)
        {
            if (!built || root == null) return;
            var el = isPlayer ? player?.shield : opponent?.shield;
            if (el == null) return;
            // Same as ShowBarText, but anchored on the shield badge.
            SpawnFloatText(el.worldBound.center, text, color, goUp, scale);
        }

        // Each side: a top row, then one row holding the life bar and the shield
        // badge — the shield after the bar on the player's side, before it on
        // the opponent's.
        RiftSide BuildSide(bool isPlayer)
        {
            var s = new RiftSide();
            s.wrapper = UITK.E("rhud-wrap");
            // The panel carries "rhud-side" plus "left" for the player or "right" for the
            // opponent.
            s.panel = UITK.E("rhud-side " + (isPlayer ? "left" : "right"));
            var topRow = UITK.E("rhud-toprow");

            // The shield badge, hidden until there is a shield to show.
            s.shield = UITK.E("rhud-shield");
            var shieldIcon = UITK.E("rhud-shield-ic");
            // If the sprite does not load, the icon keeps no background image.
            var shieldSprite = Resources.Load<Sprite>("UITK/ShieldIT");
            if (shieldSprite != null) shieldIcon.style.backgroundImage = new StyleBackground(shieldSprite);
            s.shield.Add(shieldIcon);
            s.shieldLbl = UITK.L("rhud-shield-lbl", "");
            s.shield.Add(s.shieldLbl);
            s.shield.style.display = DisplayStyle.None;
            // The click handler captures this side's record, so each badge opens the tooltip for
            // its own side.
            UITK.OnClick(s.shield, () => ShowShieldTooltip(s));

            s.panel.Add(topRow);
            var barRow = UITK.E("rhud-barrow");
            s.panel.Add(barRow);

            s.lifebar = UITK.E("rhud-lifebar");
            // Children draw in the order they are added: trail, fill, wave, sheen, hit flash, then
            // the number on top. The overlays have picking off, so clicks reach the bar's own
            // handler.
            s.lifeTrail = UITK.E("rhud-life-trail");
            s.lifeFill = UITK.E("rhud-life-fill");
            s.lifebar.Add(s.lifeTrail);
            s.lifebar.Add(s.lifeFill);
            // isLeft is true exactly for the player side.
            s.isLeft = isPlayer;
            s.lifeWave = UITK.E("rhud-life-wave");
            s.lifeWave.pickingMode = PickingMode.Ignore;
            s.lifebar.Add(s.lifeWave);
            var sheen = UITK.E("rhud-life-sheen");
            sheen.pickingMode = PickingMode.Ignore;
            s.lifebar.Add(sheen);
            s.lifeHit = UITK.E("rhud-life-hit");
            s.lifeHit.pickingMode = PickingMode.Ignore;
            s.lifebar.Add(s.lifeHit);
            // Over everything: the number sits centred on the bar.
            var numWrap = UITK.E("rhud-life-numwrap");
            s.lifeLbl = UITK.L("rhud-life-num", "");
            numWrap.Add(s.lifeLbl);
            s.lifebar.Add(numWrap);
            // Tapping anywhere on the bar opens that side's life tooltip.
            UITK.OnClick(s.lifebar, () => ShowLifeTooltip(s));

            if (isPlayer)
            {
                // Bar first, then the shield beside it.
                barRow.Add(s.lifebar);
                barRow.Add(s.shield);
            }
            else
            {
                // Shield first, then the life bar.
                barRow.Add(s.shield);
                barRow.Add(s.lifebar);
            }
            // The caller adds the wrapper to the root; the panel is its only child.
            s.wrapper.Add(s.panel);
            return s;
        }

        #endregion
    }
}
