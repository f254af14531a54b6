/*
 * Lazily creates one GameObject that survives scene loads and carries the news sheet. It builds a
 * NewsPresenter over a NewsData adapter, then lets a composition chosen for the current platform
 * call back into the host methods that create the root, scrim, sheet and loader layer. Public
 * calls open the sheet and hand the request to the presenter. The presenter answers through its
 * Changed event, and OnPresenterChanged redraws the header, clears or appends list rows from
 * NewsMng's list and swaps the loader. Article content is drawn by RenderArticle directly, and
 * Open and Hide toggle the "on" classes and whether the root takes pointer input.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.News;

/// <summary>
/// The news sheet: the list of news (paged as it scrolls) and one article with its banner, its
/// text and a link to its comments. The paging lives in <see cref="NewsPresenter"/>; this is the
/// view.
/// </summary>
public class NewsUITKView : MonoBehaviour, INewsUITKViewCompositionHost
{
    /// <summary>
    /// Cleared in OnDestroy, so a destroyed view is replaced on the next Instance access.
    /// </summary>
    static NewsUITKView instance;

    /// <summary>Made on first use, kept across scenes.</summary>
    public static NewsUITKView Instance
    {
        get
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // this branch also rebuilds after destruction.
            if (instance == null)
            {
                var go = new GameObject("NewsUITKView");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<NewsUITKView>();
                // Build runs before the instance is returned, so callers get a view whose
                // presenter and elements already exist.
                instance.Build();
            }
            return instance;
        }
    }

    /// <summary>
    /// Assigned by the host build steps while composition.Mount runs; null until then.
    /// </summary>
    UIDocument document;
    VisualElement root, scrim, sheet, loaders;
    ScrollView body;
    Label titleLbl, backBtn, commentsBtn;
    INewsUITKViewComposition composition;
    NewsPresenter presenter;

    /// <summary>
    /// Explicit implementations expose root, sheet and the build steps only to code that holds the
    /// view as INewsUITKViewCompositionHost.
    /// </summary>
    VisualElement INewsUITKViewCompositionHost.root => root;
    VisualElement INewsUITKViewCompositionHost.sheet => sheet;
    void INewsUITKViewCompositionHost.MountRoot() => MountRoot();
    void INewsUITKViewCompositionHost.AddScrim() => AddScrim();
    void INewsUITKViewCompositionHost.BuildSheet() => BuildSheet();
    void INewsUITKViewCompositionHost.AddLoadersParent() => AddLoadersParent();

    void OnDestroy()
    {
        // presenter is null if Build never ran on this component.
        presenter?.Dispose();
        // Only the registered view clears the slot, so destroying another copy leaves the live one
        // in place.
        if (instance == this) instance = null;
    }

    void Build()
    {
        presenter = new NewsPresenter(new NewsData(this));
        // OnPresenterChanged reads titleLbl, backBtn, commentsBtn, body and loaders, so Changed
        // must not fire before Mount has created them.
        presenter.Changed += OnPresenterChanged;
        composition = UiCompositions.Create<INewsUITKViewCompositionHost, INewsUITKViewComposition>(UiPlatforms.Current(), this);
        composition.Mount();
    }

    public void ShowNewsList()
    {
        Open();
        presenter.ShowList();
    }

    public void ShowSpecificNews(News news)
    {
        if (news == null) return;
        Open();
        presenter.ShowArticle(news.Title, news.ForumSubjectID);
        // The article is drawn after ShowArticle, so anything the Changed handler does to body
        // during that call is then replaced by the article.
        RenderArticle(news);
    }

    void OnPresenterChanged(NewsChange c)
    {
        titleLbl.text = presenter.TitleIsKey ? T._(presenter.Title) : presenter.Title;
        backBtn.style.display = presenter.ListMode ? DisplayStyle.None : DisplayStyle.Flex;
        commentsBtn.style.display = !presenter.ListMode && presenter.HasComments ? DisplayStyle.Flex : DisplayStyle.None;
        // The flags combine bitwise, so one change can both clear and append; the clear runs first
        // so appended rows land in an empty list.
        if ((c & NewsChange.ListReset) != 0) body.Clear();
        if ((c & NewsChange.Append) != 0)
        {
            // Adds rows from index from up to but not including to; with from 20, to 30 and a list
            // of 25 news, rows 20 to 24 are added, and none when NewsMng or its list is missing.
            presenter.TakeAppend(out int from, out int to);
            var list = NewsMng.Instance != null ? NewsMng.Instance.News : null;
            for (int i = from; list != null && i < to && i < list.Count; i++) body.Add(Row(list[i]));
        }
        // The loader is rebuilt on every change, so at most one spinner shows and it goes away
        // once Loading is false.
        loaders.Clear();
        if (presenter.Loading) loaders.Add(UIMotion.ClanLoader());
    }

    // ================= Build =================
    void MountRoot()
    {
        // Reuses the settings view's panel settings when there is one, so both documents render on
        // the same panel; otherwise the UIDocument keeps its own.
        var settingsDoc = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;
        document = gameObject.AddComponent<UIDocument>();
        if (settingsDoc != null) document.panelSettings = settingsDoc.panelSettings;
        document.sortingOrder = 140f;
        root = document.rootVisualElement;
        root.Clear();
        var theme = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;
        // The Contains check keeps the theme from being added twice.
        if (theme != null && !root.styleSheets.Contains(theme)) root.styleSheets.Add(theme);
        UR.Bootstrap.PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Closed: clicks go through to the screen below.
        root.pickingMode = PickingMode.Ignore;
    }

    void AddScrim()
    {
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);
    }

    void BuildSheet()
    {
        sheet = UITK.E("sheet gp-sheet news-sheet");
        var head = UITK.E("sheet-head news-head");
        backBtn = UITK.Btn("fa news-back", "\uf053", () => presenter.ShowList());
        head.Add(backBtn);
        titleLbl = UITK.L("h3 komik news-title", "");
        head.Add(titleLbl);
        commentsBtn = UITK.Btn("btn news-comments", T._("Comments"), () => presenter.OpenComments());
        head.Add(commentsBtn);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);
        body = UITK.SheetScroll("news-body");
        body.style.flexGrow = 1;
        body.style.minHeight = 0;
        // The scroll value is sent with the scroller's maximum so the presenter can judge how
        // close the list is to its end.
        body.verticalScroller.valueChanged += v => presenter.Scrolled(v, body.verticalScroller.highValue);
        sheet.Add(body);
        UITK.EnableSheetSwipe(body, sheet, Hide);
    }

    void AddLoadersParent()
    {
        loaders = UITK.E("news-loaders");
        // Ignored for picking so the loader overlay does not block taps on the rows beneath.
        loaders.pickingMode = PickingMode.Ignore;
        root.Add(loaders);
    }

    VisualElement Row(News n)
    {
        // Adds the nb class when n.IsNB is set.
        var row = UITK.E("news-row" + (n.IsNB ? " nb" : ""));
        var banner = UITK.E("news-banner");
        if (!string.IsNullOrEmpty(n.Banner)) UITK.LoadRemote(n.Banner, banner);
        row.Add(banner);
        var txt = UITK.E("news-row-txt");
        txt.Add(UITK.L("news-row-title komik", n.Title));
        // Short date pattern of the current culture; the article view uses the long pattern "D".
        txt.Add(UITK.L("news-row-date muted", AcuteUtils.GetDateTimeFromTimestamp(n.Date).ToString("d")));
        row.Add(txt);
        UITK.OnClick(row, () => ShowSpecificNews(n));
        return row;
    }

    void RenderArticle(News n)
    {
        body.Clear();
        var banner = UITK.E("news-banner news-banner--big");
        if (!string.IsNullOrEmpty(n.Banner)) UITK.LoadRemote(n.Banner, banner);
        body.Add(banner);
        body.Add(UITK.L("news-date muted", AcuteUtils.GetDateTimeFromTimestamp(n.Date).ToString("D")));
        var text = UITK.L("news-text", n.Body);
        text.enableRichText = true;
        text.style.whiteSpace = WhiteSpace.Normal;
        body.Add(text);
        // Each article opens scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }

    // ================= Open / close =================
    void Open()
    {
        // Cancels any close still running on the sheet before showing it again.
        UITK.CancelClose(sheet);
        // While open the root takes pointer input, so clicks no longer reach the screen below.
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
    }

    public void Hide()
    {
        // Classes and picking mode are reset only in the completion callback, so the sheet stays
        // visible and blocking until the close finishes.
        UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
        }, 240);
    }

    /// <summary>
    /// Adapter that gives the presenter NewsMng's count, loading and site links without exposing
    /// the view itself.
    /// </summary>
    sealed class NewsData : INewsData
    {
        readonly NewsUITKView view;
        public NewsData(NewsUITKView view) { this.view = view; }
        /// <summary>
        /// Zero when there is no manager or no list yet.
        /// </summary>
        public int Count => NewsMng.Instance != null && NewsMng.Instance.News != null ? NewsMng.Instance.News.Count : 0;
        /// <summary>
        /// Unity's null check makes this false once the view component has been destroyed.
        /// </summary>
        public bool ViewAlive => view != null;
        public void LoadMore(int nb, Action<bool> more)
        {
            // Without a manager the callback gets false at once, so the presenter is not left
            // waiting for a load.
            if (NewsMng.Instance == null) { more(false); return; }
            NewsMng.Instance.LoadMoreNews(view.gameObject, nb, more);
        }
        public void OpenSitePage(string path) => LinkURL.OpenSitePage(path);
    }
}
