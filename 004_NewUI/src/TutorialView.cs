/*
 * Shows tutorial lines as dialog bubbles, an NPC sprite, cursor arrows and a Next button in its
 * own UIDocument, which sorts above the back button. StartTutorial builds the document on demand
 * from the screen host document and then passes the lines to TutorialPresenter. The presenter
 * reports changes as flags, and OnPresenterChanged applies them in a fixed order: Ended, Cleared,
 * Started, Line. The NPC, the bubbles and the Next button are added inside the overlay, so
 * AddOverlay must run before them. Taps on the overlay and the Next button both go back to the
 * presenter.
 */
using System;
using System.Collections.Generic;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.Tutorial;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tutorial overlay. Own UIDocument composed as an overlay above the active
/// screen.
/// </summary>
public class TutorialView : ITutorialViewCompositionHost
{
    public static TutorialView Instance = new TutorialView();

    UIDocument doc;
    VisualElement root;
    readonly TutorialPresenter presenter;
    /// <summary>
    /// Gives the composition read access to the root through the host interface.
    /// </summary>
    VisualElement ITutorialViewCompositionHost.root { get { return root; } }
    VisualElement overlay, npcEl, nextBtn;
    /// <summary>
    /// One bubble and one label per POSITION value, filled by AddBubbles and looked up by the
    /// current line's position.
    /// </summary>
    readonly Dictionary<TutorialConfig.POSITION, VisualElement> bubbles = new Dictionary<TutorialConfig.POSITION, VisualElement>();
    readonly Dictionary<TutorialConfig.POSITION, Label> bubbleLbls = new Dictionary<TutorialConfig.POSITION, Label>();
    /// <summary>
    /// Cursor elements created for the current line, removed and forgotten in ClearTutorial.
    /// </summary>
    readonly List<VisualElement> cursors = new List<VisualElement>();
    ITutorialViewComposition composition;

    public TutorialPresenter Presenter { get { return presenter; } }

    TutorialView()
    {
        presenter = new TutorialPresenter(new TutorialHost());
        // All display updates come from this subscription; the public methods only forward to the
        // presenter.
        presenter.Changed += OnPresenterChanged;
    }

    void ITutorialViewCompositionHost.AddBubbles() { AddBubbles(); }
    void ITutorialViewCompositionHost.AddNextButton() { AddNextButton(); }
    void ITutorialViewCompositionHost.AddNpc() { AddNpc(); }
    void ITutorialViewCompositionHost.AddOverlay() { AddOverlay(); }
    void ITutorialViewCompositionHost.MountRoot(UIDocument source) { MountRoot(source); }

    /// <summary>
    /// The host's discord rule: the home view is up and the player is at
    /// level 1 or below.
    /// </summary>
    sealed class TutorialHost : ITutorialHost
    {
        public bool DiscordEligible
        {
            get
            {
                // All three must hold; the && chain stops at a missing HomeScene before touching
                // HomeView or the player.
                return HomeScene.Instance != null &&
                    HomeScene.Instance.HomeView.isActiveAndEnabled &&
                    PlayerMng.Instance.Player.LevelNumber <= 1;
            }
        }
        public void OpenDiscord() { HomeScene.Instance.HomeView.OnDiscord(); }
    }

    ITutorialViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<ITutorialViewCompositionHost, ITutorialViewComposition>(p, this);

    void EnsureBuilt()
    {
        if (doc != null && doc.rootVisualElement != null) return;
        UIDocument hostDoc = UITK.FindScreenHostDocument();
        // With no screen host document, root stays null and StartTutorial returns without
        // starting.
        if (hostDoc == null) return;

        var go = new GameObject("TutorialUITK");
        GameObject.DontDestroyOnLoad(go);
        doc = go.AddComponent<UIDocument>();
        doc.panelSettings = hostDoc.panelSettings;
        doc.sortingOrder = 1500f;
        root = doc.rootVisualElement;

        if (composition == null)
            composition = CreateComposition(UiPlatforms.Current());
        // The host document is passed on so MountRoot can copy its style sheets.
        composition.Mount(hostDoc);
    }

    void MountRoot(UIDocument source)
    {
        root.Clear();
        for (int i = 0; i < source.rootVisualElement.styleSheets.count; ++i)
            root.styleSheets.Add(source.rootVisualElement.styleSheets[i]);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.pickingMode = PickingMode.Ignore;
    }

    void AddOverlay()
    {
        overlay = UITK.E("tuto-overlay");
        // The overlay starts out ignoring picks; OnPresenterChanged switches it to Position when
        // there is no Next button, so a tap reaches OverlayTapped.
        overlay.pickingMode = PickingMode.Ignore;
        UITK.OnClick(overlay, presenter.OverlayTapped);
        root.Add(overlay);
    }

    void AddNpc()
    {
        npcEl = UITK.E("tuto-npc");
        npcEl.pickingMode = PickingMode.Ignore;
        overlay.Add(npcEl);
    }

    void AddBubbles()
    {
        // Iterates every enum value, so every position has a hidden bubble ready before any line
        // is shown.
        foreach (TutorialConfig.POSITION pos in Enum.GetValues(typeof(TutorialConfig.POSITION)))
        {
            // Combines the base bubble class with the presenter's class for that position.
            var bubble = UITK.E("tuto-bubble " + TutorialPresenter.BubbleClass(pos));
            bubble.pickingMode = PickingMode.Ignore;
            var lbl = UITK.L("tuto-bubble-txt", "");
            bubble.Add(lbl);
            bubble.style.display = DisplayStyle.None;
            overlay.Add(bubble);
            bubbles[pos] = bubble;
            bubbleLbls[pos] = lbl;
        }
    }

    void AddNextButton()
    {
        // Clicking Next goes through the same path as any other line action.
        nextBtn = UITK.Btn("btn sm primary tuto-next", T._("Next"), OnTutorialLineAction);
        nextBtn.style.display = DisplayStyle.None;
        overlay.Add(nextBtn);
    }

    public void ResetTutorial()
    {
        presenter.Reset();
    }

    public void StartTutorial(List<TutorialLine> tutorialLines)
    {
        EnsureBuilt();
        // Only starts the presenter if a root could be built.
        if (root == null) return;
        presenter.Start(tutorialLines);
    }

    public void EndTutorial()
    {
        presenter.End();
    }

    public void ShowUITutorial(MonoBehaviour uiView)
    {
    }

    public void OnTutorialLineAction()
    {
        presenter.LineAction();
    }

    // ---- presenter-driven display ---------------------------------------

    void OnPresenterChanged(TutorialChange c)
    {
        // The flags are tested independently, so one change can end, clear, start and show a line
        // in this order.
        if ((c & TutorialChange.Ended) != 0)
            if (root != null) root.style.display = DisplayStyle.None;
        if ((c & TutorialChange.Cleared) != 0)
            ClearTutorial();
        if ((c & TutorialChange.Started) != 0)
        {
            if (root != null) root.style.display = DisplayStyle.Flex;
            if (overlay != null) overlay.pickingMode = PickingMode.Ignore;
        }
        if ((c & TutorialChange.Line) != 0)
        {
            ShowDialog();
            ShowNPC();
            ShowCursors();
            // With Next visible the overlay lets clicks through to the button; otherwise the
            // overlay itself takes the tap.
            if (presenter.NextVisible)
            {
                nextBtn.style.display = DisplayStyle.Flex;
                overlay.pickingMode = PickingMode.Ignore;
            }
            else
            {
                overlay.pickingMode = PickingMode.Position; // overlay catches the tap
            }
        }
    }

    void ShowDialog()
    {
        if (!presenter.HasDialog) return;
        TutorialLine current = presenter.Current;
        // This lookup works because AddBubbles created an entry for every position.
        bubbles[current.Position].style.display = DisplayStyle.Flex;
        bubbleLbls[current.Position].text = current.Dialog;
    }

    void ShowNPC()
    {
        if (!presenter.HasNpc) return;
        // The sprite is loaded from Resources on each line; if it is missing, the NPC element is
        // left as it was.
        Sprite sprite = Resources.Load<Sprite>(presenter.NpcResource);
        if (sprite == null) return;

        npcEl.style.backgroundImage = new StyleBackground(sprite);
        npcEl.EnableInClassList("right", presenter.NpcOnRight);
        npcEl.EnableInClassList("left", !presenter.NpcOnRight);
        npcEl.style.display = DisplayStyle.Flex;
    }

    void ShowCursors()
    {
        if (!presenter.HasCursors) return;
        Sprite sprite = Resources.Load<Sprite>("UITK/TutoArrow");
        foreach (Vector2 screenPos in presenter.Current.CursorPos)
        {
            var cursor = UITK.E(presenter.CursorFromUnder ? "tuto-cursor under" : "tuto-cursor");
            cursor.pickingMode = PickingMode.Ignore;
            if (sprite != null)
                cursor.style.backgroundImage = new StyleBackground(sprite);
            // Screen y counts from the bottom and panel y from the top, so y is flipped first: on
            // a 1080-pixel screen, y 100 becomes 980 before ScreenToPanel.
            Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
            cursor.style.left = panelPos.x;
            cursor.style.top = panelPos.y;
            overlay.Add(cursor);
            cursors.Add(cursor);
        }
    }

    void ClearTutorial()
    {
        // Nothing has been built yet, so there is nothing to clear.
        if (root == null) return;

        foreach (VisualElement bubble in bubbles.Values) bubble.style.display = DisplayStyle.None;
        foreach (Label lbl in bubbleLbls.Values) lbl.text = "";

        npcEl.style.display = DisplayStyle.None;

        // Cursors are detached and the list emptied so the next line starts with none.
        foreach (VisualElement c in cursors) c.RemoveFromHierarchy();
        cursors.Clear();

        nextBtn.style.display = DisplayStyle.None;
    }
}
