/*
 * Drives the pass-related presenters through hand-written fakes that record each outgoing call as
 * a short string. The tests then compare those lists, and each presenter's Snapshot text, against
 * expected sequences. The pass presenter reads tasks from a PassData fake and talks to a PassHost
 * fake, while the sheet presenter needs only a SheetHost. The map, Kate dialog and task toast each
 * take their own small service fake. Task builds a PassTask from a key/value dictionary through
 * PlayTests.D, and the toast tests reuse it. Kate's timed steps are queued by her host fake and
 * run only when a test calls Run, so each test controls when delayed work happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.ClintCityMap;
using UR.Game.Screens.ClintCityPass;
using UR.Game.Screens.ClintCityPassSheet;
using UR.Game.Screens.KateDialog;
using UR.Game.Screens.ProgressedTask;
using Xunit;
using Cat = PassTask.CATEGORY;

namespace Game.Tests
{
    /// <summary>Job 15, Pass: the task walk and its calls, the sheet's rows and taps, the city map, Kate's chat, the task toast.</summary>
    public class PassTests
    {
        /// <summary>
        /// Builds a task from a raw dictionary. Numbers are boxed as long, the category is stored
        /// as its int value and the title is "t" plus the id. eventdata carries idClan only when
        /// clan is positive, so clan 0 means no clan task. For example, Task(6, Cat.DECK, clan: 12)
        /// yields title "t6" with eventdata {idClan: 12}.
        /// </summary>
        internal static PassTask Task(int id, Cat cat, bool done = false, bool seen = true, int clan = 0, long qty = 0, long max = 0, long added = 0)
            => new PassTask(PlayTests.D(("id", (long)id), ("categoryID", (long)(int)cat), ("isDone", done), ("isSeen", seen), ("title", "t" + id),
                ("quantity", qty), ("maxQuantity", max), ("addedQuantity", added),
                ("eventdata", clan > 0 ? new Dictionary<string, object> { { "idClan", (long)clan } } : new Dictionary<string, object>())));

        /// <summary>
        /// Fake pass data. Calls logs visa, kate, viewed and category requests in order.
        /// ShowKateTask stores its callback in Resolved rather than invoking it, so a test decides
        /// when Kate's dialog ends and whether it counts as completed.
        /// </summary>
        sealed class PassData : IClintCityPassData
        {
            public List<PassTask> Tasks { get; set; } = new List<PassTask>();
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Fail makes Load report failure at once. Defer parks the success callback in
            /// PendingLoad instead of invoking it, which lets a test hold the load open and
            /// re-enter the presenter in the meantime.
            /// </summary>
            public Action PendingLoad; public bool Defer, Fail;
            public Action<bool> Resolved;
            public bool Newcomer { get; set; }
            public PassTask GetTask(int id) => Tasks.FirstOrDefault(t => t.ID == id);
            /// <summary>
            /// Always reports zero, so nothing in these tests depends on per-category counts.
            /// </summary>
            public int CountForCategory(Cat category, bool finished) => 0;
            public void Load(Action done, Action failed)
            {
                if (Fail) { failed?.Invoke(); return; }
                if (Defer) PendingLoad = done; else done();
            }
            /// <summary>
            /// Sets IsSeen before invoking done, so the presenter's continuation already sees the
            /// task as seen.
            /// </summary>
            public void MarkViewed(int taskId, Action done) { Calls.Add("viewed:" + taskId); GetTask(taskId).IsSeen = true; done(); }
            public void ShowKateTask(int taskId, PassHighlight highlight, Cat category, Action<bool> resolved) { Calls.Add($"kate:{taskId}:{highlight}"); Resolved = resolved; }
            public void ShowKateCategory(int categoryId) => Calls.Add("category:" + categoryId);
            public void VisaMilestone(int taskId) => Calls.Add("visa:" + taskId);
        }

        /// <summary>
        /// Fake host. HomeSceneActive and HomeViewActive are toggled to simulate being on or away
        /// from the home screen, and Calls records clan, home and locks requests.
        /// </summary>
        sealed class PassHost : IClintCityPassHost
        {
            public readonly List<string> Calls = new List<string>();
            public bool HomeSceneActive { get; set; } = true;
            public bool HomeViewActive { get; set; }
            public bool HomeAvailable { get; set; } = true;
            public void RefreshPassNotification() { }
            public void ShowClan(int clanId) => Calls.Add("clan:" + clanId);
            public void BackHome() => Calls.Add("home");
            public void RefreshLockedContent() => Calls.Add("locks");
        }

        [Fact]
        public void PreloadPicksTheFirstUndoneTaskAndOpenPlaysTheFirstUnseenDoneOne()
        {
            // Tasks 1 and 2 are done and task 3 is the first undone one. Task 9 is done but unseen
            // and comes after it. Task 2 is the first done-and-unseen task, so it is the one Kate
            // plays.
            var data = new PassData { Tasks = { Task(1, Cat.GAMEPLAY, true), Task(2, Cat.GAMEPLAY, true, seen: false), Task(3, Cat.DECK), Task(9, Cat.DECK, true, seen: false) } };
            var host = new PassHost { HomeViewActive = true };
            var p = new ClintCityPassPresenter(data, host, null);
            p.Open();
            // Open asks for a visa milestone for each done task in list order (1, 2, 9). Kate's
            // call for task 2, with the dock highlight, comes last.
            Assert.Equal(new[] { "visa:1", "visa:2", "visa:9", $"kate:2:{PassHighlight.DockCharactersDock}" }, data.Calls);
            Assert.Equal(new[] { "home" }, host.Calls);
            // While Kate's dialog is unresolved, the snapshot reports task 3 as current, a pending
            // notification and no standby call.
            Assert.StartsWith("current=3;notif=True;standby=False;", p.Snapshot());
            // A false resolution switches the shown category to the current task's DECK tab but
            // leaves task 2 unseen. Only the later true resolution marks it seen and clears the
            // notification flag.
            data.Resolved(false);
            Assert.Equal(Cat.DECK, p.ShownCategory);
            Assert.False(data.GetTask(2).IsSeen);
            data.Resolved(true);
            Assert.True(data.GetTask(2).IsSeen);
            Assert.Contains("notif=False", p.Snapshot());

            // Second phase: every task is now seen and task 3 is replaced by a done copy, so no
            // undone task remains.
            foreach (var t in data.Tasks) t.IsSeen = true;
            data.Tasks[2] = Task(3, Cat.DECK, true);
            data.Calls.Clear();
            p.Preload(null);
            Assert.Equal(9, p.CurrentTask.ID);                         // all done: the last one
            // Two hides run with different transition categories. Only the final data call is
            // checked, and it is expected to be a category request for id 2.
            p.CategoryForTransition = Cat.DECK;
            p.Hide();
            p.CategoryForTransition = Cat.ACCOUNT;
            p.Hide();
            Assert.Equal("category:2", data.Calls.Last());
        }

        [Fact]
        public void TheCallWaitsAwayFromHomeAndRefreshesLocksAfterTheFirstUnseenTask()
        {
            // Tasks 4 and 5 are done and unseen. Task 6 is undone and belongs to clan 12, so it
            // becomes the current task.
            var data = new PassData { Tasks = { Task(4, Cat.GAMEPLAY, true, seen: false), Task(5, Cat.GAMEPLAY, true, seen: false), Task(6, Cat.DECK, clan: 12) } };
            var host = new PassHost { HomeSceneActive = false, HomeViewActive = true };
            var p = new ClintCityPassPresenter(data, host, null);
            // Away from the home scene the call is only put on standby, and no data calls are
            // made.
            p.CheckAndShowCall();
            Assert.True(p.HasStandbyCall);
            Assert.Empty(data.Calls);
            host.HomeSceneActive = true;
            // Back on home, the standby call runs. The host shows clan 12 and then refreshes
            // locks, and the last data call marks task 4, the first unseen done task, as viewed.
            p.CheckAndShowCall();
            Assert.False(p.HasStandbyCall);
            Assert.Equal(new[] { "clan:12", "locks" }, host.Calls);     // the current task is a clan task
            Assert.Equal("viewed:4", data.Calls.Last());
        }

        [Fact]
        public void TheWelcomeWalkPlaysTaskOneOnceAndAReentrantCallOnlyFinishes()
        {
            // A newcomer with an unseen, undone task 1 and a deferred load, so the first walk
            // stays pending.
            var data = new PassData { Defer = true, Newcomer = true, Tasks = { Task(1, Cat.GAMEPLAY, seen: false) } };
            var p = new ClintCityPassPresenter(data, new PassHost(), null);
            int done = 0, again = 0;
            // The second call arrives while the first is still loading. It finishes at once (again
            // = 1), while the first callback keeps waiting.
            p.RunHomePassFlow(true, () => done++);
            p.RunHomePassFlow(true, () => again++);
            Assert.Equal((0, 1), (done, again));
            data.Defer = false;
            // Releasing the load plays the NewComersWelcome call for task 1, marks it viewed and
            // then finishes the first walk.
            data.PendingLoad();
            Assert.Equal(new[] { $"kate:1:{PassHighlight.NewComersWelcome}", "viewed:1" }, data.Calls);
            Assert.Equal(1, done);

            // A failing load still completes its callback, taking done to 2. The next walk, with
            // task 1 unseen again, completes too (done = 3) and adds exactly two more data calls,
            // for four in total.
            data.Fail = true;
            p.RunHomePassFlow(false, () => done++);
            data.Fail = false;
            data.GetTask(1).IsSeen = false;                 // a failed load does not block the next walk
            p.RunHomePassFlow(false, () => done++);
            Assert.Equal(3, done);
            Assert.Equal(4, data.Calls.Count);
        }

        /// <summary>
        /// Each row gives the feature id, whether task 5 (GAMEPLAY) is done, and the expected
        /// unlocked and known-locked answers. Ids 3 and 4 follow tasks 3 (done) and 4 (undone). Id
        /// 2 has no task, so it is neither unlocked nor known locked.
        /// </summary>
        [Theory]
        [InlineData(2, false, false, false)]   // not loaded: neither
        [InlineData(3, true, true, false)]
        [InlineData(4, true, false, true)]
        [InlineData((int)PassFeature.OverHere, false, false, true)]   // group gated on the gameplay tab
        [InlineData((int)PassFeature.OverHere, true, true, false)]
        [InlineData(1500, false, true, false)]                        // any other group is open
        public void FeaturesFollowTheirTaskOrGroup(int feature, bool gameplayDone, bool unlocked, bool knownLocked)
        {
            // Task 5's done flag comes from the row's gameplayDone, and it is the only input the
            // OverHere rows vary.
            var data = new PassData { Tasks = { Task(3, Cat.GAMEPLAY, done: true), Task(4, Cat.DECK), Task(5, Cat.GAMEPLAY, done: gameplayDone) } };
            var p = new ClintCityPassPresenter(data, new PassHost(), null);
            Assert.Equal(unlocked, p.IsFeatureUnlocked((PassFeature)feature));
            Assert.Equal(knownLocked, p.IsFeatureKnownLocked((PassFeature)feature));
        }

        [Fact]
        public void HighlightsChainAndTheirTextWaitsForHome()
        {
            var host = new PassHost();
            // NewcomersOnHome is off in the caps, and the first assertion expects the newcomers
            // account highlight then to have no target key.
            var p = new ClintCityPassPresenter(new PassData(), host, new ClintCityPassCaps { NewcomersOnHome = false });
            Assert.Null(p.HighlightTargetKey(PassHighlight.NewComersAccount));
            // The highlight that follows TopBar targets the "dock-play" key. Dialog 7 leads to no
            // highlight, and NONE has empty text.
            Assert.Equal("dock-play", p.HighlightTargetKey(ClintCityPassPresenter.HighlightAfterHighlight(PassHighlight.TopBar)));
            Assert.Equal(PassHighlight.NONE, ClintCityPassPresenter.HighlightAfterDialog(7));
            Assert.Equal("", p.HighlightTextKey(PassHighlight.NONE));
            // With home unavailable, highlight text resolves to null rather than to the empty
            // string.
            host.HomeAvailable = false;
            Assert.Null(p.HighlightTextKey(PassHighlight.TopBar));
        }

        /// <summary>
        /// Sheet host fake. HighlightAfterDialog returns 100 plus the task id,
        /// HighlightCollectionFirst is 50 and the deck task id is 8. The highlight number in a
        /// recorded kate call therefore shows which rule picked it.
        /// </summary>
        sealed class SheetHost : IClintCityPassSheetHost
        {
            public readonly List<string> Calls = new List<string>();
            public bool Available { get; set; } = true;
            public string PlayerName => "Ann";
            public long PlayerId => 7;
            public List<PassTask> Tasks { get; set; } = new List<PassTask>();
            public PassTask CurrentTask { get; set; }
            public void ScreenView(string variant) { }
            public void FeatureUnlocked(int taskId) => Calls.Add("unlocked:" + taskId);
            public void TapTask(int taskId) { }
            public void UnlockTouchMetro() { }
            public void CheckFinishTutorial() { }
            public void Preload(Action done) => done();
            public int Count(Cat category, bool finished) => 0;
            public void MarkViewed(int taskId, Action done) { Calls.Add("viewed:" + taskId); done(); }
            public void ClearNotification() { }
            public void ShowClan(int clanId) => Calls.Add("clan:" + clanId);
            public void ShowKateTaskDialog(int taskId, bool finished, bool skipCall, int highlight, Cat category) => Calls.Add($"kate:{taskId}:{finished}:{highlight}");
            public int HighlightAfterDialog(int taskId) => 100 + taskId;
            public int HighlightNone => 0;
            public int HighlightCollectionFirst => 50;
            public int DeckTaskId => 8;
            public void GoHomeIfVisible() => Calls.Add("home");
        }

        [Fact]
        public void TheSheetOpensOnTheCurrentTabAndHandlesOneUnseenDoneTask()
        {
            // Tasks 1 and 2 are done and unseen. Task 3 (DECK, undone) is current, so the sheet
            // opens on the DECK tab.
            var host = new SheetHost { Tasks = { Task(1, Cat.GAMEPLAY, true, seen: false), Task(2, Cat.DECK, true, seen: false), Task(3, Cat.DECK), Task(4, Cat.GAMEPLAY) } };
            host.CurrentTask = host.Tasks[2];
            var p = new ClintCityPassSheetPresenter(host);
            p.Show();
            // Only the first unseen done task, 1, is handled. Its feature is unlocked, it is
            // marked viewed and Kate's finished dialog uses highlight 101 (100 + 1), after which
            // the host goes home.
            Assert.Equal(new[] { "unlocked:1", "viewed:1", "kate:1:True:101", "home" }, host.Calls);
            // Rows list the DECK tab's tasks: 2 flagged d and 3 flagged *, matching task 2 being
            // done and task 3 being current.
            Assert.Equal($"category={Cat.DECK};rows=2d,3*,", p.Snapshot());
            Assert.Equal("Ann   ·   ID : 7", p.SubtitleLiteral);

            host.Calls.Clear();
            // The second Show handles task 2. Because the current task has clan 9, the host shows
            // that clan instead of a Kate dialog.
            host.CurrentTask = Task(5, Cat.ACCOUNT, clan: 9);
            p.Show();
            Assert.Equal(new[] { "unlocked:2", "viewed:2", "clan:9", "home" }, host.Calls);
        }

        /// <summary>
        /// Each row gives the task id, done, seen, clan and the expected non-viewed calls joined
        /// with "|". Highlight 103 is 100 + 3, 50 is the collection-first highlight and 0 is none.
        /// </summary>
        [Theory]
        [InlineData(3, false, false, 0, "kate:3:False:103")]       // first view: the follow-up highlight
        [InlineData(3, true, true, 0, "kate:3:True:0")]           // re-tap of a done task: none
        [InlineData(8, false, true, 0, "close|kate:8:False:50")]  // the deck task closes the sheet first
        [InlineData(6, false, true, 0, "kate:6:False:0")]
        [InlineData(6, false, false, 4, "clan:4")]
        public void ATapRoutesTheTaskToItsClanDialogOrDeckFlow(int id, bool done, bool seen, int clan, string calls)
        {
            var host = new SheetHost();
            var p = new ClintCityPassSheetPresenter(host);
            // Close notifications go into the same call log, so their order relative to the host
            // calls can be checked.
            p.Changed += c => { if (c == ClintCityPassSheetChange.Close) host.Calls.Add("close"); };
            var task = Task(id, Cat.DECK, done, seen, clan);
            p.Tap(task);
            Assert.Equal(calls, string.Join("|", host.Calls.Where(c => !c.StartsWith("viewed"))));
            // A viewed call is expected only for non-clan taps on a task that is unseen or done. A
            // clan tap skips it.
            Assert.Equal(clan == 0 && (!seen || done), host.Calls.Contains("viewed:" + id));
        }

        sealed class MapServices : IClintCityMapServices
        {
            public List<Clan> All = new List<Clan>();
            public readonly List<int> Shown = new List<int>();
            public IEnumerable<Clan> Clans => All;
            public Clan GetClan(int clanId) => All.FirstOrDefault(c => c.ID == clanId);
            public void ShowClan(Clan clan) => Shown.Add(clan.ID);
        }

        [Fact]
        public void TheMapListsTheRealClansByNameAndOpensAFoundOne()
        {
            var s = new MapServices();
            // Clans get ids 2, 0 and 5, and the id 0 clan is expected to be left out of the list.
            s.All.AddRange(new[] { (2, "Zeta"), (0, "None"), (5, "Alpha") }.Select(c => new Clan(PlayTests.D(("id", (long)c.Item1), ("name", c.Item2)))));
            var map = new ClintCityMapPresenter(s);
            map.Show(5);
            map.Show(77);
            map.Show(0);
            // The list keeps clans with non-zero ids, ordered by name (Alpha before Zeta). Only
            // the found clan 5 is opened: 77 is unknown and 0 is excluded.
            Assert.Equal(new[] { 5, 2 }, map.Clans.Select(c => c.ID));
            Assert.Equal(new[] { 5 }, s.Shown);
        }
    }

    public class KateDialogTests
    {
        /// <summary>
        /// Host fake. After queues each delayed step instead of waiting, and Random always returns
        /// 2. FetchYearlyRecap counts its calls and answers synchronously with Recap.
        /// </summary>
        sealed class Host : IKateDialogHost
        {
            public readonly List<string> Calls = new List<string>();
            public readonly Queue<Action> Steps = new Queue<Action>();
            public List<KateMessage> Recap;
            public int Fetches;
            public string PlayerName => "Ann";
            public string PlayerPictureUrl => "";
            public long PlayerId => 42;
            public bool HomeAvailable => true;
            public void FetchYearlyRecap(Action<List<KateMessage>> done) { Fetches++; done(Recap); }
            public void SetPassTaskCategoryForTransition(int category) { }
            public void PlaySfx(string name) { }
            public void Tap(KateTap tap) => Calls.Add("tap:" + tap);
            public void MarkYearlyRecapSeen() => Calls.Add("recap-seen");
            public int Random(int maxExclusive) => 2;
            public void After(float seconds, Action then) => Steps.Enqueue(then);
            public void SetHomeHighlight(int highlight) => Calls.Add("highlight:" + highlight);
            public void ShowMicrochip() => Calls.Add("microchip");
            /// <summary>
            /// Runs queued steps until none remain, including steps queued by the ones it runs.
            /// </summary>
            public void Run() { while (Steps.Count > 0) Steps.Dequeue()(); }
        }

        [Fact]
        public void AnswersComeInOrderAndTheLastOneClosesWithTheHighlight()
        {
            var host = new Host();
            var k = new KateDialogPresenter(host);
            var texts = new List<string> { "one", "two" };
            var answers = new List<string> { "ok" };
            // Two Kate lines and one player answer. Highlight 25 and the microchip are expected
            // only after the dialog closes.
            k.ShowCall(false, true, texts, answers, highlight: 25, shouldShowMicrochip: true);
            host.Run();
            // After the steps run, the first line is shown with the ok answer enabled and one line
            // still queued.
            Assert.Equal("visible=True;call=False;chat=True;recap=False;typing=False;queued=1;answer=on:ok;closes=False;lines=kate:one|", k.Snapshot());
            k.Answer();
            host.Run();
            // Answering posts ok and shows Kate's second line. With no answers left, the default
            // answer "Oh !" is offered.
            Assert.Equal("visible=True;call=False;chat=True;recap=False;typing=False;queued=0;answer=on:Oh !;closes=False;lines=kate:one|me:ok|kate:two|", k.Snapshot());
            // Once no lines remain, the answer becomes the closing "Let's fight!".
            k.Answer();
            Assert.Equal("Let's fight!", k.AnswerText);
            Assert.True(k.AnswerCloses);
            k.Answer();
            k.Answer();                                             // closing: a double tap does nothing
            k.FinishHide();
            Assert.Equal(new[] { "tap:Next", "tap:Next", "highlight:25", "microchip" }, host.Calls);
            // The presenter leaves the caller's text and answer lists unchanged.
            Assert.Equal(new[] { "one", "two" }, texts);
            Assert.Single(answers);
            Assert.False(k.Visible);
        }

        [Fact]
        public void TheNewcomersWelcomeCallEndsInTheFirstFight()
        {
            var k = new KateDialogPresenter(new Host());
            // Even with empty lines and answers, the NewComersWelcome highlight makes the answer
            // "Let's fight!".
            k.ShowCall(false, true, new List<string>(), new List<string>(), highlight: (int)PassHighlight.NewComersWelcome);
            Assert.Equal("Let's fight!", k.AnswerText);
        }

        [Fact]
        public void HidingMidChatSkipsAndDropsThePendingStepsAndAnEmptyRecapNeverOpens()
        {
            var host = new Host();
            var k = new KateDialogPresenter(host);
            k.ShowCall(false, true, new List<string> { "one", "two" });
            // Hiding mid-chat reports a Skip tap. The queued steps then run but add no transcript
            // lines.
            k.Hide();
            host.Run();
            Assert.Equal(new[] { "tap:Skip" }, host.Calls);
            Assert.Empty(k.Transcript);
            // [ID] in text is replaced by the player id, 42 here.
            Assert.Equal("id 42", k.ResolveText("id [ID]"));

            // An empty recap: the first recap call fetches once and stays hidden, and a second
            // call does not fetch again.
            host.Recap = new List<KateMessage>();
            k.FinishHide();
            k.ShowCall(true, true);
            k.ShowCall(true, true);
            Assert.Equal(1, host.Fetches);
            Assert.False(k.Visible);
        }

        [Fact]
        public void ARecapGreetsFirstAndThanksOnTheLastLine()
        {
            // Three recap messages. The answer moves from the greeting to "Oh !" to the closing
            // thanks, and reaching the end marks the recap seen.
            var host = new Host { Recap = new List<KateMessage> { new KateMessage("Jan", "a"), new KateMessage("Feb", "b"), new KateMessage("Dec", "c") } };
            var k = new KateDialogPresenter(host);
            k.ShowCall(true, true);
            host.Run();
            Assert.Equal("Hi Kate!", k.AnswerText);
            k.Answer(); host.Run();
            Assert.Equal("Oh !", k.AnswerText);
            k.Answer(); host.Run();
            Assert.Equal("Thank you that was cool!", k.AnswerText);
            Assert.Equal("recap-seen", host.Calls.Last());
        }
    }

    public class ProgressedTaskTests
    {
        sealed class Services : IProgressedTaskServices
        {
            public int Next;
            public void ShowNextProgressedTask() => Next++;
        }

        [Fact]
        public void AToastShowsProgressWithItsGainAndFadesOnce()
        {
            var s = new Services();
            var p = new ProgressedTaskPresenter(s);
            var changes = new List<ProgressedTaskChange>();
            p.Changed += changes.Add;
            // Show(null) emits no change event, so only the three real tasks produce Shown.
            p.Show(null);
            p.Show(PassTests.Task(1, PassTask.CATEGORY.DECK, qty: 3, max: 4, added: 2));
            Assert.Equal("showing 't1' 3 / 4  (+2)", p.Snapshot());
            // Progress is quantity over max, 3 / 4 = 0.75. The +2 gain appears only when
            // addedQuantity is non-zero.
            Assert.Equal(0.75f, p.Progress);
            p.Show(PassTests.Task(2, PassTask.CATEGORY.DECK, qty: 5, max: 0));
            Assert.Equal("showing 't2' 5 / 0", p.Snapshot());
            // A max of zero gives progress 0.
            Assert.Equal(0f, p.Progress);
            p.Show(PassTests.Task(3, PassTask.CATEGORY.DECK, done: true));
            Assert.Equal("showing 't3' done", p.Snapshot());
            // The second Dismiss adds no second Dismissing event, and Dismissed asks for the next
            // toast exactly once.
            p.Dismiss(); p.Dismiss();
            p.Dismissed();
            Assert.Equal(1, s.Next);
            Assert.Equal(new[] { ProgressedTaskChange.Shown, ProgressedTaskChange.Shown, ProgressedTaskChange.Shown, ProgressedTaskChange.Dismissing }, changes);
        }
    }
}
