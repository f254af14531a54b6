/*
 * Draws UI Toolkit overlays for the rift battle that follow objects in the 3D scene: card tags
 * with their info labels, floating power-gain text, win/lose clash words and a row of up to seven
 * lane pills. Each anchored element is placed by projecting a world point through
 * WorldAnchor.WorldToPanel into the panel space of root, and is hidden or dropped when that
 * projection fails. A card tag runs a fixed sequence: ArmCardTag shows it, a scheduled fade marks
 * it Gone, and PlaceCardTag then swaps it for the info label. TickLanes sets bottom-bar and lane
 * visibility and animates each pill, then SyncLaneWorld moves the lane host into a second
 * UIDocument that renders into a RenderTexture on a camera-facing quad, and keeps the overlay
 * positions when that document cannot be built.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UR.Game.Screens.RiftHud;

namespace NewUI
{
    /// <summary>
    /// 围中场 UI 的 UITK 版：锚点在场上卡片旁的数值标签、飘字、胜负闪字与分路胜率条。
    /// 锚定走 WorldAnchor.WorldToPanel。
    /// </summary>
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {
        /// <summary>
        /// themeStyleSheet is also attached to the world-space lane document, so the pills keep
        /// their look after they are moved out of root.
        /// </summary>
        [HeaderAttribute("UI Toolkit")][SerializeField] UIDocument document;[SerializeField] StyleSheet themeStyleSheet;
        public static RiftHUDUITKView Instance;
        RiftHudPresenter presenter;IRiftHUDUITKViewComposition composition;
        /// <summary>
        /// built and root gate the public Show methods, riftThemeAdded limits EnsureRiftTheme to
        /// one attempt, and rootShown decides in FitLaneBand whether the lane quad is enabled.
        /// </summary>
        VisualElement root;RiftSide player;RiftSide opponent;bool built;bool rootShown;bool riftThemeAdded;bool anchorsBound;
        CanvasGroup settingsBtnsMask;
        /// <summary>
        /// Timings in milliseconds, shared with the combat HUD: the KO call settles, holds and goes
        /// out, the veil fades in and out around a screen switch.
        /// </summary>
        const int KO_SETTLE_MS=90;const int KO_HOLD_MS=1100;const int KO_OUT_MS=200;const int VeilInMs=180;const int VeilOutMs=220;
        const float DIALOG_CARD_GAP=55f;
        /// <summary>
        /// Upper bound of the board zoom on desktop; also the start scale of a banner figure.
        /// </summary>
        const float DesktopBoardZoomMax=1.6f;
        const float GoGuyRatio=0.6f;const float GoNarrowAspect=1.45f;
        /// <summary>
        /// Height in panel units of the world-space band that carries the lane pills.
        /// </summary>
        const float LaneBandHeight=120f;
        /// <summary>
        /// Map: node margin in panel px, seconds between two glitches, web texture side in px and the
        /// far web layer's parallax against the near one (0.35).
        /// </summary>
        const float MapPadding=60f;const float MAP_GLITCH_REST_MIN=2.4f;const float MAP_GLITCH_REST_MAX=5.5f;
        const int MAP_WEB_TILE=256;const float MAP_WEB_FAR_PARALLAX=0.15f;
        /// <summary>
        /// Rails: samples per rail (the s_rail* buffers hold RAIL_STEPS + 1 points) and per neural wire
        /// (s_nPts), pattern length in px, pattern scroll in UV per second.
        /// </summary>
        internal const int RAIL_STEPS=24;internal const int NEURAL_STEPS=40;internal const float RAIL_PATTERN_PX=64f;internal const float RAIL_SCROLL=0.35f;
        const float RailInset=18f;const float RailZoomMaxFactor=1.12f;const float RailOpenWidth=160f;
        /// <summary>
        /// Left edge of the side panels: clear of the stage rail once it is laid out.
        /// </summary>
        float StageRailClearance=>stagePanel!=null&&stagePanel.resolvedStyle.display!=DisplayStyle.None&&stagePanel.layout.width>1f?stagePanel.layout.xMax+6f:6f;
        VisualElement banner;Label bannerLbl;Label bannerFigure;IVisualElementScheduledItem bannerHideItem;int bannerSeq;VisualElement koCall;
        VisualElement bottomBar;VisualElement bottomRightSlot;bool bottomShown;
        VisualElement runButtons;bool runButtonsShown;Label runChatBtn;VisualElement runChatBadge;
        VisualElement fightBtn;VisualElement fightFace;VisualElement fightInner;VisualElement fightGlow;Label fightLbl;
        IVisualElementScheduledItem fightBreath;bool fightBtnShown;bool fightHover;bool fightPress;float fightFlashUntil;
        bool lastFightInteractable;string lastFightBtnTxt;string lastActionTxt;
        Label dialogBubble;VisualElement dialogTail;IVisualElementScheduledItem dialogHide;
        float dialogAnchorX;float dialogAnchorY;bool dialogAnchorIsPlayer;
        VisualElement sideFly;Label sideFlyHead;Label sideFlyBody;VisualElement sideFlySticky;
        VisualElement stagePanel;Label stageHandle;Label stagePrismatic;bool stagePrismaticShown;bool stageShown;bool stageSmallShown;
        VisualElement stageSynHost;VisualElement stageTotemHost;VisualElement stageTotemHostOpp;Label stageTotemPlayerHead;Label stageTotemOppHead;
        VisualElement stageActionWrap;Label stageActionLbl;
        VisualElement stageWeather;VisualElement stageWeatherIc;Label stageWeatherLbl;Label stageWeatherSub;VisualElement stageInstab;Label stageInstabLbl;
        string lastWeatherTxt;string lastInstabTxt;bool lastWeatherBoxShown;
        Label crumbStageVal;Label crumbFightVal;Label statPickVal;Label statShardVal;Label miniProgVal;Label miniPickVal;Label miniShardVal;string lastMiniProgTxt;
        VisualElement tickerBand;Label tickerLbl;
        VisualElement tutWrap;VisualElement tutNpc;Label tutTxt;VisualElement tutMarker;bool tutShown;bool tutMarkerShown;string lastTutTxt;Sprite lastNpcSprite;
        VisualElement veil;bool veilBusy;
        /// <summary>
        /// The thumbnails are static, so every view shares them, and SetLaneThumb loads them
        /// lazily.
        /// </summary>
        VisualElement lanesHost;static Texture2D laneThumbWon;static Texture2D laneThumbLost;
        /// <summary>
        /// laneWorldFailed stays set once the band cannot be built, so SyncLaneWorld stops retrying
        /// and positions pills in overlay coordinates instead.
        /// </summary>
        UIDocument laneWorldDoc;PanelSettings laneWorldPanel;RenderTexture laneWorldTex;MeshRenderer laneWorldQuad;VisualElement laneWorldRoot;bool laneWorldFailed;
        VisualElement[] safeEls;UITK.SafeEdge[] safeEdges;float[] safeBases;
        int lastZoomW;int lastZoomH;bool railZoomPending;float railExtraWorld;
        VisualElement railCanvas;bool railAnimated;float railGlitchUntil;
        global::MetroMapTheme metroTheme;static Sprite cachedLeadersIcon;
        RiftMapUI boundMap;RiftMapUI.MapNode selectedNode;VisualElement selectedNodeEl;
        VisualElement mapOverlay;VisualElement mapViewport;VisualElement mapContent;VisualElement mapNodesLayer;VisualElement mapFogWall;
        VisualElement mapWebFar;VisualElement mapWebNear;static Texture2D mapWebFarTex;static Texture2D mapWebNearTex;
        VisualElement mapGlitchLayer;IVisualElementScheduledItem mapGlitchItem;IVisualElementScheduledItem afterMapPoll;
        Label mapCenterBtn;Label mapUpBtn;Label mapDownBtn;Label mapLevelUp;bool mapShown;bool mapLegendShown;bool mapHasWideFork;
        Vector2 mapContentSize;Vector2 mapTranslate;Vector2 mapHomeTranslate;Vector2 mapPrevTranslate;Vector2 mapTranslateStart;
        bool mapPanning;bool mapPanCandidate;Vector2 mapPanStart;
        int mCount;Vector2 mFling;Vector2 mPanPrev;float mPanPrevTime;float mLastTick;IVisualElementScheduledItem mTick;
        VisualElement cheminTop;VisualElement cheminScrim;VisualElement cheminLegendList;Label cheminHint;Label progCount;VisualElement progFill;Label weatherName;Label weatherDesc;
        VisualElement navObjBadge;Label navObjBadgeLbl;VisualElement navSkillBadge;Label navSkillBadgeLbl;
        VisualElement cheminDetail;VisualElement cheminRiskRow;VisualElement dGlyph;Label dName;Label dBy;VisualElement dKindDot;Label dKind;
        Label dDesc;VisualElement dRewards;VisualElement dRisk;Label dGo;
        ResultInRiftUI boundRiftResult;VisualElement goPanel;VisualElement goGuy;VisualElement goLeft;Label goTitle;VisualElement goRankBox;VisualElement goRankList;
        VisualElement goStatsWrap;Label goStageVal;Label goFightsVal;Label goTimeVal;Label goWinsVal;Label goLossVal;Label goPicksVal;Label goLifeVal;
        VisualElement goXpRow;Label goXpVal;VisualElement goRightPanel;Label goRewTitle;ScrollView goRewScroll;VisualElement goRewards;
        Label goClaimBtn;Label goBackBtn;Label goShareBtn;Image goRt;RenderTexture goRT;Camera goCam;bool goCamBound;
        // ───────── ①② 卡片小标签（锚卡牌上沿，翻开后触发 bang 飘字） ─────────

        private void ArmCardTag(CardTag tag)
        {
            // Resetting both flags makes PlaceCardTag show the small tag and hide the info label,
            // which also restarts a tag that ReplayCardTag sends back.
            tag.Armed = true;
            tag.Gone = false;
            // The captured text lets the delayed fade and its completion tell whether the tag was
            // given new text in the meantime. In that case they leave it alone.
            string txt = tag.Text;
            var el = tag.El;
            // An earlier fade leaves opacity at 0, so a replayed tag would stay invisible without
            // this reset.
            el.style.opacity = 1f;
            PlaceCardTag(tag);
            // 一次性入场：从 0 放大弹起再回落到 1
            el.experimental.animation
                .Start(0f, 1f, 260, (e, f) =>
                {
                    // 70% of the 260 ms, about 182 ms, grows the tag from 0 to 1.12 and the last
                    // 78 ms settles it to 1. For example, f = 0.35 gives a scale of 0.56.
                    float s = f < 0.7f ? Mathf.Lerp(0f, 1.12f, f / 0.7f) : Mathf.Lerp(1.12f, 1f, (f - 0.7f) / 0.3f);
                    e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                });
            // 显示满 3s 后淡出 + 缩小（VeilOut 220ms）
            el.schedule.Execute(() =>
            {
                if (tag.Text != txt || tag.Gone) return; // 翻面了
                el.experimental.animation
                    .Start(1f, 0f, VeilOutMs, (e, f) =>
                    {
                        e.style.scale = new StyleScale(new Scale(new Vector2(f, f)));
                        e.style.opacity = f;
                    })
                    .OnCompleted(() =>
                    {
                        // The text can also change during the 220 ms fade itself, so the check
                        // repeats before the tag is retired.
                        if (tag.Text != txt) return;
                        // Marking Gone before placing swaps the roles: the small tag hides and the
                        // info label appears, if CardTagInfoSpot finds a spot.
                        tag.Gone = true;
                        PlaceCardTag(tag);
                        // 小标签走完淡出后，牌面信息若已显示则弹一下
                        if (tag.Info.style.display == DisplayStyle.Flex)
                            RiftNumberMotion.Pop(tag.Info, 1.3f);
                    });
            }).StartingIn(CARD_TAG_SHOW_MS);
        }
        // 翻面后牌再遮罩（占卜窗、入魔牌墙）又露出来：把已退场的小标签回滚显示
        private void ReplayCardTag(CardTag tag)
        {
            // Only a tag that has finished its fade is replayed, and not while the stage is
            // covered, because PlaceCardTag would hide it at once.
            if (tag == null || !tag.Gone || StageCovered) return;
            ArmCardTag(tag);
        }
        private void PlaceCardTag(CardTag tag)
        {
            // The tag and the info label share this visibility test, so hiding the card or
            // covering the stage hides both.
            bool visible = tag.Card.gameObject.activeInHierarchy && !StageCovered;
            Vector2 spot = default, spot2 = default;

            // 小标签：已出场且未退场才显示
            bool ok = visible && tag.Armed && !tag.Gone
                      && WorldAnchor.WorldToPanel(WorldCam, tag.Anchor.position, root, out spot);
            tag.El.style.display = ok ? DisplayStyle.Flex : DisplayStyle.None;
            if (ok) { tag.El.style.left = spot.x; tag.El.style.top = spot.y; }

            // 牌面信息：小标签走完后才出；手牌在牌的上边、场牌在下边
            bool info = visible && tag.Armed && tag.Gone && CardTagInfoSpot(tag, out spot2);
            tag.Info.style.display = info ? DisplayStyle.Flex : DisplayStyle.None;
            if (!info) return;
            tag.Info.style.left = spot2.x;
            tag.Info.style.top = spot2.y;
        }
        // 牌身 bound 的 8 角在画面上的包围盒 → 手牌取上沿上方、场牌取下沿下方的中点
        private bool CardTagInfoSpot(CardTag tag, out Vector2 spot)
        {
            spot = default;
            // Without a RiftCardPrefab or its ShapeRenderer there are no bounds to measure, and
            // the info label stays hidden.
            var cp = tag.Card.GetComponent<RiftCardPrefab>();
            var rnd = cp != null ? cp.ShapeRenderer : null;
            if (rnd == null) return false;
            Bounds b = rnd.bounds;
            float minY = float.MaxValue, maxY = float.MinValue, sumX = 0f;
            int n = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0 is the (-,-,-) corner
                // and i = 7 the (+,+,+) corner. The eight values cover every corner of the box.
                Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Corners that fail to project are skipped, and x is averaged only over the
                // corners counted in n.
                if (!WorldAnchor.WorldToPanel(WorldCam, c, root, out Vector2 s)) continue;
                minY = Mathf.Min(minY, s.y);
                maxY = Mathf.Max(maxY, s.y);
                sumX += s.x;
                n++;
            }
            if (n == 0) return false;
            const float gap = 2f;
            float labelH = 8f;
            // Panel y grows downward. A hand card takes minY minus 10, which is its upper edge on
            // screen. A table card takes maxY plus 10, its lower edge.
            spot = new Vector2(sumX / n, cp.InPlayerHand ? minY - gap - labelH : maxY + gap + labelH);
            return true;
        }

        // ───────── 飘字（卡片坐标反解） ─────────

        public void ShowPowerGain(Vector3 worldPos, string text, string glyph = null)
        {
            if (!built || root == null) return;
            // A point that cannot be projected drops the text without creating an element.
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out Vector2 spot)) return;

            var ghost = UITK.E("rhud-pgain");
            // The ghost ignores picking so it does not block pointer input on whatever lies
            // beneath it.
            ghost.pickingMode = PickingMode.Ignore;
            if (!string.IsNullOrEmpty(glyph)) ghost.Add(UITK.L("fas rhud-pgain-ic", glyph));
            ghost.Add(UITK.RichText("rhud-pgain-t komik", text, 28));
            ghost.style.left = spot.x;
            ghost.style.top = spot.y;
            root.Add(ghost);
            ghost.experimental.animation
                .Start(0f, 1f, 1150, (e, f) =>
                {
                    float ms = f * 1150f;
                    float s = 1f, rise = 0f, a = 1f, rot = -6f;
                    // The first 170 ms pop the scale from 0.2 to 1.3 while rotating from -20 to -6
                    // degrees. By 320 ms the scale settles back to 1.
                    if (ms < 170f) { float k = ms / 170f; s = Mathf.Lerp(0.2f, 1.3f, k); rot = Mathf.Lerp(-20f, -6f, k); }
                    else if (ms < 320f) s = Mathf.Lerp(1.3f, 1f, (ms - 170f) / 150f);
                    else { float k = (ms - 320f) / 830f; rise = -80f * (1f - (1f - k) * (1f - k)); a = k < 0.55f ? 1f : 1f - (k - 0.55f) / 0.45f; }
                    e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                    e.style.rotate = new StyleRotate(new Rotate(new Angle(rot)));
                    // Each frame offsets from the spot captured at creation, so the text does not
                    // follow the card if it moves.
                    e.style.top = spot.y + rise;
                    e.style.opacity = a;
                })
                .OnCompleted(() => ghost.RemoveFromHierarchy());
        }

        // ───────── 主题样式（只挂一次） ─────────

        private void EnsureRiftTheme()
        {
            if (riftThemeAdded) return;
            var sheet = Resources.Load<StyleSheet>("UITK/RiftTheme");
            if (sheet != null && root != null)
            {
                // The Contains check keeps the sheet from being added twice when root already
                // carries it.
                if (!root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
            }
            riftThemeAdded = true;
        }

        // ───────── 底栏 ─────────

        private void BuildBottomBar()
        {
            bottomBar = UITK.E("rbottom");
            // Ignore applies to the bar element only. Children added to it keep their own picking
            // mode.
            bottomBar.pickingMode = PickingMode.Ignore;
            bottomRightSlot = UITK.E("rbottom-right");
            bottomBar.Add(bottomRightSlot);
            // The bar starts hidden. TickLanes shows it and tracks the displayed state in
            // bottomShown.
            bottomBar.style.display = DisplayStyle.None;
            root.Add(bottomBar);
        }

        // ───────── 分路胜率条 ─────────

        private void BuildLanes()
        {
            lanesHost = UITK.E("rlanes");
            lanesHost.pickingMode = PickingMode.Ignore;
            // Seven pills are built once, matching the cap in TickLanes, so lanePills must hold at
            // least seven slots.
            for (int i = 0; i < 7; i++)
            {
                var pill = new LanePill();
                pill.root = UITK.E("rlane-pill");
                pill.root.pickingMode = PickingMode.Ignore;
                pill.root.style.position = Position.Absolute;
                // Translating by -50% on both axes centers each pill on the projected lane point
                // written to left and top.
                pill.root.style.translate = new StyleTranslate(new Translate(Length.Percent(-50f), Length.Percent(-50f)));
                pill.pct = UITK.L("rlane-pct komik", "");
                pill.cap = UITK.L("rlane-cap", "");
                pill.ur = UITK.E("rlane-ur");
                pill.ur.pickingMode = PickingMode.Ignore;
                pill.root.Add(pill.ur);
                pill.root.Add(pill.pct);
                pill.root.Add(pill.cap);
                pill.root.style.display = DisplayStyle.None;
                lanesHost.Add(pill.root);
                lanePills[i] = pill;
            }
            lanesHost.style.display = DisplayStyle.None;
            root.Add(lanesHost);
        }

        private void TickLanes(bool battleLive)
        {
            var scene = RiftScene.Instance;
            var mid = scene != null ? scene.MiddleInfosInRiftUI : null;
            bool fightText = scene != null && !string.IsNullOrEmpty(scene.UITKFightText);
            // && binds tighter than ||, so lane fight text alone is enough, and otherwise visible
            // lanes with a camera are required.
            bool showBottom = battleLive && !mapShown && (fightText || mid != null && mid.LanesVisible && WorldCam != null);
            bool settling = RiftMng.Instance != null && RiftMng.Instance.CurrentRift != null
                            && RiftMng.Instance.CurrentRift.Step == RiftConfig.STEP.Settle;
            // The lane pills also need the rift to be outside the Settle step and the opponent UI
            // to be active, so the bottom bar can show without them.
            bool showLanes = showBottom && !settling && mid != null && mid.LanesVisible && WorldCam != null
                             && scene.OpponentInRiftUI != null && scene.OpponentInRiftUI.gameObject.activeInHierarchy;
            // Styles are written only on change, so the tick does not dirty the style every frame.
            if (showBottom != bottomShown)
            {
                bottomShown = showBottom;
                bottomBar.style.display = showBottom ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (lanesHost != null && (lanesHost.style.display == DisplayStyle.Flex) != showLanes)
                lanesHost.style.display = showLanes ? DisplayStyle.Flex : DisplayStyle.None;
            if (!showLanes)
            {
                // The quad is hidden too, because lanesHost may already live in the world document
                // rather than in root.
                HideLaneWorld();
                return;
            }

            int count = Mathf.Min(7, mid.LaneCount);
            for (int i = 0; i < 7; i++)
            {
                var pill = lanePills[i];
                if (i >= count)
                {
                    if (pill.root.style.display != DisplayStyle.None) pill.root.style.display = DisplayStyle.None;
                    continue;
                }

                // onScreen and px/py are kept on the pill, because SyncLaneWorld and FitLaneBand
                // only position and average pills that projected.
                pill.onScreen = WorldAnchor.WorldToPanel(WorldCam, mid.LaneWorld(i), root, out Vector2 spot);
                if (pill.onScreen)
                {
                    if (pill.root.style.display != DisplayStyle.Flex) pill.root.style.display = DisplayStyle.Flex;
                    pill.px = spot.x;
                    pill.py = spot.y;
                }
                else if (pill.root.style.display != DisplayStyle.None)
                {
                    pill.root.style.display = DisplayStyle.None;
                }

                bool resolved = mid.LaneResolved(i);
                bool hidden = mid.LaneHidden(i);
                int rate = mid.LaneRate(i);
                int shown = rate;
                // Only live lanes animate. Resolved or hidden lanes reset targetRate, so their
                // next live rate snaps in without a pop.
                if (!resolved && !hidden)
                {
                    // 胜率变化：数字弹一下（涨金、跌红），再 0.2s 滚动到新值
                    if (rate != pill.targetRate)
                    {
                        // int.MinValue means no previous rate. The first value skips the pop, and
                        // animFrom equals rate, so it shows at once.
                        if (pill.targetRate != int.MinValue)
                        {
                            int delta = rate - pill.targetRate;
                            // Pop strength follows the size of the change: a delta of 5 gives 0.5,
                            // clamped up to 0.6; 12 gives 1.2; 30 is clamped to 1.6.
                            RiftNumberMotion.Pop(pill.pct, Mathf.Clamp(Mathf.Abs(delta) / 10f, 0.6f, 1.6f),
                                delta > 0 ? new Color(1f, 0.76862746f, 0f) : new Color(0.76862746f, 0f, 0f));
                        }
                        // Starting from shownRate makes an interrupted roll continue from the
                        // number currently on screen instead of jumping back to the old target.
                        pill.animFrom = pill.targetRate == int.MinValue ? rate : pill.shownRate;
                        pill.animT0 = Time.realtimeSinceStartup;
                        pill.targetRate = rate;
                    }
                    // The roll uses real time, so it is unaffected by timeScale. From 40 to 50,
                    // 0.1 s in, k is 0.5 and the pill shows 45.
                    float k = Mathf.Clamp01((Time.realtimeSinceStartup - pill.animT0) / 0.2f);
                    shown = Mathf.RoundToInt(Mathf.Lerp(pill.animFrom, rate, k));
                }
                else
                {
                    pill.targetRate = int.MinValue;
                }

                // 状态：10 已胜、11 已负、-1 未知、0 劣势、1 均势、2 优势
                int state;
                if (resolved) state = mid.LaneWon(i) ? 10 : 11;
                else if (hidden) state = -1;
                else state = shown < 40 ? 0 : shown <= 60 ? 1 : 2;

                if (state != pill.lastState || shown != pill.shownRate)
                {
                    // Only a previous state from -1 to 2 counts, so the pop fires once on entering
                    // won or lost, not on later ticks while resolved.
                    bool justDone = (state == 10 || state == 11) && pill.lastState >= -1 && pill.lastState <= 2;
                    pill.lastState = state;
                    pill.shownRate = shown;
                    if (justDone)
                        RiftNumberMotion.Pop(pill.root, 1.4f, state == 10 ? new Color(1f, 0.76862746f, 0f) : (Color?)null);
                    // The six state values map one-to-one onto these classes, so exactly one of
                    // them is enabled at a time.
                    pill.root.EnableInClassList("win", state == 2);
                    pill.root.EnableInClassList("even", state == 1);
                    pill.root.EnableInClassList("lose", state == 0);
                    pill.root.EnableInClassList("hidden", state == -1);
                    pill.root.EnableInClassList("done-win", state == 10);
                    pill.root.EnableInClassList("done-lose", state == 11);
                    if (state == 10)
                    {
                        pill.pct.text = "";
                        pill.cap.text = T._("won");
                        SetLaneThumb(pill, true);
                    }
                    else if (state == 11)
                    {
                        pill.pct.text = "";
                        pill.cap.text = T._("lost");
                        SetLaneThumb(pill, false);
                    }
                    else if (state == -1)
                    {
                        pill.pct.text = "???";
                        pill.cap.text = T._("unknown");
                    }
                    else
                    {
                        pill.pct.text = shown + "%";
                        pill.cap.text = T._("victory");
                    }
                }

                // The targeted class is toggled only when the drag-target lane changes for this
                // pill.
                bool targeted = i == scene.DragTargetLane;
                if (targeted != pill.targeted)
                {
                    pill.targeted = targeted;
                    pill.root.EnableInClassList("targeted", targeted);
                }
            }
            // The capped count is passed on, so the band never reads pills beyond the ones updated
            // here.
            SyncLaneWorld(count);
        }

        private static void SetLaneThumb(LanePill pill, bool won)
        {
            // A missing resource leaves the static null, and the load is retried on the next call.
            if (laneThumbWon == null) laneThumbWon = Resources.Load<Texture2D>("UITK/RiftLane/ur-win");
            if (laneThumbLost == null) laneThumbLost = Resources.Load<Texture2D>("UITK/RiftLane/ur-lose");
            pill.ur.style.backgroundImage = new StyleBackground(won ? laneThumbWon : laneThumbLost);
        }

        // ───────── 分路条渲染到世界空间的面片（RenderTexture + Quad） ─────────

        private void BuildLaneWorldDoc()
        {
            DestroyLaneWorld();
            // Inactive objects are included, so a leftover band with this name is destroyed even
            // if another instance created it. Destroy takes effect at the end of the frame.
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (doc.gameObject.name == "RHUDLaneBand") Destroy(doc.gameObject);
            }

            var template = Resources.Load<PanelSettings>("UITK/RiftWorldPanelSettings");
            if (template == null)
            {
                // A missing template marks the band as failed, so the pills stay in the overlay.
                laneWorldFailed = true;
                return;
            }
            var cam = WorldCam;
            var go = new GameObject("RHUDLaneBand");
            // The lowest layer in the camera's culling mask is used so that this camera renders
            // the quad. Without a camera the view's own layer is used.
            go.layer = cam != null ? LowestRiftLayer(cam.cullingMask) : gameObject.layer;

            // Working on a copy keeps targetTexture and scale changes off the shared asset, and
            // DontSave keeps the copy out of saved data.
            laneWorldPanel = Instantiate(template);
            laneWorldPanel.hideFlags = HideFlags.DontSave;
            laneWorldPanel.clearColor = true;
            // Clearing to transparent leaves only the pills visible on the quad.
            laneWorldPanel.colorClearValue = Color.clear;
            // A 4x4 placeholder lets the panel bind a target now. FitLaneBand replaces it with a
            // texture sized to the screen.
            laneWorldTex = new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32) { name = "RHUDLaneBand" };
            laneWorldPanel.targetTexture = laneWorldTex;

            laneWorldDoc = go.AddComponent<UIDocument>();
            laneWorldDoc.panelSettings = laneWorldPanel;
            laneWorldRoot = laneWorldDoc.rootVisualElement;
            if (laneWorldRoot == null)
            {
                DestroyLaneWorld();
                laneWorldFailed = true;
                return;
            }
            // The same sheets and classes as the overlay root are applied so the moved pills
            // resolve the same styles.
            if (themeStyleSheet != null) laneWorldRoot.styleSheets.Add(themeStyleSheet);
            UR.Bootstrap.PlatformStyles.Add(laneWorldRoot);
            var riftTheme = Resources.Load<StyleSheet>("UITK/RiftTheme");
            if (riftTheme != null) laneWorldRoot.styleSheets.Add(riftTheme);
            laneWorldRoot.AddToClassList("wa-overlay");
            laneWorldRoot.AddToClassList("rhud");
            laneWorldRoot.pickingMode = PickingMode.Ignore;

            var quad = new GameObject("Quad");
            quad.layer = go.layer;
            quad.transform.SetParent(go.transform, false);
            quad.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            laneWorldQuad = quad.AddComponent<MeshRenderer>();
            laneWorldQuad.shadowCastingMode = ShadowCastingMode.Off;
            laneWorldQuad.receiveShadows = false;
            laneWorldQuad.lightProbeUsage = LightProbeUsage.Off;
            var plate = Resources.Load<Material>("UITK/CenterPlate");
            // The material is copied so setting mainTexture does not change the shared asset.
            // Sprites/Default is the fallback when the plate cannot be loaded.
            laneWorldQuad.material = plate != null ? new Material(plate) : new Material(Shader.Find("Sprites/Default"));
            laneWorldQuad.sharedMaterial.mainTexture = laneWorldTex;
            // The quad stays off until FitLaneBand has sized and placed it.
            laneWorldQuad.enabled = false;
        }

        private void DestroyLaneWorld()
        {
            // The material is this band's own copy from BuildLaneWorldDoc, so destroying it does
            // not affect the asset.
            if (laneWorldQuad != null && laneWorldQuad.sharedMaterial != null) Destroy(laneWorldQuad.sharedMaterial);
            if (laneWorldDoc != null) Destroy(laneWorldDoc.gameObject);
            if (laneWorldTex != null)
            {
                // Release frees the GPU memory before the texture object itself is destroyed.
                laneWorldTex.Release();
                Destroy(laneWorldTex);
            }
            if (laneWorldPanel != null) Destroy(laneWorldPanel);
            // Clearing the fields lets SyncLaneWorld rebuild the band on a later tick, since it
            // tests laneWorldDoc for null. laneWorldFailed is left as it was.
            laneWorldDoc = null;
            laneWorldRoot = null;
            laneWorldPanel = null;
            laneWorldTex = null;
            laneWorldQuad = null;
        }

        private void HideLaneWorld()
        {
            if (laneWorldQuad != null) laneWorldQuad.enabled = false;
        }

        private static int LowestRiftLayer(int mask)
        {
            // Mask 0b1100, which is layers 2 and 3, returns 2. An empty mask falls through to 0.
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0) return i;
            }
            return 0;
        }

        private void SyncLaneWorld(int count)
        {
            if (root == null || lanesHost == null || count <= 0)
            {
                HideLaneWorld();
                return;
            }
            float bandTop = 0f;
            if (!laneWorldFailed)
            {
                if (laneWorldDoc == null)
                {
                    // Building waits for root to have a layout, because the texture and band width
                    // are sized from it.
                    if (root.layout.width <= 0f || root.layout.height <= 0f) return;
                    BuildLaneWorldDoc();
                    if (laneWorldDoc == null) return;
                    // Adding lanesHost to the band root reparents it out of the overlay, so from
                    // here the pills render only through the quad.
                    laneWorldRoot.Add(lanesHost);
                }
                // A failed fit hides the quad but leaves the pills in the world document until a
                // later tick fits again.
                if (!FitLaneBand(count, out bandTop))
                {
                    HideLaneWorld();
                    return;
                }
            }
            for (int i = 0; i < count; i++)
            {
                var pill = lanePills[i];
                if (!pill.onScreen) continue;
                pill.root.style.left = pill.px;
                // Pill y becomes relative to the band top. In failed mode bandTop stays 0, so
                // overlay coordinates are used unchanged.
                pill.root.style.top = pill.py - bandTop;
            }
        }

        // 面片放在分路平均深度处，大小与位置按透视相机反算，使其在画面上与原 overlay 对齐
        private bool FitLaneBand(int count, out float bandTop)
        {
            bandTop = 0f;
            var cam = WorldCam;
            var mid = RiftScene.Instance != null ? RiftScene.Instance.MiddleInfosInRiftUI : null;
            // Only a perspective camera works, because the world size per pixel below comes from
            // fieldOfView.
            if (cam == null || cam.orthographic || mid == null) return false;
            float w = root.layout.width;
            float h = root.layout.height;
            if (w <= 0f || h <= 0f || Screen.height <= 0) return false;

            Transform ct = cam.transform;
            float depthSum = 0f, ySum = 0f;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                // Depth along the camera forward is averaged over every lane, including off-screen
                // ones, while y is averaged only over pills that projected.
                depthSum += Vector3.Dot(mid.LaneWorld(i) - ct.position, ct.forward);
                if (lanePills[i].onScreen)
                {
                    ySum += lanePills[i].py;
                    n++;
                }
            }
            if (n == 0) return false;
            // The extra 0.5 world units place the plane slightly farther from the camera than the
            // mean lane depth.
            float depth = depthSum / count + 0.5f;
            if (depth <= cam.nearClipPlane) return false;

            // The band is centered on the mean pill y: pills at 500 and 520 give a band top of
            // 450.
            bandTop = ySum / n - LaneBandHeight * 0.5f;
            // pxScale turns panel units into screen pixels. A 2160 px screen with a root 1080 high
            // gives 2, so the texture is 2w by 240.
            float pxScale = Screen.height / h;
            int texW = Mathf.Max(4, Mathf.CeilToInt(w * pxScale));
            int texH = Mathf.Max(4, Mathf.CeilToInt(LaneBandHeight * pxScale));
            // The texture is reallocated only on a size change, and the panel and material are
            // pointed at the new one before the old one is released.
            if (laneWorldTex.width != texW || laneWorldTex.height != texH)
            {
                var old = laneWorldTex;
                laneWorldTex = new RenderTexture(texW, texH, 0, RenderTextureFormat.ARGB32) { name = "RHUDLaneBand" };
                laneWorldPanel.targetTexture = laneWorldTex;
                laneWorldQuad.sharedMaterial.mainTexture = laneWorldTex;
                old.Release();
                Destroy(old);
            }
            laneWorldPanel.scale = pxScale;
            laneWorldRoot.style.width = w;
            laneWorldRoot.style.height = LaneBandHeight;

            // One screen pixel at distance d spans 2·d·tan(fov/2)/H world units. With d = 10, fov
            // = 60 and H = 1080 that is about 0.0107.
            float worldPerPx = 2f * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height;
            // Panel y grows downward, so the band-center offset from the screen center is positive
            // upward. Multiplied by worldPerPx it becomes a move along camera up. There is no x
            // offset because the band spans the full root width.
            float offsetPx = (h * 0.5f - (bandTop + LaneBandHeight * 0.5f)) * pxScale;
            laneWorldDoc.transform.SetPositionAndRotation(ct.position + ct.forward * depth + ct.up * (offsetPx * worldPerPx), ct.rotation);
            // Sizing the quad to the texture times worldPerPx makes one texel cover one screen
            // pixel at that depth.
            laneWorldQuad.transform.localScale = new Vector3(texW * worldPerPx, texH * worldPerPx, 1f);
            laneWorldQuad.enabled = rootShown;
            return true;
        }

        // ───────── 胜负闪字：world 坐标反解，中心放大后淡出
        public void ShowClashWord(Vector3 worldPos, bool won)
        {
            if (!built || root == null) return;
            if (!WorldAnchor.WorldToPanel(WorldCam, worldPos, root, out Vector2 p)) return;
            // The word is picked at random from the win or the lose pool.
            string[] pool = won ? ClashWinWords : ClashLoseWords;
            var lbl = UITK.L("rhud-clash komik", pool[UnityEngine.Random.Range(0, pool.Length)]);
            lbl.pickingMode = PickingMode.Ignore;
            lbl.style.position = Position.Absolute;
            lbl.style.translate = FxCenter; // 中心锚定：缩放从中心发散
            // A random horizontal jitter of up to 8 px and a lift of 8 px keep repeated words from
            // stacking exactly.
            lbl.style.left = p.x + UnityEngine.Random.Range(-8f, 8f);
            lbl.style.top = p.y - 8f;
            lbl.style.rotate = new StyleRotate(new Rotate(new Angle(-8f)));
            root.Add(lbl);
            lbl.experimental.animation
                .Start(0f, 1f, 560, (e, f) =>
                {
                    // The phases run on eased progress because of Ease(OutQuad) below. The grow
                    // and fade-in to f = 0.28 ends after about 85 ms, not 157, the scale settles
                    // by f = 0.62, and the rest fades out.
                    float s = f < 0.28f ? Mathf.Lerp(0.3f, 1.18f, f / 0.28f) : f < 0.62f ? Mathf.Lerp(1.18f, 1f, (f - 0.28f) / 0.34f) : 1f;
                    e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                    e.style.opacity = f < 0.28f ? f / 0.28f : f < 0.62f ? 1f : 1f - (f - 0.62f) / 0.38f;
                })
                .Ease(Easing.OutQuad)
                .OnCompleted(() => lbl.RemoveFromHierarchy());
        }
    }
}
