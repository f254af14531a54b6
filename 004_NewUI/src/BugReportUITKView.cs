/*
 * Builds a bottom-sheet bug report form in UI Toolkit and drives it from a BugReportPresenter.
 * Awake creates the presenter and a platform-specific composition. Start waits for the
 * UIDocument's root, then mounts the composition. The host interface exposes MountSheet to the
 * composition, and MountSheet builds the scrim and sheet and sets built. After that, Show asks the
 * presenter to open, and each presenter Changed event either closes the sheet or rebuilds its body
 * and slides it in. Closing runs an animated exit whose callback turns pointer input on the root
 * off again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NewUI;
using UR.Bootstrap;
using UR.Game.Screens.BugReport;
using UnityEngine;
using UnityEngine.UIElements;



/// <summary>
/// UI Toolkit view for the bug report form. Shows a preview of the log lines
/// <see cref="BugReportView"/> has captured and lets the player describe what
/// went wrong; on Send the description goes to the presenter, which sends the
/// report through BugReportView.
/// </summary>
public class BugReportUITKView : MonoBehaviour, IBugReportUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake; if several instances wake, the last one wins.
    /// </summary>
    public static BugReportUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;
    private VisualElement root;
    private VisualElement scrim;
    private VisualElement sheet;
    private VisualElement body;
    private TextField descField;

    /// <summary>
    /// False until MountSheet has run. Show and Hide return early before then, because scrim, sheet
    /// and body are still unset.
    /// </summary>
    private bool built;
    private UR.Game.Screens.BugReport.BugReportPresenter presenter;
    private IBugReportUITKViewComposition composition;
    void IBugReportUITKViewCompositionHost.MountSheet() => MountSheet();

    public UR.Game.Screens.BugReport.BugReportPresenter Presenter => presenter;

    void Awake()
    {
        Instance = this;
        presenter = new UR.Game.Screens.BugReport.BugReportPresenter(new BugReportServices());
        // Subscribed before the composition is created, so presenter changes reach this view from
        // the start.
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(NewUI.UiPlatforms.Current());
    }

    void OnDestroy()
    {
        presenter?.Dispose();
    }

    private IBugReportUITKViewComposition CreateComposition(UR.Game.Screens.UiPlatform p) =>
        UR.Game.Screens.UiCompositions.Create<IBugReportUITKViewCompositionHost, IBugReportUITKViewComposition>(p, this);

    /// <summary>
    /// Mounting waits until the document and its root element exist, because MountSheet reads and
    /// clears that root.
    /// </summary>
    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    private void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing first makes a repeat mount replace the tree instead of stacking a second sheet.
        // The Contains check likewise keeps the theme sheet from being added twice.
        root.Clear();

        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
        {
            root.styleSheets.Add(themeStyleSheet);
        }
        PlatformStyles.Add(root);

        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed, the root ignores pointer input so it does not block what lies beneath.
        // Open switches it to Position and FinishClose sets it back to Ignore.
        root.pickingMode = PickingMode.Ignore;

        scrim = NewUI.UITK.E("scrim");
        // Tapping the scrim, pressing the close button and swiping the sheet all end up in Hide.
        NewUI.UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = NewUI.UITK.E("sheet gp-sheet");
        sheet.Add(NewUI.UITK.E("grab"));

        var head = NewUI.UITK.E("sh-head");
        var hcopy = NewUI.UITK.E();
        hcopy.style.flexGrow = 1;
        hcopy.Add(NewUI.UITK.L("h3", T._("Report a bug")));
        hcopy.Add(NewUI.UITK.L("sub", T._("Describe what happened")));
        head.Add(hcopy);
        head.Add(NewUI.UITK.CloseBtn(Hide));
        sheet.Add(head);

        var sc = new ScrollView(ScrollViewMode.Vertical);
        sc.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        sc.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sc.style.flexGrow = 1;
        sc.style.minHeight = 0;
        sc.contentContainer.AddToClassList("sheet-content");
        NewUI.UITK.EnableSheetSwipe(sc, sheet, Hide);
        body = sc;
        sheet.Add(sc);

        root.Add(sheet);
        built = true;
    }

    public void Show()
    {
        if (!built) return;
        presenter.Show();
    }

    private void OnPresenterChanged(BugReportChange change)
    {
        // A change carrying the Hidden flag closes the sheet and skips the rebuild. Any other
        // change rebuilds the form, opens it and focuses the newly created description field.
        if ((change & BugReportChange.Hidden) != 0) { Hide(); return; }
        Rebuild();
        Open();
        NewUI.UINavMng.FocusInitial(descField);
    }

    private void Rebuild()
    {
        body.Clear();

        body.Add(NewUI.UITK.L("bug-lbl", T._("Bug description")));
        // The field is recreated on every rebuild, so typed text is cleared each time the
        // presenter reports a non-hidden change.
        descField = new TextField { multiline = true, value = "" };
        descField.AddToClassList("bug-desc");
        body.Add(descField);

        body.Add(NewUI.UITK.L("bug-lbl", T._("Attached logs")));
        var logBox = NewUI.UITK.E("bug-log");
        // LogPreview goes through T._ only when the presenter marks it as a translation key;
        // otherwise it is shown verbatim.
        logBox.Add(NewUI.UITK.L("bug-log-txt", presenter.LogPreviewIsKey ? T._(presenter.LogPreview) : presenter.LogPreview));
        body.Add(logBox);

        var sendBtn = NewUI.UITK.Btn("btn primary block", T._("Send report"),
            () => presenter.Send(descField.value));
        sendBtn.style.marginTop = 12;
        body.Add(sendBtn);
    }

    private void Open()
    {
        NewUI.UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        NewUI.UITK.SheetIn(sheet);
        ((ScrollView)body).scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        if (!built) return;
        // Animated close via the shared layer-out.
        NewUI.UITK.CloseSheet(scrim, sheet, FinishClose);
    }

    private void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
    }

    private sealed class BugReportServices : IBugReportServices
    {
        /// <summary>
        /// HasLogs and SendReport return false when no BugReportView instance exists, while Logs
        /// reads the instance directly.
        /// </summary>
        public IEnumerable<string> Logs => BugReportView.Instance.Logs;
        public bool HasLogs => BugReportView.Instance != null && BugReportView.Instance.HasLogs;
        public bool SendReport(string description) =>
            BugReportView.Instance != null && BugReportView.Instance.SendReport(description);
    }
}
