/*
 * Shows a single app-wide modal sheet with UI Toolkit, layered over the app's main UI panel. Show
 * parks the content and banner in static fields, then calls a lazily created presenter;
 * OnPresenterChanged can only pick them up if the presenter raises Changed during that call,
 * because Show clears them right after. The presenter reaches EnsureHost through
 * SiteModalHostService. EnsureHost attaches a persistent UIDocument to a suitable panel and mounts
 * the composition, which calls back into MountPlate to build the scrim, hero, header and body.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.SiteModalHost;

namespace NewUI
{
    public static class SiteModal
    {
        static GameObject host;
        static UIDocument doc;
        static VisualElement root, sheet;
        static ScrollView body;
        static Label titleLbl;

        static Label heroTitle;
        static VisualElement head, hero, heroArt;
        /// <summary>
        /// Only non-null while Presenter.Show runs inside Show.
        /// </summary>
        static VisualElement pendingContent;
        static Sprite pendingBanner;

        static SiteModalPresenter presenter;
        static ISiteModalComposition composition;

        public static SiteModalPresenter Presenter
        {
            get
            {
                // Created once, so the Changed handler is subscribed only once.
                if (presenter == null)
                {
                    presenter = new SiteModalPresenter(new SiteModalHostService());
                    presenter.Changed += OnPresenterChanged;
                }

                return presenter;
            }
        }

        static ISiteModalComposition CreateComposition(UiPlatform p)
        {
            return UiCompositions.Create<ISiteModalCompositionHost, ISiteModalComposition>(p, new CompositionHost());
        }

        /// <summary>
        /// False until EnsureHost has built a root.
        /// </summary>
        public static bool IsOpen => root != null && root.style.display == DisplayStyle.Flex;

        public static void Show(string title, VisualElement content, string sheetClass = null, Sprite banner = null)
        {
            pendingContent = content;
            pendingBanner = banner;
            Presenter.Show(title, sheetClass, banner != null);
            // Cleared so later calls do not reuse a stale element or sprite.
            pendingContent = null;
            pendingBanner = null;
        }

        static void OnPresenterChanged(SiteModalChange change)
        {
            // Hidden is tested as a flag and takes priority over any other bits set in the same
            // change.
            if ((change & SiteModalChange.Hidden) != 0)
            {
                if (root != null) root.style.display = DisplayStyle.None;
                return;
            }

            var p = Presenter;
            // Dropping the previous class keeps only the current variant class on the sheet.
            if (!string.IsNullOrEmpty(p.PreviousSheetClass)) sheet.RemoveFromClassList(p.PreviousSheetClass);
            if (!string.IsNullOrEmpty(p.SheetClass)) sheet.AddToClassList(p.SheetClass);

            var hasHero = p.WithHero;
            sheet.EnableInClassList("sm-sheet--hero", hasHero);
            head.style.display = hasHero ? DisplayStyle.None : DisplayStyle.Flex;
            hero.style.display = hasHero ? DisplayStyle.Flex : DisplayStyle.None;
            // The banner comes from the parked sprite, so it is only set while Show is running.
            heroArt.style.backgroundImage = hasHero ? new StyleBackground(pendingBanner) : StyleKeyword.None;
            heroTitle.text = p.Title;

            titleLbl.text = p.Title;
            body.Clear();
            if (pendingContent != null) body.Add(pendingContent);
            body.scrollOffset = Vector2.zero;
            root.style.display = DisplayStyle.Flex;
            // The 'pre' class is removed 20 ms later, which gives styles tied to it a starting
            // state before it drops.
            sheet.AddToClassList("pre");
            sheet.schedule.Execute(() => sheet.RemoveFromClassList("pre")).StartingIn(20);
        }

        static UIDocument AppPanelDocument()
        {
            // Returns the first UIDocument that is not this modal's own and has panel settings. It
            // must also render to screen rather than a texture, have a sorting order in [0, 1000)
            // and have at least one style sheet on its root.
            var docs = UnityEngine.Object.FindObjectsOfType<UIDocument>();
            foreach (var d in docs)
            {
                if (d == doc || d.panelSettings == null) continue;
                if (d.panelSettings.targetTexture != null) continue;
                var so = d.panelSettings.sortingOrder;
                if (so < 0f || so >= 1000f) continue;
                if (d.rootVisualElement == null || d.rootVisualElement.styleSheets.count <= 0) continue;
                return d;
            }

            return null;
        }

        public static void Hide()
        {
            Presenter.Hide();
        }

        static bool EnsureHost()
        {
            var app = AppPanelDocument();
            // The existing host is reused only while its root is on a panel and it shares the
            // found document's panel settings. If the settings differ, for example after a scene
            // swap, it is rebuilt.
            if (host != null && root != null && root.panel != null &&
                (app == null || doc.panelSettings == app.panelSettings))
                return true;

            if (app == null) app = UITK.FindScreenHostDocument(null);
            if (app == null) return false;

            if (host == null)
            {
                // Created once and kept across scene loads, and later rebuilds reuse it.
                host = new GameObject("SiteModal");
                UnityEngine.Object.DontDestroyOnLoad(host);
                doc = host.AddComponent<UIDocument>();
            }

            doc.panelSettings = app.panelSettings;
            // 2800 sits above any panel AppPanelDocument accepts, whose order is below 1000.
            doc.sortingOrder = 2800f;
            root = doc.rootVisualElement;
            if (root == null) return false;
            // Clearing drops any old plate, and composition.Mount below builds it again.
            root.Clear();

            // Copies the app's style sheets so the modal's classes resolve against the same
            // styles.
            for (var i = 0; i < app.rootVisualElement.styleSheets.count; i++)
                root.styleSheets.Add(app.rootVisualElement.styleSheets[i]);

            root.AddToClassList("root");
            root.AddToClassList("sm-root");
            if (UITK.PhoneLayout) root.AddToClassList("sm-root--phone");
            root.AddToClassList("sm-root--desk");
            // A width of 991 sets the narrow class, while 992 clears it.
            root.RegisterCallback<GeometryChangedEvent>((e) =>
            {
                var w = e.newRect.width;
                root.EnableInClassList("sm-root--narrow", w < 992f);
            });
            root.RegisterCallback<GeometryChangedEvent>((e) =>
            {
                var h = e.newRect.height;
                // A height of 639 sets the short class, while 640 clears it.
                root.EnableInClassList("sm-root--short", h < 640f);
            });

            // The composition is created once, but Mount runs on every rebuild.
            if (composition == null)
                composition = CreateComposition(UiPlatforms.Current());
            composition.Mount();

            // Stays hidden until a Show change sets it to Flex.
            root.style.display = DisplayStyle.None;
            return true;
        }

        static void MountPlate()
        {
            var scrim = UITK.E("sm-scrim");
            // A press on the backdrop closes the modal.
            scrim.RegisterCallback<PointerDownEvent>((_) => Hide());
            root.Add(scrim);

            sheet = UITK.E("sm-sheet ur-skin");
            UrSkin.Attach(sheet);

            hero = UITK.E("poll-hero sm-hero");
            heroArt = UITK.E("poll-bg");
            // The art ignores pointer events, so it never becomes their target.
            heroArt.pickingMode = PickingMode.Ignore;
            hero.Add(heroArt);
            hero.Add(UITK.E("poll-hero-fade"));
            var heroTxt = UITK.E("poll-hero-txt");
            heroTitle = UITK.L("poll-hero-title komik", "");
            heroTxt.Add(heroTitle);
            hero.Add(heroTxt);
            var heroClose = UITK.CloseBtn(Hide);
            heroClose.AddToClassList("poll-hero-close");
            hero.Add(heroClose);
            // OnPresenterChanged shows either the hero or the plain header, never both.
            hero.style.display = DisplayStyle.None;
            sheet.Add(hero);

            head = UITK.E("sm-head");
            titleLbl = UITK.L("sm-t komik", "");
            head.Add(titleLbl);
            head.Add(UITK.CloseBtn(Hide));
            sheet.Add(head);

            body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("sm-body");
            // Scrollbars are hidden, and drag scrolling is enabled instead.
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(body);
            sheet.Add(body);

            root.Add(sheet);
        }

        sealed class SiteModalHostService : ISiteModalHost
        {
            public bool EnsureHost() => SiteModal.EnsureHost();
        }

        sealed class CompositionHost : ISiteModalCompositionHost
        {
            public void MountPlate()
            {
                SiteModal.MountPlate();
            }
        }
    }
}
