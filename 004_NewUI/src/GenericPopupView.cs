using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.UI.Foundation;

/// <summary>
/// Shared UI Toolkit bottom sheet for confirm/prompt/info popups: grab bar, komik title with an
/// optional currency chip, content area, timer / gauge / input controls and Yes/No/Ok buttons.
///
/// Runs as an entry in the LayerService stack when one is available; otherwise it joins the
/// interactive open-sheet panel and restores the previous panel when the sheet closes.
/// </summary>
public partial class GenericPopupView : MonoBehaviour, IInit
{
    public static GenericPopupView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    private VisualElement root, scrim, sheet, sheetBody, contentBox, gaugeZone, gaugeFill,
        btnRow, titleRow, titleSuffix, _inputWrap, artBox, bubbleTail;
    private Label titleLbl, timerLbl, gaugeLbl, okBtn, yesBtn, noBtn, inputPh;
    private TextField inputField;
    private bool inputMode, built;

    private PanelSettings panelBeforeHost;
    private LayerService layerService;
    private LayerEntry layerEntry;
    private VisualElement layerWrap;

    private System.Action yesCb;
    private System.Action<string> yesInputCb;
    private System.Action noCb;

    public System.Action OnClose;
    public event System.Action Closed;
    private System.Action pendingShow;
    public bool CanClose = true;
    private Sprite pendingArt;   // SetNextArt → header art strip on the next sheet
    public static GenericPopupView HorizontalInstance => Instance;
    private bool pendingBubble;  // SetNextBubble → speech-bubble skin with tail
    private int pendingMaxLength = -1;   // SetNextInputRules → caps the next input sheet's field
    private bool pendingRequireText;     // Yes/validate stays locked while the field is blank
    private bool requireText;            // is THIS sheet require-text (cleared on every configure)
    private string pendingTitleAmount;  // SetNextTitleAmount → "(1.5B Token)" chip on the next sheet
    private NewUI.UITK.Currency pendingTitleCurrency;

    static readonly Regex _fontRx = new Regex(@"</?font[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex _alignRx = new Regex(@"</?align[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex _sizeRx = new Regex(@"</?size[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex _linkRx = new Regex(@"<link=""?([^"">]+)""?>(.*?)</link>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>The sheet pick-blocker: the host's normal root, or the LayerService entry's own
    /// (layerWrap) while this sheet runs as a real layer.</summary>
    private VisualElement PickRoot => layerEntry != null ? layerWrap : root;

    /// <summary>True once built and while the sheet is shown.</summary>
    public bool IsOpen => built && sheet.ClassListContains("on");

    // === Init ===================================================================
    private void Awake() { Instance = this; }
    public void Init() { Instance = this; } // IInit lifecycle

    private IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    // === Build — the shared bottom sheet (built once, hidden) ===================
    private void Build()
    {
        // Matches the 2000 used when raising over open documents in Open.
        document.sortingOrder = 2000;

        root = document.rootVisualElement;
        root.Clear();
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet))
            root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // The root never blocks picks while hidden; Open switches PickRoot to Position and Disarm
        // and FinishClose switch it back.
        root.pickingMode = PickingMode.Ignore;

        scrim = NewUI.UITK.E("scrim", Array.Empty<VisualElement>());
        scrim.AddToClassList("scrim-stacked");
        NewUI.UITK.OnClick(scrim, () => { if (CanClose) OnClose?.Invoke(); });
        root.Add(scrim);

        sheet = NewUI.UITK.E("sheet gp-sheet", Array.Empty<VisualElement>());
        sheet.Add(NewUI.UITK.E("grab", Array.Empty<VisualElement>()));
        // Phone-first desk skin (GPDesk.uss).
        sheet.AddToClassList("ur-skin");
        sheet.AddToClassList("gp-desk");
        if (NewUI.UITK.TouchFirst) sheet.AddToClassList("gp-desk--phone");
        NewUI.UrSkin.Attach(sheet);

        // Optional header art — hidden until SetNextArt hands it a sprite. Non-interactive.
        artBox = NewUI.UITK.E("gp-art", Array.Empty<VisualElement>());
        artBox.pickingMode = PickingMode.Ignore;
        artBox.style.display = DisplayStyle.None;
        sheet.Add(artBox);

        titleRow = NewUI.UITK.E("gp-title-row", Array.Empty<VisualElement>());
        titleLbl = NewUI.UITK.L("gp-title komik center", "");
        titleRow.Add(titleLbl);
        sheet.Add(titleRow);

        // Content area scrolls; the controls and the action row live inside it.
        var body = new ScrollView(ScrollViewMode.Vertical) { };
        body.AddToClassList("sh-body");
        body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sheetBody = body;
        sheet.Add(body);
        NewUI.UITK.EnableDragScroll(body);

        contentBox = NewUI.UITK.E("gp-content", Array.Empty<VisualElement>());
        body.Add(contentBox);

        // Input area
        var inputWrap = NewUI.UITK.E("search gp-input", Array.Empty<VisualElement>());
        inputField = new TextField { value = "" };
        inputPh = NewUI.UITK.L("search-ph", "");
        inputPh.pickingMode = PickingMode.Ignore;
        // The placeholder label's own change events must not reach the field's value callback.
        inputPh.RegisterCallback<ChangeEvent<string>>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
        inputField.Add(inputPh);
        inputField.RegisterValueChangedCallback(evt =>
        {
            inputPh.style.display = string.IsNullOrEmpty(evt.newValue)
                ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshInputValidity();
        });
        TextFieldSubmit.SubmitOnEnter(inputField, OnYes);
        inputWrap.Add(inputField);
        inputWrap.style.display = DisplayStyle.None;
        body.Add(inputWrap);
        _inputWrap = inputWrap;

        timerLbl = NewUI.UITK.L("gp-timer tiny t3 center", "");
        body.Add(timerLbl);

        gaugeZone = NewUI.UITK.E("gp-gauge", Array.Empty<VisualElement>());
        var bar = NewUI.UITK.E("bar", Array.Empty<VisualElement>());
        gaugeFill = NewUI.UITK.E("fill", Array.Empty<VisualElement>());
        bar.Add(gaugeFill);
        gaugeZone.Add(bar);
        gaugeLbl = NewUI.UITK.L("gp-gauge-txt tiny center muted", "");
        gaugeZone.Add(gaugeLbl);
        gaugeZone.style.display = DisplayStyle.None;
        body.Add(gaugeZone);

        btnRow = NewUI.UITK.E("gp-btns", Array.Empty<VisualElement>());
        // .gp-cta marks the primary pill (Yes, Ok); .gp-no the secondary one.
        okBtn = NewUI.UITK.Btn("gbtn room-play komik gp-cta", T._("Ok"), OnYes);
        yesBtn = NewUI.UITK.Btn("gbtn room-play komik gp-cta", T._("Yes"), OnYes);
        noBtn = NewUI.UITK.Btn("btn back-gold komik gp-no", T._("No"), OnNo);
        NewUI.UITK.ApplyGoldRelief(okBtn);
        NewUI.UITK.ApplyGoldRelief(yesBtn);
        btnRow.Add(noBtn);
        btnRow.Add(yesBtn);
        btnRow.Add(okBtn);
        body.Add(btnRow);

        root.Add(sheet);
        NewUI.UITK.MarkSheetModal(sheet);
        built = true;
        // The pending call is cleared before invoking so a Show that queues again is not wiped
        // out.
        if (pendingShow != null) { var p = pendingShow; pendingShow = null; p.Invoke(); }
    }

    // === Show overloads (same signatures/behavior as the UGUI implementation) ===
    public void Show(string title, string content, bool force = false)
    {
        // Only the latest call before Build finishes is kept; an earlier queued Show is replaced.
        if (!built) { pendingShow = () => Show(title, content, force); return; }
        Configure(title, content, false, OnBack);
        okBtn.style.display = DisplayStyle.Flex; yesBtn.style.display = DisplayStyle.None; noBtn.style.display = DisplayStyle.None;
        okBtn.text = T._("Ok"); yesCb = null; noCb = null;
        Open();
        NewUI.UINavMng.FocusInitial(okBtn);
    }

    public void Show(string title, string content, System.Action onYes, System.Action onNo = null, bool force = false)
        => Show(title, content, onYes, onNo, T._("Yes"), T._("No"), force);

    /// <summary>
    /// Info-only sheet with ONE action button.
    /// Closes only through that button: the backdrop tap is swallowed while it's
    /// shown (the shared <see cref="CanClose"/> gate unwinds with the sheet).
    /// </summary>
    public void ShowOk(string title, string content, string okText, System.Action onOk)
    {
        if (!built) { pendingShow = () => ShowOk(title, content, okText, onOk); return; }
        Configure(title, content, false, null);
        // Must follow Configure, which resets CanClose to true.
        CanClose = false;
        okBtn.style.display = DisplayStyle.Flex;
        yesBtn.style.display = DisplayStyle.None;
        noBtn.style.display = DisplayStyle.None;
        okBtn.text = okText ?? T._("Ok");
        // CanClose is restored before onOk runs, so a sheet that onOk opens starts with the
        // backdrop close active.
        yesCb = () => { CanClose = true; onOk?.Invoke(); };
        noCb = null;
        Open();
        NewUI.UINavMng.FocusInitial(okBtn);
    }

    public void Show(string title, string content, System.Action onYes, System.Action onNo,
        string yesButtonText, string noButtonText, bool force = false)
    {
        if (!built) { pendingShow = () => Show(title, content, onYes, onNo, yesButtonText, noButtonText, force); return; }
        Configure(title, content, false, OnNo);
        yesCb = onYes; noCb = onNo;
        okBtn.style.display = DisplayStyle.None; yesBtn.style.display = DisplayStyle.Flex; noBtn.style.display = DisplayStyle.Flex;
        yesBtn.text = yesButtonText; noBtn.text = noButtonText;
        Open();
        NewUI.UINavMng.FocusInitial(yesBtn);
    }

    public void Show(string title, string content, string placeholder, System.Action<string> onValidate,
        System.Action onCancel = null, bool password = false, bool force = false,
        bool bigInput = false, string initialValue = null)
    {
        if (!built)
        {
            pendingShow = () => Show(title, content, placeholder, onValidate, onCancel, password, force, bigInput, initialValue);
            return;
        }
        Configure(title, content, true, OnNo);
        // Setting the value fires the change callback, so RefreshInputValidity runs before
        // isPasswordField and multiline are set; the explicit call covers a value equal to the
        // previous one, where no event is sent.
        inputField.value = initialValue ?? "";
        RefreshInputValidity();
        inputField.isPasswordField = password;
        inputField.multiline = bigInput;
        inputPh.text = placeholder ?? "";
        // The placeholder is shown for null or empty initial text, matching the value-changed
        // callback.
        inputPh.style.display = string.IsNullOrEmpty(initialValue) ? DisplayStyle.Flex : DisplayStyle.None;
        _inputWrap.EnableInClassList("gp-input-big", bigInput);
        yesInputCb = onValidate; noCb = onCancel;
        okBtn.style.display = DisplayStyle.None; yesBtn.style.display = DisplayStyle.Flex; noBtn.style.display = DisplayStyle.Flex;
        yesBtn.text = T._("Ok"); noBtn.text = T._("Cancel");
        Open();
        NewUI.UINavMng.FocusInitial(inputField);
    }

    /// <summary>Live countdown line under the message.
    /// Pass any remaining-seconds value; call again to re-format.</summary>
    public void RefreshTimer(int seconds)
    {
        if (!built) return;
        // For example 12 shows "12 seconds left" in the current language; Configure blanks the
        // line on every new sheet.
        timerLbl.text = seconds + " " + T._("seconds left");
    }

    /// <summary>Determinate gauge (0..1 + a centered caption) under the message.
    /// Call each frame to animate; <see cref="Hide"/> hides it again.</summary>
    public void SetGauge(float perOne, string text = "")
    {
        if (!built) return;
        gaugeZone.style.display = DisplayStyle.Flex;
        // Out-of-range input is clamped, e.g. 1.4 gives a 100% fill and -0.2 gives 0%.
        gaugeFill.style.width = Length.Percent(Mathf.Clamp01(perOne) * 100f);
        gaugeLbl.text = text;
    }

    /// <summary>Hides Yes/No/Ok — the caller owns the dialog's lifetime.</summary>
    public void HideButtons()
    {
        if (!built) return;
        okBtn.style.display = DisplayStyle.None; yesBtn.style.display = DisplayStyle.None; noBtn.style.display = DisplayStyle.None;
        // With no buttons and CanClose false, the scrim, swipe and layer cancel cannot close the
        // sheet; only Hide or a new Show can.
        CanClose = false;
    }

    // === Close paths ===
    public void Hide()
    {
        if (!built) return;
        // The gauge is hidden only here, not in Configure, so a gauge stays visible on a sheet
        // shown again without Hide.
        gaugeZone.style.display = DisplayStyle.None;
        Close();
        Closed?.Invoke();
    }

    public void ForceHide() => Hide();
    public void OnBack() => Hide();

    private void Disarm() { yesInputCb = null; yesCb = null; noCb = null; if (PickRoot != null) PickRoot.pickingMode = PickingMode.Ignore; }

    public void OnYes()
    {
        // Submit on Enter also lands here, so the guard covers the keyboard path as well as a
        // disabled button.
        if (InputBlocked) return; // require-text sheets keep Yes inert until something is typed
        // Capture the callbacks and the typed text before Disarm clears them and OnBack hides the
        // sheet; the captured callback runs last, so it may open a new sheet without that sheet's
        // callbacks being wiped by this close.
        var onYesInput = yesInputCb; var onYes = yesCb;
        var inputText = inputMode && inputField != null ? inputField.value : null;
        // Disarm also drops picking on the sheet root right away, so a second tap during the 240ms
        // close animation cannot hit Yes or No again.
        Disarm(); OnBack();
        if (inputMode && onYesInput != null) onYesInput(inputText);
        else onYes?.Invoke();
    }

    public void OnNo()
    {
        // Same order as OnYes: take the callback, disarm and close, then invoke, so a No handler
        // that reopens the popup gets a sheet configured for its own buttons.
        var onNo = noCb;
        Disarm(); OnBack();
        onNo?.Invoke();
    }

    /// <summary>Art the NEXT opened sheet shows above its title (cleared on close).</summary>
    public void SetNextArt(Sprite art) { pendingArt = art; }

    /// <summary>Bubble mode for the NEXT opened sheet (speech balloon + tail,
    /// cleared on close).</summary>
    public void SetNextBubble() { pendingBubble = true; }

    /// <summary>Input rules for the NEXT opened <b>input</b> sheet (cleared on close, like
    /// <see cref="SetNextArt"/>): <paramref name="maxLength"/> >= 0 caps the field, and
    /// <paramref name="requireText"/> keeps the confirm button locked until something is
    /// typed.</summary>
    public void SetNextInputRules(int maxLength, bool requireText)
    {
        pendingMaxLength = maxLength;
        pendingRequireText = requireText;
    }

    /// <summary>True for a require-text sheet whose field is still blank — Yes/OK stay disarmed.</summary>
    private bool InputBlocked => inputMode && requireText && string.IsNullOrWhiteSpace(inputField.value);

    /// <summary>Re-arms the Yes button from the field content: one update point for field edits,
    /// config and clears, so a blank require-text sheet never reads as open for business.</summary>
    private void RefreshInputValidity()
    {
        if (yesBtn != null) yesBtn.SetEnabled(!InputBlocked);
    }

    /// <summary>A currency chip ("(1.5B Token)") in the NEXT opened sheet's title ROW
    /// (cleared on close, same pattern as SetNextArt/SetNextBubble).</summary>
    public void SetNextTitleAmount(NewUI.UITK.Currency kind, string amount)
    {
        pendingTitleCurrency = kind;
        pendingTitleAmount = amount;
    }

    /// <summary>Builds (per configure) or removes (no amount) the title-row chip
    /// "Title (700 [icon] )" — amount + currency icon + closing paren.</summary>
    private void ApplyTitleAmount()
    {
        // The old chip is removed first, so a sheet opened without a staged amount has no leftover
        // suffix from the previous one.
        if (titleSuffix != null) { titleSuffix.RemoveFromHierarchy(); titleSuffix = null; }
        var amount = pendingTitleAmount;
        pendingTitleAmount = null;
        // No amount: no chip, so no empty pair of parens in the title.
        if (string.IsNullOrEmpty(amount)) return;
        titleSuffix = NewUI.UITK.E("gp-title-suf", Array.Empty<VisualElement>());
        // With amount "700" the title row reads "Title (700 " followed by the icon and ")".
        titleSuffix.Add(NewUI.UITK.L("gp-title-suf-txt komik", " (" + amount + " "));
        titleSuffix.Add(NewUI.UITK.CurrencyIcon(pendingTitleCurrency, 16f));
        titleSuffix.Add(NewUI.UITK.L("gp-title-suf-txt komik", ")"));
        titleRow.Add(titleSuffix);
    }

    /// <summary>
    /// Every Show path goes through here, so anything staged through SetNext* applies to exactly
    /// one sheet and is reset even when that sheet doesn't use it.
    /// </summary>
    private void Configure(string title, string content, bool input, System.Action onClose)
    {
        CanClose = true; OnClose = onClose; inputMode = input;
        // The input rules are consumed even by a non-input sheet, so rules set before a plain
        // message never carry over to a later prompt.
        requireText = input && pendingRequireText;
        if (inputField != null) inputField.maxLength = input ? pendingMaxLength : -1; // -1 = no cap
        pendingRequireText = false;
        pendingMaxLength = -1;
        if (artBox != null)
        {
            if (pendingArt != null)
            {
                artBox.style.backgroundImage = new StyleBackground(pendingArt);
                artBox.style.display = DisplayStyle.Flex;
            }
            else
            {
                artBox.style.display = DisplayStyle.None;
            }
            pendingArt = null;
        }

        sheet.EnableInClassList("gp-bubble", pendingBubble);
        // The tail is created on first use and then only shown or hidden; index 1 puts it just
        // after the grab bar, which Build adds as the sheet's first child.
        if (pendingBubble && bubbleTail == null)
        {
            // Speech tail, inserted right after the grab bar.
            bubbleTail = NewUI.UITK.E("gp-bubble-tail", Array.Empty<VisualElement>());
            bubbleTail.pickingMode = PickingMode.Ignore;
            sheet.Insert(1, bubbleTail);
        }
        if (bubbleTail != null) bubbleTail.style.display = pendingBubble ? DisplayStyle.Flex : DisplayStyle.None;
        pendingBubble = false;

        titleLbl.text = StripUnsupportedRichText(title);
        ApplyTitleAmount();
        BuildContent(content);
        _inputWrap.style.display = input ? DisplayStyle.Flex : DisplayStyle.None;
        timerLbl.text = "";
        // Callbacks are cleared here and each Show sets its own afterwards, so callers must assign
        // them after Configure.
        yesCb = null; noCb = null; yesInputCb = null;
        RefreshInputValidity(); // Yes stays disabled while a require-text field is blank
    }

    /// <summary>
    /// Only font, align and size tags are removed; other rich-text tags stay in the title.
    /// </summary>
    private static string StripUnsupportedRichText(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = _fontRx.Replace(s, "");
        s = _alignRx.Replace(s, "");
        s = _sizeRx.Replace(s, "");
        return s;
    }

    // ── open/close plumbing — layer stack ──
    private bool MountInLayerStack()
    {
        // An entry that is still open is reused, so reopening while mounted pushes no second
        // layer.
        if (layerEntry != null && layerEntry.IsOpen) return true;

        var service = NewUI.LayerServiceHost.Ensure(document);
        if (service == null) return false;

        layerService = service;
        // State records the title text, so Configure must run before Open for the entry to carry
        // the current title.
        layerEntry = service.Push(new LayerRequest
        {
            Key = "generic-popup",
            State = titleLbl.text,
            Band = LayerBand.Modal,
            OpenedFrom = service.Top,
            Presenter = new LayerPresenter(this),
            Factory = BuildLayerContent
        });
        return true;
    }

    private VisualElement BuildLayerContent(LayerEntry entry)
    {
        // The wrapper is created once and reused; every push moves the same scrim and sheet into
        // it, since an element has only one parent.
        if (layerWrap == null)
        {
            layerWrap = new VisualElement { name = "gp-layer" };
            layerWrap.AddToClassList("root");
            layerWrap.AddToClassList("topbar-root");
            layerWrap.AddToClassList("gp-root");
            layerWrap.pickingMode = PickingMode.Ignore;
        }

        layerWrap.Add(scrim);
        layerWrap.Add(sheet);
        return layerWrap;
    }
    // Layer-stack presenter: answers route to Yes/No, cancel to the close action.
    private sealed class LayerPresenter : IPopupPresenter
    {
        private readonly GenericPopupView view;
        public LayerPresenter(GenericPopupView view) { this.view = view; }
        /// <summary>
        /// Only a boxed true counts as Yes; any other answer, including null, runs the No path.
        /// </summary>
        public void OnAnswer(LayerEntry entry, object answer)
        {
            if (Equals(answer, true)) view.OnYes();
            else view.OnNo();
        }
        public void OnCancel(LayerEntry entry)
        {
            // Cancel honours CanClose just as the scrim tap does, so ShowOk and HideButtons sheets
            // ignore it.
            if (view.CanClose) view.OnClose?.Invoke();
        }
    }

    /// <summary>
    /// Scrim and sheet are moved back into this document's root before the entry is popped, so
    /// Build's elements survive the layer content being torn down and can be re-parented by the
    /// next BuildLayerContent.
    /// </summary>
    private void UnmountFromLayerStack()
    {
        root.Add(scrim);
        root.Add(sheet);
        layerService?.Pop(layerEntry);
        layerEntry = null;
    }

    // === Content helpers — rich-text runs and <link> taps ========================
    private void WireListLinks(VisualElement el)
    {
        el.Query<Label>().ForEach(l =>
        {
            l.pickingMode = PickingMode.Position;
            // The sheet closes before the link target opens, so the target is not covered by this
            // popup.
            l.RegisterCallback<UnityEngine.UIElements.Experimental.PointerUpLinkTagEvent>(e => { OnBack(); NewUI.UITK.OpenLinkTarget(e.linkID); });
        });
    }

    /// <summary>
    /// The sheet's text. Text with sprite tags is laid out as a rich-text row whose link taps
    /// close the sheet; plain text is one segment whose &lt;link&gt; taps go through OnLinkClicked
    /// (Discord, missions and showcase open in the game).
    /// </summary>
    private void BuildContent(string content)
    {
        contentBox.Clear();
        if (string.IsNullOrEmpty(content)) return;
        string text = StripUnsupportedRichText(content);
        if (text.Contains("<sprite"))
        {
            var rich = NewUI.UITK.RichText("gp-content-seg tiny center muted", text);
            WireListLinks(rich);
            contentBox.Add(rich);
            return;
        }
        Label seg = ContentSeg(text);
        if (_linkRx.IsMatch(text))
        {
            seg.pickingMode = PickingMode.Position;
            seg.RegisterCallback<UnityEngine.UIElements.Experimental.PointerUpLinkTagEvent>(e => OnLinkClicked(e.linkID));
        }
        contentBox.Add(seg);
    }

    private static Label ContentSeg(string s)
    {
        var l = new Label(s) { enableRichText = true };
        NewUI.UITK.AddClasses(l, "gp-content-seg tiny center muted");
        return l;
    }

    private void OnLinkClicked(string id)
    {
        // Matching is a case-insensitive substring test, so any id containing "discord", for
        // example, takes the first branch.
        var lower = id.ToLowerInvariant();
        // Each in-scene route needs HomeScene.Instance; without it every id falls through to
        // OpenLinkTarget.
        if (HomeScene.Instance != null && lower.Contains("discord")) { HomeScene.Instance.HomeView.OnDiscordLink(); OnBack(); return; }
        if (HomeScene.Instance != null && lower.Contains("missions")) { HomeScene.Instance.HomeView.OnMissions(); OnBack(); return; }
        if (HomeScene.Instance != null && lower.Contains("showcase")) { HomeScene.Instance.OnCollection(); OnBack(); return; }
        NewUI.UITK.OpenLinkTarget(id);
    }

    // === Swipe-down close gesture ================================================
    // Dragging the sheet down past 90px runs the close action; a shorter drag springs
    // back. <c>.gp-dragging</c> is set on the sheet while the drag is live.
    private void EnableSwipeToDismiss(VisualElement el)
    {
        bool down = false, dragging = false; float startY = 0f, dy = 0f;
        el.RegisterCallback<PointerDownEvent>(e => { down = true; dragging = false; startY = e.position.y; dy = 0f; });
        el.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!down || !CanClose) return;
            dy = e.position.y - startY;
            if (!dragging)
            {
                // Moves under 6px are not a drag, so a tap on a button inside the sheet still
                // counts as a click.
                if (Mathf.Abs(dy) < 6f) return;
                dragging = true;
                ((IEventHandler)el).CapturePointer(e.pointerId);
                el.AddToClassList("gp-dragging");
            }
            // Upward movement is clamped to zero, so the sheet only follows the finger downward.
            el.style.translate = new StyleTranslate(new Translate(0f, Mathf.Max(0f, dy)));
        });
        void End(int pointerId)
        {
            if (((IEventHandler)el).HasPointerCapture(pointerId)) ((IEventHandler)el).ReleasePointer(pointerId);
            down = false;
            el.RemoveFromClassList("gp-dragging");
            bool wasDragging = dragging;
            // Closing needs a live drag past 90px with CanClose still true; anything less springs
            // back a frame later.
            if (wasDragging && CanClose && dy > 90f) OnClose?.Invoke();
            else if (wasDragging) NewUI.UITK.Once(el, () => el.style.translate = new StyleTranslate(new Translate(0f, 0f)), 16L);
            dragging = false; dy = 0f;
        }
        el.RegisterCallback<PointerUpEvent>(e => End(e.pointerId));
        // Lost capture ends the gesture like a release, so down and the dragging class never stay
        // stuck.
        el.RegisterCallback<PointerCaptureOutEvent>(e => End(e.pointerId));
    }

    // === Open / Close animations (shared sheet animation system) ==================
    private void Open()
    {
        // Layer stack first; only when no LayerService can be ensured does the sheet join the
        // shared open-sheet panel. panelBeforeHost is overwritten only by a non-null result, so a
        // second open without a close keeps the first saved panel.
        if (!MountInLayerStack())
        {
            var heldSettings = NewUI.UITK.JoinOpenSheetPanel(document);
            if (heldSettings != null) panelBeforeHost = heldSettings;
            // Raise over every open document and re-evaluate the topmost modal.
            NewUI.UITK.RaiseOverOpenDocuments(document, 2000f);
        }
        // Cancelling a pending close first means a FinishClose scheduled by an earlier Hide cannot
        // fire after this open and strip the "on" classes from the new sheet.
        NewUI.UITK.CancelClose(sheet); // rapid re-open mid-close must win
        PickRoot.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        ((ScrollView)sheetBody).scrollOffset = Vector2.zero; // keeps opening at the title every time
        // Enter-slide: start translated down 100% and release to the USS 0% rest position.
        // The 16ms deferral lets the engine commit the start frame — setting both values
        // in one layout pass gives no transition (the sheet pops in).
        sheet.style.translate = new StyleTranslate(new Translate(0f, Length.Percent(100)));
        // Without the 16ms delay, setting both translate values in one layout pass skips the
        // transition and the sheet appears without sliding.
        NewUI.UITK.Once(sheet, () => sheet.style.translate = new StyleTranslate(new Translate(0f, 0f)), 16L);
    }

    private void Close()
    {
        NewUI.UITK.CloseSheet(scrim, sheet, FinishClose, 240); // backdrop fades over the same 240ms
    }

    /// <summary>
    /// Runs as the CloseSheet callback after the 240ms animation, not at the moment Hide is called.
    /// </summary>
    private void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        // PickRoot must be read before UnmountFromLayerStack clears layerEntry; afterwards it
        // would point at root instead of layerWrap and the layer wrapper would keep blocking
        // picks.
        PickRoot.pickingMode = PickingMode.Ignore;
        if (layerEntry != null)
        {
            // Return the elements to this document's root before popping the layer entry.
            UnmountFromLayerStack();
            return;
        }

        NewUI.UITK.LeaveSheetPanel(document, ref panelBeforeHost);
    }

}
