/*
 * Exercises the fight HUD presenter and the floating-effects presenter through a fake host that
 * records each action it is asked for as a string in Calls. Each test drives presenter calls and
 * then checks a returned cue or value, a presenter flag, or the joined Calls list. The GG test
 * depends on call order: it keeps the callbacks handed to SendGG and invokes them later to play
 * the server's answer, including one that arrives after a newer result.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.FightFXs;
using UR.Game.Screens.FightHudScreen;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 10, Fight: the HUD's round calls, forfeit and GG, and the floating effects' readings.</summary>
    public class FightHudTests
    {
        /// <summary>
        /// Sent stands in for battles whose GG is already on record, and OnSent and OnRefused hold
        /// the last callbacks given to SendGG; HasBattle starts true, so a plain Host has a battle.
        /// </summary>
        sealed class Host : IFightHudHost
        {
            public readonly List<string> Calls = new List<string>();
            public readonly HashSet<long> Sent = new HashSet<long>();
            public Action OnSent; public Action<int, string> OnRefused;
            public bool ClubChatAvailable { get; set; }
            public bool HasBattle { get; set; } = true;
            public bool HasFightScene { get; set; }
            public bool AutoGG { get; set; }
            /// <summary>
            /// 42 is the same code the GG test passes to OnRefused.
            /// </summary>
            public int GGRefusedNoGG => 42;
            public void ShowClubChatUnavailable() => Calls.Add("chat-unavailable");
            public void OpenClubChat() => Calls.Add("chat");
            public void OpenSettings() { }
            public void OpenTutorial() { }
            public void ForfeitFromScene() => Calls.Add("forfeit-scene");
            public void ConfirmForfeit() => Calls.Add("forfeit-confirm");
            public bool GGSent(long battleId) => Sent.Contains(battleId);
            /// <summary>
            /// Only records the request and keeps the callbacks, so no answer arrives until the
            /// test invokes one.
            /// </summary>
            public void SendGG(long battleId, Action onSent, Action<int, string> onRefused) { Calls.Add("gg:" + battleId); OnSent = onSent; OnRefused = onRefused; }
            public void ShowError(string message) => Calls.Add("error:" + message);
        }

        [Fact]
        public void ARoundIsAnnouncedOnceUntilTheNextFight()
        {
            var hud = new FightHudPresenter(new Host());
            // Round 1 of 4 first gives First; once RoundCalled(1) is reported, the same round
            // gives Quiet and round 2 gives Next.
            Assert.Equal(RoundCue.First, hud.ShowRound(1, 4));
            hud.RoundCalled(1);
            Assert.Equal(RoundCue.Quiet, hud.ShowRound(1, 4));
            Assert.Equal(RoundCue.Next, hud.ShowRound(2, 4));
            hud.RoundCalled(2);
            hud.HideCenter();
            // After HideCenter the snapshot still holds round=2/4 and called=2 with center=False;
            // only ResetRoundCall lets round 2 be announced again as Next.
            Assert.Equal("forfeit=|True;tutorial=False;round=2/4;called=2;timer=--:--|False;center=False;log=False;rank=False|False", hud.Snapshot());
            hud.ResetRoundCall();
            Assert.Equal(RoundCue.Next, hud.ShowRound(2, 4));

            hud.SetRankPanelWanted(true);
            hud.SetRankPanelSuppressed(true);
            // Suppression wins over wanting, so the rank panel stays off.
            Assert.False(hud.RankPanelOn);
            int changes = 0;
            hud.Changed += c => changes++;
            // The log is already hidden (log=False in the snapshot), so hiding it again raises no
            // Changed event.
            hud.SetBattleLogShown(false);
            Assert.Equal(0, changes);
        }

        [Theory]
        [InlineData(false, false, false, "")]
        [InlineData(true, true, false, "forfeit-scene|chat-unavailable")]
        [InlineData(true, false, true, "forfeit-confirm|chat")]
        public void ForfeitGoesThroughTheSceneElseAConfirmationAndChatNeedsAClub(bool battle, bool scene, bool club, string calls)
        {
            // Without a battle neither forfeit nor chat makes a host call; with a scene the
            // forfeit goes to the scene, otherwise to a confirmation, and chat opens only when
            // club chat is available.
            var host = new Host { HasBattle = battle, HasFightScene = scene, ClubChatAvailable = club };
            var hud = new FightHudPresenter(host);
            hud.Forfeit();
            if (battle) hud.OpenChat();
            Assert.Equal(calls, string.Join("|", host.Calls));
        }

        [Fact]
        public void GGIsSentOnceAtATimeAndARefusalStopsOfferingIt()
        {
            var host = new Host();
            var hud = new FightHudPresenter(host);
            // SetupGG has not run yet, so the request reaches the host as nothing.
            hud.SendGG();
            Assert.Empty(host.Calls);                // not offered

            // Offers GG for battle 7; auto-send stays off until ToggleAutoGG turns it on.
            hud.SetupGG(7, true);
            Assert.False(hud.ShouldAutoSendGG);
            Assert.True(hud.ToggleAutoGG());
            Assert.True(hud.ShouldAutoSendGG);
            hud.SendGG();
            hud.SendGG();                            // in flight: ignored
            Assert.Equal(new[] { "gg:7" }, host.Calls);
            // A refusal clears both offered and in-flight and shows the refusal message as an
            // error.
            host.OnRefused(42, "no gg");
            Assert.False(hud.GGOffered);
            Assert.False(hud.GGInFlight);
            Assert.Equal("error:no gg", host.Calls[1]);

            hud.SetupGG(8, true);
            hud.SendGG();
            // Keeps battle 8's refusal callback so it can be invoked after SetupGG(9) has replaced
            // the result.
            var late = host.OnRefused;
            hud.SetupGG(9, true);                    // a new result: the old answer is dropped
            late(42, "late");
            Assert.True(hud.GGOffered);
            Assert.DoesNotContain("error:late", host.Calls);

            // Once the host reports battle 9's GG as sent, auto-send is not wanted and SendGG
            // makes no new call, so the last call is still gg:8.
            host.Sent.Add(9);
            Assert.False(hud.ShouldAutoSendGG);
            hud.SendGG();
            Assert.Equal("gg:8", host.Calls[host.Calls.Count - 1]);
            host.AutoGG = true;
            Assert.False(hud.ToggleAutoGG());        // turning it off never asks for a send
        }

        [Theory]
        [InlineData(false, false, PermEffect.Dope, "Dope: {0} gains {1} pillz.")]
        [InlineData(false, true, PermEffect.Consume, "Consume: {0} loses {1} pillz.")]
        [InlineData(true, false, PermEffect.Heal, "Heal: {0} gains {1} life.")]
        [InlineData(true, true, PermEffect.Poison, "Poison: {0} loses {1} life.")]
        public void AnAttributeChangeGivesItsPermEffect(bool life, bool decrease, PermEffect effect, string key)
        {
            // The two flags pick one of four effects, life over pillz and loss over gain, and
            // CounterDelta signs the amount by the direction word, so 3 becomes "+3" or "-3".
            Assert.Equal(effect, FightFXsPresenter.Perm(life, decrease));
            Assert.Equal(key, FightFXsPresenter.PermSentenceKey(effect));
            Assert.Equal(decrease ? "-3" : "+3", FightFXsPresenter.CounterDelta(decrease ? "decrease" : "increase", 3));
        }
    }
}
