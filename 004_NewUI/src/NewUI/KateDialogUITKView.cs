/*
 * Shows Kate's dialog with UI Toolkit, while a KateDialogPresenter holds the dialog state. Awake
 * creates the presenter, passing a KateHost adapter to game services, and picks a platform
 * composition. Start waits for the document root, then the composition builds the tree through the
 * host interface steps. After that, each presenter Changed event carries KateChange flags, and
 * OnPresenterChanged updates the matching parts: the call card, chat opening, the typing row,
 * transcript bubbles, the answer bar, scrolling and closing. Kate's head flipbook plays while she
 * types and stops after a quiet delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Bootstrap;
using UR.Game;
using UR.Game.Screens;
using UR.Game.Screens.KateDialog;
using Label = UnityEngine.UIElements.Label;

namespace NewUI
{
    public class KateDialogUITKView : MonoBehaviour, IKateDialogUITKViewCompositionHost
    {
        /// <summary>
        /// Assigned in Awake to whichever instance woke last; nothing here clears it.
        /// </summary>
        public static KateDialogUITKView Instance;

        [Header("UI Toolkit")]
        [SerializeField] UIDocument document;
        [SerializeField] StyleSheet themeStyleSheet;
        [Header("Kate")]
        [SerializeField] Sprite katePortrait;

        /// <summary>
        /// These are assigned only by the build steps the composition calls; code further down uses
        /// them once built is set.
        /// </summary>
        VisualElement root, callOverlay, chat, chatScrim, body, answerBar, typing;
        ScrollView chatScroll;
        Label answerBtn, answerLbl;
        /// <summary>
        /// Guards ShowCall: calls made before Build are dropped, not queued.
        /// </summary>
        bool built;
        /// <summary>
        /// Each stays null when KateTalk has no frames, which is why they are used with ?. calls.
        /// </summary>
        KateTalk.Flipbook callTalk, headTalk;
        /// <summary>
        /// Pending one-shot that quiets Kate 1400 ms after her latest line; a new line pauses it
        /// and schedules a fresh one.
        /// </summary>
        IVisualElementScheduledItem headQuiet;

        /// <summary>
        /// Filled by the first successful avatar download and reused for every later player bubble.
        /// </summary>
        Sprite playerAvatarSprite;
        /// <summary>
        /// Number of transcript lines already shown as bubbles; RenderTranscript appends from this
        /// index.
        /// </summary>
        int renderedLines;

        IKateDialogUITKViewComposition composition;
        KateDialogPresenter presenter;

        /// <summary>
        /// The explicit interface members let the composition reach private fields and build steps
        /// without exposing them on the public type.
        /// </summary>
        VisualElement IKateDialogUITKViewCompositionHost.Root => root;
        VisualElement IKateDialogUITKViewCompositionHost.Chat { get => chat; set => chat = value; }
        ScrollView IKateDialogUITKViewCompositionHost.ChatScroll => chatScroll;
        void IKateDialogUITKViewCompositionHost.MountRoot() { MountRoot(); }
        void IKateDialogUITKViewCompositionHost.AddCallOverlay() { AddCallOverlay(); }
        void IKateDialogUITKViewCompositionHost.AddScrim() { AddScrim(); }
        void IKateDialogUITKViewCompositionHost.FillChat() { FillChat(); }
        void IKateDialogUITKViewCompositionHost.Hide() { Hide(); }

        public KateDialogPresenter Presenter => presenter;

        void Awake()
        {
            Instance = this;
            // The presenter and its Changed subscription are created before the composition, so
            // every event raised after Awake reaches OnPresenterChanged.
            presenter = new KateDialogPresenter(new KateHost(this));
            Presenter.Changed += OnPresenterChanged;
            composition = CreateComposition(UiPlatforms.Current());
        }

        void OnDestroy() { Presenter?.Dispose(); }

        IKateDialogUITKViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<IKateDialogUITKViewCompositionHost, IKateDialogUITKViewComposition>(p, this);

        IEnumerator Start()
        {
            // Polls once per frame until the document is assigned and has a root element.
            while (document == null || document.rootVisualElement == null) { yield return null; }

            Build();
        }

        void Build()
        {
            root = document.rootVisualElement;
            // The composition chooses which build steps run and in what order; built becomes true
            // only after it returns.
            composition.Mount();
            built = true;
        }

        void MountRoot()
        {
            // Clearing first keeps a rebuild from duplicating elements, and the Contains check
            // keeps the theme sheet from being added twice.
            root.Clear();
            if (themeStyleSheet != null)
            {
                if (!root.styleSheets.Contains(themeStyleSheet)) { root.styleSheets.Add(themeStyleSheet); }
            }
            PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("kdlg-root");
            // The root starts hidden and lets clicks pass through until a Call change shows it.
            root.pickingMode = PickingMode.Ignore;
            root.style.display = DisplayStyle.None;
        }

        void AddCallOverlay()
        {
            callOverlay = UITK.E("kdlg-call");
            VisualElement card = UITK.E("kdlg-call-card");
            card.Add(KatePortrait("kdlg-call-av", out callTalk));
            card.Add(UITK.L("kdlg-call-name komik", "Kate"));
            card.Add(UITK.L("kdlg-call-sub tiny muted", T._("is calling you...")));
            // This local shadows the answerBtn field; the field holds the chat answer label
            // created in FillChat.
            Label answerBtn = UITK.Btn("btn primary kdlg-call-btn", "\uf095 " + T._("Answer"), Presenter.AnswerCall);
            card.Add(answerBtn);
            callOverlay.Add(card);
            root.Add(callOverlay);
        }

        void AddScrim()
        {
            chatScrim = UITK.E("scrim kdlg-scrim");
            // Tapping outside the sheet asks the presenter to hide.
            UITK.OnClick(chatScrim, Hide);
            root.Add(chatScrim);
        }

        void FillChat()
        {
            chat.Add(UITK.E("grab"));

            VisualElement head = UITK.E("kdlg-head");
            head.Add(KatePortrait("kdlg-head-av", out headTalk));
            head.Add(UITK.L("kdlg-head-name komik", "Kate"));
            Label close = UITK.Btn("sh-close kdlg-close", "\uf00d", Hide);
            head.Add(close);
            chat.Add(head);

            ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("kdlg-body");
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(scroll);
            // Bubbles go into the scroll view's content container; ScrollToBottom reads its
            // height.
            body = scroll.contentContainer;
            chat.Add(scroll);
            chatScroll = scroll;

            // The typing row is built once and kept detached; OnPresenterChanged attaches and
            // removes it.
            typing = UITK.E("kdlg-msg");
            VisualElement tb = UITK.E("kdlg-bubble kate kdlg-typing");
            for (int i = 0; i < 3; i++) { tb.Add(UITK.E("kdlg-dot")); }
            // Toggling the class every 400 ms gives an 800 ms pulse cycle.
            tb.schedule.Execute(() => tb.ToggleInClassList("pulse")).Every(400);
            typing.Add(tb);

            answerBar = UITK.E("kdlg-answerbar");
            answerBtn = new Label("");
            answerBtn.AddToClassList("kdlg-answer");
            // answerLbl and answerBtn point to the same label, so text and enabled state go to one
            // element.
            answerLbl = answerBtn;
            UITK.ApplyGoldRelief(answerBtn);
            answerBtn.RegisterCallback<ClickEvent>(_ => Presenter.Answer());
            answerBar.Add(answerBtn);
            chat.Add(answerBar);
        }

        /// <summary>
        /// Message-bubble portraits discard their flipbook, so they keep its first frame and never
        /// animate.
        /// </summary>
        VisualElement KatePortrait(string cls) => KatePortrait(cls, out _);

        /// <summary>
        /// Fallback order: an animated flipbook if frames exist, otherwise the static katePortrait
        /// sprite, otherwise a "K" letter. talk is non-null only in the first case.
        /// </summary>
        VisualElement KatePortrait(string cls, out KateTalk.Flipbook talk)
        {
            VisualElement av = UITK.E(cls);
            talk = null;
            if (KateTalk.Frames().Count > 0)
            {
                av.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                talk = new KateTalk.Flipbook(av);
            }
            else if (katePortrait != null)
            {
                av.style.backgroundImage = new StyleBackground(katePortrait);
                av.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            }
            else { av.Add(UITK.L("kdlg-av-fallback", "K")); }
            return av;
        }

        VisualElement PlayerPortrait(string cls)
        {
            VisualElement av = UITK.E(cls);
            string url = Presenter.PlayerPictureUrl;
            string name = Presenter.PlayerNameOrNull;
            // Order: the cached sprite; otherwise a download when a URL exists; otherwise the
            // name's first letter, or "?" when there is no name.
            if (playerAvatarSprite != null) { av.style.backgroundImage = new StyleBackground(playerAvatarSprite); }
            else if (!string.IsNullOrEmpty(url))
            {
                // The loader needs a uGUI Image as its target; that Image is disabled so it is
                // never drawn.
                var host = new GameObject("kdlg-avloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image)).transform;
                host.SetParent(transform, false);
                var img = host.GetComponent<UnityEngine.UI.Image>(); img.enabled = false;
                ImageAPI.LoadImage(gameObject, url, img, () => {
                    // The sprite is cached whenever it arrives, but this element is updated only
                    // while it is still attached to a panel.
                    if (img != null && img.sprite != null) { playerAvatarSprite = img.sprite; if (av != null && av.panel != null) { av.style.backgroundImage = new StyleBackground(img.sprite); } }
                }, true);
            }
            else { av.Add(UITK.L("kdlg-av-fallback", !string.IsNullOrEmpty(name) ? name.Substring(0, 1) : "?")); }
            return av;
        }

        public void ShowCall(bool isYearlyRecap, bool skipCall, List<string> textToShow = null, List<string> answersToShow = null, global::PassHighlight highlight = global::PassHighlight.NONE, global::PassTask.CATEGORY passTaskCategoryForTransition = global::PassTask.CATEGORY.NONE, bool shouldShowMicrochip = false)
        {
            if (!built) { return; }
            // The enums are passed to the presenter as plain ints.
            Presenter.ShowCall(isYearlyRecap, skipCall, textToShow, answersToShow, (int)highlight, (int)passTaskCategoryForTransition, shouldShowMicrochip);
        }

        public bool HasYearlyRecap => Presenter != null && Presenter.HasYearlyRecap;
        public void Hide() { Presenter.Hide(); }

        void OnPresenterChanged(KateChange c)
        {
            // Flags are checked in a fixed order, and one event may carry several. For example,
            // Typing|Transcript|Scroll attaches the typing row, appends the new bubbles, then
            // scrolls.
            if ((c & KateChange.Call) != 0)
            {
                root.pickingMode = PickingMode.Position;
                root.style.display = DisplayStyle.Flex;
                if (Presenter.CallVisible)
                {
                    // While the call card is up, the chat sheet is hidden.
                    chat.style.display = DisplayStyle.None;
                    callOverlay.style.display = DisplayStyle.Flex;
                    callTalk?.Play();
                }
                else
                {
                    callTalk?.Stop();
                    callOverlay.style.display = DisplayStyle.None;
                }
            }
            if ((c & KateChange.ChatOpened) != 0)
            {
                // Each chat opening starts from an empty body before the composition's entry
                // animation.
                ClearMessages();
                chat.style.display = DisplayStyle.Flex;
                UITK.CancelClose(chat);
                chatScrim.AddToClassList("on");
                composition.AnimateIn();
            }
            if ((c & KateChange.Typing) != 0)
            {
                if (Presenter.Typing)
                {
                    // Adding an element moves it from its old place, so the typing row always ends
                    // up last in the body.
                    body.Add(typing);
                    KateTalks();
                }
                else if (typing.parent != null) { typing.RemoveFromHierarchy(); }
            }
            if ((c & KateChange.Transcript) != 0) { RenderTranscript(); }
            if ((c & KateChange.Answer) != 0)
            {
                answerBar.style.display = Presenter.AnswerVisible ? DisplayStyle.Flex : DisplayStyle.None;
                answerBtn.SetEnabled(Presenter.AnswerEnabled);
                // The answer text is localized through T._ only when the presenter marks it as a
                // key.
                answerLbl.text = Presenter.AnswerIsKey ? T._(Presenter.AnswerText) : Presenter.AnswerText;
            }
            if ((c & KateChange.Scroll) != 0) { ScrollToBottom(); }
            if ((c & KateChange.Closing) != 0)
            {
                // The close animation gets the presenter's FinishHide as its completion; the view
                // resets later, when a Hidden change arrives.
                UITK.CloseSheet(chatScrim, chat, Presenter.FinishHide);
            }
            if ((c & KateChange.Hidden) != 0) { FinishHide(); }
        }

        /// <summary>
        /// Restores the hidden state: the root is not shown and ignores clicks, the call card and
        /// chat are hidden, Kate is quiet and the messages are cleared.
        /// </summary>
        void FinishHide()
        {
            root.pickingMode = PickingMode.Ignore;
            root.style.display = DisplayStyle.None;
            chat.style.display = DisplayStyle.None;
            chatScrim.RemoveFromClassList("on");
            callOverlay.style.display = DisplayStyle.None;
            callTalk?.Stop();
            KateQuiet();
            ClearMessages();
        }

        void ClearMessages()
        {
            if (typing.parent != null) { typing.RemoveFromHierarchy(); }
            body.Clear();
            renderedLines = 0;
        }

        void RenderTranscript()
        {
            IReadOnlyList<KateLine> t = Presenter.Transcript;
            // A transcript shorter than what is shown means it was reset. For example, with 5
            // shown and 2 now, the body is cleared and both lines are drawn again.
            if (t.Count < renderedLines) { ClearMessages(); }
            while (renderedLines < t.Count)
            {
                KateLine line = t[renderedLines];
                AddBubble(line);
                if (!line.Me)
                {
                    // Each Kate line restarts the quiet timer. Lines at 0 ms and 1000 ms quiet her
                    // at about 2400 ms.
                    headQuiet?.Pause();
                    headQuiet = UITK.Once(chat, KateQuiet, 1400);
                }
                renderedLines++;
            }
        }

        void AddBubble(KateLine line)
        {
            bool me = line.Me;
            VisualElement msg = UITK.E(me ? "kdlg-msg me" : "kdlg-msg");
            if (!me) { msg.Add(KatePortrait("kdlg-msg-av")); }
            VisualElement bubble = UITK.E(me ? "kdlg-bubble me" : "kdlg-bubble kate");
            bubble.Add(UITK.L("kdlg-sender tiny", line.Sender));
            if (!string.IsNullOrEmpty(line.Title)) { bubble.Add(UITK.L("kdlg-title komik", line.Title)); }
            if (!string.IsNullOrEmpty(line.Text)) { bubble.Add(UITK.LinkedRichText("kdlg-text", Presenter.ResolveText(line.TextIsKey ? T._(line.Text) : line.Text))); }
            msg.Add(bubble);
            if (me) { msg.Add(PlayerPortrait("kdlg-msg-av kdlg-msg-av-me")); }
            body.Add(msg);
            // The bubble starts at zero scale and is set to full size in a callback scheduled
            // through UITK.Once, not in the same step.
            bubble.style.scale = new StyleScale(new Scale(new Vector3(0f, 0f, 1f)));
            UITK.Once(bubble, () => bubble.style.scale = new StyleScale(new Scale(Vector3.one)));
        }

        void KateTalks() { headQuiet?.Pause(); headTalk?.Play(); }
        /// <summary>
        /// Besides stopping the head flipbook, this tells the presenter Kate rests.
        /// </summary>
        void KateQuiet() { Presenter.KateRests(); headQuiet?.Pause(); headTalk?.Stop(); }

        void ScrollToBottom()
        {
            UITK.Once(body, () =>
            {
                // body is the scroll view's content container, so its direct parent is tried first
                // and an ancestor search is the fallback.
                var sv = (body.parent as ScrollView) ?? body.GetFirstAncestorOfType<ScrollView>();
                // Setting the offset to the content height targets the bottom; the height is read
                // when the scheduled callback runs.
                if (sv != null) { sv.scrollOffset = new Vector2(0f, body.layout.height); }
            });
        }

        /// <summary>
        /// Adapter through which the presenter reaches game singletons, the network API, save data,
        /// sounds and coroutines.
        /// </summary>
        sealed class KateHost : IKateDialogHost
        {
            readonly KateDialogUITKView view;
            public KateHost(KateDialogUITKView view) { this.view = view; }

            /// <summary>
            /// Null when there is no player manager; PlayerName and PlayerPictureUrl then return
            /// null.
            /// </summary>
            static global::Player Me => global::PlayerMng.Instance != null ? global::PlayerMng.Instance.Player : null;
            public string PlayerName => Me?.Name;
            public string PlayerPictureUrl => Me?.PictureURL;
            public long PlayerId => global::PlayerMng.Instance.Player.ID;

            public void FetchYearlyRecap(Action<List<KateMessage>> done)
            {
                global::API.DoSingleApiCall(new global::APICall("general.yearlyRecap", null,
                    (data, errors) =>
                    {
                        // On errors, done is not called at all, so the presenter gets no callback.
                        if (errors != null && errors.HasErrors()) { return; }
                        List<KateMessage> messages = new List<KateMessage>();
                        // A missing or non-list messagesList still calls done, with an empty list.
                        var raw = data.Get("messagesList") as List<object>;
                        if (raw != null)
                        {
                            foreach (object o in raw)
                            {
                                global::YearlyRecapMessage m = new global::YearlyRecapMessage(new global::Data(o));
                                messages.Add(new KateMessage(m.Title, m.Text));
                            }
                        }
                        done(messages);
                    }));
            }

            public void SetPassTaskCategoryForTransition(int category) { ClintCityPassView.Instance.PassTaskCategoryForTransition = (global::PassTask.CATEGORY)category; }
            public void PlaySfx(string name) { SoundMng.Instance.PlaySFX(name); }
            public void Tap(KateTap tap) { global::Telemetry.Tap(tap == KateTap.Skip ? "kate_skip" : "kate_next"); }
            public void MarkYearlyRecapSeen()
            {
                global::SaveHandler.SetValue("YEARLY_RECAP_SHOWN", true);
                if (GenericFXsUI.Instance != null) { GenericFXsUI.Instance.ShowConfettisParticles(); }
            }
            public int Random(int maxExclusive) { return UnityEngine.Random.Range(0, maxExclusive); }
            /// <summary>
            /// Delays run as a coroutine on the view, so they stop if its GameObject is destroyed
            /// or deactivated.
            /// </summary>
            public void After(float seconds, Action then) { view.StartCoroutine(Wait(seconds, then)); }
            static IEnumerator Wait(float seconds, Action then) { yield return new WaitForSeconds(seconds); then(); }
            public bool HomeAvailable => global::HomeScene.Instance != null;
            public void SetHomeHighlight(int highlight)
            {
                // The value 25 is sent to the onboarding fight tutorial instead of being set as a
                // home highlight.
                if (highlight == 25)
                {
                    if (global::OnboardingMng.Instance != null) { global::OnboardingMng.Instance.FightTutorial(); }
                    return;
                }
                global::HomeScene.Instance.HomeView.CurrentHighlight = (global::PassHighlight)highlight;
            }
            public void ShowMicrochip() { global::HomeScene.Instance.HomeView.ShowMicrochip(); }
        }
    }
}
