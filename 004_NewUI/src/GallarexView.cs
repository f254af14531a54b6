/*
 * Builds a bottom-sheet overlay with a hero banner, a short pitch and two link buttons, while the
 * presenter owns what the buttons do. Awake creates the presenter with a URL-opening service and
 * picks a platform composition, which Start mounts once the UIDocument root exists and which can
 * call MountSheet through the host interface. Show only asks the presenter to show, and the sheet
 * opens when the presenter raises Changed. Hide animates the sheet out, then FinishClose tells the
 * presenter and stops the root from catching input.
 */
using System.Collections;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.Gallarex;

// Gallarex community screen (link hub to the Discord and the community site) — UI Toolkit sheet
// overlay. The Discord invite logic lives in the shared GallarexPresenter; this view only
// handles presentation.
[DefaultExecutionOrder(-800)]
public class GallarexView : MonoBehaviour, IGallarexViewCompositionHost {

    public static GallarexView Instance;

    [Header("UI Toolkit")]
    [SerializeField] UIDocument document;
    [SerializeField] StyleSheet themeStyleSheet;

    VisualElement root, scrim, sheet;
    ScrollView scroll;
    Label discordBtn;
    /// <summary>
    /// Set only at the end of MountSheet, so Show and Hide do nothing before then, when the
    /// elements they touch are still null.
    /// </summary>
    bool built;

    GallarexPresenter presenter;

    void IGallarexViewCompositionHost.MountSheet() { MountSheet(); }

    IGallarexViewComposition composition;

    public GallarexPresenter Presenter { get { return presenter; } }

    void Awake() {
        Instance = this;
        presenter = new GallarexPresenter(new GallarexServices());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
    }

    void OnDestroy() {
        if (presenter != null) presenter.Dispose();
    }

    IGallarexViewComposition CreateComposition(UiPlatform p) {
        return UiCompositions.Create<IGallarexViewCompositionHost, IGallarexViewComposition>(p, this);
    }

    IEnumerator Start() {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    void MountSheet() {
        root = document.rootVisualElement;
        // Clearing first makes a repeated mount replace the old tree instead of stacking a second
        // scrim and sheet, and the Contains check keeps the theme sheet from being added twice.
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed, the full-screen root ignores picking so pointer input reaches what lies
        // beneath, and Open switches it to Position.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        // Tapping the backdrop closes the sheet, as do the close button and the swipe wired to the
        // scroll view.
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        var titles = UITK.E();
        titles.style.flexGrow = 1;
        head.Add(titles);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var s = new ScrollView(ScrollViewMode.Vertical);
        s.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        s.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        var content = s.contentContainer;
        content.AddToClassList("sheet-content");
        UITK.EnableSheetSwipe(s, sheet, Hide);
        scroll = s;

        // Gradient hero; the background image is layered on top when the resource is present.
        var visual = content;
        var hero = UITK.E("gallarex-hero");
        UITK.SetGradient(hero, "#123032,#0a1618");
        // Without the sprite only the gradient shows. With it, the image and a dim layer sit over
        // the gradient and ignore picking so they never swallow taps.
        Sprite heroSprite = Resources.Load<Sprite>("UITK/bgrhynnjpg");
        if (heroSprite != null) {
            var heroBg = UITK.E("gallarex-hero-bg");
            heroBg.pickingMode = PickingMode.Ignore;
            heroBg.style.backgroundImage = new StyleBackground(heroSprite);
            var heroDim = UITK.E("nf-dim");
            heroDim.pickingMode = PickingMode.Ignore;
            heroBg.Add(heroDim);
            hero.Add(heroBg);
        }
        hero.Add(UITK.L("gallarex-hero-name komik", "GALLAREX"));
        hero.Add(UITK.L("gallarex-hero-sub", T._("Shape the game with its community")));
        visual.Add(hero);

        // {0} is filled with a rich-text coloured name, which keeps the colour markup out of the
        // translatable string.
        visual.Add(UITK.L("gallarex-text", T._("Chat with the developers, share your experience and shape {0} alongside its community.", "<color=#8FE6DD>Gallarex</color>")));
        // The button only forwards to the presenter, and the field is kept so the button can take
        // initial focus when the sheet opens.
        discordBtn = UITK.Btn("discord-btn komik", T._("Join the Discord"), () => presenter.JoinDiscord());
        UITK.SetGradient(discordBtn, "#7d8cf5,#5865F2");
        visual.Add(discordBtn);
        visual.Add(UITK.Btn("btn block gallarex-site", T._("Discover gallarex.fr"), () => presenter.OpenSite()));
        visual.Add(UITK.L("tiny t3 gallarex-link", "discord.gg/EXAMPLE"));
        sheet.Add(s);

        root.Add(sheet);
        built = true;
    }

    // ----- presentation -----
    public void Show() {
        if (!built) return;
        presenter.Show();
    }

    void OnPresenterChanged(GallarexChange change) {
        // Any change, whatever it holds, opens the sheet and moves navigation focus to the join
        // button.
        Open();
        UINavMng.FocusInitial(discordBtn);
    }

    void Open() {
        // A close begun by Hide is cancelled first, so its FinishClose cannot strip the on classes
        // after this reopen.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        if (scroll != null) scroll.scrollOffset = Vector2.zero;
    }

    public void Hide() {
        if (!built) return;
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    void FinishClose() {
        // The presenter learns it is hidden only here, after CloseSheet finishes, not when Hide is
        // called.
        presenter.Hidden();
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    // ------------------------------------------------------------------ services

    sealed class GallarexServices : IGallarexServices {
        public void OpenUrl(string url) { LinkURL.OpenURL(url, true); }
    }
}
