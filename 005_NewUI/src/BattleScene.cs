/*
 * Drives the visual side of a card fight. Serialized scene references are exposed through
 * read-only properties, and a static Instance points at the live view. Each phase method (OnInit,
 * OnNewRound, OnPlayCard, OnVersus, OnPostRound, OnResult) records a step name and toggles status
 * polling before handing control to that phase's handler. The step name and the fight ID are
 * stored in static BattleMng fields rather than on this object. RefreshHandler later uses the step
 * name to route server refreshes to the right handler. The view also scales and offsets the fight
 * background every frame, chains tutorial coach lines, and keeps the forfeit label and the ranking
 * panel updated through one-second coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using DOTween = DG.Tweening.DOTween;
using Ease = DG.Tweening.Ease;

/// <summary>
/// BattleScene View singleton
/// </summary>
public class BattleScene : MonoBehaviour
{
    [Header("Team Battle element")]
    [SerializeField] private GameObject waitingOtherBattleGroup;
    public GameObject WaitingOtherBattleGroup { get { return waitingOtherBattleGroup; } }
    [SerializeField] private SmallResultUI smallResultUI;
    public SmallResultUI SmallResultUI { get { return smallResultUI; } }

    [Header("Fight camera")]
    [SerializeField] private Camera fightCamera;
    public Camera FightCamera { get { return fightCamera; } }

    [Header("Click On 3D Scene")]
    [SerializeField] private ClickOn3DScene clickOn3DScene;    //Component that manages the UI in the 3D scene
    public ClickOn3DScene ClickOn3DScene { get { return clickOn3DScene; } }

    [Header("Arena Layout")]
    [SerializeField] private Transform arenaLayout;
    public Transform ArenaLayout { get { return arenaLayout; } }

    /// <summary>
    /// The background's color is set by ApplyDaytimeTint, and its position and scale are set by
    /// StretchBackgroundToScreen every frame.
    /// </summary>
    [SerializeField] private SpriteRenderer background;
    public SpriteRenderer Background { get { return background; } }
    /// <summary>
    /// Fraction of the view width added as fringe on each side of the background. The scale is
    /// multiplied by 1 + 2 × 0.015 = 1.03 when fight parallax is enabled in settings.
    /// </summary>
    private const float PARALLAX_SHARE = 0.015f;

    /// <summary>
    /// Can run before NIGHT_TINT's declaration appears in the file, because static readonly fields
    /// are initialized before any instance method runs.
    /// </summary>
    public void ApplyDaytimeTint()
    {
        // Darken the fight background at night. Restored to white when daytime returns.
        if (background == null || DaytimeMng.Instance == null) return;
        background.color = DaytimeMng.Instance.IsDay() ? Color.white : NIGHT_TINT;
    }

    /// <summary>
    /// Sizes the background plane so it covers the whole camera view at its current depth, then
    /// slides it sideways by the parallax offset. It returns early without changing anything when
    /// there is no renderer, sprite or camera, when the plane is at or behind the camera, or when
    /// the sprite has no area.
    /// </summary>
    public void StretchBackgroundToScreen()
    {
        if (background == null) return;
        // Forced to Simple so the drawn size is the sprite bounds times the transform scale, which
        // the scale math below assumes. This happens before the sprite check, so it applies even
        // when there is no sprite.
        background.drawMode = SpriteDrawMode.Simple;
        if (background.sprite == null) return;
        // Falls back to the main camera when no fight camera is assigned.
        Camera cam = fightCamera != null ? fightCamera : Camera.main;
        if (cam == null) return;

        Transform tr = background.transform;
        // Distance from the camera to the plane, measured along the camera's forward axis. A plane
        // off to the side still gets its true depth.
        float depth = Vector3.Dot(tr.position - cam.transform.position, cam.transform.forward);
        if (depth <= 0) return;

        // An orthographic view is 2 × orthographicSize tall at any depth. A perspective view is
        // 2·d·tan(fov/2) tall: with fov 60 and depth 10 that is 20 × tan 30° ≈ 11.55, and at a
        // 16:9 aspect the width is about 20.53.
        float viewHeight = cam.orthographic ? cam.orthographicSize * 2f : 2f * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float viewWidth = viewHeight * cam.aspect;

        // Place the plane at its depth straight in front of the camera.
        tr.position = cam.transform.position + cam.transform.forward * depth;

        // Account for a possibly rotated/non-uniform parent scale so the fringe lands on screen.
        Vector3 parentScale = tr.parent != null ? tr.parent.lossyScale : Vector3.one;
        // A near-zero parent scale is treated as 1, so the division below cannot blow up.
        float parentX = Mathf.Abs(parentScale.x) > 0.0001f ? Mathf.Abs(parentScale.x) : 1f;
        float parentY = Mathf.Abs(parentScale.y) > 0.0001f ? Mathf.Abs(parentScale.y) : 1f;

        // Size of the sprite in local units at scale 1; the parent's scale is divided out below.
        Vector2 spriteSize = background.sprite.bounds.size;
        if (spriteSize.x <= 0 || spriteSize.y <= 0) return;

        // Parallax: a thin fringe of background beyond each screen edge, so the
        // plane can be shifted sideways without revealing its border.
        float parallax = ((SettingsMng.Instance != null && SettingsMng.Instance.CurrentFightParallax) ? PARALLAX_SHARE : 0f);

        // Takes the larger of the two axis ratios so both axes are covered and the other one
        // overflows. Example: a 20.53 × 11.55 view, a 10 × 10 sprite and a unit parent give
        // max(2.053, 1.155) = 2.053, times 1.03 = 2.115. When width sets the scale, an Offset of
        // ±1 then shifts the plane by exactly one side's fringe of 0.015 × view width.
        float scale = Mathf.Max(viewWidth / (spriteSize.x * parentX), viewHeight / (spriteSize.y * parentY)) * (1f + 2f * parallax);
        // Uses a uniform X/Y scale to keep the sprite's aspect ratio; Z keeps its existing value.
        tr.localScale = new Vector3(scale, scale, tr.localScale.z);

        // Slide the plane along the camera's lateral axis within the fringe.
        tr.position += cam.transform.right * (-ParallaxMng.Offset * parallax * viewWidth);
    }

    // Night window tint — see ApplyDaytimeTint.
    private static readonly Color NIGHT_TINT = new Color(0.55f, 0.62f, 0.88f, 1f);

    /// <summary>
    /// LateUpdate runs after every Update in the frame, so any camera movement made during Update
    /// is already applied when the plane is placed.
    /// </summary>
    protected void LateUpdate()
    {
        // The camera can change per fight environment; recompute the plane
        // distance and fringe every frame.
        StretchBackgroundToScreen();
    }

    [Header("Weathers")]
    [SerializeField] private GameObject[] weathers;
    public GameObject[] Weathers { get { return weathers; } }

    [Header("Players")]
    [SerializeField] private PlayerInBattleUI playerInBattleUI;
    public PlayerInBattleUI PlayerInBattleUI { get { return playerInBattleUI; } }
    [SerializeField] private PlayerInBattleUI opponentInBattleUI;
    public PlayerInBattleUI OpponentInBattleUI { get { return opponentInBattleUI; } }
    [SerializeField] private TeamMateInBattleUI teamMateInBattleUI;
    public TeamMateInBattleUI TeamMateInBattleUI { get { return teamMateInBattleUI; } }

    [Header("Cards")]
    [SerializeField] private Transform cardsGroup;
    public Transform CardsGroup { get { return cardsGroup; } }
    [SerializeField] private CardPrefab[] playerCards;
    public CardPrefab[] PlayerCards { get { return playerCards; } }
    [SerializeField] private CardPrefab[] opponentCards;
    public CardPrefab[] OpponentCards { get { return opponentCards; } }

    [Header("Tips")]
    [SerializeField] private BattleTipUI[] battleTips;
    public BattleTipUI[] BattleTips { get { return battleTips; } }

    [Header("Play Card Zone")]
    [SerializeField] private CardInBattleZoomedUI cardInBattleZoomedUI;
    public CardInBattleZoomedUI CardInBattleZoomedUI { get { return cardInBattleZoomedUI; } }

    [Header("Versus Zone")]
    [SerializeField] private GameObject vsAnim;
    public GameObject VSAnim { get { return vsAnim; } }
    [SerializeField] private Transform opponentVSCardPos, playerVSCardPos;
    public Transform OpponentVSCardPos { get { return opponentVSCardPos; } }
    public Transform PlayerVSCardPos { get { return playerVSCardPos; } }

    [SerializeField]
    private GameObject opponentPillzGroup, playerPillzGroup;
    public GameObject OpponentPillzGroup { get { return opponentPillzGroup; } }
    public GameObject PlayerPillzGroup { get { return playerPillzGroup; } }

    [SerializeField]
    private TextMeshPro opponentPillzText, playerPillzText;
    public TextMeshPro OpponentPillzText { get { return opponentPillzText; } }
    public TextMeshPro PlayerPillzText { get { return playerPillzText; } }

    [SerializeField]
    private TextMeshPro opponentPowerText, playerPowerText;
    public TextMeshPro OpponentPowerText { get { return opponentPowerText; } }
    public TextMeshPro PlayerPowerText { get { return playerPowerText; } }

    [SerializeField]
    private GameObject opponentAttackGroup, playerAttackGroup;
    public GameObject OpponentAttackGroup { get { return opponentAttackGroup; } }
    public GameObject PlayerAttackGroup { get { return playerAttackGroup; } }

    [SerializeField]
    private TextMeshPro opponentAttackText, playerAttackText;
    public TextMeshPro OpponentAttackText { get { return opponentAttackText; } }
    public TextMeshPro PlayerAttackText { get { return playerAttackText; } }

    [SerializeField]
    private TextMeshPro opponentAttackLabel, playerAttackLabel;
    public TextMeshPro OpponentAttackLabel { get { return opponentAttackLabel; } }
    public TextMeshPro PlayerAttackLabel { get { return playerAttackLabel; } }

    [SerializeField]
    private TextMeshPro opponentAttackTuneOutLabel, playerAttackTuneOutLabel;
    public TextMeshPro OpponentAttackTuneOutLabel { get { return opponentAttackTuneOutLabel; } }
    public TextMeshPro PlayerAttackTuneOutLabel { get { return playerAttackTuneOutLabel; } }

    [SerializeField]
    private SpriteRenderer opponentAttackTuneOutSlashSprite, playerAttackTuneOutSlashSprite;
    public SpriteRenderer OpponentAttackTuneOutSlashSprite { get { return opponentAttackTuneOutSlashSprite; } }
    public SpriteRenderer PlayerAttackTuneOutSlashSprite { get { return playerAttackTuneOutSlashSprite; } }

    [SerializeField]
    private TextMeshPro opponentSmallDialogText, playerSmallDialogText;
    public TextMeshPro OpponentSmallDialogText { get { return opponentSmallDialogText; } }
    public TextMeshPro PlayerSmallDialogText { get { return playerSmallDialogText; } }

    [SerializeField]
    private Transform projectilesLayout;
    public Transform ProjectilesPillzLayout { get { return projectilesLayout; } }

    [SerializeField]
    private SpriteRenderer protectedPlayerAttackSprite, protectedOpponentAttackSprite;
    public SpriteRenderer ProtectedPlayerAttackSprite { get { return protectedPlayerAttackSprite; } }
    public SpriteRenderer ProtectedOpponentAttackSprite { get { return protectedOpponentAttackSprite; } }

    [SerializeField]
    private SpriteRenderer blockedPlayerAttackSprite, blockedOpponentAttackSprite;
    public SpriteRenderer BlockedPlayerAttackSprite { get { return blockedPlayerAttackSprite; } }
    public SpriteRenderer BlockedOpponentAttackSprite { get { return blockedOpponentAttackSprite; } }

    [SerializeField]
    private GameObject playerImmortalVSEffect, opponentImmortalVSEffect;
    public GameObject PlayerImmortalVSEffect { get { return playerImmortalVSEffect; } }
    public GameObject OpponentImmortalVSEffect { get { return opponentImmortalVSEffect; } }

    [Header("Timer")]
    [SerializeField] private TimerUI timerUI;
    public TimerUI TimerUI { get { return timerUI; } }

    [Header("Result zone")]
    [SerializeField] private ResultUI resultUI;
    public ResultUI ResultUI { get { return resultUI; } }

    [Header("Prefabs")]
    [SerializeField]
    private GameObject pillzPrefab;
    public GameObject PillzPrefab { get { return pillzPrefab; } }

    [SerializeField]
    private GameObject freePillzPrefab;
    public GameObject FreePillzPrefab { get { return freePillzPrefab; } }

    [SerializeField]
    private GameObject projectileToHealthPrefab;
    public GameObject ProjectileToHealthPrefab { get { return projectileToHealthPrefab; } }

    [SerializeField]
    private GameObject projectilePoisonToHealthPrefab;
    public GameObject ProjectilePoisonToHealthPrefab { get { return projectilePoisonToHealthPrefab; } }

    /// <summary>
    /// Meteo button on the run screen (call if current battle has weather)
    /// </summary>
    public void SetWeatherButton(bool show)
    {
        // The icon is null when show is false or the battle has no weather, so hiding never needs
        // a weather lookup.
        if (NewUI.FightHud.Current != null)
        {
            Sprite meteoSprite = show && BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.BattleWeather != null ? CommonAssetsMng.Instance.GetWeatherIcon(BattleMng.Instance.CurrentBattle.BattleWeather.ID) : null;
            NewUI.FightHud.Current.SetWeatherButton(show, meteoSprite);
        }
    }

    /// <summary>
    /// Assigned in Awake and cleared in OnDestroy only by the instance it points to, so a replaced
    /// view does not null out its successor.
    /// </summary>
    public static BattleScene Instance;

    /// <summary>
    /// Backed by static BattleMng state. Reads always go there, but writes land only when this
    /// object is the current Instance, so a stale view cannot overwrite the live fight ID.
    /// </summary>
    private long currentBattleID { get { return BattleMng.FightBattleID; } set { if (Instance == this) BattleMng.FightBattleID = value; } }
    /// <summary> ID of the current fight. It is used to match if an event refer to this specific battle </summary>
    public long CurrentBattleID
    {
        get { return currentBattleID; }
        set { currentBattleID = value; }
    }

    /// <summary>
    /// Same guarded static backing as the fight ID. Values used in this class are "init",
    /// "new_round", "play_card", "versus", "post_round" and "result", with "" after Awake.
    /// </summary>
    private string currentStep { get { return BattleMng.FightStep; } set { if (Instance == this) BattleMng.FightStep = value; } }
    /// <summary> Step in the current fight. It is used to match wich handler is currently running </summary>
    public string CurrentStep { get { return currentStep; } }

    /// <summary>
    /// Convenience bool to know if current step is showing cards vs
    /// May include post_round
    /// </summary>
    public bool IsShowingVersus { get { return currentStep.Equals("versus") || currentStep.Equals("post_round"); } }

    /// <summary>
    /// Becomes true the first time OnPlayCard runs; nothing in this class sets it back to false.
    /// </summary>
    private bool wasPlayingBeforeResult = false;
    public bool WasPlayingBeforeResult { get { return wasPlayingBeforeResult; } }

    private List<CharacterDialogue> dialogs = new List<CharacterDialogue>();
    public List<CharacterDialogue> Dialogs { get { return dialogs; } set { dialogs = value; } }
    /// <summary>
    /// When non-empty, OnTutorial plays these lines instead of the battle's own tutorial dialogs.
    /// </summary>
    private List<TutorialLine> round1TutorialDialogs = new List<TutorialLine>();
    public List<TutorialLine> Round1TutorialDialogs { get { return round1TutorialDialogs; } set { round1TutorialDialogs = value; } }

    /// <summary>
    /// Instance is assigned first so the guarded setters on the next two lines actually write the
    /// static step and ID back to their empty defaults.
    /// </summary>
    void Awake()
    {
        Instance = this;
        currentStep = "";
        currentBattleID = 0;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Without a current battle, the view shows an error popup, returns to the home scene and skips
    /// all initialization. Otherwise it records the battle ID, re-enables 3D hovering and starts
    /// the init phase before logging the screen view.
    /// </summary>
    void OnEnable()
    {
        if (BattleMng.Instance.CurrentBattle == null)
        {
            Popups.Instance.Show("Error", "An unexpected error has occured while initializing the battle, please try again", false);
            ScenesMng.Instance.ShowHome();

            return;
        }

        Views.Match.HideTrainingLoading();

        currentBattleID = BattleMng.Instance.CurrentBattle.ID;

        clickOn3DScene.CanHover = true;

        OnInit();

        // Analytics
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "BattleView");
        Telemetry.ScreenView("combat_start", "rule=" + BattleMng.Instance.CurrentBattle.BattleRuleID);
    }

    /// <summary>
    /// Stops any versus sequence still running when the view is disabled.
    /// </summary>
    protected void OnDisable()
    {
        VersusBattleHandler.StopProcess();
    }

    protected void OnApplicationFocus(bool focus)
    {
    }

    /// <summary>
    /// Status polling is off during init; the init handler runs before the ranking panel gets its
    /// unforced refresh.
    /// </summary>
    public void OnInit()
    {
        currentStep = "init";
        StatusHandler.ShouldGetStatus = false;

        InitBattleHandler.Process();

        RefreshLeftRanking(false);
    }

    /// <summary>
    /// Unlocks card play for the new round before the handler runs.
    /// </summary>
    public void OnNewRound()
    {
        currentStep = "new_round";
        BattleMng.Instance.IsPlayCardLocked = false;
        StatusHandler.ShouldGetStatus = false;

        NewRoundBattleHandler.Process();
    }

    /// <summary>
    /// The only phase that turns status polling on, and it does so after the handler's Process
    /// call; every other phase method turns it off.
    /// </summary>
    public void OnPlayCard()
    {
        currentStep = "play_card";

        PlayCardBattleHandler.Process();
        StatusHandler.ShouldGetStatus = true;

        wasPlayingBeforeResult = true;
    }

    public void OnVersus()
    {
        currentStep = "versus";

        // Choice glows are cleared on both sides only when the new versus sequence is enabled;
        // empty card slots are skipped.
        if (VersusBattleHandler.NewSequenceEnabled)
        {
            foreach (CardPrefab cP in playerCards)
                if (cP != null)
                    cP.ClearChoiceGlows();
            foreach (CardPrefab cP in opponentCards)
                if (cP != null)
                    cP.ClearChoiceGlows();
        }

        StatusHandler.ShouldGetStatus = false;

        VersusBattleHandler.Process();
    }

    public void OnPostRound()
    {
        currentStep = "post_round";
        StatusHandler.ShouldGetStatus = false;

        PostRoundBattleHandler.Process();
    }

    /// <summary>
    /// Hides the timer and stops the versus sequence before the result handler runs, so neither
    /// outlives the fight.
    /// </summary>
    public void OnResult()
    {
        currentStep = "result";
        StatusHandler.ShouldGetStatus = false;

        TimerUI.HideTimer();
        VersusBattleHandler.StopProcess();

        ResultBattleHandler.Process();
    }

    /// <summary>
    /// A battle that is purged or over is first moved into the result phase. After that the step is
    /// "result", which has no case here, so no other handler is refreshed. Steps "init", "versus"
    /// and "result" are never routed. CurrentBattle must be non-null.
    /// </summary>
    public void RefreshHandler()
    {
        if (BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.PURGED || BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.OVER)
        {
            if (!currentStep.Equals("result"))
                OnResult();
        }

        switch (currentStep)
        {
            case "new_round":
                {
                    NewRoundBattleHandler.OnBattleRefresh();
                    break;
                }
            case "play_card":
                {
                    PlayCardBattleHandler.OnBattleRefresh();
                    break;
                }
            case "post_round":
                {
                    PostRoundBattleHandler.OnBattleRefresh();
                    break;
                }
        }
    }

    /// <summary>
    /// Any card click cuts off tutorial lines. During play_card the click goes to the play handler.
    /// During new_round, clicking one of the player's own cards that has not been played yet
    /// (RoundPlayed -1) only forces an immediate status fetch.
    /// </summary>
    public void OnCardClicked(CardPrefab cP)
    {
        StopTutorialLines();

        if (currentStep.Equals("play_card"))
        {
            PlayCardBattleHandler.OnCardClicked(cP);
        }
        else if (currentStep.Equals("new_round") && BattleMng.Instance.CurrentBattle != null && cP.CardInBattle != null && cP.CardInBattle.IsPlayerCard && cP.CardInBattle.RoundPlayed == -1)
        {
            StatusHandler.GetStatusNow();
        }
    }

    /// <summary>
    /// -1 means no tutorial tween is tracked; StopTutorialLines and PlayTutorialLines cancel and
    /// reset it.
    /// </summary>
    private int tutorialLinesTweenID = -1;

    public void StopTutorialLines()
    {
        if (tutorialLinesTweenID != -1)
        {
            LeanTween.cancel(tutorialLinesTweenID);
            tutorialLinesTweenID = -1;
        }
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.HideDialog();
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.HideCoachDialog();
    }

    public void OnTutorial()
    {
        Telemetry.ScreenView("tutorial_intro");
        PlayTutorialLines(round1TutorialDialogs != null && round1TutorialDialogs.Count > 0 ? round1TutorialDialogs : BattleMng.Instance.CurrentBattle.TutorialDialogs);
    }

    /// <summary>
    /// Plays lines one at a time. Each line's close callback hides the coach dialog and calls this
    /// method with the next index. With three lines, indices 0, 1 and 2 are shown, and index 3 ends
    /// the chain. Index 0 cancels any tracked tween first. If no fight HUD exists, the chain simply
    /// stops at that line.
    /// </summary>
    public void PlayTutorialLines(List<TutorialLine> lines, int index = 0)
    {
        if (index == 0 && tutorialLinesTweenID != -1)
        {
            LeanTween.cancel(tutorialLinesTweenID);
            tutorialLinesTweenID = -1;
        }

        if (lines == null || index >= lines.Count)
        {
            tutorialLinesTweenID = -1;
            return;
        }

        // A null line text is shown as an empty dialog rather than being skipped.
        string dialog = lines[index].Dialog ?? "";
        if (NewUI.FightHud.Current != null)
        {
            int next = index + 1;
            NewUI.FightHud.Current.ShowCoachDialog(dialog, 0f, () =>
            {
                NewUI.FightHud.Current.HideCoachDialog();
                PlayTutorialLines(lines, next);
            });
        }
    }

    /// <summary>
    /// Extra-round binding always fills slot 0 with the card played last round and turns on the
    /// player's stickerz display.
    /// </summary>
    public void BindExtraPlayerCard()
    {
        playerCards[0].SetCard(GetCurrentPlayerCardInBattle(), 0);
        playerCards[0].EnableStickerz(BattleMng.Instance.CurrentBattle.Player);
    }
    public void BindExtraOpponentCard()
    {
        opponentCards[0].SetCard(GetCurrentOpponentCardInBattle(), 0);
        opponentCards[0].EnableStickerz(BattleMng.Instance.CurrentBattle.Opponent);

    }

    /// <summary>
    /// Outside an extra round, returns the first slot whose card reports being played this round,
    /// or null if none does.
    /// </summary>
    public CardPrefab CurrentPlayerCard()
    {
        // Extra round always uses the first slot, even when both fighters still have
        // unplayed cards in their stacks — their stack cards are showcased, not placed.
        if (BattleMng.Instance.CurrentBattle.IsExtraRound()) return playerCards[0];

        foreach (CardPrefab cP in playerCards)
            if (cP.HasBeenPlayedThisRound())
                return cP;

        return null;
    }

    public CardPrefab CurrentOpponentCard()
    {
        // Extra round always uses the first slot, even when both fighters still have
        // unplayed cards in their stacks — their stack cards are showcased, not placed.
        if (BattleMng.Instance.CurrentBattle.IsExtraRound()) return opponentCards[0];

        foreach (CardPrefab cP in opponentCards)
            if (cP.HasBeenPlayedThisRound())
                return cP;

        return null;
    }

    /// <summary>
    /// Matches RoundPlayed against LocalRound - 1 and returns the first match. For example,
    /// LocalRound 3 picks the card with RoundPlayed 2. It returns null when there is no battle or
    /// no match.
    /// </summary>
    CardInBattle GetCurrentPlayerCardInBattle()
    {
        if (BattleMng.Instance.CurrentBattle == null) return null;

        foreach (CardInBattle cB in BattleMng.Instance.CurrentBattle.Player.CharacterList)
        {
            if (cB.RoundPlayed == BattleMng.Instance.CurrentBattle.LocalRound - 1)
                return cB;
        }
        return null;
    }

    CardInBattle GetCurrentOpponentCardInBattle()
    {
        if (BattleMng.Instance.CurrentBattle == null) return null;

        foreach (CardInBattle cB in BattleMng.Instance.CurrentBattle.Opponent.CharacterList)
        {
            if (cB.RoundPlayed == BattleMng.Instance.CurrentBattle.LocalRound - 1)
                return cB;
        }
        return null;
    }

    /// <summary>
    /// Searches only the opponent's cards and stops at the first slot whose in-battle ID matches.
    /// </summary>
    public void EnableCardHoverEffect(bool e, long cID)
    {
        if (opponentCards == null) return;

        foreach (CardPrefab cP in opponentCards)
        {
            if (cP != null && cP.CardInBattle != null && cP.CardInBattle.InBattleID == cID)
            {
                cP.EnableHoverEffect(e);
                return;
            }
        }
    }

    public void RefreshHoverLock()
    {
        RefreshHoverLock(playerCards);
        RefreshHoverLock(opponentCards);
    }

    /// <summary>
    /// A card still in hand (RoundPlayed -1) may rise when hovered, while played cards stay put.
    /// Empty slots, slots without card data and the currently zoomed card are left untouched.
    /// </summary>
    void RefreshHoverLock(CardPrefab[] cards)
    {
        if (cards == null) return;

        foreach (CardPrefab cP in cards)
        {
            if (cP == null || cP.CardInBattle == null || CardInBattleZoomedUI.IsZoomed(cP))
                continue;

            LevitateOnHover loh = cP.GetComponent<LevitateOnHover>();
            if (loh != null)
                loh.SetShouldMoveWhenHovering(cP.CardInBattle.RoundPlayed == -1, false);
        }
    }

    /// <summary>
    /// Turns off the pillzing effect on every opponent card and resets the HUD's solo pillz
    /// display.
    /// </summary>
    public void ClearOpponentBettingFeedback()
    {
        if (opponentCards != null)
        {
            foreach (CardPrefab cP in opponentCards)
            {
                if (cP != null)
                    cP.EnablePillzingEffect(false);
            }
        }

        if (NewUI.FightHud.Current != null)
            NewUI.FightHud.Current.SetSoloPillz(false, false);
    }

    public void EnableCardPillzingEffect(bool e, long cID)
    {
        if (opponentCards == null) return;

        foreach (CardPrefab cP in opponentCards)
        {
            if (cP != null && cP.CardInBattle != null && cP.CardInBattle.InBattleID == cID)
            {
                cP.EnablePillzingEffect(e);
                return;
            }
        }
    }

    /// <summary>
    /// Called when the player asks to forfeit the fight
    /// </summary>
    public void OnForfeitFight()
    {
        // The team-battle path has three cases. A pending vote opens the vote view. A vote started
        // less than 180 seconds ago shows the remaining wait: a last forfeit at 1000 with the
        // clock at 1100 gives 1180 > 1100, so 80 seconds. Otherwise a new vote is started. Outside
        // team battles, a confirmation popup forfeits only when confirmed.
        if (TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null)
        {
            // A vote is pending: open the forfeit view
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.ShouldShowForfeitPopup())
            {
                TeamBattleMng.Instance.ShouldOpenTeamBattleForfeitView();
            }
            // New forfeit vote in 3 minutes
            else
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.TimestampLastForfeit + 180 > AcuteUtils.Timestamp)
            {
                Popups.Instance.Show(T._("Wait!"), T._("You can't start a new forfeit vote yet, wait {0} seconds", TeamBattleMng.Instance.CurrentTeam.TeamBattle.TimestampLastForfeit + 180 - AcuteUtils.Timestamp));
            }
            // New forfeit vote
            else
            {
                TeamBattleHandler.Forfeit(TeamBattleMng.Instance.CurrentTeam.TeamBattle.ID, null);
            }
        }
        else
        {
            Popups.Instance.Show(T._("Forfeit?"), T._("Do you really want to forfeit this fight?"), () =>
            {
                Telemetry.ScreenView("combat_forfeit");
                BattleMng.Instance.Forfeit();
            }, null);
        }
    }

    /// <summary>
    /// One shared WaitForSeconds instance is reused on every loop pass instead of creating a new
    /// one each second.
    /// </summary>
    private static readonly WaitForSeconds waitOneSecond = new WaitForSeconds(1f);

    private Coroutine refreshTeamBattleForfeitButtonCr;
    public void StartRefreshTeamBattleForfeitButton()
    {
        // The coroutine handle is kept in the field passed by reference.
        Coroutines.SecureStart(RefreshTeamBattleForfeitButton(), ref refreshTeamBattleForfeitButtonCr);
    }
    private IEnumerator RefreshTeamBattleForfeitButton()
    {
        // Runs while this object is active and a team battle exists. Every second it mirrors
        // OnForfeitFight's three cases on the HUD button label: "Waiting...", a countdown from the
        // same 180-second window, or "Forfeit".
        while (this.gameObject != null && this.gameObject.activeSelf && TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null)
        {
            if (NewUI.FightHud.Current != null)
            {
                if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.ShouldShowForfeitPopup())
                    NewUI.FightHud.Current.SetForfeitLabel(T._("Waiting..."));
                else if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.TimestampLastForfeit + 180 > AcuteUtils.Timestamp)
                    NewUI.FightHud.Current.SetForfeitLabel(T._("Try in {0}s", TeamBattleMng.Instance.CurrentTeam.TeamBattle.TimestampLastForfeit + 180 - AcuteUtils.Timestamp));
                else
                    NewUI.FightHud.Current.SetForfeitLabel(T._("Forfeit"));
            }
            yield return waitOneSecond;
        }
    }

    /// <summary>
    /// Does nothing when the battle has no weather. Name and description are wrapped in TextMeshPro
    /// rich-text color tags before being inserted into the localized sentence.
    /// </summary>
    public void ShowWeatherText()
    {
        if (BattleMng.Instance.CurrentBattle.BattleWeather == null) return;

        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.ShowWeatherPanel(T._("Watch out! The current weather is {0} and it's effect is {1}", "<color=#FFAB00>" + WeatherConfig.GetWeatherName(BattleMng.Instance.CurrentBattle.BattleWeather.ID) + "</color>", "<color=#FFAB00>" + WeatherConfig.GetWeatherDescription(BattleMng.Instance.CurrentBattle.BattleWeather.ID, BattleMng.Instance.CurrentBattle.BattleWeather.Value) + "</color>"));
    }

    public void HideWeatherText()
    {
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.HideWeatherPanel();
    }

    public void ShowWeatherFeedback(string text)
    {
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.ShowWeatherRibbon(text);
    }

    /// <summary>
    /// Return the card prefab matching the InBattleID parameter
    /// </summary>
    public CardPrefab GetCardByID(int inBattleID)
    {
        foreach (CardPrefab cP in playerCards)
        {
            if (cP != null && cP.CardInBattle != null && cP.CardInBattle.InBattleID == inBattleID)
                return cP;
        }
        foreach (CardPrefab cP in opponentCards)
        {
            if (cP != null && cP.CardInBattle != null && cP.CardInBattle.InBattleID == inBattleID)
                return cP;
        }
        return null;
    }

    /// <summary>
    /// Whole seconds since startup at the last unforced-allowed refresh; throttles ranking
    /// requests.
    /// </summary>
    int previousLeftRankingUpdateTime = 0;

    public void RefreshLeftRanking(bool force = false)
    {
        NewUI.IFightHud hud = NewUI.FightHud.Current;
        if (hud == null) return;
        // Values are truncated to whole seconds. With a stored 42, unforced calls while
        // realtimeSinceStartup is between 42.0 and 42.99 return early, and the first call at 43
        // goes through. That allows at most one unforced refresh per whole second.
        if (!force && previousLeftRankingUpdateTime >= (int)Time.realtimeSinceStartupAsDouble) return;

        // The ranking panel is shown only for tourney, EFC and survivor rules; any other rule, or
        // no battle, hides it.
        if (BattleMng.Instance.CurrentBattle == null || (BattleMng.Instance.CurrentBattle.BattleRuleID != (int)ModesConfig.TOURNEY && BattleMng.Instance.CurrentBattle.BattleRuleID != ModesConfig.EFC && BattleMng.Instance.CurrentBattle.BattleRuleID != ModesConfig.SURVIVOR))
        {
            hud.SetLeftRankingVisible(false);
            return;
        }

        // Survivor shows only the win-streak score from the rule's player data. It starts no timer
        // and fetches no ranking, and the throttle time is not updated on this path.
        if (BattleMng.Instance.CurrentBattle.BattleRuleID == ModesConfig.SURVIVOR)
        {
            if (BattleRulesMng.Instance.GetBattleRule(ModesConfig.SURVIVOR) != null && BattleRulesMng.Instance.GetBattleRule(ModesConfig.SURVIVOR).PlayerData != null)
            {
                hud.SetLeftRankingSurvivor(T._("WIN STREAK:") + BattleRulesMng.Instance.GetBattleRule(ModesConfig.SURVIVOR).PlayerData.Score);
            }
            else
            {
                hud.SetLeftRankingVisible(false);
            }
            return;
        }

        bool isTourney = BattleMng.Instance.CurrentBattle.BattleRuleID == (int)ModesConfig.TOURNEY;

        hud.SetLeftRankingHeader(isTourney ? T._("Tourney ranking") : T._("EFC ranking"));
        // Starts the header countdown; the handle is stored in refreshLeftRankingTimerCr by
        // reference.
        Coroutines.SecureStart(RefreshLeftRankingTimer(), ref refreshLeftRankingTimerCr);

        // Recorded before the asynchronous request, so the throttle applies while the response is
        // still pending.
        previousLeftRankingUpdateTime = (int)Time.realtimeSinceStartupAsDouble;

        // On the first sighting of the player (previousPlayerRank 0), the gain equals the rank
        // itself, so rank 12 shows "+12". Afterwards the gain is old rank minus new rank: 12 to 9
        // shows "+3" as positive, and 9 to 11 shows "-2" as negative. A gain of zero, or the
        // player missing from the list, shows nothing. The HUD is re-read because it may be gone
        // when the response arrives.
        RankingsMng.Instance.GetShortRanking(isTourney ? "tourney" : "efc", ranking =>
        {
            int playerRankGain = 0;

            foreach (ResultRankingLine line in ranking)
            {
                if (line.Player.ID == PlayerMng.Instance.Player.ID)
                {
                    if (previousPlayerRank == 0)
                    {
                        playerRankGain = line.Rank;
                    }
                    else
                    {
                        playerRankGain = previousPlayerRank - line.Rank;
                    }
                    previousPlayerRank = line.Rank;
                }
            }

            if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.SetLeftRankingLines(ranking);

            if (playerRankGain != 0)
            {
                if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.ShowRankGain(playerRankGain > 0 ? "+" + playerRankGain : "" + playerRankGain, playerRankGain > 0);
            }
        });
    }

    /// <summary>
    /// Player's rank from the last ranking response; 0 until the player has been found in one.
    /// </summary>
    private int previousPlayerRank;

    private Coroutine refreshLeftRankingTimerCr;
    /// <summary>
    /// Every real-time second, the header timer text is rewritten. For tourneys, it uses the end
    /// time derived from the battle's creation time, or the current period's remaining seconds when
    /// that end time is not positive, and it switches to "Final ranking in progress" once no
    /// seconds remain. For EFC, it shows the season end time minus now. WaitForSecondsRealtime
    /// ignores Time.timeScale.
    /// </summary>
    private IEnumerator RefreshLeftRankingTimer()
    {
        while (this != null && this.gameObject.activeSelf && BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null)
        {
            if (NewUI.FightHud.Current != null)
            {
                if (BattleMng.Instance.CurrentBattle.BattleRuleID == ModesConfig.TOURNEY)
                {
                    long timestampRankingFinalization = TourneyMng.Instance.GetTournamentEndAt(BattleMng.Instance.CurrentBattle.CreationTime);
                    long secondsStatus = timestampRankingFinalization > 0 ? timestampRankingFinalization - AcuteUtils.Timestamp : TourneyMng.Instance.GetCurrentTournamentPeriodInSecondsFromNow();
                    NewUI.FightHud.Current.SetLeftRankingTimer(secondsStatus > 0 ? T._("Ends in") + " " + BradaRio.GetTimerTextFromSecondsLeft((int)secondsStatus, false, -1, true, true) : T._("Final ranking in progress"));
                }
                else if (BattleMng.Instance.CurrentBattle.BattleRuleID == ModesConfig.EFC)
                {
                    NewUI.FightHud.Current.SetLeftRankingTimer(T._("EFC season ends in") + " " + BradaRio.GetTimerTextFromSecondsLeft(GameMng.Instance.ClientParameters.EfcSeasonEndTime - AcuteUtils.Timestamp, false, -1, true, true));
                }
            }
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
