/*
 * Runs the rift battle scene in Unity. On enable it rebuilds the hand, panels and dialogs from
 * RiftMng's current rift, and ProcessStep then switches the whole view to match the rift's step.
 * Input arrives as clicks forwarded to OnCardClicked and OnPerkClicked, as presses of the fight
 * button, and as mouse polling in Update for long-press zoom and drag and drop. Each of these ends
 * in a RiftMng request whose callback refreshes cards and calls ProcessStep again, while the flags
 * isDrawingCard, isPickingPerk and areCardsFighting block further input until a callback,
 * OnRiftCallFailed or OnRiftStateResynced clears them. A second group of members owns the arena
 * camera: LateUpdate rewrites its position and field of view every frame from a base value plus
 * tweened shift and zoom, and several methods measure the board as fractions of the screen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UR;

public class RiftScene : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points at this component, so
    /// destroying an older scene object cannot wipe out a newer instance.
    /// </summary>
    public static RiftScene Instance;

    /// <summary>
    /// Used for every screen and world conversion here: the picking raycasts, the drag plane, the
    /// zoom and the board measurements. ApplyCamera also writes its local position and, for a
    /// perspective camera, its field of view on every LateUpdate.
    /// </summary>
    [Header("Main Camera")] [SerializeField]
    private Camera mainCamera;

    [Header("Rift Arena")] [SerializeField]
    private RiftArenaUI riftArenaUI;

    [Header("Interact with 3D Scene")] [SerializeField]
    private ClickOn3DScene clickOn3DScene;

    /// <summary>
    /// Parent of the player's hand prefabs while they sit in a row. SetPlayerCardsInCircle moves
    /// them under playerCardsCircleLayout, and the position lookups follow arePlayerCardsInCircle,
    /// but the glow helpers always scan this row layout.
    /// </summary>
    [Header("Cards Zones")] [SerializeField]
    private Transform playerCardsLayout;

    [SerializeField] private Transform playerCardsCircleLayout;
    [SerializeField] private Transform opponentCardsLayout;
    /// <summary>
    /// pickCardsLayout holds the offered cards and is emptied and refilled by ShowCardsToPick.
    /// pickPerksLayout holds the offered perks and is refilled by ShowPerksToPick.
    /// </summary>
    [SerializeField] private Transform pickCardsLayout;
    [SerializeField] private Transform pickPerksLayout;

    [Header("Other Zones")] [SerializeField]
    private Transform opponentPerkFeedbackLayout;

    [Header("Stage Infos")] [SerializeField]
    private StageInRiftUI stageInRiftUI;

    [Header("Player Infos")] [SerializeField]
    private PlayerInRiftUI playerInRiftUI;

    [Header("Opponent Infos")] [SerializeField]
    private OpponentInRiftUI opponentInRiftUI;

    [Header("Middle Infos")] [SerializeField]
    private MiddleInfosInRiftUI middleInfosInRiftUI;

    [Header("Other Infos")] [SerializeField]
    private OtherInfosInRiftUI otherInfosInRiftUI;

    [Header("Rift Map")] [SerializeField] private RiftMapUI riftMapUI;

    [Header("Transitions Titles")] [SerializeField]
    private TransitionTitlesInRiftUI transitionTitlesRiftUI;

    [Header("Game Over")] [SerializeField] private ResultInRiftUI resultInRiftUI;

    [Header("Tutorial")] [SerializeField] private RiftTutorialUI riftTutorialUI;

    /// <summary>
    /// riftHiddenCardPrefab replaces riftCardPrefab for opponent cards when the stage weather is
    /// DARKNESS. riftPerkPrefab is used both for offered perks and for the opponent's perk replay.
    /// </summary>
    [Header("Prefabs")] [SerializeField] private GameObject riftCardPrefab;
    [SerializeField] private GameObject riftHiddenCardPrefab;
    [SerializeField] private GameObject riftPerkPrefab;

    [Header("Particles")] [SerializeField] private ParticleSystem koFightParticles;

    [Header("Fight KO elements")] [SerializeField]
    private GameObject fightKoBorderImg;

    [Header("Enter Prismatic Elements")] [SerializeField]
    private GameObject prismaticModeParticles;

    [SerializeField] private GameObject prismaticModeText;

    /// <summary>
    /// Click-flow selections. pickedCardPrefab is an offered card waiting for a glowing hand card,
    /// switchCardPrefab is a hand card waiting for a second hand card, and pickedPerkPrefab is a
    /// targetable perk waiting for a hand card. Starting a drag or a resync drops the card
    /// selections.
    /// </summary>
    private RiftCardPrefab pickedCardPrefab;
    private RiftCardPrefab switchCardPrefab;
    private RiftPerkPrefab pickedPerkPrefab;
    /// <summary>
    /// Input locks. Each is set right before a RiftMng request and cleared in that request's
    /// callbacks, or by OnRiftCallFailed and OnRiftStateResynced. While one is set, the matching
    /// clicks, drags and fight-button presses are ignored.
    /// </summary>
    private bool isPickingPerk;
    private bool isDrawingCard;

    /// <summary>
    /// True between SetPlayerCardsInCircle and SetPlayerCardsBackToNormal. While it is set,
    /// HandleCardDrag cancels any drag, and GetPlayerCards and GetPlayerCardByPosition search the
    /// circle layout instead of the row.
    /// </summary>
    private bool arePlayerCardsInCircle;
    private bool areCardsFighting;
    /// <summary>
    /// Seconds since the last mouse button or key press. Update plays the next queued dialog once
    /// it passes 10 and then restarts the count.
    /// </summary>
    private float afkTime;

    /// <summary>
    /// Set by each in-stage step of ProcessStep and read by the delayed END_STAGE callback. That
    /// callback shows rewards only when a stage step ran since the last END_STAGE or GAME_OVER
    /// cleared the flag.
    /// </summary>
    private bool wasInStage;
    /// <summary>
    /// The last prismatic flag seen. OnEnable captures it from the rift, so a rift that is already
    /// prismatic does not replay the entry effect. ProcessStep only ever turns it to true.
    /// </summary>
    private bool oldIsPrismaticMode;

    // ---- Drag & drop
    private const float DragStartThreshold = 18f;

    private const float DragHandZoneDepth = 6f; // how far from the player's hand a drag still counts
    /// <summary>
    /// A candidate is the card or perk pressed during the current gesture. It becomes dragCard or
    /// dragPerk once the pointer is DragStartThreshold pixels from dragPressPos. dragDisplacedCard
    /// is the hand card sliding aside to show a pending switch.
    /// </summary>
    private RiftCardPrefab dragCandidate;
    private RiftCardPrefab dragCard;
    private RiftCardPrefab dragDisplacedCard;
    private RiftPerkPrefab dragPerkCandidate;
    private RiftPerkPrefab dragPerk;
    private bool dragIsPick;
    /// <summary>
    /// The hand position the current drag points at, with -1 meaning none. A switch drag starts on
    /// the card's own position; pick and perk drags start at -1 and gain a target only inside the
    /// hand zone.
    /// </summary>
    private int dragTargetPos = -1;
    private Vector3 dragPressPos;
    /// <summary>
    /// dragTilt is smoothed across frames by NextDragTilt. dragLastMouseX is the pointer x from the
    /// previous frame and is reset when a drag starts, so the first frame sees no jump.
    /// </summary>
    private float dragTilt;
    private float dragLastMouseX;

    public Camera MainCamera => mainCamera;
    public RiftArenaUI RiftArenaUI => riftArenaUI;
    public StageInRiftUI StageInRiftUI => stageInRiftUI;
    public PlayerInRiftUI PlayerInRiftUI => playerInRiftUI;
    public OpponentInRiftUI OpponentInRiftUI => opponentInRiftUI;
    public MiddleInfosInRiftUI MiddleInfosInRiftUI => middleInfosInRiftUI;
    public OtherInfosInRiftUI OtherInfosInRiftUI => otherInfosInRiftUI;
    /// <summary>
    /// The fight button's label and enabled state, exposed read-only and written only through
    /// SetFightButton.
    /// </summary>
    public string UITKFightText { get; private set; } = "";
    public bool UITKFightInteractable { get; private set; }

    /// <summary>
    /// The label is passed through T._ before it is stored. GAME_OVER sets an empty label with
    /// interactable false.
    /// </summary>
    private void SetFightButton(string label, bool interactable)
    {
        UITKFightText = T._(label);
        UITKFightInteractable = interactable;
    }

    public RiftMapUI RiftMapUI => riftMapUI;
    public TransitionTitlesInRiftUI TransitionTitlesInRiftUI => transitionTitlesRiftUI;
    public RiftTutorialUI RiftTutorialUI => riftTutorialUI;
    public bool ArePlayerCardsInCircle => arePlayerCardsInCircle;
    public bool AreCardsFighting => areCardsFighting;
    public List<CharacterDialogue> Dialogs => dialogs;

    private List<CharacterDialogue> dialogs = new List<CharacterDialogue>();

    /// <summary>
    /// Runs before OnEnable on the first activation, so Instance is already set when OnEnable
    /// starts building the scene.
    /// </summary>
    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Order matters here. The home redirect runs before any panel is touched, the hand is built
    /// before the tutorial and ProcessStep read it, and the prismatic flag is captured before
    /// ProcessStep so entering an already-prismatic rift plays no entry effect. After the early
    /// return, OnDisable's unsubscribes do nothing harmful, because removing a handler that was
    /// never added leaves a C# event unchanged.
    /// </summary>
    protected void OnEnable()
    {
        // Ambience starts before the run check, so OnDisable's RiftAmbience.End has a matching
        // Begin even when the scene sends the player straight home.
        RiftAmbience.Begin();

        // Without a playable run there is nothing to show here: go back home.
        if (!HasPlayableRun())
        {
            ScenesMng.Instance.ShowHome(false);
            return;
        }

        // Re-sync UI
        riftArenaUI.Refresh();
        LoadDialogs();
        // Destroys any existing hand prefabs and instantiates one per card in PlayerHand.
        ShowPlayerCards();
        stageInRiftUI.RefreshStageInfos();
        playerInRiftUI.RefreshPlayerInfos();
        clickOn3DScene.CanHover = true;

        // Tutorial
        riftTutorialUI.ShowTutorial();
        middleInfosInRiftUI.RefreshWinrates(false);

        // Enter prismatic mode?
        oldIsPrismaticMode = RiftMng.Instance.CurrentRift.PrismaticMode;

        // Update views according to current step
        ProcessStep();

        // The failure and resync handlers are attached only after the scene is built, and they are
        // detached again in OnDisable.
        RiftHandler.CallFailed += OnRiftCallFailed;
        RiftHandler.StateResynced += OnRiftStateResynced;
        FirebaseMng.Instance.LogEvent("view_ui", "ui_name", "RiftBattleView");
    }

    // True when the current rift has started and either has a stage or is on its game over screen.
    private static bool HasPlayableRun()
    {
        // A missing manager, a missing rift or a rift at STEP.NONE all count as not started. A
        // GAME_OVER rift with no stage still qualifies, so its result screen can open.
        Rift r = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        if (r == null || r.Step == RiftConfig.STEP.NONE)
            return false;
        return r.Stage != null || r.Step == RiftConfig.STEP.GAME_OVER;
    }

    /// <summary>
    /// Detaches the handlers first, so a late failure or resync cannot touch a disabled scene. Then
    /// the ambience is stopped and the rift skills panel is closed.
    /// </summary>
    protected void OnDisable()
    {
        RiftHandler.CallFailed -= OnRiftCallFailed;
        RiftHandler.StateResynced -= OnRiftStateResynced;

        SoundMng.Instance.StopAmbience(true);

        Scene3DUi.Instance.CloseRiftSkills();
        RiftAmbience.End();
    }

    /// <summary>
    /// A rift call failed: release the pending locks and give the player back the current step's controls.
    /// </summary>
    private void OnRiftCallFailed()
    {
        isDrawingCard = false;
        isPickingPerk = false;
        areCardsFighting = false;
        // The map's pending stage pick is released before the rift null check, so it is freed even
        // when no rift remains.
        riftMapUI.ReleaseStagePick();

        Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        if (rift == null)
        {
            return;
        }

        // The button label goes back to the one ProcessStep gives the step. Steps without a case,
        // such as END_STAGE, GAME_OVER and NONE, get only the lock reset above.
        switch (rift.Step)
        {
            case RiftConfig.STEP.PICK_CARD_START:
            case RiftConfig.STEP.PICK_CARD:
            case RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS:
                SetFightButton("Skip", true);
                break;

            case RiftConfig.STEP.PICK_PERK:   // deselect so the player can pick again
                foreach (Transform t in pickPerksLayout)
                {
                    t.GetComponent<RiftPerkPrefab>().OnDeselect();
                }

                break;

            case RiftConfig.STEP.PLACE_CARD_AND_FIGHT:
                SetFightButton("Fight", true);
                break;

            case RiftConfig.STEP.CHOOSE_REST_SHIELD_TRAINING:
                SetFightButton("Rest", true);
                break;

            case RiftConfig.STEP.CHOOSE_SHIELD_SPLIT:
            case RiftConfig.STEP.CHOOSE_POWER_INCREASE:
                SetFightButton("Ready", true);
                break;

            default:
                break;
        }
    }

    #region Game Loop

    /// <summary>
    /// Runs every frame in this order: idle timer, zoom, then drag. A zoom that starts this frame
    /// clears the drag candidates before HandleCardDrag could promote them.
    /// </summary>
    protected void Update()
    {
        afkTime += Time.deltaTime;

        // Holding mouse button 0 or any key resets the timer, so no dialog pops up while a card is
        // held or dragged.
        if (Input.GetMouseButton(0) || Input.anyKey)
        {
            afkTime = 0f;
        }

        // At 60 frames per second this fires after about 600 frames without input, then waits
        // another 10 seconds for the next dialog.
        if (afkTime > 10f)
        {
            PlayNextDialog();
            afkTime = 0f;
        }

        HandleLongPressZoom();
        HandleCardDrag();
    }

    // Hold a card briefly without moving the pointer to preview it up close; release returns it.
    private const float LongPressSeconds = 0.4f;
    private const float ZoomFactor = 2f;
    private const float ZoomTweenSeconds = 0.18f;

    // Margin kept between the zoomed card and the screen edges.
    private const float ZoomEdgePx = 8f;

    /// <summary>
    /// zoomCandidate is the card pressed and still waiting for the 0.4 s hold. zoomedCard is the
    /// card currently shown up close. The two home fields store its local position and scale so
    /// EndCardZoom can restore them.
    /// </summary>
    private RiftCardPrefab zoomCandidate;
    private RiftCardPrefab zoomedCard;
    private float zoomPressTime;
    private Vector3 zoomPressPos;
    private Vector3 zoomHomeLocalPos;
    private Vector3 zoomHomeScale;

    /// <summary>
    /// While a card is zoomed, nothing else runs here until the button is released. This also stops
    /// a second zoom from starting over the first.
    /// </summary>
    private void HandleLongPressZoom()
    {
        if (zoomedCard != null)
        {
            if (!Input.GetMouseButton(0))
            {
                EndCardZoom();
            }
            return;
        }

        // A press becomes a zoom candidate only outside UI and on a Clickable or LongClickable
        // collider whose object or parents hold a RiftCardPrefab with a card. Presses on perks
        // never zoom.
        if (Input.GetMouseButtonDown(0) && !IsPointerOverUI())
        {
            RiftCardPrefab rCP = RaycastRift<RiftCardPrefab>();
            if (rCP != null && rCP.Card != null)
            {
                zoomCandidate = rCP;
                zoomPressTime = Time.unscaledTime;
                zoomPressPos = Input.mousePosition;
            }
        }

        if (zoomCandidate == null)
        {
            return;
        }

        // The hold is cancelled once the button is up, once a card or perk drag is running, or
        // once the pointer has moved 18 pixels or more. For example, a press at (100, 100) that
        // moves to (110, 115) has travelled about 18.03 pixels and cancels.
        bool moved = !Input.GetMouseButton(0) ||
                     dragCard != null || dragPerk != null ||
                     Vector3.Distance(zoomPressPos, Input.mousePosition) >= DragStartThreshold;
        if (moved)
        {
            zoomCandidate = null;
        }
        else if (Time.unscaledTime - zoomPressTime >= LongPressSeconds)
        {
            // Unscaled time measures real seconds even when the game's timeScale changes. A press
            // at 3.0 s zooms on the first frame at or after 3.4 s.
            StartCardZoom(zoomCandidate);
            zoomCandidate = null;
            // A zoom suppresses dragging, so drop any pending drag candidate.
            dragCandidate = null;
            dragPerkCandidate = null;
        }
    }

    /// <summary>
    /// The bounds' eight corners projected to the screen, as a screen rectangle.
    /// </summary>
    private Rect ScreenRectOf(Bounds b)
    {
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, so i from 0 to 7 visits each
            // corner once. For example, i = 5 (binary 101) gives (max.x, min.y, max.z). Each
            // projected depth is dropped when the point is folded into the Vector2 bounds.
            Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                         (i & 2) == 0 ? b.min.y : b.max.y,
                                         (i & 4) == 0 ? b.min.z : b.max.z);
            Vector3 sp = mainCamera.WorldToScreenPoint(corner);
            min = Vector2.Min(min, sp);
            max = Vector2.Max(max, sp);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    // Keeps the zoomed card inside the screen on one axis, or centres it when it can't fit.
    private static float ClampZoomAxis(float centre, float size, float screen)
    {
        // half is half the zoomed size plus the margin. A 200 px card on a 1920 px screen gives
        // half = 200·2·0.5 + 8 = 208, so the centre is clamped into [208, 1712]. A 1000 px card
        // gives half·2 = 2016 ≥ 1920, so it is centred at 960.
        float half = size * ZoomFactor * 0.5f + ZoomEdgePx;
        return half * 2f >= screen ? screen * 0.5f : Mathf.Clamp(centre, half, screen - half);
    }

    /// <summary>
    /// Needs a camera and a child Renderer to size the card. Without either it returns before
    /// zoomedCard is set, so the press simply ends with no zoom.
    /// </summary>
    private void StartCardZoom(RiftCardPrefab c)
    {
        if (mainCamera == null || c == null)
        {
            return;
        }

        Renderer r = c.GetComponentInChildren<Renderer>();
        if (r == null)
        {
            return;
        }

        Transform t = c.transform;
        // Cancelling first stops any earlier tween from fighting the zoom tweens. The home values
        // are taken from wherever the card is at this moment.
        LeanTween.cancel(c.gameObject);
        zoomedCard = c;
        zoomHomeLocalPos = t.localPosition;
        zoomHomeScale = t.localScale;

        Bounds b = r.bounds;
        Rect sr = ScreenRectOf(b);

        // The screen rect was measured at normal size, and ClampZoomAxis multiplies it by
        // ZoomFactor, so the clamp accounts for the doubled card.
        Vector3 sp = mainCamera.WorldToScreenPoint(b.center);
        sp.x = ClampZoomAxis(sp.x, sr.width, Screen.width);
        sp.y = ClampZoomAxis(sp.y, sr.height, Screen.height);

        // An orthographic camera draws a card at the same size at any depth, so the card is scaled
        // instead. Its centre-to-pivot offset is scaled by the same factor, so the zoomed bounds
        // centre lands on the clamped point, one unit nearer the camera.
        if (mainCamera.orthographic)
        {
            // Orthographic: grow the card and bring it slightly in front of the board.
            LeanTween.scale(c.gameObject, zoomHomeScale * ZoomFactor, ZoomTweenSeconds).setEase(LeanTweenType.easeOutBack);
            Vector3 targetWorld = mainCamera.ScreenToWorldPoint(sp) - mainCamera.transform.forward * 1f;
            LeanTween.move(c.gameObject, targetWorld - (b.center - t.position) * ZoomFactor, ZoomTweenSeconds).setEase(LeanTweenType.easeOutBack);
            return;
        }

        // Perspective: bring the card closer to the camera so it looks bigger.
        float depth = Mathf.Max(mainCamera.nearClipPlane * 4f, Vector3.Dot(b.center - mainCamera.transform.position, mainCamera.transform.forward) / ZoomFactor);
        sp.z = depth;
        // Subtracting the centre-to-pivot offset puts the bounds centre, not the pivot, on the
        // target point. The scale stays untouched in this branch.
        Vector3 target = mainCamera.ScreenToWorldPoint(sp) - (b.center - t.position);
        LeanTween.move(c.gameObject, target, ZoomTweenSeconds).setEase(LeanTweenType.easeOutBack);
    }

    /// <summary>
    /// zoomedCard is cleared before the null check, so a second call does nothing. The card eases
    /// back to its home values in local space. The scale tween is skipped when the scale already
    /// equals home, as it does after a perspective zoom.
    /// </summary>
    private void EndCardZoom()
    {
        RiftCardPrefab c = zoomedCard;
        zoomedCard = null;
        if (c == null)
        {
            return;
        }

        LeanTween.cancel(c.gameObject);
        LeanTween.moveLocal(c.gameObject, zoomHomeLocalPos, ZoomTweenSeconds).setEase(LeanTweenType.easeOutQuad);
        if (c.transform.localScale != zoomHomeScale)
        {
            LeanTween.scale(c.gameObject, zoomHomeScale, ZoomTweenSeconds).setEase(LeanTweenType.easeOutQuad);
        }
    }

    /// <summary>
    /// The hand position a dragged card would currently be switched with, or -1.
    /// </summary>
    public int DragTargetLane
    {
        get
        {
            // Pick drags report -1, and so does a target equal to the card's own position. Only a
            // switch drag pointing at another slot yields a lane; dragging position 2 over
            // position 4 returns 4.
            if (dragCard == null || dragIsPick || dragTargetPos <= -1 || dragTargetPos == dragCard.Card.Position)
            {
                return -1;
            }

            return dragTargetPos;
        }
    }

    /// <summary>
    /// Works each frame in four stages: cancel everything outside the draggable steps, record a
    /// candidate on press, promote it once the pointer travels 18 pixels, then move or release the
    /// active drag.
    /// </summary>
    private void HandleCardDrag()
    {
        Rift rift = RiftMng.Instance.CurrentRift;
        RiftConfig.STEP step = rift != null ? rift.Step : RiftConfig.STEP.NONE;

        // Dragging applies only in the five listed steps. During a fight, or while the hand is in
        // its circle, any active drag is released without commit, so no request is sent.
        if ((step != RiftConfig.STEP.PLACE_CARD_AND_FIGHT && step != RiftConfig.STEP.PICK_CARD &&
             step != RiftConfig.STEP.PICK_CARD_START && step != RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS &&
             step != RiftConfig.STEP.PICK_PERK) || areCardsFighting || arePlayerCardsInCircle)
        {
            if (dragCard != null)
            {
                ReleaseCardDrag(false);
            }

            if (dragPerk != null)
            {
                ReleasePerkDrag(false);
            }

            dragCandidate = null;
            dragPerkCandidate = null;
            return;
        }

        // A new candidate needs a press with no drag active and the pointer off UI and modals. In
        // PICK_PERK only perks can be candidates; in the other steps only cards.
        if (Input.GetMouseButtonDown(0) && dragCard == null && dragPerk == null && !IsPointerOverUI())
        {
            if (step == RiftConfig.STEP.PICK_PERK)
            {
                RiftPerkPrefab rPP = RaycastRift<RiftPerkPrefab>();
                if (rPP != null && rPP.Perk != null && !isPickingPerk &&
                    riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK))
                {
                    dragPerkCandidate = rPP;
                    dragPressPos = Input.mousePosition;
                }
            }
            else
            {
                RiftCardPrefab rCP = RaycastRift<RiftCardPrefab>();
                if (rCP != null && rCP.Card != null)
                {
                    // In the fight step only the player's switchable hand cards can be dragged,
                    // and the tutorial must allow switching. Pressing a NoSwitch hand card shows
                    // the refusal text instead.
                    if (step == RiftConfig.STEP.PLACE_CARD_AND_FIGHT)
                    {
                        if (rCP.InPlayerHand && !rCP.NoSwitch &&
                            riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.SWITCH_CARDS))
                        {
                            dragCandidate = rCP;
                            dragPressPos = Input.mousePosition;
                        }
                        else if (rCP.InPlayerHand && rCP.NoSwitch && !areCardsFighting)
                        {
                            ShowNoSwitchRefusal(rCP);
                        }
                    }
                    else if (rCP.Card.Pickable && !isDrawingCard &&
                             CanDragPick(rCP, step))
                    {
                        // Outside the fight step the card must be an offered pickable card, no
                        // draw may be in flight, and CanDragPick must accept it for this step.
                        dragCandidate = rCP;
                        dragPressPos = Input.mousePosition;
                    }
                }
            }
        }

        // Uses the same 18 pixel threshold as the zoom cancel, so one gesture becomes either a
        // zoom or a drag, not both. A press that never travels that far is dropped on release.
        if (dragCandidate != null && dragCard == null && Input.GetMouseButton(0) &&
            Vector3.Distance(dragPressPos, Input.mousePosition) >= DragStartThreshold)
        {
            // The flag is true in every step except PLACE_CARD_AND_FIGHT, making the drag a pick
            // rather than a switch.
            StartCardDrag(dragCandidate, !(step == RiftConfig.STEP.PLACE_CARD_AND_FIGHT));
            dragCandidate = null;
        }

        if (dragPerkCandidate != null && dragPerk == null && Input.GetMouseButton(0) &&
            Vector3.Distance(dragPressPos, Input.mousePosition) >= DragStartThreshold)
        {
            StartPerkDrag(dragPerkCandidate);
            dragPerkCandidate = null;
        }

        // Each press records either a card or a perk candidate, and only when neither drag is
        // active, so at most one of these branches runs. The drag commits on the first frame the
        // button is found up.
        if (dragCard != null)
        {
            if (Input.GetMouseButton(0))
            {
                UpdateCardDrag();
            }
            else
            {
                ReleaseCardDrag(true);
            }
        }
        else if (dragPerk != null)
        {
            if (Input.GetMouseButton(0))
            {
                UpdatePerkDrag();
            }
            else
            {
                ReleasePerkDrag(true);
            }
        }

        // Dropping the candidates on release means a press that never crossed the threshold leaves
        // nothing behind for the next gesture.
        if (Input.GetMouseButtonUp(0))
        {
            dragCandidate = null;
            dragPerkCandidate = null;
        }
    }

    /// <summary>
    /// Whether a card to pick can be dragged in the current step: leaders at the leader pick,
    /// oculus cards at the oculus pick, other cards at the card pick.
    /// </summary>
    private bool CanDragPick(RiftCardPrefab rCP, RiftConfig.STEP step)
    {
        // The leader test comes before the oculus test, so a card flagged as both follows the
        // leader rule.
        if (rCP.Card.IsLeader)
        {
            return step == RiftConfig.STEP.PICK_CARD_START &&
                   riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.DRAW_LEADER);
        }
        if (rCP.Card.IsOculus)
        {
            return step == RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS;
        }
        return step == RiftConfig.STEP.PICK_CARD &&
               riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.DRAW_CARD);
    }

    /// <summary>
    /// Three checks, and any one of them blocks zoom and drag presses: the EventSystem's pointer
    /// test, any open keyboard modal, and the PointerOverUITK test.
    /// </summary>
    private static bool IsPointerOverUI()
    {
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            return true;
        }

        if (KeyboardMng.Instance != null && KeyboardMng.Instance.AnyModalOpen())
            return true;

        return ClickOn3DScene.PointerOverUITK(Input.mousePosition);
    }

    /// <summary>
    /// Uses only the first hit along the pointer ray. If a collider with another tag, or with no T
    /// in its parents, is in front, the result is null even when a card lies behind it.
    /// </summary>
    private T RaycastRift<T>() where T : Component
    {
        if (Physics.Raycast(mainCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
        {
            if (hit.collider.tag == "Clickable" || hit.collider.tag == "LongClickable")
            {
                return hit.collider.GetComponentInParent<T>();
            }
        }

        return null;
    }

    /// <summary>
    /// Lifts the card under the pointer and has it follow the pointer.
    /// </summary>
    private void StartCardDrag(RiftCardPrefab rCP, bool isPick)
    {
        // Clears any click selection so only the drag drives the glows. A click-selected offered
        // card that is itself being dragged keeps its field, and ReleasePickDrag clears it on
        // commit.
        if (switchCardPrefab != null)
        {
            switchCardPrefab.OnDeselect();
            switchCardPrefab = null;
            UnglowAllCards();
        }

        if (pickedCardPrefab != null && pickedCardPrefab != rCP)
        {
            pickedCardPrefab.OnDeselect();
            pickedCardPrefab = null;
            UnglowAllCards();
        }

        dragIsPick = isPick;
        dragCard = rCP;
        // A switch drag starts targeting its own slot, so DragTargetLane reports -1 until the
        // pointer reaches another slot. A pick drag has no target until it enters the hand zone.
        dragTargetPos = isPick ? -1 : rCP.Card.Position;
        dragTilt = 0f;
        dragLastMouseX = Input.mousePosition.x;
        // Hover stays off while dragging. Both ReleaseCardDrag and ReleasePerkDrag turn it back
        // on.
        clickOn3DScene.CanHover = false;
        dragCard.BeginDrag();
        SoundMng.Instance.PlaySFX("rift_card_click");

        // While picking, the glow marks the allowed targets, and ReleasePickDrag only commits on a
        // glowing card. If the hand already holds a leader, or an oculus, only those cards glow;
        // otherwise every hand card does.
        if (isPick)
        {
            if (rCP.Card.IsLeader)
            {
                if (RiftMng.Instance.CurrentRift.PlayerHand.Cards.FirstOrDefault(c => c.IsLeader) != null)
                {
                    GlowLeaderCards();
                    return;
                }
            }

            if (rCP.Card.IsOculus)
            {
                if (RiftMng.Instance.CurrentRift.PlayerHand.Cards.FirstOrDefault(c => c.IsOculus) != null)
                {
                    GlowOculusCards();
                    return;
                }
            }

            // Same affordance as the click flow: the cards it can replace glow while it is held.
            GlowReplaceableCards();
        }
    }

    /// <summary>
    /// Lifts the perk under the pointer and has it follow the pointer.
    /// </summary>
    private void StartPerkDrag(RiftPerkPrefab pP)
    {
        if (pickedPerkPrefab != null)
        {
            pickedPerkPrefab.OnDeselect();
            pickedPerkPrefab = null;
        }

        if (switchCardPrefab != null)
        {
            switchCardPrefab.OnDeselect();
            switchCardPrefab = null;
        }

        // Glows are reset before the perk's own targets light up. An untargetable perk leaves the
        // hand unlit and commits anywhere inside the hand zone.
        UnglowAllCards();

        dragPerk = pP;
        dragTargetPos = -1;
        dragTilt = 0f;
        dragLastMouseX = Input.mousePosition.x;
        clickOn3DScene.CanHover = false;
        dragPerk.BeginDrag();
        SoundMng.Instance.PlaySFX("rift_card_click");

        // Same affordance as a click-selected perk: glow the cards it can land on.
        if (pP.Perk.Targetable)
        {
            if (pP.Perk.ID == 2)   // evolve skips maxed cards, matching the click flow
            {
                GlowEvolvableCards();
            }
            else
            {
                GlowBoostableCards();
            }
        }
    }

    /// <summary>
    /// The point under the pointer on the horizontal plane through the reference.
    /// </summary>
    private Vector3 DragPlanePoint(Transform reference)
    {
        // The plane passes through the item's current position, so it moves at its own height.
        // Plane.Raycast returns false for a parallel ray or one pointing away from the plane, and
        // the item then stays put.
        Plane plane = new Plane(Vector3.up, reference.position);
        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);
        // Parallel ray: the card stays in place.
        return plane.Raycast(ray, out float dist) ? ray.GetPoint(dist) : reference.position;
    }

    /// <summary>
    /// The mouse's horizontal travel since last frame, turned into a smoothed [-12°, 12°] tilt.
    /// </summary>
    private float NextDragTilt()
    {
        float dx = Input.mousePosition.x - dragLastMouseX;
        dragLastMouseX = Input.mousePosition.x;
        // Each frame the target is dx·1.2 clamped to ±12, and the tilt moves a quarter of the way
        // toward it. With a steady 20 px per frame from zero, the target is 12 and the tilt goes
        // 3, 5.25, then about 6.94. Callers negate the result.
        dragTilt = Mathf.Lerp(dragTilt, Mathf.Clamp(dx * 1.2f, -12f, 12f), 0.25f);

        return dragTilt;
    }

    /// <summary>
    /// The hand position whose card is nearest the point along x. With requireHandZone, the
    /// point must also be close enough to the player's hand, otherwise -1.
    /// </summary>
    private int NearestHandPos(Vector3 point, bool requireHandZone)
    {
        // The hand zone is a band of 6 world units on either side of the hand row along z. With
        // the hand at z = -4, a point at z = 1.5 is 5.5 away and counts; at z = 3 it is 7 away and
        // gives -1.
        if (requireHandZone && Mathf.Abs(point.z - playerCardsLayout.position.z) > DragHandZoneDepth)
        {
            return -1;
        }

        int best = -1;
        float bestDist = float.MaxValue;
        // Only x is compared, so depth does not affect the choice once inside the zone. An empty
        // hand returns -1. On a tie, the first card in child order wins, because the comparison is
        // strict.
        foreach (RiftCardPrefab rCP in GetPlayerCards())
        {
            float dist = Mathf.Abs(point.x - rCP.transform.position.x);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = rCP.Card.Position;
            }
        }

        return best;
    }

    /// <summary>
    /// A pick drag recomputes its target every frame with the zone required, so leaving the zone
    /// clears it. A switch drag ignores depth, changes target only when the nearest slot differs,
    /// and keeps its last target when no slot is found.
    /// </summary>
    private void UpdateCardDrag()
    {
        Vector3 hoverPoint = DragPlanePoint(dragCard.transform);

        dragCard.UpdateDrag(hoverPoint, -NextDragTilt());

        if (dragIsPick)
        {
            // Hovering over your own zone draws this card over the nearest hand card.
            dragTargetPos = NearestHandPos(hoverPoint, true);
            return;
        }

        int overPos = NearestHandPos(hoverPoint, false);
        if (overPos > -1 && overPos != dragTargetPos)
        {
            SetDragTarget(overPos);
        }
    }

    /// <summary>
    /// Perk targets are always zone-gated, so releasing a perk away from the hand finds no target
    /// and does not commit.
    /// </summary>
    private void UpdatePerkDrag()
    {
        Vector3 hoverPoint = DragPlanePoint(dragPerk.transform);

        dragPerk.UpdateDrag(hoverPoint, -NextDragTilt());
        dragTargetPos = NearestHandPos(hoverPoint, true);
    }

    /// <summary>
    /// Changes the switch target of the dragged card: the previous displaced card slides back,
    /// the new one slides toward the dragged card and the facing opponent card glows.
    /// </summary>
    private void SetDragTarget(int pos)
    {
        // The old target is undone first, using dragTargetPos before it is overwritten: the
        // displaced card slides back and the opponent card facing the old lane loses its glow.
        if (dragDisplacedCard != null)
        {
            dragDisplacedCard.SlideBodyBack();
            dragDisplacedCard = null;
        }

        RiftCardPrefab targetCard = dragTargetPos > -1 ? GetOpponentCardByPosition(dragTargetPos) : null;
        if (targetCard != null)
        {
            targetCard.HideGlowCardVFX();
        }

        dragTargetPos = pos;
        // Returning to the card's own slot leaves no displaced card and no glow, which
        // ReleaseCardDrag treats as a cancel.
        if (pos != dragCard.Card.Position)
        {
            RiftCardPrefab occupant = GetPlayerCardByPosition(pos);
            if (occupant != null && !occupant.NoSwitch)
            {
                dragDisplacedCard = occupant;
                dragDisplacedCard.SlideBodyToWorld(dragCard.transform.position);
            }
            else
            {
                // Unswappable target: refuse and fall back to the dragged card's own spot.
                if (occupant != null)
                {
                    ShowNoSwitchRefusal(occupant);
                }
                // Falling back to the own position makes the next frame's nearest slot differ
                // again, so this runs every frame while the pointer stays over a NoSwitch card.
                // ShowNoSwitchRefusal limits the text to once a second per card.
                dragTargetPos = dragCard.Card.Position;
                return;
            }

            // The opponent card in the target lane gets a yellow-orange glow, showing which card
            // the carried card would face after the switch.
            RiftCardPrefab facing = GetOpponentCardByPosition(pos);
            if (facing != null)
            {
                facing.ShowGlowCardVFX(new Color(1f, 0.8f, 0.2f), 0f);
            }
        }
    }

    /// <summary>
    /// End of a card drag. With commit, a displaced card means a switch; otherwise the card
    /// goes back to its slot.
    /// </summary>
    private void ReleaseCardDrag(bool commit)
    {
        // All drag fields are copied to locals and reset before anything else. Later frames and
        // callbacks then see no active drag, whichever path returns and while any request is still
        // pending.
        RiftCardPrefab moved = dragCard;
        RiftCardPrefab displaced = dragDisplacedCard;
        int targetPos = dragTargetPos;
        bool isPick = dragIsPick;
        dragCard = null;
        dragDisplacedCard = null;
        dragTargetPos = -1;
        dragIsPick = false;

        clickOn3DScene.CanHover = true;

        if (isPick)
        {
            ReleasePickDrag(moved, targetPos, commit);
            return;
        }

        // The facing glow is cleared on both commit and cancel.
        RiftCardPrefab releaseTarget = targetPos > -1 ? GetOpponentCardByPosition(targetPos) : null;
        if (releaseTarget != null)
        {
            releaseTarget.HideGlowCardVFX();
        }

        // Three cases cancel: a release without commit, no displaced card (the target was the own
        // slot or an unswappable card), or a target equal to the card's own position.
        if (!commit || displaced == null || targetPos == moved.Card.Position)
        {
            // Cancel: the carried card eases back to its own slot, the displaced card slides back.
            moved.CancelDrag();
            if (displaced != null)
            {
                displaced.SlideBodyBack();
            }

            return;
        }

        SoundMng.Instance.PlaySFX("rift_card_switch");
        moved.SettleDragVisual();

        // The destination is read now, before the request, because the success callback runs later
        // and the displaced card may have moved by then.
        Vector3 targetSlotPos = displaced.transform.position;
        // SwitchCards takes the two hand positions. On success the carried card flies to the
        // captured slot, and 0.25 s later the hand is refreshed from the last cards update, both
        // prefabs snap into their arena slots, and the win rates and side panel are redrawn.
        RiftMng.Instance.SwitchCards(moved.Card.Position, targetPos, () =>
        {
            moved.MoveTo(targetSlotPos, -8f);

            LeanTween.delayedCall(0.25f, () =>
            {
                RefreshPlayerCards();

                moved.OnInstantEnterArena();
                displaced.OnInstantEnterArena();
                middleInfosInRiftUI.RefreshWinrates(false);
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.SWITCH_CARDS);
            });
        });
    }

    /// <summary>
    /// End of a pick drag: released over a glowing hand card, the picked card replaces it.
    /// </summary>
    private void ReleasePickDrag(RiftCardPrefab moved, int targetPos, bool commit)
    {
        RiftCardPrefab target = targetPos > -1 ? GetPlayerCardByPosition(targetPos) : null;

        // A commit needs a target slot in the hand zone whose card is still glowing from
        // StartCardDrag, and no other draw in flight. Otherwise the card goes back and the glows
        // are cleared.
        if (!commit || target == null || !target.IsGlowing || isDrawingCard)
        {
            moved.CancelDrag();
            UnglowAllCards();
            return;
        }

        UnglowAllCards();
        // Held from here until the delayed callback ends, and it blocks new pick drags, clicks and
        // the fight button. Besides that callback, only OnRiftCallFailed and OnRiftStateResynced
        // reset it.
        isDrawingCard = true;

        moved.SettleDragVisual();
        // The dragged card may also be the click-selected one. Clearing the selection stops a
        // later hand-card click from sending a second pick.
        if (pickedCardPrefab == moved)
        {
            pickedCardPrefab = null;
        }

        Vector3 targetSlotPos = target.transform.position;

        // The three branches differ only in the RiftMng call, the sound and the tutorial action,
        // and the oculus branch reports no tutorial action. Each callback moves the picked card
        // onto the old slot and sends the replaced card out through the portal. After 0.35 s it
        // resets that card, refreshes the hand, advances the step and releases the lock.
        if (moved.Card.IsLeader)
        {
            SoundMng.Instance.PlaySFX("rift_card_pick_leader");
            RiftMng.Instance.PickRiftLeader(moved.Card.Position, target.Card.Position, () =>
            {
                moved.MoveTo(targetSlotPos, -4f);
                target.OnExitArenaByPortal(true);
                LeanTween.delayedCall(0.35f, () =>
                {
                    target.OnInstantEnterArena();
                    RefreshPlayerCards();
                    riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.DRAW_LEADER);
                    ProcessStep();
                    isDrawingCard = false;
                });
            });
            return;
        }

        if (moved.Card.IsOculus)
        {
            SoundMng.Instance.PlaySFX("rift_card_pick_leader");
            RiftMng.Instance.PickRiftOculus(moved.Card.Position, target.Card.Position, () =>
            {
                moved.MoveTo(targetSlotPos, -4f);
                target.OnExitArenaByPortal(true);
                LeanTween.delayedCall(0.35f, () =>
                {
                    target.OnInstantEnterArena();
                    RefreshPlayerCards();
                    ProcessStep();
                    isDrawingCard = false;
                });
            });
            return;
        }

        SoundMng.Instance.PlaySFX("rift_card_pick");
        RiftMng.Instance.PickRiftCard(moved.Card.Position, target.Card.Position, () =>
        {
            moved.MoveTo(targetSlotPos, -4f);
            target.OnExitArenaByPortal(true);
            LeanTween.delayedCall(0.35f, () =>
            {
                target.OnInstantEnterArena();
                RefreshPlayerCards();
                riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.DRAW_CARD);
                ProcessStep();
                isDrawingCard = false;
            });
        });
    }

    /// <summary>
    /// End of a perk drag. Targetable: commit onto the glowing card under the pointer, same path as
    /// a click on that card; untargetable: commit anywhere over the hand.
    /// </summary>
    private void ReleasePerkDrag(bool commit)
    {
        RiftPerkPrefab perk = dragPerk;
        int targetPos = dragTargetPos;
        dragPerk = null;
        dragTargetPos = -1;
        clickOn3DScene.CanHover = true;
        // CancelDrag runs on every release, commit or not, so the perk returns to its place before
        // any result is known.
        perk.CancelDrag();

        // A release while another perk request is pending is treated as a cancel.
        if (!commit || isPickingPerk)
        {
            UnglowAllCards();
            return;
        }

        if (perk.Perk.Targetable)
        {
            RiftCardPrefab target = targetPos > -1 ? GetPlayerCardByPosition(targetPos) : null;
            if (target == null || !target.IsGlowing)
            {
                UnglowAllCards();
                return;
            }

            UnglowAllCards();
            perk.PlayPerkSound();
            isPickingPerk = true;

            // The second callback is the failure path: every offered perk is deselected and the
            // lock is released, so the player can choose again.
            RiftMng.Instance.PickRiftPerk(perk.Perk.Position, target.Card.Position, () =>
            {
                RefreshPlayerCards(true);
                playerInRiftUI.RefreshPlayerInfos();
                riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK);
                ProcessStep();
                isPickingPerk = false;
            }, () =>
            {
                foreach (Transform t in pickPerksLayout)
                {
                    t.GetComponent<RiftPerkPrefab>().OnDeselect();
                }

                isPickingPerk = false;
            });
            return;
        }

        // Untargetable: valid release anywhere over the hand.
        if (targetPos < 0)
        {
            // Released outside the hand zone: nothing is sent. For an untargetable perk there is
            // also no glow to clear.
            return;
        }

        UnglowAllCards();
        perk.PlayPerkSound();
        isPickingPerk = true;

        // A target of -1 means the perk applies to no card. For ID 7 the opponent hit with the
        // perk's value plays after the request succeeds, before the hand is refreshed.
        RiftMng.Instance.PickRiftPerk(perk.Perk.Position, -1, () =>
        {
            if (perk.Perk.ID == 7)
            {
                opponentInRiftUI.HitOpponent(perk.Perk.Value, true);
            }
            RefreshPlayerCards(true);
            playerInRiftUI.RefreshPlayerInfos();
            riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK);
            ProcessStep();
            isPickingPerk = false;
        }, () =>
        {
            foreach (Transform t in pickPerksLayout)
            {
                t.GetComponent<RiftPerkPrefab>().OnDeselect();
            }

            isPickingPerk = false;
        });
    }

    #endregion

    /// <summary>
    /// Refreshes the UI regarding current rift step and type.
    /// </summary>
    /// <param name="refreshArena"></param>
    public void ProcessStep(bool refreshArena = false)
    {
        // When set, the arena, dialogs, hand and player panel are rebuilt before the step switch.
        // OnRiftStateResynced passes true; the other callers use the default.
        if (refreshArena)
        {
            riftArenaUI.Refresh();
            LoadDialogs();
            RefreshPlayerCards();
            playerInRiftUI.RefreshPlayerInfos();
        }

        // With no manager or no rift, there is nothing to show, so the player goes home; STEP.NONE
        // does the same below.
        if (RiftMng.Instance == null || RiftMng.Instance.CurrentRift == null)
        {
            ScenesMng.Instance.ShowHome();
            return;
        }

        // The entry effect plays at most once per enable, since only OnEnable can put the flag
        // back to false.
        if (!oldIsPrismaticMode && RiftMng.Instance.CurrentRift.PrismaticMode)
        {
            oldIsPrismaticMode = true;
            ShowEnterPrismaticMode();
        }

        // Each case shows or hides its panels, sets the action text, then brings in its content:
        // offered cards, offered perks, the opponent, the map, the result screen or a button for
        // the choice steps. Steps without a case fall to default and change nothing.
        switch (RiftMng.Instance.CurrentRift.Step)
        {
            default:
                return;
            case RiftConfig.STEP.NONE:
                ScenesMng.Instance.ShowHome();
                return;
            case RiftConfig.STEP.PICK_CARD_START:

                wasInStage = true;
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                // PICK_CARD_START and CHOOSE_ONLY_ONE_OCULUS hide the opponent panel and middle
                // zone. PICK_CARD and PICK_PERK show the opponent panel only while it still has
                // lives.
                opponentInRiftUI.gameObject.SetActive(false);
                middleInfosInRiftUI.HideMiddleZone();
                stageInRiftUI.SetActionText(T._("Pick a leader or skip"));
                ShowCardsToPick();
                return;

            case RiftConfig.STEP.PICK_CARD:

                wasInStage = true;
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                opponentInRiftUI.gameObject.SetActive(RiftMng.Instance.CurrentRift.OpponentLives > 0);
                opponentInRiftUI.RefreshOpponentInfos();
                middleInfosInRiftUI.ShowMiddleZone(true);
                middleInfosInRiftUI.RefreshWinrates(false);
                stageInRiftUI.SetActionText(T._("Pick a card or skip"));
                ShowCardsToPick();
                return;

            case RiftConfig.STEP.PICK_PERK:

                wasInStage = true;
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                opponentInRiftUI.gameObject.SetActive(RiftMng.Instance.CurrentRift.OpponentLives > 0);
                opponentInRiftUI.RefreshOpponentInfos();
                middleInfosInRiftUI.ShowMiddleZone(true);
                middleInfosInRiftUI.RefreshWinrates(false);
                stageInRiftUI.SetActionText(T._("Pick a perk"));
                stageInRiftUI.RefreshStageInfos();
                ShowPerksToPick();
                return;

            case RiftConfig.STEP.PLACE_CARD_AND_FIGHT:

                // ShowOpponent sets the Fight button once the pick layouts have left. 0.5 s after
                // that, the opponent's last perk is replayed, and when there is none the opponent
                // infos were already refreshed here.
                wasInStage = true;
                transitionTitlesRiftUI.ShowFightTransition();
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                stageInRiftUI.SetActionText(T._("place your cards and fight"));
                stageInRiftUI.RefreshStageInfos();
                opponentInRiftUI.gameObject.SetActive(true);

                // The opponent infos are refreshed after the opponent's perk feedback otherwise.
                if (RiftMng.Instance.CurrentRift.LastOpponentPerk == null)
                {
                    opponentInRiftUI.RefreshOpponentInfos();
                }

                middleInfosInRiftUI.ShowMiddleZone(false);
                middleInfosInRiftUI.RefreshWinrates(true);
                ShowOpponent(() =>
                {
                    LeanTween.delayedCall(0.5f, () => ShowOpponentPerkPicked());
                });
                return;

            case RiftConfig.STEP.END_STAGE:
                // Clears the dialog queue and hides the perks. 1.25 s later it grants the stage's
                // rewards, empties the board and opens the map, through the HUD's transition when
                // a HUD exists.
                dialogs = new List<CharacterDialogue>();
                HidePerksInPortals();
                riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.TUTORIAL_STEP_COMPLETED);
                opponentInRiftUI.gameObject.SetActive(false);
                otherInfosInRiftUI.RefreshPlayerInfos(stageInRiftUI.IsSmall);
                LeanTween.delayedCall(1.25f, () =>
                {
                    // Collect the rewards!
                    if (wasInStage)
                    {
                        Rift rift = RiftMng.Instance.CurrentRift;
                        if (rift != null && rift.FirstMapPath.Rewards != null)
                        {
                            SoundMng.Instance.PlaySFX("rift_reward");
                            // A non-null list plays the reward sound even when empty. With exactly
                            // one reward the popup depends on its type, compared
                            // case-insensitively; with two or more the popup always shows.
                            if (rift.FirstMapPath.Rewards.Count > 0)
                            {
                                // A lone rift XP reward shows no popup.
                                if (rift.FirstMapPath.Rewards.Count >= 2 ||
                                    !rift.FirstMapPath.Rewards[0].Type.ToLowerInvariant().Equals("theriftxp"))
                                {
                                    Scene3DUi.Instance.ShowLightRewards(rift.FirstMapPath.Rewards);
                                }
                            }
                        }

                        // An achievement ID of 0 adds nothing, and an ID is added to the
                        // notification list at most once.
                        if (rift != null && rift.FirstMapPath.DoneAchievementID != 0 &&
                            !Scene3DUi.Instance.RiftNotificationObjectivesIDs.Contains(rift.FirstMapPath.DoneAchievementID))
                        {
                            Scene3DUi.Instance.RiftNotificationObjectivesIDs.Add(rift.FirstMapPath.DoneAchievementID);
                        }
                    }

                    ClearOpponentCards();
                    ClearCardsToPick();
                    ClearPerksToPick();

                    wasInStage = false;

                    // With a HUD the map opens from the transition's callback, and the return
                    // skips the direct call below.
                    NewUI.IRiftHud hud = NewUI.RiftHud.Current;
                    if (hud != null)
                    {
                        hud.PlayRiftTransition(() => riftMapUI.ShowMap(), false);
                        return;
                    }

                    riftMapUI.ShowMap();
                });

                return;

            case RiftConfig.STEP.GAME_OVER:
                wasInStage = false;
                // The button is blanked and disabled before the result screen opens. OnFightButton
                // then only shows Wait... for this step.
                SetFightButton("", false);
                stageInRiftUI.SetActionText("");
                opponentInRiftUI.gameObject.SetActive(false);
                riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.TUTORIAL_STEP_COMPLETED);
                resultInRiftUI.ShowGameOver();
                resultInRiftUI.RefreshGameOverInfos();
                return;

            case RiftConfig.STEP.CHOOSE_REST_SHIELD_TRAINING:
                wasInStage = true;
                opponentInRiftUI.gameObject.SetActive(false);
                // The rest heal sits between the two tag arguments, so only the number takes the
                // colour tag's styling.
                stageInRiftUI.SetActionText(
                    T._("You have been healed of {0}{1}{2} HP", "<color=#00FFED>",
                        RiftMng.Instance.CurrentRift.RestHeal, "</color>"));
                SetFightButton("Rest", true);
                return;

            case RiftConfig.STEP.CHOOSE_SHIELD_SPLIT:
                wasInStage = true;
                opponentInRiftUI.gameObject.SetActive(false);
                stageInRiftUI.SetActionText(
                    T._("You got {0}{1}{2} shield points", "<color=#00FFED>",
                        RiftMng.Instance.CurrentRift.GeneratedShields, "</color>"));
                SetFightButton("Ready", true);
                return;

            case RiftConfig.STEP.CHOOSE_POWER_INCREASE:
                wasInStage = true;
                opponentInRiftUI.gameObject.SetActive(false);
                stageInRiftUI.SetActionText(
                    T._("Your characters got {0}{1}{2} power", "<color=#00FFED>",
                        RiftMng.Instance.CurrentRift.AddedPower, "</color>"));
                SetFightButton("Ready", true);
                return;

            case RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS:
                wasInStage = true;
                otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                opponentInRiftUI.gameObject.SetActive(false);
                middleInfosInRiftUI.HideMiddleZone();
                stageInRiftUI.SetActionText(T._("Pick an Oculus or skip"));
                ShowCardsToPick();
                return;
        }
    }

    /// <summary>
    /// The text starts at zero scale and pops in over 0.2 s. It is held 0.5 s, and the chain ends
    /// by hiding both the text and the particles.
    /// </summary>
    private void ShowEnterPrismaticMode()
    {
        SoundMng.Instance.PlaySFX("rift_prismatic_mode");
        prismaticModeText.transform.localScale = Vector3.zero;
        prismaticModeText.SetActive(true);
        prismaticModeParticles.SetActive(true);

        playerInRiftUI.BounceLife();

        LeanTween.scale(prismaticModeText, Vector3.one, 0.2f).setEase(LeanTweenType.easeOutBack).setOnComplete(() =>
        {
            LeanTween.delayedCall(0.5f, () =>
            {
                LeanTween.scale(prismaticModeText, Vector3.one, 0.2f).setEase(LeanTweenType.easeInBack)
                    .setOnComplete(() =>
                    {
                        prismaticModeText.SetActive(false);
                        prismaticModeParticles.SetActive(false);
                    });
            });
        });
    }

    /// <summary>
    /// Outgoing layouts animate out first, and their durations add up in stageChangeDelay before
    /// the offers appear. With opponents and perks both visible, the picks arrive after 0.33 + 1.5
    /// = 1.83 s; with neither visible, the delay is zero.
    /// </summary>
    private void ShowCardsToPick()
    {
        ClearCardsToPick();

        if (switchCardPrefab != null)
        {
            switchCardPrefab.OnDeselect();
            switchCardPrefab = null;
            UnglowAllCards();
        }

        float stageChangeDelay = 0f;
        if (opponentCardsLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in opponentCardsLayout)
            {
                t.GetComponent<RiftCardPrefab>().OnExitArena();
            }

            LeanTween.delayedCall(0.33f, () => { opponentCardsLayout.gameObject.SetActive(false); });
            stageChangeDelay += 0.33f;
        }

        if (pickPerksLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in pickPerksLayout)
            {
                t.GetComponent<RiftPerkPrefab>().OnExitArena();
            }

            LeanTween.delayedCall(1.5f, () =>
            {
                pickPerksLayout.gameObject.SetActive(false);
                ClearPerksToPick();
            });
            stageChangeDelay += 1.5f;
        }

        LeanTween.delayedCall(stageChangeDelay, () =>
        {
            SetFightButton("Skip", true);
            pickCardsLayout.gameObject.SetActive(true);

            // The prefabs are created inside the delayed callback, so Picks is read when the delay
            // ends, not when this method was called.
            foreach (RiftCard card in RiftMng.Instance.CurrentRift.Picks)
            {
                GameObject rCP = Instantiate(riftCardPrefab, pickCardsLayout, false);
                rCP.GetComponent<RiftCardPrefab>().SetCard(card);
                rCP.GetComponent<RiftCardPrefab>().OnEnterArenaByPortal();

                // Cards of faction 7 show the bonus marker; every other faction hides it.
                if (card.FactionID == 7)
                {
                    rCP.GetComponent<RiftCardPrefab>().ShowBonus();
                }
                else
                {
                    rCP.GetComponent<RiftCardPrefab>().HideBonus();
                }
            }
        });
    }

    /// <summary>
    /// Mirrors ShowCardsToPick: opponent cards leave in 0.33 s and offered cards leave through the
    /// portal in 1.5 s, then the perks enter. The button is locked at once rather than after the
    /// delay.
    /// </summary>
    private void ShowPerksToPick()
    {
        ClearPerksToPick();

        float stageChangeDelay = 0f;
        if (opponentCardsLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in opponentCardsLayout)
            {
                t.GetComponent<RiftCardPrefab>().OnExitArena();
            }

            LeanTween.delayedCall(0.33f, () => { opponentCardsLayout.gameObject.SetActive(false); });
            stageChangeDelay += 0.33f;
        }

        if (pickCardsLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in pickCardsLayout)
            {
                t.GetComponent<RiftCardPrefab>().OnExitArenaByPortal(false);
            }

            LeanTween.delayedCall(1.5f, () =>
            {
                pickCardsLayout.gameObject.SetActive(false);
                ClearCardsToPick();
            });
            stageChangeDelay += 1.5f;
        }

        // No fight while a perk pick is pending.
        SetFightButton("Locked", false);

        LeanTween.delayedCall(stageChangeDelay, () =>
        {
            pickPerksLayout.gameObject.SetActive(true);
            foreach (RiftPerk perk in RiftMng.Instance.CurrentRift.Perks)
            {
                GameObject rPP = Instantiate(riftPerkPrefab, pickPerksLayout, false);
                rPP.GetComponent<RiftPerkPrefab>().SetPerk(perk);
                rPP.GetComponent<RiftPerkPrefab>().OnEnterArena();
            }
        });
    }

    /// <summary>
    /// Only acts when the perk row is visible; the perks animate out and are destroyed 1.5 s later.
    /// </summary>
    private void HidePerksInPortals()
    {
        if (pickPerksLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in pickPerksLayout)
            {
                t.GetComponent<RiftPerkPrefab>().OnExitArena();
            }

            LeanTween.delayedCall(1.5f, () =>
            {
                pickPerksLayout.gameObject.SetActive(false);
                ClearPerksToPick();
            });
        }
    }

    /// <summary>
    /// Offers and perks each take 1.5 s to leave, so with both visible the opponent arrives after 3
    /// s. onOpponentShown runs as soon as the entries start, not when their animations end.
    /// </summary>
    private void ShowOpponent(System.Action onOpponentShown)
    {
        float stageChangeDelay = 0f;
        if (pickCardsLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in pickCardsLayout)
            {
                t.GetComponent<RiftCardPrefab>().OnExitArenaByPortal(false);
            }

            LeanTween.delayedCall(1.5f, () =>
            {
                pickCardsLayout.gameObject.SetActive(false);
                ClearCardsToPick();
            });
            stageChangeDelay += 1.5f;
        }

        if (pickPerksLayout.gameObject.activeInHierarchy)
        {
            foreach (Transform t in pickPerksLayout)
            {
                t.GetComponent<RiftPerkPrefab>().OnExitArena();
            }

            LeanTween.delayedCall(1.5f, () =>
            {
                pickPerksLayout.gameObject.SetActive(false);
                ClearPerksToPick();
            });
            stageChangeDelay += 1.5f;
        }

        LeanTween.delayedCall(stageChangeDelay, () =>
        {
            SetFightButton("Fight", true);
            opponentCardsLayout.gameObject.SetActive(true);
            // Opponent prefabs are created only when the layout is empty, so they are reused
            // across rounds. Under DARKNESS weather the hidden-card prefab is used.
            if (opponentCardsLayout.childCount <= 0)
            {
                foreach (RiftCard card in RiftMng.Instance.CurrentRift.OpponentHand.Cards)
                {
                    Instantiate(RiftMng.Instance.CurrentRift.Stage.GetWeather() == RiftConfig.WEATHER.DARKNESS
                        ? riftHiddenCardPrefab
                        : riftCardPrefab, opponentCardsLayout, false
                    ).GetComponent<RiftCardPrefab>().SetCard(card);
                }
            }

            // A prefab whose shown character differs from the card now at its position is updated
            // after 0.5 s and re-enters through the portal; unchanged prefabs simply re-enter.
            foreach (Transform t in opponentCardsLayout)
            {
                RiftCardPrefab rCP = t.GetComponent<RiftCardPrefab>();
                if (rCP.CurrentCharacterID != RiftMng.Instance.CurrentRift.OpponentHand
                        .GetCardAtPosition(rCP.Card.Position).CharacterID)
                {
                    LeanTween.delayedCall(0.5f, () =>
                    {
                        rCP.SetCard(RiftMng.Instance.CurrentRift.OpponentHand.GetCardAtPosition(rCP.Card.Position));
                        rCP.OnEnterArenaByPortal();
                    });
                }
                else
                {
                    rCP.OnEnterArena();
                }
            }
            
            // Invoked on the same frame the entry animations begin.
            onOpponentShown?.Invoke();
        });
    }

    /// <summary>
    /// InPlayerHand is set before SetCard, marking each prefab as a hand card for the switch,
    /// refusal and drag checks.
    /// </summary>
    private void ShowPlayerCards()
    {
        ClearPlayerCards();

        foreach (RiftCard card in RiftMng.Instance.CurrentRift.PlayerHand.Cards)
        {
            GameObject rCP = Instantiate(riftCardPrefab, playerCardsLayout, false);
            rCP.GetComponent<RiftCardPrefab>().InPlayerHand = true;
            rCP.GetComponent<RiftCardPrefab>().SetCard(card);
            rCP.GetComponent<RiftCardPrefab>().OnEnterArena();
        }
    }

    /// <summary>
    /// Unity's Destroy takes effect at the end of the frame, so the removed children are still
    /// found by lookups during the current frame.
    /// </summary>
    private void ClearPlayerCards()
    {
        foreach (Transform rCP in playerCardsLayout)
        {
            Destroy(rCP.gameObject);
        }
    }

    private void ClearOpponentCards()
    {
        foreach (Transform rCP in opponentCardsLayout)
        {
            Destroy(rCP.gameObject);
        }
    }

    private void ClearCardsToPick()
    {
        foreach (Transform rCP in pickCardsLayout)
        {
            Destroy(rCP.gameObject);
        }
    }

    private void ClearPerksToPick()
    {
        foreach (Transform rPP in pickPerksLayout)
        {
            Destroy(rPP.gameObject);
        }
    }

    /// <summary>
    /// The server has resent its state: every pending lock and selection is dropped and the
    /// current step is rebuilt from it.
    /// </summary>
    private void OnRiftStateResynced()
    {
        isDrawingCard = false;
        isPickingPerk = false;
        areCardsFighting = false;
        riftMapUI.ReleaseStagePick();

        if (pickedCardPrefab != null)
        {
            pickedCardPrefab.OnDeselect();
            pickedCardPrefab = null;
        }

        if (switchCardPrefab != null)
        {
            switchCardPrefab.OnDeselect();
            switchCardPrefab = null;
        }

        UnglowAllCards();
        // Passing true rebuilds the arena, dialogs, hand and player panel before the step switch,
        // so the whole view matches the resent state.
        ProcessStep(true);
    }

    /// <summary>
    /// Button behaviour wraps around the game's current stage.
    /// </summary>
    public void OnFightButton()
    {
        // A pending draw, perk pick or fight makes the press do nothing. Each case shows Wait...
        // and disables the button before its request; ProcessStep or OnRiftCallFailed sets the
        // next label.
        if (isDrawingCard || isPickingPerk || areCardsFighting)
        {
            return;
        }

        switch (RiftMng.Instance.CurrentRift.Step)
        {
            default:
                return;

            case RiftConfig.STEP.PICK_CARD_START:
                // In a tutorial rift, skipping is allowed only once the tutorial permits it.
                // Skipping also drops any switch selection and glow.
                if (riftTutorialUI.IsTutorialRift() && !riftTutorialUI.CanSkip())
                {
                    return;
                }

                SetFightButton("Wait...", false);
                if (switchCardPrefab != null)
                {
                    switchCardPrefab.OnDeselect();
                    switchCardPrefab = null;
                }

                UnglowAllCards();
                RiftMng.Instance.SkipPickRiftLeader(() => { ProcessStep(); });
                return;

            case RiftConfig.STEP.PICK_CARD:
                if (riftTutorialUI.IsTutorialRift() && !riftTutorialUI.CanSkip())
                {
                    return;
                }

                SetFightButton("Wait...", false);
                if (switchCardPrefab != null)
                {
                    switchCardPrefab.OnDeselect();
                    switchCardPrefab = null;
                }

                UnglowAllCards();
                RiftMng.Instance.SkipPickRiftCard(() => { ProcessStep(); });
                return;

            // Fight round: the server computes the round and sends back its results.
            case RiftConfig.STEP.PLACE_CARD_AND_FIGHT:
                if (!riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.FIGHT))
                {
                    return;
                }

                SetFightButton("Wait...", false);
                if (switchCardPrefab != null)
                {
                    switchCardPrefab.OnDeselect();
                    switchCardPrefab = null;
                    UnglowAllCards();
                }

                // Set before the request, so a second press, drags and switches are blocked while
                // the round is computed and animated. StartVersus sets it again, and the damage
                // callback in AnimateVersus clears it.
                areCardsFighting = true;

                RiftMng.Instance.PlayRiftRound((results, damages) =>
                {
                    stageInRiftUI.SetActionText(T._("Watch the fight"));
                    // A KO means either side has no lives left, read from the rift after the
                    // round's results arrive.
                    bool isKO = false;
                    if ((RiftMng.Instance.CurrentRift.OpponentLives <= 0 ||
                         RiftMng.Instance.CurrentRift.PlayerLives <= 0))
                    {
                        isKO = true;
                    }

                    StartVersus(results, damages, isKO);
                });
                return;

            // At game over the press only shows Wait... and sends nothing.
            case RiftConfig.STEP.GAME_OVER:
                SetFightButton("Wait...", false);
                return;

            case RiftConfig.STEP.CHOOSE_REST_SHIELD_TRAINING:
                SetFightButton("Wait...", false);
                RiftMng.Instance.EndRiftRest(() => { ProcessStep(); });
                return;

            case RiftConfig.STEP.CHOOSE_SHIELD_SPLIT:
                SetFightButton("Wait...", false);
                RiftMng.Instance.EndRiftShield(() => { ProcessStep(); });
                return;

            case RiftConfig.STEP.CHOOSE_POWER_INCREASE:
                SetFightButton("Wait...", false);
                // After training, the hand refresh shows the added power, and the next step
                // follows 0.5 s later.
                RiftMng.Instance.EndRiftTraining(() =>
                {
                    RefreshPlayerCards();
                    LeanTween.delayedCall(0.5f, () => { ProcessStep(); });
                });
                return;

            case RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS:
                if (riftTutorialUI.IsTutorialRift() && !riftTutorialUI.CanSkip())
                {
                    return;
                }

                SetFightButton("Wait...", false);
                if (switchCardPrefab != null)
                {
                    switchCardPrefab.OnDeselect();
                    switchCardPrefab = null;
                }

                UnglowAllCards();
                RiftMng.Instance.SkipPickRiftOculus(() => { ProcessStep(); });
                return;

            // These steps have no button action: a perk is chosen by clicking or dragging it, and
            // END_STAGE advances by itself.
            case RiftConfig.STEP.PICK_PERK:
            case RiftConfig.STEP.END_STAGE:
                return;
        }
    }

    /// <summary>
    /// Three stages. Clicking an offered pickable card selects it. Clicking a glowing hand card
    /// then commits the selected offer or perk. Otherwise, clicks in the fight step select and
    /// switch hand cards. Offers cannot be selected while a hand card is selected for a switch.
    /// </summary>
    public void OnCardClicked(RiftCardPrefab cardPrefab)
    {
        if (cardPrefab.Card.Pickable && switchCardPrefab == null)
        {
            if (cardPrefab.Card.IsLeader)
            {
                if (RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.PICK_CARD_START ||
                    !riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.DRAW_LEADER))
                {
                    return;
                }

                if (pickedCardPrefab == cardPrefab)
                {
                    pickedCardPrefab.OnDeselect();
                    pickedCardPrefab = null;
                    UnglowAllCards();
                    riftTutorialUI.ShowDrawArrow();
                    return;
                }

                if (pickedCardPrefab != null)
                {
                    pickedCardPrefab.OnDeselect();
                }

                pickedCardPrefab = cardPrefab;
                pickedCardPrefab.OnSelect();
                riftTutorialUI.ShowSwitchArrow1();
                SoundMng.Instance.PlaySFX("rift_card_click");

                // If the hand already holds a leader, only leaders glow, so the new leader can
                // only replace one of them; otherwise every hand card is a target.
                if (RiftMng.Instance.CurrentRift.PlayerHand.Cards.FirstOrDefault(c => c.IsLeader) != null)
                {
                    GlowLeaderCards();
                    return;
                }

                GlowReplaceableCards();
                return;
            }

            if (cardPrefab.Card.IsOculus)
            {
                if (RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.CHOOSE_ONLY_ONE_OCULUS)
                {
                    return;
                }

                if (pickedCardPrefab == cardPrefab)
                {
                    pickedCardPrefab.OnDeselect();
                    pickedCardPrefab = null;
                    UnglowAllCards();
                    riftTutorialUI.ShowDrawArrow();
                    return;
                }

                if (pickedCardPrefab != null)
                {
                    pickedCardPrefab.OnDeselect();
                }

                pickedCardPrefab = cardPrefab;
                pickedCardPrefab.OnSelect();
                riftTutorialUI.ShowSwitchArrow1();
                SoundMng.Instance.PlaySFX("rift_card_click");

                if (RiftMng.Instance.CurrentRift.PlayerHand.Cards.FirstOrDefault(c => c.IsOculus) != null)
                {
                    GlowOculusCards();
                    return;
                }

                GlowReplaceableCards();
                return;
            }

            if (RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.PICK_CARD ||
                !riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.DRAW_CARD))
            {
                return;
            }

            if (pickedCardPrefab == cardPrefab)
            {
                pickedCardPrefab.OnDeselect();
                pickedCardPrefab = null;
                UnglowAllCards();
                riftTutorialUI.ShowDrawArrow();
                return;
            }

            if (pickedCardPrefab != null)
            {
                pickedCardPrefab.OnDeselect();
            }

            pickedCardPrefab = cardPrefab;
            pickedCardPrefab.OnSelect();
            riftTutorialUI.ShowSwitchArrow1();
            SoundMng.Instance.PlaySFX("rift_card_click");
            GlowReplaceableCards();
            return;
        }


        // Glowing marks a valid target, set by the glow helper that ran when the offer was
        // selected, so clicking an unlit hand card does not commit.
        if (pickedCardPrefab != null && cardPrefab.IsGlowing)
        {
            if (isDrawingCard)
            {
                return;
            }

            UnglowAllCards();

            isDrawingCard = true;
            SetFightButton("Wait...", false);
            // The selection is copied to a local and the field is cleared right after the request,
            // because the callbacks run later and still need the original card.
            RiftCardPrefab pickedCardPrefabTemp = pickedCardPrefab;
            if (pickedCardPrefab.Card.IsLeader)
            {
                SoundMng.Instance.PlaySFX("rift_card_pick_leader");
                RiftMng.Instance.PickRiftLeader(pickedCardPrefab.Card.Position, cardPrefab.Card.Position, () =>
                {
                    pickedCardPrefabTemp.MoveTo(cardPrefab.transform.position, -4f);
                    cardPrefab.OnExitArenaByPortal(true);
                    LeanTween.delayedCall(0.35f, () =>
                    {
                        cardPrefab.OnInstantEnterArena();
                        RefreshPlayerCards();
                        riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.DRAW_LEADER);
                        ProcessStep();
                        isDrawingCard = false;
                    });
                });
            }
            else if (pickedCardPrefab.Card.IsOculus)
            {
                SoundMng.Instance.PlaySFX("rift_card_pick_leader");
                RiftMng.Instance.PickRiftOculus(pickedCardPrefab.Card.Position, cardPrefab.Card.Position, () =>
                {
                    pickedCardPrefabTemp.MoveTo(cardPrefab.transform.position, -4f);
                    cardPrefab.OnExitArenaByPortal(true);
                    LeanTween.delayedCall(0.35f, () =>
                    {
                        cardPrefab.OnInstantEnterArena();
                        RefreshPlayerCards();
                        ProcessStep();
                        isDrawingCard = false;
                    });
                });
            }
            else
            {
                SoundMng.Instance.PlaySFX("rift_card_pick");
                RiftMng.Instance.PickRiftCard(pickedCardPrefab.Card.Position, cardPrefab.Card.Position, () =>
                {
                    pickedCardPrefabTemp.MoveTo(cardPrefab.transform.position, -4f);
                    cardPrefab.OnExitArenaByPortal(true);
                    LeanTween.delayedCall(0.35f, () =>
                    {
                        cardPrefab.OnInstantEnterArena();
                        RefreshPlayerCards();
                        riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.DRAW_CARD);
                        ProcessStep();
                        isDrawingCard = false;
                    });
                });
            }

            pickedCardPrefab = null;
            return;
        }


        // A glowing hand card with a selected targetable perk sends the perk for that card's
        // position. The failure callback deselects all offered perks and releases the lock.
        if (pickedPerkPrefab != null && cardPrefab.IsGlowing)
        {
            if (isPickingPerk)
            {
                return;
            }

            UnglowAllCards();
            pickedPerkPrefab.PlayPerkSound();
            isPickingPerk = true;
            RiftMng.Instance.PickRiftPerk(pickedPerkPrefab.Perk.Position, cardPrefab.Card.Position,
                () =>
                {
                    RefreshPlayerCards(true);
                    playerInRiftUI.RefreshPlayerInfos();
                    riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK);
                    ProcessStep();
                    isPickingPerk = false;
                },
                () =>
                {
                    foreach (Transform t in pickPerksLayout)
                    {
                        t.GetComponent<RiftPerkPrefab>().OnDeselect();
                    }

                    isPickingPerk = false;
                });
            pickedPerkPrefab = null;
            return;
        }

        // Switching two cards of the player's hand.
        if (areCardsFighting || RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.PLACE_CARD_AND_FIGHT ||
            !riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.SWITCH_CARDS))
        {
            return;
        }

        // A first click selects a switchable hand card and lights the others. A second click on
        // the same card cancels, on a NoSwitch card shows the refusal, and on a glowing hand card
        // requests the switch.
        if (switchCardPrefab == null)
        {
            if (cardPrefab.InPlayerHand && !cardPrefab.NoSwitch)
            {
                switchCardPrefab = cardPrefab;
                switchCardPrefab.OnSelect();
                riftTutorialUI.ShowSwitchArrow2();
                SoundMng.Instance.PlaySFX("rift_card_click");
                GlowSwitchableCards();
                return;
            }

            if (cardPrefab.InPlayerHand && cardPrefab.NoSwitch)
            {
                ShowNoSwitchRefusal(cardPrefab);
            }
        }
        else
        {
            if (switchCardPrefab == cardPrefab)
            {
                switchCardPrefab.OnDeselect();
                riftTutorialUI.ShowSwitchArrow1();
                switchCardPrefab = null;
                UnglowAllCards();
                return;
            }

            if (cardPrefab.InPlayerHand && cardPrefab.NoSwitch)
            {
                ShowNoSwitchRefusal(cardPrefab);
                return;
            }

            if (cardPrefab.InPlayerHand && cardPrefab.IsGlowing)
            {
                RiftCardPrefab switchCardPrefabTemp = switchCardPrefab;
                SoundMng.Instance.PlaySFX("rift_card_switch");
                // Both cards fly to each other's current positions, and 0.25 s later the hand is
                // refreshed and both snap into their slots. The selection and glows are dropped
                // right away, not in the callback.
                RiftMng.Instance.SwitchCards(switchCardPrefab.Card.Position, cardPrefab.Card.Position, () =>
                {
                    switchCardPrefabTemp.MoveTo(cardPrefab.transform.position, -8f);
                    cardPrefab.MoveTo(switchCardPrefabTemp.transform.position, -4f);
                    LeanTween.delayedCall(0.25f, () =>
                    {
                        RefreshPlayerCards();
                        cardPrefab.OnInstantEnterArena();
                        switchCardPrefabTemp.OnInstantEnterArena();
                        middleInfosInRiftUI.RefreshWinrates(false);
                        otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
                        riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.SWITCH_CARDS);
                    });
                });
                switchCardPrefab.OnDeselect();
                switchCardPrefab = null;
                UnglowAllCards();
            }
        }
    }

    /// <summary>
    /// Perk click: targetable perks are selected and wait for a card click; untargetable ones
    /// are picked straight away.
    /// </summary>
    /// <param name="perkPrefab"></param>
    public void OnPerkClicked(RiftPerkPrefab perkPrefab)
    {
        if (isPickingPerk)
        {
            return;
        }

        if (RiftMng.Instance.CurrentRift.Step == RiftConfig.STEP.PICK_PERK)
        {
            if (!riftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK))
            {
                return;
            }

            if (perkPrefab.Perk.Targetable)
            {
                if (pickedPerkPrefab == perkPrefab)
                {
                    pickedPerkPrefab.OnDeselect();
                    riftTutorialUI.ShowPerkArrow();
                    pickedPerkPrefab = null;
                    UnglowAllCards();
                    return;
                }

                if (pickedPerkPrefab != null)
                {
                    pickedPerkPrefab.OnDeselect();
                    if (switchCardPrefab != null)
                    {
                        switchCardPrefab.OnDeselect();
                        switchCardPrefab = null;
                    }

                    UnglowAllCards();
                }

                pickedPerkPrefab = perkPrefab;
                pickedPerkPrefab.OnSelect();
                riftTutorialUI.ShowSwitchArrow2();
                SoundMng.Instance.PlaySFX("rift_card_click");

                // ID 2 (evolve) skips maxed cards.
                if (pickedPerkPrefab.Perk.ID == 2)
                {
                    GlowEvolvableCards();
                    return;
                }

                GlowBoostableCards();
            }
            else
            {
                if (switchCardPrefab != null)
                {
                    switchCardPrefab.OnDeselect();
                    switchCardPrefab = null;
                }

                UnglowAllCards();
                perkPrefab.PlayPerkSound();

                // An untargetable perk also gets a punch on the HUD at the perk's position, when a
                // HUD exists.
                if (NewUI.RiftHud.Current != null)
                {
                    NewUI.RiftHud.Current.ShowPerkPunch(perkPrefab.transform.position, perkPrefab.Label);
                }

                isPickingPerk = true;
                RiftMng.Instance.PickRiftPerk(perkPrefab.Perk.Position, -1,
                    () =>
                    {
                        if (perkPrefab.Perk.ID == 7)
                        {
                            opponentInRiftUI.HitOpponent(perkPrefab.Perk.Value, true);
                        }
                        RefreshPlayerCards(true);
                        playerInRiftUI.RefreshPlayerInfos();
                        riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.PICK_PERK);
                        ProcessStep();
                        isPickingPerk = false;
                    },
                    () =>
                    {
                        foreach (Transform t in pickPerksLayout)
                        {
                            t.GetComponent<RiftPerkPrefab>().OnDeselect();
                        }

                        isPickingPerk = false;
                    });
                pickedPerkPrefab = null;
            }
        }
    }

    /// <summary>
    /// Refreshes the current cards of the player from the last cards update.
    /// </summary>
    public void RefreshPlayerCards(bool delayLeaderPower = false)
    {
        // The scene object being destroyed means the scene got reloaded; safeguarding.
        if (this == null)
        {
            return;
        }

        // Visits positions 0 to 6. Only positions present in LastCardsUpdate get new card data,
        // but every slot's terrain modifier is redrawn. delayLeaderPower is passed on to SetCard.
        for (int i = 0; i < 7; i++)
        {
            if (RiftMng.Instance.CurrentRift.PlayerHand.LastCardsUpdate.ContainsKey(i))
            {
                GetPlayerCardByPosition(i).SetCard(RiftMng.Instance.CurrentRift.PlayerHand.LastCardsUpdate[i], false, delayLeaderPower);
            }

            GetPlayerCardByPosition(i).ShowTerrainModifier();
        }
    }

    public void SetPlayerCardsInCircle()
    {
        arePlayerCardsInCircle = true;

        List<RiftCardPrefab> cards = new List<RiftCardPrefab>();
        foreach (Transform child in playerCardsLayout)
        {
            cards.Add(child.GetComponent<RiftCardPrefab>());
        }

        // The cards are spread around the circle by hand position.
        int index = 0;
        // Cards are reparented in position order. Index 0 is rotated 102.8° about z and each next
        // card 51.42857° more, so index 2 gets about 205.66°.
        foreach (RiftCardPrefab rCP in cards.OrderBy(p => p.Card.Position))
        {
            rCP.transform.SetParent(playerCardsCircleLayout);
            rCP.transform.localRotation = Quaternion.Euler(0f, 0f, 102.8f + 51.42857f * index);
            index++;
        }
    }

    /// <summary>
    /// Undoes the circle. Cards return to the row in position order with zero rotation, and because
    /// SetParent appends each as the last child, their sibling order follows position.
    /// </summary>
    public void SetPlayerCardsBackToNormal()
    {
        arePlayerCardsInCircle = false;

        List<RiftCardPrefab> cards = new List<RiftCardPrefab>();
        foreach (Transform child in playerCardsCircleLayout)
        {
            cards.Add(child.GetComponent<RiftCardPrefab>());
        }

        foreach (RiftCardPrefab rCP in cards.OrderBy(p => p.Card.Position))
        {
            rCP.transform.SetParent(playerCardsLayout);
            rCP.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
        }
    }

    public void RefreshOpponentCards()
    {
        for (int i = 0; i < 7; i++)
        {
            if (RiftMng.Instance.CurrentRift.OpponentHand.LastCardsUpdate.ContainsKey(i))
            {
                GetOpponentCardByPosition(i).SetCard(RiftMng.Instance.CurrentRift.OpponentHand.LastCardsUpdate[i]);
            }

            GetOpponentCardByPosition(i).ShowTerrainModifier();
        }
    }

    /// <summary>
    /// Searches whichever layout holds the hand now. GetComponentsInChildren skips inactive prefabs
    /// by default; the first match is returned, or null when none matches.
    /// </summary>
    public RiftCardPrefab GetPlayerCardByPosition(int pos)
    {
        foreach (RiftCardPrefab rCP in (arePlayerCardsInCircle ? playerCardsCircleLayout : playerCardsLayout).GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.Position == pos)
            {
                return rCP;
            }
        }

        return null;
    }

    public RiftCardPrefab[] GetPlayerCards()
    {
        return (arePlayerCardsInCircle ? playerCardsCircleLayout : playerCardsLayout).GetComponentsInChildren<RiftCardPrefab>();
    }

    public RiftCardPrefab GetOpponentCardByPosition(int pos)
    {
        foreach (RiftCardPrefab rCP in opponentCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.Position == pos)
            {
                return rCP;
            }
        }

        return null;
    }

    public RiftCardPrefab[] GetOpponentCards()
    {
        return opponentCardsLayout.GetComponentsInChildren<RiftCardPrefab>();
    }

    #region Fight

    /// <summary>
    /// Fight timing in seconds. Lanes start within LANE_STAGGER_MAX of each other, each duel winds
    /// up for DUEL_ANTIC and dashes for DUEL_DASH, and DUEL_HITSTOP is the pause after the KO
    /// ejection.
    /// </summary>
    private const float LANE_STAGGER_MAX = 0.16f;
    private const float DUEL_ANTIC = 0.06f;
    private const float DUEL_DASH = 0.07f;
    private const float DUEL_HITSTOP = 0.05f;

    /// <summary>
    /// Handle of the running versus coroutine, passed by reference to Coroutines.SecureStart.
    /// </summary>
    private Coroutine animateVersusCr;

    private void StartVersus(List<bool> results, int damages, bool isKO)
    {
        areCardsFighting = true;
        Coroutines.SecureStart(AnimateVersus(results, damages, isKO), ref animateVersusCr);
    }

    /// <summary>
    /// One lane's duel: both cards wind up, dash at each other, the hit lands on the lane's
    /// loser and the result is shown.
    /// </summary>
    private IEnumerator AnimateLaneDuel(int i, List<bool> results, float delay)
    {
        yield return new WaitForSeconds(delay);

        RiftCardPrefab playerCard = GetPlayerCardByPosition(i);
        RiftCardPrefab opponentCard = GetOpponentCardByPosition(i);
        // A lane missing either card ends here, so results[i] is not read for it.
        if (playerCard == null || opponentCard == null)
        {
            yield break;
        }

        bool won = results[i];
        playerCard.DuelAnticAnim(DUEL_ANTIC);
        opponentCard.DuelAnticAnim(DUEL_ANTIC);
        yield return new WaitForSeconds(DUEL_ANTIC);

        // The opponent dashes with the negated offset, a random value in [-1.5, 1.5].
        float dashOffset = Random.Range(-1.5f, 1.5f);
        playerCard.DuelDashAnim(DUEL_DASH, dashOffset);
        opponentCard.DuelDashAnim(DUEL_DASH, -dashOffset);
        yield return new WaitForSeconds(DUEL_DASH);

        SoundMng.Instance.PlaySFXAny(new[] { "rift_hit_card_*", "card_hit_*" });
        (won ? playerCard : opponentCard).PlayHitCardVFX();
        if (NewUI.RiftHud.Current != null)
        {
            NewUI.RiftHud.Current.ShowClashWord(middleInfosInRiftUI.LaneWorld(i), won);
        }

        // The last lane of a won round hits harder.
        bool bigHit = middleInfosInRiftUI.HasWonRound(results) && i >= 6 && won;
        // The big hit shakes at 1×shake for 0.5 s instead of 0.3×shake for 0.18 s. With
        // ShakeIntensity 1 and Amp 1, that is 1 against 0.3. Its burst and ambience impact are 1.6
        // times larger.
        RiftMotionSettings motion = RiftMotionSettings.Current;
        float shake = motion.ShakeIntensity * RiftMotionSettings.Amp;
        riftArenaUI.GetComponent<ShakeThis>().Shake((bigHit ? 1f : 0.3f) * shake, bigHit ? 0.5f : 0.18f);
        if (NewUI.RiftHud.Current != null)
        {
            NewUI.RiftHud.Current.ShowImpactBurst(middleInfosInRiftUI.LaneWorld(i), won, bigHit ? 1.6f : 1f);
        }

        RiftAmbience.Impact(middleInfosInRiftUI.LaneWorld(i), bigHit ? 1.6f : 1f);

        RiftCardPrefab loser = won ? opponentCard : playerCard;
        // The loser is kicked with a sign that depends on its side: -1 for the player card, +1 for
        // the opponent card, times 1.5 on the big hit. The ?. skips the kick when For finds no
        // motion component.
        RiftCardMotion.For(loser.transform)?.Kick((loser == playerCard ? -1f : 1f) * motion.ImpactAmplitude * (bigHit ? 1.5f : 1f));
        // The hit-stop is halved when reduced motion is on.
        yield return new WaitForSeconds(RiftMotionSettings.Reduced ? motion.HitStopSeconds * 0.5f : motion.HitStopSeconds);

        if (won)
        {
            playerCard.DuelWinAnim();
            opponentCard.DuelKnockbackAnim();
        }
        else
        {
            playerCard.DuelKnockbackAnim();
            opponentCard.DuelWinAnim();
        }

        middleInfosInRiftUI.ShowResult(won, i);
    }

    private void SnapCardsToSlots(bool skipOpponent)
    {
        foreach (RiftCardPrefab rCP in GetPlayerCards())
        {
            rCP.OnInstantEnterArena();
        }

        if (skipOpponent)
        {
            return;
        }

        foreach (RiftCardPrefab rCP in GetOpponentCards())
        {
            rCP.OnInstantEnterArena();
        }
    }

    /// <summary>
    /// The seven lane coroutines run in parallel, and this coroutine waits a fixed 0.64 s rather
    /// than for them to finish. Lane 6 starts last, at 0.16 s; the others start between 0 and 0.144
    /// s.
    /// </summary>
    private IEnumerator AnimateVersus(List<bool> results, int damages, bool isKO)
    {
        bool opponentEjected = false;

        if (NewUI.RiftHud.Current != null)
        {
            NewUI.RiftHud.Current.HideFighterBubble();
            NewUI.RiftHud.Current.SetDefeatAura(false, 0);
        }

        if (isKO)
        {
            if (middleInfosInRiftUI.HasPerfect(results))
            {
                SoundMng.Instance.PlaySFX("rift_fight_last_perfect");
            }
            else
            {
                SoundMng.Instance.PlaySFX("rift_fight_last");
            }
        }

        // All lanes duel together, slightly staggered; the last lane always comes last.
        for (int i = 0; i < 7; i++)
        {
            StartCoroutine(AnimateLaneDuel(i, results, i == 6 ? LANE_STAGGER_MAX : Random.Range(0f, 0.144f)));
        }

        yield return new WaitForSeconds(0.64f);

        // Opponent knocked out: its cards are ejected from the board.
        if (isKO && RiftMng.Instance.CurrentRift.OpponentLives <= 0 && RiftMng.Instance.CurrentRift.PlayerLives > 0)
        {
            // The ejection runs only on a KO where the opponent is out of lives and the player
            // still has some. Opponent cards leave 0.02 s apart, so the seventh starts at 0.12 s,
            // and four hit sounds are repeated on the DUEL_DASH interval.
            opponentEjected = true;
            yield return new WaitForSeconds(0.1f);

            riftArenaUI.GetComponent<ShakeThis>().Shake(0.35f * RiftMotionSettings.Current.ShakeIntensity * RiftMotionSettings.Amp, 0.45f);
            Vector3 centreLane = middleInfosInRiftUI.LaneWorld(3);
            if (NewUI.RiftHud.Current != null)
            {
                NewUI.RiftHud.Current.ShowImpactBurst(centreLane, true, 2.4f);
            }

            RiftAmbience.Impact(centreLane, 2.5f);

            int index = 0;
            foreach (RiftCardPrefab rCP in GetOpponentCards())
            {
                rCP.KOEjectAnim(index * 0.02f);
                index++;
            }

            SoundMng.Instance.RepeatSFXAnyTimed(DUEL_DASH, 4, new[] { "rift_hit_card_*", "card_hit_*" });
            yield return new WaitForSeconds(DUEL_HITSTOP);
        }

        // Without a KO, a short 0.2 s pause comes before the damage total.
        if (!isKO)
        {
            yield return new WaitForSeconds(0.2f);
        }

        // The damage callback ends the fight: the tutorial is told, the lock is released, cards
        // snap to their slots (opponent cards skipped when ejected), both hands are refreshed from
        // the last updates, and the step is processed 0.5 s later.
        middleInfosInRiftUI.ShowTotalDamages(results, damages, isKO, () =>
        {
            playerInRiftUI.RefreshPlayerInfos();
            riftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.FIGHT);
            areCardsFighting = false;
            SnapCardsToSlots(opponentEjected);
            RefreshPlayerCards();
            RefreshOpponentCards();
            LeanTween.delayedCall(0.5f, () => { ProcessStep(); });
        });
    }

    #endregion

    /// <summary>
    /// The callback hides the map before ProcessStep shows whatever step the forfeited rift is now
    /// in.
    /// </summary>
    public void ForfeitRift()
    {
        RiftMng.Instance.ForfeitCurrentRift(() =>
        {
            riftMapUI.gameObject.SetActive(false);
            Instance.ProcessStep();
        });
    }

    public void RefreshOtherInfos()
    {
        otherInfosInRiftUI.Refresh(stageInRiftUI.IsSmall);
    }

    /// <summary>
    /// Where the tutorial arrow of the given kind points to.
    /// </summary>
    public Vector3 GetTutorialArrowWorldPos(RiftTutorialUI.ARROW kind)
    {
        // Vector3.zero is returned when the matching layout is missing or the arrow kind has no
        // anchor.
        switch (kind)
        {
            case global::RiftTutorialUI.ARROW.DRAW:
                return pickCardsLayout != null ? pickCardsLayout.position : Vector3.zero;
            case global::RiftTutorialUI.ARROW.PERK:
                return pickPerksLayout != null ? pickPerksLayout.position : Vector3.zero;
            case global::RiftTutorialUI.ARROW.SWITCH1:
            case global::RiftTutorialUI.ARROW.SWITCH2:
                return playerCardsLayout != null ? playerCardsLayout.position : Vector3.zero;
            default:
                return Vector3.zero;
        }
    }

    #region Drag glow

    /// <summary>
    /// Scans the row layout only, so cards parented to the circle layout are not unlit here.
    /// </summary>
    private void UnglowAllCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            rCP.HideGlowCardVFX();
        }
    }

    /// <summary>
    /// Needs switchCardPrefab to be set. Every card glows green except NoSwitch cards and the card
    /// at the selected card's position.
    /// </summary>
    private void GlowSwitchableCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            // NoSwitch cards never light up, nor does the selected card itself.
            if (!rCP.NoSwitch && rCP.Card.Position != switchCardPrefab.Card.Position)
            {
                rCP.ShowGlowCardVFX(Color.green, 0f);
            }
            else
            {
                rCP.HideGlowCardVFX();
            }
        }
    }

    /// <summary>
    /// A card glows while its level without the stage malus is below its max: level 3 of max 5
    /// glows, 5 of 5 is unlit.
    /// </summary>
    private void GlowEvolvableCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.GetLevelWithoutStageMalus() < rCP.Card.MaxLevel)
            {
                rCP.ShowGlowCardVFX(Color.green, 0f);
            }
            else
            {
                rCP.HideGlowCardVFX();
            }
        }
    }

    private void GlowBoostableCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            rCP.ShowGlowCardVFX(Color.green, 0f);
        }
    }

    private void GlowReplaceableCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            rCP.ShowGlowCardVFX(Color.green, 0f);
        }
    }

    /// <summary>
    /// Only leaders are lit, and other cards keep whatever glow they already had. GlowOculusCards
    /// follows the same rule for oculus cards.
    /// </summary>
    private void GlowLeaderCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.IsLeader)
            {
                rCP.ShowGlowCardVFX(Color.green, 0f);
            }
        }
    }

    private void GlowOculusCards()
    {
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.IsOculus)
            {
                rCP.ShowGlowCardVFX(Color.green, 0f);
            }
        }
    }

    #endregion

    /// <summary>
    /// The last refused card and when it was refused, in unscaled seconds. Starting at -10 lets the
    /// first refusal show at once.
    /// </summary>
    private RiftCardPrefab lastNoSwitchRefusal;
    private float lastNoSwitchRefusalTime = -10f;

    /// <summary>
    /// Tells the player this card can't be switched, at most once a second for the same card.
    /// </summary>
    private void ShowNoSwitchRefusal(RiftCardPrefab rCP)
    {
        // A different card is refused at once. The same card again within 1 s shows nothing:
        // refusals at 5.0 s and 5.6 s show only the first, and 6.1 s shows again.
        if (rCP == lastNoSwitchRefusal && Time.unscaledTime - lastNoSwitchRefusalTime < 1f)
        {
            return;
        }

        lastNoSwitchRefusal = rCP;
        lastNoSwitchRefusalTime = Time.unscaledTime;
        if (RiftFXsUI.Instance != null)
        {
            RiftFXsUI.Instance.SpawnFadingTextFromWorldPosition(T._("No switch"), true, RiftFXsUI.TEXT_COLOR.DECREASE,
                rCP.transform.position, 1.5f, 1f, false);
        }
    }

    public void ShowPlayerFoundPathMessage(string msg)
    {
        if (NewUI.RiftHud.Current != null)
        {
            NewUI.RiftHud.Current.ShowTicker(msg);
        }
    }

    public void OnBackToHome()
    {
        Scene3DUi.Instance.ShowRiftExit();
    }

    private void LoadDialogs()
    {
        // Dialogs only spawn when the player enabled them.
        if (SettingsMng.Instance.CurrentCharacterDialogsIndex > 0)
        {
            // With dialogs turned off, the current list is left as it is. Otherwise the list is
            // replaced by whatever the callback delivers.
            FightDialogsHandler.GetDialogsForTheRift(d => dialogs = d);
        }
    }

    /// <summary>
    /// Discards entries already played in battle until one plays. Each call plays at most one
    /// dialog, and an empty queue does nothing.
    /// </summary>
    private void PlayNextDialog()
    {
        while (dialogs.Count > 0)
        {
            if (BattleMng.Instance.AlreadyPlayedDialogs.Contains(dialogs[0].ID))
            {
                dialogs.RemoveAt(0);
            }
            else
            {
                RiftFXsUI.Instance.PlayDialog(dialogs[0], 0);
                dialogs.RemoveAt(0);
                break;
            }
        }
    }

    /// <summary>
    /// Returns the in-battle card based on player/opponent and in-Rift ID.
    /// </summary>
    /// <param name="inRiftID"></param>
    /// <returns></returns>
    public RiftCardPrefab GetCardByInRiftID(int inRiftID)
    {
        // Checks the row hand before the opponent row, and the first card whose ID matches wins;
        // null when neither has it.
        foreach (RiftCardPrefab rCP in playerCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.ID == inRiftID)
            {
                return rCP;
            }
        }

        foreach (RiftCardPrefab rCP in opponentCardsLayout.GetComponentsInChildren<RiftCardPrefab>())
        {
            if (rCP.Card.ID == inRiftID)
            {
                return rCP;
            }
        }

        return null;
    }

    /// <summary>
    /// The board's zoom as a factor on the tangent of the base half field of view, tweened by
    /// SetBoardZoom.
    /// </summary>
    private float boardZoomTan = 1f;
    /// <summary>
    /// LeanTween id of the running zoom tween, or -1 when none. cameraFallbackFov is -1 until the
    /// camera's own values are captured.
    /// </summary>
    private int boardZoomTweenID = -1;
    private float cameraFallbackFov = -1f;
    private Vector3 cameraFallbackPos;
    private CameraScaling2D cameraScaler;
    /// <summary>
    /// The scaler is looked up once, and later calls reuse that result even when it was null.
    /// </summary>
    private bool cameraScalerLooked;
    private const float BoardZoomDuration = 0.26f;

    /// <summary>
    /// -1 when no valid base exists; callers then fall back to the camera's current field of view
    /// or skip the zoom correction.
    /// </summary>
    private float boardBaseFov
    {
        get
        {
            Vector3 pos;
            float fov;
            return CameraBase(out pos, out fov) ? fov : -1f;
        }
    }

    /// <summary>
    /// Sum of every MoveCameraOf call, so the calls add up: +2 then -0.5 leaves 1.5.
    /// </summary>
    private float foldShift;

    /// <summary>
    /// The camera's base position and field of view: the camera scaler's when it is active,
    /// otherwise the camera's own values captured the first time.
    /// </summary>
    private bool CameraBase(out Vector3 pos, out float fov)
    {
        // When the scaler is active, its values are read fresh on every call.
        if (!cameraScalerLooked)
        {
            cameraScalerLooked = true;
            cameraScaler = mainCamera != null ? mainCamera.GetComponent<CameraScaling2D>() : null;
        }

        if (cameraScaler != null && cameraScaler.isActiveAndEnabled)
        {
            pos = cameraScaler.ScaledPosition;
            fov = cameraScaler.ScaledFov;
            return fov > 0f;
        }

        // The fallback is captured the first time no active scaler exists and reused afterwards,
        // so the values ApplyCamera writes later are never mistaken for the base.
        if (cameraFallbackFov < 0f && mainCamera != null)
        {
            cameraFallbackPos = mainCamera.transform.localPosition;
            cameraFallbackFov = mainCamera.fieldOfView;
        }

        pos = cameraFallbackPos;
        fov = cameraFallbackFov;
        return fov > 0f;
    }

    /// <summary>
    /// Shifts the arena camera horizontally.
    /// </summary>
    public void MoveCameraOf(float addToPos)
    {
        foldShift += addToPos;
        ApplyCamera();
    }

    /// <summary>
    /// Single place that writes the arena camera: base position plus the horizontal shifts,
    /// and the zoomed field of view for a perspective camera.
    /// </summary>
    private void ApplyCamera()
    {
        // Returns without writing when there is no camera or no valid base.
        if (mainCamera == null)
            return;
        Vector3 basePos;
        float baseFov;
        if (!CameraBase(out basePos, out baseFov))
            return;
        // x is the base plus the fold shift plus the rail shift; y and z come straight from the
        // base. Any other write to this position is overwritten on the next LateUpdate.
        mainCamera.transform.localPosition = new Vector3(basePos.x + foldShift + railExtraApplied, basePos.y, basePos.z);
        if (!mainCamera.orthographic)
        {
            // The zoom scales the tangent of half the field of view. A 60° base with boardZoomTan
            // 1.2 gives 2·atan(1.2·tan 30°) = 2·atan(0.6928) ≈ 69.4°, so factors above 1 widen the
            // view.
            mainCamera.fieldOfView = 2f * Mathf.Atan(boardZoomTan * Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
        }
    }

    /// <summary>
    /// Rewriting the camera every LateUpdate keeps the base, shifts and zoom applied even when the
    /// scaler's values change.
    /// </summary>
    protected void LateUpdate()
    {
        ApplyCamera();
    }

    /// <summary>
    /// NaN or infinity becomes 1, and values below 1 are raised to 1, so the view is never narrower
    /// than the base. The same target with no tween running returns early; otherwise the running
    /// tween is cancelled and a new 0.26 s tween starts from the current value.
    /// </summary>
    public void SetBoardZoom(float tanFactor)
    {
        if (mainCamera == null || mainCamera.orthographic)
        {
            return;
        }

        if (float.IsNaN(tanFactor) || float.IsInfinity(tanFactor))
        {
            tanFactor = 1f;
        }

        float target = Mathf.Max(1f, tanFactor);
        if (Mathf.Approximately(target, boardZoomTan) && boardZoomTweenID < 0)
        {
            return;
        }

        if (boardZoomTweenID >= 0)
        {
            LeanTween.cancel(boardZoomTweenID);
        }

        boardZoomTweenID = LeanTween.value(gameObject, value =>
        {
            boardZoomTan = value;
            ApplyCamera();
        }, boardZoomTan, target, BoardZoomDuration)
            .setEase(LeanTweenType.easeOutQuad)
            .setOnComplete(() => boardZoomTweenID = -1).uniqueId;
    }

    /// <summary>
    /// One screen pixel in world units at the cards' depth and the base field of view.
    /// </summary>
    public float WorldUnitsPerScreenPixelAtCards()
    {
        // Returns 0 when there is no camera, no screen height, or no active card to measure from.
        if (mainCamera == null || Screen.height <= 0)
        {
            return 0f;
        }

        Transform anchor = null;
        // The first active card found, player cards before opponent cards, sets the depth.
        foreach (RiftCardPrefab[] set in new[] { GetPlayerCards(), GetOpponentCards() })
        {
            if (set == null)
            {
                continue;
            }

            foreach (RiftCardPrefab card in set)
            {
                if (card != null && card.gameObject.activeInHierarchy)
                {
                    anchor = card.transform;
                    break;
                }
            }
            if (anchor != null)
            {
                break;
            }
        }

        if (anchor == null)
        {
            return 0f;
        }

        float depth = Vector3.Dot(anchor.position - mainCamera.transform.position, mainCamera.transform.forward);
        float fov = boardBaseFov > 0f ? boardBaseFov : mainCamera.fieldOfView;
        // Visible height at depth d is 2·d·tan(fov/2). At d = 10 with a 60° base, that spans about
        // 11.55 units, or about 0.0107 units per pixel over 1080 pixels. Using the base field of
        // view keeps the result steady while the zoom tweens.
        return 2f * depth * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) / Screen.height;
    }

    // Applied rail shift: the camera X offset set by SetRailExtraShift.
    public float RailExtraApplied => railExtraApplied;
    private float railExtraApplied;
    private int railShiftTweenID = -1;

    /// <summary>
    /// Sets the camera X offset (world units, + = right), tweened over BoardZoomDuration.
    /// </summary>
    public void SetRailExtraShift(float worldX)
    {
        // NaN, infinity or a missing camera leaves the shift unchanged.
        if (mainCamera == null || float.IsNaN(worldX) || float.IsInfinity(worldX))
        {
            return;
        }

        // A change under 0.0001 units is ignored when no tween is running.
        if (Mathf.Abs(worldX - railExtraApplied) < 0.0001f && railShiftTweenID < 0)
        {
            return;
        }

        if (railShiftTweenID >= 0)
        {
            LeanTween.cancel(railShiftTweenID);
        }

        railShiftTweenID = LeanTween.value(gameObject, value =>
        {
            railExtraApplied = value;
            ApplyCamera();
        }, railExtraApplied, worldX, BoardZoomDuration)
            .setEase(LeanTweenType.easeOutQuad)
            .setOnComplete(() => railShiftTweenID = -1).uniqueId;
    }

    /// <summary>
    /// How far left of the screen centre the leftmost card reaches, as a fraction of the screen
    /// width, at base zoom and without the rail shift; -1 when there is nothing to measure.
    /// </summary>
    public float LeftmostCardFractionFromCentre()
    {
        // Returns -1 when there is no camera or no screen width, and again below when no active
        // card renderer is found.
        if (mainCamera == null || Screen.width <= 0)
        {
            return -1f;
        }

        float minScreenX = float.MaxValue;
        foreach (RiftCardPrefab[] set in new[] { GetPlayerCards(), GetOpponentCards() })
        {
            if (set == null)
            {
                continue;
            }

            foreach (RiftCardPrefab card in set)
            {
                if (card == null || !card.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Only the four corners on the min.x side of each renderer's bounds are projected.
                foreach (Renderer r in card.GetComponentsInChildren<Renderer>())
                {
                    Bounds b = r.bounds;
                    minScreenX = Mathf.Min(minScreenX,
                        mainCamera.WorldToScreenPoint(b.min).x,
                        mainCamera.WorldToScreenPoint(new Vector3(b.min.x, b.max.y, b.max.z)).x,
                        mainCamera.WorldToScreenPoint(new Vector3(b.min.x, b.min.y, b.max.z)).x,
                        mainCamera.WorldToScreenPoint(new Vector3(b.min.x, b.max.y, b.min.z)).x);
                }
            }
        }

        if (minScreenX == float.MaxValue)
        {
            return -1f;
        }

        // On a 1920 px wide screen with the leftmost point at x = 480, this gives (960 − 480)/1920
        // = 0.25.
        float fraction = (Screen.width * 0.5f - minScreenX) / Screen.width;
        // A wider current field of view pulls points toward the centre, so multiplying by
        // tan(current/2)/tan(base/2) restores the base-zoom distance.
        if (boardBaseFov > 0f && !mainCamera.orthographic)
        {
            fraction *= Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(boardBaseFov * 0.5f * Mathf.Deg2Rad);
        }

        float unitsPerPixel = WorldUnitsPerScreenPixelAtCards();
        if (unitsPerPixel > 0f)
        {
            // Moving the camera right by the rail shift moves the board left on screen. Converting
            // the shift to pixels and taking it off removes that effect: 0.5 units at 0.01 units
            // per pixel is 50 px, and 50/1920 ≈ 0.026 is subtracted.
            fraction += -railExtraApplied / unitsPerPixel / Screen.width;
        }

        return fraction;
    }

    /// <summary>
    /// How far the visible board reaches left and right of the screen centre, as fractions of
    /// the screen width, at base zoom and without the rail shift.
    /// </summary>
    public bool BoardEdgeFractionsFromCentre(out float left, out float right)
    {
        // Both outputs stay -1 when it returns false.
        left = right = -1f;
        if (mainCamera == null || Screen.width <= 0)
        {
            return false;
        }

        float minScreenX = float.MaxValue, maxScreenX = float.MinValue;
        // Includes the circle layout and the offered cards, but skips any layout that is inactive
        // in the hierarchy.
        foreach (Transform holder in new[] { playerCardsLayout, playerCardsCircleLayout,
                     opponentCardsLayout, pickCardsLayout })
        {
            if (holder == null || !holder.gameObject.activeInHierarchy)
            {
                continue;
            }

            foreach (RiftCardPrefab card in holder.GetComponentsInChildren<RiftCardPrefab>())
            {
                // A displaced card's body shows the slide meanwhile; the edges measure the card's own arena slot.
                Vector3 slideOffset = card.transform.childCount > 0
                    ? card.transform.position - card.transform.GetChild(0).position
                    : Vector3.zero;
                // Particles and trails never pad the edge.
                foreach (Renderer r in card.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                        continue;
                    Bounds b = r.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                                     (i & 2) == 0 ? b.min.y : b.max.y,
                                                     (i & 4) == 0 ? b.min.z : b.max.z) + slideOffset;
                        Vector3 screenPoint = mainCamera.WorldToScreenPoint(corner);
                        // Corners at or in front of the near plane are skipped, since their
                        // projection does not give a usable screen x.
                        if (screenPoint.z <= mainCamera.nearClipPlane)
                        {
                            continue;
                        }

                        float screenX = screenPoint.x;
                        minScreenX = Mathf.Min(minScreenX, screenX);
                        maxScreenX = Mathf.Max(maxScreenX, screenX);
                    }
                }
            }
        }

        if (minScreenX == float.MaxValue)
        {
            return false;
        }

        float zoomScale = boardBaseFov > 0f && !mainCamera.orthographic
            ? Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(boardBaseFov * 0.5f * Mathf.Deg2Rad)
            : 1f;
        float unitsPerPixel = WorldUnitsPerScreenPixelAtCards();
        float railShift = unitsPerPixel > 0f ? -railExtraApplied / unitsPerPixel / Screen.width : 0f;
        // Built like LeftmostCardFractionFromCentre: the rail term is added to the left edge and
        // taken off the right edge, since one shift moves both edges the same way.
        left = (Screen.width * 0.5f - minScreenX) / Screen.width * zoomScale + railShift;
        right = (maxScreenX - Screen.width * 0.5f) / Screen.width * zoomScale - railShift;
        return true;
    }

    /// <summary>
    /// Whether the stage infos panel is shrunk.
    /// </summary>
    public bool IsInfosPanelSmall()
    {
        return stageInRiftUI.IsSmall;
    }

    #region Perk results

    /// <summary>
    /// Shows the perk the opponent picked last fight, then sends it to what it affected and
    /// refreshes that part of the UI.
    /// </summary>
    public void ShowOpponentPerkPicked()
    {
        // Returns at once when the opponent picked no perk last fight.
        if (RiftMng.Instance.CurrentRift.LastOpponentPerk == null)
        {
            return;
        }

        GameObject rPP = Instantiate(riftPerkPrefab, opponentPerkFeedbackLayout, false);
        rPP.GetComponent<RiftPerkPrefab>().SetPerk(RiftMng.Instance.CurrentRift.LastOpponentPerk, true);

        // The spawned perk sits 1.5 units toward negative z from its layout before it enters.
        rPP.transform.localPosition = new Vector3(0f, 0f, -1.5f);
        rPP.GetComponent<RiftPerkPrefab>().OnEnterArena();

        // After 2 s the perk flies to what it affected over 0.4 s while shrinking to zero over 0.5
        // s. refreshType records which part of the UI to update once the shrink finishes.
        LeanTween.delayedCall(2f, () =>
        {
            rPP.GetComponent<RiftPerkPrefab>().PlayPerkSound();

            Vector3 targetPos = new Vector3(0f, 0f, 20f);
            int refreshType = 0;

            // Checked in this order: applied positions (the first one gives the opponent row child
            // at that index), then ID 7, then ID 6 or 8, then ID 9. Any other perk flies to a
            // point 20 units along z and refreshes nothing.
            if (RiftMng.Instance.CurrentRift.LastOpponentPerk.PositionsApplied.Count > 0)
            {
                targetPos = opponentCardsLayout.GetChild(RiftMng.Instance.CurrentRift.LastOpponentPerk.PositionsApplied[0]).position;
                refreshType = 1;
            }
            else if (RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == 7)
            {
                refreshType = 2;
                targetPos = playerInRiftUI.GetLifeBarWorldPos();
            }
            else if (RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == 6 ||
                     RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == 8)
            {
                refreshType = 3;
                targetPos = opponentInRiftUI.GetLifeBarWorldPos();
            }
            else if (RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == 9)
            {
                refreshType = 4;
                targetPos = opponentInRiftUI.GetShieldTextWorldPos();
            }

            LeanTween.move(rPP.gameObject, targetPos, 0.4f);
            LeanTween.scale(rPP.gameObject, Vector3.zero, 0.5f).setOnComplete(() =>
            {
                Destroy(rPP);

                switch (refreshType)
                {
                    case 1:
                        RefreshOpponentCards();
                        break;
                    case 2:
                        if (RiftMng.Instance.CurrentRift.LastOpponentPerk.ID == 7)
                        {
                            playerInRiftUI.HitPlayer(RiftMng.Instance.CurrentRift.LastOpponentPerk.Value, true);
                        }
                        break;
                    case 3:
                        RiftFXsUI.Instance.SpawnBarText(
                            $"+{RiftMng.Instance.CurrentRift.LastOpponentPerk.Value}",
                            false, RiftFXsUI.TEXT_COLOR.INCREASE, true);
                        opponentInRiftUI.RefreshOpponentInfos();
                        break;
                    case 4:
                        RiftFXsUI.Instance.SpawnShieldText(
                            $"+{RiftMng.Instance.CurrentRift.LastOpponentPerk.Value}",
                            false, RiftFXsUI.TEXT_COLOR.INCREASE, true);
                        opponentInRiftUI.RefreshOpponentInfos();
                        break;
                }

                // Clearing the perk ends the replay, so ProcessStep's fight case refreshes the
                // opponent infos itself the next time.
                RiftMng.Instance.CurrentRift.LastOpponentPerk = null;
            });
        });
    }

    #endregion
}
