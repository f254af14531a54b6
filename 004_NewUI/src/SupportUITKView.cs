/*
 * Runs the in-game support screen as one lazily created MonoBehaviour that draws a UI Toolkit
 * bottom sheet and redraws it from a SupportPresenter. Show creates the object once, and Build
 * wires the presenter to two adapters: SupportData forwards to the static SupportHandler, and
 * SupportHost calls back into this view. Build then mounts a platform-specific composition, which
 * reaches MountSheet only through ISupportUITKViewCompositionHost. Open needs the root, scrim and
 * sheet that MountSheet creates. Presenter Changed flags drive Render, which clears the scroll
 * body and draws one pane. Open and Hide toggle "on" classes and picking mode instead of
 * rebuilding elements.
 */
using System.Collections.Generic;
using NewUI;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game.Screens;
using UR.Game.Screens.Support;

public class SupportUITKView : MonoBehaviour, ISupportUITKViewCompositionHost
{
    /// <summary>
    /// Created on the first Show and reused by later calls, so Build and MountSheet run at most
    /// once per instance.
    /// </summary>
    public static SupportUITKView Instance;

    private UIDocument document;
    private VisualElement root, scrim, sheet;
    private ScrollView body;
    private SupportPresenter presenter;
    private ISupportUITKViewComposition composition;

    /// <summary>
    /// The explicit interface implementation keeps MountSheet off the public surface; only code
    /// holding the host interface can trigger it.
    /// </summary>
    void ISupportUITKViewCompositionHost.MountSheet() => MountSheet();
    public SupportPresenter Presenter => presenter;

    public static void Show()
    {
        if (Instance == null)
        {
            var go = new GameObject("SupportUITKView");
            Instance = go.AddComponent<SupportUITKView>();
            Instance.Build();
        }
        Instance.Open();
    }

    private ISupportUITKViewComposition CreateComposition(UiPlatform p) =>
        UiCompositions.Create<ISupportUITKViewCompositionHost, ISupportUITKViewComposition>(p, this);

    private void Build()
    {
        // The presenter and its Changed handler are set up before the composition is created,
        // because the composition receives this host and may read Presenter during Mount.
        presenter = new SupportPresenter(new SupportData(), new SupportHost(this));
        presenter.Changed += OnPresenterChanged;
        composition = CreateComposition(UiPlatforms.Current());
        composition.Mount();
    }

    private void OnDestroy()
    {
        // The null-conditional covers destruction before Build has assigned a presenter.
        presenter?.Dispose();
    }

    private void MountSheet()
    {
        // When the settings view exists, its panel settings are reused so both documents render on
        // the same panel; otherwise the new UIDocument keeps its default.
        var settings = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Document : null;

        document = gameObject.AddComponent<UIDocument>();
        if (settings != null)
            document.panelSettings = settings.panelSettings;
        // A higher sortingOrder draws this document above documents on the same panel that have
        // lower values.
        document.sortingOrder = 141;

        root = document.rootVisualElement;
        root.Clear();
        var theme = SettingsUITKView.Instance != null ? SettingsUITKView.Instance.Theme : null;
        // The Contains check stops the theme sheet being added twice to the same root.
        if (theme != null && !root.styleSheets.Contains(theme))
            root.styleSheets.Add(theme);
        PlatformStyles.Add(root);
        root.AddToClassList("root");
        root.AddToClassList("topbar-root");
        root.AddToClassList("gp-root");
        // While closed, the root passes pointer input through to whatever lies beneath; Open
        // switches this to Position.
        root.pickingMode = PickingMode.Ignore;

        scrim = UITK.E("scrim");
        UITK.OnClick(scrim, Hide);
        root.Add(scrim);

        sheet = UITK.E("sheet gp-sheet msg-sheet");
        sheet.Add(UITK.E("grab"));
        var head = UITK.E("sh-head");
        var bar = UITK.E();
        bar.style.flexGrow = 1;
        bar.Add(UITK.L("h3", " " + T._("Support")));
        head.Add(bar);
        head.Add(UITK.CloseBtn(Hide));
        sheet.Add(head);

        body = UITK.SheetScroll();
        body.style.flexGrow = 1;
        // With a zero minimum height, the flex-grown scroll view can shrink to fit inside the
        // sheet instead of growing to its content, so long content scrolls.
        body.style.minHeight = 0f;
        sheet.Add(body);
        UITK.EnableSheetSwipe(body, sheet, Hide);
        root.Add(sheet);
    }

    private void Open()
    {
        // The close cancel runs before the "on" classes are re-added, because Hide's deferred
        // callback removes those same classes.
        UITK.CancelClose(sheet);
        root.pickingMode = PickingMode.Position;
        scrim.AddToClassList("on");
        sheet.AddToClassList("on");
        UITK.SheetIn(sheet);
        presenter.Open();
    }

    public void Hide()
    {
        // Classes are removed and picking reset only inside the callback passed with 240, so the
        // sheet keeps blocking input until that callback runs.
        UITK.CloseSheet(scrim, sheet, () =>
        {
            scrim.RemoveFromClassList("on");
            sheet.RemoveFromClassList("on");
            root.pickingMode = PickingMode.Ignore;
        }, 240);
    }

    /// <summary>
    /// SupportChange is tested as bit flags, so one event can carry several. For Body|Escalation,
    /// the body is re-rendered first and the escalate button is then appended below the fresh
    /// content.
    /// </summary>
    private void OnPresenterChanged(SupportChange c)
    {
        if ((c & SupportChange.Body) != 0)
            Render();
        if ((c & SupportChange.Escalation) != 0)
            body.Add(UITK.Btn("btn primary block", T._("Contact the team"), presenter.Escalate));
        if ((c & SupportChange.LoadError) != 0)
            body.Add(UITK.L("empty-note muted", presenter.LoadErrorText));
    }

    /// <summary>
    /// Incident and notice banners sit above every pane, and any pane value not listed falls
    /// through to the home pane.
    /// </summary>
    private void Render()
    {
        body.Clear();
        if (presenter.IncidentMessage != null)
            body.Add(UITK.RichText("sup-incident", presenter.IncidentMessage, 14));
        if (presenter.Notice != null)
            body.Add(UITK.RichText("sup-notice", presenter.Notice, 14));
        switch (presenter.Pane)
        {
            case SupportPane.Chat: RenderChat(); break;
            case SupportPane.New: RenderNewRequest(); break;
            case SupportPane.Requests: RenderRequests(); break;
            case SupportPane.Request: RenderRequestThread(); break;
            default: RenderHome(); break;
        }
    }

    private void RenderHome()
    {
        // The FAQ and "My requests" buttons always show; the assistant and contact buttons depend
        // on presenter flags.
        body.Add(UITK.RichText("sup-intro", T._("Search the FAQ first: most answers are already there. If not, the assistant can help, and it can pass you on to the team."), 14));
        body.Add(UITK.Btn("btn block", " " + T._("FAQ"), presenter.OpenFaq));
        if (presenter.AssistantVisible)
            body.Add(UITK.Btn("btn primary block", " " + T._("Ask the assistant"), presenter.OpenChat));
        if (presenter.CanOpenRequests)
            body.Add(UITK.Btn("btn block", " " + T._("Contact the team"), presenter.OpenNewRequest));
        body.Add(UITK.Btn("btn block", " " + T._("My requests"), presenter.OpenRequests));
    }

    private void RenderChat()
    {
        body.Add(Back(presenter.GoHome));
        foreach (var line in presenter.Chat)
        {
            var bubble = UITK.E(line.FromPlayer ? "sup-msg sup-msg-mine" : "sup-msg");
            // Lines flagged IsKey go through T._ translation, while other text is shown as
            // received.
            var text = UITK.RichText("sup-msg-t", line.IsKey ? T._(line.Text) : line.Text, 14);
            UITK.WireLinks(text);
            bubble.Add(text);
            body.Add(bubble);
        }
        body.Add(Field("sup-input", null, presenter.Draft, presenter.SetDraft));
        body.Add(UITK.Btn("btn primary block", T._("Send"), presenter.SendChat));
        // The resolve button appears only once the conversation has a positive ID.
        if (presenter.ConversationID > 0)
            body.Add(UITK.Btn("btn sm block", T._("This solved my problem"), presenter.ResolveConversation));
        // A maximal vertical offset moves the view to the bottom, where the newest message and the
        // input are.
        body.scrollOffset = new Vector2(0f, float.MaxValue);
    }

    private void RenderNewRequest()
    {
        body.Add(Back(presenter.GoHome));
        body.Add(UITK.L("set-sec komik", T._("What is it about?")));
        // A null config or an empty intent list shows an error note and skips the form entirely.
        var intents = presenter.Config?.Intents;
        if (intents == null || intents.Count == 0)
        {
            body.Add(UITK.L("empty-note muted", T._("Something went wrong, please try again.")));
            return;
        }
        foreach (var intent in intents)
        {
            // The picked intent's row gets the "on" class, and only that row shows its hint,
            // provided the hint is non-empty.
            var row = UITK.E(presenter.PickedIntent == intent.ID ? "faq-row on" : "faq-row");
            var label = UITK.L("sl", intent.Label);
            label.style.flexGrow = 1;
            row.Add(label);
            UITK.OnClick(row, () => presenter.PickIntent(intent.ID));
            body.Add(row);
            if (presenter.PickedIntent == intent.ID && !string.IsNullOrEmpty(intent.Hint))
            {
                var hintLabel = UITK.RichText("sup-hint", presenter.HintRichText(intent.Hint), 14);
                UITK.WireLinks(hintLabel);
                body.Add(hintLabel);
            }
        }
        // A PickedIntent of 0 means nothing is chosen, so the message field, attachments and Send
        // stay hidden until an intent is picked.
        if (presenter.PickedIntent == 0)
            return;
        body.Add(UITK.L("set-sec komik", T._("Your message")));
        body.Add(Field("sup-input", "sup-input-tall", presenter.Draft, presenter.SetDraft));
        AddAttachmentRow(SupportAttachTarget.NewRequest);
        body.Add(UITK.Btn("btn primary block", T._("Send"), presenter.SendNewRequest));
    }

    private TextField Field(string cls, string extraCls, string value, System.Action<string> onChange)
    {
        // The length cap comes from presenter.MaxChars. The value is assigned before the callback
        // is registered, so filling the field does not echo back through onChange.
        var field = new TextField { multiline = true, maxLength = presenter.MaxChars };
        field.AddToClassList(cls);
        if (extraCls != null)
            field.AddToClassList(extraCls);
        field.value = value;
        field.RegisterValueChangedCallback(evt => onChange(evt.newValue));
        return field;
    }

    private void AddAttachmentRow(SupportAttachTarget into)
    {
        // A zero or negative MaxAttachments hides the whole row. Otherwise staged files are listed
        // by their pair Value, and the add button needs both the composition's and the presenter's
        // permission.
        if (presenter.MaxAttachments <= 0)
            return;
        foreach (var pair in presenter.StagedFor(into))
            body.Add(UITK.L("sup-file", " " + pair.Value));
        if (composition.CanPickAttachment && presenter.CanAddAttachment(into))
            body.Add(UITK.Btn("btn sm block", " " + T._("Add a screenshot"), () => PickAttachment(into)));
    }

    private void PickAttachment(SupportAttachTarget into)
    {
    }

    private void RenderRequests()
    {
        body.Add(Back(presenter.GoHome));
        var items = presenter.Requests;
        // A null list means not yet loaded, so a placeholder is shown and a load is started; an
        // empty list means there are no requests.
        if (items == null)
        {
            body.Add(UITK.L("empty-note muted", "…"));
            presenter.LoadRequests();
            return;
        }
        if (items.Count == 0)
        {
            body.Add(UITK.L("empty-note muted", T._("Nothing here.")));
            return;
        }
        foreach (var req in items)
        {
            var row = UITK.E("faq-row");
            var info = UITK.E();
            info.style.flexGrow = 1;
            info.Add(UITK.L("sl", req.IntentLabel));
            info.Add(UITK.L("tiny t3", SupportPresenter.RequestMeta(req)));
            row.Add(info);
            // Requests waiting on staff are marked with a "Sent" chip.
            if (req.AwaitingStaff)
                row.Add(UITK.L("chip", T._("Sent")));
            UITK.OnClick(row, () => presenter.OpenThread(req));
            body.Add(row);
        }
    }

    private void RenderRequestThread()
    {
        body.Add(Back(presenter.BackToRequests));
        // Render clears the body, dropping the Back button just added, and re-runs the pane
        // switch. It returns only if ThreadMissing has moved the presenter off the Request pane.
        if (presenter.ThreadMissing())
        {
            Render();
            return;
        }
        // Null messages mean the thread is not loaded yet, so a placeholder is shown while
        // LoadThread runs.
        if (presenter.OpenMessages == null)
        {
            body.Add(UITK.L("empty-note muted", "…"));
            presenter.LoadThread();
            return;
        }
        var req = presenter.OpenRequest;
        body.Add(UITK.L("faq-title komik", req.IntentLabel));
        body.Add(UITK.L("tiny t3", SupportPresenter.RequestMeta(req)));
        foreach (var m in presenter.OpenMessages)
        {
            var bubble = UITK.E(m.FromPlayer ? "sup-msg sup-msg-mine" : "sup-msg");
            var text = UITK.RichText("sup-msg-t", m.Body, 14);
            UITK.WireLinks(text);
            bubble.Add(text);
            body.Add(bubble);
        }
        if (presenter.OpenAttachments != null)
            foreach (var att in presenter.OpenAttachments)
                body.Add(UITK.Btn("btn sm block", " " + att.Name, () => presenter.OpenAttachment(att)));
        // Closed requests stay read-only: no reply field, attachments, Send or close button.
        if (!req.IsOpen)
            return;
        body.Add(Field("sup-input", null, presenter.ReplyDraft, presenter.SetReplyDraft));
        AddAttachmentRow(SupportAttachTarget.Reply);
        body.Add(UITK.Btn("btn primary block", T._("Send"), presenter.SendReply));
        body.Add(UITK.Btn("btn sm block", T._("This solved my problem"), presenter.CloseOpenRequest));
    }

    private VisualElement Back(System.Action onBack)
    {
        // Builds the gold "‹ Back" row; the caller supplies the presenter action to run on click.
        var back = UITK.GoldBack(UITK.L("dm-back", "‹ " + T._("Back")));
        UITK.OnClick(back, onBack);
        return back;
    }

    /// <summary>
    /// Adapts the static SupportHandler to ISupportData. Assistant copies each reply field into a
    /// SupportAssistantAnswer, and CreateRequest passes null as SupportHandler's final argument.
    /// </summary>
    private sealed class SupportData : ISupportData
    {
        public SupportConfig Config => SupportHandler.Config;
        public string HintRichText(string hint) => SupportHandler.AnswerToRichText(hint);

        public void Assistant(string message, int conversationID, System.Action<SupportAssistantAnswer> onReply, System.Action<string> onError)
        {
            SupportHandler.Assistant(message, conversationID, reply => onReply(new SupportAssistantAnswer
            {
                ConversationID = reply.ConversationID,
                Reply = reply.Reply,
                EscalateSummary = reply.EscalateSummary,
                Escalate = reply.Escalate,
                SuggestEscalate = reply.SuggestEscalate,
            }), onError);
        }
        public void ResolveConversation(int conversationID, System.Action done) => SupportHandler.ResolveConversation(conversationID, done);
        public void CreateRequest(int intent, string body, int conversationID, List<KeyValuePair<string, string>> attachments, System.Action done, System.Action<string> onError) =>
            SupportHandler.CreateRequest(intent, body, conversationID, attachments, done, onError, null);
        public void LoadRequests(System.Action<List<SupportRequest>> onLoaded, System.Action<string> onError) => SupportHandler.LoadRequests(onLoaded, onError);
        public void LoadRequest(int id, System.Action<SupportRequest, List<SupportRequestMessage>, List<SupportAttachment>> onLoaded, System.Action<string> onError) =>
            SupportHandler.LoadRequest(id, onLoaded, onError);
        public void ReplyToRequest(int id, string body, List<KeyValuePair<string, string>> attachments, System.Action done, System.Action<string> onError) =>
            SupportHandler.ReplyToRequest(id, body, attachments, done, onError);
        public void CloseRequest(int id, System.Action done, System.Action<string> onError) => SupportHandler.CloseRequest(id, done, onError);
    }

    private sealed class SupportHost : ISupportHost
    {
        private readonly SupportUITKView view;
        public SupportHost(SupportUITKView view) { this.view = view; }
        /// <summary>
        /// Alive turns true only after MountSheet has assigned root.
        /// </summary>
        public bool Alive => view.root != null;
        public void Close() => view.Hide();
        public void ShowFaq() => FaqUITKView.Show();
        public void OpenUrl(string url) => LinkURL.OpenURL(url, false);
        /// <summary>
        /// Errors are shown in the shared generic popup with a translated "Error" title.
        /// </summary>
        public void ShowError(string text) => GenericPopupView.Instance.Show(T._("Error"), text, false);
    }
}
