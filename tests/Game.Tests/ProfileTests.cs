/*
 * Tests a profile presenter and a rankings presenter over Seam doubles of their data, host and
 * navigation interfaces. The profile tests cover when a challenge is offered, which pane a load
 * rebuilds, moderation buttons by club grade, confirmed moderation actions, replies for a profile
 * no longer shown and unfollowing. The rankings tests cover choosing the starting board, dropping
 * stale board replies, the board picker without club wars and the gap line to the next rank.
 * Replies are delivered with Complete on the last recorded call, so a test that switches profiles
 * or boards mid-load decides which request a reply belongs to.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.ProfileScreen;
using UR.Game.Screens.Rankings;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 18: the profile sheet (self, challenge, club moderation) and the rankings boards.</summary>
    public class ProfileTests
    {
        /// <summary>
        /// Wires a profile presenter to fresh seams, with Me answering the given player, and
        /// records each Changed event in order so tests can check the exact sequence.
        /// </summary>
        static (ProfilePresenter, Seam<IProfileData>, Seam<IProfileHost>, List<ProfileChange>) Profile(Player me)
        {
            var data = Seam<IProfileData>.Make().On("Me", me);
            var host = Seam<IProfileHost>.Make();
            var p = new ProfilePresenter(data.It, host.It);
            var changes = new List<ProfileChange>();
            p.Changed += changes.Add;
            return (p, data, host, changes);
        }

        /// <summary>
        /// The viewer is always player 1, so id 1 is the viewer's own profile.
        /// </summary>
        [Theory]
        [InlineData(1, false, true, false)]   // oneself: never a challenge
        [InlineData(2, true, true, false)]    // an NPC: never a challenge
        [InlineData(2, false, false, false)]  // not asked for
        [InlineData(2, false, true, true)]
        public void ShowOffersAChallengeOnlyToAnotherRealPlayer(int id, bool npc, bool asked, bool challenge)
        {
            var (p, _, _, _) = Profile(Given.Player(1));
            p.Show(Given.Player(id, "isNPC", npc), asked);
            Assert.Equal(id == 1, p.IsSelf);
            Assert.Equal(challenge, p.CanChallenge);
        }

        [Fact]
        public void TheLoadedProfileRebuildsTheBodyUnlessTheSettingsShow()
        {
            var (p, data, host, changes) = Profile(Given.Player(1));
            p.Show(Given.Player(2), true);
            p.SelectTab(ProfileTab.Decks);
            // Seam answers are read at call time, so changing SettingsShown here affects only the
            // calls that follow.
            host.On("SettingsShown", true);
            data.Complete("LoadProfile");
            // With the settings shown, the load raises Opened and Pane but no Body.
            Assert.Equal(new[] { ProfileChange.Opened, ProfileChange.Pane }, changes);
            host.On("SettingsShown", false);
            p.Show(Given.Player(2), true);
            // Showing a profile again resets the tab to Showcase even after Decks was selected.
            Assert.Equal(ProfileTab.Showcase, p.Tab);
            data.Complete("LoadProfile");
            Assert.Equal(ProfileChange.Body, changes[^1]);
        }

        /// <summary>
        /// The viewer has no club here, so only the target's grade picks the buttons: no club
        /// offers Invite, grade 0 Accept and Refuse, grade 1 nothing, 2 Promote and Kick, 4 Promote
        /// and Demote, 5 only Demote.
        /// </summary>
        [Theory]
        [InlineData(-1, "Invite")]
        [InlineData(0, "Accept,Refuse")]
        [InlineData(1, "")]
        [InlineData(2, "Promote,Kick")]
        [InlineData(4, "Promote,Demote")]
        [InlineData(5, "Demote")]
        public void ModerationButtonsFollowTheTargetsGrade(int grade, string buttons)
        {
            var (p, _, _, _) = Profile(Given.Player(1));
            var target = Given.Player(2);
            target.Club = grade < 0 ? null : Given.Club(9, grade);
            Assert.Equal(buttons, string.Join(",", p.ModerationActions(target)));
        }

        [Fact]
        public void ModerationChecksTheRightAtTheActionAndConfirmsKicksAndPresidency()
        {
            var me = Given.Player(1); me.Club = Given.Club(9, 5);
            var (p, data, host, _) = Profile(me);
            var target = Given.Player(2); target.Club = Given.Club(9, 2);
            p.Show(target, true);

            p.Moderate(ModerationAction.Invite, target);
            // HasClubRight has no answer yet, so the seam returns false for it; the Invite only
            // raises one Alert and no ClubInvite is sent.
            Assert.Single(host.Calls("Alert"));
            Assert.Empty(data.Calls("ClubInvite"));

            // The second argument of HasClubRight is the right's name; only RightKick answers
            // true.
            data.On("HasClubRight", a => (string)a[1] == ProfilePresenter.RightKick);
            p.Moderate(ModerationAction.Kick, target);
            // The kick waits for the host's Confirm; completing that sends it for player 2.
            Assert.Empty(data.Calls("ClubKickOrRefuse"));
            host.Complete("Confirm");
            Assert.Equal(new[] { "ClubKickOrRefuse(2)" }, data.Calls("ClubKickOrRefuse"));
            // One LoadProfile came from Show and the second from the kick, which reloads the
            // profile.
            Assert.Equal(2, data.Count("LoadProfile"));

            var deputy = Given.Player(3); deputy.Club = Given.Club(9, 4);
            data.On("IsClubPresident", true);
            // A grade-4 deputy promoted while IsClubPresident is true also needs a Confirm before
            // ClubPromote is sent, even though HasClubRight still answers true only for RightKick.
            p.Moderate(ModerationAction.Promote, deputy);
            Assert.Empty(data.Calls("ClubPromote"));
            host.Complete("Confirm");
            Assert.Equal(new[] { "ClubPromote(3)" }, data.Calls("ClubPromote"));
        }

        [Fact]
        public void ModerationIsBuiltOnlyForTheProfileStillShown()
        {
            var me = Given.Player(1); me.Club = Given.Club(9, 3);
            var (p, data, _, _) = Profile(me);
            var ready = new List<Player>();
            p.ModerationReady += ready.Add;
            var stranger = Given.Player(4); stranger.Club = Given.Club(8, 2);
            p.Show(stranger, false);
            // The viewer is in club 9 and the stranger in club 8, so moderation is not possible.
            Assert.False(p.ModerationPossible);

            var first = Given.Player(2);
            p.Show(first, false);
            p.LoadModeration();
            p.Show(Given.Player(3), false);
            // Player 3 replaced the profile before the settings for player 2 came back, so this
            // reply raises nothing.
            data.Complete("LoadClubSettings");
            Assert.Empty(ready);
            // A fresh load for player 3 is the last LoadClubSettings call, and its reply raises
            // ModerationReady once, for id 3.
            p.LoadModeration();
            data.Complete("LoadClubSettings");
            Assert.Equal(3, Assert.Single(ready).ID);
        }

        [Fact]
        public void UnfollowingAlsoUnpins()
        {
            var (p, data, _, _) = Profile(Given.Player(1));
            var friend = Given.Player(2, "followed", true);
            p.Show(friend, false);
            p.ToggleFollow();
            // The Unfollow reply clears Followed and sends Unpin for the same player.
            data.Complete("Unfollow");
            Assert.False(friend.Followed);
            Assert.Equal(new[] { "Unpin(2)" }, data.Calls("Unpin"));
        }

        // --- Rankings

        static (RankingsPresenter, Seam<IRankingsData>, Seam<IRankingsNav>) Rankings(params string[] boards)
        {
            // Rankings answers the given board names, and Board answers an empty ranked list for
            // any argument.
            var data = Seam<IRankingsData>.Make().On("Rankings", new List<string>(boards)).On("Board", a => new RankingData(new Data(Given.D("rankedPlayers", new List<object>()))));
            var nav = Seam<IRankingsNav>.Make();
            return (new RankingsPresenter(data.It, nav.It), data, nav);
        }

        /// <summary>
        /// "SURVIVOR" still lands on "survivor" at index 1; an unknown or empty name falls back to
        /// the first board.
        /// </summary>
        [Theory]
        [InlineData("SURVIVOR", "current=1;ranking=survivor;lines=0")]
        [InlineData("nope", "current=0;ranking=elo;lines=0")]
        [InlineData("", "current=0;ranking=elo;lines=0")]
        public void ShowLandsOnTheAskedBoardOrTheFirst(string force, string snapshot)
        {
            var (r, data, _) = Rankings("elo", "survivor");
            r.Show(force);
            // Show requests the board list first; completing it starts LoadRankingData, which is
            // then completed, so these two lines must stay in this order.
            data.Complete("LoadRankings");
            data.Complete("LoadRankingData");
            Assert.Equal(snapshot, r.Snapshot());
        }

        [Fact]
        public void AStaleBoardAnswerIsDropped()
        {
            var (r, data, _) = Rankings("elo", "survivor");
            var changes = new List<RankingsChange>();
            r.Changed += changes.Add;
            r.Select(0);
            // Keeps the reply callback of the first request before Select(1) makes a newer one.
            var firstDone = (Action)data.Last("LoadRankingData")[1];
            r.Select(1);
            // The late reply for board 0 is dropped: no board is set and no Board change is
            // raised.
            firstDone();
            Assert.Null(r.Board);
            Assert.DoesNotContain(RankingsChange.Board, changes);
            data.Complete("LoadRankingData");
            Assert.Equal("current=1;ranking=survivor;lines=0", r.Snapshot());
        }

        [Fact]
        public void ThePickerLeavesClubWarsOutAndMapsItsAnswerBackByName()
        {
            // ClubWars sits at index 1, so tourney is index 3 in the full list.
            var (r, _, nav) = Rankings("elo", RankingsPresenter.ClubWars, "survivor", "tourney");
            r.Select(3);
            r.OpenPicker();
            // The picker lists only three boards, and tourney is index 2 there.
            Assert.Equal(new[] { "ChooseBoard([elo,survivor,tourney],2)" }, nav.Calls());
            r.PickedBoard(1);
            Assert.Equal("survivor", r.CurrentRanking);
            // Picked index 1 in the picker list is survivor, which maps back to index 2 in the
            // full list.
            Assert.Equal(2, r.Current);
            r.SelectBoard("unknown");
            // An unknown name leaves the current board as it was.
            Assert.Equal(2, r.Current);
        }

        /// <summary>
        /// The gap is the points needed to pass the player above: 500 - 480 + 1 = 21, and fill is
        /// 480 / 500 = 96 percent. At or past the score above, the gap stays 1 and fill stops at
        /// 100; a zero score above gives fill 0.
        /// </summary>
        [Theory]
        [InlineData(3, 480, 500, 21, 96f)]
        [InlineData(3, 600, 500, 1, 100f)]
        [InlineData(3, 10, 0, 1, 0f)]
        [InlineData(1, 480, 500, 0, 0f)]   // first: nobody above
        [InlineData(0, 480, 500, 0, 0f)]   // not ranked
        public void TheMeLineShowsTheGapToTheRankAbove(int rank, int mine, int above, int gap, float fill)
        {
            // The only ranked player sits one rank above the viewer's rank, with the score to
            // beat.
            var board = new RankingData(new Data(Given.D(
                "rankedPlayers", new List<object> { Given.D("id", 7L, "rank", (long)rank - 1, "score", (long)above) },
                "playerRankingData", Given.D("rank", (long)rank, "score", (long)mine))));
            var line = RankingsPresenter.MeLine(board);
            // A rank of 0 gives no line of the player's own.
            Assert.Equal(rank > 0, line.Mine != null);
            Assert.Equal(gap, line.Gap);
            Assert.Equal(fill, line.Fill, 3);
        }
    }
}
