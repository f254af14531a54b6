/*
 * Builds one bottom sheet once the UIDocument root exists, then reuses its single title label and
 * body container for four dialogs, each of which clears the body before filling it. Every Show
 * method returns early until Build has run, fills the body, then calls Open, which adds the "on"
 * class to scrim and sheet and lets the root take pointer input. Hide hands FinishClose to
 * UITK.CloseSheet, and FinishClose removes those classes and lets input pass through again. The
 * objectives list reads achievements and unlocked IDs from RiftMng and marks new ones from
 * NotificationObjectivesIDs, which it then empties.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;

/// <summary>
/// The Rift's dialog sheet (title + body), presented four ways: Objectives list,
/// an achievement-unlocked notice, a skill detail with Unlock/Close, and the
/// leave-the-rift confirmation.
/// </summary>
public class RiftDialogsUITKView : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it holds whichever instance woke last.
    /// </summary>
    public static RiftDialogsUITKView Instance;

    /// <summary>
    /// IDs listed here get a notification dot in the next ShowObjectives, which clears the list
    /// after drawing, so other code refills it between listings.
    /// </summary>
    public readonly List<int> NotificationObjectivesIDs = new List<int>();

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    VisualElement root, scrim, sheet, body;
    ScrollView scroll;
    Label titleLbl;
    bool built;

    void Awake() { Instance = this; }

    /// <summary>
    /// Waits frame by frame until the document is assigned and has a root; until Build runs, built
    /// stays false and every Show and Hide returns without doing anything.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        root = document.rootVisualElement;
        // Clearing first means a rebuild leaves no leftover elements from an earlier build.
        root.Clear();
        // The Contains check keeps the theme sheet from being added twice.
        if (themeStyleSheet != null) { if (!root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet); }
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root");
        // While closed the full-screen root ignores the pointer, so it doesn't block the UI
        // underneath; Open switches it to Position.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        // Tapping the dimmed backdrop closes the sheet.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var titleB = UITK.E();
        titleB.style.flexGrow = 1;
        titleLbl = UITK.L("h3", "");
        titleB.Add(titleLbl);
        head.Add(titleB);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var scr = UITK.SheetScroll();
        // With a zero minimum height and flex grow, the scroll view can shrink inside the sheet,
        // so long content scrolls instead of stretching the sheet.
        scr.style.flexGrow = 1; scr.style.minHeight = 0;
        scroll = scr;
        body = UITK.E();
        scr.Add(body);
        sheet.Add(scr);
        UITK.EnableSheetSwipe(scr, sheet, Hide);
        root.Add(sheet);
        built = true;
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    public void ShowObjectives()
    {
        if (!built) return;
        titleLbl.text = T._("Objectives");
        // Only this dialog adds this class; the other three remove it, so its layout never carries
        // over.
        sheet.AddToClassList("rift-obj-sheet");
        body.Clear();
        // This is the same list object as the field, so the Clear below empties
        // NotificationObjectivesIDs itself.
        List<int> newIDs = NotificationObjectivesIDs;
        var list = RiftMng.Instance.Achievements;
        if (list == null || list.Count == 0)
            body.Add(UITK.L("empty-note muted", T._("No objective.")));
        else
        {
            foreach (RiftAchievement ac in list)
            {
                // With no RiftPlayer, every objective shows as locked.
                bool unlocked = RiftMng.Instance.RiftPlayer != null && RiftMng.Instance.RiftPlayer.UnlockedAchievementsIDs.Contains(ac.ID);
                bool isNew = newIDs != null && newIDs.Contains(ac.ID);

                // An unlocked objective gets "msn-row done rift-objrow", a locked one "msn-row
                // rift-objrow".
                var row = UITK.E((unlocked ? "msn-row done" : "msn-row") + " rift-objrow");
                var ic = UITK.E("msn-ic");
                var icSpr = Resources.Load<Sprite>("Missions/therift");
                if (icSpr != null) ic.style.backgroundImage = new StyleBackground(icSpr);
                row.Add(ic);

                var rowT = UITK.E("msn-row-t");
                rowT.Add(UITK.L("msn-name komik", ac.Title));
                if (!string.IsNullOrEmpty(ac.Description)) rowT.Add(UITK.TextOrRich("msn-desc", ac.Description, 14));
                row.Add(rowT);

                var side = UITK.E("msn-side");
                if (isNew) side.Add(UITK.NotifDot("dot"));
                if (unlocked) side.Add(UITK.L("fa msn-check", "\uF058"));
                row.Add(side);
                body.Add(row);
            }
        }
        newIDs?.Clear();
        Open();
    }

    public void ShowAchievementUnlocked(RiftAchievement ac, bool discovered)
    {
        if (!built) return;
        sheet.RemoveFromClassList("rift-obj-sheet");
        titleLbl.text = T._("Path completed!");
        body.Clear();
        // A null achievement gives an empty quote line instead of throwing.
        body.Add(UITK.L("acc-quote", ac != null ? ac.Title : ""));
        body.Add(UITK.L("tiny t3 center", T._("Congratulations! You finished this path for the first time!")));
        if (discovered)
            body.Add(UITK.L("tiny t3 center", T._("Also, you're the first to finish this path, your name will be associated with this path for the current season, every player will be able to see that you discovered it first!")));

        var actions = UITK.E("gp-btns");
        actions.Add(UITK.Btn("btn sm primary", T._("Ok"), Hide));
        body.Add(actions);
        Open();
    }

    public void ShowSkill(RiftSkill skill, System.Action onUnlock, bool unlocked, bool unlockable)
    {
        if (!built) return;
        sheet.RemoveFromClassList("rift-obj-sheet");
        titleLbl.text = RiftConfig.GetSkillTitle(skill);
        body.Clear();
        var icon = RiftConfig.GetSkillIcon(skill);
        if (icon != null)
        {
            var iconEl = UITK.E("skill-icon");
            iconEl.style.backgroundImage = new StyleBackground(icon);
            iconEl.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            body.Add(iconEl);
        }
        body.Add(UITK.L("tiny t3 center", RiftConfig.GetSkillDescription(skill)));

        var actions = UITK.E("gp-btns");
        actions.Add(UITK.Btn("btn sm", T._("Close"), Hide));
        // The sheet always closes first, and onUnlock runs only when the skill is still locked and
        // unlockable, the same test that enables the button; for example, unlocked=false and
        // unlockable=true gives "Unlock", enabled at full opacity, while unlocked=true gives
        // "Unlocked", disabled at half opacity.
        var unlockBtn = UITK.Btn("btn sm primary", unlocked ? T._("Unlocked") : T._("Unlock"), () => { Hide(); if (!unlocked && unlockable) onUnlock?.Invoke(); });
        unlockBtn.SetEnabled(!unlocked && unlockable);
        unlockBtn.style.opacity = (!unlocked && unlockable) ? 1f : 0.5f;
        actions.Add(unlockBtn);
        body.Add(actions);
        Open();
    }

    /// <summary>Confirms leaving the Rift: back to home, forfeit the run, or cancel.</summary>
    public void ShowExitRift()
    {
        if (!built) return;
        sheet.RemoveFromClassList("rift-obj-sheet");
        titleLbl.text = T._("Leave the rift?");
        body.Clear();
        body.Add(UITK.L("tiny t3 center", T._("Leave to the home menu, or forfeit your current run.")));

        var actions = UITK.E("dlg-actions");
        // Closes the sheet, then asks ScenesMng to show the home screen.
        var backBtn = UITK.Btn("gbtn room-play komik dlg-home", T._("Back to home").ToUpperInvariant(), () => { Hide(); ScenesMng.Instance.ShowHome(false); });
        UITK.ApplyGoldRelief(backBtn);
        actions.Add(backBtn);
        var forfeit = UITK.Btn("btn back-gold dlg-forfeit", "", OnForfeit);
        forfeit.enableRichText = true;
        // Rich text colours only the icon-font glyph, followed by two spaces and the translated
        // label.
        forfeit.text = "<color=#C40000>" + "\uF024" + "</color>  " + T._("Forfeit the run");
        actions.Add(forfeit);
        body.Add(actions);

        var foot = UITK.E("gp-btns");
        foot.Add(UITK.Btn("btn sm", T._("Cancel"), Hide));
        body.Add(foot);
        Open();
    }

    void OnForfeit()
    {
        // A confirmation popup appears only when a RiftScene exists and the current run's step is
        // neither END nor NONE; otherwise forfeiting just closes the sheet.
        if (RiftScene.Instance != null && RiftMng.Instance.CurrentRift != null &&
            RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.END && RiftMng.Instance.CurrentRift.Step != RiftConfig.STEP.NONE)
            GenericPopupView.Instance.Show(T._("Forfeit current rift"),
                T._("Are you sure you want to forfeit your current run? You will be able to spend your rewards but you won't be able to progress any further in this run"),
                () => { RiftScene.Instance.ForfeitRift(); Hide(); }, null, false);
        else
            Hide();
    }

    // ------------------------------------------------------------------
    // Open/close
    // ------------------------------------------------------------------

    void Open()
    {
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Scrolling is reset so each dialog opens at its top, whatever the previous one was
        // scrolled to.
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // The classes and picking mode are reset in FinishClose, passed in as the callback, rather
        // than here.
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        // Back to Ignore so the closed sheet stops catching input.
        root.pickingMode = PickingMode.Ignore;
    }
}
