/*
 * Holds the state and tuning constants shared by the partial CombatHUDUITKView pieces, and
 * implements two full-screen combat effects. FxRoundCall flies one comic-style label across the
 * effects layer in three timed phases and replaces any call still in flight. FxKO breaks the
 * losing side's life display and then slams the KO call. Both return at once when AnimationsOff is
 * set or EnsureFxLayer yields null, and both attach their elements to that layer. Laid is the
 * layout test that decides whether an element has real on-screen size before an effect is aimed at
 * it. The remaining fields hold element handles, scheduled items and layout constants for the HUD,
 * panels, chat, results and pill box.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UR.Game.Screens.FightHudScreen;
using static NewUI.KateTalk;

namespace NewUI
{
    public partial class CombatHUDUITKView:MonoBehaviour,ICombatHUDUITKViewCompositionHost,IFightHud
    {
        /// <summary>
        /// Public so other code can read the KO call length; it equals the sum of the KO slam,
        /// settle, hold and out steps declared further down.
        /// </summary>
        public const float KoCallSeconds=1.57f;
        public const float KoPace=1.6f;
        const float KO_TIME_SCALE=0.5f;
        const int KO_VEIL_MS=480;const int KO_TIME_BACK_MS=260;
        const float KO_VEIL_ALPHA=0.88f;
        VisualElement koVeil;IVisualElementScheduledItem koTimeItem;
        const float CoachDragThreshold=8f;
        VisualElement coachBubble;VisualElement coachFace;Label coachText;VisualElement coachRich;Label coachNext;
        bool coachWaits;IVisualElementScheduledItem coachHide;Flipbook coachTalk;Action coachOnTap;
        Vector2 coachOffset;bool coachDragging;bool coachMoved;Vector2 coachDragStart;Vector2 coachOffsetStart;
        VisualElement fxLayer;VisualElement fxFlash;VisualElement hurtGlow;IVisualElementScheduledItem hurtGlowPulse;
        /// <summary>
        /// Hurt glow envelope: ramp in 0.1, hold 0.25 and fade 0.45, which is 0.8 in total, peaking
        /// at alpha 0.72.
        /// </summary>
        const float HURT_IN=0.1f;const float HURT_HOLD=0.25f;const float HURT_OUT=0.45f;const float HURT_ALPHA=0.72f;
        VisualElement permsRowMine;VisualElement permsRowOpp;
        const long PERM_CHIP_TAP_OPEN_MS=2500L;
        static Texture2D sheenTex;
        VisualElement versusRoot;VisualElement vsClashWrap;VisualElement vsClashInner;VisualElement vsClipYou;VisualElement vsRing;
        VisualElement vsFuryMine;VisualElement vsFuryOpp;VisualElement vsPzRowMine;VisualElement vsPzRowOpp;VisualElement vsMysteryDot;
        Label vsAtkMine;Label vsAtkOpp;Label vsLabelMine;Label vsLabelOpp;Label vsVerdict;
        IVisualElementScheduledItem vsJitter;VisualElement vsFadingRoot;
        const float VS_WRAP_W=170f;const float VS_SIDE_DROP_MINE=120f;const float VS_SIDE_DROP_OPP=120f;
        const float VS_SIDE_GAP=22f;const float VS_CARD_ART_FILL=1f;
        global::CardPrefab vsCardMine;global::CardPrefab vsCardOpp;
        Renderer[] vsRendsMine;Renderer[] vsRendsOpp;
        ValueAnimation<float> lifeSeqAnimMine;ValueAnimation<float> lifeSeqAnimOpp;
        const float LIFE_SEQ_MAX_HOLD=12f;
        int lifeSeqSilent;bool pillzSeqMinePrepaid;
        const float PbFxPadSide=0.06f;const float PbFxPadTop=0.16f;const float PbFxPadBottom=0.04f;
        const float PbFxAuraFlame=0.11f;const float PbFxAuraHalo=0.025f;
        const float PbFxBtnFlame=0.3f;const float PbFxBtnHalo=0.1f;const float PbFxBtnSize=2.4f;
        const float PbFxBtnDisc=0.17f;const float PbFxBtnRaise=0.62f;
        const float PbFxBurstSeconds=0.7f;const float PbFxFadeSeconds=0.25f;const float PbFxPixelShare=0.75f;
        VisualElement pbFuryAura;VisualElement pbFuryBtnFx;RenderTexture pbAuraRT;RenderTexture pbBtnRT;
        Material pbAuraMat;Material pbBtnMat;IVisualElementScheduledItem pbFxTick;
        bool pbFxOn;bool pbFxOverdose;float pbFxLevel;
        KOBoomerang koBoomerang;global::KOBoomerangSettings koSettings;
        VisualElement narrBox;VisualElement narrPrev;VisualElement narrNext;Label narrHead;Label narrText;
        bool narrOpen;IVisualElementScheduledItem narrPlace;
        const float NarrGap=10f;
        ICombatHUDUITKViewComposition composition;FightHudPresenter hudPresenter;
        UltraFinisher ultraFinisher;global::UltraFinisherSettings ultraSettings;
        const int VOLLEY_INTERVAL_MS=70;const int VOLLEY_FLIGHT_MS=230;const float VolleyWidth=1.7f;
        static Texture2D volleyGlowTex;
        /// <summary>
        /// These counts fit a strip of 16 segments: 34 = (16 + 1) × 2 vertices, one pair per
        /// segment edge, and 96 = 16 × 6 indices, two triangles per segment.
        /// </summary>
        const int RIBBON_SEG=16;const int RIBBON_VERTS=34;const int RIBBON_INDICES=96;
        const int CALL_FLY_MS=1150;
        /// <summary>
        /// KO call steps in milliseconds: 180 + 90 + 1100 + 200 = 1570, the same span as
        /// KoCallSeconds (1.57).
        /// </summary>
        const int KO_SLAM_MS=180;const int KO_SETTLE_MS=90;const int KO_HOLD_MS=1100;const int KO_OUT_MS=200;
        const int KO_SHARDS=9;const float KO_GRAVITY=1400f;
        VisualElement roundCall;VisualElement koCall;
        /// <summary>
        /// Builds a wrapper and label on the effects layer, then drives the label's translate and
        /// scale from one 0..1 animation value, so the whole flight is shaped by the piecewise code
        /// rather than by easing. The wrapper removes itself when the animation completes.
        /// </summary>
        public void FxRoundCall(string text)
        {
            if(AnimationsOff)return;
            VisualElement f=EnsureFxLayer();if(f==null)return;
            // Only one round call is shown at a time; a call still flying is torn down before the
            // new one starts.
            roundCall?.RemoveFromHierarchy();
            // Both elements ignore picking, so the passing label never swallows taps meant for the
            // HUD underneath.
            VisualElement wrap=UITK.E("cfx-call");wrap.pickingMode=PickingMode.Ignore;
            Label b=UITK.L("cfx-call-t komik",text);b.pickingMode=PickingMode.Ignore;
            wrap.Add(b);f.Add(wrap);roundCall=wrap;
            // Before the layer has been laid out its width reads as 0 or NaN, so 1920 is used to
            // keep the start and end points off-screen.
            float w=f.resolvedStyle.width>1f?f.resolvedStyle.width:1920f;
            b.style.rotate=new StyleRotate(new Rotate(new Angle(-6f)));
            // The label starts a full layer width to the left, fully off-screen, and keeps a fixed
            // tilt of -6 degrees for the whole flight.
            b.style.translate=new StyleTranslate(new Translate(-w,0));
            // e is the label b; t runs 0..1 over CALL_FLY_MS (1150 ms), and linear easing leaves
            // the timing entirely to the phase split below.
            b.experimental.animation.Start(0f,1f,CALL_FLY_MS,(e,t)=>{
                float x,s;
                // The breakpoints split 1150 ms into 170 ms (0.1478), 730 ms (0.6348) and 250 ms
                // (0.2174). The first phase eases out cubically: x goes from -w to -40 while the
                // scale settles from 1.35 to 1.05.
                if(t<0.14782609f){float u=t/0.14782609f;u=1f-(1f-u)*(1f-u)*(1f-u);
                    x=-w+(w-40f)*u;s=1.35f-0.3f*u;}
                else if(t<0.7826087f){float u=(t-0.14782609f)/0.6347826f;
                    // The middle phase is a slow linear drift from -40 to +40 with a slight grow
                    // from 1.05 to 1.12. For example, t = 0.5 gives u ≈ 0.555, so x ≈ 4.4 and s ≈
                    // 1.089.
                    x=-40f+80f*u;s=1.05f+0.07f*u;}
                else{float u=(t-0.7826087f)/0.21739131f;u=u*u*u;
                    // The last phase accelerates cubically from +40 to w, which is off-screen
                    // right, while scaling up to 1.30.
                    x=40f+(w-40f)*u;s=1.12f+0.18f*u;}
                e.style.translate=new StyleTranslate(new Translate(x,0));
                e.style.scale=new StyleScale(new Scale(new Vector2(s,s)));
            }).Ease(Easing.Linear).OnCompleted(()=>{if(roundCall==wrap)roundCall=null;
                wrap.RemoveFromHierarchy();});
        }
        /// <summary>
        /// Shatters the loser's life display if it is actually laid out, then always plays the KO
        /// slam. pace is passed to both steps unchanged and defaults to 1.
        /// </summary>
        public void FxKO(bool loserIsPlayer, float pace=1f)
        {
            if(AnimationsOff)return;
            VisualElement f=EnsureFxLayer();if(f==null)return;
            // Real time since startup is used, so the stamp is unaffected by Time.timeScale.
            LastFxRealtime=Time.realtimeSinceStartup;
            // loserIsPlayer picks the player side; either side may still be null, and in that case
            // only the slam runs.
            SideHUD side=loserIsPlayer?player:opponent;
            if(side != null)
            {
                // The full lifebar is preferred. The compact life pill is broken only when the bar
                // is not laid out. If neither has width, nothing breaks.
                if(Laid(side.lifebar))BreakLife(f,side.lifebar,true,pace);
                else if(Laid(side.lifePill))BreakLife(f,side.lifePill,true,pace);
            }
            // The slam does not depend on whether a life element was found.
            SlamKO(f,pace);
        }
        /// <summary>
        /// True only for an element that is attached to a panel, not display:none, and has a
        /// resolved world width above 1 px. A NaN width, which appears before the first layout
        /// pass, fails the test.
        /// </summary>
        static bool Laid(VisualElement e)=>e!=null&&e.panel!=null&&e.resolvedStyle.display!=DisplayStyle.None&&!float.IsNaN(e.worldBound.width)&&e.worldBound.width>1f;
        /// <summary>
        /// Assigned in the Unity Inspector, where the header groups these two fields.
        /// </summary>
        [HeaderAttribute("UI Toolkit")][SerializeField] UIDocument document;[SerializeField] StyleSheet themeStyleSheet;
        VisualElement root;SideHUD player;SideHUD opponent;bool built;bool rootShown;Transform loadersParent;
        /// <summary>
        /// Static, so a single view is reachable globally. It is not assigned in this part of the
        /// class.
        /// </summary>
        public static CombatHUDUITKView Instance;
        static Sprite s_pillzIcon;
        /// <summary>
        /// Static icon caches are shared by every instance of the view rather than loaded per
        /// instance.
        /// </summary>
        static Sprite s_lifeIcon;static Sprite s_slotIcon;static Sprite s_furyIcon;static Sprite s_pillzFull;static Sprite s_lifeIconWhite;
        static Sprite s_muteIcon;
        const float BAND_MARGIN=2f;
        const float RANK_PANEL_MARGIN=8f;
        const float MATES_MARGIN=10f;
        const float WEATHER_BTN_MARGIN=10f;
        const float WEATHER_PANEL_MARGIN=70f;
        const float EMOTE_PICKER_MARGIN=64f;
        const float SOLO_PICKER_MARGIN=8f;
        const float SOLO_BUBBLE_MARGIN=14f;
        const float BAND_SIDE_PADDING=4f;
        VisualElement chatBadge;VisualElement chatBtn;Label tutorialBtnLbl;VisualElement cityClock;
        Label forfeitBtnLbl;VisualElement oppMuteIco;
        VisualElement soloEmotePicker;
        VisualElement soloBubbleMine;VisualElement soloBubbleOpp;
        VisualElement soloImgMine;VisualElement soloImgOpp;
        VisualElement soloPillzMine;VisualElement soloPillzOpp;
        VisualElement soloPillzSpinMine;VisualElement soloPillzSpinOpp;
        Label soloLvlMine;Label soloLvlOpp;
        IVisualElementScheduledItem soloMineHide;IVisualElementScheduledItem soloOppHide;
        VisualElement emoteCdOverlay;
        /// <summary>
        /// Nullable so that null means no solo pillz state is waiting, as distinct from a waiting
        /// false.
        /// </summary>
        bool? pendingSoloPillzMine;
        bool? pendingSoloPillzOpp;
        CanvasGroup settingsBtnsMask;
        IVisualElementScheduledItem turnPulse;ValueAnimation<float> turnScaleAnim;
        VisualElement weatherBtn;VisualElement weatherIco;VisualElement weatherPanel;Label weatherPanelLbl;
        IVisualElementScheduledItem weatherRibbonHide;
        VisualElement rankPanel;VisualElement rankRowsHost;VisualElement rankIcon;
        Label rankTitle;Label rankTimer;Label rankSurvivor;Label rankFoldBtn;ScrollView rankScroll;
        /// <summary>
        /// Static and nullable: a stored rank panel position outlives any single view instance, and
        /// null means none has been stored.
        /// </summary>
        static Vector2? rankPos;
        bool rankSurvivorMode;
        const float RANK_PANEL_GAP=6f;
        static Sprite s_slashSprite;
        Label dialogBubble;IVisualElementScheduledItem dialogHide;VisualElement dialogTail;
        float dialogAnchorX;float dialogAnchorY;bool dialogAnchorIsPlayer;Action dialogOnTap;
        const float DIALOG_CARD_GAP=55f;
        VisualElement lightsOut;
        VisualElement ribbon;Label ribbonLbl;
        VisualElement centerBox,centerTurnSep;
        Label centerLogIcon;
        VisualElement centerHit,centerGlow;
        Label centerRoundLbl,centerTurnLbl,centerTimerLbl;
        UIDocument centerWorldDoc;VisualElement centerWorldRoot;PanelSettings centerWorldPanel;RenderTexture centerWorldTex;MeshRenderer centerWorldQuad;
        const int CENTER_PLATE_ORDER=-5;
        const float CENTER_PLATE_BELOW_CARDS=1f;const float CARD_PLANE_FALLBACK_Y=1f;
        const float CENTER_WORLD_STRIP_H=72f;
        const float IDENT_BOARD_GAP=6f;
        const float IDENT_MIN_CAP=120f;const float IDENT_MOB_MIN_W=170f;
        const string IDENT_FLAT="chud-ident--flat";
        object identFlatBattle;bool identFlatLatched;
        VisualElement pbPanel;VisualElement pbScrim;VisualElement pbFrame;VisualElement pbBase;VisualElement pbNotches;
        VisualElement pbFury;VisualElement pbPlus;VisualElement pbMinus;VisualElement pbFurySub;VisualElement pbFuryPill;
        VisualElement pbPlusPress;VisualElement pbMinusPress;VisualElement pbOkPress;
        public static bool PbDebugOutlines;
        Label pbAtk;Label pbDmg;Label pbFurySubA;Label pbFurySubB;Label pbFuryCost;Label pbFuryBox;
        Label pbRoundLbl;Label pbNameLbl;Label pbFuryLbl;Label pbOk;Label pbAtkLbl;Label pbAtkSub;Label pbDmgLbl;
        global::PillzBoxUI boundBox;
        string pbSkinApplied;string pbClanCodename;
        const float PbFrameW=1448f;const float PbBaseAspect=1.5410404f;
        const float PbScreenMid=0.65f;const float PbScreenH=0.07f;
        const float PbArtL=0.049697783f;const float PbArtR=0.9449295f;const float PbArtT=0.104166664f;const float PbArtB=0.92329544f;
        const float PbFrameOverlap=0.04f;
        const string PbFrameFallback="dojo";
        const float PbArtW=1489f;const float PbArtH=1056f;
        const float PbTypeName=36f;const float PbTypeFuryLbl=42f;const float PbTypeFurySub=25f;
        const float PbTypeStatLbl=34f;const float PbTypeStatSub=23f;const float PbTypeBig=102f;
        const float PbTypeOk=51f;const float PbTypeInfo=34f;
        const float PbFuryOctCx=413.5f;const float PbFuryOctCy=506f;const float PbFuryOctH=75f;
        const float PbFuryRowX=349.0067f;const float PbFuryRowY=449.00064f;
        const float PbFuryFlameAspect=0.7375f;const float PbFuryFlameFill=0.65f;
        const float PbFuryLblX=115.993286f;const float PbFuryGapMain=14f;const float PbFuryGapSub=18f;
        const float PbNamePad=26f;const float PbKomikLift=0.147f;const float PbBarInnerH=0.10227f;
        const int PbNotchRefCount=12;
        const float PbLiftBig=0.436f;const float PbLiftOk=0.147f;const float PbLiftCta=0.03f;const float PbLiftFury=0f;
        float pbBarH;bool pbFuryWasOn;bool pbDimmedArena;bool pbSimple;
        const int CARD_VEIL_ORDER=12;const float CARD_VEIL_ALPHA=0.9f;
        GameObject cardVeil;SortingGroup veiledCardGroup;int veiledCardPrevOrder;
        /// <summary>
        /// Pill box gap expressed in card widths, with a wider ratio for landscape (0.87) than for
        /// mobile (0.55).
        /// </summary>
        const float PILLZBOX_GAP_CARD_WIDTHS_LAND=0.87f;const float PILLZBOX_GAP_CARD_WIDTHS_MOB=0.55f;
        const float PILLZBOX_EDGE_MARGIN=8f;
        VisualElement pbResize;float pbResizeStartDist;float pbResizeStartScale;Vector2 pbResizeCenter;
        bool bypassZoomCloseGuard;
        VisualElement infoPanel;VisualElement infoScrim;VisualElement infoBody;Label infoTitle;Label infoClan;
        VisualElement resolvePanel;Label rvYou;Label rvOpp;Label rvVerdict;Label rvDmg;
        IVisualElementScheduledItem resolveHideItem;bool showRoundResolveEnabled;
        const int TEXT_GRAD_BANDS=14;const float TEXT_GRAD_OVERLAP=1.6f;const float TEXT_OUTLINE_PX=1f;
        const float TEXT_SHADOW_PX=2f;const float TEXT_GRAD_SIDE_PAD=8f;
        VisualElement resTitleWrap;VisualElement resTitleGrad;VisualElement resNewsChar;
        VisualElement resultPanel;VisualElement resYouRow;VisualElement resOppRow;
        VisualElement resMissionCard;VisualElement resMissionRows;VisualElement resRewardsBtn;
        VisualElement resWarCard;VisualElement resWarRows;VisualElement resActsRow;
        Label resTitle;Label resKo;Label resSubtitle;VisualElement resModeLogo;ScrollView resScroll;
        bool resNarrow;bool resNewsCharLoaded;
        VisualElement resXpFill;Label resXpGain;Label resXpSub;Label resXpLevel;Label resXpNext;
        IVisualElementScheduledItem xpCountItem;
        VisualElement resInfoCard;VisualElement resScoreRow;VisualElement resScoreDash;VisualElement resScoreOppSide;
        VisualElement resNoInfo;VisualElement resNoInfoArt;VisualElement resRight;
        ScrollView resRankScroll;ScrollView resRScroll;VisualElement resRFade;
        Label resScoreCap;Label resScoreYou;Label resScoreOpp;Label resScoreMsg;
        VisualElement resScoreYouHeart;VisualElement resScoreOppHeart;VisualElement resActions;
        Label resFollowBtn;Label resMsgBtn;Label resGGBtn;Label resGGAutoBtn;
        bool resGGBumped;string resOppName;
        Label resHomeBtn;Label resRematchBtn;VisualElement resLeft;
        IVisualElementScheduledItem resPulse;global::ResultUI boundResult;
        bool resOppFollowing;bool resTutorialContinue;IVisualElementScheduledItem resDeckWatch;
        long resMode;bool tourneySubscribed;
        VisualElement waitPanel;VisualElement waitIcon;VisualElement waitSpinner;
        VisualElement blogHost;VisualElement blogPanel;VisualElement blogScrim;ScrollView blogScroll;Label blogText;
        VisualElement smallPanel;VisualElement smallSwapBtn;
        Label smallOppName;Label smallOppLife;Label smallOppPillz;Label smallOppMark;Label smallOppKO;
        Label smallPlName;Label smallPlLife;Label smallPlPillz;Label smallPlMark;Label smallPlKO;
        bool smallResultShown;
        VisualElement matesStrip;VisualElement mateChip;VisualElement oppMateChip;VisualElement mateMenu;VisualElement emotePicker;
        VisualElement bubbleMate;VisualElement bubbleMine;VisualElement emoteBubbleMate;VisualElement emoteBubbleMine;
        VisualElement emoteBubbleImgMate;VisualElement emoteBubbleImgMine;
        Label bubbleMateLbl;Label bubbleMineLbl;Label emoteLvlMate;Label emoteLvlMine;
        Label abilityMine;Label abilityOpp;Label mateHelpBtn;Label mateWatchBtn;
        global::TeamMateInBattleUI boundMates;
        bool matesIsMe;string lastMateUrl;string lastOppMateUrl;
        IVisualElementScheduledItem bubbleMateHide;IVisualElementScheduledItem bubbleMineHide;
        IVisualElementScheduledItem emoteMateHide;IVisualElementScheduledItem emoteMineHide;
        IVisualElementScheduledItem abilityMineHide;IVisualElementScheduledItem abilityOppHide;
        VisualElement tipPanel;VisualElement tipScrim;VisualElement tipFuryRow;
        Label tipCardVal;Label tipPillzVal;Label tipRoundVal;Label tipFuryBox;
        global::TeamBattleTipUI boundTip;
    }
}
