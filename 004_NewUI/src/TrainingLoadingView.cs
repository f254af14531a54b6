/*
 * Runs a loading card that is built lazily and lives across scene loads. The static Instance loads
 * the prefab the first time it is needed. Show and Hide go through the presenter, and its Changed
 * flags drive the card. Before the card is shown, ShowWhenReady waits until the UIDocument has a
 * root and the card has been built. Building makes a platform composition once, and its Mount
 * calls back into MountCard through the host interface.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.TrainingLoading;

// Loading transition: a UI Toolkit scrim with a card holding a rotating
// spinner and an icon (training or dojo). Show/hide routing lives in the
// headless TrainingLoadingPresenter; the card is mounted through
// ITrainingLoadingViewCompositionHost below.
public class TrainingLoadingView : MonoBehaviour, ITrainingLoadingViewCompositionHost
{
    const string PREFAB_PATH = "Views/Popup-View-TrainingLoading";

    static TrainingLoadingView instance;

    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;
    [SerializeField] Sprite trainingSprite;
    [SerializeField] Sprite dojoSprite;

    VisualElement root, card, icon, spinner;
    bool built;
    TrainingLoadingPresenter presenter;
    ITrainingLoadingViewComposition composition;

    void ITrainingLoadingViewCompositionHost.MountCard()
    {
        MountCard();
    }

    /// <summary>
    /// If no instance exists, the prefab is loaded from Resources, instantiated and kept across
    /// scene loads. The result is null if the prefab cannot be found.
    /// </summary>
    public static TrainingLoadingView Instance
    {
        get
        {
            if (instance == null)
            {
                var prefab = Resources.Load<GameObject>(PREFAB_PATH);
                if (prefab == null) { return null; }
                var go = Instantiate(prefab);
                go.name = prefab.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<TrainingLoadingView>();
            }
            return instance;
        }
    }

    // Composition seams.
    public Sprite TrainingSprite { get { return trainingSprite; } }
    public Sprite DojoSprite { get { return dojoSprite; } }

    public TrainingLoadingPresenter Presenter
    {
        get
        {
            if (presenter == null)
            {
                presenter = new TrainingLoadingPresenter(new TrainingLoadingHost(this));
                presenter.Changed += OnPresenterChanged;
            }
            return presenter;
        }
    }

    ITrainingLoadingViewComposition CreateComposition(UR.Game.Screens.UiPlatform p)
    {
        return UiCompositions.Create<ITrainingLoadingViewCompositionHost, ITrainingLoadingViewComposition>(p, this);
    }

    void Awake()
    {
        // The first instance to wake becomes the singleton, which also covers a copy that is
        // placed in a scene.
        if (instance == null) { instance = this; }
        if (document == null) { document = GetComponent<UIDocument>(); }
        // Hide any legacy uGUI images on the prefab.
        foreach (var img in GetComponentsInChildren<UnityEngine.UI.Image>(true))
            img.gameObject.SetActive(false);
    }

    // Called when the view activates and on each Show.
    void Build()
    {
        if (document == null || document.rootVisualElement == null) { return; }
        // The composition is created only once, but Mount runs on every build.
        if (composition == null)
        {
            composition = CreateComposition(NewUI.UiPlatforms.Current());
        }
        composition.Mount();
    }

    void MountCard()
    {
        root = document.rootVisualElement;
        // Clearing the root first means a rebuild never leaves a second scrim behind.
        root.Clear();
        if (themeStyleSheet != null)
        {
            if (!root.styleSheets.Contains(themeStyleSheet))
                root.styleSheets.Add(themeStyleSheet);
        }
        PlatformStyles.Add(root);

        var scrim = NewUI.UITK.E("tl-scrim");
        // The card starts with the hidden class, so nothing shows until ShowWhenReady removes that
        // class.
        card = NewUI.UITK.E("tl-card hidden");
        icon = NewUI.UITK.E("tl-icon");
        card.Add(icon);
        spinner = NewUI.UITK.E("tl-spinner");
        card.Add(spinner);
        scrim.Add(card);
        root.Add(scrim);
        // Built is true only after MountCard runs. EnsureBuilt uses it, together with the root's
        // child count, to decide whether to rebuild.
        built = true;
    }

    void SpinLoop()
    {
        // Continuous rotation while the spinner is attached to a panel.
        if (spinner == null || spinner.panel == null) { return; }
        // One full turn takes 900 ms, and OnCompleted starts the next turn.
        spinner.experimental.animation
            .Start(0f, 360f, 900, (e, v) => { e.style.rotate = new StyleRotate(new Rotate(new Angle(v))); })
            .OnCompleted(SpinLoop);
    }

    IEnumerator EnsureBuilt()
    {
        // The document's root may not exist yet when the view is enabled, so this waits one frame
        // at a time.
        while (document == null || document.rootVisualElement == null)
        {
            yield return null;
        }
        if (!built || (root == null) || root.childCount == 0)
        {
            Build();
        }
    }

    void OnEnable()
    {
        // Mount on activation if the card is missing or its root was emptied.
        StartCoroutine(EnsureBuilt());
    }

    // training=true shows the training icon, else the dojo icon.
    public void Show(bool training)
    {
        Presenter.Show(training);
    }

    void OnPresenterChanged(TrainingLoadingChange change)
    {
        if ((change & TrainingLoadingChange.Shown) != 0)
        {
            // The show happens in a coroutine because the card may still need building before it
            // can be revealed.
            StartCoroutine(ShowWhenReady(presenter.Training));
        }
        // Hiding only adds the class back. If the card was never built, there is nothing to hide.
        if ((change & TrainingLoadingChange.Hidden) != 0 && card != null)
        {
            card.AddToClassList("hidden");
        }
    }

    IEnumerator ShowWhenReady(bool training)
    {
        yield return EnsureBuilt();
        var sprite = training ? trainingSprite : dojoSprite;
        // If there is no sprite, the icon keeps whatever background it had before.
        if (sprite != null)
            icon.style.backgroundImage = new StyleBackground(sprite);
        card.RemoveFromClassList("hidden");
        // The spinner starts only after the card is shown.
        SpinLoop();
    }

    public void Hide()
    {
        Presenter.Hide();
    }

    sealed class TrainingLoadingHost : ITrainingLoadingHost
    {
        readonly TrainingLoadingView view;
        public TrainingLoadingHost(TrainingLoadingView view) { this.view = view; }
        /// <summary>
        /// Reports a screen view under the fixed name training_loading, together with the kind the
        /// presenter passes in.
        /// </summary>
        public void ScreenView(string kind) { Telemetry.ScreenView("training_loading", kind); }
        public void SetActive(bool active) { view.gameObject.SetActive(active); }
        /// <summary>
        /// The presenter's delays run through LeanTween, so they do not need a coroutine on this
        /// component.
        /// </summary>
        public void After(float seconds, System.Action then) { LeanTween.delayedCall(seconds, then); }
    }
}
