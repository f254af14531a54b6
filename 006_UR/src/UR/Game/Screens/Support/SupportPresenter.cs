/*
 * Holds the state of a support screen and moves it between panes: an assistant chat, a new-request
 * form, a request list and one request thread. Each action changes fields and raises Changed with
 * a SupportChange flag, and the view reads the public properties back. Server calls go through
 * ISupportData with success and error callbacks. Most of these callbacks first check host.Alive so
 * that a reply landing after the screen closed changes nothing. Limits and switches come from
 * data.Config on every read, and a null config falls back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.Support
{
    public sealed class SupportChatLine
    {
        /// <summary>
        /// Snapshot prints "me:" for player lines and "bot:" for all others, including error text.
        /// </summary>
        public bool FromPlayer;
        /// <summary>Bot's handoff line: <see cref="Text"/> holds a localization key.</summary>
        public bool IsKey;
        public string Text;
    }

    public sealed class SupportAssistantAnswer
    {
        public int ConversationID;
        public string Reply;
        public string EscalateSummary;
        public bool Escalate;
        public bool SuggestEscalate;
    }

    /// <summary>Support: home → FAQ / chat / new request / requests.</summary>
    public sealed class SupportPresenter : IDisposable
    {
        /// <summary>Request length limit used before the server config is known.</summary>
        public const int DefaultMaxChars = 4000;

        /// <summary>
        /// Chat uses this as a bot line's Text with IsKey set when the assistant reply is blank.
        /// </summary>
        public static readonly string HandOverKey = T._TAG("Let's hand this over to the team.");

        readonly ISupportData data;
        readonly ISupportHost host;

        public SupportPane Pane { get; private set; }

        /// <summary>
        /// Zero means no conversation yet; Open, ResolveConversation and a sent request reset it to
        /// 0.
        /// </summary>
        public int ConversationID { get; private set; }
        public List<SupportChatLine> Chat { get; } = new List<SupportChatLine>();
        /// <summary>Uploaded attachments as upload <c>key</c> → file <c>name</c>.</summary>
        public List<KeyValuePair<string, string>> Staged { get; } = new List<KeyValuePair<string, string>>();
        public string EscalateSummary { get; private set; } = "";
        public string Draft { get; private set; } = "";

        public int PickedIntent { get; private set; }

        public List<SupportRequest> Requests { get; private set; }

        public SupportRequest OpenRequest { get; private set; }
        public List<SupportRequestMessage> OpenMessages { get; private set; }
        public List<SupportAttachment> OpenAttachments { get; private set; }
        public string ReplyDraft { get; private set; } = "";
        /// <summary>Same contract as <see cref="Staged"/>, for the thread's
        /// follow-up form — cleared on open and after each send.</summary>
        public List<KeyValuePair<string, string>> ReplyStaged { get; } =
            new List<KeyValuePair<string, string>>();
        public string LoadErrorText { get; private set; }

        public event Action<SupportChange> Changed;

        public SupportPresenter(ISupportData data, ISupportHost host)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        // --- live config, read at every access (never cached) ---

        public SupportConfig Config => data.Config;

        /// <summary>
        /// With no config yet: 4000 characters, assistant shown, requests allowed, and 0
        /// attachments, so CanAddAttachment is false for both targets until a config arrives.
        /// </summary>
        public int MaxChars => Config == null ? DefaultMaxChars : Config.RequestMaxChars;
        public bool AssistantVisible => Config == null || Config.HasAssistant;
        public bool CanOpenRequests => Config == null || Config.CanOpenRequests;
        public int MaxAttachments => Config == null ? 0 : Config.MaxAttachments;
        /// <summary>
        /// An empty message counts as none, so the view only has to test for null.
        /// </summary>
        public string IncidentMessage =>
            Config == null || string.IsNullOrEmpty(Config.IncidentMessage) ? null : Config.IncidentMessage;
        public string Notice =>
            Config == null || string.IsNullOrEmpty(Config.Notice) ? null : Config.Notice;

        public string HintRichText(string hint) => data.HintRichText(hint);

        /// <summary>
        /// Counts only the list chosen by the target; the two forms have separate limits.
        /// </summary>
        public bool CanAddAttachment(SupportAttachTarget t) => StagedFor(t).Count < MaxAttachments;

        public List<KeyValuePair<string, string>> StagedFor(SupportAttachTarget t) =>
            t == SupportAttachTarget.Reply ? ReplyStaged : Staged;

        public static string RequestMeta(SupportRequest r) => r.Reference + " · " + r.StatusLabel;

        void Raise(SupportChange c) => Changed?.Invoke(c);

        // --- navigation ---

        public void Open()
        {
            // Open resets the chat and the new-request form, but leaves the list and thread fields
            // for their own panes to refresh.
            Pane = SupportPane.Home;
            ConversationID = 0;
            Chat.Clear();
            Staged.Clear();
            EscalateSummary = "";
            Draft = "";
            Raise(SupportChange.Body);
        }

        public void OpenFaq()
        {
            host.Close();
            host.ShowFaq();
        }

        public void GoHome()
        {
            Pane = SupportPane.Home;
            Raise(SupportChange.Body);
        }

        public void OpenChat()
        {
            Pane = SupportPane.Chat;
            Raise(SupportChange.Body);
        }

        public void OpenNewRequest()
        {
            Pane = SupportPane.New;
            PickedIntent = 0;
            Draft = "";
            Staged.Clear();
            Raise(SupportChange.Body);
        }

        public void OpenRequests()
        {
            Pane = SupportPane.Requests;
            // Null marks the list as not loaded; BackToRequests keeps the cached list instead.
            Requests = null; // refetch each entry
            Raise(SupportChange.Body);
        }

        public void BackToRequests()
        {
            Pane = SupportPane.Requests;
            Raise(SupportChange.Body);
        }

        // --- inputs ---

        public void SetDraft(string v) => Draft = v;
        public void SetReplyDraft(string v) => ReplyDraft = v;

        public void PickIntent(int id)
        {
            PickedIntent = id;
            Raise(SupportChange.Body);
        }

        // --- assistant chat ---

        public void SendChat()
        {
            // Blank or whitespace-only drafts send nothing and keep the draft as it is.
            string text = (Draft ?? "").Trim();
            if (text.Length == 0) return;

            // The player's line shows and the draft clears before the request goes out, so the
            // text appears without waiting for the reply.
            Chat.Add(new SupportChatLine { FromPlayer = true, Text = text });
            Draft = "";
            Raise(SupportChange.Body);

            data.Assistant(text, ConversationID, reply =>
            {
                if (!host.Alive) return; // the screen closed while it was in flight
                ConversationID = reply.ConversationID;
                EscalateSummary = reply.EscalateSummary;
                // A blank reply shows the handover key, and a flagged line lets the view translate
                // it.
                bool key = string.IsNullOrWhiteSpace(reply.Reply);
                Chat.Add(new SupportChatLine { IsKey = key, Text = key ? HandOverKey : reply.Reply });
                // The ask row only when a ticket may be opened at all.
                Raise((reply.Escalate || reply.SuggestEscalate) && CanOpenRequests
                          ? SupportChange.Body | SupportChange.Escalation
                          : SupportChange.Body);
            }, err =>
            {
                if (!host.Alive) return;
                // Errors appear as an untagged bot line in the chat instead of a dialog.
                Chat.Add(new SupportChatLine { Text = err });
                Raise(SupportChange.Body);
            });
        }

        public void ResolveConversation()
        {
            // Resets go back to Home and start a fresh conversation only once the server confirms.
            data.ResolveConversation(ConversationID, () =>
            {
                Pane = SupportPane.Home;
                ConversationID = 0;
                Chat.Clear();
                Raise(SupportChange.Body);
            });
        }

        public void Escalate()
        {
            Pane = SupportPane.New;
            PickedIntent = 0;
            Staged.Clear();
            // Pre-fills the request with the assistant's summary, which a reply may set to null;
            // null and empty both give an empty draft.
            Draft = string.IsNullOrEmpty(EscalateSummary) ? "" : EscalateSummary;
            Raise(SupportChange.Body);
        }

        // --- new request ---

        public void SendNewRequest()
        {
            string description = (Draft ?? "").Trim();
            if (description.Length == 0) return;

            // Sends the current ConversationID, which is 0 when no chat took place, together with
            // the staged attachment list.
            data.CreateRequest(PickedIntent, description, ConversationID, Staged, () =>
            {
                // On success the form and chat reset and the list is nulled so the Requests pane
                // refetches; on error the draft and attachments stay for a retry.
                if (!host.Alive) return;
                Staged.Clear();
                Draft = "";
                ConversationID = 0;
                Chat.Clear();
                Pane = SupportPane.Requests;
                Requests = null;
                Raise(SupportChange.Body);
            }, err =>
            {
                if (host.Alive) host.ShowError(err);
            });
        }

        public void AttachmentUploaded(SupportAttachTarget t, string key, string name)
        {
            if (!host.Alive) return; // no view to paint

            // No limit check happens here; CanAddAttachment is the gate before an upload.
            StagedFor(t).Add(new KeyValuePair<string, string>(key, name));
            Raise(SupportChange.Body);
        }

        public void AttachmentFailed(string err) { if (host.Alive) host.ShowError(err); }

        // --- requests list / thread ---

        public void LoadRequests()
        {
            data.LoadRequests(list =>
            {
                if (!host.Alive) return;
                Requests = list;
                Raise(SupportChange.Body);
            }, err =>
            {
                if (!host.Alive) return;
                LoadErrorText = err;
                Raise(SupportChange.LoadError);
            });
        }

        public void OpenThread(SupportRequest req)
        {
            OpenRequest = req;
            OpenMessages = null;
            ReplyDraft = "";
            ReplyStaged.Clear();
            Pane = SupportPane.Request;
            Raise(SupportChange.Body);
        }

        /// <summary>True when no thread is open: the pane falls back to the
        /// requests list and the caller must abort.</summary>
        public bool ThreadMissing()
        {
            // This sets Pane without raising Changed; the caller is expected to stop and repaint.
            if (OpenRequest != null) return false;
            Pane = SupportPane.Requests;
            return true;
        }

        public void LoadThread()
        {
            // Needs OpenRequest set, so callers check ThreadMissing first; a null req in the reply
            // keeps the request already held.
            data.LoadRequest(OpenRequest.ID, (req, messages, attachments) =>
            {
                if (!host.Alive) return;
                if (req != null) OpenRequest = req;
                OpenMessages = messages;
                OpenAttachments = attachments;
                Raise(SupportChange.Body);
            }, err =>
            {
                if (!host.Alive) return;
                LoadErrorText = err;
                Raise(SupportChange.LoadError);
            });
        }

        public void OpenAttachment(SupportAttachment a) => host.OpenUrl(a.URL);

        public void SendReply()
        {
            string text = (ReplyDraft ?? "").Trim();
            if (text.Length == 0) return;

            data.ReplyToRequest(OpenRequest.ID, text, ReplyStaged, () =>
            {
                if (!host.Alive) return;
                ReplyDraft = "";
                ReplyStaged.Clear();
                // Nulls the messages, the same state OpenThread leaves, so the thread shows as not
                // loaded after a send.
                OpenMessages = null;
                Raise(SupportChange.Body);
            }, err => { if (host.Alive) host.ShowError(err); });
        }

        public void CloseOpenRequest()
        {
            data.CloseRequest(OpenRequest.ID, () =>
            {
                if (!host.Alive) return;
                // Closing nulls the list and returns to it, so the closed request's new status
                // comes from a refetch.
                Requests = null;
                Pane = SupportPane.Requests;
                Raise(SupportChange.Body);
            }, err => { if (host.Alive) host.ShowError(err); });
        }

        /// <summary>
        /// Builds one line of pane, ids, drafts, chat lines ("#" marks key lines), and counts, with
        /// "-" for lists not loaded.
        /// </summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("pane=").Append(Pane).Append(";conv=").Append(ConversationID);
            sb.Append(";intent=").Append(PickedIntent)
              .Append(";draft=").Append(Draft).Append(";reply=").Append(ReplyDraft);
            sb.Append(";chat=");
            for (int i = 0; i < Chat.Count; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(Chat[i].FromPlayer ? "me:" : "bot:")
                  .Append(Chat[i].IsKey ? "#" : "").Append(Chat[i].Text);
            }
            sb.Append(";staged=").Append(Staged.Count).Append(";replyStaged=").Append(ReplyStaged.Count);
            sb.Append(";requests=").Append(Requests == null ? "-" : Requests.Count.ToString());
            sb.Append(";open=").Append(OpenRequest == null ? "-" : OpenRequest.ID.ToString());
            sb.Append(";messages=").Append(OpenMessages == null ? "-" : OpenMessages.Count.ToString());
            return sb.ToString();
        }

        public void Dispose() => Changed = null;
    }
}
