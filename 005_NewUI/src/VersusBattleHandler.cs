/*
 * Plays the versus stage of a battle round as a chain of timed LeanTween steps, from the two duel
 * cards arriving to the round's log line being queued. Process loads the round result if it is
 * missing, then StartVS begins the chain. Each step schedules the next and stores the pending call
 * in versusTweenID, which StopProcess cancels. Three presentations share the chain: classic text
 * labels, the suspense HUD reached through FX, and the set-stage sequence (NewSeq) with narration,
 * a pill band and a volley of shots. The stop flags in stoppedAbilities are computed once in
 * ShowVSCards and read by later steps.
 */
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UR;
using UnityEngine;

/// <summary>
/// All state is static, so a second versus started before the first ends shares and overwrites the
/// same fields, including versusTweenID and the pending round log.
/// </summary>
public class VersusBattleHandler
{
    /// <summary>
    /// Four flags read by index: [0] player ability, [1] player bonus, [2] opponent ability, [3]
    /// opponent bonus. ShowVSCards fills them before any step that reads them runs; the list is
    /// null until the first versus.
    /// </summary>
    private static List<bool> stoppedAbilities;

    // Id of the pending chained versus step, -1 once it has run or been
    // cancelled. LeanTween.delayedCall is global (not object-scoped), so
    // these chained steps must be tracked and cancelled explicitly.
    private static int versusTweenID;

    // Card-throw + hit-impact constants.
    private const float CardThrowSeconds = 0.42f;
    /// <summary>
    /// Left null until the CardThrowCurve property first builds it, then kept for every later read.
    /// </summary>
    private static AnimationCurve cardThrowCurve;
    private const float LoserHomeSeconds = 0.34f;
    // Breath before the classic hit lands.
    private const float BeatPause = 0.4f;

    // Round line kept until the next round's life totals are known.
    private static bool hasPendingLog;
    /// <summary>
    /// Set by EndVersus from the round just played; FlushRoundLog writes these fields into the
    /// battle log and clears hasPendingLog.
    /// </summary>
    private static bool pendingLogPlayerWon;
    private static string pendingLogPlayerCard;
    private static string pendingLogOpponentCard;
    private static int pendingLogPlayerPillz;
    private static int pendingLogOpponentPillz;
    /// <summary>
    /// Stored as LocalRound - 1 at EndVersus; the parameterless FlushRoundLog writes the line only
    /// once battle.Round is greater than this value.
    /// </summary>
    private static int pendingLogRound;
    /// <summary>
    /// A flush that finds a different current battle ID drops the pending line instead of writing
    /// it into another battle's log.
    /// </summary>
    private static long pendingLogBattleID;

    // Scale applied to every paced pillz reveal delay.
    private const float REVEAL_SPEED = 0.6f;
    // Lead time of the pill reveal band.
    private const float PillzLeadSeconds = 0.45f;

    /// <summary>
    /// Entry point of a versus: it opens the HUD baselines, then runs StartVS exactly once from
    /// either branch inside the status callback.
    /// </summary>
    public static void Process() {
        // Life baselines open first, so every delta on this screen reads
        // "was X, now X-n" until the new round's hearts land.
        if(UseSuspense() && BattleMng.Instance.CurrentBattle != null) {
            // Pillz baselines are opened here too; later PillzSeqApplyDelta calls with -1 or the
            // fury cost count down from these starting values.
            FX.LifeSeqBegin(true, BattleMng.Instance.CurrentBattle.Player.Life);
            FX.LifeSeqBegin(false, BattleMng.Instance.CurrentBattle.Opponent.Life);
            FX.PillzSeqBegin(true, BattleMng.Instance.CurrentBattle.Player.Pillz);
            FX.PillzSeqBegin(false, BattleMng.Instance.CurrentBattle.Opponent.Pillz);
        }
        // All of the work below runs in the callback passed to StatusHandler.ForceStatusInBattle,
        // not directly in Process.
        StatusHandler.ForceStatusInBattle(() => {
            // The duel needs the round result when it starts: load it first
            // if the battle is still running and it is not there yet.
            if(BattleMng.Instance.CurrentBattle.GameStatus != BattleConfig.GAMESTATUS.END && BattleMng.Instance.CurrentBattle.Result == null) {
                // The result is loaded first and StartVS is called from the load callback, so the
                // later steps that read CurrentBattle.Result, such as IsFinalKO, see the loaded
                // value.
                BattleMng.Instance.CurrentBattle.LoadResult(BattleMng.Instance.CurrentBattle.Player, BattleMng.Instance.CurrentBattle.Opponent, () => {
                    StartVS();
                });
            } else {
                StartVS();
            }
        });
    }

    // Called when leaving versus before it is naturally finished: clears the
    // life sequence, cancels the pending step and closes the versus HUD.
    public static void StopProcess() {
        // FX is null whenever no fight HUD is current, so the life sequence can only be cleared
        // when one exists.
        if(FX != null) {
            FX.LifeSeqClearAll(false);
        }
        // Only the step stored in versusTweenID is cancelled; delayed calls that were never stored
        // there, such as the opponent's card slam or staggered FX, keep their schedule.
        if(versusTweenID != -1) {
            LeanTween.cancel(versusTweenID);
            versusTweenID = -1;
        }
        // VersusEnd(0) is the same call HitLoserCard and EndVersus make, so the HUD's versus view
        // closes whether the chain finishes or stops early.
        if(NewUI.FightHud.Current != null) {
            NewUI.FightHud.Current.VersusEnd(0);
        }
    }

    /// <summary>
    /// Read fresh at each call, so turning a HUD flag off in the middle of a versus changes which
    /// branch every later step takes.
    /// </summary>
    private static bool UseSuspense() => NewUI.FightHud.SuspenseEnabled && NewUI.FightHud.Enabled && NewUI.FightHud.Current != null;

    // Suspense verdict strips and stamps.
    private static NewUI.IFightHud FX => NewUI.FightHud.Current;

    // The set-stage sequence: arrive -> stops -> stats -> pill band ->
    // final ATTACK landing -> volley. Gate: NewSequenceEnabled flag and the
    // suspense setting.
    public static bool NewSequenceEnabled = true;
    /// <summary>
    /// True only when the public flag and every UseSuspense condition hold; with no current HUD it
    /// is false even if NewSequenceEnabled is true.
    /// </summary>
    private static bool NewSeq => NewSequenceEnabled && UseSuspense();

    // Pacing helper: every reveal transition waits for the FX to settle, so
    // two effects never burst on top of each other.
    // minGapAfterFx = breath after the last FX; idleDelay covers the step's
    // own timer. Without the suspense UI both degrade to a plain delay.
    private static void NextStep(float minGapAfterFx, float idleDelay, System.Action step) {
        // After idleDelay, the remaining gap is minGapAfterFx minus the time since the HUD's last
        // FX. Example: minGapAfterFx 0.7, last FX 0.3 s ago, so rem = 0.4 and the step waits 0.4 s
        // more. If the last FX was 1 s ago, rem is negative and the step runs at once.
        versusTweenID = LeanTween.delayedCall(idleDelay, () => {
            float rem = UseSuspense() && !NewUI.FightHud.AnimationsOff
                ? minGapAfterFx - (Time.realtimeSinceStartup - NewUI.FightHud.LastFxRealtime)
                : 0f;
            // Gaps of 0.02 s or less run immediately rather than scheduling a second tiny delay.
            // Both paths reset versusTweenID to -1 before calling the step, so the step can store
            // its own id.
            if(rem > 0.02f) { versusTweenID = LeanTween.delayedCall(rem, () => { versusTweenID = -1; step(); }).uniqueId; }
            else { versusTweenID = -1; step(); }
        }).uniqueId;
    }

    // Own-value FX fire immediately, opponent-value FX ~0.35s later.
    private static void StaggerOppFx(System.Action fx) {
        // The 0.35 s delay is not stored in versusTweenID, so StopProcess does not cancel a
        // staggered opponent effect.
        if(UseSuspense() && !NewUI.FightHud.AnimationsOff) LeanTween.delayedCall(0.35f, () => fx());
        else fx();
    }

    // Brings a duel card onto its vs slot. In the new sequence it comes in
    // at duel scale on a spring towards the slot, corrected by the cards
    // group's Z lift (`groupShift`), with a short tilt in flight; classic
    // mode keeps the spin-in move. The landing gets a sound, a shake and a
    // squash pulse.
    private static void SlamCardIn(CardPrefab card, Transform target, bool isPlayer, Vector3 groupShift = default) {
        // DuelScale must already hold the value from FitDuelScale, because both SetDuelScale here
        // and baseScale below read it.
        if(NewSeq) card.SetDuelScale();
        // The cards group moves to local Z 5 at the same moment, carrying the card along.
        // Subtracting its world travel (groupShift) from the target leaves the card on the slot
        // once the lift ends. A zero shift, the default, leaves the target unchanged.
        if(NewSeq) card.SpringTo(target.position - groupShift, 3.0f, 0.5f, 5.5f);
        else card.MoveTo(target.position, 0.75f, CustomCurvesMng.Instance.Slowmo);

        if(NewSeq) {
            // Tilts -7 degrees about local X over 0.16 s and then +7 degrees over 0.26 s, then
            // snaps to identity rotation. The null check covers a card destroyed before the second
            // tween completes.
            LeanTween.rotateAroundLocal(card.gameObject, Vector3.right, -7f, 0.16f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => LeanTween.rotateAroundLocal(card.gameObject, Vector3.right, 7f, 0.26f).setEase(LeanTweenType.easeOutQuad).setOnComplete(() => { if(card != null) card.transform.localRotation = Quaternion.identity; }));
        } else LeanTween.rotateAroundLocal(card.gameObject, Vector3.up, isPlayer ? -350f : 350f, 0.75f).setEase(CustomCurvesMng.Instance.Slowmo);

        // The landing pulse squashes around the card's resting scale.
        Vector3 baseScale = NewSeq ? Vector3.one * CardPrefab.DuelScale : card.transform.localScale;
        // The landing fires 0.40 s in (CardThrowSeconds 0.42 - 0.02) in the new sequence and at
        // 0.72 s in classic mode, just before the 0.75 s spin-in move ends.
        LeanTween.delayedCall(NewSeq ? CardThrowSeconds - 0.02f : 0.72f, () => {
            SoundMng.Instance.PlaySFXAny(new[] { "card", "battle_card_set" });
            if(FX != null) FX.FxShake(false);
            // Squashes Y to 90% of the resting scale over 0.06 s; a ping-pong loop of 1 plays it
            // forward and back, returning to baseScale.
            LeanTween.scale(card.gameObject, new Vector3(baseScale.x, baseScale.y * 0.9f, baseScale.z), 0.06f).setLoopPingPong(1);
        });
    }

    /// <summary>
    /// One list reused by every FitDuelScale call, cleared before the HUD refills it, so no rects
    /// carry over between calls.
    /// </summary>
    private static readonly List<Rect> chromeRects = new List<Rect>();

    // Final-duel scale: cards grow as far as the screen allows, between 0.7
    // and 1.25. Both vs-slot cards must stay on screen and clear of the
    // HUD's chrome rects.
    private static float FitDuelScale()
    {
        Camera cam = Camera.main;
        // Without a camera or HUD nothing can be measured, so the duel uses the largest scale,
        // 1.25.
        if(cam == null || FX == null) return 1.25f;

        chromeRects.Clear();
        FX.CollectChromeScreenRects(chromeRects);
        // A gap of 1.5% of screen height; on a 1080-pixel screen this is 16.2 pixels, kept from
        // screen edges and chrome rects alike.
        float margin = Screen.height * 0.015f;

        // The scale is the smaller of the two card fits, capped at 1.25. A card that cannot be
        // measured returns float.MaxValue, so it never lowers the result.
        float s = Mathf.Min(1.25f,
            FitAt(BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.PlayerVSCardPos.position, cam, margin),
            FitAt(BattleScene.Instance.CurrentOpponentCard(), BattleScene.Instance.OpponentVSCardPos.position, cam, margin));
        // Negative or tiny fits, for example a slot inside a chrome rect, are raised to the floor
        // of 0.7.
        return Mathf.Max(0.7f, s);
    }

    // Bounds the card's front frame -- the collider's half extents at the
    // parent's scale -- projected around the slot on screen.
    private static float FitAt(CardPrefab card, Vector3 slot, Camera cam, float margin)
    {
        BoxCollider col = card != null ? card.GetComponent<BoxCollider>() : null;
        Transform up = card != null ? card.transform.parent : null;
        // float.MaxValue means "no limit" to the caller's Mathf.Min, so a card without a collider
        // or parent places no bound on the scale.
        if(col == null || up == null) return float.MaxValue;

        // Half extents are built along the parent's axes and scaled by the parent's lossyScale, so
        // the reach is measured at the parent's scale, not the card's current scale.
        Vector3 halfR = up.right * (col.size.x * 0.5f * up.lossyScale.x);
        Vector3 halfU = up.up * (col.size.y * 0.5f * up.lossyScale.y);
        Vector2 c = cam.WorldToScreenPoint(slot);
        float reachX = 0f, reachY = 0f;
        for(int i = 0; i < 4; i++)
        {
            // The four passes take the corners (-R,-U), (+R,-U), (-R,+U) and (+R,+U). The largest
            // screen offset from the centre on each axis becomes that axis's reach.
            Vector3 d = halfR * (i % 2 == 0 ? -1f : 1f) + halfU * (i < 2 ? -1f : 1f);
            Vector3 p = cam.WorldToScreenPoint(slot + d);
            reachX = Mathf.Max(reachX, Mathf.Abs(p.x - c.x));
            reachY = Mathf.Max(reachY, Mathf.Abs(p.y - c.y));
        }
        // Degenerate projection (camera basis far off that axis): treat as
        // unfit rather than letting a near-zero divisor unclamp the cap.
        if(reachX < 1f || reachY < 1f) return float.MaxValue;

        // Each term is how many reaches fit between the slot's centre and a screen edge, less the
        // margin. Example: c.x 500, margin 16, reachX 200 gives (500-16)/200 = 2.42 on the left;
        // with width 1920 the right gives 7.02; the smaller, 2.42, bounds X.
        float fit = Mathf.Min(Mathf.Min((c.x - margin) / reachX, (Screen.width - c.x - margin) / reachX),
                               Mathf.Min((c.y - margin) / reachY, (Screen.height - c.y - margin) / reachY));
        // Keep the duel cards away from the HUD chrome as well.
        foreach(Rect r in chromeRects)
        {
            // Free distance from the slot's centre to the rect's edge on each axis, in reaches. A
            // slot whose centre sits inside the rect gives negative values.
            float fitX = (Mathf.Abs(c.x - r.center.x) - r.width * 0.5f - margin) / reachX;
            float fitY = (Mathf.Abs(c.y - r.center.y) - r.height * 0.5f - margin) / reachY;
            // Clearing the rect on either axis is enough to keep the card off it, so the larger of
            // the two axis fits is taken, then it can only lower the running fit.
            fit = Mathf.Min(fit, Mathf.Max(fitX, fitY));
        }
        return fit;
    }

    /// <summary>
    /// Two 0.5 s hops, here and in HideAllCards, each stored in versusTweenID, put the card arrival
    /// about one second after the status callback.
    /// </summary>
    private static void StartVS()
    {
        BattleScene.Instance.StopTutorialLines();

        // Half a beat before the battle tips give way.
        versusTweenID = LeanTween.delayedCall(0.5f, () => { versusTweenID = -1; HideAllCards(); }).uniqueId;
    }

    private static void HideAllCards()
    {
         // Every battle tip is hidden before the 0.5 s wait, so the tips are gone when the cards
         // start moving.
         foreach (BattleTipUI player in BattleScene.Instance.BattleTips)
            player.Hide();

        // Beat before the cards come in.
        versusTweenID = LeanTween.delayedCall(0.5f, () => { versusTweenID = -1; ShowVSCards(); }).uniqueId;
    }

    /// <summary>
    /// Prepares both duel cards, measures the duel scale, flies the cards to their vs slots, then
    /// after the arrival time plays reveals and the immortal effect and hands off to
    /// ShowPillzAndAttackTexts.
    /// </summary>
    static void ShowVSCards()
    {
        // Extra round: rebind both duel cards from their extra-round picks.
        if(BattleMng.Instance.CurrentBattle.IsExtraRound()) {
            // The rebinds run before RefreshFightEffects and LoadPlayersValues, so those read the
            // extra-round cards rather than the cards bound before.
            BattleScene.Instance.BindExtraPlayerCard();
            BattleScene.Instance.BindExtraOpponentCard();
            // Binding swapped the card in the slot; refresh its effects for
            // the new occupant.
            BattleScene.Instance.CurrentPlayerCard().RefreshFightEffects();
            BattleScene.Instance.CurrentOpponentCard().RefreshFightEffects();
            if(UseSuspense()) {
                FX.FxCenterStamp(T._("GENESIS"), NewUI.StampColor.Gold, null);
                FX.FxFlair(T._("GENESIS"));
            }
        }

        // Loads both players and both current cards into FightFXsUI before any ability or pillz
        // effect of this round plays.
        FightFXsUI.Instance.LoadPlayersValues(BattleMng.Instance.CurrentBattle.Player, 
            BattleMng.Instance.CurrentBattle.Opponent, 
            BattleScene.Instance.CurrentPlayerCard(), 
            BattleScene.Instance.CurrentOpponentCard());

        FightFXsUI.Instance.ArenaLightsOff(false);

        foreach (CardPrefab card in BattleScene.Instance.PlayerCards)
        {
            // In the new sequence the previously played effect fades in over PillzLeadSeconds
            // (0.45 s) instead of being forced on at once.
            if(NewSeq) card.FadeInPreviouslyPlayedEffect(PillzLeadSeconds);
            else card.ForcePreviouslyPlayedEffect();
        }

        foreach (CardPrefab card in BattleScene.Instance.OpponentCards)
        {
            if(NewSeq) card.FadeInPreviouslyPlayedEffect(PillzLeadSeconds);
            else card.ForcePreviouslyPlayedEffect();
        }
        // Computed once per versus from the two current cards. Every later step reads these flags,
        // so they must be set here before ShowPillzAndAttackTexts runs.
        stoppedAbilities = AbilityFeedbackHandler.GetStoppedAbilities(BattleScene.Instance.CurrentPlayerCard().Card, BattleScene.Instance.CurrentOpponentCard().Card);
        BattleScene.Instance.CurrentPlayerCard().ForceFightAbility();
        BattleScene.Instance.CurrentPlayerCard().ForceFightBonus();
        BattleScene.Instance.CurrentOpponentCard().ForceFightAbility();
        BattleScene.Instance.CurrentOpponentCard().ForceFightBonus();

        // Measured after the fight abilities and bonuses are forced on and before SlamCardIn,
        // which reads DuelScale when the card lands.
        if(NewSeq)
        {
            // The duel cards grow as far as both stay fully on screen.
            CardPrefab.DuelScale = FitDuelScale();
        }

        // Only the player's card refreshes its pillz condition here; the opponent's card refreshes
        // in ApplyPostRevealAbilities, after its pillz are revealed.
        BattleScene.Instance.CurrentPlayerCard().DisablePlayedEffect();
        BattleScene.Instance.CurrentPlayerCard().RefreshPillzPlayedConditionInVersus();
        BattleScene.Instance.CurrentOpponentCard().DisablePlayedEffect();

        Transform cardsGroup = BattleScene.Instance.CardsGroup;
        // Target of the group's lift: same local X and Y, local Z 5, turned into world space
        // through the parent. Example: with local Z -1 and a parent scaled 2 on an unrotated Z
        // axis, the shift is 12 world units along Z.
        Vector3 cardsGroupZPosition = new Vector3(cardsGroup.localPosition.x, cardsGroup.localPosition.y, 5f);
        Vector3 cardsGroupWorldPosition = cardsGroup.parent != null ? cardsGroup.parent.TransformPoint(cardsGroupZPosition) : cardsGroupZPosition;
        // World travel of the group's Z lift (parent may be scaled): the
        // arrival target is built in world space, so it is corrected by this.
        Vector3 cardsGroupShift = cardsGroupWorldPosition - cardsGroup.position;
        // The lift takes 0.25 s; ReturnToBoard and the classic hit later move the group back to
        // local Z -1.
        LeanTween.moveLocalZ(cardsGroup.gameObject, 5f, .25f).setEase(LeanTweenType.easeInOutQuad);

        if(UseSuspense())
        {
            // The player card gets the group-shift correction, and the opponent card follows 0.375
            // s later through an untracked delayed call.
            SlamCardIn(BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.PlayerVSCardPos, true, cardsGroupShift);
            LeanTween.delayedCall(0.375f, () => SlamCardIn(BattleScene.Instance.CurrentOpponentCard(), BattleScene.Instance.OpponentVSCardPos, false));
        }
        else
        {
            // Classic path without the suspense HUD: move to the slot over 0.75 s while spinning
            // -350 degrees about Y, with the opponent mirrored at +350 degrees 0.375 s later.
            BattleScene.Instance.CurrentPlayerCard().MoveTo(BattleScene.Instance.PlayerVSCardPos.position, 0.75f, CustomCurvesMng.Instance.Slowmo);
            LeanTween.rotateAroundLocal(BattleScene.Instance.CurrentPlayerCard().gameObject, Vector3.up, -350f, 0.75f).setEase(CustomCurvesMng.Instance.Slowmo);

            LeanTween.delayedCall(0.375f, () =>
            {
                BattleScene.Instance.CurrentOpponentCard().MoveTo(BattleScene.Instance.OpponentVSCardPos.position, 0.75f, CustomCurvesMng.Instance.Slowmo);
                LeanTween.rotateAroundLocal(BattleScene.Instance.CurrentOpponentCard().gameObject, Vector3.up, 350f, 0.75f).setEase(CustomCurvesMng.Instance.Slowmo);
            });
        }

        // Hover movement and rotation are turned off so hovering cannot shift the duel cards off
        // their slots. They are turned back on after the hit in the classic path and in
        // HideLoserCard.
        BattleScene.Instance.CurrentPlayerCard().GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false);
        BattleScene.Instance.CurrentPlayerCard().GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false);
        BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false);
        BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false);

        // Arrival (1.1 s suspense / 0.75 s classic) lands, then the reveal
        // belongs to ShowPillzAndAttackTexts.
        versusTweenID = LeanTween.delayedCall(UseSuspense() ? 1.1f : 0.75f, () =>
        {
            versusTweenID = -1;
            // The VS animation object only shows without the suspense HUD, and HitLoserCard
            // deactivates it again.
            if(!UseSuspense()) { BattleScene.Instance.VSAnim.SetActive(true); }

            // A mock character ID of 0 or more triggers the reveal sound, effect and, with the
            // suspense HUD, a stamp over the player's card.
            if(BattleScene.Instance.CurrentPlayerCard().CardInBattle.MockCharacterID >= 0)
            {
                SoundMng.Instance.PlaySFX("kate_reveal", 1.0f);
                BattleScene.Instance.CurrentPlayerCard().PlayKateRevealEffect();
                if(UseSuspense()) FX.FxStamp(true, T._("KATE!"), NewUI.StampColor.Red, 62f);
            }

            // The opponent side also rebinds when the card's ID has changed, even without a mock
            // character, in which case the rebind runs with no delay.
            if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.MockCharacterID >= 0
                 || BattleScene.Instance.CurrentOpponentCard().CardInBattle.Card.HasChangedID)
            {
                float delayBaseOnKateReveal = 0f;
                if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.MockCharacterID >= 0)
                {
                    SoundMng.Instance.PlaySFX("kate_reveal", 1.0f);
                    BattleScene.Instance.CurrentOpponentCard().PlayKateRevealEffect();
                    if(UseSuspense()) FX.FxStamp(false, T._("KATE!"), NewUI.StampColor.Red, 62f);
                    // The rebind waits 1.5 s so the opponent's reveal effect can play first;
                    // without a mock reveal the delay stays 0.
                    delayBaseOnKateReveal = 1.5f;
                }

                // Needed to set the position correctly after the character revert
                Vector3 posTemp = BattleScene.Instance.CurrentOpponentCard().transform.position;
                Vector3 rotTemp = BattleScene.Instance.CurrentOpponentCard().transform.rotation.eulerAngles;

                LeanTween.delayedCall(delayBaseOnKateReveal, () => {
                    // CharacterList[i] is paired with the i-th entry of OpponentCards, so the two
                    // must be in the same order and the list at least as long as the cards.
                    int i = 0;
                    foreach (CardPrefab card in BattleScene.Instance.OpponentCards)
                    {                        
                        // On mock ability the clan is forced to None, so the real clan is restored to show on revert
                        BattleMng.Instance.CurrentBattle.Opponent.CharacterList[i].Clan = null;
                        // SetCard may move or rotate the card, which is why the position and
                        // rotation captured before the delay are restored after the loop.
                        card.SetCard(BattleMng.Instance.CurrentBattle.Opponent.CharacterList[i],
                            0, "", false, false);
                        card.EnableStickerz(BattleMng.Instance.CurrentBattle.Opponent);                       
                        card.OnClickCb = BattleScene.Instance.OnCardClicked;
                        i++;
                    }
                    BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(false, true);
                    BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(false, true);

                    BattleScene.Instance.CurrentOpponentCard().transform.position = posTemp; ;
                    BattleScene.Instance.CurrentOpponentCard().transform.rotation = Quaternion.Euler(rotTemp);
                    // Clearing the flag means this card will not pass the HasChangedID check again
                    // unless something sets it once more.
                    if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.Card.HasChangedID)
                        BattleScene.Instance.CurrentOpponentCard().CardInBattle.Card.HasChangedID = false;
                });
            }

            // A card state of "i" turns on that side's immortal VS object, plays the jingle and
            // enables the particle emission. ShowSmallDialogs turns the emission off and
            // ShowAllCards deactivates both objects.
            BattleScene.Instance.PlayerImmortalVSEffect.SetActive(BattleScene.Instance.CurrentPlayerCard().CardInBattle.State.Equals("i"));
            if(BattleScene.Instance.CurrentPlayerCard().CardInBattle.State.Equals("i"))
            {
                SoundMng.Instance.PlaySFX("jingle_vs_immortal", 1.0f);
            }
            BattleScene.Instance.OpponentImmortalVSEffect.SetActive(BattleScene.Instance.CurrentOpponentCard().CardInBattle.State.Equals("i"));
            if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.State.Equals("i"))
            {
                SoundMng.Instance.PlaySFX("jingle_vs_immortal", 1.0f);
            }
            ParticleSystem.EmissionModule emissionImmortalPlayer = BattleScene.Instance.PlayerImmortalVSEffect.GetComponent<ParticleSystem>().emission;
            emissionImmortalPlayer.enabled = BattleScene.Instance.CurrentPlayerCard().CardInBattle.State.Equals("i");

            ParticleSystem.EmissionModule emissionImmortalOpponent = BattleScene.Instance.OpponentImmortalVSEffect.GetComponent<ParticleSystem>().emission;
            emissionImmortalOpponent.enabled = BattleScene.Instance.CurrentOpponentCard().CardInBattle.State.Equals("i");

            // Runs inside the tracked arrival callback, so a StopProcess during the arrival also
            // prevents this hand-off.
            ShowPillzAndAttackTexts();
        }).uniqueId;
    }

    /// <summary>
    /// Chooses between the suspense HUD and the per-round text labels for showing pillz and attack,
    /// then moves on to exceptions (new sequence) or pre-reveal abilities.
    /// </summary>
    private static void ShowPillzAndAttackTexts()
    {
        // Computed from the stop flags and both current cards; in tune-out the attack shown is the
        // pill count rather than power times pills.
        bool isTuneOut = FightFXsUI.Instance.IsTuneOutVS(stoppedAbilities,
            BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());

        if(UseSuspense()) {
            // The suspense HUD owns the pillz and attack numbers, so the
            // per-round texts don't run.
            FX.VersusBegin(isTuneOut);

            // After 0.25 s the chain splits: the set-stage sequence goes to ShowExceptions and
            // skips the pre-reveal ability and bonus steps, while the older suspense flow goes
            // through them.
            versusTweenID = LeanTween.delayedCall(0.25f, () =>
            {
                versusTweenID = -1;
                if(NewSeq) ShowExceptions();
                else ApplyPreRevealAbilities();
            }).uniqueId;
            return;
        }

        // Text path without the suspense HUD: the pillz and attack groups of both sides become
        // visible before their values are filled in.
        BattleScene.Instance.PlayerPillzGroup.SetActive(true);
        BattleScene.Instance.OpponentPillzGroup.SetActive(true);
        BattleScene.Instance.PlayerAttackGroup.SetActive(true);
        BattleScene.Instance.OpponentAttackGroup.SetActive(true);

        // In tune-out, the normal attack label is hidden and the tune-out label and slash sprite
        // take its place on each side.
        BattleScene.Instance.PlayerAttackLabel.gameObject.SetActive(!isTuneOut);
        BattleScene.Instance.PlayerAttackTuneOutLabel.gameObject.SetActive(isTuneOut);
        BattleScene.Instance.PlayerAttackTuneOutSlashSprite.gameObject.SetActive(isTuneOut);
        BattleScene.Instance.OpponentAttackLabel.gameObject.SetActive(!isTuneOut);
        BattleScene.Instance.OpponentAttackTuneOutLabel.gameObject.SetActive(isTuneOut);
        BattleScene.Instance.OpponentAttackTuneOutSlashSprite.gameObject.SetActive(isTuneOut);

        // Alpha is set to 0 before each fade so every text animates from invisible to opaque over
        // 0.2 s.
        BattleScene.Instance.PlayerPillzText.alpha = 0f;
        AcuteTweens.AlphaText(BattleScene.Instance.PlayerPillzText, 1f, 0.2f);
        BattleScene.Instance.OpponentPillzText.alpha = 0f;
        AcuteTweens.AlphaText(BattleScene.Instance.OpponentPillzText, 1f, 0.2f);

        BattleScene.Instance.PlayerAttackText.alpha = 0f;
        AcuteTweens.AlphaText(BattleScene.Instance.PlayerAttackText, 1f, 0.2f);
        BattleScene.Instance.OpponentAttackText.alpha = 0f;
        AcuteTweens.AlphaText(BattleScene.Instance.OpponentAttackText, 1f, 0.2f);

        // The pillz text closes the bracket that the power text opens. The count starts at "0)"
        // when the free pillz index is above 0 and at "1)" otherwise.
        BattleScene.Instance.PlayerPillzText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0)" : "1)";
        BattleScene.Instance.PlayerPowerText.text = "(" + BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundPower.ToString();
        BattleScene.Instance.OpponentPillzText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0)" : "1)";
        BattleScene.Instance.OpponentPowerText.text = "(" + BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundPower.ToString();

        if(isTuneOut)
        {
            // The tune-out attack starts at the same count as the pillz text, 0 or 1.
            BattleScene.Instance.PlayerAttackText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0" : "1";
            BattleScene.Instance.OpponentAttackText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0" : "1";
        }
        else
        {
            // Without tune-out the starting attack is one pill's worth. Example: round power 7 and
            // free index 0 show "7"; a free index above 0 shows "0".
            BattleScene.Instance.PlayerAttackText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0" : BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundPower.ToString();
            BattleScene.Instance.OpponentAttackText.text = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? "0" : BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundPower.ToString();
        }

        // Text mode always continues to the pre-reveal abilities after a 0.25 s step stored in
        // versusTweenID.
        versusTweenID = LeanTween.delayedCall(0.25f, () =>
        {
            versusTweenID = -1;
            ApplyPreRevealAbilities();
        }).uniqueId;
    }

    private static void ApplyPreRevealAbilities()
    {
        //Apply PreReveal abilities
        if (BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle.InfiltratedClanID,
                true, BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability.AbilityData, BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed)
            && stoppedAbilities[0] == BattleScene.Instance.CurrentPlayerCard().IsAbilityStopAdvantage())
        {
            // An ability plays here when its data exists, its requirements are met for the card's
            // infiltrated clan and pillz, and its stop flag equals IsAbilityStopAdvantage. That
            // means it plays when neither is set, or when both are set.
            FightFXsUI.Instance.ShowPreRevealAbility(stoppedAbilities, true,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus);
        }

        if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle.InfiltratedClanID,
            false, BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability.AbilityData, BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed)
            && stoppedAbilities[2] == BattleScene.Instance.CurrentOpponentCard().IsAbilityStopAdvantage())
        {
            // The opponent's ability uses the same test with flag [2], and its effect is staggered
            // 0.35 s behind the player's.
            StaggerOppFx(() => FightFXsUI.Instance.ShowPreRevealAbility(stoppedAbilities, false,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus));
        }

        // Waits 0.1 s, then until 0.7 s have passed since the last HUD FX, before the bonuses.
        NextStep(0.7f, 0.10f, ApplyPreRevealBonuses);
    }

    private static void ApplyPreRevealBonuses()
    {
        // Apply PreReveal player bonuses
        if (BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle.InfiltratedClanID,
            true, BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus.AbilityData, BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed)
            && stoppedAbilities[1] == BattleScene.Instance.CurrentPlayerCard().IsBonusStopAdvantage())
        {
            // Same test as the abilities, with the bonus data and flag [1] compared to
            // IsBonusStopAdvantage.
            FightFXsUI.Instance.ShowPreRevealBonus(true, BattleMng.Instance.CurrentBattle.Player,
                BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());
        }

        // Apply PreReveal opponent bonuses
        if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle.InfiltratedClanID,
            false, BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus.AbilityData, BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed)
            && stoppedAbilities[3] == BattleScene.Instance.CurrentOpponentCard().IsBonusStopAdvantage())
        {
            // Opponent bonus with flag [3], staggered 0.35 s behind the player's effect.
            StaggerOppFx(() => FightFXsUI.Instance.ShowPreRevealBonus(false, BattleMng.Instance.CurrentBattle.Opponent,
                BattleScene.Instance.CurrentOpponentCard(), BattleScene.Instance.CurrentPlayerCard()));
        }

        // After this step comes ShowBlockedAbilities, paced with a 0.15 s idle delay and the 0.7 s
        // FX gap.
        NextStep(0.7f, 0.15f, ShowBlockedAbilities);
    }

    private static void ShowBlockedAbilities()
    {
        //Show Blocked abilities
        BattleScene.Instance.CurrentPlayerCard().CheckIfAbilityAndBonusBlocked(stoppedAbilities[0], stoppedAbilities[1]);
        // Both cards mark their blocked ability and bonus from the stop flags whatever HUD is in
        // use; the stamps below need the suspense HUD.
        BattleScene.Instance.CurrentOpponentCard().CheckIfAbilityAndBonusBlocked(stoppedAbilities[2], stoppedAbilities[3]);

        // Suspense stamps: a stopped inverted ability plays its own failure
        // FX instead of the flat stamp.
        if(NewUI.FightHud.SuspenseEnabled && NewUI.FightHud.Current != null)
        {
            // The HUD check here does not require FightHud.Enabled, unlike UseSuspense.
            CardInBattle playerBattle = BattleScene.Instance.CurrentPlayerCard().CardInBattle;
            CardInBattle opponentBattle = BattleScene.Instance.CurrentOpponentCard().CardInBattle;
            if(stoppedAbilities[0] || stoppedAbilities[1])
            {
                // && binds tighter than ||: the inverted-stop FX plays when a stopped ability is
                // inverted or a stopped bonus is inverted; any other stop gets the red "Stopped!"
                // stamp.
                if(stoppedAbilities[0] && IsInverted(playerBattle.Ability) || stoppedAbilities[1] && IsInverted(playerBattle.Bonus))
                    NewUI.FightHud.Current.FxStopInverted(true);
                else
                    NewUI.FightHud.Current.FxStamp(true, T._("Stopped!"), NewUI.StampColor.Red, 62f);
            }
            if(stoppedAbilities[2] || stoppedAbilities[3])
            {
                if(stoppedAbilities[2] && IsInverted(opponentBattle.Ability) || stoppedAbilities[3] && IsInverted(opponentBattle.Bonus))
                    NewUI.FightHud.Current.FxStopInverted(false);
                else
                    NewUI.FightHud.Current.FxStamp(false, T._("Stopped!"), NewUI.StampColor.Red, 62f);
            }

            // Copy feedback and special setup badges are shown only inside this suspense branch.
            FightFXsUI.Instance.ShowCopyFeedbacks(stoppedAbilities);

            FightFXsUI.Instance.ShowSpecialSetupBadges();
        }

        // Paced by NextStep with 0.25 s idle, then ShowPillz.
        NextStep(0.7f, 0.25f, ShowPillz);
    }

    // Damage shown before the pills: an overdose adds 2 (or shows its evo
    // damage, capped at 2, when nothing was added); a fury's -2 is left out.
    private static int PreFuryDamage(CardPrefab card)
    {
        // Example: RoundDamage 3 on an overdose shows 5; RoundDamage 0 on an overdose with evo
        // damage 4 shows 2; a fury card with RoundDamage 5 shows 3.
        int dmg = card.CardInBattle.RoundDamage;
        // The overdose test comes first, so a card that is both an overdose and a fury never has
        // the 2 taken off.
        if(card.IsOverdose()) return dmg <= 0 ? Mathf.Min(card.CardInBattle.GetEvo().Damages, 2) : dmg + 2;
        if(card.CardInBattle.IsFury) dmg -= 2;
        return dmg;
    }

    // Battle narration, only in the new sequence with a HUD present.
    private static void Say(string text) { if(NewSeq && FX != null) FX.Narrate(text); }
    /// <summary>
    /// Returns an empty name when the card or its battle data is missing, so narration built with
    /// it still formats.
    /// </summary>
    private static string Nm(CardPrefab c) => c != null && c.CardInBattle != null ? c.CardInBattle.Card.Name : "";

    // ---- Versus choreography (set-stage sequence) ----
    // Stops land right after the arrival; stats and the pill band follow,
    // then the final ATTACK lands.

    private static void ShowExceptions()
    {
        // Set-stage sequence only: narrates the matchup and each side's stops, marks blocked
        // parts, stamps them and schedules ShowFinalStats.
        CardPrefab playerCard = BattleScene.Instance.CurrentPlayerCard();
        CardPrefab opponentCard = BattleScene.Instance.CurrentOpponentCard();
        Say(string.Format(T._("{0} faces {1}."), Nm(playerCard), Nm(opponentCard)));
        SayStopped(playerCard, stoppedAbilities[0], stoppedAbilities[1]);
        SayStopped(opponentCard, stoppedAbilities[2], stoppedAbilities[3]);

        // These marks run before the stamps and do not depend on the HUD.
        playerCard.CheckIfAbilityAndBonusBlocked(stoppedAbilities[0], stoppedAbilities[1]);
        opponentCard.CheckIfAbilityAndBonusBlocked(stoppedAbilities[2], stoppedAbilities[3]);
        bool any = stoppedAbilities[0] || stoppedAbilities[1];
        bool any2 = stoppedAbilities[2] || stoppedAbilities[3];
        if(any) StopStamp(true, playerCard.CardInBattle, stoppedAbilities[0], stoppedAbilities[1]);
        // Example: both sides stopped gives duty 0.7, so the opponent's stamp lands 0.7 s after
        // the player's and the idle delay becomes 0.9 s; one side stopped gives 0.2 s; none gives
        // 0.05 s.
        float duty = any && any2 ? 0.7f : 0f; // stamp window per side when both are stopped
        // The delayed opponent stamp checks NewSeq again, because the HUD may have been turned off
        // during the 0.7 s wait and StopStamp uses FX.
        if(any2) LeanTween.delayedCall(duty, () => { if(NewSeq) StopStamp(false, opponentCard.CardInBattle, stoppedAbilities[2], stoppedAbilities[3]); });
        // NextStep still adds the 0.7 s gap after the last FX, so a late stamp pushes
        // ShowFinalStats back further.
        NextStep(0.7f, (any || any2) ? 0.20f + duty : 0.05f, ShowFinalStats);
    }

    /// <summary>
    /// Only the first matching case is narrated; with neither part stopped nothing is said.
    /// </summary>
    private static void SayStopped(CardPrefab c, bool ability, bool bonus)
    {
        if(ability && bonus) Say(string.Format(T._("{0}'s power and bonus are stopped."), Nm(c)));
        else if(ability) Say(string.Format(T._("{0}'s power is stopped."), Nm(c)));
        else if(bonus) Say(string.Format(T._("{0}'s bonus is stopped."), Nm(c)));
    }

    private static void StopStamp(bool isPlayer, CardInBattle card, bool abilityStopped, bool bonusStopped)
    {
        // Inverted-stop FX takes precedence and returns early, so a side never gets both the
        // inverted FX and the flat stamp.
        if(abilityStopped && IsInverted(card.Ability) || bonusStopped && IsInverted(card.Bonus))
        {
            FX.FxStopInverted(isPlayer);
            return;
        }
        FX.FxStamp(isPlayer, T._("Stopped!"), NewUI.StampColor.Red, 62f);
    }

    // Round power and pre-fury damages of both cards.
    private static void ShowFinalStats()
    {
        // Raises power and pre-fury damage on both duel cards and narrates them, then waits before
        // the pill band.
        CardPrefab playerCard = BattleScene.Instance.CurrentPlayerCard();
        CardPrefab opponentCard = BattleScene.Instance.CurrentOpponentCard();
        playerCard.RaiseRoundPower(playerCard.CardInBattle.RoundPower);
        opponentCard.RaiseRoundPower(opponentCard.CardInBattle.RoundPower);
        // PreFuryDamage leaves out the fury reduction here; ShowFuryFX later raises the damages to
        // the full RoundDamage.
        playerCard.RaiseRoundDamages(PreFuryDamage(playerCard));
        opponentCard.RaiseRoundDamages(PreFuryDamage(opponentCard));
        Say(string.Format(T._("{0}: Power {1}, Damage {2}. {3}: Power {4}, Damage {5}."),
            Nm(playerCard), playerCard.CardInBattle.RoundPower, PreFuryDamage(playerCard),
            Nm(opponentCard), opponentCard.CardInBattle.RoundPower, PreFuryDamage(opponentCard)));
        // Idle PillzLeadSeconds (0.45 s) and an FX gap of REVEAL_SPEED (0.6 s) before ShowPillz.
        NextStep(REVEAL_SPEED, PillzLeadSeconds, ShowPillz);
    }

    // Final ATTACK: the pills used on a tune-out, the round attack otherwise.
    private static int FinalAttack(bool isPlayer, bool tuneOut)
    {
        // Tune-out returns the pills used; otherwise RoundAttack, which can differ from power
        // times pills when something modified the attack.
        CardInBattle b = (isPlayer ? BattleScene.Instance.CurrentPlayerCard() : BattleScene.Instance.CurrentOpponentCard()).CardInBattle;
        return tuneOut ? b.PillzUsed : b.RoundAttack;
    }

    private static void LandFinalAttacks(bool tuneOut, int chainPad)
    {
        CardInBattle pb = BattleScene.Instance.CurrentPlayerCard().CardInBattle;
        CardInBattle ob = BattleScene.Instance.CurrentOpponentCard().CardInBattle;
        int playerA = FinalAttack(true, tuneOut);
        int opAtk = FinalAttack(false, tuneOut);
        // A side gets the "Final attack!" stamp when its final attack differs from power times
        // pills. Example: power 4 and 3 pills give 12; a RoundAttack of 15 triggers the stamp.
        // Tune-out never stamps.
        bool doubleP = !tuneOut && playerA != pb.RoundPower * pb.PillzUsed;
        bool doubleO = !tuneOut && opAtk != ob.RoundPower * ob.PillzUsed;

        BattleScene.Instance.PlayerAttackText.text = playerA.ToString();
        BattleScene.Instance.OpponentAttackText.text = opAtk.ToString();
        FX.VersusSetFinalAttacks(playerA, opAtk);
        // The third argument is true when the two attacks differ by no more than the opponent's
        // round power, the same closeness test used during the reveal.
        FX.VersusSetRatio(playerA, opAtk, Mathf.Abs(playerA - opAtk) <= ob.RoundPower);
        Say(string.Format(T._("Attack {0} against {1}."), playerA, opAtk));
        if(doubleP) FX.FxStamp(true, T._("Final attack!"), NewUI.StampColor.Gold, 0f);
        // As in ShowExceptions, a stamp on both sides delays the opponent's by 0.7 s and lengthens
        // the idle delay to 1.0 s; with no stamp the step waits BeatPause (0.4 s).
        float duty = doubleP && doubleO ? 0.7f : 0f;
        if(doubleO) LeanTween.delayedCall(duty, () => { if(NewSeq) FX.FxStamp(false, T._("Final attack!"), NewUI.StampColor.Gold, 0f); });
        // The set-stage sequence goes straight from here to fury; the post-reveal, perfect and
        // killshot steps are left out.
        NextStep(0.7f, (doubleP || doubleO) ? 0.30f + duty : BeatPause, ShowFuryFX);
    }

    /// <summary>
    /// The curve rises steeply from 0, overshoots to 1.06 at 62% of the way, dips to 0.985 at 82%
    /// and settles at 1.
    /// </summary>
    private static AnimationCurve CardThrowCurve => cardThrowCurve ?? (cardThrowCurve = new AnimationCurve(
        new Keyframe(0f, 0f, 0f, 3.2f), new Keyframe(0.62f, 1.06f), new Keyframe(0.82f, 0.985f), new Keyframe(1f, 1f)));

    // New-sequence hit: the winner's power becomes card shots at the loser's
    // card, its damage becomes life shots at the loser's avatar.
    private static void Volley()
    {
        // The winner is read from HasWonRound, so ties follow whatever that call decides.
        bool playerWon = BattleScene.Instance.CurrentPlayerCard().HasWonRound();
        CardPrefab winner = playerWon ? BattleScene.Instance.CurrentPlayerCard() : BattleScene.Instance.CurrentOpponentCard();
        CardPrefab loser = playerWon ? BattleScene.Instance.CurrentOpponentCard() : BattleScene.Instance.CurrentPlayerCard();
        // Power and damage are clamped at 0 so negative values cannot produce negative shot
        // counts.
        int power = Mathf.Max(0, winner.CardInBattle.RoundPower);
        int dmg = Mathf.Max(0, winner.CardInBattle.RoundDamage);
        // Example: power 7 and damage 3 give 4 card shots and 3 life shots; power 2 and damage 3
        // give 0 card shots and 3 life shots.
        int cardHits = Mathf.Max(0, power - dmg);
        int lifeHits = dmg;
        bool fire = winner.CardInBattle.IsFury;

        // Horizontal push direction from winner to loser; when the cards overlap it falls back to
        // world forward.
        Vector3 away = loser.transform.position - winner.transform.position;
        away.y = 0f;
        away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
        PlayerInBattleUI loserUI = playerWon ? BattleScene.Instance.OpponentInBattleUI : BattleScene.Instance.PlayerInBattleUI;
        // Knockback only starts when there are card shots, and VolleyShots checks for null before
        // using it.
        CardKnockback knock = cardHits > 0 ? CardKnockback.Begin(loser.gameObject, away) : null;
        Vector3 from = winner.transform.position;
        bool ko = IsFinalKO(playerWon);
        Color[] tint = ClanTint.For(winner.Card != null ? winner.Card.Clan : null);
        // Severity comes from the clamped damage and whether this hit ends the battle, and is
        // reused for every impact in the volley.
        CardImpactFX.Severity impact = CardImpactFX.SeverityFor(dmg, ko);

        // No card shots: the loser's card takes the impact before the life shots.
        float impactWait = 0f;
        // With no card shots the loser's card takes a single impact right away, and the life shots
        // wait for that impact's duration.
        if(cardHits == 0 && !NewUI.FightHud.AnimationsOff)
        {
            CardImpactFX.Play(loser, impact, from);
            PlayShotHit();
            impactWait = CardImpactFX.SecondsFor(impact);
        }
        // The wait is tracked in versusTweenID; with animations off impactWait stays 0 and the
        // shots start at once.
        if(impactWait > 0f)
        {
            versusTweenID = LeanTween.delayedCall(impactWait, () =>
            {
                versusTweenID = -1;
                VolleyShots(winner, loser, playerWon, power, dmg, cardHits, lifeHits, fire, away, loserUI, knock, from, ko, tint, impact);
            }).uniqueId;
            return;
        }
        VolleyShots(winner, loser, playerWon, power, dmg, cardHits, lifeHits, fire, away, loserUI, knock, from, ko, tint, impact);
    }

    private static void VolleyShots(CardPrefab winner, CardPrefab loser, bool playerWon, int power, int dmg, int cardHits, int lifeHits, bool fire, Vector3 away, PlayerInBattleUI loserUI, CardKnockback knock, Vector3 from, bool ko, Color[] tint, CardImpactFX.Severity impact)
    {
        // The first volley fires cardHits card shots and no life shots from the winner toward the
        // loser's card; the callback receives each shot's index.
        FX.FxVolley(from, loser.transform.position, !playerWon, cardHits, 0, fire, i =>
        {
            if(knock != null) knock.Hit();
            // First and last card shots land with a card impact.
            if((i == 0 || i == cardHits - 1) && !NewUI.FightHud.AnimationsOff)
                CardImpactFX.Play(loser, impact, from);
            // The hit sound plays on shots 0, 2, 4 and so on, so it sounds on every other shot.
            if(i % 2 == 0) PlayShotHit();
            // The hit card effect plays only on the last card shot, and which effect depends on
            // the winning side.
            if(i == cardHits - 1)
            {
                if(playerWon) loser.ShowOpponentHitCardEffect();
                else loser.ShowPlayerHitCardEffect();
            }
        }, null, () =>
        {
            // After the card shots the knockback ends and the loser flies home; the life volley
            // follows 0.672 s later, or 0.01 s when there were no card shots.
            if(knock != null) knock.End();
            SendLoserHome(loser, away);
            versusTweenID = LeanTween.delayedCall(cardHits > 0 ? 0.672f : 0.01f, () =>
            {
                versusTweenID = -1;
                // Slow motion only plays on a final knockout that still has life shots to fire.
                if(ko && lifeHits > 0) FX.KoSlowMotion();
                // The second volley fires lifeHits life shots with no card shots, starting from
                // the winner's position; a knockout passes 1.6 instead of 1 as its second-to-last
                // argument.
                FX.FxVolley(from, from, !playerWon, 0, lifeHits, fire, null, i =>
                {
                    // Each life shot removes exactly one life and applies a -1 delta, so after all
                    // shots the total matches the damage. Example: damage 3 gives three removals
                    // of 1.
                    loserUI.RemoveLife(1);
                    FX.LifeSeqApplyDelta(!playerWon, -1);
                    loserUI.HitAvatar();
                    FX.FxHeartLost(!playerWon);
                    if(i % 2 == 0) PlayShotHit();
                }, () => AfterVolley(winner, loser, playerWon, dmg), ko ? 1.6f : 1f, tint);
            }).uniqueId;
        }, 1f, tint);
    }

    // Card-level hit reaction on the loser's card, sized by the winner's damage.
    private static void ClassicHitImpact(bool playerWon)
    {
        // Classic path only (from HitLoserCard); skipped with animations off or when either card
        // or the winner's battle data is missing.
        if(NewUI.FightHud.AnimationsOff) return;
        CardPrefab winCard = playerWon ? BattleScene.Instance.CurrentPlayerCard() : BattleScene.Instance.CurrentOpponentCard();
        CardPrefab loseCard = playerWon ? BattleScene.Instance.CurrentOpponentCard() : BattleScene.Instance.CurrentPlayerCard();
        if(winCard == null || loseCard == null || winCard.CardInBattle == null) return;
        int dmg = Mathf.Max(0, winCard.CardInBattle.RoundDamage);
        CardImpactFX.Play(loseCard, CardImpactFX.SeverityFor(dmg, IsFinalKO(playerWon)),
            winCard.transform.position);
    }

    private static void PlayShotHit()
    {
        SoundMng.Instance.PlaySFXAny(new[] { "round_hit1", "round_hit2", "round_hit3" });
    }

    private static bool IsFinalKO(bool playerWon)
    {
        // True only when the result is loaded, no extra round follows, and the loser's life in the
        // result is 0 or less.
        var r = BattleMng.Instance.CurrentBattle.Result;
        return r != null && !BattleMng.Instance.CurrentBattle.GoToExtraRound()
            && (playerWon ? r.OpponentInBattle.Life : r.PlayerInBattle.Life) <= 0;
    }

    // The loser's card flies off past its owner's avatar, then comes back
    // into its grid slot from the screen edge.
    private static void SendLoserHome(CardPrefab loser, Vector3 away)
    {
        // Fury and power/damage displays are cleared before the card leaves.
        loser.HideFury();
        loser.ResetPowerAndDamages();
        bool isPlayer = loser.CardInBattle != null && loser.CardInBattle.IsPlayerCard;
        Camera cam = Camera.main;
        // Without a camera the screen-based path cannot be built, so the card is sent back 6 units
        // along the push direction instead.
        if(cam == null)
        {
            loser.SendBackSpent(away * 6f);
            return;
        }
        // Screen points are turned into world points on a plane facing the camera through the
        // card, so the flight stays at the card's depth.
        Plane plane = new Plane(-cam.transform.forward, loser.transform.position);
        Vector3 World(Vector2 screen)
        {
            Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            float dist;
            // If the ray misses the plane, the card's current position is used as the world point.
            if(!plane.Raycast(ray, out dist)) return loser.transform.position;
            return ray.GetPoint(dist);
        }
        Vector2 cardScreen = cam.WorldToScreenPoint(loser.transform.position);
        Vector2 slotScreen = cam.WorldToScreenPoint(loser.transform.parent != null ? loser.transform.parent.position : loser.transform.position);
        Vector2 avatar;
        // Without an avatar point from the HUD, the player's card heads for the bottom-right
        // corner (90% of width, y 0) and the opponent's for the top-left (10% of width, full
        // height).
        if(FX == null || !FX.TryGetAvatarScreenPoint(isPlayer, out avatar))
            avatar = isPlayer ? new Vector2(Screen.width * 0.9f, 0f) : new Vector2(Screen.width * 0.1f, Screen.height);
        Vector2 dir = avatar - cardScreen;
        // When the avatar sits on the card's screen point, the direction falls back to straight
        // down for the player and straight up for the opponent.
        dir = dir.sqrMagnitude > 1f ? dir.normalized : isPlayer ? Vector2.down : Vector2.up;
        // The exit point lies past the avatar by 60% of screen height; on a 1080-pixel screen that
        // is 648 pixels beyond it.
        Vector2 exit = avatar + dir * Screen.height * 0.6f;
        // The card comes back from off screen in its slot's column: 35% of screen height below the
        // bottom for the player, 35% above the top for the opponent.
        Vector2 back = new Vector2(slotScreen.x, isPlayer ? -Screen.height * 0.35f : Screen.height * 1.35f);
        loser.ExitAndReturnSpent(World(exit), World(back));
    }

    private static void AfterVolley(CardPrefab winner, CardPrefab loser, bool playerWon, int dmg)
    {
        // Positive damage spawns a red "-N" counter on the loser's side; zero damage shows "No
        // damage" instead.
        if(dmg > 0) FightFXsUI.Instance.SpawnCounterText("-" + dmg,
            !playerWon, true, FightFXsUI.TEXT_COLOR.HIT_LIFE, !playerWon, 3f);
        else FX.FxDeltaCounter(!playerWon, true, T._("No damage"), FightFXsUI.TEXT_COLOR.HIT_LIFE, null);

        // Only the player's win with damage shakes the screen at this point.
        if(dmg > 0 && playerWon) FX.FxShake(false);

        // Post-hit bonuses are shown for the winner's side, aimed at the loser's in-battle UI.
        if(playerWon)
        {
            FightFXsUI.Instance.ShowPostHitBonus(stoppedAbilities, BattleScene.Instance.OpponentInBattleUI,
                BattleMng.Instance.CurrentBattle.Player, winner);
        }
        else
        {
            FightFXsUI.Instance.ShowPostHitBonus(stoppedAbilities, BattleScene.Instance.PlayerInBattleUI,
                BattleMng.Instance.CurrentBattle.Opponent, winner);
        }

        // Without a knockout the board return starts 0.35 s after this step.
        float returnDelay = 0.35f;
        bool ko = IsFinalKO(playerWon);
        Say(dmg > 0 ? string.Format(T._("{0} deals {1} damage to {2}."), Nm(winner), dmg, Nm(loser))
                    : string.Format(T._("{0} deals no damage."), Nm(winner)));
        // The player-damage sound is skipped on a knockout, which plays its own finisher.
        if(playerWon && !ko) SoundMng.Instance.PlaySFX("round_last_damage_on_opponent", 1f);

        if(ko)
        {
            // K.O. finisher from the winner's clan emblem.
            Clan clan = winner.Card != null ? winner.Card.Clan : null;
            Color[] tint = ClanTint.For(clan);
            // The large clan sprite is passed only when the winner's clan sprite is currently the
            // low-resolution one for that clan; otherwise null is passed.
            Sprite bigClanSprite = clan != null && winner.ClanSprite != null && winner.ClanSprite.sprite == ClansMng.Instance.GetClanSpriteLow(clan, false)
                ? ClansMng.Instance.GetClanSprite(clan, false) : null;
            // The ultra finisher runs only when the HUD says it applies, and its return value is
            // used as its duration.
            float finisher = FX.UltraFinisherApplies ? FX.FxUltraFinisher(winner.ClanSprite, bigClanSprite, !playerWon, tint, FX.KoFinale) : 0f;
            if(finisher <= 0f)
            {
                // A duration of 0 or less falls back to the boomerang finisher, which runs the
                // K.O. stamp and the finale when it completes.
                finisher = FX.FxKOBoomerang(winner.ClanSprite, bigClanSprite, !playerWon, tint, () =>
                {
                    FX.FxKO(!playerWon, 1.6f);
                    FX.KoFinale();
                });
            }
            Say(T._("K.O.!") + " " + string.Format(T._("{0} has no life left."),
                playerWon ? BattleMng.Instance.CurrentBattle.Opponent.Name : BattleMng.Instance.CurrentBattle.Player.Name));
            // The return waits for the finisher plus 0.1 s and never less than 1.099 s. Example: a
            // finisher of 2.0 s gives 2.1 s; one of 0.5 s gives 1.099 s.
            returnDelay = Mathf.Max(finisher + 0.1f, 1.099f);
        }

        // Stored in versusTweenID so StopProcess can cancel the return to the board.
        versusTweenID = LeanTween.delayedCall(returnDelay, () =>
        {
            versusTweenID = -1;
            ReturnToBoard(winner, loser);
        }).uniqueId;
    }

    private static void ReturnToBoard(CardPrefab winner, CardPrefab loser)
    {
        // The winner is cleared and sent home here; the loser was already sent home during the
        // volley.
        winner.HideFury();
        winner.SendHomeSpent();
        winner.ResetPowerAndDamages();
        // Both sides' cards fade their duel veil over 0.35 s; null entries are skipped.
        foreach(CardPrefab card in BattleScene.Instance.PlayerCards)
        {
            if(card != null) card.FadeOutDuelVeil(0.35f);
        }
        foreach(CardPrefab card in BattleScene.Instance.OpponentCards)
        {
            if(card != null) card.FadeOutDuelVeil(0.35f);
        }
        // Moves the cards group back to local Z -1, undoing the +5 lift from ShowVSCards over the
        // same 0.25 s.
        LeanTween.moveLocalZ(BattleScene.Instance.CardsGroup.gameObject, -1f, 0.25f).setEase(LeanTweenType.easeInOutQuad);
        // HideLoserCard runs after PillzLeadSeconds (0.45 s) as a tracked step.
        versusTweenID = LeanTween.delayedCall(PillzLeadSeconds, () =>
        {
            versusTweenID = -1;
            HideLoserCard();
        }).uniqueId;
    }

    private static bool IsInverted(Ability ability)
    {
        // Returns false for a missing ability or missing data, so a stopped part without data gets
        // the flat stamp.
        return ability != null && ability.AbilityData != null && ability.AbilityData.IsInverted;
    }

    private static void ShowPillz()
    {
        bool isTuneOut = FightFXsUI.Instance.IsTuneOutVS(stoppedAbilities,
            BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());
        // Power and pre-fury damage are raised again here, since the older flows reach ShowPillz
        // without ShowFinalStats.
        int playerPower = BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundPower;
        BattleScene.Instance.CurrentPlayerCard().RaiseRoundPower(playerPower);
        int opponentPower = BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundPower;
        BattleScene.Instance.CurrentOpponentCard().RaiseRoundPower(opponentPower);
        BattleScene.Instance.CurrentPlayerCard().RaiseRoundDamages(PreFuryDamage(BattleScene.Instance.CurrentPlayerCard()));
        BattleScene.Instance.CurrentOpponentCard().RaiseRoundDamages(PreFuryDamage(BattleScene.Instance.CurrentOpponentCard()));
        int playerPillz = BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed;
        int opponentPillz = BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed;

        // With the suspense HUD, the bet is narrated (narration itself only runs in the new
        // sequence) and the pill band takes over.
        if(UseSuspense())
        {
            CardInBattle playerBattle = BattleScene.Instance.CurrentPlayerCard().CardInBattle;
            CardInBattle opponentBattle = BattleScene.Instance.CurrentOpponentCard().CardInBattle;
            Say(string.Format(T._("You bet {0} pillz{1}, your opponent {2}{3}."),
                playerPillz, playerBattle.IsFury ? " + " + T._("Fury") : "",
                opponentPillz, opponentBattle.IsFury ? " + " + T._("Fury") : ""));
            ShowPillzSuspense(isTuneOut, playerPower, opponentPower, playerPillz, opponentPillz);
            return;
        }

        // Classic: player pills pop one by one, counting the attack up.
        for(int n = 0; n < playerPillz; n++)
        {
            // j is the 1-based pill number, copied per iteration so each delayed call keeps its
            // own value.
            int j = n + 1;
            // Pills start 0.15 s apart: pill n at 0.15 × n seconds.
            LeanTween.delayedCall(0.15f * n, () =>
            {
                GameObject pill;
                // With a free pillz index of 0 the first pill returns early, so neither a pill nor
                // its text update appears for j = 1; the starting text already shows one pill.
                if(j == 1)
                {
                    // The first pill only shows when it is a free one.
                    if(SettingsMng.Instance.CurrentFreePillzIndex <= 0) return;
                    pill = GameObject.Instantiate(BattleScene.Instance.FreePillzPrefab, BattleScene.Instance.PlayerVSCardPos, false);
                }
                else pill = GameObject.Instantiate(BattleScene.Instance.PillzPrefab, BattleScene.Instance.PlayerVSCardPos, false);
                pill.transform.localScale = new Vector3(0.63f, 0.63f, 0.63f);
                pill.transform.position += new Vector3(-0.5f, 1f, 1.5f);
                pill.transform.rotation = Quaternion.Euler(0f, 155f, 0f);
                // Texts update PillzLeadSeconds (0.45 s) after the pill spawns. Example: power 5
                // and 3 pills with free index 0 show attack 10 and then 15, pillz "2)" and "3)".
                LeanTween.delayedCall(PillzLeadSeconds, () =>
                {
                    BattleScene.Instance.PlayerAttackText.text = isTuneOut ? j.ToString() : (playerPower * j).ToString();
                    BattleScene.Instance.PlayerAttackText.GetComponent<BounceEffect>().Bounce(false, 0.1f, 0f);
                    BattleScene.Instance.PlayerPillzText.text = j.ToString() + ")";
                    SoundMng.Instance.PlaySFX("battle_spawning_pillz", 1f);
                });
                // Each spawned pill is destroyed 1 s after it appears.
                LeanTween.delayedCall(1f, () => GameObject.Destroy(pill));
            });
        }

        // Then the opponent's pills, each taken off its counter.
        versusTweenID = LeanTween.delayedCall(0.5f + playerPillz * 0.15f, () =>
        {
            // The opponent's pills start 0.5 + 0.15 × player pills seconds after the player's;
            // with 3 player pills that is 0.95 s.
            versusTweenID = -1;
            for(int n = 0; n < opponentPillz; n++)
            {
                int k = n + 1;
                LeanTween.delayedCall(0.15f * n, () =>
                {
                    GameObject pill;
                    if(k == 1)
                    {
                        if(SettingsMng.Instance.CurrentFreePillzIndex <= 0) return;
                        pill = GameObject.Instantiate(BattleScene.Instance.FreePillzPrefab, BattleScene.Instance.OpponentVSCardPos, false);
                    }
                    else pill = GameObject.Instantiate(BattleScene.Instance.PillzPrefab, BattleScene.Instance.OpponentVSCardPos, false);
                    pill.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
                    pill.transform.position += new Vector3(0.5f, 1f, 1f);
                    pill.transform.rotation = Quaternion.Euler(0f, 345f, 0f);
                    LeanTween.delayedCall(PillzLeadSeconds, () =>
                    {
                        BattleScene.Instance.OpponentAttackText.text = isTuneOut ? k.ToString() : (opponentPower * k).ToString();
                        BattleScene.Instance.OpponentAttackText.GetComponent<BounceEffect>().Bounce(false, 0.1f, 0f);
                        BattleScene.Instance.OpponentPillzText.text = k.ToString() + ")";
                        SoundMng.Instance.PlaySFX("battle_spawning_pillz", 1f);
                        // Each opponent pill after the first also takes one pill off the
                        // opponent's in-battle counter.
                        BattleScene.Instance.OpponentInBattleUI.RemovePillz(1);
                    });
                    LeanTween.delayedCall(1f, () => GameObject.Destroy(pill));
                });
            }
            // Post-reveal abilities follow 0.5 + 0.15 × opponent pills seconds after the
            // opponent's pills start.
            versusTweenID = LeanTween.delayedCall(0.5f + opponentPillz * 0.15f, () =>
            {
                versusTweenID = -1;
                ApplyPostRevealAbilities();
            }).uniqueId;
        }).uniqueId;
    }

    private static void ApplyPostRevealAbilities()
    {
        // The opponent's pillz condition is refreshed only now that its pills are revealed.
        BattleScene.Instance.CurrentOpponentCard().RefreshPillzPlayedConditionInVersus();
        if(UseSuspense())
        {
            bool isTuneOut = FightFXsUI.Instance.IsTuneOutVS(stoppedAbilities,
                BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());
            CardInBattle pb = BattleScene.Instance.CurrentPlayerCard().CardInBattle;
            CardInBattle ob = BattleScene.Instance.CurrentOpponentCard().CardInBattle;
            // The suspense path passes numbers: pills used in tune-out, power times pills
            // otherwise. Example: power 4 and 3 pills load 12.
            FightFXsUI.Instance.LoadPlayersAttacks(isTuneOut ? pb.PillzUsed : pb.RoundPower * pb.PillzUsed,
                isTuneOut ? ob.PillzUsed : ob.RoundPower * ob.PillzUsed);
        }
        else
        {
            // Without the suspense HUD the attacks are taken from the attack texts built during
            // the pill reveal.
            FightFXsUI.Instance.LoadPlayersAttacks(BattleScene.Instance.PlayerAttackText, BattleScene.Instance.OpponentAttackText);
        }
        // Attack-modifying stops are applied after the base attacks are loaded and before the
        // post-reveal abilities play.
        FightFXsUI.Instance.ApplyAttackModificationStops(stoppedAbilities, BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());

        if (BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle.InfiltratedClanID,
                true, BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability.AbilityData, BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed)
            && stoppedAbilities[0] == BattleScene.Instance.CurrentPlayerCard().IsAbilityStopAdvantage())
        {
            FightFXsUI.Instance.ShowPostRevealAbility(stoppedAbilities, true,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus);
        }

        if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle.InfiltratedClanID,
                false, BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability.AbilityData, BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed)
            && stoppedAbilities[2] == BattleScene.Instance.CurrentOpponentCard().IsAbilityStopAdvantage())
        {
            StaggerOppFx(() => FightFXsUI.Instance.ShowPostRevealAbility(stoppedAbilities, false,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle,
                BattleScene.Instance.CurrentOpponentCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Ability,
                BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus));
        }

        // Bonuses follow with a 0.1 s idle delay and the 0.7 s FX gap.
        NextStep(0.7f, 0.1f, ApplyPostRevealBonuses);
    }

    private static void ApplyPostRevealBonuses()
    {
        if (BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().CardInBattle.InfiltratedClanID,
                true, BattleScene.Instance.CurrentPlayerCard().CardInBattle.Bonus.AbilityData, BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed)
            && stoppedAbilities[1] == BattleScene.Instance.CurrentPlayerCard().IsBonusStopAdvantage())
        {
            // Post-reveal bonuses also receive both attack texts, in winner-side order: own text
            // first, then the other side's.
            FightFXsUI.Instance.ShowPostRevealBonus(true, BattleScene.Instance.PlayerInBattleUI, BattleMng.Instance.CurrentBattle.Player,
                BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard(),
                BattleScene.Instance.PlayerAttackText, BattleScene.Instance.OpponentAttackText);
        }

        if (BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus.AbilityData != null
            && AbilityFeedbackHandler.IsAbilityRequirementsMet(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentOpponentCard().CardInBattle.InfiltratedClanID,
                false, BattleScene.Instance.CurrentOpponentCard().CardInBattle.Bonus.AbilityData, BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed)
            && stoppedAbilities[3] == BattleScene.Instance.CurrentOpponentCard().IsBonusStopAdvantage())
        {
            StaggerOppFx(() => FightFXsUI.Instance.ShowPostRevealBonus(false, BattleScene.Instance.OpponentInBattleUI, BattleMng.Instance.CurrentBattle.Opponent,
                BattleScene.Instance.CurrentOpponentCard(), BattleScene.Instance.CurrentPlayerCard(),
                BattleScene.Instance.OpponentAttackText, BattleScene.Instance.PlayerAttackText));
        }

        // Settle the final attacks once the bonuses have played.
        NextStep(0.7f, 0.5f, () =>
        {
            // Runs after a 0.5 s idle delay and the FX gap, so the settled attacks replace any
            // values the bonuses showed.
            bool isTuneOut = FightFXsUI.Instance.IsTuneOutVS(stoppedAbilities,
                BattleScene.Instance.CurrentPlayerCard(), BattleScene.Instance.CurrentOpponentCard());
            CardInBattle pb = BattleScene.Instance.CurrentPlayerCard().CardInBattle;
            CardInBattle ob = BattleScene.Instance.CurrentOpponentCard().CardInBattle;
            // Same rule as FinalAttack: pills used in tune-out, RoundAttack otherwise.
            int playerAttack = isTuneOut ? pb.PillzUsed : pb.RoundAttack;
            int opponentAttack = isTuneOut ? ob.PillzUsed : ob.RoundAttack;
            BattleScene.Instance.PlayerAttackText.text = playerAttack.ToString();
            BattleScene.Instance.OpponentAttackText.text = opponentAttack.ToString();
            if(UseSuspense())
            {
                // The HUD gets the settled attacks and the closeness flag, the gap compared with
                // the opponent's round power.
                FX.VersusSetFinalAttacks(playerAttack, opponentAttack);
                FX.VersusSetRatio(playerAttack, opponentAttack, Mathf.Abs(playerAttack - opponentAttack) <= ob.RoundPower);
            }
            versusTweenID = -1;
            // Called straight from the NextStep callback, which had already reset versusTweenID.
            ShowPerfect();
        });
    }

    private static void ShowPerfect()
    {
        bool shown = false;
        // The test is asked with the player's win flag; when it passes, the HUD shows a flair or
        // the text path spawns fading text.
        if(AbilityFeedbackHandler.IsPerfectPillz(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().HasWonRound()))
        {
            if(UseSuspense()) FX.FxFlair(T._("PERFECT"));
            else FightFXsUI.Instance.SpawnFadingTextFromWorldPosition("PERFECT", true, FightFXsUI.TEXT_COLOR.PERFECT, Vector3.zero, 1f, 4f, true);
            shown = true;
        }
        // A shown flair gets 1 s before the next check; otherwise, or with animations off, it
        // moves on after 0.1 s.
        versusTweenID = LeanTween.delayedCall(shown && !NewUI.FightHud.AnimationsOff ? 1f : 0.1f, () => ShowKillshot()).uniqueId;
    }

    private static void ShowKillshot()
    {
        bool shown = false;
        if(AbilityFeedbackHandler.IsKillshot(BattleMng.Instance.CurrentBattle, BattleScene.Instance.CurrentPlayerCard().HasWonRound()))
        {
            if(UseSuspense()) FX.FxFlair(T._("KILLSHOT"));
            else FightFXsUI.Instance.SpawnFadingTextFromWorldPosition("KILLSHOT", true, FightFXsUI.TEXT_COLOR.PERFECT, Vector3.zero, 1f, 4f, true);
            shown = true;
        }
        // Same pacing as ShowPerfect, then the fury step.
        versusTweenID = LeanTween.delayedCall(shown && !NewUI.FightHud.AnimationsOff ? 1f : 0.1f, () => ShowFuryFX()).uniqueId;
    }

    private static void ShowFuryFX()
    {
        // Fury costs pillz from the in-battle counter, and the damage display rises to the full
        // RoundDamage, including the fury part left out by PreFuryDamage.
        if(BattleScene.Instance.CurrentPlayerCard().CheckIfShowFury())
        {
            BattleScene.Instance.PlayerInBattleUI.RemovePillz(BattleMng.Instance.GetFuryCost());
            // The player's pillz sequence is lowered only when it was not already prepaid; the
            // opponent's is lowered without that check.
            if(UseSuspense() && !FX.PillzSeqPrepaid(true))
                FX.PillzSeqApplyDelta(true, -BattleMng.Instance.GetFuryCost());
            BattleScene.Instance.CurrentPlayerCard().RaiseRoundDamages(BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundDamage);
            if(UseSuspense())
            {
                FX.VersusFury(true);
                FX.FxFuryDelta(true);
            }
        }
        if(BattleScene.Instance.CurrentOpponentCard().CheckIfShowFury())
        {
            // The opponent's fury adds a shake and a tip sound with the suspense HUD, which the
            // player's fury does not.
            BattleScene.Instance.OpponentInBattleUI.RemovePillz(BattleMng.Instance.GetFuryCost());
            if(UseSuspense())
                FX.PillzSeqApplyDelta(false, -BattleMng.Instance.GetFuryCost());
            BattleScene.Instance.CurrentOpponentCard().RaiseRoundDamages(BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundDamage);
            if(UseSuspense())
            {
                FX.VersusFury(false);
                FX.FxFuryDelta(false);
                FX.FxShake(true);
                SoundMng.Instance.PlaySFX("teambattles_tip", 1f);
            }
        }
        // Fury always hands straight on to the overdose step with no delay.
        ShowOverdoseFX();
    }

    private static void ShowOverdoseFX()
    {
        if(BattleScene.Instance.CurrentPlayerCard().CheckIfShowOverdose() && UseSuspense())
            FX.FxOverdoseDelta(true);
        if(BattleScene.Instance.CurrentOpponentCard().CheckIfShowOverdose() && UseSuspense())
            FX.FxOverdoseDelta(false);
        // Both damage displays are raised to RoundDamage whether or not either card shows an
        // overdose.
        BattleScene.Instance.CurrentPlayerCard().RaiseRoundDamages(BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundDamage);
        BattleScene.Instance.CurrentOpponentCard().RaiseRoundDamages(BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundDamage);
        // No delay here either; fury, overdose and the dialog step run in the same frame.
        ShowSmallDialogs();
    }

    private static void ShowSmallDialogs()
    {
        // Only the side with the higher attack bounces; a tie bounces neither.
        int playerAttack = BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundAttack;
        int opponentAttack = BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundAttack;
        if(playerAttack > opponentAttack)
            BattleScene.Instance.PlayerAttackText.GetComponent<BounceEffect>().Bounce(false, 0.1f, 0f);
        else if(playerAttack < opponentAttack)
            BattleScene.Instance.OpponentAttackText.GetComponent<BounceEffect>().Bounce(false, 0.1f, 0f);

        // The pillz groups and slash sprites are hidden; the attack groups stay until HideAttack
        // fades them.
        BattleScene.Instance.PlayerPillzGroup.SetActive(false);
        BattleScene.Instance.PlayerAttackTuneOutSlashSprite.gameObject.SetActive(false);
        BattleScene.Instance.OpponentPillzGroup.SetActive(false);
        BattleScene.Instance.OpponentAttackTuneOutSlashSprite.gameObject.SetActive(false);

        if(UseSuspense())
        {
            // The winner comes from HasWonRound and a tie from equal RoundAttack, so a tie still
            // has a winner for the stamp and the sound.
            bool won = BattleScene.Instance.CurrentPlayerCard().HasWonRound();
            bool tie = BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundAttack == BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundAttack;
            // A tie-break counts when either player has one, as checked by AbilityFeedbackHandler.
            bool tieBreak = tie && (AbilityFeedbackHandler.HasTieBreak(BattleMng.Instance.CurrentBattle.Player) || AbilityFeedbackHandler.HasTieBreak(BattleMng.Instance.CurrentBattle.Opponent));
            // In the new sequence a tie gets no "Tie" stamp; only a tie-break stamps, on the
            // winner's side.
            if(tie && NewSeq)
            {
                if(tieBreak) FX.FxStamp(won, T._("TIE-BREAK!"), NewUI.StampColor.Gold, 0f);
            }
            else if(tie)
            {
                // Older suspense flow: a centre "Tie" stamp shows first, and any tie-break verdict
                // follows 0.5 s later.
                FX.FxCenterStamp(T._("Tie"), NewUI.StampColor.White, null);
                if(tieBreak)
                {
                    LeanTween.delayedCall(0.5f, () =>
                    {
                        // The delayed tie-break checks the HUD again, since it is not stored in
                        // versusTweenID and can fire after the HUD is gone.
                        if(!UseSuspense()) return;
                        FX.FxStamp(won, T._("TIE-BREAK!"), NewUI.StampColor.Gold, 0f);
                        FX.FxFlair(T._("TIE-BREAK!"));
                        FX.VersusVerdict(won);
                        FX.FxShake(true);
                        SoundMng.Instance.PlaySFX(won ? "round_won" : "round_lost", 1f);
                    });
                }
            }

            // New sequence narrates the tie or win, then always shakes and plays the won or lost
            // sound.
            if(NewSeq)
            {
                CardPrefab winCard = won ? BattleScene.Instance.CurrentPlayerCard() : BattleScene.Instance.CurrentOpponentCard();
                if(tie)
                    Say(string.Format(tieBreak ? T._("Equal attacks: {0} takes the round with a Tie-break.") : T._("Equal attacks: {0} takes the round."), Nm(winCard)));
                else
                    Say(string.Format(T._("{0} wins the round."), Nm(winCard)));
                FX.FxShake(true);
                SoundMng.Instance.PlaySFX(won ? "round_won" : "round_lost", 1f);
            }
            else if(!tieBreak)
            {
                // Reached in the older flow when there is no tie-break, so a plain tie also gets
                // its verdict here at once.
                FX.VersusVerdict(won);
                FX.FxShake(true);
                SoundMng.Instance.PlaySFX(won ? "round_won" : "round_lost", 1f);
            }
        }
        else
        {
            // Without the suspense HUD both small dialogs become visible at full alpha before
            // their texts are set.
            BattleScene.Instance.PlayerSmallDialogText.alpha = 1f;
            BattleScene.Instance.OpponentSmallDialogText.alpha = 1f;
            BattleScene.Instance.PlayerSmallDialogText.gameObject.SetActive(true);
            BattleScene.Instance.OpponentSmallDialogText.gameObject.SetActive(true);
            // The winner's side says "Let's go!" and the loser's "Damn...".
            BattleScene.Instance.PlayerSmallDialogText.text = BattleScene.Instance.CurrentPlayerCard().HasWonRound() ? T._("Let's go!") : T._("Damn...");
            BattleScene.Instance.OpponentSmallDialogText.text = BattleScene.Instance.CurrentPlayerCard().HasWonRound() ? T._("Damn...") : T._("Let's go!");
        }

        // Particle emission stops on both immortal effects; the objects themselves stay active
        // until ShowAllCards.
        ParticleSystem.EmissionModule emissionImmortalPlayer = BattleScene.Instance.PlayerImmortalVSEffect.GetComponent<ParticleSystem>().emission;
        emissionImmortalPlayer.enabled = false;
        ParticleSystem.EmissionModule emissionImmortalOpponent = BattleScene.Instance.OpponentImmortalVSEffect.GetComponent<ParticleSystem>().emission;
        emissionImmortalOpponent.enabled = false;

        // The lost sound plays whenever the player's life in the result is below the opponent's,
        // whoever won this round.
        if(BattleMng.Instance.CurrentBattle.Result != null && BattleMng.Instance.CurrentBattle.Result.PlayerInBattle.Life < BattleMng.Instance.CurrentBattle.Result.OpponentInBattle.Life)
            SoundMng.Instance.PlaySFX("teambattles_matelost", 1f);

        // Tracked 0.5 s step into the hit.
        versusTweenID = LeanTween.delayedCall(0.5f, () =>
        {
            versusTweenID = -1;
            var result = BattleMng.Instance.CurrentBattle.Result;
            bool ko = result != null && !BattleMng.Instance.CurrentBattle.GoToExtraRound()
                && (result.OpponentInBattle.Life <= 0 || result.PlayerInBattle.Life <= 0);
            // The K.O. flair here is only for the older suspense flow; the new sequence shows its
            // knockout in AfterVolley.
            if(UseSuspense() && ko && !NewSeq)
            {
                FX.FxFlair(T._("K.O.!"));
                FX.FxShake(true);
            }
            // HitLoserCard runs for every presentation; it picks the volley or the classic jump
            // there.
            HitLoserCard();
        }).uniqueId;
    }

    /// <summary>
    /// Each element fades to 0 over 0.2 s and is deactivated only when its fade completes.
    /// </summary>
    private static void HideAttack()
    {
        AcuteTweens.AlphaText(BattleScene.Instance.PlayerSmallDialogText, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.PlayerSmallDialogText.gameObject.SetActive(false));
        AcuteTweens.AlphaText(BattleScene.Instance.OpponentSmallDialogText, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.OpponentSmallDialogText.gameObject.SetActive(false));
        AcuteTweens.AlphaText(BattleScene.Instance.PlayerAttackText, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.PlayerAttackGroup.SetActive(false));
        AcuteTweens.AlphaText(BattleScene.Instance.OpponentAttackText, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.OpponentAttackGroup.SetActive(false));
    }

    private static void HitLoserCard()
    {
        // The HUD's versus view closes as the hit starts, before the volley or the jump.
        if(UseSuspense()) FX.VersusEnd(0);
        HideAttack();

        // Only protection and block sprites that are active fade out; each is deactivated when its
        // fade ends.
        if(BattleScene.Instance.ProtectedPlayerAttackSprite.gameObject.activeSelf)
            AcuteTweens.AlphaSpriteRenderer(BattleScene.Instance.ProtectedPlayerAttackSprite, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.ProtectedPlayerAttackSprite.gameObject.SetActive(false));
        if(BattleScene.Instance.BlockedPlayerAttackSprite.gameObject.activeSelf)
            AcuteTweens.AlphaSpriteRenderer(BattleScene.Instance.BlockedPlayerAttackSprite, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.BlockedPlayerAttackSprite.gameObject.SetActive(false));
        if(BattleScene.Instance.ProtectedOpponentAttackSprite.gameObject.activeSelf)
            AcuteTweens.AlphaSpriteRenderer(BattleScene.Instance.ProtectedOpponentAttackSprite, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.ProtectedOpponentAttackSprite.gameObject.SetActive(false));
        if(BattleScene.Instance.BlockedOpponentAttackSprite.gameObject.activeSelf)
            AcuteTweens.AlphaSpriteRenderer(BattleScene.Instance.BlockedOpponentAttackSprite, 0f, 0.2f).setOnComplete(() => BattleScene.Instance.BlockedOpponentAttackSprite.gameObject.SetActive(false));

        // The VS animation object is turned off whichever path follows.
        BattleScene.Instance.VSAnim.SetActive(false);

        // The new sequence returns after the volley, so none of the classic steps below, including
        // the tracked HideLoserCard step, are scheduled; ReturnToBoard schedules it instead.
        if(NewSeq)
        {
            Volley();
            return;
        }

        // Classic: the winner jumps over onto the loser's slot, then returns.
        if(BattleScene.Instance.CurrentPlayerCard().HasWonRound())
        {
            // Midpoint between the winner and the loser's slot, used as the base of the first arc.
            Vector3 middle = BattleScene.Instance.CurrentPlayerCard().transform.position + (BattleScene.Instance.OpponentVSCardPos.position - BattleScene.Instance.CurrentPlayerCard().transform.position) / 2f;
            // The jump has three legs: up 7 units above the midpoint in 0.3 s, then 15 units above
            // a new midpoint in 0.2 s, then down onto the loser's slot in 0.1 s, 0.6 s in all.
            LeanTween.move(BattleScene.Instance.CurrentPlayerCard().gameObject, middle + new Vector3(0f, 7f, 0f), 0.3f).setEase(LeanTweenType.easeOutCirc).setOnComplete(() =>
            {
                // The midpoint is measured again from the raised position, so the second leg peaks
                // halfway between where the card now is and the slot.
                middle = BattleScene.Instance.CurrentPlayerCard().transform.position + (BattleScene.Instance.OpponentVSCardPos.position - BattleScene.Instance.CurrentPlayerCard().transform.position) / 2f;
                LeanTween.move(BattleScene.Instance.CurrentPlayerCard().gameObject, middle + new Vector3(0f, 15f, 0f), 0.2f).setEase(LeanTweenType.easeInOutCirc).setOnComplete(() =>
                {
                    LeanTween.move(BattleScene.Instance.CurrentPlayerCard().gameObject, BattleScene.Instance.OpponentVSCardPos.position, 0.1f).setEase(LeanTweenType.easeInOutCirc).setOnComplete(() =>
                    {
                        BattleScene.Instance.CurrentPlayerCard().HideFury();
                        // After landing, the winner eases back to its rest position over 0.5 s,
                        // clears its displays and has hover turned back on.
                        BattleScene.Instance.CurrentPlayerCard().ResetPosAndRot(0.5f, LeanTweenType.easeOutQuart, 0f);
                        BattleScene.Instance.CurrentPlayerCard().ResetPowerAndDamages();
                        BattleScene.Instance.CurrentPlayerCard().GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, false);
                        BattleScene.Instance.CurrentPlayerCard().GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, false);
                    });
                });
            });
            // The winner turns to 90 degrees about X in 0.1 s as the jump starts.
            BattleScene.Instance.CurrentPlayerCard().RotateTo(new Vector3(90f, 0f, 0f), 0.1f, 0f, LeanTweenType.linear);
            // The hit effect, card impact and sound land at BeatPause (0.4 s), while the card is
            // still in the air.
            LeanTween.delayedCall(BeatPause, () =>
            {
                BattleScene.Instance.CurrentPlayerCard().ShowPlayerHitCardEffect();
                ClassicHitImpact(true);
                SoundMng.Instance.PlaySFX("card_hit_*", 1f);
            });
            // At 0.5 s the arena shakes and the loser's card eases back to rest over 0.2 s.
            LeanTween.delayedCall(0.5f, () =>
            {
                BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>().Shake(0.1f, 0.2f);
                BattleScene.Instance.CurrentOpponentCard().ResetPosAndRot(0.2f, LeanTweenType.easeInQuad, 0f);
            });
        }
        else
        {
            // Mirror of the player branch with the opponent's card jumping onto the player's slot.
            Vector3 middle = BattleScene.Instance.CurrentOpponentCard().transform.position + (BattleScene.Instance.PlayerVSCardPos.position - BattleScene.Instance.CurrentOpponentCard().transform.position) / 2f;
            LeanTween.move(BattleScene.Instance.CurrentOpponentCard().gameObject, middle + new Vector3(0f, 7f, 0f), 0.3f).setEase(LeanTweenType.easeOutCirc).setOnComplete(() =>
            {
                middle = BattleScene.Instance.CurrentOpponentCard().transform.position + (BattleScene.Instance.PlayerVSCardPos.position - BattleScene.Instance.CurrentOpponentCard().transform.position) / 2f;
                LeanTween.move(BattleScene.Instance.CurrentOpponentCard().gameObject, middle + new Vector3(0f, 15f, 0f), 0.2f).setEase(LeanTweenType.easeInOutCirc).setOnComplete(() =>
                {
                    LeanTween.move(BattleScene.Instance.CurrentOpponentCard().gameObject, BattleScene.Instance.PlayerVSCardPos.position, 0.1f).setEase(LeanTweenType.easeInOutCirc).setOnComplete(() =>
                    {
                        BattleScene.Instance.CurrentOpponentCard().HideFury();
                        BattleScene.Instance.CurrentOpponentCard().ResetPosAndRot(0.5f, LeanTweenType.easeOutQuart, 0f);
                        BattleScene.Instance.CurrentOpponentCard().ResetPowerAndDamages();
                        BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, false);
                        BattleScene.Instance.CurrentOpponentCard().GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, false);
                    });
                });
            });
            BattleScene.Instance.CurrentOpponentCard().RotateTo(new Vector3(90f, 0f, 0f), 0.1f, 0f, LeanTweenType.linear);
            LeanTween.delayedCall(BeatPause, () =>
            {
                BattleScene.Instance.CurrentOpponentCard().ShowOpponentHitCardEffect();
                ClassicHitImpact(false);
                SoundMng.Instance.PlaySFX("card_hit_*", 1f);
            });
            LeanTween.delayedCall(0.5f, () =>
            {
                BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>().Shake(0.1f, 0.2f);
                BattleScene.Instance.CurrentPlayerCard().ResetPosAndRot(0.2f, LeanTweenType.easeInQuad, 0f);
            });
        }

        // Also at 0.5 s: life damage, the cards group back to local Z -1, a stronger shake and a
        // bump for every board card except the two in the duel.
        LeanTween.delayedCall(0.5f, () =>
        {
            HitHealth();
            LeanTween.moveLocalZ(BattleScene.Instance.CardsGroup.gameObject, -1f, 0.25f).setEase(LeanTweenType.easeInOutQuad);
            SoundMng.Instance.PlaySFX("card_hit_*", 1f);
            BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>().Shake(0.2f, 0.3f);
            // The other cards on the board bump with the hit.
            foreach(CardPrefab card in BattleScene.Instance.PlayerCards)
            {
                // Duel cards are recognised by PosInBattle, so every other card on each side bumps
                // once.
                if(card.CardInBattle.PosInBattle != BattleScene.Instance.CurrentPlayerCard().CardInBattle.PosInBattle) card.Bump();
            }
            foreach(CardPrefab card in BattleScene.Instance.OpponentCards)
            {
                if(card.CardInBattle.PosInBattle != BattleScene.Instance.CurrentOpponentCard().CardInBattle.PosInBattle) card.Bump();
            }
        });

        // Only this last 0.5 s step is tracked; the other classic delayed calls above run even
        // after StopProcess.
        versusTweenID = LeanTween.delayedCall(0.5f, () =>
        {
            versusTweenID = -1;
            HideLoserCard();
        }).uniqueId;
    }

    private static void HideLoserCard()
    {
        // The loser is the opponent when the player won the round, the player otherwise.
        CardPrefab loser = BattleScene.Instance.CurrentPlayerCard().HasWonRound() ? BattleScene.Instance.CurrentOpponentCard() : BattleScene.Instance.CurrentPlayerCard();
        loser.HideFury();
        loser.ResetPowerAndDamages();
        // The check reads the NewSequenceEnabled flag alone, not NewSeq, so hover is restored only
        // when that flag is off.
        if(!NewSequenceEnabled)
        {
            loser.GetComponent<LevitateOnHover>().SetShouldMoveWhenHovering(true, false);
            loser.GetComponent<LevitateOnHover>().SetShouldRotateWhenHovering(true, false);
        }

        // Settling the attacks follows 0.5 s later as a tracked step.
        versusTweenID = LeanTween.delayedCall(0.5f, () =>
        {
            versusTweenID = -1;
            SettleAttacks();
        }).uniqueId;
    }

    private static void HitHealth()
    {
        // The damage value is read now but applied 0.25 s later, and all of it is removed at once,
        // unlike the volley's one life per shot.
        int roundDamages = BattleScene.Instance.CurrentPlayerCard().HasWonRound()
            ? BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundDamage
            : BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundDamage;
        // The delayed hit is not tracked, so StopProcess does not stop it.
        LeanTween.delayedCall(0.25f, () =>
        {
            if(BattleScene.Instance.CurrentPlayerCard().HasWonRound())
                FightFXsUI.Instance.ShowPostHitBonus(stoppedAbilities, BattleScene.Instance.OpponentInBattleUI, BattleMng.Instance.CurrentBattle.Player, BattleScene.Instance.CurrentPlayerCard());
            else
                FightFXsUI.Instance.ShowPostHitBonus(stoppedAbilities, BattleScene.Instance.PlayerInBattleUI, BattleMng.Instance.CurrentBattle.Opponent, BattleScene.Instance.CurrentOpponentCard());

            SoundMng.Instance.PlaySFX("rift_hit_lifeonly", 1f);
            if(!NewUI.FightHud.AnimationsOff)
                BattleScene.Instance.ArenaLayout.GetComponentInParent<ShakeThis>().Shake(0.5f, 0.33f);

            if(BattleScene.Instance.CurrentPlayerCard().HasWonRound())
            {
                // The full damage is taken from the loser's life and the HUD life sequence gets
                // one matching negative delta.
                BattleScene.Instance.OpponentInBattleUI.RemoveLife(roundDamages);
                if(UseSuspense()) FX.LifeSeqApplyDelta(false, -roundDamages);
                BattleScene.Instance.OpponentInBattleUI.HitAvatar();
            }
            else
            {
                BattleScene.Instance.PlayerInBattleUI.RemoveLife(roundDamages);
                if(UseSuspense()) FX.LifeSeqApplyDelta(true, -roundDamages);
                BattleScene.Instance.PlayerInBattleUI.HitAvatar();
            }
            // The "-N" counter appears on the loser's side.
            FightFXsUI.Instance.SpawnCounterText("-" + roundDamages, !BattleScene.Instance.CurrentPlayerCard().HasWonRound(), true,
                FightFXsUI.TEXT_COLOR.HIT_LIFE, !BattleScene.Instance.CurrentPlayerCard().HasWonRound(), 3f);
        });
    }

    private static void SettleAttacks()
    {
        BattleScene.Instance.PlayerAttackText.text = BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundAttack.ToString();
        BattleScene.Instance.OpponentAttackText.text = BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundAttack.ToString();
        // Resets versusTweenID even though the step that led here already did.
        versusTweenID = -1;
        ShowAllCards();
    }

    private static void ShowAllCards()
    {
        BattleScene.Instance.PlayerImmortalVSEffect.SetActive(false);
        BattleScene.Instance.OpponentImmortalVSEffect.SetActive(false);
        // The immortal objects are turned off first; EndVersus follows 0.25 s later.
        versusTweenID = LeanTween.delayedCall(0.25f, () =>
        {
            versusTweenID = -1;
            EndVersus();
        }).uniqueId;
    }

    private static void EndVersus()
    {
        // Closes the HUD's versus view for either presentation.
        if(NewUI.FightHud.Current != null) NewUI.FightHud.Current.VersusEnd(0);

        // The round summary needs FightHud.Enabled but not the suspense setting.
        if(NewUI.FightHud.Enabled && NewUI.FightHud.Current != null)
        {
            bool won = BattleScene.Instance.CurrentPlayerCard().HasWonRound();
            int playerAttack = BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundAttack;
            int opponentAttack = BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundAttack;
            int damage = won ? BattleScene.Instance.CurrentPlayerCard().CardInBattle.RoundDamage : BattleScene.Instance.CurrentOpponentCard().CardInBattle.RoundDamage;
            string loserName = won ? BattleMng.Instance.CurrentBattle.Opponent.Name : BattleMng.Instance.CurrentBattle.Player.Name;
            NewUI.FightHud.Current.ShowRoundResolve(playerAttack, opponentAttack, won, damage, loserName);
        }

        // Write out the previous round's line, then keep this one until the
        // next round's life totals are known.
        FlushRoundLog(null, null);
        // After the previous line is written with the current lives, this round's line is stored
        // to wait for the next round's totals.
        Battle battle = BattleMng.Instance.CurrentBattle;
        pendingLogBattleID = battle != null ? battle.ID : 0L;
        // Example: LocalRound 4 stores round 3; the parameterless flush writes once battle.Round
        // is 4 or more.
        pendingLogRound = battle != null ? battle.LocalRound - 1 : 0;
        pendingLogPlayerWon = BattleScene.Instance.CurrentPlayerCard().HasWonRound();
        pendingLogPlayerCard = BattleScene.Instance.CurrentPlayerCard().Card.Name;
        pendingLogPlayerPillz = BattleScene.Instance.CurrentPlayerCard().CardInBattle.PillzUsed;
        pendingLogOpponentCard = BattleScene.Instance.CurrentOpponentCard().Card.Name;
        pendingLogOpponentPillz = BattleScene.Instance.CurrentOpponentCard().CardInBattle.PillzUsed;
        hasPendingLog = true;
        // OnPostRound runs after the pending line is stored, so anything it starts can flush the
        // line.
        BattleScene.Instance.OnPostRound();
    }

    /// <summary>
    /// Writes the pending line with the battle's current lives, which serve as the totals after the
    /// round.
    /// </summary>
    public static void FlushRoundLog()
    {
        Battle battle = BattleMng.Instance != null ? BattleMng.Instance.CurrentBattle : null;
        // Waits until there is a pending line, a battle, a live status and a later round than the
        // stored one.
        if(!hasPendingLog || battle == null || !StatusHandler.LastStatusLive || battle.Round <= pendingLogRound) return;
        FlushRoundLog(battle.Player.Life, battle.Opponent.Life);
    }

    /// <summary>
    /// Writes the pending line once; the lives default to the battle's current values when null.
    /// </summary>
    public static void FlushRoundLog(int? playerLife, int? opponentLife)
    {
        Battle battle = BattleMng.Instance != null ? BattleMng.Instance.CurrentBattle : null;
        if(!hasPendingLog || BattleLogUI.Instance == null || battle == null) return;
        // The flag clears before the battle ID check, so a line from another battle is dropped
        // rather than kept.
        hasPendingLog = false;
        if(battle.ID != pendingLogBattleID) return;

        // Null lives, as passed by EndVersus, fall back to the battle's current totals.
        int pLife = playerLife ?? battle.Player.Life;
        int oLife = opponentLife ?? battle.Opponent.Life;
        // The winner's card and pillz come first in each line, then the loser's, then both lives
        // with each player's name.
        if(pendingLogPlayerWon)
        {
            BattleLogUI.Instance.AddToLog(T._("Player's {0} ({1} pillz) won the round against opponent's {2} ({3} pillz) ({4} {5} - {6} {7})",
                pendingLogPlayerCard, pendingLogPlayerPillz, pendingLogOpponentCard, pendingLogOpponentPillz,
                pLife, battle.Player.Name, oLife, battle.Opponent.Name));
            return;
        }
        BattleLogUI.Instance.AddToLog(T._("Opponent's {0} ({1} pillz) won the round against player's {2} ({3} pillz) ({4} {5} - {6} {7})",
            pendingLogOpponentCard, pendingLogOpponentPillz, pendingLogPlayerCard, pendingLogPlayerPillz,
            pLife, battle.Player.Name, oLife, battle.Opponent.Name));
    }

    // Skip setting: 0 = always animate, 1 = skip in tourneys, 2+ = never.
    private static bool PillzRevealAnimated()
    {
        // Example: 0 animates everywhere; 1 skips only in tourney battles; 2 or more never
        // animates.
        int skip = SettingsMng.Instance.CurrentSkipPillzRevealIndex;
        if(skip >= 2) return false;
        // Without a current battle, setting 1 still animates.
        return skip != 1 || BattleMng.Instance.CurrentBattle == null || BattleMng.Instance.CurrentBattle.BattleRuleID != ModesConfig.TOURNEY;
    }

    private static float RevealDelay(float seconds)
    {
        // With the reveal skipped every delay becomes 0, so the paced steps run on the next tween
        // update.
        if(!PillzRevealAnimated()) return 0f;
        // Example: 0.15 × 2 = 0.3 s becomes 0.18 s at REVEAL_SPEED 0.6.
        return seconds * REVEAL_SPEED;
    }

    private static void SpawnVersusPillz(bool isPlayer, int index)
    {
        // No pill objects are spawned when the reveal is not animated.
        if(BattleScene.Instance == null || !PillzRevealAnimated()) return;
        GameObject prefab;
        // index is 0-based, so index 0 is the first pill and shows only with a free pillz index
        // above 0.
        if(index == 0)
        {
            // The first pill only shows when it is a free one.
            if(SettingsMng.Instance.CurrentFreePillzIndex <= 0) return;
            prefab = BattleScene.Instance.FreePillzPrefab;
        }
        else prefab = BattleScene.Instance.PillzPrefab;
        Transform slot = isPlayer ? BattleScene.Instance.PlayerVSCardPos : BattleScene.Instance.OpponentVSCardPos;
        if(prefab == null || slot == null) return;

        // Pills use the same scale, offset and rotation per side as the classic reveal in
        // ShowPillz.
        GameObject pill = GameObject.Instantiate(prefab, slot, false);
        if(isPlayer)
        {
            pill.transform.localScale = new Vector3(0.63f, 0.63f, 0.63f);
            pill.transform.position += new Vector3(-0.5f, 1f, 1.5f);
            pill.transform.rotation = Quaternion.Euler(0f, 155f, 0f);
        }
        else
        {
            pill.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            pill.transform.position += new Vector3(0.5f, 1f, 1f);
            pill.transform.rotation = Quaternion.Euler(0f, 345f, 0f);
        }
        // Destroyed after 1 s, with a null check in case something already removed it.
        LeanTween.delayedCall(1f, () => { if(pill != null) GameObject.Destroy(pill); });
    }

    // Suspense pill band: the player's pills land at once, then the
    // opponent's are revealed one by one against the player's attack.
    private static void ShowPillzSuspense(bool isTuneOut, int playerPower, int opponentPower, int playerPillz, int opponentPillz)
    {
        // Example: power 4 and 3 pills give 12; tune-out gives 3.
        int myAtk = isTuneOut ? playerPillz : playerPower * playerPillz;
        // In the new sequence the band never shows more than the final attack; a final attack of
        // 10 caps the 12 at 10.
        if(NewSeq) myAtk = Mathf.Min(myAtk, FinalAttack(true, isTuneOut));
        // The opponent's side starts at 0 and climbs with each revealed pill.
        int oppBase = 0;
        FX.VersusSetMyPillz(playerPillz, myAtk);
        FX.VersusSetRatio(myAtk, oppBase, false);

        bool pacedNotes = PillzRevealAnimated();
        // When the notes are not paced, or the player bet no pills, one pill sound plays now
        // instead of one per pill.
        if(!pacedNotes || playerPillz <= 0)
            SoundMng.Instance.PlaySFX("battle_spawning_pillz", 1f);
        for(int n = 0; n < playerPillz; n++)
        {
            int idx = n;
            LeanTween.delayedCall(RevealDelay(0.15f * n), () =>
            {
                SpawnVersusPillz(true, idx);
                if(pacedNotes) SoundMng.Instance.PlaySFX("battle_spawning_pillz", 1f);
            });
        }

        // The player's stake is taken off the pillz sequence in steps, unless the HUD marks it as
        // prepaid.
        int myStake = SeqRevealStake(true);
        if(myStake > 0 && !FX.PillzSeqPrepaid(true))
        {
            // Example: a stake of 3 gives min(0.05, 0.15) × 0.6 = 0.03 s per step; a stake of 20
            // gives 0.0225 × 0.6 = 0.0135 s.
            float step = RevealDelay(Mathf.Min(0.05f, PillzLeadSeconds / myStake));
            for(int n = 1; n <= myStake; n++)
                LeanTween.delayedCall(step * n, () => FX.PillzSeqApplyDelta(true, -1));
        }

        // The opponent's stake is computed once and passed to every reveal step.
        int oppStake = SeqRevealStake(false);
        // At 0.33 s (0.55 × 0.6) the opponent's mystery appears; this outer delay is not tracked,
        // but the 0.42 s step after it is.
        LeanTween.delayedCall(RevealDelay(0.55f), () =>
        {
            FX.VersusShowOppMystery(oppBase);
            versusTweenID = LeanTween.delayedCall(RevealDelay(0.7f), () =>
            {
                versusTweenID = -1;
                RevealOppStep(0, isTuneOut, opponentPower, opponentPillz, myAtk, oppBase, oppStake);
            }).uniqueId;
        });
    }

    // Pills taken off the counter: all used pills but the free first one.
    private static int SeqRevealStake(bool isPlayer)
    {
        // Shared by both sides; the free pillz setting applies the same way to each.
        CardPrefab card = isPlayer ? BattleScene.Instance.CurrentPlayerCard() : BattleScene.Instance.CurrentOpponentCard();
        // Example: 3 pills used with a free index of 0 gives a stake of 2; with an index above 0
        // the stake is 3.
        int free = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 0 : 1;
        return Mathf.Max(0, card.CardInBattle.PillzUsed - free);
    }

    private static void RevealOppStep(int i, bool isTuneOut, int opponentPower, int opponentPillz, int myAtk, int prevOppAtk, int oppStake)
    {
        // Recursion ends once every opponent pill has been revealed.
        if(i >= opponentPillz)
        {
            if(oppStake > opponentPillz) FX.PillzSeqApplyDelta(false, -(oppStake - opponentPillz));
            // The mystery dissolves and any looping suspense sound stops before the last lead
            // delay.
            FX.VersusDissolveMystery();
            SoundMng.Instance.StopStoppableSFX();
            // After the lead time the new sequence lands the final attacks; the older suspense
            // flow runs the post-reveal abilities.
            versusTweenID = LeanTween.delayedCall(RevealDelay(PillzLeadSeconds), () =>
            {
                versusTweenID = -1;
                if(NewSeq) LandFinalAttacks(isTuneOut, 0);
                else ApplyPostRevealAbilities();
            }).uniqueId;
            return;
        }

        // Read once per step; it decides the suspense beat, the sounds and the shakes.
        bool animated = PillzRevealAnimated();
        // Each reveal takes a little longer than the last, with some jitter.
        float delay = RevealDelay(Mathf.Min(0.26f + i * i * 0.046f, 0.55f) + Random.Range(0f, 0.09f));
        // i is 0-based, so step i reveals pill i + 1. Example: power 5 at i = 2 gives attack 15.
        int nextOppAtk = isTuneOut ? i + 1 : opponentPower * (i + 1);
        // Capped at the final attack in the new sequence, like the player's band.
        if(NewSeq) nextOppAtk = Mathf.Min(nextOppAtk, FinalAttack(false, isTuneOut));
        // Suspense beat when this pill catches up with the player's attack.
        if(animated && nextOppAtk >= myAtk && prevOppAtk < myAtk)
        {
            // The beat fires on the step where the opponent's attack first reaches or passes the
            // player's.
            SoundMng.Instance.PlayStoppableSFX("genesis_round");
            // The beat adds 0.39 s (0.65 × 0.6) to this step.
            delay += RevealDelay(0.65f);
        }
        // The pill spawns up to 0.27 s (0.45 × 0.6) before its value lands, never earlier than the
        // step starts. Example: a delay of 0.3 s spawns the pill at 0.03 s.
        float lead = Mathf.Min(RevealDelay(PillzLeadSeconds), delay);
        LeanTween.delayedCall(Mathf.Max(0f, delay - lead), () => SpawnVersusPillz(false, i));

        // The reveal delay grows with i: 0.26 s at i = 0, 0.306 at i = 1, 0.444 at i = 2, capped
        // at 0.55 from i = 3, plus up to 0.09 s of jitter, all scaled by 0.6.
        versusTweenID = LeanTween.delayedCall(delay, () =>
        {
            versusTweenID = -1;
            // Ahead means strictly greater; an equal attack is not shown as ahead.
            bool ahead = nextOppAtk > myAtk;
            FX.VersusRevealOppPillz(nextOppAtk, ahead);
            // Only the last oppStake pills are taken off the counters. Example: 3 pills with a
            // stake of 2 deduct at i = 1 and i = 2, not at i = 0.
            bool staked = i >= opponentPillz - oppStake;
            if(staked) FX.PillzSeqApplyDelta(false, -1);
            if(animated) SoundMng.Instance.PlaySFX("battle_spawning_pillz", 1f);
            if(staked) BattleScene.Instance.OpponentInBattleUI.RemovePillz(1);
            // The band ratio uses the same closeness test, a gap no larger than the opponent's
            // power.
            FX.VersusSetRatio(myAtk, nextOppAtk, Mathf.Abs(myAtk - nextOppAtk) <= opponentPower);
            // Overtaking plays a clash burst and a 140-unit hit-stop followed by a shake and hit
            // sound; other animated steps only get a light shake.
            if(animated && ahead && prevOppAtk <= myAtk)
            {
                // The opponent just overtook the player.
                SoundMng.Instance.StopStoppableSFX();
                FX.VersusClashBurst();
                FX.FxHitStop(140f, () =>
                {
                    FX.FxShake(true);
                    SoundMng.Instance.PlaySFX("card_hit_*", 1f);
                });
            }
            else if(animated) FX.FxShake(false);
            // The next step receives this step's attack as prevOppAtk, which is how the crossing
            // and overtaking tests see the previous value.
            RevealOppStep(i + 1, isTuneOut, opponentPower, opponentPillz, myAtk, nextOppAtk, oppStake);
        }).uniqueId;
    }
}
