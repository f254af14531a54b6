/*
 * Tests the rift screens at two levels: the hub and HUD presenters through small fakes of their
 * seams, and the running program's skills tree and keyboard card navigation. The fakes record
 * calls as strings or counters and keep callbacks such as CreateNewRift's or FetchRanking's, so
 * each test decides when an async answer arrives and whether it succeeds. The program-level tests
 * sign in first and replace or add to shared singletons and UI hosts, then undo those changes in
 * finally blocks.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.RiftHub;
using UR.Game.Screens.RiftHud;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 12, Rift: starting or continuing a run, the skill reset, the end card's claim and the ranking climb.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class RiftTests
    {
        /// <summary>
        /// Hub data fake: its flags are set per test, LacksPlayableCharacters reports Need and Have
        /// and is true only when Have &lt; Need, and ResetSkills completes at once.
        /// </summary>
        sealed class HubData : IRiftHubData
        {
            public bool HasRun { get; set; }
            public bool ResetBlockedByRun { get; set; }
            /// <summary>
            /// This fixed cost is the 50 that shows up in the reset confirmation text.
            /// </summary>
            public int ResetCost => 50;
            public bool ExplorerUnlocked { get; set; }
            public int Need, Have;
            /// <summary>
            /// With Need 8 and Have 5 it returns true with min 8 and now 5, the numbers in the
            /// expected alert.
            /// </summary>
            public bool LacksPlayableCharacters(out int min, out int now) { min = Need; now = Have; return Have < Need; }
            public Action Ok, Failed;
            public int Creates;
            /// <summary>
            /// The callbacks are stored and not called, so the presenter stays in its starting
            /// state until the test calls Ok or Failed.
            /// </summary>
            public void CreateNewRift(Action ok, Action failed) { Creates++; Ok = ok; Failed = failed; }
            public int Resets;
            /// <summary>
            /// Calling done synchronously means any change event from the reset is raised inside
            /// the presenter's ResetSkills call.
            /// </summary>
            public void ResetSkills(Action done) { Resets++; done(); }
            public void FetchRanking(Action<Ranking> done) => done(null);
            public Player Me => null;
        }

        /// <summary>
        /// Navigation fake that logs each call as a short tag; Alert and Confirm log their
        /// formatted text so the tests compare final sentences.
        /// </summary>
        sealed class HubNav : IRiftHubNavigation
        {
            public readonly List<string> Calls = new List<string>();
            public void ShowRift() => Calls.Add("rift");
            public void Back() => Calls.Add("back");
            public void OpenSite(string path) => Calls.Add("site");
            public void ShowObjectives() => Calls.Add("objectives");
            public void HideObjectivesBadge() => Calls.Add("badge");
            public void Alert(string titleKey, string textKey, params object[] args) => Calls.Add("alert:" + string.Format(textKey, args));
            /// <summary>
            /// Confirm always answers yes immediately, so a confirmed action runs within the same
            /// call as the prompt.
            /// </summary>
            public void Confirm(string titleKey, string textKey, object[] args, Action yes) { Calls.Add("confirm:" + string.Format(textKey, args)); yes(); }
        }

        [Fact]
        public void PlayRefusesAShortfallCreatesOnceAndAFailureGivesTheButtonBack()
        {
            var data = new HubData { Need = 8, Have = 5 };
            var nav = new HubNav();
            var hub = new RiftHubPresenter(data, nav);
            // Before any tap the hint reads Need/Have, here 8/5.
            Assert.Equal("starting=0 label=Play hint=8/5", hub.Snapshot());
            hub.Play();
            // Single() also proves the refused Play made no other navigation call.
            Assert.Equal("alert:You need 8 playable characters to start a run (5 now).", nav.Calls.Single());
            Assert.Equal(0, data.Creates);

            data.Have = 8;
            hub.Play();
            hub.Play();                              // a second tap while creating is ignored
            Assert.Equal("starting=1 label=Wait hint=-", hub.Snapshot());
            Assert.Equal(1, data.Creates);
            // A failed creation must release the starting state so the Play label comes back.
            data.Failed();
            Assert.Equal(RiftPlayLabel.Play, hub.PlayLabel);
            hub.Play();
            // Success shows the rift and clears StartingRun.
            data.Ok();
            Assert.Equal("rift", nav.Calls.Last());
            Assert.False(hub.StartingRun);

            data.HasRun = true; data.Have = 0;       // an existing run skips the shortfall
            Assert.Equal("starting=0 label=Continue hint=-", hub.Snapshot());
            hub.Play();
            // Creates stays at 2, the second being the Play after the failure: continuing an
            // existing run does not create one.
            Assert.Equal(2, data.Creates);
            // The three calls are the shortfall alert, then a rift from the created run and a rift
            // from the continued one.
            Assert.Equal(3, nav.Calls.Count);
        }

        [Fact]
        public void SkillsResetOnlyOutsideARunAndObjectivesNeedTheExplorersLeague()
        {
            // Reset blocked and the Explorers league locked, so both first attempts must end in
            // alerts only.
            var data = new HubData { ResetBlockedByRun = true };
            var nav = new HubNav();
            var hub = new RiftHubPresenter(data, nav);
            var changes = new List<RiftHubChange>();
            hub.Changed += changes.Add;
            hub.ResetSkills();
            hub.OpenObjectives();
            Assert.Equal(0, data.Resets);
            data.ResetBlockedByRun = false; data.ExplorerUnlocked = true;
            hub.ResetSkills();
            hub.OpenObjectives();
            // Order matters: the two refusals, then the confirmed reset, then the badge hidden
            // before objectives open.
            Assert.Equal(new[] { "alert:You can't reset your skills while you have an ongoing rift run",
                "alert:Unlocks exploration objectives and legendary paths", "confirm:Reset your skills for 50 clintz?", "badge", "objectives" }, nav.Calls);
            // Only the accepted reset raises a change.
            Assert.Equal(new[] { RiftHubChange.Skills }, changes);
        }

        /// <summary>
        /// Counts how often the reward window is opened.
        /// </summary>
        sealed class Opener : IRiftHudRewards
        {
            public int Opened;
            public void Open(IReadOnlyList<Reward> rewards) => Opened++;
        }

        /// <summary>
        /// One gold reward worth 5, built from a plain dictionary.
        /// </summary>
        static Reward Reward() => new Reward(PlayTests.D(("type", "gold"), ("value", 5L)));

        [Fact]
        public void TheClaimButtonWaitsForRewardsOrTheTimeoutAndHidesWhenNothingCame()
        {
            var opener = new Opener();
            var hud = new RiftHudPresenter(opener);
            hud.OpenGameOver();
            // Nothing has arrived and no timeout has passed, so Claim is refused.
            Assert.False(hud.Claim());
            // A null reward list leaves the card not ready.
            hud.SetRewards(null);
            Assert.Equal("infos=-- go=1 ready=0 claimed=0 rewards=null btn=Pending- stats=0", hud.Snapshot());
            // The timeout makes the card ready without rewards and turns the label to Continue.
            hud.ClaimTimeout();
            Assert.Equal("infos=-- go=1 ready=1 claimed=0 rewards=null btn=Continue+ stats=0", hud.Snapshot());
            // Claim succeeds once; after it the button is hidden and stats are shown.
            Assert.True(hud.Claim());
            Assert.Equal("infos=-- go=1 ready=1 claimed=1 rewards=null btn=Continue+(hidden) stats=1", hud.Snapshot());
            hud.SetRewards(new[] { Reward(), null });   // late rewards open at once
            // The null entry is not counted, so two entries give rewards=1; rewards coming after
            // the claim open immediately and relabel the button.
            Assert.Equal("infos=-- go=1 ready=1 claimed=1 rewards=1 btn=MyRewards+ stats=1", hud.Snapshot());
            Assert.Equal(1, opener.Opened);
            // Claiming again is refused but reopens the rewards, so Opened goes to 2.
            Assert.False(hud.Claim());
            Assert.Equal(2, opener.Opened);

            hud.OpenGameOver();
            hud.SetRewards(new[] { Reward() });
            hud.ClaimTimeout();                       // too late: the Claim label stays
            Assert.Equal(RiftClaimLabel.Claim, hud.ClaimLabel);
            // Closing and reopening the card, then a timeout after the close, must leave
            // RewardsReady false: the stale timeout is ignored.
            hud.CloseGameOver();
            hud.OpenGameOver();
            hud.CloseGameOver();
            hud.ClaimTimeout();
            Assert.False(hud.RewardsReady);
        }

        /// <summary>
        /// Run fake: stats always report 3 fights, and the ranking callback is kept for the test to
        /// fire.
        /// </summary>
        sealed class Run : IRiftHudRun
        {
            public Action<Ranking> Done;
            public bool TryGetRunStats(out RiftRunStats stats) { stats = new RiftRunStats { Fights = 3 }; return true; }
            public void FetchRanking(Action<Ranking> done) => Done = done;
            public string PlayerName => "me";
        }

        /// <summary>
        /// Builds a ranking with one line per given rank and the player's own line at myRank with
        /// score 99.
        /// </summary>
        static Ranking Board(int myRank, params int[] ranks) => new Ranking(PlayTests.D(
            ("rankingLines", ranks.Select(r => (object)new Dictionary<string, object> { { "rank", (long)r } }).ToList()),
            ("playerRankingLine", new Dictionary<string, object> { { "rank", (long)myRank }, { "score", 99L } })));

        /// <summary>
        /// Row 2 keeps 2,3,4,5, the four ranks just below 8, dropping 1 and 9, with a gap since 5
        /// is not next to 8; row 3 has 59 right above 60 and no gap; rank 0 counts as unranked.
        /// </summary>
        [Theory]
        [InlineData(0, new int[0], false, "", false, 0, 0)]
        [InlineData(8, new[] { 9, 5, 1, 2, 3, 4 }, true, "2,3,4,5", true, 4, 12)]
        [InlineData(60, new[] { 59, 57, 58 }, true, "57,58,59", false, 4, 72)]
        [InlineData(3, new int[0], true, "", false, 1, 4)]
        public void TheClimbEstimateComesFromTheLinesAboveThePlayer(int myRank, int[] ranks, bool ranked, string above, bool gap, int climb, int start)
        {
            var c = RiftHudPresenter.BuildClimb(Board(myRank, ranks), "me");
            Assert.Equal(ranked, c.Ranked);
            Assert.Equal(above, string.Join(",", c.Above.Select(l => l.Rank)));
            Assert.Equal(gap, c.Gap);
            Assert.Equal(climb, c.Climb);
            Assert.Equal(start, c.StartRank);
        }

        [Fact]
        public void ARankingThatArrivesAfterTheCardClosedIsDropped()
        {
            var run = new Run();
            // No rewards opener is needed here, only the run seam.
            var hud = new RiftHudPresenter(null, run);
            hud.OpenGameOver();
            hud.LoadRanking();
            hud.CloseGameOver();
            // The answer lands after the card closed, so loading stays set and no climb is built.
            run.Done(Board(3));
            Assert.True(hud.RankingLoading);
            Assert.Null(hud.RankClimb);

            hud.OpenGameOver();
            hud.LoadRanking();
            // With the card open the answer resolves loading, and the climb takes the run's player
            // name.
            run.Done(Board(3));
            Assert.False(hud.RankingLoading);
            Assert.Equal("me", hud.RankClimb.MyName);
            // Run stats are read from the fake, which always reports 3 fights.
            hud.RefreshRunStats();
            Assert.Equal(3, hud.RunStats.Fights);
        }

        // The program signed in (its own start), its rift player with no point left: in the skills tree, a skill whose parent
        // is unlocked shows its Unlock disabled, not "Signal lost · requires : <the parent>".
        [Fact]
        public void WithNoPointLeftASkillWhoseParentIsUnlockedShowsItsUnlockDisabled()
        {
            // Signed in, rift player loaded, empty host ready for the inline tree.
            var host = SkillsHostOfALoadedRiftPlayer();
            var rp = RiftMng.Instance.RiftPlayer;
            // Zero available points is what should disable Unlock.
            rp.SetData(PlayTests.D(("availableSkillPoints", 0L)));
            var first = RiftMng.Instance.FirstSkill;
            // The first child skill not yet unlocked; its index also picks its identity tab as
            // branch % 4.
            int branch = first.Skills.FindIndex(s => !rp.UnlockedSkillsIDs.Contains(s.ID));
            try
            {
                RiftSkillsModal.ShowInline(RiftSkillTree.Build(first), host);
                // The tab is found by its upper-case name before the skill title can be clicked.
                UIInput.Click(Driver.Find(RiftSkillTree.IdentityNames[branch % 4].ToUpperInvariant()));
                UIInput.Click(Driver.Find(first.Skills[branch].Title));
                // Waits up to 30 seconds for either the action button or the state text of the
                // details.
                var state = (TextElement)StartTests.Await(() => Driver.Find("sk-cta") ?? Driver.Find("sk-d-state"), DateTime.UtcNow.AddSeconds(30), "its details");
                Assert.Equal("UNLOCK · 1 PT", state.text);
                Assert.False(state.enabledSelf);
            }
            finally { RiftSkillsModal.HideInline(); host.RemoveFromHierarchy(); }
        }

        // A skills tree shown inline, then another tree opened in the modal: the inline host no longer holds the first.
        [Fact]
        public void AnotherTreeOpenedInTheModalLeavesTheInlineHostEmpty()
        {
            var host = SkillsHostOfALoadedRiftPlayer();
            var first = RiftMng.Instance.FirstSkill;
            try
            {
                // Showing inline puts exactly one child in the host.
                RiftSkillsModal.ShowInline(RiftSkillTree.Build(first), host);
                Assert.Equal(1, host.childCount);
                // Opening a tree in the modal must take the inline tree out of the host.
                RiftSkillsModal.Show(RiftSkillTree.Build(first));
                Assert.Equal(0, host.childCount);
            }
            finally { NewUI.SiteModal.Hide(); host.RemoveFromHierarchy(); }
        }

        // The program signed in with its rift player loaded, and an empty host on the layer service's panel for an
        // inline skills tree.
        static VisualElement SkillsHostOfALoadedRiftPlayer()
        {
            // Signs in, then pumps the test server until the rift player callback has run.
            StartTests.SignIn();
            bool loaded = false;
            RiftMng.Instance.GetRiftPlayer(() => loaded = true);
            Assert.True(TestServer.Pump(() => loaded));
            var host = new VisualElement();
            // The host goes on the layer service's container so the inline tree is attached to a
            // live panel.
            Driver.Find("LayerServiceHost-container").Add(host);
            return host;
        }

        /// <summary>
        /// Reads and writes private instance fields by name, to stage the scene objects without
        /// their usual setup.
        /// </summary>
        static void Set(object o, string field, object value) => o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(o, value);
        static object Get(object o, string field) => o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);

        // At a pick, a hand card (y -2) under a table card (y 2), seen by the rift's camera (far from the program's own
        // scene): with the hand card lit, Up goes to the card above and Down back.
        [Fact]
        public void KeyboardUpAndDownMoveBetweenTheRiftsCardsAsTheyLieOnScreen()
        {
            // The real singletons are saved so finally can put them back.
            var (oldScene, oldMng) = (RiftScene.Instance, RiftMng.Instance);
            var made = new List<UnityEngine.GameObject>();
            // Every object made is recorded so finally destroys all of them.
            UnityEngine.GameObject Made(string name, bool active = true)
            {
                var go = new UnityEngine.GameObject(name);
                go.SetActive(active);
                made.Add(go);
                return go;
            }
            RiftCardPrefab CardAt(float y)
            {
                var card = Made("Card").AddComponent<RiftCardPrefab>();
                // x 1000 keeps the cards away from the program's own scene and in front of the
                // rift camera.
                card.transform.position = new UnityEngine.Vector3(1000, y, 0);
                Set(card, "card", new RiftCard(PlayTests.D(("idCharacter", 1L))));
                return card;
            }
            try
            {
                RiftScene.Instance = Made("RiftScene", false).AddComponent<RiftScene>();
                var cam = Made("Camera").AddComponent<UnityEngine.Camera>();
                // The camera sits at the same x, 10 units back on z, so both cards at y -2 and y 2
                // are in its view.
                cam.transform.position = new UnityEngine.Vector3(1000, 0, -10);
                Set(RiftScene.Instance, "mainCamera", cam);
                RiftMng.Instance = Made("RiftMng", false).AddComponent<RiftMng>();
                // A rift at the R_PICK_CARD step is the pick state the navigation works in.
                Set(RiftMng.Instance, "currentRift", new Rift(PlayTests.D(("step", "R_PICK_CARD"))));
                var hand = CardAt(-2);
                var above = CardAt(2);
                var nav = Made("RiftNav").AddComponent<NewUI.RiftNavScope>();
                // The hand card starts as the lit card.
                Set(nav, "current", hand);

                // HandleMove returns true when it moved; Up must pick the card higher on screen.
                Assert.True(nav.HandleMove(UnityEngine.Vector2Int.up));
                Assert.Same(above, Get(nav, "current"));
                Assert.True(nav.HandleMove(UnityEngine.Vector2Int.down));
                Assert.Same(hand, Get(nav, "current"));
            }
            finally
            {
                (RiftScene.Instance, RiftMng.Instance) = (oldScene, oldMng);
                // DestroyImmediate removes the objects now, before the next test.
                foreach (var o in made) UnityEngine.Object.DestroyImmediate(o);
            }
        }
    }
}
