/*
 * xUnit tests of the club page presenter and the clubs browser presenter. Each runs against Seam
 * fakes: the test sets return values with On, reads a call's arguments with Last, counts calls,
 * and finishes a pending asynchronous call by name with Complete. Callbacks are often captured
 * before the test completes them, so the tests can check that replies arriving early, late or
 * after a tab switch or detach are dropped. The page tests cover loading members page by page
 * behind the own club's rights, the admin-only Settings tab, member actions, and joining or
 * leaving. The browser tests cover fetching clubs and rankings page by page, the sheet stack and
 * its countdown, club creation and which club a war is fetched through.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.ClubBrowser;
using UR.Game.Screens.Clubz;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 19: the club page (tabs, members paging, rights) and the clubs browser (tabs, paging, sheets, create).</summary>
    public class ClubTests
    {
        /// <summary>
        /// The grade and the nested player id are boxed as long.
        /// </summary>
        static ClubMember Member(int playerId, int grade) =>
            new ClubMember(new Data(Given.D("gradeID", (long)grade, "player", Given.D("id", (long)playerId))));

        /// <summary>
        /// The player's own club and id are answered through On, with id 1 by default. Both seams
        /// are returned so that the test can complete their pending calls.
        /// </summary>
        static (ClubzPresenter, Seam<IClubzData>, Seam<IClubzActions>) Page(Club mine, int myId = 1)
        {
            var data = Seam<IClubzData>.Make().On("MyClub", mine).On("MyPlayerId", myId);
            var act = Seam<IClubzActions>.Make();
            return (new ClubzPresenter(data.It, act.It), data, act);
        }

        [Fact]
        public void RepliesIssuedBeforeTheClubArrivesOrAfterDetachChangeNothing()
        {
            // The viewed club has the same id, 9, as the player's own club at grade 3, so the page
            // treats it as the own club.
            var club = Given.Club(9, 0);
            var (p, data, _) = Page(Given.Club(9, 3));
            p.ShowClub(club);
            p.SelectTab(ClubzTab.Members);
            // Takes the members callback (fifth argument) while club data is still pending, to
            // reply with it after the data arrives.
            var early = (Action<bool>)data.Last("LoadMembers")[4];
            data.Complete("LoadClubData");
            club.ClubMembers = new List<ClubMember> { Member(2, 2) };
            // A reply to a request issued before the club data arrived must neither fill Members
            // nor leave the loading pane.
            early(true);
            Assert.Empty(p.Members);
            Assert.Equal(ClubzPane.MembersLoading, p.Pane);

            // After Detached, completing the members load must leave the snapshot unchanged: still
            // loading, page 0 and the default sort by grade, descending.
            p.Detached();
            data.Complete("LoadMembers", true);
            Assert.Equal("club=9;loaded=True;tab=Members;pane=MembersLoading;members=0;page=0;next=False;sort=grade,desc", p.Snapshot());
        }

        [Fact]
        public void MembersPagesAppendAndWaitForTheOwnClubsRights()
        {
            var club = Given.Club(9, 0);
            var (p, data, _) = Page(Given.Club(9, 3));
            p.ShowClub(club);
            data.Complete("LoadClubData");
            p.SelectTab(ClubzTab.Members);
            club.ClubMembers = new List<ClubMember> { Member(2, 2), Member(3, 3) };
            data.Complete("LoadMembers", true);
            // Members arrived, but the pane waits for the own club's settings before showing them.
            Assert.Equal(ClubzPane.MembersLoading, p.Pane);   // rights not loaded yet
            data.Complete("LoadSettings");
            Assert.Equal(ClubzPane.Members, p.Pane);

            club.ClubMembers = new List<ClubMember> { Member(4, 2) };
            p.LoadMoreMembers();
            // The second argument of the request is the page number, so the next request asks for
            // page 1.
            Assert.Equal(1, (int)data.Last("LoadMembers")[1]);
            // Completing with false means no further page. The new member is appended after the
            // first page's two, not put in their place.
            data.Complete("LoadMembers", false);
            Assert.Equal(new[] { 2, 3, 4 }, p.Members.ConvertAll(m => m.Player.ID));
            Assert.False(p.HasNextMembers);

            // Reselecting the tab clears the list and starts again at page 0.
            p.SelectTab(ClubzTab.Members);
            Assert.Empty(p.Members);
            Assert.Equal(0, (int)data.Last("LoadMembers")[1]);
        }

        [Theory]
        [InlineData(3, ClubzTab.Settings)]
        [InlineData(1, ClubzTab.Home)]   // an invitee is no admin
        public void TheSettingsTabIsForTheOwnClubsAdminsOnly(int myGrade, ClubzTab landed)
        {
            // The Settings tab is chosen before the club is shown, and the check happens only once
            // the club data has loaded. Example: own club 9 at grade 3 keeps Settings, grade 1
            // lands on Home.
            var (p, data, _) = Page(Given.Club(9, myGrade));
            p.SelectTab(ClubzTab.Settings);
            p.ShowClub(Given.Club(9, 0));
            data.Complete("LoadClubData");
            Assert.Equal(landed, p.Tab);
            // A player whose own club is 8, even at grade 5, lands on Home when viewing club 9.
            var (other, otherData, _) = Page(Given.Club(8, 5));
            other.SelectTab(ClubzTab.Settings);
            other.ShowClub(Given.Club(9, 0));
            otherData.Complete("LoadClubData");
            Assert.Equal(ClubzTab.Home, other.Tab);
        }

        [Theory]
        [InlineData(2, 2, "promote,kick")]
        [InlineData(2, 3, "promote,demote,kick")]
        [InlineData(2, 5, "demote,kick")]
        [InlineData(1, 3, "")]   // oneself
        public void MemberActionsNeedAnotherPlayerAndTheRight(int playerId, int grade, string allowed)
        {
            // The player's id is 1 at grade 3 in the viewed club 9, and HasRight is answered true
            // first.
            var (p, data, _) = Page(Given.Club(9, 3));
            p.ShowClub(Given.Club(9, 0));
            data.On("HasRight", true);
            // Rows: grade 2 can be promoted and kicked, grade 3 also demoted, and grade 5 only
            // demoted or kicked. Player 1 is the viewer, so no action is offered. Once HasRight
            // answers false, none of the actions are offered.
            var m = Member(playerId, grade);
            var can = new List<string>();
            if (p.CanPromote(m)) can.Add("promote");
            if (p.CanDemote(m)) can.Add("demote");
            if (p.CanKick(m)) can.Add("kick");
            Assert.Equal(allowed, string.Join(",", can));
            data.On("HasRight", false);
            Assert.False(p.CanPromote(m) || p.CanDemote(m) || p.CanKick(m));
        }

        [Fact]
        public void LeavingClosesTheScreenWhileJoiningReloadsIt()
        {
            // With no own club, a recruiting club is joinable.
            var (p, data, act) = Page(null);
            var closed = 0;
            p.Closing += () => closed++;
            p.ShowClub(new Club(new Data(Given.D("id", 9L, "isRecruiting", true))));
            Assert.True(p.CanJoin);
            p.Join();
            Assert.Equal(new[] { "Apply(9)" }, act.Calls("Apply"));
            // Join applies to club 9 and reloads the club data, which brings it to two loads
            // counting the one from ShowClub.
            Assert.Equal(2, data.Count("LoadClubData"));
            p.AskLeave();
            // Leaving waits for the Confirm reply; only after it is completed does Leave run and
            // Closing fire once.
            Assert.Empty(act.Calls("Leave"));
            act.Complete("Confirm");
            Assert.Single(act.Calls("Leave"));
            Assert.Equal(1, closed);
        }

        // --- Clubs browser

        static (ClubBrowserPresenter, Seam<IClubBrowserData>, Seam<IClubBrowserNavigation>) Browser(Player me = null)
        {
            // Me is answered with the given player, or null when none is given.
            var data = Seam<IClubBrowserData>.Make().On("Me", me);
            var nav = Seam<IClubBrowserNavigation>.Make();
            return (new ClubBrowserPresenter(data.It, nav.It), data, nav);
        }

        [Fact]
        public void ClubsArePagedOneFetchAtATimeUntilTheServerSaysNoMore()
        {
            var (b, data, _) = Browser();
            b.Show();
            // A second NearEnd before the first reply must not start another fetch.
            b.NearEnd();
            Assert.Equal(1, data.Count("GetClubs"));
            data.Complete("GetClubs", new List<Club> { Given.Club(1, 0), Given.Club(2, 0) }, true);
            b.NearEnd();
            // The first three arguments are page, sort key and direction: page 1, sorted by
            // total_xp, descending.
            Assert.Equal(new object[] { 1, "total_xp", "desc" }, data.Last("GetClubs")[..3]);
            data.Complete("GetClubs", new List<Club> { Given.Club(3, 0) }, false);
            // After a reply with false, NearEnd fetches nothing more.
            b.NearEnd();
            Assert.Equal(2, data.Count("GetClubs"));
            Assert.Equal(3, b.Clubs.Count);
            Assert.False(b.Placeholder);

            // Cycling the sort clears the list and fetches page 0 again, sorted by name,
            // descending.
            b.CycleSort();
            Assert.Empty(b.Clubs);
            Assert.Equal(new object[] { 0, "name", "desc" }, data.Last("GetClubs")[..3]);
        }

        [Fact]
        public void AReplyForALeftTabIsDropped()
        {
            var (b, data, _) = Browser();
            b.Show();
            // Takes the clubs callback (fourth argument) before leaving the tab.
            var clubsDone = (Action<List<Club>, bool>)data.Last("GetClubs")[3];
            b.SelectTab(ClubTab.Ranking);
            // The late clubs reply is ignored, and the browser still reports Loading for the
            // ranking tab.
            clubsDone(new List<Club> { Given.Club(1, 0) }, true);
            Assert.Empty(b.Clubs);
            Assert.True(b.Loading);

            var top = new RankedPlayer(new Data(Given.D("id", 5L)));
            data.Complete("GetRanking", new ClubRankingPage { HasNext = true, Club = top, Players = new List<RankedPlayer> { top } });
            // The first ranking page said HasNext, so NearEnd asks for page 1, the first argument.
            b.NearEnd();
            Assert.Equal(1, (int)data.Last("GetRanking")[0]);
            data.Complete("GetRanking", new ClubRankingPage { Club = new RankedPlayer(new Data(Given.D("id", 6L))), Players = new List<RankedPlayer> { top } });
            Assert.Same(top, b.RankedClub);   // the header comes from the first page only
            // The second page's players are appended, giving two entries.
            Assert.Equal(2, b.Ranked.Count);
        }

        [Fact]
        public void SheetsStackTheCountdownFollowsWarsAndTheMainSheetHidesAll()
        {
            var (b, data, _) = Browser();
            List<ClubSheet> hidden = null;
            b.Hidden += s => hidden = s;
            b.Show();
            // The countdown runs only while the Wars tab is selected.
            Assert.False(b.CountdownRunning);
            b.SelectTab(ClubTab.Wars);
            Assert.True(b.CountdownRunning);
            b.ShowFaceOffs();
            // The face-offs sheet is still open, yet switching to Clubs stops the countdown.
            b.SelectTab(ClubTab.Clubs);
            Assert.False(b.CountdownRunning);   // a tab switch sets it from the tab alone
            b.ShowFaceOffs();
            // Closing face-offs leaves only Main. Closing Main then raises Hidden with the whole
            // stack and empties it.
            b.CloseTop();
            Assert.False(b.CountdownRunning);
            Assert.Equal(new[] { ClubSheet.Main }, b.Stack);
            b.CloseTop();
            Assert.Equal(new[] { ClubSheet.Main }, hidden);
            Assert.Empty(b.Stack);
        }

        [Theory]
        [InlineData("  ", "bad", "Please enter a club name")]
        [InlineData("Ab", "too short", "too short")]
        public void CreatingRefusesANameTheValidatorRejects(string name, string problem, string shown)
        {
            var (b, _, nav) = Browser();
            // Creation is unlocked, and the name validator returns the given problem.
            nav.On("RequireClubCreationUnlocked", true).On("ValidateClubName", problem);
            b.OpenCreate();
            b.SetCreateName(name);
            b.SubmitCreate();
            // The second and third Alert arguments are the text and whether it is a key. For the
            // "bad" answer, the text is "Please enter a club name" flagged as a key, and any other
            // answer is shown as given. No club is created, and the create sheet stays open.
            Assert.Equal(shown, (string)nav.Last("Alert")[1]);
            Assert.Equal(problem == "bad", (bool)nav.Last("Alert")[2]);
            Assert.Empty(nav.Calls("CreateClub"));
            Assert.True(b.IsOpen(ClubSheet.Create));
        }

        [Fact]
        public void ACreatedClubOpensInPlaceOfTheBrowser()
        {
            var me = Given.Player(1);
            var (b, _, nav) = Browser(me);
            // While creation is locked, OpenCreate must not open the sheet.
            nav.On("RequireClubCreationUnlocked", false);
            b.OpenCreate();
            Assert.False(b.IsOpen(ClubSheet.Create));
            nav.On("RequireClubCreationUnlocked", true);
            b.Show();
            b.OpenCreate();
            b.SetCreateName("  The Club ");
            b.SetCreateDescription(" d ");
            b.SubmitCreate();
            // The name is trimmed and the description is passed as typed.
            Assert.Equal(new[] { "CreateClub(The Club, d ,cb)" }, nav.Calls("CreateClub"));
            // The player's club is set before the reply, so the presenter opens club 12, and the
            // browser's stack is emptied.
            me.Club = Given.Club(12, 1);
            nav.Complete("CreateClub");
            Assert.Equal(new[] { "ShowClub(c12)" }, nav.Calls("ShowClub"));
            Assert.Empty(b.Stack);
        }

        [Theory]
        [InlineData(7, 3, 7, 7)]
        [InlineData(7, 3, 9, 3)]
        public void AWarIsFetchedThroughThePlayersSideWhenInIt(int mine, int a, int bId, int asked)
        {
            var me = Given.Player(1); me.Club = Given.Club(mine, 2);
            var (b, _, _) = Browser(me);
            Assert.Equal(asked, b.WarClubId(a, bId));
        }
    }
}
