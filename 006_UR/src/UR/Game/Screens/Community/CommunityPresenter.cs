/*
 * Drives the community screen. It chooses between the followers, followed and clubs tabs, keeps
 * each tab button's state, and pages through friend lists loaded by ICommunityHost callbacks.
 * Every tab switch raises Changed with CommunityChange.Tab. Loaded data raises FreshList, Page or
 * Suggestions. Enter must run first, because it picks the starting tab and consumes the force
 * flags. Paging shares the page, hasNextPage and loadingNext fields across ShowFriends, Page and
 * Scrolled.
 */
using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Community
{
    public sealed class CommunityPresenter : IDisposable
    {
        public const string DiscordUrl = "https://discord.gg/exampleinvite";

        private readonly ICommunityHost host;
        /// <summary>
        /// Zero-based page index of the friend list. It is reset on a fresh load and advanced by
        /// Scrolled.
        /// </summary>
        private int page;
        private bool hasNextPage;
        /// <summary>
        /// Set while a next page is in flight, so scrolling cannot request the same page twice.
        /// Page clears it after a short delay.
        /// </summary>
        private bool loadingNext;

        public CommunityTab Tab { get; private set; }

        public bool IsFollowers { get; private set; } = true;

        public bool ForceToFollowed { get; set; }

        public bool ForceToClubs { get; set; }

        public bool WarNotification { get; private set; }

        public TabButtonState FollowersButton { get; private set; }

        public TabButtonState FollowedButton { get; private set; }

        public TabButtonState ClubsButton { get; private set; }

        public bool SubtitlesVisible { get; private set; }

        public event Action<CommunityChange> Changed;

        public List<Player> LastPage { get; private set; } = new List<Player>();

        public bool LastPageIsFollowers { get; private set; }

        public string EmptyKey { get; private set; } = "";

        public List<Player> Suggestions { get; private set; } = new List<Player>();

        public CommunityPresenter(ICommunityHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public void Enter()
        {
            host.EnterScreen();
            WarNotification = host.WarRunning;
            // Each force flag is cleared once it is used. If clubs are locked, OnClubs returns
            // early, so no tab is selected even though ForceToClubs is already cleared.
            // ForceToFollowed is left untouched in that branch.
            if (ForceToClubs)
            {
                ForceToClubs = false;
                OnClubs();
            }
            else if (ForceToFollowed || host.FollowersCount <= 0)
            {
                ForceToFollowed = false;
                OnFollowed();
            }
            else
            {
                OnFollowers();
            }
        }

        /// <summary>
        /// Idle means not selected: locked clubs show as disabled.
        /// </summary>
        private TabButtonState ClubsIdle => host.ClubsUnlocked ? TabButtonState.Normal : TabButtonState.Disabled;

        private TabButtonState FollowersIdle => host.FollowersCount > 0 ? TabButtonState.Normal : TabButtonState.Disabled;

        public void OnFollowers()
        {
            // With no followers, nothing changes and no event or load happens.
            if (host.FollowersCount <= 0)
            {
                return;
            }
            SubtitlesVisible = false;
            FollowersButton = host.FollowersCount > 0 ? TabButtonState.Selected : TabButtonState.Disabled;
            FollowedButton = TabButtonState.Normal;
            ClubsButton = ClubsIdle;
            Tab = CommunityTab.Friends;
            IsFollowers = true;
            Raise(CommunityChange.Tab);
            ShowFriends();
        }

        public void OnFollowed()
        {
            SubtitlesVisible = true;
            FollowersButton = FollowersIdle;
            FollowedButton = TabButtonState.Selected;
            ClubsButton = ClubsIdle;
            Tab = CommunityTab.Friends;
            IsFollowers = false;
            Raise(CommunityChange.Tab);
            ShowFriends();
        }

        /// <summary>
        /// Switching to clubs leaves IsFollowers, SubtitlesVisible and the friend list as they
        /// were, and loads nothing.
        /// </summary>
        public void OnClubs()
        {
            if (!host.ClubsUnlocked)
            {
                return;
            }
            FollowersButton = FollowersIdle;
            FollowedButton = TabButtonState.Normal;
            ClubsButton = TabButtonState.Selected;
            Tab = CommunityTab.Clubs;
            Raise(CommunityChange.Tab);
        }

        public void ShowFriends(bool fresh = true)
        {
            // A fresh load restarts at page 0 and tells the view to clear its list before any rows
            // arrive.
            if (fresh)
            {
                page = 0;
                Raise(CommunityChange.FreshList);
            }

            if (IsFollowers)
            {
                host.LoadFollowers(page, (followers, hasNext) =>
                {
                    hasNextPage = hasNext;
                    Page(followers, true, T._TAG("No followers for now"));
                });
            }
            else
            {
                // Suggestions are requested on every call for the followed list, including each
                // next page.
                host.LoadSuggested(suggested =>
                {
                    Suggestions = suggested ?? new List<Player>();
                    Raise(CommunityChange.Suggestions);
                });
                host.LoadFollowed(page, (followed, hasNext) =>
                {
                    hasNextPage = hasNext;
                    Page(followed, false, T._TAG("You don't follow anyone yet"));
                });
            }
        }

        private void Page(List<Player> rows, bool followers, string emptyKey)
        {
            // A null result is stored as an empty list.
            LastPage = rows ?? new List<Player>();
            LastPageIsFollowers = followers;
            EmptyKey = emptyKey;
            Raise(CommunityChange.Page);
            // loadingNext is cleared only after a 0.1-second delay through the host, so a Scrolled
            // call in that window does not load another page.
            host.After(0.1f, () => loadingNext = false);
        }

        public void Scrolled(bool nearBottom)
        {
            // For example, with nearBottom true, hasNextPage true and no load in flight, page goes
            // from 0 to 1. ShowFriends(false) then appends without raising FreshList.
            if (nearBottom && hasNextPage && !loadingNext)
            {
                loadingNext = true;
                page++;
                ShowFriends(false);
            }
        }

        public void Back()
        {
            host.GoHome();
        }

        public void Discord()
        {
            host.OpenUrl(DiscordUrl);
        }

        public void MoreInfos()
        {
            host.OpenSitePage("/game/rules/?question=97");
        }

        public void AddFriends()
        {
            host.ShowFindPlayer();
        }

        public void OpenProfile(Player p)
        {
            host.ShowProfile(p);
        }

        /// <summary>
        /// One-line text form of the tab, button, paging and war state. Booleans appear as "True"
        /// or "False".
        /// </summary>
        public string Snapshot()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("tab=").Append(Tab).Append(";followers=").Append(IsFollowers);
            s.Append(";buttons=").Append(FollowersButton).Append(',').Append(FollowedButton).Append(',').Append(ClubsButton);
            s.Append(";subtitles=").Append(SubtitlesVisible).Append(";page=").Append(page).Append(";next=").Append(hasNextPage);
            s.Append(";loading=").Append(loadingNext).Append(";war=").Append(WarNotification);
            return s.ToString();
        }

        private void Raise(CommunityChange c)
        {
            Changed?.Invoke(c);
        }

        /// <summary>
        /// Dropping every subscriber means later loads and tab changes notify no one.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
        }
    }
}
