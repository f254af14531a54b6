/*
 * Tests a poll presenter and an EFC vote presenter against Seam recording doubles of their host
 * and service interfaces. Each test builds the presenter over the proxy and calls an action on it.
 * It then runs the recorded callback by hand, as if the server had replied, and asserts on the
 * presenter's properties or its Snapshot string. Because Complete always runs the last recorded
 * call of a name, the order of actions and completions in each test decides which reply lands
 * where.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.EFCVote;
using UR.Game.Screens.Poll;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 22: the poll (timing, choice, vote, refusal) and the EFC ban vote.</summary>
    public class PollTests
    {
        /// <summary>
        /// Builds a poll with id 3 and two answers, ids 1 and 2, so Select(1) and Select(2) name
        /// real answers; only the state, end time and over flag vary.
        /// </summary>
        static Poll APoll(string state, long end = 2000, bool over = false) => new Poll(Given.D(
            "id", 3L, "state", state, "endTime", end, "isOver", over,
            "answers", new List<object> { Given.D("id", 1L), Given.D("id", 2L) }));

        /// <summary>
        /// Now is pinned at 1000, so an open poll ending at 2000 reports EndsIn with 1000 left,
        /// while one ending at 1000 has reached its end and reports Closed with 0. The over flag or
        /// a "closed" state closes it even though 1000 remain.
        /// </summary>
        [Theory]
        [InlineData("levelTooLow", 2000, false, PollWhen.LevelTooLow, 0)]
        [InlineData("open", 2000, false, PollWhen.EndsIn, 1000)]
        [InlineData("open", 1000, false, PollWhen.Closed, 0)]
        [InlineData("open", 2000, true, PollWhen.Closed, 1000)]
        [InlineData("closed", 2000, false, PollWhen.Closed, 1000)]
        public void TheBannerIsClosedByStateFlagOrClock(string state, long end, bool over, PollWhen when, long left)
        {
            // Seam strips "get_" from getters, so this one answer serves Now whether it is a
            // method or a property.
            var host = Seam<IPollHost>.Make().On("Now", 1000L);
            var p = new PollPresenter(host.It);
            p.Open();
            // Feeds the built poll to the delegate of the last Get call, the reply to Open's load.
            host.Complete("Get", APoll(state, end, over));
            Assert.Equal(when, p.When(out var secondsLeft));
            Assert.Equal(left, secondsLeft);
        }

        [Fact]
        public void AVoteLocksTheChoiceAndARefusalReloadsThePoll()
        {
            var host = Seam<IPollHost>.Make();
            var p = new PollPresenter(host.It);
            p.Open();
            host.Complete("Get", APoll("open"));
            // No answer is selected yet, so voting is not offered.
            Assert.False(p.CanVote);
            p.Select(2);
            p.Vote();
            // A second selection and vote while the first is in flight are dropped: only one Vote
            // call, for answer 2, is recorded, and the snapshot keeps selected=2.
            p.Select(1);
            p.Vote();
            Assert.Equal(new[] { "Vote(2,cb,cb)" }, host.Calls("Vote"));
            Assert.Equal("poll=3;selected=2;voting=True;error=-", p.Snapshot());
            ((Action<string>)host.Last("Vote")[2])("Already voted");
            // The third argument of Vote is the refusal callback; calling it shows the server's
            // text, clears the poll and starts a second Get.
            Assert.Equal(new[] { "ShowRefusal(Poll,Already voted)" }, host.Calls("ShowRefusal"));
            Assert.Equal("poll=-;selected=0;voting=False;error=-", p.Snapshot());
            Assert.Equal(2, host.Count("Get"));
            // The reloaded poll is in state "voted", so the next Select and Vote send nothing and
            // the results are shown instead.
            host.Complete("Get", APoll("voted"));
            p.Select(1);
            p.Vote();
            Assert.Single(host.Calls("Vote"));   // only an open poll takes a vote
            Assert.True(p.ShowsResults);
        }

        [Fact]
        public void ALoadFailureKeepsTheServersMessageAndLateAnswersAfterDisposeAreIgnored()
        {
            var host = Seam<IPollHost>.Make();
            var p = new PollPresenter(host.It);
            p.Open();
            ((Action<string>)host.Last("Get")[1])("Maintenance");
            // The second argument of Get is the failure callback; its message is kept as the error
            // while the poll stays empty.
            Assert.Equal("poll=-;selected=0;voting=False;error=Maintenance", p.Snapshot());
            // Starts a load and then disposes, so the Get completed next arrives after Dispose and
            // must leave Poll null.
            p.Load();
            p.Dispose();
            host.Complete("Get", APoll("open"));
            Assert.Null(p.Poll);
        }

        [Fact]
        public void AReplyWithoutAPollMeansNoPoll()
        {
            // A reply with no "poll" key yields null rather than an empty poll.
            Assert.Null(Poll.From(new Data(new Dictionary<string, object>())));
            Assert.Equal(3, Poll.From(new Data(Given.D("poll", Given.D("id", 3L)))).ID);
        }

        // --- EFC vote

        static CharacterDataToVote Character(int id, int against, int forIt) =>
            new CharacterDataToVote(new Data(Given.D("characterID", (long)id, "nbVoteAgainst", (long)against, "nbVoteFor", (long)forIt)));

        /// <summary>
        /// With 1000 passed after the list, one percent is 10: character 1 is 15 against less 4
        /// for, net 11, and shows as banned; character 2 nets 10 and stays votable; character 3
        /// already carries the player's ban vote.
        /// </summary>
        [Fact]
        public void TilesAreBannedPastOnePercentNetAndVotedOnesCanNoLongerBeVoted()
        {
            var services = Seam<IEFCVoteServices>.Make();
            var vote = new EFCVotePresenter(services.It);
            vote.Show();
            Assert.StartsWith("loading", vote.Snapshot());
            // Arguments go to the LoadVotes callback in order: open flag, characters, the count
            // used for the ban share, the vote summary, the player's past votes, and an empty
            // list.
            services.Complete("LoadVotes", true,
                new List<CharacterDataToVote> { Character(1, 15, 4), Character(2, 14, 4), Character(3, 0, 0) }, 1000,
                new VoteSummary(new Data(Given.D("voteLeft", 2L))),
                new List<PlayerVotedCharacterData> { new PlayerVotedCharacterData(new Data(Given.D("characterID", 3L, "kindOfVote", "ban"))) },
                new List<int>());
            Assert.Equal("open sub='{0} votes left' left=2 [1 vote banned] [2 vote] [3 voted=ban]", vote.Snapshot());
        }

        /// <summary>
        /// Sends a real ban vote through the handler, reads the kindOfVote it wrote to the console,
        /// and feeds that word back as a past vote, so the sent kind and the kind the presenter
        /// reads must agree.
        /// </summary>
        [Fact]
        public void ABanVoteIsSentAsTheKindThePopupReadsBackAsBan()
        {
            // the managers the API reads, as the API's own tests make them
            TestServer.RunHooksBeforeScene();
            var go = new UnityEngine.GameObject("Managers");
            go.AddComponent<CoroutinesMng>();
            go.AddComponent<ServerMng>();
            go.AddComponent<TranslationMng>();
            go.AddComponent<SettingsMng>();
            TestServer.Start();
            var log = new System.IO.StringWriter();
            var console = Console.Out;
            // The log is wrapped with TextWriter.Synchronized so that writes to it are serialized.
            Console.SetOut(System.IO.TextWriter.Synchronized(log));
            try
            {
                EFCVoteHandler.DoEFCVote(3, true, null);
                // Pump keeps the test server running until the log shows the efc.vote request.
                Assert.True(TestServer.Pump(() => log.ToString().Contains("efc.vote")));
            }
            finally { Console.SetOut(console); }
            // Takes the first kindOfVote value in the logged JSON; an empty match would fail the
            // snapshot check below.
            var sent = System.Text.RegularExpressions.Regex.Match(log.ToString(), "\"kindOfVote\":\"(\\w+)\"").Groups[1].Value;

            var services = Seam<IEFCVoteServices>.Make();
            var vote = new EFCVotePresenter(services.It);
            vote.Show();
            // A null summary gives an empty subtitle and zero votes left.
            services.Complete("LoadVotes", true, new List<CharacterDataToVote> { Character(3, 0, 0) }, 0, null,
                new List<PlayerVotedCharacterData> { new PlayerVotedCharacterData(new Data(Given.D("characterID", 3L, "kindOfVote", sent))) }, null);
            Assert.Equal("open sub='' left=0 [3 voted=ban]", vote.Snapshot());
        }

        [Theory]
        [InlineData(false, 2, "closed sub='Vote closed' left=2 [1]")]
        [InlineData(true, 0, "open sub='{0} votes left' left=0 [1]")]
        public void NoTileCanBeVotedOnceTheVoteIsClosedOrNoVotesAreLeft(bool open, int left, string snapshot)
        {
            var services = Seam<IEFCVoteServices>.Make();
            var vote = new EFCVotePresenter(services.It);
            vote.Show();
            services.Complete("LoadVotes", open, new List<CharacterDataToVote> { Character(1, 0, 0) }, 0,
                new VoteSummary(new Data(Given.D("voteLeft", (long)left))), null, null);
            // Tile 1 shows with no vote marker in both cases.
            Assert.Equal(snapshot, vote.Snapshot());
            vote.Vote(1, true);
            // The Vote call still reaches the services, and completing it reloads, which makes
            // LoadVotes the second call.
            services.Complete("Vote");
            Assert.Equal(2, services.Count("LoadVotes"));
        }
    }
}
