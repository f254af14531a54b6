extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using UR.Game.Screens.TeamBattleScreen;
using UR.Game.Screens.TeamEmotes;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 11, Team battle: matchmaking step, leaving, picks and bans, invite paging, the deck rules, emotes.</summary>
    public class TeamBattleTests
    {
        sealed class BattleData : ITeamBattleData
        {
            public int MyId => 1;
            public Player Me => null;
            public Team Team => null;
            /// <summary>
            /// The battle's id is 40, which is why the recorded bans and picks read "ban:40:..."
            /// and "pick:40:...".
            /// </summary>
            public TeamBattle Battle { get; set; } = new TeamBattle(PlayTests.D(("id", 40L)));
            public MatchmakingFacts Facts = new MatchmakingFacts();
            /// <summary>
            /// Matchmaking returns the public Facts field, so each theory row sets the team's facts
            /// in one object initializer.
            /// </summary>
            public MatchmakingFacts Matchmaking() => Facts;
            public bool IsBansStep { get; set; }
            public bool IsDraftStep => true;
            public int TurnPlayerId { get; set; } = 1;
            public int StepTimeLeft => 10;
            public void AdvanceStepClock() { }
            public List<int> Banned = new List<int>();
            /// <summary>
            /// BannedClans hands out the same list a test filled, so setting Banned = { 4 } marks
            /// clan 4 as already banned.
            /// </summary>
            public List<int> BannedClans() => Banned;
            public List<int> MyPicks { get; set; } = new List<int>();
            public List<CardInDeck> MyDeck { get; set; }
            public int DecksSentCount => 0;
            public int PlayersCount => 2;
            public int ReadyCount => 0;
            public bool CanReadyInBattle => true;
            public bool CanForfeit => true;
            public float ForfeitRemaining => 0;
            public bool ResultReady => false;
            public IList<int> AvailableClans { get; set; } = new List<int> { 1, 2, 3, 4 };
            public Clan GetClan(int id) => null;
            public long Timestamp => 0;
            public List<Player> Invitable;
            /// <summary>
            /// The callback runs at once with Invitable, which stays null unless the test sets it.
            /// </summary>
            public void GetInvitablePlayers(Action<List<Player>> done) => done(Invitable);
            public void GetPickableCharacters(List<int> picks, Action<List<CardInDeck>> done) { }
            public void EnsureCardData(CardInDeck c, Action done) => done();
            public List<CardInDeck> Generated;
            /// <summary>
            /// Generated is null unless the test sets it; the deck tests use that null to make
            /// generation fail.
            /// </summary>
            public void GenerateDeck(List<int> clanIds, Action<List<CardInDeck>> done) => done(Generated);
        }

        sealed class Actions : ITeamBattleActions
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Holds the most recent ban or pick completion, left uncalled until the test invokes
            /// it to play the server's answer.
            /// </summary>
            public Action Pending;
            public void PlaySfx(string id) { }
            public void PlayMusic(string id) { }
            public void StopMusic() { }
            /// <summary>
            /// The text key is formatted with its arguments, so a recorded alert holds the finished
            /// message, such as the two-clan ban cap.
            /// </summary>
            public void Alert(string titleKey, string textKey, params object[] args) => Calls.Add("alert:" + string.Format(textKey, args));
            /// <summary>
            /// Confirm records itself and accepts at once, so the step that follows a confirmation
            /// is recorded right after it, as in "confirm|leave".
            /// </summary>
            public void Confirm(string titleKey, string textKey, Action yes) { Calls.Add("confirm"); yes(); }
            public void RequestStatus() => Calls.Add("status");
            public void SetReadyInBattle(int battleId) { }
            public void Forfeit(int battleId, Action done) { }
            public void SetReady(Action done) { }
            public void StartMatchmaking(Action done) { }
            public void StopMatchmaking() => Calls.Add("stop");
            public void LeaveTeam() => Calls.Add("leave");
            public void InvitePlayer(Player p) { }
            public void InviteAI() { }
            public void BanClans(int battleId, List<int> ids, Action done) { Calls.Add($"ban:{battleId}:{string.Join(",", ids)}"); Pending = done; }
            public void PickClans(int battleId, List<int> ids, Action done) { Calls.Add($"pick:{battleId}:{string.Join(",", ids)}"); Pending = done; }
            public void CreateDeck(int battleId, List<CardInDeck> cards, Action done) { }
            public void EndBattle(int battleId, Action done) { }
            public void HideBackground() { }
            public bool EmoteOnCooldown => false;
            public bool EmoteReady => true;
            public void SendEmote(EmotesConfig.EMOTE emote) { }
        }

        /// <summary>
        /// Columns: team exists, player count, everyone ready, in matchmaking, manual, not leader,
        /// then the expected status key and the controls shown. The third row, a manual leader not
        /// yet searching, has no status and shows Find; the fourth differs only in not being the
        /// leader and gets the waiting text instead.
        /// </summary>
        [Theory]
        [InlineData(false, 0, false, false, false, false, "Waiting until everyone is ready...", "invite")]
        [InlineData(true, 2, true, true, true, false, "Searching opponents", "emotes,stop")]
        [InlineData(true, 2, true, false, true, false, null, "emotes,find")]
        [InlineData(true, 2, true, false, true, true, "Waiting for the Team Leader to start matchmaking", "emotes")]
        [InlineData(true, 1, true, false, false, false, "Connecting to matchmaking servers...", "invite")]
        public void TheMatchmakingStepFollowsTheTeamsFacts(bool team, int players, bool allReady, bool inMm, bool manual, bool notLeader, string status, string shown)
        {
            // The last column is negated here, so rows that leave it false describe the team
            // leader.
            var data = new BattleData { Facts = new MatchmakingFacts { TeamExists = team, PlayersCount = players, EveryoneReady = allReady, InMatchmaking = inMm, Manual = manual, Leader = !notLeader } };
            var m = new TeamBattlePresenter(data, new Actions()).Matchmaking();
            // The flags are collected in a fixed order (invite, emotes, stop, find), so the joined
            // string can be compared directly with the row's expectation.
            var flags = new List<string>();
            if (m.ShowInvite) flags.Add("invite");
            if (m.ShowEmotes) flags.Add("emotes");
            if (m.ShowStop) flags.Add("stop");
            if (m.ShowFind) flags.Add("find");
            Assert.Equal(status, m.StatusKey);
            Assert.Equal(shown, string.Join(",", flags));
        }

        /// <summary>
        /// With no team nothing is called and a hide is requested instead. Manual and searching,
        /// leaving is refused with an alert. Manual but idle, a confirmation leads to leave.
        /// Searching but not manual, the confirmation stops the search instead.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, "")]
        [InlineData(true, true, true, "alert:Can't leave a team while in matchmaking")]
        [InlineData(true, true, false, "confirm|leave")]
        [InlineData(true, false, true, "confirm|stop")]
        public void LeavingDependsOnTheTeamAndTheSearch(bool team, bool manual, bool inMm, string calls)
        {
            var actions = new Actions();
            var p = new TeamBattlePresenter(new BattleData { Facts = new MatchmakingFacts { TeamExists = team, Manual = manual, InMatchmaking = inMm } }, actions);
            var hidden = new List<TeamBattlePanel>();
            p.HideRequested += hidden.Add;
            p.Leave();
            Assert.Equal(calls, string.Join("|", actions.Calls));
            // Exactly one hide request is expected when there is no team, and none when there is
            // one.
            Assert.Equal(team ? 0 : 1, hidden.Count);
        }

        [Fact]
        public void BansAreCappedCheckedAndSentAsACopyOnlyOnMyTurn()
        {
            // Clan 4 is already banned, clan 3 is already my pick, and five clans are offered; the
            // player's turn is taken from the default TurnPlayerId of 1.
            var data = new BattleData { IsBansStep = true, Banned = { 4 }, MyPicks = { 3 }, AvailableClans = new List<int> { 1, 2, 3, 4, 5 } };
            var actions = new Actions();
            var p = new TeamBattlePresenter(data, actions);
            p.BeginPicksAndBans();
            // Ban with nothing selected alerts first; clicking 4 and 3 then gives the banned and
            // already-picked alerts.
            p.Ban();
            p.ClickClan(4);
            p.ClickClan(3);
            // After 1 and 2 are selected the cap of two is reached, so clan 5 gets the cap alert.
            p.ClickClan(1); p.ClickClan(2); p.ClickClan(5);   // the third is refused
            // Clicking 2 twice deselects it and selects it again, so the selection ends as 1 and 2
            // with no new alert.
            p.ClickClan(2); p.ClickClan(2);                   // deselecting at the cap is not
            Assert.Equal(new[] { "alert:Select at least one clan to ban, or skip the selection", "alert:This clan is banned",
                "alert:You already picked this clan", "alert:You can't ban more than 2 clans" }, actions.Calls);
            // Each tile is (clan id, selected, banned): 1 and 2 are selected, and only 4 is marked
            // banned.
            Assert.Equal(new[] { (1, true, false), (2, true, false), (3, false, false), (4, false, true), (5, false, false) },
                p.PbClanTiles().Select(t => (t.ClanId, t.Selected, t.Banned)));

            actions.Calls.Clear();
            p.Ban();
            // Once the held callback runs, the selection is expected to be empty.
            actions.Pending();
            Assert.Equal("ban:40:1,2", actions.Calls.Single());
            Assert.Empty(p.PbSelected);

            data.IsBansStep = false;
            // Outside the bans step, the banned clan 4 is left out of the tiles.
            Assert.Equal(new[] { 1, 2, 3, 5 }, p.PbClanTiles().Select(t => t.ClanId));
            p.RandomOrFinish();
            // With no clans selected, the expected call is a pick of the single id 0.
            Assert.Equal("pick:40:0", actions.Calls.Last());
            // A picks list holding a real pick followed by that 0 is expected to count as done.
            Assert.True(TeamBattlePresenter.IsDonePicking(new List<int> { 5, 0 }));

            data.TurnPlayerId = 2;
            p.ClickClan(1);
            p.SkipBans();
            // Once it is another player's turn, neither the click nor the skip adds a call, so the
            // ban and the pick are still the only two.
            Assert.Equal(2, actions.Calls.Count);
        }

        [Theory]
        [InlineData(30, false, 30)]
        [InlineData(31, true, 30)]
        public void InvitePagesHoldThirtyPlayers(int count, bool hasNext, int end)
        {
            // Players are numbered from 1 and named "p" plus that number; only the count matters
            // to the paging.
            var data = new BattleData { Invitable = Enumerable.Range(1, count).Select(i => new Player(i, "p" + i)).ToList() };
            var p = new TeamBattlePresenter(data, new Actions());
            p.OpenInvite();
            Assert.Equal(hasNext, p.InviteCanNext);
            // With 30 players the first page ends at 30 and has no next page; with 31 it still
            // ends at 30 but a next page exists.
            Assert.Equal(end, p.InviteEnd);
            Assert.False(p.InviteCanPrev);
            p.InviteNext();
            // After InviteNext the page's end is expected to equal the player count in both rows,
            // and a previous page becomes available.
            Assert.Equal(count, p.InviteEnd);
            Assert.True(p.InviteCanPrev);
            p.InvitePrev(); p.InvitePrev();
            // The second InvitePrev is expected to stay at page 0 rather than go below it.
            Assert.Equal(0, p.InvitePage);
        }

        static CardInDeck Card(long id, int level) => new CardInDeck(PlayTests.D(("id", id), ("level", (long)level)));

        [Theory]
        [InlineData(8, 3, true)]
        [InlineData(8, 4, false)]
        [InlineData(7, 3, false)]
        public void ADeckNeedsEightCardsWithinTheStarCap(int cards, int level, bool valid)
        {
            // Each row's cards share one level: eight at level 3 are valid, while eight at level 4
            // or seven at level 3 are not.
            var data = new BattleData { Generated = Enumerable.Range(1, cards).Select(i => Card(i, level)).ToList() };
            // The generator returns one entry more than the row's count, yet CardsCount is
            // expected to equal the row's count.
            data.Generated.Add(data.Generated[0]);   // a duplicate from the generator counts once
            var p = new TeamBattlePresenter(data, new Actions());
            p.BeginDeckBuilder();
            p.AutoDeck();
            Assert.Equal(valid, p.CanValidate);
            Assert.Equal(cards, p.CardsCount);
        }

        [Fact]
        public void ADeliveredDeckIsLockedAndAFailedGenerationKeepsTheSelection()
        {
            var data = new BattleData();
            var actions = new Actions();
            var p = new TeamBattlePresenter(data, actions);
            p.BeginDeckBuilder();
            var a = Card(1, 2);
            p.TapCard(a, false);
            Assert.True(p.IsInDraftDeck(1));
            // Generated is null here, so AutoDeck alerts and keeps the card tapped before it.
            p.AutoDeck();
            Assert.Equal("alert:An error occured while trying to generate a deck", actions.Calls.Single());
            Assert.Equal(1, p.CardsCount);

            data.MyDeck = new List<CardInDeck> { a };
            // After the deck has been delivered, removing its card and adding another are both
            // expected to leave the count at one.
            p.TapCard(a, true);
            p.TapCard(Card(2, 1), false);
            Assert.Equal(1, p.CardsCount);
            data.Battle = null;
            // Validate is expected to return false once the battle is gone.
            Assert.False(p.Validate());
        }

        [Fact]
        public void TheResultShowsTheFirstXpRewardAndDrawsScoreNothing()
        {
            var rewards = new[] { ("gold", 5L), ("PLAYER_XP", 30L), ("battlepoints", 9L) }.Select(r => new Reward(PlayTests.D(("type", r.Item1), ("value", r.Item2))));
            // The XP is the value of the PLAYER_XP reward, 30, and the gold and battlepoints
            // values are ignored.
            Assert.Equal(30, TeamBattlePresenter.ResultXp(rewards));
            Assert.Equal("Draw", TeamBattlePresenter.ResultBannerKey(0, true));
            Assert.Equal("Defeat", TeamBattlePresenter.ResultBannerKey(3, false));
            // A score of 0 against 12 is expected to give -1.
            Assert.Equal(-1, TeamBattlePresenter.ResultScore(0, 12));

            var actions = new Actions();
            // ResultReady is false in the fake, so the result cannot be shown and one status
            // request is expected instead.
            Assert.False(new TeamBattlePresenter(new BattleData(), actions).CanShowResult());
            Assert.Equal("status", actions.Calls.Single());
        }
    }

    /// <summary>Job 11 from the program's start (signed in as the start tests are): the manager's status poll.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class TeamBattleProgramTests
    {
        // A poll at the battles step (5) while Juno Park, the teammate, asks to forfeit (1 of 2): the forfeit view is
        // open when the poll is done. A server of its own answers the sample's step-5 reply with his vote, then no team
        // (to the status fetch that follows a new team), which closes every team view again; the team views are a
        // recording seam meanwhile, so the program's own are left as they were.
        [Fact]
        public void AStepFivePollWithATeammatesForfeitVoteLeavesTheForfeitViewOpen()
        {
            // Signs in through the shared program start, which runs once per test process.
            StartTests.SignIn();
            Driver.Run("wait 2s");   // Home's own first polls are answered
            var sample = JsonNode.Parse(File.ReadAllText(Path.Combine(TestServer.DataDir, "teams.get.json")))["replies"].AsArray();
            var vote = sample.First(r => (int?)r["team"]?["teamBattle"]?["step"] == 5).DeepClone();
            // Marks the second player of the first team in the step-5 sample reply as asking to
            // forfeit.
            vote["team"]["teamBattle"]["teams"][0]["players"][1]["forfeit"] = true;
            var data = Directory.CreateTempSubdirectory("team-forfeit-").FullName;
            // The server gets the modified vote as its first teams reply and an empty object as
            // its second.
            File.WriteAllText(Path.Combine(data, "teams.get.json"), new JsonArray(vote, new JsonObject()).ToJsonString());
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped so
            // the second server can take that port.
            probe.Stop();
            using var app = GameServer.Program.Build(url, data);
            app.Start();
            // The private static address field is read through reflection so that its old value
            // can be restored in the finally block.
            var baseUrl = typeof(ServerConfig).GetField("baseUrl", BindingFlags.Static | BindingFlags.NonPublic);
            var server = baseUrl.GetValue(null);
            var screens = Services.Get<IMatchScreens>();
            var open = new HashSet<TeamPanel>();
            // The team views are replaced by a recording seam: the set records which panels are
            // open, and the open query reads from it.
            Services.Register(Seam<IMatchScreens>.Make().On("IsTeamPanelOpen", a => open.Contains((TeamPanel)a[0]))
                .On("ShowTeamPanel", a => open.Add((TeamPanel)a[0])).On("HideTeamPanel", a => open.Remove((TeamPanel)a[0])).It);
            baseUrl.SetValue(null, url);
            try
            {
                bool? forfeit = null;
                // The callback records whether the forfeit panel is open at the moment the poll
                // completes.
                TeamBattleMng.Instance.GetTeamBattleStatus(() => forfeit = open.Contains(TeamPanel.Forfeit));
                Assert.True(TestServer.Pump(() => forfeit != null));
                Assert.True(forfeit);
            }
            finally
            {
                // Waits for the second, empty reply to clear the team and close every view; the
                // result is ignored so that cleanup still goes on.
                TestServer.Pump(() => TeamBattleMng.Instance.CurrentTeam == null && open.Count == 0);
                Driver.Run("wait 1s");   // the status fetch's last calls
                baseUrl.SetValue(null, server);
                Services.Register(screens);
            }
        }
    }

    public class TeamEmotesTests
    {
        sealed class Host : ITeamEmotesHost
        {
            public readonly List<string> Calls = new List<string>();
            public bool HasTeam { get; set; } = true;
            public IReadOnlyList<Player> TeamPlayers { get; set; } = new[] { new Player(PlayTests.D(("id", 2L), ("level", 7L))), new Player(PlayTests.D(("id", 1L), ("level", 3L))) };
            public int MyId => 1;
            public bool BattlePlayerIsMe { get; set; }
            public bool CombatHudOn { get; set; }
            public bool TeamBattleViewOn { get; set; }
            public void ShowHudBubble(bool mine, EmotesConfig.EMOTE emote, int level) => Calls.Add($"hud:{mine}:{level}");
            public void ShowTeamBattleEmote(bool mine, EmotesConfig.EMOTE emote, int level) => Calls.Add($"lobby:{mine}:{level}");
            public string EmoteSfx(EmotesConfig.EMOTE emote) => "";
            public void PlaySfx(string name) { }
            public void SendTeammateEmote(int playerId, EmotesConfig.EMOTE emote) => Calls.Add("send:" + playerId);
        }

        [Fact]
        public void ASendShowsOurEmoteSendsItToTheOthersAndWaitsForTheCooldown()
        {
            var host = new Host { TeamBattleViewOn = true };
            var p = new TeamEmotesPresenter(host);
            p.Send(EmotesConfig.EMOTE.HELLO, false);
            p.Send(EmotesConfig.EMOTE.HELLO, false);
            // The second Send is dropped, so the calls hold only my own lobby bubble at level 3
            // and one send to player 2.
            Assert.Equal(new[] { "lobby:True:3", "send:2" }, host.Calls);
            Assert.False(p.BeginShowLayout());
            Assert.True(p.BeginHideLayout());
            // A hide can begin only once until the layout animation finishes.
            Assert.False(p.BeginHideLayout());
            p.LayoutAnimated();
            p.CooldownEnded();
            host.HasTeam = false;
            p.Send(EmotesConfig.EMOTE.HELLO, false);
            // Without a team the Send adds nothing, so the count stays at two.
            Assert.Equal(2, host.Calls.Count);

            host.HasTeam = true;
            host.CombatHudOn = true;
            p.Show(EmotesConfig.EMOTE.WOW, fromSocket: true, inFight: true);
            // An emote from the socket during a fight, with the combat HUD on, shows as the
            // partner's bubble at level 7.
            Assert.Equal("hud:False:7", host.Calls.Last());
        }

        [Theory]
        [InlineData(false, false, false, 2)]   // lobby: player 0 is the partner, so ours goes to slot 2
        [InlineData(false, true, false, 1)]
        [InlineData(true, false, true, 1)]     // in fight, the host says whether the first is me
        [InlineData(true, true, true, 2)]
        public void ALobbyBubbleGoesToTheSendersSlot(bool inFight, bool fromSocket, bool battlePlayerIsMe, int slot)
        {
            var host = new Host { BattlePlayerIsMe = battlePlayerIsMe };
            var p = new TeamEmotesPresenter(host);
            p.Show(EmotesConfig.EMOTE.COOL, fromSocket, inFight);
            Assert.Equal(slot, p.PendingBubble.Slot);
            // Slot is 1-based: slot 1 is the first team player and slot 2 the second.
            Assert.Equal(host.TeamPlayers[slot - 1], p.PendingBubble.Sender);
        }
    }
}
