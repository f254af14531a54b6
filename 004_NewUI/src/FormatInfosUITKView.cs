/*
 * Shows a deck format's criteria in a bottom sheet that is built late and then repainted by a
 * presenter. Awake creates the presenter, subscribes to its Changed event and picks a platform
 * composition. Start waits until the UIDocument root exists and then mounts the composition, which
 * calls MountSheet back through the host interface. Show only forwards to the presenter. Each
 * Changed event rebuilds the rows and opens the sheet, and Hide animates the close, after which
 * FinishClose restores passive picking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TMPro;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.FormatInfos;
using NewUI;

/// <summary>
/// FormatInfos screen — bottom sheet listing a deck format's match criteria.
/// presenter.Show(format) raises Changed, and the view repaints from the presenter.
///
/// UI Toolkit implementation. The sheet is built once when the composition mounts.
/// Show(format) opens it with the presenter's title and one row per criterion
/// from presenter.Criteria, in order. Each row shows its pass/fail state and description.
/// </summary>
public class FormatInfosUITKView : MonoBehaviour, IFormatInfosUITKViewCompositionHost
{
    /// <summary>
    /// Assigned in Awake, so it holds whichever instance woke last.
    /// </summary>
    public static FormatInfosUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root;
    private VisualElement scrim, sheet;
    private VisualElement body;       // the criteria rows go here
    private ScrollView scroll;
    private Label titleLbl;
    private bool built;

    private FormatInfosPresenter presenter;

    /// <summary>
    /// The explicit interface implementation lets the composition reach the private MountSheet.
    /// </summary>
    void IFormatInfosUITKViewCompositionHost.MountSheet() => MountSheet();

    public FormatInfosPresenter Presenter => presenter;
    private IFormatInfosUITKViewComposition composition;

    private void Awake()
    {
        Instance = this;
        presenter = new FormatInfosPresenter();
        presenter.Changed += OnPresenterChanged;
        // The composition is chosen for the current platform and gets this view as its host.
        composition = CreateComposition(UiPlatforms.Current());
    }

    private void OnDestroy() {
        presenter?.Dispose();
    }

    private IFormatInfosUITKViewComposition CreateComposition(UiPlatform p) {
        return UiCompositions.Create<IFormatInfosUITKViewCompositionHost, IFormatInfosUITKViewComposition>(p, this);
    }

    /// <summary>
    /// Runs as a coroutine that yields one frame at a time until the document and its root exist,
    /// because mounting earlier would touch a null root.
    /// </summary>
    private IEnumerator Start() {
        while (document == null || document.rootVisualElement == null) yield return null;
        composition.Mount();
    }

    // ---------- structure ----------
    private void MountSheet()
    {
        root = document.rootVisualElement;
        // Clearing first keeps a second mount from duplicating the scrim and sheet.
        root.Clear();

        // The Contains check keeps the theme sheet from being added twice when the sheet is
        // remounted.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root"); root.AddToClassList("topbar-root"); root.AddToClassList("gp-root");
        // passive overlay: not blocking by default; Open re-enables picking
        root.pickingMode = PickingMode.Ignore;

        // scrim
        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        // sheet
        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));

        VisualElement head = UITK.E("sh-head");
        VisualElement tc = UITK.E();
        tc.style.flexGrow = 1;
        titleLbl = UITK.L("h3", "");
        tc.Add(titleLbl);
        head.Add(tc);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        ScrollView scr = UITK.SheetScroll();
        scr.style.flexGrow = 1; scr.style.minHeight = 0;
        scroll = scr;
        body = UITK.E();
        scr.Add(body);
        sheet.Add(scr);
        UITK.EnableSheetSwipe(scr, sheet, Hide);

        root.Add(sheet);
        built = true;
    }

    // ---------- show ----------
    public void Show(DeckFormat df)
    {
        // Before MountSheet has run, titleLbl and body are null, so the call is dropped and the
        // presenter never raises Changed for it.
        if (!built) return;
        presenter.Show(df);
    }

    private void OnPresenterChanged(FormatInfosChange change)
    {
        titleLbl.text = presenter.Title;

        // Rows are rebuilt from scratch on every change, so they replace the old ones and never
        // pile up.
        body.Clear();
        if (presenter.Criteria.Count == 0)
            body.Add(UITK.L("empty-note muted", T._("No criteria for this format.")));
        else
            foreach (var c in presenter.Criteria)
            {
                bool bad = c.Error;
                // A criterion with Error set gets the row class without "done".
                VisualElement row = UITK.E(bad ? "rift-obj" : "rift-obj done");
                // The icon is a single glyph picked by character code, one code for failing rows
                // and another for passing rows.
                row.Add(UITK.L("rift-obj-ic", bad ? ((char)0xF00D).ToString() : ((char)0xF058).ToString()));
                VisualElement tc = UITK.E();
                tc.style.flexGrow = 1;
                tc.Add(UITK.RichText("dp", c.Description, 14));
                row.Add(tc);
                body.Add(row);
            }

        // Every presenter change reopens the sheet, even if it is already open.
        Open();
    }

    // ---------- animation ----------
    private void Open()
    {
        UITK.CancelClose(sheet);
        // Position picking lets the overlay take input while the sheet is open.
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Each open starts the list at the top.
        scroll.scrollOffset = Vector2.zero;
    }

    public void Hide()
    {
        // The built guard keeps a Hide that comes before mounting from reaching the null scrim and
        // sheet.
        if (built) UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }
    private void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        // Returning to Ignore keeps the closed overlay from blocking input to the UI beneath it.
        root.pickingMode = PickingMode.Ignore;
    }
}
