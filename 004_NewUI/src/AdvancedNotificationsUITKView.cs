using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using System.Collections.Generic;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.AdvancedNotifications;

/// <summary>
/// UI Toolkit rendering of the small advanced notification floating toast:
/// queued toasts slide down below the top bar, auto-hide after 10 s, and the
/// next in the queue shows once the current one is dismissed with "Ok".
/// </summary>
public class AdvancedNotificationsUITKView : MonoBehaviour, IAdvancedNotificationsUITKViewCompositionHost
{
    public static AdvancedNotificationsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root;

    private VisualElement toast;
    private Label textLbl;
    private bool built;                    // document present and panel built
    private IVisualElementScheduledItem autoHide;
    private IVisualElementScheduledItem pendingHide;

    private DragHandleManipulator drag;
    private float animY;                // toast slide offset layered onto the drag offset, animated

    private IAdvancedNotificationsUITKViewComposition composition;

    // Queue, show/hide state machine and text live in the presenter; this view
    // is just its renderer.
    private AdvancedNotificationsPresenter presenter;

    private sealed class ToastHost : IAdvancedNotificationsHost
    {
        private readonly AdvancedNotificationsUITKView view;
        public ToastHost(AdvancedNotificationsUITKView view) { this.view = view; }
        public bool Ready => view.built;
    }

    // Callers add an AdvancedNotification; it is shown next.
    public void AddNewAdvancedNotification(AdvancedNotification aN) => presenter.Add(aN);

    public void ShowNextAdvancedNotification() => presenter.ShowNext();

    // The composition drives the platform build through these.
    void IAdvancedNotificationsUITKViewCompositionHost.MountRoot() => MountRoot();
    void IAdvancedNotificationsUITKViewCompositionHost.AddToast() => AddToast();
    void IAdvancedNotificationsUITKViewCompositionHost.PlaceBelowTopBar() => PlaceBelowTopBar();

    public AdvancedNotificationsPresenter Presenter => presenter;

    /// <summary>True while the small advanced notification toast is on screen.</summary>
    public bool IsShowing => presenter.Showing;

    // Set the toast's vertical animation offset; ApplyTranslate keeps the drag's horizontal offset.
    private void SetAnimY(float y)
    {
        animY = y;
        ApplyTranslate();
    }

    // Compose the drag offset with the show/hide slide, written to the one translate.
    private void ApplyTranslate()
    {
        Vector2 d = drag != null ? drag.Offset : Vector2.zero;
        // One translate carries both offsets. Writing animY alone would snap a dragged toast back,
        // so the drag's x and y are always added in.
        toast.style.translate = new StyleTranslate(new Translate(d.x, d.y + animY));
    }

    /// <summary>True if a screen point lies on the on-screen advanced notification toast —
    /// lets a screen pass taps through it. Screen points are bottom-left origin; the
    /// toast's panel is top-left origin, so convert before testing.</summary>
    public static bool IsPointerOverToast(Vector2 screenPos)
    {
        AdvancedNotificationsUITKView a = Instance;
        // Tap pass-through only applies while the presenter says a toast is up and the toast sits
        // on a live panel; before Build or after detach this returns false.
        if (a == null || !a.presenter.Showing || a.toast == null || a.toast.panel == null)
        {
            return false;
        }
        // Screen points start at the bottom left and the panel starts at the top left, so y is
        // flipped. With a 1080-high screen, y 100 becomes 980 before the panel conversion.
        Vector2 point = RuntimePanelUtils.ScreenToPanel(a.toast.panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return a.toast.worldBound.Contains(point);
    }

    private void Awake()
    {
        Instance = this;
        presenter = new AdvancedNotificationsPresenter(new ToastHost(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    /// <summary>
    /// The presenter may not exist if Awake never ran, hence the null check.
    /// </summary>
    private void OnDestroy() => presenter?.Dispose();

    private IAdvancedNotificationsUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<IAdvancedNotificationsUITKViewCompositionHost, IAdvancedNotificationsUITKViewComposition>(p, this);

    private System.Collections.IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    private void Build()
    {
        composition.Mount();                // composition owns the platform build
        // Ready reports this flag to the presenter, so notifications added before the build wait
        // until it turns true.
        built = true;
    }

    private void MountRoot()
    {
        root = document.rootVisualElement;
        // The shared document root is emptied first, so this view's toast is the only content
        // built here.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);

        PlatformStyles.Add(root);

        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // The full-screen root ignores picking, so taps outside the toast reach what lies
        // underneath.
        root.pickingMode = PickingMode.Ignore;
    }

    // -----------------------------------------------------------------
    // toast: .home-toast — floating below the top bar; drag grip, text,
    // Ok button
    // -----------------------------------------------------------------
    private void AddToast()
    {
        toast = UITK.E("home-toast ur-skin");

        Label grip = DragHandleManipulator.CreateHandle("ht-grip");
        toast.Add(grip);
        // Each drag move rewrites the combined translate, so a slide animation still running keeps
        // the dragged position.
        drag = new DragHandleManipulator(toast, "notif-toast", _ => ApplyTranslate());
        grip.AddManipulator(drag);

        textLbl = UITK.L("ht-text", "");
        toast.Add(textLbl);
        toast.Add(UITK.Btn("btn sm primary ht-ok", T._("Ok"), () => presenter.Dismiss()));

        toast.style.display = DisplayStyle.None;
        root.Add(toast);
    }

    // Position it just under the top bar, accounting for the safe area.
    private void PlaceBelowTopBar()
    {
        // This re-runs on every geometry change, so rotation or a new safe area moves the toast
        // too.
        root.RegisterCallback<GeometryChangedEvent>(ev =>
        {
            UITK.GetSafeArea(root, out float topInset, out _);
            // 54 is the top bar's height and 8 is the gap. With a 44 px safe-area inset the
            // toast's top is at 106.
            toast.style.top = 54f + topInset + 8f;  // matches .topbar; the toast floats below the bar
        });
    }

    /// <summary>
    /// Show a new small advanced notification on top of the others (.home-toast).
    /// </summary>
    public void ShowAdvancedNotification(AdvancedNotification aN)
    {
        presenter.Show(aN);
    }

    // The presenter holds the toast's language keys; translate them at the view's edge.
    private static string Render(ToastText t)
    {
        if (t.Key == null)
        {
            return "";
        }
        // If ArgIsKey is set, the argument is translated too before the prefix is put in front of
        // it.
        return t.Arg == null ? T._(t.Key) : T._(t.Key, t.ArgPrefix + (t.ArgIsKey ? T._(t.Arg) : t.Arg));
    }

    // Draw the presenter's Changed flags: a content change refills the text and slides the
    // toast down; a dismissal slides it up, hides it and moves on to the next one.
    private void OnPresenterChanged(ToastChange c)
    {
        if ((c & ToastChange.Shown) != 0)
        {
            // A toast that shows early must not be hidden by the previous toast's pending
            // ten-second timer or its pending slide-out hide, so both are paused first.
            autoHide?.Pause();
            pendingHide?.Pause();
            textLbl.text = Render(presenter.Text);
            // A "land" class is added when the screen is wider than tall, so landscape gets its
            // own styling.
            toast.EnableInClassList("land", Screen.width > Screen.height);
            toast.style.display = DisplayStyle.Flex;
            toast.style.opacity = 0f;
            // The toast starts 12 px up and transparent. The deferred callback then moves it to 0
            // and full opacity, so the change lands on a later frame and can animate.
            SetAnimY(-12f);                  // slid up behind the top bar, then animate down
            UITK.Once(toast, () =>
            {
                toast.style.opacity = 1f;
                SetAnimY(0f);
            });
            // The toast hides itself after 10000 ms. This goes through presenter.Dismiss so the
            // same Dismissed path runs as when "Ok" is pressed.
            autoHide = UITK.Once(toast, () => presenter.Dismiss(), 10000);
        }
        if ((c & ToastChange.Dismissed) != 0)
        {
            autoHide?.Pause();
            toast.style.opacity = 0f;
            SetAnimY(-12f);
            // After 240 ms for the slide-out, the toast is hidden and only then is the next one
            // asked for, so two toasts never overlap.
            pendingHide = UITK.Once(toast, () =>
            {
                toast.style.display = DisplayStyle.None;
                presenter.ShowNext();
            }, 240);
        }
    }
}
