/*
 * A FAQ bottom sheet created on demand: the static Show adds a GameObject with this component on
 * first use, builds it, and opens it on every call. Build creates a FaqPresenter over a FaqData
 * adapter, then mounts a platform composition that drives MountRoot, AddScrim and BuildSheet
 * through the host interface. MountRoot must run first, since the scrim and sheet are added to the
 * root it creates. After that the view only redraws what the presenter's Changed flags ask for: a
 * loading note, an error, the full search list, only the filtered results, or one question page.
 * FaqData adapts SupportHandler's catalogue types into the presenter's question, section and
 * shortcut types.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Faq;

public class FaqUITKView : MonoBehaviour, IFaqUITKViewCompositionHost
{
    /// <summary>
    /// Set only by Show, when the first call creates the view.
    /// </summary>
    public static FaqUITKView Instance;

    VisualElement root, scrim, sheet;
    ScrollView body;
    UIDocument document;

    // in-place search: typing only fills the results, never rebuilds the field
    TextField searchField;
    Label searchPlaceholder;
    /// <summary>
    /// Null until RenderList has run, which makes RenderResults return early.
    /// </summary>
    VisualElement resultsHolder;

    IFaqUITKViewComposition composition;

    // the FAQ state machine; the view stays a thin host over it
    FaqPresenter presenter;

    VisualElement IFaqUITKViewCompositionHost.Root => root;
    VisualElement IFaqUITKViewCompositionHost.Sheet => sheet;
    void IFaqUITKViewCompositionHost.MountRoot() { MountRoot(); }
    void IFaqUITKViewCompositionHost.AddScrim() { AddScrim(); }
    void IFaqUITKViewCompositionHost.BuildSheet() { BuildSheet(); }

    public FaqPresenter Presenter => presenter;

    // ---------- build -----------------------------------------------

    static string AnswerToRichText(string answer)
    {
        return SupportHandler.AnswerToRichText(answer);
    }

    public static void Show()
    {
        // Build runs once, on the call that creates the instance; Open runs on every call.
        if (Instance == null)
        {
            var go = new GameObject("FaqUITKView");
            Instance = go.AddComponent<FaqUITKView>();
            Instance.Build();
        }
        Instance.Open();
    }

    void OnDestroy() => presenter?.Dispose();

    IFaqUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IFaqUITKViewCompositionHost, IFaqUITKViewComposition>(p, this);

    void Build()
    {
        presenter = new FaqPresenter(new FaqData());
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
        composition.Mount();
    }

    void MountRoot()
    {
        // Panel settings and theme are borrowed from the Settings view when it exists; otherwise
        // the new UIDocument keeps its default panel settings and no theme sheet is added.
        var basePanel = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;
        document = gameObject.AddComponent<UIDocument>();
        if (basePanel != null)
            document.panelSettings = basePanel.panelSettings;
        document.sortingOrder = 140; // sheet over the Settings overlay

        root = document.rootVisualElement;
        root.Clear();
        var _s = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;
        if (_s != null && !root.styleSheets.Contains(_s))
            root.styleSheets.Add(_s);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed the root ignores picking so clicks pass through; Open sets Position and the
        // close callback in Hide restores Ignore.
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
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        var head = UITK.E("sh-head");
        var headText = UITK.E(null);
        headText.style.flexGrow = 1;
        headText.Add(UITK.L("h3", " " + T._("FAQ")));
        head.Add(headText);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        var scroll = UITK.SheetScroll();
        scroll.style.flexGrow = 1;
        scroll.style.minHeight = 0;
        // body is the scroll view itself, so RenderQuestion can reset its scrollOffset directly.
        body = scroll;
        sheet.Add(scroll);
        UITK.EnableSheetSwipe(scroll, sheet, Hide);
    }

    // ---------- open / close ------------------------------------------

    void Open()
    {
        // Open repeats on each Show, so reopening restores the "on" classes and picking the close
        // callback removed.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // the presenter decides whether the fetch is needed (it is, on first open)
        presenter.Open();
    }

    public void Hide()
    {
        // Once the close finishes, classes are removed and picking is ignored before
        // presenter.Close is told.
        UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
            presenter.Close();
        }, 240);
    }

    // ========================================================================
    //  FaqPresenter host seams
    // ========================================================================

    // adapter from the support catalogue to the presenter's data
    private sealed class FaqData : IFaqData
    {
        public void LoadCatalogue(System.Action done, System.Action<string> error)
            => SupportHandler.LoadFAQ(done, error);

        /// <summary>
        /// A lazy iterator: each enumeration rereads SupportHandler.Questions and maps every value
        /// into new FaqQuestion objects.
        /// </summary>
        public IEnumerable<FaqQuestion> Questions
        {
            get
            {
                foreach (var p in SupportHandler.Questions)
                    yield return Map(p.Value);
            }
        }

        public IEnumerable<FaqSection> Sections
        {
            get
            {
                foreach (var sec in SupportHandler.Sections)
                    yield return new FaqSection { Label = sec.Label, QuestionIds = sec.QuestionIDs };
            }
        }

        /// <summary>
        /// An unknown id stays null through Map.
        /// </summary>
        public FaqQuestion GetQuestion(int id) => Map(SupportHandler.GetQuestion(id));

        public void OpenUrl(string url) => LinkURL.OpenURL(url, false);

        public void OpenWebPage(string path) => SupportHandler.OpenWebPage(path);

        /// <summary>
        /// A null Shortcuts list stays null rather than becoming empty; RenderQuestion checks for
        /// both null and zero items.
        /// </summary>
        private static FaqQuestion Map(SupportFAQQuestion q)
        {
            if (q == null) return null;
            List<FaqShortcut> shortcuts = null;
            if (q.Shortcuts != null)
            {
                shortcuts = new List<FaqShortcut>();
                foreach (var s in q.Shortcuts)
                    shortcuts.Add(new FaqShortcut { Label = s.Label, Url = s.URL });
            }
            return new FaqQuestion { Id = q.ID, Title = q.Title, Answer = q.Answer, Shortcuts = shortcuts };
        }
    }

    void OnPresenterChanged(FaqChange c)
    {
        // root is set in MountRoot; changes that arrive before it exists are dropped.
        if (root == null) return;

        // Flags combine: Loading and Error each clear body, so if both arrive the error note wins.
        if ((c & FaqChange.Loading) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted", "…"));
        }

        if ((c & FaqChange.Error) != 0)
        {
            body.Clear();
            body.Add(UITK.L("empty-note muted", presenter.Error));
        }

        // List and Results are exclusive because RenderList already ends with RenderResults.
        if ((c & FaqChange.List) != 0)
        {
            RenderList();
        }
        else if ((c & FaqChange.Results) != 0)
        {
            // typing only refreshes the result rows — the TextField is never
            // rebuilt, so the caret and focus neither reset nor flicker
            if (searchPlaceholder != null)
                searchPlaceholder.style.display =
                    presenter.ShowsPlaceholder ? DisplayStyle.Flex : DisplayStyle.None;
            RenderResults();
        }

        // Checked last so a question page replaces anything the earlier branches drew.
        if ((c & FaqChange.Question) != 0)
            RenderQuestion(presenter.Opened);
    }

    // ---------- search list page --------------------------------------

    void RenderList()
    {
        body.Clear();

        var search = UITK.E("search mkt-pop-search faq-search");
        search.Add(UITK.L(null, ""));
        searchField = new TextField();
        searchField.value = presenter.Search;
        var ph = UITK.L("search-ph", T._("Search…"));
        // The placeholder is a child of the field; ignoring picking lets clicks reach the field,
        // and stopping its ChangeEvents keeps its text from being taken as a search edit.
        ph.pickingMode = PickingMode.Ignore;
        ph.RegisterCallback<ChangeEvent<string>>(e => e.StopPropagation());
        ph.style.display = presenter.ShowsPlaceholder ? DisplayStyle.Flex : DisplayStyle.None;
        searchField.Add(ph);
        searchPlaceholder = ph;
        // Every keystroke goes to presenter.SetSearch; the resulting Results change refreshes only
        // the rows.
        searchField.RegisterValueChangedCallback(evt => presenter.SetSearch(evt.newValue));
        TextFieldSubmit.SubmitOnEnter(searchField, null);
        search.Add(searchField);
        body.Add(search);

        resultsHolder = UITK.E(null);
        body.Add(resultsHolder);

        RenderResults();
    }

    void RenderResults()
    {
        if (resultsHolder == null) return;
        resultsHolder.Clear();

        foreach (var e in presenter.Results())
        {
            // Labels flagged as keys are translated; other labels, such as question titles, are
            // shown as they are.
            var label = e.LabelIsKey ? T._(e.Label) : e.Label;
            switch (e.Kind)
            {
                case FaqEntryKind.Empty:
                    resultsHolder.Add(UITK.L("empty-note muted", label));
                    break;
                case FaqEntryKind.Section:
                    resultsHolder.Add(UITK.L("set-sec komik", label));
                    break;
                case FaqEntryKind.Question:
                    // Copied into a local so each row's lambda calls OpenQuestion with its own id
                    // rather than a shared variable.
                    int id = e.QuestionId;
                    resultsHolder.Add(Row(label, () => presenter.OpenQuestion(id)));
                    break;
                case FaqEntryKind.Link:
                    string path = e.Path;
                    resultsHolder.Add(Row(label, () => presenter.OpenLink(path)));
                    break;
            }
        }
    }

    /// <summary>
    /// A tappable row: the label stretches to fill the width and a chevron label sits at the end.
    /// </summary>
    static VisualElement Row(string label, System.Action onClick)
    {
        var row = UITK.E("faq-row");
        var l = UITK.L("sl", label);
        l.style.flexGrow = 1;
        row.Add(l);
        row.Add(UITK.L("fa faq-chev", ""));
        UITK.OnClick(row, onClick);
        return row;
    }

    // ---------- question page -----------------------------------------

    void RenderQuestion(FaqQuestion q)
    {
        body.Clear();

        var backText = UITK.GoldBack(UITK.L("dm-back", "‹ " + T._("Back")));
        // Back asks the presenter for the list rather than rendering it here, so the redraw comes
        // through OnPresenterChanged.
        UITK.OnClick(backText, presenter.ShowList);
        body.Add(backText);

        body.Add(UITK.L("faq-title komik", q.Title));

        // inline links in the answer are wired to activate in place
        var ans = UITK.RichText("faq-answer", AnswerToRichText(q.Answer), 14);
        UITK.WireLinks(ans);
        body.Add(ans);

        if (q.Shortcuts != null && q.Shortcuts.Count > 0)
        {
            foreach (var sc in q.Shortcuts)
            {
                var shortcut = sc; // capture per iteration
                body.Add(UITK.Btn("btn sm block", shortcut.Label, () => presenter.OpenShortcut(shortcut)));
            }
        }

        // Each question page opens scrolled to the top.
        body.scrollOffset = Vector2.zero;
    }
}
