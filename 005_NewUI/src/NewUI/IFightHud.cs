/*
 * Declares the operations of a fight heads-up display built on UI Toolkit: it exposes the
 * UIDocument and accepts VisualElement anchors as well as world, UI-camera, panel and screen
 * positions. Members cover emotes, timers, weather, rankings, dialogs, overlays, results, FX, a
 * versus sequence, and per-side life and pillz counter sequences. Nearly all are void commands,
 * some taking Action callbacks. Queries are bool properties, Try methods with out parameters, or
 * value getters. The interface holds no state and enforces no call order; both belong to the
 * implementing class.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public interface IFightHud
    {
        bool BlocksLegacyZoomClose { get; }

        bool InfoOrPillzboxOpen { get; }

        UIDocument Document { get; }

        void Relayout();

        void SetTutorialButtonVisible(bool show);

        void SetForfeitLabel(string text);

        void SetForfeitVisible(bool visible);

        // ---- solo emotes ----
        void ToggleSoloEmotePicker();
        void StartEmoteCooldownFx(float seconds);
        void HideSoloEmotePicker();
        void ShowSoloEmote(bool mine, EmotesConfig.EMOTE emote, int senderLevel);
        void SetSoloPillz(bool mine, bool show);
        void HideSoloEmote(bool mine);

        void ShowRound(int round, int maxRound);

        void SetTimer(string timeText, bool urgent);

        void HideTopbarTimer();

        void ShowTurnIndicator(bool isPlayer, bool show);

        // ---- avatar VFX ----
        void HitAvatar(bool isPlayer);

        /// <summary>
        /// PillzMode is a plain enum without a Flags attribute, so each call sets exactly one mode.
        /// </summary>
        void SetPillzMode(bool isPlayer, PillzMode mode);

        void SetLifeBarTint(bool isPlayer, LifeTint tint);

        // ---- arena lights ----
        void SetArenaLights(bool off, bool now = false);

        // ---- weather ----
        void SetWeatherButton(bool show, Sprite icon);
        void ShowWeatherPanel(string text);
        void HideWeatherPanel();
        void ShowWeatherRibbon(string text);

        void SetRankPanelSuppressed(bool suppressed);

        // ---- left-panel round rankings ----
        void SetLeftRankingVisible(bool show);
        void SetLeftRankingSurvivor(string streakText);
        void SetLeftRankingHeader(string title);
        void SetLeftRankingTimer(string text);
        void SetLeftRankingLines(List<ResultRankingLine> lines);

        void ShowRankGain(string text, bool positive);

        // ---- 3D-data FX ----
        void ShowWorldText(string text, Vector3 worldPos, FightFXsUI.TEXT_COLOR color,
            bool goUp, float scale);

        void ShowCounterText(string text, bool isPlayer, bool isLife,
            FightFXsUI.TEXT_COLOR color, bool goUp, float scale);

        /// <summary>
        /// Has the same parameter types in the same order as ShowWorldText, so the compiler cannot
        /// catch a position passed to the wrong one; this one takes a position in the UI camera's
        /// world space.
        /// </summary>
        void ShowUIText(string text, Vector3 uiCamWorldPos, FightFXsUI.TEXT_COLOR color,
            bool goUp, float scale);

        Vector3 LifeBarWorld3D(bool isPlayer);

        void XantiaxFlash(bool isPlayer);

        /// <summary>
        /// Optional defaults here are bound at each call site that goes through IFightHud, so an
        /// implementing class's own default values do not apply to those calls.
        /// </summary>
        void FlyToLife(Vector3 fromWorld, bool isPlayer, Sprite sprite = null, Action onArrive = null);

        void FlyToPillz(Vector3 fromWorld, bool isPlayer, Sprite sprite = null, Action onArrive = null);

        /// <summary>
        /// sprite has no default here, unlike FlyToLife and FlyToPillz, so every call passes one
        /// explicitly.
        /// </summary>
        void FlyFromCounter(bool isPlayer, bool isLife, Vector3 toWorld, Sprite sprite,
            Action onArrive = null);

        void ShowSlash(Vector3 worldPos, float scale);

        // ---- text dialogs ----
        void ShowDialog(string text, Vector3 worldPos, bool isPlayerCard,
            float seconds = 4f, Action onTap = null);
        void HideDialog();

        /// <summary>
        /// Unlike ShowDialog, seconds and onTap carry no defaults, so callers pass both.
        /// </summary>
        void ShowCoachDialog(string text, float seconds, Action onTap);
        void HideCoachDialog();

        void ShowTeamAbilityText(bool isPlayer, string text);

        void ShowTipBox(TeamBattleTipUI box);
        void RefreshTipBox(string cardName, int pillz, int round, bool fury);
        void HideTipBox();

        void ToggleNarration();

        void Narrate(string text);

        // ---- big overlays ----
        void ShowPillzbox(PillzBoxUI box, string cardName, string clanName, string clanCodename);

        void HidePillzbox(bool keepPreview = false);

        /// <summary>
        /// Seven bool parameters sit side by side and only furyCost has a default, so a swapped
        /// pair still compiles; named arguments at call sites make the order visible.
        /// </summary>
        void RefreshPillzbox(int basePillz, int engaged, int available, int attack, int damage, bool fury, bool furyOn, bool furyAvailable,
            bool overdose, bool overdoseOn, bool canAdd, bool canRemove, int furyCost = 3);

        void ShowInfobox(string name, string clan, string ability, string bonus, string bio, bool hideClan = false);

        void HideInfobox();

        // ---- round result ----
        void ShowRoundResolve(int myAtk, int oppAtk, bool iWon, int damage, string damagedName);

        bool IsResultShown { get; }

        /// <summary>
        /// Try pattern: the bool tells whether rect was produced, and C# requires every
        /// implementation to assign rect even on paths that return false.
        /// </summary>
        bool TryGetResultModeLogoScreenRect(out Rect rect);

        void ShowResult(ResultUI ui, Result r);

        void SetResultXP(string gainText, int level, int fromPoints, int toPoints, int nextPoints, bool ultra);

        void HideResult();

        void ShowWaiting(bool training);
        void HideWaiting();

        void ToggleBattleLog(string logText);
        void ShowBattleLog(string logText);
        void SetBattleLogText(string logText);
        bool IsBattleLogShown();
        void HideBattleLog();

        // ---- team battle compact result ----
        void ShowSmallResult(string oppName, int oppLife, int oppPillz, bool oppWin, bool oppLose, bool oppKO,
            string plName, int plLife, int plPillz, bool plWin, bool plLose, bool plKO, bool showSwap);
        void HideSmallResult();

        // ---- teammates / supports in battle ----
        void ShowTeamMates(TeamMateInBattleUI host, string mateUrl, string oppMateUrl, bool mateIsMe);
        void HideTeamMates();
        void ShowTeamHelpBubble(bool onMateSide, string text);
        void ShowTeamEmoteBubble(bool mineSide, EmotesConfig.EMOTE emote, int senderLevel);

        // ---- fight FX ----
        void FxRoundCall(string text);
        void FxKO(bool loserIsPlayer, float pace = 1f);
        void KoSlowMotion();
        void KoFinale();
        bool UltraFinisherApplies { get; }
        /// <summary>
        /// Takes the same parameters as FxKOBoomerang and, like it, returns a float to the caller;
        /// onHit is required in both.
        /// </summary>
        float FxUltraFinisher(SpriteRenderer logo, Sprite art, bool loserIsPlayer, Color[] tint, Action onHit);
        float FxKOBoomerang(SpriteRenderer logo, Sprite art, bool loserIsPlayer, Color[] tint, Action onHit);
        /// <summary>
        /// Overloaded on the starting point, either a panel-space Vector2 or a VisualElement
        /// anchor; smallSuffix defaults to null in both.
        /// </summary>
        void FxFloatDelta(Vector2 panelPos, string text, Color color, string smallSuffix = null);
        void FxFloatDelta(VisualElement anchor, string text, Color color, string smallSuffix = null);
        void FxDeltaWorld(Vector3 world, string text, FightFXsUI.TEXT_COLOR color, string smallSuffix = null);
        void FxDeltaCounter(bool isPlayer, bool isLife, string text, FightFXsUI.TEXT_COLOR color, string smallSuffix = null);
        /// <summary>
        /// This overload takes a card side and an optional panelYOffset, while the next takes a
        /// world position and no offset.
        /// </summary>
        void FxStamp(bool isPlayerCard, string text, StampColor color, float panelYOffset = 0f);
        void FxStamp(Vector3 worldPos, string text, StampColor color);
        void FxFlair(string text);
        void FxOrb(Vector2 from, Vector2 to, Color color, Action onArrive);
        void FxOrb(VisualElement from, VisualElement to, Color color, Action onArrive);
        void FxShake(bool big);
        /// <summary>
        /// Time units vary across the interface: ms here is a float, VersusEnd's fadeMs is an int,
        /// and StartEmoteCooldownFx takes seconds.
        /// </summary>
        void FxHitStop(float ms, Action then);
        void FxHurt();
        void FxPermChip(bool isPlayer, PermKind kind, int value, string minMax, string labelOverride = null);
        void FxPermTick(bool isPlayer, PermKind kind);
        void FxConvertOrb(bool fromPlayerCard, bool toPlayer, bool toLife, Action onArrive);
        void FxPermsClear();
        void FxClampBadge(bool isPlayerCard, string txt);
        void FxClampBadge(bool isPlayerCard, string txt, Color bg, Color fg);
        /// <summary>
        /// Takes a function rather than an array, so the implementation can fetch the corners when
        /// it needs them instead of values fixed at call time.
        /// </summary>
        void FxShine(Func<Vector3[]> corners);
        void FxStopInverted(bool isPlayerCard);
        void FxFuryDelta(bool isPlayerCard);
        void FxOverdoseDelta(bool isPlayerCard);
        void FxCenterStamp(string text, StampColor color, string subtitle = null);
        void FxDayNight(bool day);
        void FxInfiltrated(bool isPlayerCard);
        /// <summary>
        /// Nine arguments are required; pace and tint are optional. onCardHit and onLifeHit each
        /// receive an int argument when invoked.
        /// </summary>
        void FxVolley(Vector3 fromWorld, Vector3 cardWorld, bool loserIsPlayer, int cardHits, int lifeHits, bool fire,
            Action<int> onCardHit, Action<int> onLifeHit, Action onDone, float pace = 1f, Color[] tint = null);
        void FxHeartLost(bool isPlayer);
        /// <summary>
        /// Same Try shape as TryGetResultModeLogoScreenRect: screen must be assigned even when
        /// false is returned.
        /// </summary>
        bool TryGetAvatarScreenPoint(bool isPlayer, out Vector2 screen);
        /// <summary>
        /// Fills a caller-supplied list instead of returning one, so the caller can reuse storage;
        /// the signature does not say whether existing entries are kept.
        /// </summary>
        void CollectChromeScreenRects(List<Rect> into);

        // ---- versus ----
        void VersusBegin(bool tuneOut);
        void VersusSetMyPillz(int pillz, int attack);
        void VersusShowOppMystery(int baseAttack);
        void VersusRevealOppPillz(int oppAttack, bool overtake);
        void VersusSetAttacks(int myAttack, int oppAttack);
        void VersusSetFinalAttacks(int myAttack, int oppAttack);
        void VersusDissolveMystery();
        void VersusSetRatio(float myAtk, float oppAtk, bool hot);
        void VersusClashBurst();
        void VersusFury(bool isPlayer);
        void VersusVerdict(bool won);
        void VersusEnd(int fadeMs = 0);

        // ---- life-bar damage sequence ----
        bool LifeSeqActive(bool isPlayer);

        void LifeSeqBegin(bool isPlayer, int fromLife);

        /// <summary>
        /// A single signed int carries both gains and losses, so the sign alone separates them.
        /// </summary>
        void LifeSeqApplyDelta(bool isPlayer, int signedDelta);

        /// <summary>
        /// Takes no side argument, unlike the other LifeSeq members.
        /// </summary>
        void LifeSeqReconcile();

        bool LifeSeqSilent { get; }

        void LifeSeqClearAll(bool force = false);

        // ---- pillz sequence ----
        void SetPillzPreview(int remaining);

        void ClearPillzPreview();

        bool PillzSeqPrepaid(bool isPlayer);

        void PillzSeqBegin(bool isPlayer, int fromPillz);

        int PillzSeqValue(bool isPlayer);

        /// <summary>
        /// Mirrors LifeSeqApplyDelta, but the pillz group declares no reconcile or clear-all member
        /// and instead exposes PillzSeqValue to read an int back per side.
        /// </summary>
        void PillzSeqApplyDelta(bool isPlayer, int signedDelta);
    }
}
