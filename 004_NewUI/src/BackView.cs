/*
 * Shows a back button in its own UIDocument, drawn over the active screen and kept across scene
 * loads, and routes both its click and the Escape key into BackButtonPresenter.Back. The
 * constructor wires everything: backUnityEvent calls OnBack, the presenter gets a BackHost, and
 * every presenter change calls RefreshShow. RefreshShow builds the document the first time it can,
 * copying panel settings and style sheets from the screen host document, then sets the button's
 * display from presenter.Visible. The composition for the current platform mounts the button
 * through MountButton.
 */
using System;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.BackButton;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using UR;

/// <summary>
/// Gold back FAB. Own UIDocument in a persistent overlay host above the active
/// screen.
/// </summary>
public class BackView : IBackViewCompositionHost
{
    /// <summary>
    /// The static initializer creates the single shared view, so the presenter subscription exists
    /// before any caller touches Instance.
    /// </summary>
    public static BackView Instance = new BackView();

    /// <summary>
    /// OnBack is the only listener, so Escape and a button click follow the same path into
    /// presenter.Back.
    /// </summary>
    UnityEvent backUnityEvent;
    readonly BackButtonPresenter presenter;
    IBackViewComposition composition;

    GameObject host;
    UIDocument doc;
    VisualElement root;
    Label backBtn;

    public BackButtonPresenter Presenter { get { return presenter; } }

    public BackView()
    {
        backUnityEvent = new UnityEvent();
        backUnityEvent.AddListener(OnBack);
        // BackHost wraps this view, so escape registrations the presenter requests are bound to
        // this view's backUnityEvent.
        presenter = new BackButtonPresenter(new BackHost(this));
        // Each presenter change re-applies visibility, and the first change is also what triggers
        // the lazy build.
        presenter.Changed += RefreshShow;
    }

    /// <summary>
    /// Maps presenter register/unregister calls onto the keyboard stack.
    /// </summary>
    sealed class BackHost : IBackButtonHost
    {
        readonly BackView view;
        public BackHost(BackView view) { this.view = view; }

        public int HighestEscapePriority { get { return KeyboardMng.Instance.GetHighestEscapePriority(); } }
        public void RegisterEscape(int priority)
        {
            KeyboardMng.Instance.RegisterAction(new KeyboardActionClass(priority, KeyCode.Escape, view.backUnityEvent, true));
        }
        public void UnregisterEscape(int priority)
        {
            KeyboardMng.Instance.UnregisterAction(new KeyboardActionClass(priority, KeyCode.Escape, view.backUnityEvent, true));
        }
    }

    /// <summary>
    /// The explicit interface method lets the composition mount the button while MountButton stays
    /// private.
    /// </summary>
    void IBackViewCompositionHost.MountButton() { MountButton(); }

    IBackViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<IBackViewCompositionHost, IBackViewComposition>(p, this);

    void EnsureBuilt()
    {
        if (doc != null && doc.rootVisualElement != null) return;
        UIDocument hostDoc = UITK.FindScreenHostDocument();
        // With no screen host document yet, nothing is built and backBtn stays null; a later
        // presenter change retries.
        if (hostDoc == null) return;

        host = new GameObject("BackButtonUITK");
        GameObject.DontDestroyOnLoad(host);
        doc = host.AddComponent<UIDocument>();
        doc.panelSettings = hostDoc.panelSettings;
        doc.sortingOrder = 1400f;   // tutorial overlay is 1500
        root = doc.rootVisualElement;
        root.Clear();
        // The host's style sheets are copied so classes such as back-fab resolve inside this
        // separate document.
        for (int i = 0; i < hostDoc.rootVisualElement.styleSheets.count; ++i)
            root.styleSheets.Add(hostDoc.rootVisualElement.styleSheets[i]);
        // The root ignores pointer events, so only the button takes clicks and the screen
        // underneath stays usable.
        root.pickingMode = PickingMode.Ignore;

        // The composition is created once and reused if the document ever has to be rebuilt.
        if (composition == null)
            composition = CreateComposition(UiPlatforms.Current());
        composition.Mount();
    }

    void MountButton()
    {
        backBtn = UITK.Btn("btn sm back-fab back-gold", "‹ " + T._("Back"), OnBack);
        // The button starts hidden until RefreshShow applies presenter.Visible.
        backBtn.style.display = DisplayStyle.None;
        root.Add(backBtn);
    }

    public void ShowBackButton(GameObject caller, Action onBack)
    {
        presenter.Show(caller, onBack);
    }

    public void HideBackButton(GameObject caller)
    {
        presenter.Hide(caller);
    }

    public void RefreshShow()
    {
        EnsureBuilt();
        // Covers the case where the build was skipped or the composition did not mount a button.
        if (backBtn == null) return;

        backBtn.style.display = presenter.Visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void OnBack()
    {
        presenter.Back();
    }
}
