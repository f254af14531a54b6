/*
 * Builds and runs a UI Toolkit bottom sheet for acting on another player: looking them up, writing
 * a message, sending a price offer or choosing a report reason. Awake creates a presenter, backed
 * by the nested Host, which makes the API calls and reads PlayerMng settings. It also creates a
 * composition chosen for the current platform and given this view as its host. Start waits for the
 * document root and mounts once; until then every Show method returns at once. Each Show method
 * resets the sheet with Begin, fills it and calls Open. Hide, a close request from the presenter,
 * a scrim tap and a swipe all end in FinishClose, which restores picking and the panel and tells
 * the presenter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens.PlayerActions;
using UR.Game.Screens;

/// <summary>
/// UI Toolkit sheet for what a player does about another player, as a bottom sheet:
///   · Find a player          (<see cref="ShowFindPlayer"/>)
///   · Send a message         (<see cref="ShowNewMessage"/>)
///   · Send a price offer     (<see cref="ShowPriceProposal"/>)
///   · Report content         (<see cref="ShowReportReasons"/>)
///
/// While open it hosts the document itself (bumped sortingOrder, shared sheet panel joined on open
/// and given back on close) so the sheet is never hidden by whatever else hosts the document.
/// </summary>
public class PlayerActionsUITKView : MonoBehaviour, IPlayerActionsUITKViewCompositionHost
{
    /// <summary>
    /// Set in Awake to the latest awakened instance, so static callers can reach the sheet.
    /// </summary>
    public static PlayerActionsUITKView Instance;

    [Header("UI Toolkit")]
    [SerializeField] private UIDocument document;
    [SerializeField] private StyleSheet themeStyleSheet;

    /// <summary>
    /// Assigned in MountSheet and null before it runs, which is why the public entry points check
    /// built first.
    /// </summary>
    private VisualElement root, scrim, sheet, content, btnRow;
    private ScrollView body;
    private Label titleLbl;
    /// <summary>
    /// What a scrim tap or a swipe-down runs; Begin sets it to Hide for every kind of sheet.
    /// </summary>
    private Action currentClose;
    /// <summary>
    /// Becomes true only after composition.Mount has returned in Build; Show methods and Hide do
    /// nothing while it is false.
    /// </summary>
    private bool built;
    /// <summary>
    /// Panel returned by UITK.JoinOpenSheetPanel in Open, passed by ref to UITK.LeaveSheetPanel in
    /// FinishClose.
    /// </summary>
    private PanelSettings panelBeforeHost;

    private IPlayerActionsUITKViewComposition composition;

    /// <summary>
    /// Applied as maxLength of the message field in ShowNewMessage.
    /// </summary>
    public const int MaxMessageLength = 20000;

    /// <summary>
    /// Explicit interface member that lets the composition reach the private MountSheet.
    /// </summary>
    void IPlayerActionsUITKViewCompositionHost.MountSheet() { MountSheet(); }

    private void Awake()
    {
        Instance = this;
        presenter = new PlayerActionsPresenter(new Host());
        presenter.Changed += OnPresenterChanged;
        // The composition depends on the platform that UiPlatforms.Current reports at Awake.
        composition = CreateComposition(UiPlatforms.Current());
    }

    private void OnDestroy() { presenter?.Dispose(); }

    private IPlayerActionsUITKViewComposition CreateComposition(UiPlatform p)
    {
        return UiCompositions.Create<IPlayerActionsUITKViewCompositionHost, IPlayerActionsUITKViewComposition>(p, this);
    }

    /// <summary>Presenter asked to close → slide this sheet away.</summary>
    private void OnPresenterChanged(PlayerActionsChange c)
    {
        // The change value is tested bitwise, so Close still hides the sheet when it arrives
        // combined with other flags.
        if ((c & PlayerActionsChange.Close) != 0) Hide();
    }

    /// <summary>
    /// Coroutine that checks once per frame until a document is assigned and its rootVisualElement
    /// exists, then builds.
    /// </summary>
    IEnumerator Start()
    {
        while (document == null || document.rootVisualElement == null) yield return null;
        Build();
    }

    void Build()
    {
        composition.Mount();
        built = true;
    }

    private PlayerActionsPresenter presenter;
    public PlayerActionsPresenter Presenter => presenter;

    // ---------------------------------------------------------------- toolkit:: build + anim.
    void MountSheet()
    {
        // Raises the document's sortingOrder so it draws above documents with a lower order.
        if (document != null) document.sortingOrder = 136;
        root = document.rootVisualElement;
        // Clearing the root makes a repeated mount rebuild from scratch instead of stacking a
        // second sheet.
        root.Clear();
        // The Contains check keeps a repeated mount from adding the theme sheet twice.
        if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // Ignore lets clicks pass through the empty root while closed; Open switches to Position
        // and FinishClose switches back.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        // currentClose is read when the tap happens, so it runs whatever Begin last set; before
        // any Begin a tap does nothing.
        UITK.OnClick(scrim, () => currentClose?.Invoke());
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet");
        sheet.Add(UITK.E("grab"));
        titleLbl = UITK.L("gp-title komik center", "");
        sheet.Add(titleLbl);

        body = new ScrollView(ScrollViewMode.Vertical);
        body.AddToClassList("sh-body");
        // Scrollbars stay hidden; scrolling is done by dragging through EnableDragScroll.
        body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        content = UITK.E("gp-content");
        body.Add(content);
        btnRow = UITK.E("gp-btns");
        body.Add(btnRow);
        sheet.Add(body);
        UITK.EnableDragScroll(body);
        UITK.EnableSheetSwipe(body, sheet, () => currentClose?.Invoke());
        root.Add(sheet);
    }

    /// <summary>Resets the sheet to a given kind of body (clears the content and the buttons).</summary>
    private void Begin(PlayerActionsSheet kind, string title)
    {
        // The presenter is told the new kind before the old fields are cleared, so its state
        // matches the sheet being built.
        presenter.Begin(kind);
        currentClose = Hide;
        titleLbl.text = title;
        content.Clear();
        btnRow.Clear();
    }

    private static Label Seg(string s)
    {
        // Rich text is on, so markup in caller-supplied strings, such as the price proposal lines,
        // is interpreted.
        Label l = new Label(s) { enableRichText = true };
        UITK.AddClasses(l, "gp-content-seg tiny center muted");
        return l;
    }

    /// <summary>Refusal that applies right now (inbox settings / declared scope), or null.</summary>
    private string InboxWarning()
    {
        string key = presenter.InboxWarningKey();
        return key == null ? null : T._(key);
    }

    public static string MessagingRefusal(Player recipient)
    {
        // A recipient with a contact summary is judged on its Contactable flag and refusal reason;
        // a null recipient, or one without a summary, falls back to the player's own
        // MessagingScope, or null scope if there is no PlayerMng.
        string key = recipient != null && recipient.HasContactSummary
            ? PlayerActionsPresenter.MessagingRefusalKey(true, recipient.Contactable, recipient.ContactRefusalReason, null)
            : PlayerActionsPresenter.MessagingRefusalKey(false, false, null, PlayerMng.Instance != null ? PlayerMng.Instance.MessagingScope : null);
        // A null key means no refusal and gives null instead of a translated text.
        return key == null ? null : T._(key);
    }

    public static string ContactRefusalText(string reason)
    {
        return T._(PlayerActionsPresenter.ContactRefusalKey(reason));
    }

    // ---------------------------------------------------------------- toolkit:: actions
    /// <summary>Report — a chooser of reasons; the chosen reason code goes to the caller.</summary>
    public void ShowReportReasons(Action<string> onReason)
    {
        if (!built) return;
        Begin(PlayerActionsSheet.Report, " " + T._("Report"));
        content.Add(Seg(T._("Why are you reporting this content?")));
        foreach (var r in ModerationHandler.Reasons)
        {
            // Each chip hides the sheet and then passes its reason code to onReason; with a null
            // onReason it only hides.
            string code = r.Key;
            Label chip = UITK.Btn("btn sm", r.Value, () => { Hide(); onReason?.Invoke(code); });
            chip.style.alignSelf = Align.Stretch;
            chip.style.marginBottom = 6;
            content.Add(chip);
        }
        btnRow.Add(UITK.Btn("btn sm", T._("Cancel"), Hide));
        Open();
    }

    private static VisualElement WarnBanner(string text)
    {
        VisualElement banner = UITK.E("gp-warn");
        banner.Add(UITK.L("fa gp-warn-ic", "\uF071"));
        banner.Add(UITK.L("gp-warn-t", text));
        return banner;
    }

    private TextField Field(string placeholder, bool multiline = false, Action onSubmit = null)
    {
        VisualElement wrap = UITK.E("search gp-input");
        wrap.style.alignSelf = Align.Stretch;
        if (multiline) wrap.AddToClassList("gp-input-big");
        TextField tf = new TextField { multiline = multiline };
        Label ph = UITK.L("search-ph", placeholder);
        ph.pickingMode = PickingMode.Ignore;
        tf.Add(ph);
        // The placeholder label shows only while the field's value is empty.
        tf.RegisterValueChangedCallback(e => ph.style.display = string.IsNullOrEmpty(e.newValue) ? DisplayStyle.Flex : DisplayStyle.None);
        // onSubmit may be null; the multiline message field gets none.
        TextFieldSubmit.SubmitOnEnter(tf, onSubmit);
        wrap.Add(tf);
        content.Add(wrap);
        return tf;
    }

    /// <summary>"Find a player" — username or ID; on success the profile opens on top.</summary>
    public void ShowFindPlayer()
    {
        if (!built) return;
        Begin(PlayerActionsSheet.FindPlayer, T._("Find a player"));
        content.Add(Seg(T._("Enter the player Username or ID to find its profile")));
        TextField input = null;
        // input is declared first so the submit lambda can read its value when Enter is pressed.
        input = Field(T._("Username or ID"), false, () => presenter.Search(input.value));
        btnRow.Add(UITK.Btn("btn sm", T._("Cancel"), Hide));
        btnRow.Add(UITK.Btn("btn sm primary", T._("Search"), () => presenter.Search(input.value)));
        Open();
        composition.FocusInitial(input);
    }

    /// <summary>Send a message. presetSubject/presetMessage prefill the fields.</summary>
    public void ShowNewMessage(Action onSent, string playerName, string presetSubject = null, string presetMessage = null)
    {
        if (!built) return;
        Begin(PlayerActionsSheet.NewMessage, T._("New message"));
        string ownRefusal = presenter.OwnMessagingRefusalKey();
        string ownRefusalText = ownRefusal != null ? T._(ownRefusal) : null;
        // When the player's own messaging is refused, the sheet shows only the warning and an Ok
        // button, with no fields.
        if (ownRefusalText != null)
        {
            // Own restriction — the message cannot be written.
            content.Add(WarnBanner(ownRefusalText));
            btnRow.Add(UITK.Btn("btn sm", T._("Ok"), Hide));
            Open();
            return;
        }
        TextField to = null;
        TextField subject = null;
        TextField msg = null;
        // Reads all three fields at call time; it is declared before they exist so Enter in To or
        // Subject can send, and msg is assigned before any submit can fire.
        Action send = () => presenter.Send(to.value, subject.value, msg.value, onSent);
        to = Field(T._("To (username)"), false, send);
        if (!string.IsNullOrEmpty(playerName)) to.value = playerName;
        subject = Field(T._("Subject"), false, send);
        // The inbox warning is placed between Subject and the message field and does not block
        // sending.
        string banner = InboxWarning();
        if (banner != null) content.Add(WarnBanner(banner));
        msg = Field(T._("Your message…"), true);
        msg.maxLength = MaxMessageLength;
        VisualElement msgTools = UITK.E("pa-msg-tools");
        msgTools.Add(UITK.SmileyButton(msg));
        content.Add(msgTools);
        // Presets are applied after all fields exist and override nothing but empty defaults.
        if (!string.IsNullOrEmpty(presetSubject)) subject.value = presetSubject;
        if (!string.IsNullOrEmpty(presetMessage)) msg.value = presetMessage;
        btnRow.Add(UITK.Btn("btn sm", T._("Cancel"), Hide));
        btnRow.Add(UITK.Btn("btn sm primary", T._("Send"), send));
        Open();
        // With a preset message, focus is deferred and the caret placed at the end, e.g. a
        // 12-character preset gives SelectRange(12, 12); otherwise the composition focuses To when
        // no name was given, else Subject.
        if (!string.IsNullOrEmpty(presetMessage))
            UITK.Once(msg, () => { msg.Focus(); int n = msg.value.Length; msg.SelectRange(n, n); }, 60L);
        else composition.FocusInitial(string.IsNullOrEmpty(playerName) ? to : subject);
    }

    /// <summary>Price offer — a price between min and max, an optional note and, if offered, the "last price" flag.</summary>
    public void ShowPriceProposal(string title, IEnumerable<string> lines, long min, long max,
                                  int quantity, bool offerLastPrice,
                                  Action<long, string, bool, Action> onValidate)
    {
        if (!built) return;
        Begin(PlayerActionsSheet.PriceProposal, title);
        foreach (string l in lines)
            if (!string.IsNullOrEmpty(l)) content.Add(Seg(l));
        TextField price = null;
        TextField note = null;
        Action validate = () =>
        {
            // When ValidatePrice returns false, nothing is passed to onValidate.
            if (!presenter.ValidatePrice(price.value, min, max, out long value)) return;
            // Hide is handed to the caller as the last argument, so the caller decides when the
            // sheet closes.
            onValidate(value, note.value, presenter.LastPrice, Hide);
        };
        // The placeholder shows the allowed range, formatted from min and max.
        price = Field(BradaRio.GetCleanNumber(min) + " – " + BradaRio.GetCleanNumber(max), false, validate);
        if (quantity > 1)
        {
            // The offered price covers the whole lot, shown per copy as well.
            Label each = Seg("");
            // Integer division truncates the per-copy figure: a price of 1000 for quantity 3 shows
            // 333. It is painted once now and again on every change.
            Action paint = () => each.text = T._("Price of the whole lot, i.e. {0} Clintz each",
                BradaRio.GetCleanNumber(ParseDigits(price.value) / quantity));
            price.RegisterValueChangedCallback(_ => paint());
            paint();
            content.Add(each);
        }
        note = Field(T._("A few words (optional)"), false, validate);
        note.maxLength = 300;
        if (offerLastPrice)
        {
            Label chip = null;
            // chip is declared first so its own handler can set the "act" class to the presenter's
            // LastPrice after each toggle.
            chip = UITK.Btn("chip", T._("My last price"), () =>
            {
                presenter.ToggleLastPrice();
                chip.EnableInClassList("act", presenter.LastPrice);
            });
            chip.style.alignSelf = Align.Center;
            content.Add(chip);
        }
        btnRow.Add(UITK.Btn("btn sm", T._("Cancel"), Hide));
        btnRow.Add(UITK.Btn("btn sm primary", T._("Send the offer"), validate));
        Open();
        composition.FocusInitial(price);
    }

    private static long ParseDigits(string s) { return PlayerActionsPresenter.ParseDigits(s); }

    void Open()
    {
        // Host the document on this sheet until it closes, so it stays visible whatever else hosts
        // the document (see NewUI.UITK.JoinOpenSheetPanel).
        PanelSettings joined = UITK.JoinOpenSheetPanel(document);
        // A null result leaves any panel saved earlier in place instead of erasing it.
        if (joined != null) panelBeforeHost = joined;
        // Called before showing, since Hide may have started a close on this sheet that has not
        // yet finished.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        // Every opening starts scrolled to the top.
        body.scrollOffset = Vector2.zero;
        presenter.Opened();
    }
    public void Hide()
    {
        if (!built) return;
        // Starts the close animation with 240 as given and runs FinishClose when it ends.
        UITK.CloseSheet(scrim, sheet, FinishClose, 240);
    }

    private void FinishClose()
    {
        scrim.RemoveFromClassList("on");
        sheet.RemoveFromClassList("on");
        root.pickingMode = PickingMode.Ignore;
        // Give the document back if a forced panel was left assigned while we were open.
        UITK.LeaveSheetPanel(document, ref panelBeforeHost);
        // The presenter hears about the close last, after picking and the panel are restored.
        presenter.Closed();
    }

    // ------------------------------------------------------------------ Presenter host.
    private sealed class Host : IPlayerActionsHost
    {
        /// <summary>
        /// Errors give done(true, null); a reply without a player gives done(false, null);
        /// otherwise done(false, player).
        /// </summary>
        public void FindById(string id, Action<bool, Player> done)
        {
            API.DoSingleApiCall(new APICall("players.findByID", new Dictionary<string, object> { { "id", id } }, (data, errors) =>
            {
                if (errors != null && errors.HasErrors()) { done(true, null); return; }
                done(false, data.Get("player") == null ? null : new Player(data.GetData("player")));
            }, null, false));
        }

        public void FindByLogin(string login, Action<bool, Player> done)
        {
            API.DoSingleApiCall(new APICall("players.findByLogin", new Dictionary<string, object> { { "login", login } }, (data, errors) =>
            {
                if (errors != null && errors.HasErrors()) { done(true, null); return; }
                done(false, data.Get("player") == null ? null : new Player(data.GetData("player")));
            }, null, false));
        }

        public void ShowProfile(Player player)
        {
            PopupsMng.Instance.ShowProfile(player);
        }

        public void ShowError(string titleKey, string textKey, params object[] args)
        {
            // The text key is formatted with args only when there is at least one.
            GenericPopupView.Instance.Show(T._(titleKey), args != null && args.Length > 0 ? T._(textKey, args) : T._(textKey), false);
        }

        public void SendMessage(string subject, string message, string to, Action sent)
        {
            CommunityHandler.SendNewMessage(subject, message, to, sent);
        }

        public InboxSettings Inbox
        {
            get
            {
                var inboxParams = PlayerMng.Instance != null ? PlayerMng.Instance.ProfileParameters : null;
                // Without profile parameters the default InboxSettings is returned, with Known
                // left false.
                if (inboxParams == null) return default;
                var inbox = new InboxSettings { Known = true };
                // HasInboxOpen records whether "priv_msg" exists, while InboxOpen receives its
                // value.
                inbox.HasInboxOpen = inboxParams.TryGetValue("priv_msg", out inbox.InboxOpen);
                // FriendsOnly is true only when the key exists and holds true.
                inbox.FriendsOnly = inboxParams.TryGetValue("receive_friends_msg", out bool friendsOnly) && friendsOnly;
                return inbox;
            }
        }

        public string MessagingScope
        {
            get { return PlayerMng.Instance != null ? PlayerMng.Instance.MessagingScope : null; }
        }

        public long MinCedePricePerCopy
        {
            // A fixed per-copy value of 50, returned on every call.
            get { return 50; }
        }
    }
}
