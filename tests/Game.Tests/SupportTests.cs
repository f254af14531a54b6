/*
 * Drives SupportPresenter, FaqPresenter and BugReportPresenter against recording seams for their
 * data, host and service interfaces, asserting on recorded calls, Changed events and each
 * presenter's Snapshot text. Service calls are settled by the test: with Complete on the seam, or
 * by taking a failure callback out of the last call's recorded arguments and invoking it. The
 * final test instead runs the program's pre-scene hooks and a real BugReportView to check that an
 * engine error log becomes a report log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.BugReport;
using UR.Game.Screens.Faq;
using UR.Game.Screens.Support;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 24: support (assistant, escalation, tickets, attachments), the FAQ and the bug report.</summary>
    public class SupportTests
    {
        /// <summary>
        /// Config answers the given SupportConfig, null by default, and Alive answers true; the
        /// third test turns Alive off to show a late answer dropped. Open is called before the
        /// presenter is returned.
        /// </summary>
        static (SupportPresenter, Seam<ISupportData>, Seam<ISupportHost>) Support(SupportConfig config = null)
        {
            var data = Seam<ISupportData>.Make().On("Config", config);
            var host = Seam<ISupportHost>.Make().On("Alive", true);
            var s = new SupportPresenter(data.It, host.It);
            s.Open();
            return (s, data, host);
        }

        /// <summary>
        /// Assistant is always on; only the requests flag and maxAttachments, passed as a long,
        /// vary.
        /// </summary>
        static SupportConfig Config(bool requests, int attachments = 0) =>
            new SupportConfig(new Data(Given.D("assistant", true, "requests", requests, "maxAttachments", (long)attachments)));

        /// <summary>
        /// A non-blank reply is shown as "bot:" plus the reply; a blank one shows the handover line
        /// marked with '#'. The Escalation change is raised only when Escalate is set and requests
        /// are open.
        /// </summary>
        [Theory]
        [InlineData("Try again", false, true, false, "bot:Try again")]
        [InlineData(" ", true, true, true, "bot:#Let's hand this over to the team.")]
        [InlineData("", true, false, false, "bot:#Let's hand this over to the team.")]   // tickets closed: no ask row
        public void TheAssistantContinuesItsConversationAndAsksToEscalateOnlyWhereTicketsOpen(string reply, bool escalate, bool requests, bool asked, string line)
        {
            var (s, data, _) = Support(Config(requests));
            var changes = new List<SupportChange>();
            s.Changed += changes.Add;
            // A whitespace-only draft sends nothing; " help " is sent trimmed as "help" with
            // conversation 0, and the next message carries the answer's ConversationID 8.
            s.SetDraft("  ");
            s.SendChat();
            Assert.Empty(data.Calls("Assistant"));
            s.SetDraft(" help ");
            s.SendChat();
            Assert.Equal(new[] { "Assistant(help,0,cb,cb)" }, data.Calls("Assistant"));
            data.Complete("Assistant", new SupportAssistantAnswer { ConversationID = 8, Reply = reply, Escalate = escalate, EscalateSummary = "sum" });
            // After the answer, conv is 8 and the draft is cleared.
            Assert.Contains(";conv=8;intent=0;draft=;reply=;chat=me:help|" + line + ";", s.Snapshot());
            Assert.Equal(asked, changes.Last().HasFlag(SupportChange.Escalation));
            s.SetDraft("more");
            s.SendChat();
            Assert.Equal(8, (int)data.Last("Assistant")[1]);
        }

        /// <summary>
        /// Escalating prefills the new-request draft with EscalateSummary and keeps conv 8. With
        /// maxAttachments 1, one upload fills NewRequest while Reply can still take one. The
        /// failure callback at argument index 5 shows the error and keeps the staged attachment for
        /// a retry; a success resets the snapshot to the Requests pane.
        /// </summary>
        [Fact]
        public void AnEscalatedTicketKeepsTheConversationUntilSentAndItsAttachmentsOnFailure()
        {
            var (s, data, host) = Support(Config(true, 1));
            // With an empty draft this send calls nothing.
            s.SendChat();
            s.SetDraft("hi");
            s.SendChat();
            data.Complete("Assistant", new SupportAssistantAnswer { ConversationID = 8, EscalateSummary = "Lost my cards", Escalate = true });
            s.Escalate();
            Assert.StartsWith("pane=New;conv=8;intent=0;draft=Lost my cards", s.Snapshot());
            Assert.True(s.CanAddAttachment(SupportAttachTarget.NewRequest));
            s.AttachmentUploaded(SupportAttachTarget.NewRequest, "k1", "shot.png");
            Assert.False(s.CanAddAttachment(SupportAttachTarget.NewRequest));
            Assert.True(s.CanAddAttachment(SupportAttachTarget.Reply));
            s.SendNewRequest();
            // Argument index 2 of CreateRequest is the conversation id.
            Assert.Equal(8, (int)data.Last("CreateRequest")[2]);
            ((Action<string>)data.Last("CreateRequest")[5])("Too long");
            Assert.Equal(new[] { "ShowError(Too long)" }, host.Calls("ShowError"));
            Assert.Single(s.Staged);
            s.SendNewRequest();
            data.Complete("CreateRequest");
            Assert.Equal("pane=Requests;conv=0;intent=0;draft=;reply=;chat=;staged=0;replyStaged=0;requests=-;open=-;messages=-", s.Snapshot());
        }

        [Fact]
        public void NoAttachmentBeforeTheConfigAndNothingTouchedOnceTheScreenIsGone()
        {
            // Without a config no attachment is allowed, but the assistant and the requests list
            // stay reachable.
            var (s, data, host) = Support();
            Assert.False(s.CanAddAttachment(SupportAttachTarget.NewRequest));
            Assert.True(s.AssistantVisible && s.CanOpenRequests);
            s.OpenRequests();
            s.LoadRequests();
            host.On("Alive", false);
            // The answer arrives while the host reports it is gone, so Requests stays null.
            data.Complete("LoadRequests", new List<SupportRequest>());
            Assert.Null(s.Requests);
            host.On("Alive", true);
            s.LoadRequests();
            ((Action<string>)data.Last("LoadRequests")[1])("Down");
            Assert.Equal("Down", s.LoadErrorText);
        }

        [Fact]
        public void AReplyReloadsTheThreadAndAClosedRequestGoesBackToAFreshList()
        {
            var (s, data, _) = Support(Config(true, 2));
            var request = new SupportRequest(new Data(Given.D("id", 4L)));
            s.OpenThread(request);
            s.LoadThread();
            // The completion passes null as its first value plus empty message and attachment
            // lists, and OpenRequest stays the request passed to OpenThread.
            data.Complete("LoadRequest", null, new List<SupportRequestMessage>(), new List<SupportAttachment>());
            Assert.Same(request, s.OpenRequest);
            Assert.EndsWith("open=4;messages=0", s.Snapshot());
            // The reply is sent trimmed; its success clears the draft and staged attachments and
            // drops the loaded messages ("messages=-") while request 4 stays open.
            s.SetReplyDraft(" thanks ");
            s.AttachmentUploaded(SupportAttachTarget.Reply, "k", "n");
            s.SendReply();
            Assert.Equal("thanks", data.Last("ReplyToRequest")[1]);
            data.Complete("ReplyToRequest");
            Assert.EndsWith("reply=;chat=;staged=0;replyStaged=0;requests=-;open=4;messages=-", s.Snapshot());
            // Closing returns to the Requests pane with the list cleared for a fresh load.
            s.CloseOpenRequest();
            data.Complete("CloseRequest");
            Assert.Equal(SupportPane.Requests, s.Pane);
            Assert.Null(s.Requests);
        }

        // --- FAQ

        static readonly FaqQuestion Cards = new FaqQuestion { Id = 1, Title = "Cards", Answer = "How to EVOLVE" };
        static readonly FaqQuestion Clubs = new FaqQuestion { Id = 2, Title = "Clubs", Answer = "Join one" };

        static (FaqPresenter, Seam<IFaqData>) Faq()
        {
            // The "Empty" section has no questions and is not listed. "Game" lists ids 2, 9, 1,
            // shown as Clubs then Cards because no question has id 9, and GetQuestion returns null
            // for unknown ids.
            var data = Seam<IFaqData>.Make()
                .On("Questions", new[] { Cards, Clubs })
                .On("Sections", new[] { new FaqSection { Label = "Empty", QuestionIds = new List<int>() }, new FaqSection { Label = "Game", QuestionIds = new List<int> { 2, 9, 1 } } })
                .On("GetQuestion", a => new[] { Cards, Clubs }.FirstOrDefault(q => q.Id == (int)a[0]));
            var faq = new FaqPresenter(data.It);
            faq.Open();
            return (faq, data);
        }

        /// <summary>
        /// Flattens entries to "Kind:Label" joined by commas.
        /// </summary>
        static string Show(List<FaqEntry> entries) => string.Join(",", entries.Select(e => e.Kind + ":" + e.Label));

        /// <summary>
        /// "" and "e" show the whole tree, including a Game modes section with two links that the
        /// data seam does not supply, while the two-letter "cl" already filters. "evolve" matches
        /// Cards through its answer text regardless of case, and no match gives one Empty entry.
        /// </summary>
        [Theory]
        [InlineData("", "Section:Game,Question:Clubs,Question:Cards,Section:Game modes,Link:Game rules,Link:Game modes")]
        [InlineData("e", "Section:Game,Question:Clubs,Question:Cards,Section:Game modes,Link:Game rules,Link:Game modes")]
        [InlineData("evolve", "Question:Cards")]
        [InlineData("cl", "Question:Clubs")]
        [InlineData("zz", "Empty:Nothing here.")]
        public void TheFaqShowsTheTreeUntilTheSearchIsLongEnough(string search, string shown)
        {
            var (faq, _) = Faq();
            faq.SetSearch(search);
            Assert.Equal(shown, Show(faq.Results()));
        }

        [Fact]
        public void ShortcutsOpenSitePagesOrWebsitesAndAFailedLoadKeepsTheError()
        {
            // A full URL goes to OpenUrl, a site path to OpenWebPage and an empty URL to neither;
            // opening unknown question 99 leaves Clubs opened. Reopening clears the search and the
            // opened question, and the LoadCatalogue failure text is kept as the error.
            var (faq, data) = Faq();
            faq.OpenShortcut(new FaqShortcut { Url = "https://x.example" });
            faq.OpenShortcut(new FaqShortcut { Url = "/game/rules/" });
            faq.OpenShortcut(new FaqShortcut { Url = "" });
            Assert.Equal(new[] { "OpenUrl(https://x.example)", "OpenWebPage(/game/rules/)" }, data.Calls().Where(c => c.StartsWith("Open")));
            faq.OpenQuestion(2);
            faq.OpenQuestion(99);
            Assert.Same(Clubs, faq.Opened);
            faq.SetSearch("cl");
            faq.Open();
            ((Action<string>)data.Last("LoadCatalogue")[1])("offline");
            Assert.Equal("visible=True;search=;opened=-;error=offline", faq.Snapshot());
        }

        // --- Bug report

        [Theory]
        [InlineData(false, true, "key:No errors to send", 1)]
        [InlineData(true, false, "logs:a|b|", 0)]
        public void TheBugReportPreviewsTheLogsAndHidesOnlyWhenSent(bool hasLogs, bool sent, string preview, int hidden)
        {
            // The preview is each log line followed by '|' when logs exist, otherwise a "key:"
            // entry; the view hides only when SendReport returns true.
            var services = Seam<IBugReportServices>.Make().On("HasLogs", hasLogs).On("Logs", new[] { "a", "b" }).On("SendReport", sent);
            var bug = new BugReportPresenter(services.It);
            var changes = new List<BugReportChange>();
            bug.Changed += changes.Add;
            bug.Show();
            Assert.Equal(preview, bug.Snapshot());
            bug.Send("it broke");
            Assert.Equal(new[] { "SendReport(it broke)" }, services.Calls("SendReport"));
            Assert.Equal(hidden, changes.Count(c => c == BugReportChange.Hidden));
        }

        [Fact]
        public void AnErrorLoggedBecomesALogOfTheBugReport()
        {
            // Runs the program's pre-scene start-up hooks, once per process; the test expects a
            // BugReportView added afterwards to collect Debug.LogError messages as "[Error] "
            // lines.
            TestServer.RunHooksBeforeScene();
            // Restored in finally so later tests see the view that was set before this one.
            var saved = BugReportView.Instance;
            try
            {
                var view = new UnityEngine.GameObject("BugReport").AddComponent<BugReportView>();
                UnityEngine.Debug.LogError("the deck did not load");
                Assert.Contains(view.Logs, l => l.StartsWith("[Error] the deck did not load"));
            }
            finally { BugReportView.Instance = saved; }
        }
    }
}
