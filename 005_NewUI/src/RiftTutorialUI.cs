/*
 * Walks a fixed list of steps with stepIndex. While the current rift is a tutorial and steps
 * remain, CanDoAction lets through only the current step's action, and OnAction moves on when that
 * action is reported. After each step the bubble shows again and the arrow is cleared.
 * OnTalkButton hides the bubble and brings up the step's arrow.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The guided first rift: one action allowed at a time, a coach line for each, and an arrow to
/// where it is done. The rift HUD draws the bubble and the arrow from the UITK members.
/// </summary>
public class RiftTutorialUI : MonoBehaviour
{
    public enum ARROW { None, DRAW, PERK, SWITCH1, SWITCH2, FightButton }

    [SerializeField] private Sprite npcSprite;

    struct Step
    {
        public RiftConfig.TUTORIAL_ACTION Action;
        public string Line;
        public ARROW Arrow;
    }

    /// <summary>
    /// Actions are accepted strictly in this order; the CHOSE_MAP_STAGE step is where
    /// TUTORIAL_STEP_COMPLETED jumps to.
    /// </summary>
    static readonly List<Step> steps = new List<Step>() {
        new Step { Action = RiftConfig.TUTORIAL_ACTION.DRAW_LEADER, Line = "Welcome to the Rift! Start by drawing a leader: he powers up his whole faction.", Arrow = ARROW.DRAW },
        new Step { Action = RiftConfig.TUTORIAL_ACTION.DRAW_CARD, Line = "Now draw a card to fill your hand.", Arrow = ARROW.DRAW },
        new Step { Action = RiftConfig.TUTORIAL_ACTION.SWITCH_CARDS, Line = "Drag a card onto another to swap their places: each lane faces its opponent.", Arrow = ARROW.SWITCH1 },
        new Step { Action = RiftConfig.TUTORIAL_ACTION.FIGHT, Line = "Ready? Fight!", Arrow = ARROW.FightButton },
        new Step { Action = RiftConfig.TUTORIAL_ACTION.PICK_PERK, Line = "Well fought! Pick a perk to grow stronger.", Arrow = ARROW.PERK },
        new Step { Action = RiftConfig.TUTORIAL_ACTION.CHOSE_MAP_STAGE, Line = "Choose your next stage on the map. Good luck!", Arrow = ARROW.None },
    };

    private int stepIndex;
    private bool bubbleShown;
    private ARROW arrow = ARROW.None;

    public bool UITKBubbleShown { get { return bubbleShown; } }
    /// <summary>
    /// Empty once every step is done, as stepIndex then equals the step count.
    /// </summary>
    public string UITKBubbleText { get { return stepIndex < steps.Count ? T._(steps[stepIndex].Line) : ""; } }
    public Sprite UITKNpcSprite { get { return npcSprite; } }
    public ARROW UITKArrow { get { return arrow; } }

    public bool IsTutorialRift()
    {
        Rift rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
        return rift != null && rift.IsTutorial;
    }

    /// <summary>
    /// False in any other rift or after the last step, which opens every gate below.
    /// </summary>
    bool Running { get { return IsTutorialRift() && stepIndex < steps.Count; } }

    public void ShowTutorial()
    {
        gameObject.SetActive(Running);
        bubbleShown = Running;
    }

    public bool CanDoAction(RiftConfig.TUTORIAL_ACTION action)
    {
        return !Running || steps[stepIndex].Action == action;
    }

    /// <summary>Skipping is refused until the guided steps are done.</summary>
    public bool CanSkip()
    {
        return !Running;
    }

    public void OnAction(RiftConfig.TUTORIAL_ACTION action)
    {
        if (!Running) return;
        if (action == RiftConfig.TUTORIAL_ACTION.TUTORIAL_STEP_COMPLETED)
        {
            // The stage is over: what is left of it is skipped, the map comes next.
            int map = steps.FindIndex(s => s.Action == RiftConfig.TUTORIAL_ACTION.CHOSE_MAP_STAGE);
            if (stepIndex >= map) return;
            stepIndex = map;
        }
        else if (steps[stepIndex].Action != action) return;
        else stepIndex++;
        arrow = ARROW.None;
        ShowTutorial();
    }

    public void OnTalkButton()
    {
        bubbleShown = false;
        if (Running) arrow = steps[stepIndex].Arrow;
    }

    /// <summary>
    /// These set any arrow, matching the step or not, but only while running.
    /// </summary>
    void ShowArrow(ARROW a) { if (Running) arrow = a; }
    public void ShowDrawArrow() { ShowArrow(ARROW.DRAW); }
    public void ShowPerkArrow() { ShowArrow(ARROW.PERK); }
    public void ShowSwitchArrow1() { ShowArrow(ARROW.SWITCH1); }
    public void ShowSwitchArrow2() { ShowArrow(ARROW.SWITCH2); }
}
