/*
 * Checks the tutorial overlay, the basics course, the intro splash and the spotlight tips by
 * driving each presenter through a Seam host and reading back its Snapshot string, its change
 * flags or the host calls it made. The seam's On sets what a host member returns, Calls and Count
 * read what was called, and Complete finishes a pending host call. The two overlay tests that need
 * a real screen use ScreenHost, which runs the scene hooks before building a UIDocument, and they
 * destroy the GameObjects they create in finally blocks. Intro timing is steered through the
 * host's Now value, and the spotlight geometry is checked against worked rectangle numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UR.Game.Screens.Intro;
using UR.Game.Screens.Spotlight;
using UR.Game.Screens.Tutorial;
using UR.Game.Screens.TutorialBasics;
using Xunit;
using W = TutorialConfig.WAITFORACTION;

namespace Game.Tests
{
    /// <summary>Job 25: the tutorial overlay, the basics course, the intro splash and the spotlight tips.</summary>
    public class TutorialTests
    {
        /// <summary>
        /// Every line gets the same NPC, position and cursor, and its text is "l" plus its order,
        /// so order 1 appears as "1:l1" in a snapshot.
        /// </summary>
        static TutorialLine Line(int order, W wait, TutorialConfig.ACTION action = TutorialConfig.ACTION.NONE) =>
            new TutorialLine(order, "l" + order, TutorialConfig.NPC.KATE, TutorialConfig.POSITION.TR, action, TutorialConfig.CURSOR.NONE, wait);

        [Fact]
        public void LinesPlayInTheirOrderAndEachWaitAdvancesOnlyItsWay()
        {
            var host = Seam<ITutorialHost>.Make();
            var tuto = new TutorialPresenter(host.It);
            var given = new List<TutorialLine> { Line(3, W.NEXT, TutorialConfig.ACTION.Discord), Line(1, W.CURSOR), Line(2, W.NEXT, TutorialConfig.ACTION.Discord) };
            tuto.Start(given);
            Assert.Equal("visible=True;remaining=2;line=1:l1;next=False", tuto.Snapshot());
            Assert.Equal(3, given.Count);
            tuto.OverlayTapped();
            Assert.Equal("visible=True;remaining=1;line=2:l2;next=True", tuto.Snapshot());
            tuto.OverlayTapped();   // a NEXT line ignores taps on the overlay
            Assert.Equal(2, tuto.Current.OrderInTutorial);
            // Two LineAction calls finish both remaining Discord lines, yet OpenDiscord is called
            // only once, after DiscordEligible has been set to true on the host.
            tuto.LineAction();
            Assert.Empty(host.Calls("OpenDiscord"));   // the host does not allow it
            host.On("DiscordEligible", true);
            tuto.LineAction();
            Assert.Single(host.Calls("OpenDiscord"));
            Assert.Equal("visible=False;remaining=0;line=-;next=False", tuto.Snapshot());
        }

        [Fact]
        public void TheBasicsDemoWalksTheChapterAndStopsOnItsLastFrame()
        {
            var basics = new TutorialBasicsPresenter(Seam<ITutorialBasicsHost>.Make().It);
            var changes = new List<TutorialBasicsChange>();
            basics.Changed += changes.Add;
            basics.Show();
            basics.SetChapter(1);
            var steps = basics.Current.Steps.Length;
            basics.PlayDemo();
            // The loop ticks two more times than there are frames, so the demo has to stop by
            // itself on frame steps-1 and clear its demo flag.
            for (var i = 0; i < steps + 2; i++) basics.DemoTick();
            Assert.Equal($"open=1;chapter=deck#1;frame={steps - 1}/{steps};demo=0", basics.Snapshot());
            Assert.Equal(TutorialBasicsChange.Demo, changes[^1]);
            // The third change the presenter raised carries Frame and Demo together.
            Assert.Equal(TutorialBasicsChange.Frame | TutorialBasicsChange.Demo, changes[2]);
            // SetFrame clamps an out-of-range 99 to the last frame, steps-1.
            basics.SetFrame(99);
            Assert.Equal(steps - 1, basics.Frame);
            // Only steps before the current frame count as done; the current frame's step does
            // not.
            Assert.True(basics.StepDone(steps - 2) && !basics.StepDone(steps - 1));
            // Chapters.Count is past the last index, so the chapter stays at 1, but a Demo change
            // is still raised.
            basics.SetChapter(basics.Chapters.Count);
            Assert.Equal(1, basics.Chapter);
            Assert.Equal(TutorialBasicsChange.Demo, changes[^1]);
            // Hide reports true only when it actually closes the course; a second call finds it
            // closed and returns false.
            Assert.True(basics.Hide());
            Assert.False(basics.Hide());
        }

        /// <summary>
        /// Team {0,0,1,2} holds clan 0 twice, which activates its bonus, but clan 1 only once,
        /// which does not.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0, 0, 1, 2 }, 0, true)]
        [InlineData(new[] { 0, 0, 1, 2 }, 1, false)]
        public void AClanBonusNeedsTwoOfTheClanInTheTeam(int[] team, int clan, bool active)
        {
            Assert.Equal(active, TutorialBasicsPresenter.BonusActive(team, clan));
        }

        /// <summary>
        /// Each case gives the five board parts joined by "|": frame 0 shows dashes and empty
        /// texts, frame 2 shows the numbers, frame 3 adds " hi", and frame 4 replaces it with "
        /// win" and adds " lose".
        /// </summary>
        [Theory]
        [InlineData(0, "–|–|–||")]
        [InlineData(2, "3|21|18||")]
        [InlineData(3, "3|21|18| hi|")]
        [InlineData(4, "3|21|18| win| lose")]
        public void TheExampleRoundRevealsItsBoardStepByStep(int frame, string board)
        {
            TutorialBasicsPresenter.RoundBoard(frame, out var pillz, out var mine, out var theirs, out var carlo, out var scubb);
            Assert.Equal(board, string.Join("|", pillz, mine, theirs, carlo, scubb));
        }

        // The scene hooks run and a screen host document for the tutorial overlay to build in.
        static UnityEngine.UIElements.UIDocument ScreenHost()
        {
            // The scene hooks run before the UIDocument exists; the document then gets panel
            // settings and a style sheet so it has a panel to build into.
            TestServer.RunHooksBeforeScene();
            var host = new GameObject("ScreenHost").AddComponent<UnityEngine.UIElements.UIDocument>();
            host.panelSettings = ScriptableObject.CreateInstance<UnityEngine.UIElements.PanelSettings>();
            host.rootVisualElement.styleSheets.Add(ScriptableObject.CreateInstance<UnityEngine.UIElements.StyleSheet>());
            return host;
        }

        [Fact]
        public void HomesWelcomeLinesWaitForTheSceneTransitionThatHoldsTheScreenHost()
        {
            var host = ScreenHost();
            var onboarding = new GameObject("OnboardingMng").AddComponent<OnboardingMng>();
            onboarding.Init(new Data(new Dictionary<string, object> { { "isFightDone", false } }));
            // kept across scene loads: another test's game may still be navigating
            UnityEngine.Object.DontDestroyOnLoad(host.gameObject);
            UnityEngine.Object.DontDestroyOnLoad(onboarding.gameObject);
            // The test uses the single shared transition instance, which another test may have
            // left running.
            var transition = NewUI.DimensionalTransitionManager.Instance;
            string line = null;   // the overlay as its first line showed
            // The ??= keeps only the snapshot from the first Line change, so later lines cannot
            // overwrite what the welcome line showed.
            Action<TutorialChange> seen = c => { if ((c & TutorialChange.Line) != 0) line ??= TutorialView.Instance.Presenter.Snapshot(); };
            TutorialView.Instance.Presenter.Changed += seen;
            try
            {
                // Waits until any earlier transition has ended before this one is played.
                Assert.True(TestServer.Pump(() => !transition.IsRunning));
                transition.Play(null);
                // Home is entered while the transition has the screen host's panel redirected
                Assert.True(TestServer.Pump(() => transition.IsRunning && UnityEngine.Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>().Any(d => d.panelSettings != null && d.panelSettings.targetTexture != null)));
                TutorialHandler.ShowTutorial(false);
                // Right after ShowTutorial, while the transition still runs, no line has been
                // shown yet; the pump that follows waits for it.
                Assert.Null(line);
                TestServer.Pump(() => line != null);
                Assert.StartsWith("visible=True;remaining=1;line=0:Welcome to Clint City!", line);
            }
            finally
            {
                // Unsubscribing keeps later tests' overlay changes from reaching this closure.
                TutorialView.Instance.Presenter.Changed -= seen;
                UnityEngine.Object.Destroy(host.gameObject);
                UnityEngine.Object.Destroy(onboarding.gameObject);
            }
        }

        [Fact]
        public void TheOverlayHidesWhenItsLastLineIsDone()
        {
            var host = ScreenHost();
            try
            {
                // One NEXT line is enough: after its action the overlay has nothing left to show.
                TutorialView.Instance.StartTutorial(new List<TutorialLine> { Line(0, W.NEXT) });
                var root = ((ITutorialViewCompositionHost)TutorialView.Instance).root;
                // While the line is shown, the root's display is Flex; after the action it has to
                // be None.
                Assert.Equal(UnityEngine.UIElements.DisplayStyle.Flex, root.style.display.value);
                TutorialView.Instance.OnTutorialLineAction();
                Assert.Equal("visible=False;remaining=0;line=-;next=False", TutorialView.Instance.Presenter.Snapshot());
                Assert.Equal(UnityEngine.UIElements.DisplayStyle.None, root.style.display.value);
            }
            finally { UnityEngine.Object.Destroy(host.gameObject); }
        }

        // --- Intro

        [Fact]
        public void TheIntroRetriesItsMountThenGoesOnWithoutIt()
        {
            // TryMount always fails, so every attempt ends in a retry.
            var host = Seam<IIntroHost>.Make().On("TryMount", false);
            var intro = new IntroPresenter(host.It);
            var done = 0;
            intro.ShowIntro(() => done++);
            // Each Complete("After") finishes one pending retry; the done callback stays uncalled
            // until all MaxAttempts retries have run, and then it fires once along with one
            // LogNoDocument call.
            for (var i = 0; i < IntroPresenter.MaxAttempts; i++)
            {
                Assert.Equal(0, done);
                host.Complete("After");
            }
            Assert.Equal(1, done);
            Assert.Equal(IntroPresenter.MaxAttempts, host.Count("After"));
            Assert.Single(host.Calls("LogNoDocument"));
        }

        /// <summary>
        /// Times count from the start at 10 s; the presenter is ticked at 1.85 s and then at the
        /// case's time, so the 2.05 s case, past the end, keeps the 1.85 s values.
        /// </summary>
        [Theory]
        [InlineData(0.225f, "playing=1 opacity=0.75 scale=1.012")]
        [InlineData(1.0f, "playing=1 opacity=1.00 scale=1.044")]
        [InlineData(1.85f, "playing=1 opacity=0.50 scale=1.059")]
        [InlineData(2.05f, "playing=0 opacity=0.50 scale=1.059")]   // over: the last frame stays
        public void TheIntroFadesInHoldsAndFadesOutThenCompletesOnce(float at, string snapshot)
        {
            var now = 10f;
            var host = Seam<IIntroHost>.Make().On("TryMount", true).On("Now", _ => now);
            var intro = new IntroPresenter(host.It);
            var done = 0;
            intro.ShowIntro(() => done++);
            now = 11.85f;
            intro.Tick();
            now = 10f + at;
            intro.Tick();
            Assert.Equal(snapshot, intro.Snapshot());
            // Two Skip calls still run the completion callback once.
            intro.Skip();
            intro.Skip();
            Assert.Equal(1, done);
        }

        // --- Spotlight

        [Fact]
        public void ATargetedTipFramesItsTargetAndPlacesTheBubbleAwayFromIt()
        {
            // The target is 50x88 at (100,200); with 6 units of padding per side the hole is
            // (94,194,62,100), so the bottom dim starts at 294 and is 800-294=506 high, and the
            // right dim starts at 94+62=156 and is 1000-156=844 wide.
            var target = new Rect(100, 200, 50, 88);
            // The callback writes the target rectangle into the second argument, the out value of
            // TryGetTarget.
            var host = Seam<ISpotlightHost>.Make().On("TryGetTarget", a => { a[1] = target; return true; });
            var tip = new SpotlightPresenter(host.It);
            tip.ShowAt("deck", "Tap here", false, null, 1000, 800);
            Assert.Equal(SpotlightMode.Target, tip.Mode);
            Assert.Equal((94f, 194f, 62f, 100f), (tip.Hole.x, tip.Hole.y, tip.Hole.width, tip.Hole.height));
            Assert.Equal((1000f, 506f), (tip.DimBottom.width, tip.DimBottom.height));
            Assert.Equal((156f, 844f), (tip.DimRight.x, tip.DimRight.width));
            // The hole sits above the screen middle of 400, so the bubble goes below it at
            // 294+12=306.
            Assert.True(tip.BubbleBelow);
            Assert.Equal(306f, tip.BubbleOffset);
            target = new Rect(100, 350, 50, 88);   // starts above the middle, ends below it
            tip.ShowAt("deck", "Tap here", false, null, 1000, 800);
            Assert.False(tip.BubbleBelow);
            // The hole now spans 344 to 444 across the middle, so the bubble goes above it, offset
            // 800-344+12=468 from the bottom.
            Assert.Equal(800f - 344f + 12f, tip.BubbleOffset);
        }

        [Fact]
        public void AMissingTargetEndsTheTipSoTheFlowGoesOnWhileACancelDropsIt()
        {
            // No TryGetTarget is set on this host, so the keyed tip finds no target.
            var host = Seam<ISpotlightHost>.Make();
            var tip = new SpotlightPresenter(host.It);
            var dismissed = 0;
            tip.ShowAt("deck", "t", true, () => dismissed++, 1000, 800);
            // A missing target hides the tip at once and still runs its dismiss callback, with one
            // Warn logged.
            Assert.Equal((SpotlightMode.Hidden, 1), (tip.Mode, dismissed));
            Assert.Single(host.Calls("Warn"));
            // A null key shows the tip in Full mode with no target to frame.
            tip.ShowAt(null, "t", true, () => dismissed++, 1000, 800);
            Assert.Equal("mode=Full;key=-;text=t;top=True", tip.Snapshot());
            // A cancel for a different key leaves the tip showing.
            tip.CancelIfShowing("other");
            Assert.Equal(SpotlightMode.Full, tip.Mode);
            // CancelIfShowing(null) drops the tip's callback, so the Dismiss that follows leaves
            // the count at 1.
            tip.CancelIfShowing(null);
            tip.Dismiss();
            Assert.Equal(1, dismissed);
        }
    }
}
