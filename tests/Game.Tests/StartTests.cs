extern alias PlayerStub;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    // The tests of the running program (started once in the process, by the first of them to sign in) make one collection,
    // run as a whole: no other test's own managers (ServerMng, PlayerMng...) come in between its start and its jobs.
    /// <summary>The start job: the program's own start (the Player's Start and frames) against the server's stand-in.</summary>
    [Collection("Program")]
    public class StartTests
    {
        // Runs frames until the element shows, within the time limit.
        internal static VisualElement Await(Func<VisualElement> find, DateTime limit, string what)
        {
            VisualElement e;
            while ((e = find()) == null && DateTime.UtcNow < limit) Driver.Frame();
            Assert.True(e != null, what + " did not show in time");
            return e;
        }

        // The program starts once in the test process (the engine's start runs once): the guest's sign-in, and what it logged.
        static readonly StringWriter log = new StringWriter();
        static VisualElement signedIn;

        internal static void SignIn()
        {
            if (signedIn != null) return;
            TestServer.Start();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(log));
            // a fresh client data folder: no stored tokens; the other tests' folder is put back at the end
            var oldData = Application.persistentDataPath;
            try
            {
                Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
                var limit = DateTime.UtcNow.AddSeconds(90);

                Driver.Start();
                UIInput.Click(Await(() => Driver.Find("PLAY AS GUEST"), limit, "the login screen"));
                UIInput.Click(Await(() => Driver.Find("I agree"), limit, "the terms of use"));
                signedIn = Await(() => UIBootstrapName(), limit, "the top bar with the player's name");
            }
            finally
            {
                Console.SetOut(console);
                Application.persistentDataPath = oldData;
            }
        }

        [Fact]
        public void AGuestSignsInAndReachesHome()
        {
            SignIn();
            Assert.Equal("Home", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal("Guest4201", ((Label)signedIn).text);
            Assert.Contains("[server] auth.register", log.ToString());
            Assert.Contains("[server] general.initPlayer", log.ToString());
        }

        static void Key(KeyCode key)
        {
            UnityEngine.StandIn.InputState.Press(key);
            Driver.Frame();
            UnityEngine.StandIn.InputState.Release(key);
            for (int i = 0; i < 5; i++) Driver.Frame();
        }

        // The fight job: Play -> the practice room's Play -> the Fight scene with both fighters -> a card played with a pillz
        // bet -> the round's damage on the opponent's life and the next round.
        [Fact]
        public void APracticeFightOpensAndPlaysItsFirstRound()
        {
            SignIn();
            var console = Console.Out;
            var fightLog = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(fightLog));
            try
            {
                var limit = DateTime.UtcNow.AddSeconds(240);
                UIInput.Click(Await(() => Driver.Find("PLAY"), limit, "the dock's Play"));
                UIInput.Click(Await(() => Driver.Find("pw-play"), limit, "the practice mode's Play"));
                Await(() => Driver.Find("Practice Bot"), limit, "the opponent's name in the fight");
                Assert.Equal("Fight", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.NotNull(Driver.Find("Guest4201"));
                Await(() => Driver.Find("YOUR TURN"), limit, "the player's turn");
                Key(KeyCode.UpArrow); Key(KeyCode.UpArrow); Key(KeyCode.Return);   // the hand's first card, its pillz box
                Key(KeyCode.Alpha3); Key(KeyCode.Return);                            // three pillz on it
                Await(() => Driver.Find("ROUND 2 / 4"), limit, "the second round");

                Assert.Contains("[server] battles.playCard {\"id\":9001,\"inBattleID\":1,\"pillz\":3,\"fury\":false}", fightLog.ToString());
                var lives = BattleScene.Instance != null ? BattleMng.Instance.CurrentBattle.Opponent.Life : -1;
                Assert.Equal(10, lives);
                Assert.DoesNotContain("Exception", fightLog.ToString());

                // the fight is forfeited for Home (the other tests of the running program begin there)
                foreach (var line in new[] { "click Forfeit", "wait 1s", "click Yes", "waitfor ‹ Home 30", "click ‹ Home" }) Driver.Run(line);
                Await(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Home" ? UIBootstrapName() : null, limit, "Home");
            }
            finally { Console.SetOut(console); }
        }

        // The player's name in the top bar of Home (mounted by UIBootstrap as TopBarManager).
        static VisualElement UIBootstrapName()
        {
            var bar = UR.Bootstrap.UIBootstrap.Mounted("TopBarManager")?.GetComponent<UIDocument>();
            return bar == null ? null : bar.rootVisualElement.Query<Label>(className: "nm").ToList().FirstOrDefault(l => !string.IsNullOrEmpty(l.text));
        }

        // The rift job: Play -> the Rift mode -> the hub's Play starts a run (rifts.start) and loads the Rift scene with its
        // leaders to pick; a leader tapped, then a hand card, is picked (rifts.pickLeader) and the next pick is asked.
        [Fact]
        public void ARiftRunStartsAndItsLeaderIsPicked()
        {
            SignIn();
            var console = Console.Out;
            var riftLog = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(riftLog));
            try
            {
                var limit = DateTime.UtcNow.AddSeconds(240);
                UIInput.Click(Await(() => Driver.Find("nav-fab"), limit, "the dock's Play"));
                Await(() => Driver.Find("pw-name"), limit, "the modes");
                UIInput.Click(Await(() => Driver.Find("Rift"), limit, "the Rift mode"));
                UIInput.Click(Await(() => Driver.Find("Let's go"), limit, "the rift's intro"));
                UIInput.Click(Await(() => Driver.Find("Play"), limit, "the hub's Play"));
                Await(() => Driver.Find("Pick a leader or skip"), limit, "the leader pick");
                Await(() => Driver.Find("Skip"), limit, "the leaders offered");
                Driver.Run("tap pickCardsLayout/Rowan");
                Driver.Run("tap playerCardsLayout/Marlo");
                Await(() => Driver.Find("Pick a card or skip"), limit, "the next pick");

                Assert.Equal("Rift", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.Contains("[server] rifts.start {}", riftLog.ToString());
                Assert.Contains("[server] rifts.pickLeader {\"pickedPos\":0,\"targetedPos\":0}", riftLog.ToString());
                Assert.True(RiftMng.Instance.CurrentRift.PlayerHand.GetCardAtPosition(0).IsLeader);
                Assert.DoesNotContain("Exception", riftLog.ToString());

                // the run is left for Home (the other start tests begin there)
                UIInput.Click(Await(() => Driver.Find("rstage-exitbtn"), limit, "the run's Exit"));
                UIInput.Click(Await(() => Driver.Find("BACK TO HOME"), limit, "the exit's Back to home"));
                Await(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Home" ? UIBootstrapName() : null, limit, "Home");
            }
            finally { Console.SetOut(console); }
        }
    }
}
