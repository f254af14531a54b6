/*
 * Tests the slot machine presenter's bet ladder, spin lifecycle, session statistics and star and
 * scatter rules, plus the reel cell presenter's drawing calls. The last test uses the running
 * program and its top bar's Clintz label. Services fakes the wallet, the FAQ flag and the bet
 * ladder, and each instance takes a fresh player id. Machine returns a presenter that is reset for
 * opening with its bets already loaded. Spin builds a reply with given specials on chosen reels,
 * and Land reports what OnReelLanded decided for each of the five reels.
 */
extern alias PlayerStub;
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.SlotMachine;
using UR.Game.Screens.SlotMachineSlot;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using Driver = PlayerStub::Player.Program;

namespace Game.Tests
{
    /// <summary>Job 17, Slot machine: bets against the wallet, the spin lifecycle and its session stats, the star and scatter rules, the reel cell.</summary>
    [Collection("Program")]   // its tests of the running program: see StartTests
    public class SlotMachineTests
    {
        /// <summary>
        /// Incremented by each Services instance, so no two tests share a player id.
        /// </summary>
        static long nextPlayer = 9000;

        sealed class Services : ISlotMachineServices
        {
            public long PlayerId { get; } = ++nextPlayer;   // session stats are kept per player for the process
            public long Clintz { get; set; }
            public bool FaqSeen { get; set; }
            public int Faqs;
            public List<int> Bets = new List<int> { 10, 50, 100, 500, 1000 };
            public void MarkFaqSeen() => FaqSeen = true;
            public void ShowFaq() => Faqs++;
            /// <summary>
            /// Answers synchronously, so the ladder is loaded before Machine returns.
            /// </summary>
            public void LoadBets(Action<List<int>> done) => done(Bets);
        }

        static SlotMachinePresenter Machine(Services s)
        {
            var m = new SlotMachinePresenter(s);
            // Reset comes before loading the bets.
            m.ResetForOpen();
            m.LoadBets();
            return m;
        }

        [Fact]
        public void BetsStepWithinTheLadderAndFallBackToWhatTheWalletAffords()
        {
            var s = new Services { Clintz = 600 };
            var m = Machine(s);
            m.Open(); m.Open();
            // Opening twice shows the FAQ only once.
            Assert.Equal(1, s.Faqs);
            // Index 0 has no lower rung.
            Assert.False(m.PreviousBet());
            Assert.True(m.MaxBet());
            Assert.Equal(3, m.BetIndex);                     // 500 is the most that 600 affords
            Assert.True(m.NextBet());
            // NextBet moves to 1000, the top rung, and then fails.
            Assert.False(m.NextBet());
            Assert.False(m.CanSpin());                       // 1000 > 600
            m.ClampBetToWallet();
            // Clamping from 1000 against 600 falls back to 500, which is index 3.
            Assert.Equal(3, m.BetIndex);
            s.Clintz = 5;
            m.ClampBetToWallet();
            Assert.Equal(0, m.BetIndex);                     // never below the first rung
            Assert.Equal(0, m.MaxAffordableIndex());
            s.Clintz = 100;
            Assert.True(m.CanSpin());
            m.BeginSpin();
            // While a spin runs, every bet change is refused and no second spin can start.
            Assert.False(m.NextBet() || m.MinBet() || m.MaxBet() || m.PickBet(2));
            Assert.False(m.CanSpin());
        }

        [Theory]
        [InlineData("10,100,250,1000,5000", "1,3")]
        [InlineData("5,20,40,80", "0,2")]
        [InlineData("5,20", "0")]
        public void ChipsAreTheRoundBetsElseTheFirstAndMiddleRung(string bets, string picks)
        {
            var s = new Services { Bets = bets.Split(',').Select(int.Parse).ToList() };
            Assert.Equal(picks, string.Join(",", Machine(s).ChipPicks()));
        }

        /// <summary>
        /// Values below 1000 show as they are. Larger values take K, M or B with trailing zeros
        /// dropped, such as 1.5K and 2M.
        /// </summary>
        [Theory]
        [InlineData(999, "999")]
        [InlineData(1500, "1.5K")]
        [InlineData(2000000, "2M")]
        [InlineData(1250000000, "1.25B")]
        public void BetsReadInShorthand(long v, string text) => Assert.Equal(text, SlotMachinePresenter.ShortBet(v));

        [Fact]
        public void ASpinLocksBackAndFreeSpinsCostNothingInTheSessionStats()
        {
            var s = new Services { Clintz = 10000 };
            var m = Machine(s);
            m.PickBet(1);
            // SessionReturn is -1 before any spin.
            Assert.Equal(-1, m.SessionReturn);
            // BeginSpin returns the bet taken: 50 at index 1.
            Assert.Equal(50, m.BeginSpin());
            m.PickBet(4);                                    // refused mid spin
            // Closing is refused until SpinReady.
            Assert.False(m.TryClose());
            m.CountSpin();
            m.AddWon(500);                                   // 10x the bet: big
            m.SpinReady();
            Assert.True(m.TryClose());

            // Entering bonus twice still counts as one bonus.
            m.EnterBonus(); m.EnterBonus();
            m.BeginSpin();
            m.CountSpin();
            m.AddWon(100);
            // This free spin in bonus costs nothing, but its 100 win still counts. SpinFailed ends
            // it.
            m.SpinFailed();
            Assert.True(m.ExitBonus());
            m.PickBet(4);
            m.BeginSpin();
            m.CountSpin();
            m.AddWon(0);
            Assert.Equal((3, 1, 1, 1), (m.SessionSpins, m.SessionFreeSpins, m.SessionBonuses, m.SessionBigWins));
            // Spent is 50 + 0 + 1000 = 1050, and won is 500 + 100 + 0 = 600, so net is -450. The
            // best win is 500, which is 10 times its bet of 50.
            Assert.Equal((1050L, 600L, -450L, 500L, 10L), (m.SessionSpent, m.SessionWon, m.SessionNet, m.SessionBestWin, m.SessionBestMultiple));
            // 9999 falls just under ten times the current bet of 1000.
            Assert.False(m.IsBigWin(9999));
            Assert.False(m.SetBonusMultiplier(3));           // outside bonus mode
        }

        static SlotSpin Spin(params (int reel, string type)[] landed)
        {
            var reels = new Dictionary<string, object>();
            for (int r = 1; r <= 5; r++)
                reels[r.ToString()] = landed.Where(l => l.reel == r).Select(l => (object)new Dictionary<string, object> { { "id", 1L }, { "type", l.type } })
                    .Append(new Dictionary<string, object> { { "id", 2L }, { "type", "cherry" } }).ToList();
            return new SlotSpin(PlayTests.D(("slotsByReel", reels)));
        }

        static string Land(SlotMachinePresenter m, SlotSpin spin)
            => string.Join("", Enumerable.Range(1, 5).Select(r => m.OnReelLanded(spin, r)).Select(p => p.Star ? "*" : p.Scatter ? "s" : p.GrantedSpin ? "+" : "."));

        [Fact]
        public void StarsAndScattersCountOnlyInTheirOrderAndLockTogether()
        {
            var m = Machine(new Services());
            Assert.Equal(".ss..", Land(m, Spin((2, "scatter"), (3, "scatter"), (5, "star"))));   // reel 5 star without reel 1: nothing
            m.ResetSpecials();
            Assert.Equal("*s...", Land(m, Spin((1, "star"), (2, "scatter"), (4, "scatter"))));   // reel 4 needs reel 3
            m.ResetSpecials();
            // Star on reel 1, scatters on reels 2 to 4 and a star on reel 5 complete the chain and
            // lock the stars.
            Assert.Equal("*sss*", Land(m, Spin((1, "star"), (2, "scatter"), (3, "scatter"), (4, "scatter"), (5, "star"))));
            Assert.True(m.StarsLocked);
            m.ResetSpecials();
            // Scatters alone do not lock.
            Land(m, Spin((2, "scatter"), (3, "scatter"), (4, "scatter")));
            Assert.False(m.StarsLocked);

            m.ResetSpecials();
            m.EnterBonus();
            // The multiplier can be set now that bonus mode is on.
            Assert.True(m.SetBonusMultiplier(3));
            Land(m, Spin((5, "star")));
            Assert.Equal(1, m.BonusSpinsLeft);                // in bonus any star grants a spin
            // Stars on reels 1 and 5 grant two more spins and lock; a star after the lock grants
            // nothing.
            Land(m, Spin((1, "star"), (5, "star")));
            Assert.Equal(3, m.BonusSpinsLeft);
            Assert.True(m.StarsLocked);
            Land(m, Spin((1, "star")));
            Assert.Equal(3, m.BonusSpinsLeft);
        }

        [Theory]
        [InlineData("1,5|1|-", false, 2)]       // the first spin holds both stars and locks: the later one adds nothing
        [InlineData("1|5|-|1", false, 3)]
        [InlineData("1|5", true, 0)]
        public void PendingStarSpinsStopAtTheLockingSpin(string spins, bool locked, int pending)
        {
            // Each |-separated part is one spin: - is a spin with no specials, and otherwise the
            // listed reels hold stars.
            var list = spins.Split('|').Select(sp => Spin(sp == "-" ? new (int, string)[0] : sp.Split(',').Select(r => (int.Parse(r), "star")).ToArray())).ToList();
            Assert.Equal(pending, SlotMachinePresenter.PendingStarSpins(list, locked));
            var m = Machine(new Services());
            m.SetBonusLeft(list);
            // SetBonusLeft takes the spin count less the pending star spins counted as if
            // unlocked.
            Assert.Equal(list.Count - SlotMachinePresenter.PendingStarSpins(list, false), m.BonusSpinsLeft);
        }

        sealed class Cell : ISlotMachineSlotHost
        {
            /// <summary>
            /// Records every drawing call as text, in order.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public void SetIcon(SlotIconSet set, int index) => Calls.Add($"icon:{set}:{index}");
            public void SetIconInset(float outset) => Calls.Add("inset:" + outset);
            public void SetMultiplierVisible(bool visible) => Calls.Add("badge:" + visible);
            public void SetMultiplierText(string richText) => Calls.Add("text:" + richText);
            public void PlayWildSwap() => Calls.Add("swap");
            public void PlayWin(bool spinIcon) => Calls.Add("win:" + spinIcon);
            public void PlaySpecialFX() { }
            public void PulseMultiplier() => Calls.Add("pulse");
        }

        static SlotInMachine Slot(int id, string type = "") => new SlotInMachine(PlayTests.D(("id", (long)id), ("type", type)));

        /// <summary>
        /// Each trace first hides the badge. Id 13 draws from the Nudges set with inset 5, at index
        /// 8 for position 0 and index 10 for position 2, and the wild case adds an x1 badge. A
        /// blurred wild with id 4 uses the Blurred set and swaps instead of winning. Id 14 sets no
        /// icon and plays the win with a spinning icon.
        /// </summary>
        [Theory]
        [InlineData(13, "wild", 0, false, "badge:False|icon:Nudges:8|inset:5|badge:True|text:<size=36>x</size>1|win:False")]
        [InlineData(13, "", 2, false, "badge:False|icon:Nudges:10|inset:5|win:False")]
        [InlineData(4, "wild", 1, true, "badge:False|icon:Blurred:4|inset:0|swap")]
        [InlineData(14, "", 1, false, "badge:False|win:True")]
        public void ACellDrawsItsIconAndANudgeShowsItsBadgeOnTheEndFrames(int id, string type, int position, bool blurred, string calls)
        {
            var cell = new Cell();
            var p = new SlotMachineSlotPresenter(cell);
            p.SetSlot(Slot(id, type), position, 2, blurred);
            // The win animation plays only when CheckWild returns false.
            if (!p.CheckWild()) p.ShowWinningAnim();
            Assert.Equal(calls, string.Join("|", cell.Calls));
        }

        // The program signed in (its own start), with its top bar: the top bar's Clintz count along with the machine's shown
        // balance (less the bet of 10 once the spin's reply is in), and read the player's balance (210 by that reply) once the
        // machine is closed while its reels still turn.
        [Fact]
        public void TheTopBarFollowsTheMachinesShownBalanceAndTheRealOneOnceClosed()
        {
            StartTests.SignIn();
            // One 30-second deadline is shared by every wait below.
            var limit = DateTime.UtcNow.AddSeconds(30);
            var bar = UR.Bootstrap.UIBootstrap.Mount("TopBarManager", typeof(NewUI.TopBarView), true).GetComponent<UIDocument>();
            var clintz = (Label)StartTests.Await(() => bar.rootVisualElement.Q<Label>(className: "cl"), limit, "the top bar's Clintz");
            // The expected label: the balance less the bet of 10 taken by the spin.
            string bet = (PlayerMng.Instance.Player.Clintz - 10).ToString();
            SlotMachinePopupView.Instance.Show();
            StartTests.Await(() => Driver.Find("@Popup-View-SlotMachine 10"), limit, "the machine's bets");
            UIInput.Click(Driver.Find("#2 slot-plate-btn"));
            while (clintz.text != bet && DateTime.UtcNow < limit) Driver.Frame();
            Assert.Equal(bet, clintz.text);
            SlotMachinePopupView.Instance.ForceCloseUITK();
            // Forty frames let the close settle before the label is read.
            for (int i = 0; i < 40; i++) Driver.Frame();
            Assert.Equal("210", clintz.text);
        }
    }
}
