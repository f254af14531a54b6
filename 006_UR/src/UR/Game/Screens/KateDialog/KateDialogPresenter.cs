/*
 * Runs a scripted chat with Kate: an optional incoming-call screen, then a transcript where Kate's
 * queued messages appear one at a time, each followed by a reply button for the player. Messages
 * come either from a yearly recap, fetched once from the host and cached, or from text lines
 * passed to ShowCall. StartNext chains timed steps through host.After. Each step carries the
 * sequence value current when its chain began and is dropped once Hide, Dispose or a newer
 * StartNext moves that value on. Closing has two phases: Hide asks the view to animate out while
 * the chat is open, and FinishHide does the teardown, then may set the home highlight and show the
 * microchip.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.KateDialog
{
    public sealed class KateDialogPresenter : IDisposable
    {
        public const string KateName = "Kate";

        /// <summary>
        /// Stock reply keys; RandomAnswer indexes this array with host.Random(6).
        /// </summary>
        public static readonly string[] PossibleAnswerKeys = new[]
        {
            T._TAG("So cool"),
            T._TAG("Nice to read that Kate !"),
            T._TAG("Oh !"),
            T._TAG("That's neat indeed"),
            T._TAG("Yey !"),
            T._TAG("Thanks"),
        };

        readonly IKateDialogHost host;
        readonly List<KateLine> transcript = new();

        /// <summary>
        /// Null means the recap has not been fetched; an empty list means it was fetched and there
        /// is nothing to show.
        /// </summary>
        List<KateMessage> recapCache;
        /// <summary>
        /// Messages still to be typed by Kate; null until a chat first opens.
        /// </summary>
        List<KateMessage> queue;
        List<string> textToShow;
        List<string> answersToShow;

        /// <summary>
        /// True until the first reply is picked; it shortens the first recap delay and selects the
        /// greeting reply.
        /// </summary>
        bool isFirstMessage;
        /// <summary>
        /// Generation counter; bumping it cancels every pending Step.
        /// </summary>
        int sequence;
        /// <summary>
        /// Set when the closing answer is pressed; it blocks further Answer presses until
        /// FinishHide or the next ShowCall clears it.
        /// </summary>
        bool closing;
        public bool Visible { get; private set; }
        public bool CallVisible { get; private set; }
        public bool ChatVisible { get; private set; }
        public bool IsYearlyRecap { get; private set; }
        public bool Typing { get; private set; }
        public bool KateTalking { get; private set; }
        public bool AnswerVisible { get; private set; }
        public bool AnswerEnabled { get; private set; }
        public string AnswerText { get; private set; } = "";
        public bool AnswerIsKey { get; private set; }
        public bool AnswerCloses { get; private set; }
        public int Highlight { get; private set; }
        public bool ShowMicrochipAfter { get; private set; }

        public IReadOnlyList<KateLine> Transcript => transcript;

        public string PlayerPictureUrl => host.PlayerPictureUrl;

        public string PlayerNameOrNull => host.PlayerName;

        public bool HasYearlyRecap => recapCache is { Count: > 0 };

        public int Queued => queue?.Count ?? 0;

        public event Action<KateChange> Changed;

        public KateDialogPresenter(IKateDialogHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public void ShowCall(bool isYearlyRecap, bool skipCall, List<string> textToShow = null,
            List<string> answersToShow = null, int highlight = 0, int passTaskCategoryForTransition = 0,
            bool shouldShowMicrochip = false)
        {
            // The first recap request only fetches. The callback re-enters ShowCall only when the
            // list is non-empty, keeping skipCall but resetting highlight, pass-task category and
            // microchip.
            if (isYearlyRecap && recapCache == null)
            {
                host.FetchYearlyRecap(list =>
                {
                    recapCache = list ?? new List<KateMessage>();
                    if (recapCache.Count > 0)
                        ShowCall(true, skipCall, null, null, 0, 0, false);
                });

                return;
            }

            if (isYearlyRecap && recapCache.Count == 0)
                return;

            IsYearlyRecap = isYearlyRecap;
            host.SetPassTaskCategoryForTransition(passTaskCategoryForTransition);
            // The lists are copied because PickAnswer removes from answersToShow, and the caller's
            // lists must stay untouched.
            this.textToShow = textToShow != null ? new List<string>(textToShow) : null;
            this.answersToShow = answersToShow != null ? new List<string>(answersToShow) : null;
            Highlight = highlight;
            ShowMicrochipAfter = shouldShowMicrochip;
            closing = false;

            Visible = true;
            ChatVisible = false;

            // Skipping the call still raises Call so the view hides the call screen before the
            // chat opens.
            if (skipCall)
            {
                CallVisible = false;
                Raise(KateChange.Call);
                OpenChat();
                return;
            }

            CallVisible = true;
            Raise(KateChange.Call);
            host.PlaySfx("kate_call");
        }

        public void AnswerCall()
        {
            CallVisible = false;
            Raise(KateChange.Call);
            OpenChat();
        }

        void OpenChat()
        {
            transcript.Clear();
            Typing = false;
            AnswerCloses = false;
            ChatVisible = true;
            AnswerVisible = false;
            SetAnswer("", false);

            Raise(KateChange.ChatOpened | KateChange.Transcript | KateChange.Answer);

            if (IsYearlyRecap)
            {
                // The cache is copied so that consuming the queue leaves the recap available to
                // replay.
                queue = new List<KateMessage>(recapCache);
            }
            else
            {
                // A non-recap chat with no text closes as soon as it opens.
                if (textToShow == null) { Hide(); return; }

                queue = new List<KateMessage>();
                foreach (var t in textToShow)
                    queue.Add(new KateMessage("", t));
            }

            isFirstMessage = true;
            StartNext();
        }

        public void Hide()
        {
            // Closing with lines still queued counts as a skip.
            if (queue != null && queue.Count > 0)
                host.Tap(KateTap.Skip);

            // Cancels the steps still pending from StartNext.
            sequence++;

            // While the chat is open, the teardown waits for the view to call FinishHide.
            if (ChatVisible)
            {
                Raise(KateChange.Closing);
                return;
            }

            FinishHide();
        }

        /// <summary>The real teardown, fired by the view once its closing
        /// animation ends (or at once when there is no chat to animate).</summary>
        public void FinishHide()
        {
            closing = false;
            Visible = false;
            ChatVisible = false;
            CallVisible = false;
            Typing = false;
            KateTalking = false;
            transcript.Clear();

            Raise(KateChange.Hidden);

            if (host.HomeAvailable)
            {
                host.SetHomeHighlight(Highlight);
                if (ShowMicrochipAfter)
                {
                    ShowMicrochipAfter = false;
                    host.ShowMicrochip();
                }
            }
        }

        public void KateRests() => KateTalking = false;

        public void Answer()
        {
            // Presses are ignored while hidden or once closing has begun.
            if (!Visible || closing)
                return;

            // The queue is empty at this point, so Hide sends no skip tap.
            if (AnswerCloses)
            {
                AnswerCloses = false;
                closing = true;
                Hide();
                return;
            }

            host.Tap(KateTap.Next);
            AnswerEnabled = false;

            transcript.Add(new KateLine
            {
                Me = true,
                Sender = host.PlayerName,
                Text = AnswerText,
                TextIsKey = AnswerIsKey,
            });

            Raise(KateChange.Transcript | KateChange.Answer);
            host.PlaySfx("chat_pop");
            Raise(KateChange.Scroll);

            StartNext();
        }

        void StartNext()
        {
            // The chain below checks this value at every step; a later bump abandons it.
            int gen = ++sequence;

            // With the queue used up, the button closes the chat; a highlight of 25 labels it
            // "Let's fight!", any other value "Close".
            if (queue.Count <= 0)
            {
                AnswerCloses = true;
                AnswerVisible = true;
                AnswerEnabled = true;

                SetAnswer(Highlight == 25 ? T._TAG("Let's fight!") : T._TAG("Close"), true);
                Raise(KateChange.Answer);
                return;
            }

            // While Kate types, the button stays visible but disabled and blank.
            AnswerCloses = false;
            AnswerVisible = true;
            AnswerEnabled = false;
            SetAnswer("", false);
            Raise(KateChange.Answer);

            var message = queue[0];
            queue.RemoveAt(0);

            // Delays run: the opening wait (0.1 s for the first recap message, 1 s for later ones,
            // 0.33 s outside a recap), 0.1 s, then typing for 3 s in a recap or 1 s otherwise, 0.1
            // s, then 0.5 s. Outside a recap that is 0.33 + 0.1 + 1 + 0.1 + 0.5 = 2.03 s per
            // message.
            Step(gen, IsYearlyRecap ? (isFirstMessage ? 0.1f : 1f) : 0.33f, () =>
            {
                Typing = true;
                KateTalking = true;
                Raise(KateChange.Typing | KateChange.Scroll);

                Step(gen, 0.1f, () =>
                {
                    Raise(KateChange.Scroll);

                    Step(gen, IsYearlyRecap ? 3f : 1f, () =>
                    {
                        Typing = false;
                        transcript.Add(new KateLine
                        {
                            Sender = KateName,
                            Title = message.Title,
                            Text = message.Text,
                        });
                        Raise(KateChange.Transcript | KateChange.Typing);
                        host.PlaySfx("chat_pop");

                        Step(gen, 0.1f, () =>
                        {
                            Raise(KateChange.Scroll);
                            Step(gen, 0.5f, PickAnswer);
                        });
                    });
                });
            });
        }

        void PickAnswer()
        {
            AnswerEnabled = true;

            // Recap replies: a greeting first, random stock replies in between, and a thank-you on
            // the last line. Reaching the last line marks the recap as seen.
            if (IsYearlyRecap)
            {
                if (isFirstMessage)
                {
                    // A one-message recap is both first and last, so it is marked seen here while
                    // still getting the greeting reply.
                    if (queue.Count <= 0)
                        host.MarkYearlyRecapSeen();
                    SetAnswer(T._TAG("Hi Kate!"), true);
                }
                else if (queue.Count > 0)
                    SetAnswer(RandomAnswer(), true);
                else
                {
                    host.MarkYearlyRecapSeen();
                    SetAnswer(T._TAG("Thank you that was cool!"), true);
                }
            }
            else if (answersToShow != null && answersToShow.Count > 0)
            {
                // Supplied answers are used in order as plain text, not keys; once they run out,
                // stock keys are drawn at random.
                SetAnswer(answersToShow[0], false);
                answersToShow.RemoveAt(0);
            }
            else
            {
                SetAnswer(RandomAnswer(), true);
            }

            isFirstMessage = false;
            Raise(KateChange.Answer);
        }

        string RandomAnswer() => PossibleAnswerKeys[host.Random(PossibleAnswerKeys.Length)];

        public string ResolveText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Every "[ID]" is replaced with the player id; null or empty text is returned as it
            // is.
            return text.Replace("[ID]", host.PlayerId.ToString());
        }

        void Step(int gen, float seconds, Action then)
        {
            // The continuation runs only when sequence still equals the captured gen.
            host.After(seconds, () =>
            {
                if (gen == sequence)
                    then();
            });
        }

        void SetAnswer(string text, bool isKey)
        {
            AnswerText = text ?? "";
            // Empty text is never flagged as a key.
            AnswerIsKey = isKey && !string.IsNullOrEmpty(text);
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("visible=").Append(Visible)
              .Append(";call=").Append(CallVisible)
              .Append(";chat=").Append(ChatVisible)
              .Append(";recap=").Append(IsYearlyRecap)
              .Append(";typing=").Append(Typing)
              .Append(";queued=").Append(Queued);
            sb.Append(";answer=").Append(AnswerVisible ? (AnswerEnabled ? "on:" : "off:") + AnswerText : "-");
            sb.Append(";closes=").Append(AnswerCloses).Append(";lines=");
            foreach (var line in transcript)
                sb.Append(line.Me ? "me:" : "kate:").Append(line.Text).Append('|');
            return sb.ToString();
        }

        void Raise(KateChange c) => Changed?.Invoke(c);

        public void Dispose()
        {
            sequence++; // a queued step may still land; it must not.
            Changed = null;
        }
    }
}
