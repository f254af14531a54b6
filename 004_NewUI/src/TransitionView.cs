/*
 * Draws two full-screen transition layers, a fade and a two-half curtain, in a UIDocument, while
 * TransitionPresenter decides whether each transition runs. Build waits in a coroutine for the
 * document root, then the platform composition mounts the root and the layers through the host
 * methods; public calls build synchronously if that has not happened yet. The fade ramps opacity
 * from 0 to 1 in 0.1 s with LeanTween, hands the callback to the presenter, then ramps back. The
 * curtain animates for 330 ms and then either closes at once or arms a 12-second watchdog.
 * TransitionHost maps presenter requests onto DimensionalTransitionManager.
 */
using System;
using System.Collections;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Transition;
using UnityEngine;
using UnityEngine.UIElements;

public class TransitionView : MonoBehaviour, ITransitionViewCompositionHost
{
    /// <summary>
    /// Set in Awake, so it stays null until a component has awakened; the last instance to awake
    /// wins.
    /// </summary>
    public static TransitionView Instance;

    readonly TransitionPresenter presenter = new TransitionPresenter(new TransitionHost());
    public TransitionPresenter Presenter { get { return presenter; } }

    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root;
    VisualElement fade;
    VisualElement curtain, curtainLeft, curtainRight;
    bool built;
    ITransitionViewComposition composition;
    /// <summary>
    /// -1 means no fade-in tween is pending; only the fade-in's id is stored, not the fade-out's.
    /// </summary>
    int tweenID = -1;
    /// <summary>
    /// The pending 12-second check on the curtain, paused whenever a new one is armed or the
    /// curtain closes.
    /// </summary>
    IVisualElementScheduledItem curtainWatchdog;

    void ITransitionViewCompositionHost.AddCurtain() { AddCurtain(); }
    void ITransitionViewCompositionHost.AddFade() { AddFade(); }
    void ITransitionViewCompositionHost.MountRoot() { MountRoot(); }

    void Awake()
    {
        Instance = this;
        // Falls back to a UIDocument on the same GameObject when none is assigned in the
        // inspector.
        if (document == null)
            document = GetComponent<UIDocument>();
    }

    ITransitionViewComposition CreateComposition(UiPlatform p)
        => UiCompositions.Create<ITransitionViewCompositionHost, ITransitionViewComposition>(p, this);

    void OnEnable()
    {
        // Runs on every enable; the built flag keeps Build from running twice.
        StartCoroutine(EnsureBuilt());
    }

    IEnumerator EnsureBuilt()
    {
        // Polls once per frame until both the document and its root exist.
        while (document == null || document.rootVisualElement == null)
            yield return null;
        if (!built)
            Build();
    }

    void Build()
    {
        root = document.rootVisualElement;

        if (composition == null)
            composition = CreateComposition(UiPlatforms.Current());
        composition.Mount();

        built = true;
    }

    void MountRoot()
    {
        root.Clear();
        // The Contains check keeps the theme sheet from being added twice.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("tr-root");
        // The root ignores pointer events; each layer switches to Position only while it is
        // showing, which blocks input underneath.
        root.pickingMode = PickingMode.Ignore;
    }

    void AddFade()
    {
        fade = UITK.E("tr-fade");
        fade.style.display = DisplayStyle.None;
        root.Add(fade);
    }

    void AddCurtain()
    {
        curtain = UITK.E("tr-curtain");
        curtainLeft = UITK.E("tr-curtain-half left");
        curtainRight = UITK.E("tr-curtain-half right");
        curtain.Add(curtainLeft);
        curtain.Add(curtainRight);
        curtain.style.display = DisplayStyle.None;
        root.Add(curtain);
    }

    // Synchronous guard: a transition requested before the Build coroutine
    // has run builds the layer right away if the document is ready.
    void EnsureBuiltNow()
    {
        if (built)
            return;
        if (document != null && document.rootVisualElement != null)
            Build();
    }

    public void ShowTransition(Action onTransitionDone = null) { ShowTransition(DimensionalTransitionManager.Direction.Lateral, onTransitionDone); }
    public void ShowTransition(DimensionalTransitionManager.Direction direction, Action onTransitionDone)
    {
        // When the presenter declines, the method returns without touching the layers or invoking
        // the callback.
        if (!presenter.ShowTransition((TransitionDirection)direction, onTransitionDone))
            return;

        EnsureBuiltNow();
        // If the fade layer was never built, the callback runs at once so the caller is not left
        // waiting.
        if (fade == null) { onTransitionDone?.Invoke(); return; }
        fade.style.display = DisplayStyle.Flex;
        // While visible, the fade catches pointer events.
        fade.pickingMode = PickingMode.Position;
        fade.style.opacity = 0f;
        tweenID = LeanTween.value(gameObject, (float v) =>
        {
            if (fade != null) fade.style.opacity = v;
        }, 0f, 1f, 0.1f).setOnComplete(() =>
        {
            // The id is cleared before continuing, so CancelTransition after this point finds
            // nothing to cancel.
            tweenID = -1;
            // The presenter is handed the callback at the moment the screen is fully covered,
            // before the fade-out starts.
            presenter.VeilCovered(onTransitionDone);
            LeanTween.value(gameObject, (float v) =>
            {
                if (fade != null) fade.style.opacity = v;
            }, 1f, 0f, 0.1f).setOnComplete(() =>
            {
                if (fade != null) { fade.style.display = DisplayStyle.None; fade.pickingMode = PickingMode.Ignore; }
            });
        }).uniqueId;
    }

    public void CancelTransition()
    {
        // Cancelling resets the fade to hidden, transparent and ignoring picks; the completion
        // handler, and with it the callback, never runs.
        if (tweenID != -1) { LeanTween.cancel(tweenID); tweenID = -1; if (fade != null) { fade.style.display = DisplayStyle.None; fade.pickingMode = PickingMode.Ignore; fade.style.opacity = 0f; } }
    }

    public void ShowStylizedTransition(GameObject caller, Action onTransitionDone, bool dontClose = false)
    {
        // The caller can be destroyed while the transition runs; the presenter
        // checks it through callerAlive.
        Func<bool> callerAlive = () => caller != null;
        if (!presenter.ShowStylized(callerAlive, onTransitionDone, dontClose))
            return;

        EnsureBuiltNow();
        if (curtain == null) { onTransitionDone?.Invoke(); return; }
        curtain.style.display = DisplayStyle.Flex;
        curtain.pickingMode = PickingMode.Position;
        // The curtain starts fully transparent before the 330 ms ramp of t from 0 to 1.
        SetWipe(0f);
        curtain.experimental.animation.Start(0f, 1f, 330, (e, t) => SetWipe(t)).OnCompleted(() =>
        {
            // Close now if the presenter says so, otherwise leave it to the watchdog.
            if (presenter.CurtainCovered(callerAlive, onTransitionDone, dontClose))
                CloseStylizedTransition();
            else
                ArmCurtainWatchdog();
        });
    }

    void ArmCurtainWatchdog()
    {
        // Pausing the previous item keeps only one watchdog pending.
        curtainWatchdog?.Pause();
        if (curtain == null)
            return;
        IVisualElementScheduledItem item = curtain.schedule.Execute(() =>
        {
            if (curtain == null)
                return;
            // The presenter is told whether the curtain is still visible when the check fires, and
            // decides whether to close it.
            if (presenter.WatchdogFired(curtain.style.display != DisplayStyle.None))
                CloseStylizedTransition();
        });
        // Fires once, 12000 ms after arming.
        item.ExecuteLater(12000);
        curtainWatchdog = item;
    }

    public void CloseStylizedTransition()
    {
        // The curtain counts as covered only while its display is Flex.
        bool covered = curtain != null && curtain.style.display == DisplayStyle.Flex;
        if (!presenter.CloseStylized(covered))
            return;

        EnsureBuiltNow();
        curtainWatchdog?.Pause();
        if (curtain == null)
            return;
        // Reverses the wipe from 1 to 0 over 330 ms, then hides the curtain and lets input through
        // again.
        curtain.experimental.animation.Start(1f, 0f, 330, (e, t) => SetWipe(t)).OnCompleted(() =>
        {
            curtain.style.display = DisplayStyle.None;
            curtain.pickingMode = PickingMode.Ignore;
        });
    }

    /// <summary>
    /// Curtain progress: both halves take half the width and the curtain
    /// fades in with t.
    /// </summary>
    void SetWipe(float t)
    {
        // Stays null until AddCurtain has run, which makes the wipe a no-op before the curtain
        // exists.
        if (curtainLeft == null) return;
        curtainLeft.style.width = Length.Percent(50f);
        curtainRight.style.width = Length.Percent(50f);
        curtainLeft.style.borderRightWidth = 0f;
        curtainRight.style.borderLeftWidth = 0f;
        curtain.style.opacity = Mathf.Clamp01(t);
    }

    /// <summary>
    /// The host's rules for TransitionPresenter, backed by
    /// DimensionalTransitionManager.
    /// </summary>
    sealed class TransitionHost : ITransitionHost
    {
        public bool DimensionalCanRun { get { return DimensionalTransitionManager.Instance.CanRun; } }
        public bool DimensionalRunning { get { return DimensionalTransitionManager.Instance.IsRunning; } }
        public void PlayDimensional(Action done, TransitionDirection direction, bool dontClose)
        {
            // Translates the direction by casting between the two enum types.
            DimensionalTransitionManager.Instance.Play(done, (DimensionalTransitionManager.Direction)direction, dontClose);
        }
        public void ReleaseDimensional() { DimensionalTransitionManager.Instance.Release(); }
        public void LogError(string message) { Debug.LogError(message); }
    }
}
