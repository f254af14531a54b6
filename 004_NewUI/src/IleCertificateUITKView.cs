/*
 * Shows a scene-persistent UI Toolkit overlay with a won certificate card, its serial and a short
 * congratulation sheet. Static helpers take a snapshot of the player's certificate keys before
 * rewards arrive, then pass the won cards into the presenter's queue, either at once or after the
 * certificate lists reload. The presenter holds the state and reports back through Changed flags,
 * which drive Open, the card refresh, the body text and Close. The view tree is built only once
 * the UIDocument root exists, and a Show call made before that is held and replayed at the end of
 * Build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.IleCertificate;
using UR.Bootstrap;

public class IleCertificateUITKView : MonoBehaviour, IIleCertificateUITKViewCompositionHost
{
    private const string PREFAB_PATH = "Views/IleCertificate";
    /// <summary>
    /// Created on first access from the Resources prefab and kept across scene loads; returns null
    /// when the prefab is missing. Awake also assigns the field, so an already-spawned view claims
    /// it first.
    /// </summary>
    public static IleCertificateUITKView Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject prefab = Resources.Load<GameObject>(PREFAB_PATH);
                if (prefab == null) return null;
                GameObject go = Instantiate(prefab);
                go.name = prefab.name;
                DontDestroyOnLoad(go);
                instance = go.GetComponent<IleCertificateUITKView>();
            }
            return instance;
        }
    }
    private static IleCertificateUITKView instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root;
    private VisualElement sheet, cardZone, scrimEl, body;
    private Image cardImg;
    private ScrollView scroll;
    private PanelSettings panelBeforeHost;
    private RenderTexture cardRT;
    /// <summary>
    /// Fixed render-texture size for the 3D card art, allocated once in Begin3D and freed in End3D.
    /// </summary>
    private const int CardRTWidth = 1024, CardRTHeight = 1416;
    private IVisualElementScheduledItem rtRepaint;
    private IVisualElementScheduledItem grayscaleGuard;
    /// <summary>
    /// Lets End3D run any number of times while tearing down only once.
    /// </summary>
    private bool threeDActive;
    private bool built;
    private Action pendingShow;

    VisualElement IIleCertificateUITKViewCompositionHost.Root => root; VisualElement IIleCertificateUITKViewCompositionHost.Sheet => sheet;
    private IIleCertificateUITKViewComposition composition;
    public IleCertificatePresenter Presenter => presenter;
    private IleCertificatePresenter presenter;
    private bool showing => presenter.Showing;

    private void Awake()
    {
        instance = this;
        presenter = new IleCertificatePresenter(new Host(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    private void OnDestroy() { presenter?.Dispose(); }
    private IIleCertificateUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IIleCertificateUITKViewCompositionHost, IIleCertificateUITKViewComposition>(p, this);

    /// <summary>
    /// Polls once per frame until both the document and its root element exist, because Build reads
    /// them directly.
    /// </summary>
    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    /// <summary>
    /// The cancel priority 136 matches the sortingOrder set in Build, and it applies only while the
    /// presenter reports Showing.
    /// </summary>
    private void OnEnable() => UICancel.Register(this, () => showing, Hide, 136);
    private void OnDisable() => UICancel.Unregister(this);

    /// <summary>
    /// Packs character ID and serial into one long so sets can compare certificates by value.
    /// </summary>
    static long Key(int characterID, int serial) => IleCertificatePresenter.Key(characterID, serial);

    /// <summary>
    /// Returns an empty set when there is no player or no certificate list, so every later
    /// certificate counts as new.
    /// </summary>
    public static HashSet<long> SnapshotSerials()
    {
        var set = new HashSet<long>();
        var list = PlayerMng.Instance != null && PlayerMng.Instance.Player != null ? PlayerMng.Instance.Player.ImmortalCertificates : null;
        if (list != null) foreach (var c in list) set.Add(Key(c.CharacterID, c.Serial));
        return set;
    }

    /// <summary>
    /// If the presenter says the won cards are already served, they are queued right away with
    /// their own level and serial. Otherwise they are queued only after the certificates reload,
    /// resolved against the reloaded list and the snapshot taken before the reward.
    /// </summary>
    public static void RevealWon(List<Reward> rewards, HashSet<long> serialsBefore)
    {
        if (rewards == null) return;
        var won = IleCertificatePresenter.Won(rewards.Where(r => r != null).Select(r => r.Card));
        if (won.Count == 0) return;
        bool served = IleCertificatePresenter.Served(won);
        // Reading Instance here can instantiate the prefab.
        if (served) { var s = Instance; if (s != null) s.presenter.Enqueue(won.Select(c => new IleCertificateEntry(c, c.Level, c.Serial)).ToList()); }
        CollectionHandler.LoadCertificates((ile, re) =>
        {
            var player = PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
            if (player == null || ile == null) return;
            player.ImmortalCertificates = ile;
            player.RampageCertificates = re;
            // The reload still updates the player's lists in the served case; only the second
            // enqueue is skipped.
            if (served) return;
            var s = Instance;
            if (s == null) return;
            s.presenter.Enqueue(IleCertificatePresenter.Resolve(won, ile.Select(x => (x.CharacterID, x.Serial)), serialsBefore));
        });
    }

    // --------------------------------------------------------------- Public API

    public void Show(Card c, int level, int serial)
    {
        if (c == null) return;
        // Only the latest call before Build is kept, because each one overwrites pendingShow.
        if (!built) { pendingShow = () => Show(c, level, serial); return; }
        presenter.Show(c, level, serial);
    }

    // --------------------------------------------------------------- Presenter

    private sealed class Host : IIleCertificateHost
    {
        private readonly IleCertificateUITKView view;
        public Host(IleCertificateUITKView view) { this.view = view; }
        public void PlaySfx(string name) { SoundMng.Instance.PlaySFX(name, 1f); }
        public void LoadCard(Card card, Action done) { card.LoadCardData(() => done()); }
    }

    /// <summary>
    /// The flags can arrive together and are handled in this order. With Opened|Card, the sheet
    /// opens with a placeholder label, and then the card art and body text replace it in the same
    /// call.
    /// </summary>
    private void OnPresenterChanged(IleCertificateChange c)
    {
        if ((c & IleCertificateChange.Reset) != 0) End3D();
        if ((c & IleCertificateChange.Opened) != 0) { Open(); body.Clear(); body.Add(NewUI.UITK.L("tiny t3", "…")); }
        if ((c & IleCertificateChange.Card) != 0) { RefreshCardVisual(); RenderBody(); }
        if ((c & IleCertificateChange.Closing) != 0) Close();
    }

    // --------------------------------------------------------------- Build
    private void Build()
    {
        if (document != null) document.sortingOrder = 136;
        root = document.rootVisualElement;
        // Clears the root so a second Build cannot stack duplicate elements.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        // While closed, the root passes pointer events through to the UI beneath it; Open switches
        // it to Position.
        root.pickingMode = PickingMode.Ignore;

        // Dimmer
        scrimEl = NewUI.UITK.E("ic-scrim");
        scrimEl.style.display = DisplayStyle.None;
        scrimEl.RegisterCallback<PointerDownEvent>(_ => Hide());
        root.Add(scrimEl);

        // Card zone
        cardZone = NewUI.UITK.E("ic-cardzone ilc-cardzone");
        cardImg = new Image { scaleMode = ScaleMode.ScaleToFit };
        cardImg.AddToClassList("ic-card");
        cardImg.pickingMode = PickingMode.Ignore;
        cardZone.Add(cardImg);
        // Only taps on the zone itself close the sheet; the card image has picking disabled, so
        // taps on it land on the zone.
        cardZone.RegisterCallback<PointerDownEvent>(e => { if (e.target == cardZone) Hide(); });
        cardZone.style.display = DisplayStyle.None;
        var host = composition.Host();
        host.Add(cardZone);

        // Sheet
        sheet = NewUI.UITK.E("ic-sheet ilc-sheet");
        // The sheet field must be assigned before this call, because the composition reads it
        // through the host interface.
        composition.PlaceSheet();
        sheet.Add(NewUI.UITK.E("grab"));
        scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // A min height of zero lets the scroll view shrink inside the flex sheet, so its content
        // scrolls instead of overflowing.
        scroll.style.flexGrow = 1; scroll.style.minHeight = 0;
        scroll.contentContainer.AddToClassList("sheet-content");
        body = NewUI.UITK.E(null);
        scroll.Add(body);
        sheet.Add(scroll);
        NewUI.UITK.EnableSheetSwipe(scroll, sheet, Hide);
        var foot = NewUI.UITK.E("ilc-foot");
        foot.Add(NewUI.UITK.Btn("btn primary block", T._("Ok"), Hide));
        sheet.Add(foot);
        host.Add(sheet);

        built = true;
        // built is set first so the replayed Show reaches the presenter instead of being deferred
        // again.
        var act = pendingShow; pendingShow = null; act?.Invoke();
    }

    private void RenderBody()
    {
        body.Clear();
        var cert = NewUI.UITK.E("ic-block ic-boost ilc-cert");
        cert.Add(NewUI.UITK.L("ttl", T._("Certificate of authenticity")));
        cert.Add(NewUI.UITK.L("ilc-edition", T._("Immortal legacy edition")));
        cert.Add(NewUI.UITK.L("ilc-serial komik", string.Format(T._("ILE #{0}"), presenter.Serial)));
        cert.Add(NewUI.UITK.L("txt", string.Format(T._("This copy of {0} is yours, and no other player will ever hold this number."), presenter.Card.Name)));
        cert.Add(NewUI.UITK.L("txt ilc-line2", T._("Congratulations, you have earned it.")));
        body.Add(cert);
    }

    // --------------------------------------------------------------- Open / Close
    private void Open()
    {
        // The earlier panel is saved only when one is returned, so LeaveSheetPanel can put it back
        // on close.
        var p = NewUI.UITK.JoinOpenSheetPanel(document);
        if (p != null) panelBeforeHost = p;

        root.pickingMode = PickingMode.Position;
        // Stops any close animation still running from a previous hide, so its callback cannot
        // hide the sheet that is reopening.
        NewUI.UITK.CancelClose(sheet);

        scrimEl.style.display = DisplayStyle.Flex;
        cardZone.style.display = DisplayStyle.Flex;
        sheet.style.display = DisplayStyle.Flex;
        sheet.AddToClassList("on");
        composition.AnimateIn();
        scroll.scrollOffset = Vector2.zero;
    }

    /// <summary>
    /// Ignored before Build; otherwise the presenter decides whether to emit Closing.
    /// </summary>
    public void Hide() { if (!built) return; presenter.Hide(); }

    /// <summary>
    /// The scrim and card zone disappear at once. The sheet hides after the 240 close animation,
    /// and only then is the presenter told the view has Closed.
    /// </summary>
    private void Close()
    {
        End3D();
        cardZone.style.display = DisplayStyle.None;
        scrimEl.style.display = DisplayStyle.None;
        root.pickingMode = PickingMode.Ignore;
        NewUI.UITK.CloseSheet(null, sheet, () =>
        {
            sheet.RemoveFromClassList("on");
            sheet.style.display = DisplayStyle.None;
            NewUI.UITK.LeaveSheetPanel(document, ref panelBeforeHost);
            presenter.Closed();
        }, 240);
    }

    // --------------------------------------------------------------- 3D card art

    private bool Use3D => InfoCardView.Instance != null && InfoCardView.Instance.InfoCardCamera != null;

    /// <summary>
    /// Uses the live 3D render when the info-card camera exists, otherwise a flat art image at the
    /// presenter's level.
    /// </summary>
    private void RefreshCardVisual()
    {
        if (Use3D) Begin3D();
        else NewUI.UITK.LoadCardArt(cardImg, presenter.Card, presenter.Level, false, false);
    }

    /// <summary>
    /// The render texture is kept across cards until End3D frees it. Any earlier schedules are
    /// paused before replacement, so only one repaint loop and one grayscale guard run at a time.
    /// </summary>
    private void Begin3D()
    {
        if (cardRT == null)
        {
            cardRT = NewUI.UITK.StageRT(CardRTWidth, CardRTHeight, "IleCertificateUITK_RT");
            cardRT.Create();
        }
        InfoCardView.Instance.BeginUITKRender(cardRT);
        InfoCardView.Instance.PrepareCardForUITK(presenter.Card, presenter.Level, "i", false);
        cardImg.image = cardRT;
        cardImg.style.backgroundImage = StyleKeyword.None;
        threeDActive = true;
        rtRepaint?.Pause();
        // Every(0) marks the image dirty each frame, because the texture's pixels change without
        // the UI Toolkit noticing.
        rtRepaint = cardImg.schedule.Execute(() =>
        {
            cardImg.MarkDirtyRepaint();
        }).Every(0);
        grayscaleGuard?.Pause();
        // Turns grayscale off every 100 ms for 3000 ms, about 30 checks, and stops once 3D ends.
        grayscaleGuard = cardImg.schedule.Execute(() =>
        {
            if (threeDActive) InfoCardView.Instance.SetUITKGrayscale(false);
        }).Every(100).ForDuration(3000);
    }

    private void End3D()
    {
        if (!threeDActive) return;
        threeDActive = false;
        rtRepaint?.Pause(); rtRepaint = null;
        grayscaleGuard?.Pause(); grayscaleGuard = null;
        if (InfoCardView.Instance != null) InfoCardView.Instance.EndUITKRender();
        if (cardImg != null) cardImg.image = null;
        // Releasing and destroying the texture forces the next Begin3D to create a fresh one.
        if (cardRT != null)
        {
            cardRT.Release();
            Destroy(cardRT);
            cardRT = null;
        }
    }
}
