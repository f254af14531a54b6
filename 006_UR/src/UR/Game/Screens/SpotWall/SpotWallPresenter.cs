using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.SpotWall
{
    /// <summary>
    /// The Spot's data/decision half (project rule 12): every decision the Spot wall took
    /// of its own — what page comes next, when paging stops, whether running out of new
    /// comments triggers one more page, where the unread separator lands, how a send
    /// is gated, what the age stamp says — and what is shared between the Spot and
    /// any other surface that renders the same post (the profile's status).
    /// </summary>
    public sealed class SpotWallPresenter : IDisposable
    {
        /// <summary>the most pages one comment batch ever loads (the game's own cap) — a
        /// thread that cannot settle inside it stops loading, so neither an endless comment
        /// chain nor a page that keeps coming back short can spend the player their data</summary>
        public const int MaxCommentPagesOnOpen = 10;
        public const int CommentsPerPage = 50;

        private readonly ISpotWallData data;
        private readonly ISpotWallNavigation nav;

        public SpotWallPresenter(ISpotWallData data, ISpotWallNavigation nav)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        }

        #region THE WALL

        /// <summary>loaded posts in response order, each id once</summary>
        public List<SpotPost> WallPosts { get; } = new List<SpotPost>();
        public bool WallHasNext { get; private set; }
        public bool WallLoading { get; private set; }
        private int wallPage;
        private int wallGen;

        /// <summary>the wall panel's own record that covers the current language filter;
        /// written and read back by the view like <see cref="WallLoading"/> (project rule 12)</summary>
        public bool WallBuilt { get; set; }

        public event Action<SpotWallChange> Changed;

        /// <summary>RESET then fetch page 0 — a language change, plus SetActive's one fetch
        /// the first time the panel opens (the game's own).</summary>
        public void ReloadWall()
        {
            WallPosts.Clear();
            wallPage = 0;
            wallGen++;
            WallHasNext = false;
            WallLoading = false;
            // Subscribers see the reset before the fetch starts, so the view can clear its rows
            // before new ones arrive.
            if (Changed != null) Changed(SpotWallChange.WallReset);
            LoadWall();
        }

        public void LoadMoreWall()
        {
            if (WallLoading || !WallHasNext) return;
            LoadWall();
        }

        private void LoadWall()
        {
            if (WallLoading) return;
            WallLoading = true;
            int gen = wallGen;
            data.LoadPosts(wallPage, (posts, hasNext) =>
            {
                if (gen != wallGen) return;
                WallLoading = false;
                WallHasNext = hasNext;
                // The page index moves on even when the page adds nothing, so the next request
                // asks for the following page instead of repeating this one.
                wallPage++;          // a near-empty page still moves on, so paging cannot
                                     // re-request page 0 forever and never set hasNext false
                if (posts != null)
                {
                    // skip one already loaded; a short page is still processed and paging
                    // stops on http-rest-has-next, never the page size
                    WallPosts.AddRange(posts.Where(p => !WallPosts.Any(w => w.ID == p.ID)));
                }
                // Posts whose ID is already in the list are skipped, so a page that overlaps an
                // earlier one adds nothing twice. The check is a linear scan per incoming post,
                // costing about n times m.
                if (Changed != null) Changed(SpotWallChange.Wall | SpotWallChange.WallCounts);
            });
        }

        /// <summary>own post only — sponsored through the promotion panel; once bought,
        /// a wall that is built is loaded again from page 0.</summary>
        public void Promote(SpotPost post)
        {
            // The reload runs only if the wall was already built. An unbuilt wall loads on its own
            // when it is first shown.
            nav.Promote(post, () => { if (WallBuilt) ReloadWall(); });
        }

        /// <summary>the confirm then the report panel are the view's own dialogs</summary>
        public void Report(SpotPost post) { nav.Report(post); }
        #endregion

        #region COMMENTS

        /// <summary>the opened post, else null (the panel is closed)</summary>
        public SpotPost OpenedPost { get; private set; }
        /// <summary>loaded comments in response order</summary>
        public List<SpotPost> Comments { get; } = new List<SpotPost>();
        public bool CommentsHasNext { get; private set; }
        public bool CommentsLoading { get; private set; }
        /// <summary>the load for the opened post has done its last step — no further page
        /// is fetched on its own, either because the thread is complete or because
        /// MaxCommentPagesOnOpen was reached.</summary>
        public bool CommentsSettled { get; private set; }
        /// <summary>comment id the unread separator sits above, else 0 (at bottom or none) —
        /// the game's own <c>lastSeenComment</c> / <c>shouldScrollDown</c> pair.</summary>
        public int NewSeparatorBefore { get; private set; }
        private int commentsPage;
        private int commentsGen;

        /// <summary>opens the post's thread and loads it from page 0</summary>
        public void OpenComments(SpotPost post)
        {
            OpenedPost = post;
            ReloadComments();
        }

        /// <summary>the comments panel closed; the request is not cancelled.</summary>
        public void CloseComments()
        {
            OpenedPost = null;
        }

        public void ReloadComments()
        {
            Comments.Clear();
            commentsPage = 0;
            commentsGen++;
            CommentsHasNext = false;
            CommentsLoading = false;
            CommentsSettled = false;
            NewSeparatorBefore = 0;
            if (Changed != null) Changed(SpotWallChange.CommentsReset);
            LoadComments();
        }

        public void LoadMoreComments()
        {
            if (CommentsLoading || !CommentsHasNext) return;
            LoadComments();
        }

        private void LoadComments()
        {
            if (CommentsLoading || OpenedPost == null) return;
            CommentsLoading = true;
            int gen = commentsGen;
            data.LoadComments(OpenedPost.ID, commentsPage, (list, hasNext) =>
            {
                if (gen != commentsGen) return;
                CommentsLoading = false;
                // a page shorter than CommentsPerPage ends paging, even where the
                // server says there is more
                CommentsHasNext = hasNext && list != null && list.Count >= CommentsPerPage;
                commentsPage++;
                if (list != null) Comments.AddRange(list);   // spot-comments-loaded, in order
                // The loading chains itself: a full page with more to come fetches the next one at
                // once, up to MaxCommentPagesOnOpen pages. With the cap of 10, page indexes 0 to 9
                // are read at most.
                bool settle = CommentsHasNext && commentsPage < MaxCommentPagesOnOpen;
                // The separator and the last-seen mark are only worked out once loading stops.
                // Before that, Settle(false) clears the separator so a half-loaded thread shows
                // none.
                Settle(!settle);
                if (Changed != null) Changed(SpotWallChange.Comments);
                // Changed is raised before the next page is requested, so the view paints each
                // page as it lands.
                if (settle) LoadComments();
            });
        }

        private void Settle(bool settled)
        {
            CommentsSettled = settled;
            NewSeparatorBefore = 0;
            if (!settled || OpenedPost == null) return;

            // Read before the loop, so comments from this batch are compared against the mark from
            // the previous open.
            int lastSeen = data.LastSeenComment(OpenedPost.ID);
            int newest = 0;
            int me = data.MyId;
            foreach (SpotPost c in Comments)
            {
                newest = Math.Max(newest, c.ID);
                // The separator goes above the first comment, in response order, that is newer
                // than the last one seen and not written by me. My own comments never open the
                // unread block.
                if (NewSeparatorBefore == 0 && c.ID > lastSeen && (c.Player == null || c.Player.ID != me))
                    NewSeparatorBefore = c.ID;
            }
            // The newest ID is stored even if the separator stays at 0, so the next open counts
            // from here. An empty thread leaves the stored value alone.
            if (newest > 0) data.SetLastSeenComment(OpenedPost.ID, newest);
        }

        /// <summary>the composer's send gate — one rule for the send button and the
        /// enter key, both of which the view owns: some text, and a post to send it to.</summary>
        public bool CanSendComment(string trimmed)
        {
            return !string.IsNullOrWhiteSpace(trimmed) && OpenedPost != null;
        }

        /// <summary>sends the comment on the opened post, then loads the thread again</summary>
        public void SendComment(string encoded)
        {
            // Throws a NullReferenceException if the panel is closed. Callers gate on
            // CanSendComment first. The thread reloads from page 0 once the send succeeds.
            data.Comment(OpenedPost.ID, encoded, ReloadComments);
        }
        #endregion

        #region PEOPLE

        /// <summary>the post the named window shows its rows of — the game's own
        /// <c>curSpotPostToLoadPeopleOf</c>, kept against the response so a row that
        /// lands after the window closed cannot go on paging it. Null while closed.</summary>
        public SpotPost PeoplePost { get; private set; }
        /// <summary>false: those who liked (statuses/post-liked-players), true: those who
        /// shared (shared/post-shared-players) — the game's own
        /// <c>loadSharersNotLikers</c>; one window and one list shared by both, exactly as
        /// the game's.</summary>
        public bool PeopleSharers { get; private set; }
        /// <summary>loaded players in response order — the game's own
        /// <c>spotPostLikersSharers</c> (<see cref="System.Collections.Generic.List{T}"/> of
        /// its own <c>Player</c>).</summary>
        public List<Player> People { get; } = new List<Player>();
        public bool PeopleHasNext { get; private set; }
        public bool PeopleLoading { get; private set; }
        private int peoplePage;

        /// <summary>the likes/shares tap's own gate — only a post that has likes (or
        /// shares) opens the window.</summary>
        public bool CanOpenPeople(SpotPost post, bool sharers)
            => (sharers ? post.Shared : post.Liked) > 0;

        /// <summary>RESET then fetch page 0 — the named window's own
        /// <c>LoadLikersSharers</c> run.</summary>
        public void OpenPeople(SpotPost post, bool sharers)
        {
            PeoplePost = post;
            PeopleSharers = sharers;
            People.Clear();
            peoplePage = 0;
            PeopleHasNext = false;
            PeopleLoading = false;
            if (Changed != null) Changed(SpotWallChange.PeopleReset);
            LoadPeople();
        }

        /// <summary>the window closed; a page that lands for it afterwards is dropped.</summary>
        public void ClosePeople()
        {
            PeoplePost = null;
            // no request to cancel — LoadPeople's response is guarded against the same
            // post, which is what saves this from running on after its window closed
        }

        /// <summary>the named window's title key</summary>
        public static string PeopleTitleKey(bool sharers)
        {
            return sharers ? T._TAG("They shared") : T._TAG("They liked");
        }

        public void LoadMorePeople()
        {
            if (PeopleLoading || !PeopleHasNext) return;
            LoadPeople();
        }

        private void LoadPeople()
        {
            if (PeopleLoading || PeoplePost == null) return;
            PeopleLoading = true;
            // one request serves one post — `PeoplePost == post` is what stops a row from
            // landing after the window behind it closed and moved on
            SpotPost post = PeoplePost;
            data.LoadPostPlayers(PeopleSharers, post.ID, peoplePage, (list, hasNext) =>
            {
                // The post is compared by reference, not by ID. Reopening the same post creates a
                // new request that the earlier response does not match only if a different object
                // is passed.
                if (!ReferenceEquals(post, PeoplePost)) return;       // the window moved on
                PeopleLoading = false;
                peoplePage++;
                PeopleHasNext = list != null && hasNext;
                if (list != null) People.AddRange(list);              // spot-people-loaded, in order
                // an empty page that can still page on must not end the read as though
                // everything was already in — fetch again until the window can show at
                // least one player, or the server says no. Each call stops on its own
                // hasNext, so this cannot run on past the last page.
                bool more = PeopleHasNext && list.Count == 0;
                // PeopleNext is only raised once a page is final for now. An empty page that
                // fetches again raises only PeopleAppended.
                if (Changed != null) Changed(more ? SpotWallChange.People
                                                  : SpotWallChange.People | SpotWallChange.PeopleProbe);
                if (more) LoadPeople();
            });
        }
        #endregion

        #region THE STATUS ROW

        /// <summary>one wall row's own like tap — the tapping and countering half (the burst
        /// and the sound are the view's own), a write through <see cref="ISpotWallData.Like"/>
        /// answered by the posts-liked handler both surfaces share. <paramref name="paint"/>
        /// repaints the pressed row (a view action, no read back).</summary>
        public void ToggleLike(SpotPost post, Action paint, Action burst)
        {
            if (post.LikedByMe)
            {
                // Counts change only on the server's answer, never optimistically. A tap made
                // again before that answer sends the same request again.
                data.Dislike(post.ID, () => { post.LikedByMe = false; post.Liked--; paint(); });
                return;
            }
            data.Like(post.ID, () =>
            {
                post.LikedByMe = true; post.Liked++;
                paint();
                nav.PlayLikeSound();
                burst();
            });
        }

        /// <summary>one wall row's own share tap — the exact
        /// <c>ToggleLike</c> shape, with its own confirmation before a share.
        /// <paramref name="paint"/> receives whether the action was a share (bounce)
        /// or an unshare.</summary>
        public void ToggleShare(SpotPost post, Action<bool> paint)
        {
            if (post.SharedByMe)
            {
                data.Unshare(post.ID, () => { post.SharedByMe = false; post.Shared--; paint(false); });
                return;
            }
            nav.Confirm(T._TAG("Share post"), T._TAG("Do you want to share this post on your wall?"),
                () => data.Share(post.ID, () => { post.SharedByMe = true; post.Shared++; paint(true); }));
        }

        /// <summary>one player's own follow tap — a row's portrait or a comment's, each
        /// deciding whether the player's follower count is adjusted too.</summary>
        public void ToggleFollow(Player p, bool countFollowers, Action paint)
        {
            if (p.Followed)
            {
                data.Unfollow(p, () =>
                {
                    p.Followed = false;
                    // The follower count never goes below 0 on unfollow.
                    if (countFollowers) p.Followers = Math.Max(0, p.Followers - 1);
                    paint();
                });
            }
            else
            {
                data.Follow(p, () =>
                {
                    p.Followed = true;
                    if (countFollowers) p.Followers = p.Followers + 1;
                    paint();
                });
            }
        }
        #endregion

        /// <summary>counts for headers and buttons; localized by the caller</summary>
        public int MyId { get { return data.MyId; } }
        public int FollowersCount { get { return data.FollowersCount; } }
        public int FollowedCount { get { return data.FollowedCount; } }

        /// <summary>composing rides its own component, built on the same data and
        /// navigation surfaces.</summary>
        public SpotComposer NewComposer()
        {
            return new SpotComposer(data, nav);
        }

        public SpotThread NewThread(SpotPost post)
        {
            return new SpotThread(data, post);
        }

        /// <summary>the composer's own tagging window search — the request is the
        /// data surface's; what the search shows and suggests is the composer's own</summary>
        public void LoadTaggable(int postId, string search, Action<List<Player>> done)
        {
            data.LoadTaggablePlayers(postId, search, done);
        }

        /// <summary>whether the player is you</summary>
        public bool IsSelf(Player p)
        {
            return p != null && p.ID == MyId;
        }

        /// <summary>Status.IsOnline — presence is the game's own (the entry's player block)</summary>
        public bool IsOnline(SpotPost post)
        {
            // You always count as online. Anyone else counts as online only when presence is known
            // for them.
            return IsSelf(post.Player) || (post.Player != null && post.Player.HasPresence && post.Player.IsOnline);
        }

        /// <summary>the row's one action: someone else's post is reported, a promotable
        /// one is promoted, anything else has none</summary>
        public SpotPostAction ActionFor(SpotPost post)
        {
            // A post with no player is never reportable. It falls through to the promotable check.
            if (post.Player != null && post.Player.ID != MyId) return SpotPostAction.Report;
            if (data.IsPromotable(post)) return SpotPostAction.Promote;
            return SpotPostAction.None;
        }

        /// <summary>the label key of a row's action; null where there is none</summary>
        public static string ActionLabelKey(SpotPostAction a)
        {
            switch (a)
            {
                case SpotPostAction.Promote: return T._TAG("Promote this post");
                case SpotPostAction.Report:  return T._TAG("Report");
                default:                     return null;
            }
        }
        #region THE STAMP

        /// <summary>the kinds that ARE said — every kind but four</summary>
        public static bool IsSpoken(SpotPost post)
        {
            var t = post.RefType;
            return t != SpotConfig.REF_TYPE.TRANSCENDENCE && t != SpotConfig.REF_TYPE.SOLD_ITEM
                && t != SpotConfig.REF_TYPE.COLLECTED_ITEM && t != SpotConfig.REF_TYPE.BIRTHDAY;
        }

        /// <summary>the age stamp key + its count, where not spent — minutes/hours/days
        /// is a table this file cannot write (project rule 1); a time that comes back
        /// from the future is "now"</summary>
        public static string AgeKey(long elapsed, out long n)
        {
            n = -1L;
            // Negative elapsed, a time in the future, is under 60 and reads "just now". n stays -1
            // where there is no count. For example, 7200 gives n=2 with "{0}h ago".
            if (elapsed < 60) return T._TAG("just now");
            if (elapsed < 3600) { n = elapsed / 60; return T._TAG("{0}m ago"); }
            if (elapsed < 86400) { n = elapsed / 3600; return T._TAG("{0}h ago"); }
            n = elapsed / 86400; return T._TAG("{0}d ago");
        }
        #endregion

        #region BASIS

        /// <summary>a count as the bars print it; empty at zero (no "-2", no "0")</summary>
        public static string CountText(int n)
        {
            // Zero and negative counts print as an empty string.
            return n > 0 ? n.ToString() : "";
        }
        #endregion

        /// <summary>a comparable string of where the wall's own data half stands —
        /// logged on real paints only (project rule 15)</summary>
        public string Snapshot()
        {
            var b = new System.Text.StringBuilder();
            b.Append("wall=").Append(string.Join(",", WallPosts.Select(p => p.ID.ToString()).ToArray()));
            b.Append(" page=").Append(wallPage).Append(" next=").Append(WallHasNext).Append(" loading=").Append(WallLoading);
            b.Append(" | post=").Append(OpenedPost != null ? OpenedPost.ID.ToString() : "-");
            b.Append(" comments=").Append(string.Join(",", Comments.Select(c => c.ID.ToString()).ToArray()));
            b.Append(" cpage=").Append(commentsPage).Append(" settled=").Append(CommentsSettled).Append(" new=").Append(NewSeparatorBefore);
            b.Append(" | people=").Append(PeoplePost != null ? PeoplePost.ID + (PeopleSharers ? "s" : "l") : "-");
            b.Append(" n=").Append(People.Count).Append(" ppage=").Append(peoplePage).Append(" pnext=").Append(PeopleHasNext);
            return b.ToString();
        }


        public void Dispose()
        {
            Changed = null;
        }
    }
}
