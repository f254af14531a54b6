using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UR.Game.Screens.SeasonLevel;

namespace UR.Game.Screens.SeasonLevel
{
    /// <summary>
    /// A season's level tree — the progress bar, how much of it is earned, and each
    /// reward's claim.
    ///
    /// <para>Show runs on every open and fetches the levels afresh.</para>
    ///
    /// <para>Nothing here pins the layout — a surface reads <see cref="ScrollTarget"/> and
    /// places the scroll wherever fits its own geometry.</para>
    /// </summary>
    public sealed class SeasonLevelPresenter : IDisposable
    {
        /// <summary>
        /// Every fetch, claim and display goes through this host.
        /// </summary>
        readonly ISeasonLevelHost host;

        /// <summary>Null until a card has been shown — a surface that opens on its empty
        /// state relies on this and draws nothing rather than a stale season.</summary>
        public MissionSeason Season { get; private set; }

        /// <summary>The player's standing in this season, or null when no season has been
        /// loaded.</summary>
        public SeasonPlayer SeasonPlayer { get; private set; }

        /// <summary>The levels in ascending order, or null while they download — the screen
        /// shows a loading card rather than an empty tree.</summary>
        public List<global::SeasonLevel> Levels { get; private set; }

        public SeasonLevelPresenter(ISeasonLevelHost host)
            => this.host = host ?? throw new ArgumentNullException(nameof(host));

        /// <summary>
        /// Opens the screen on a season card and fetches that season's levels.
        ///
        /// <para>The card is set and <see cref="SeasonLevelChange.Card"/> is raised
        /// <em>before</em> the fetch, so a surface can build its bar from the card without
        /// waiting on the levels.</para>
        /// </summary>
        public void Show(MissionSeason s, SeasonPlayer sp)
        {
            Season = s;
            SeasonPlayer = sp;
            Raise(SeasonLevelChange.Card);

            // Runs after Card is raised so a surface can draw the bar before levels arrive; Opened
            // follows even though the levels may still be on their way.
            LoadLevels(SeasonScroll.Intro);

            Raise(SeasonLevelChange.Opened);
            host.ScreenView();
        }

        /// <param name="scrollTo">Where the tree is to be anchored when it lands.</param>
        public void LoadLevels(SeasonScroll scrollTo = SeasonScroll.Keep)
        {
            // Raised before the request, so a surface can show the loading card.
            Raise(SeasonLevelChange.LevelsLoading);

            host.GetLevels(levels =>
            {
                // A null answer becomes an empty list, keeping Levels non-null once loaded;
                // otherwise levels are sorted by ID, which Target depends on.
                Levels = levels == null
                    ? new List<global::SeasonLevel>()
                    : levels.OrderBy(l => l.ID).ToList();
                // Scroll and target are set together before Levels is raised, so a listener reads
                // a matching pair.
                Scroll = scrollTo;
                ScrollTarget = Target(Levels);
                Raise(SeasonLevelChange.Levels);
            });
        }

        /// <summary>The level the tree should point at once the levels have landed.</summary>
        public int ScrollTarget { get; private set; }

        /// <summary>How a surface applies <see cref="ScrollTarget"/>.</summary>
        public SeasonScroll Scroll { get; private set; }

        /// <summary>Where the tree should be pointing.
        ///
        /// <para>The last reward waiting to be claimed, else the first level not yet
        /// reached, else level zero.</para>
        ///
        /// <para>Pure, and on the presenter rather than the surface, so a bad chain is a
        /// headless test.</para>
        /// </summary>
        public static int Target(List<global::SeasonLevel> ordered)
        {
            global::SeasonLevel reward = null;
            global::SeasonLevel anyLocked = null;
            foreach (var l in ordered)
            {
                // Keeps overwriting, so the last unclaimed available level wins; the first locked
                // level is kept once found.
                if (l.Available && !l.Claimed) reward = l;
                else if (!l.Available && anyLocked == null) anyLocked = l;
            }
            // For example, levels 1 claimed, 2 available, 3 and 4 locked give 2; with everything
            // claimed and 3 locked, 3; with none of either, 0.
            return (reward ?? anyLocked)?.ID ?? 0;
        }

        /// <summary>
        /// Claims a reward, or re-reads one already claimed, or describes one still locked.
        /// </summary>
        public void Click(global::SeasonLevel level)
        {
            // Locked levels fall through to the description below.
            if (level.Available)
            {
                if (level.Claimed)
                {
                    host.GetReward(level, (rewards, desc)
                        => host.ShowLightRewards(rewards));
                    return;
                }

                host.ClaimReward(level, rewards =>
                {
                    // Marked claimed locally before the levels reload, so the row reads as claimed
                    // even before the refetch lands.
                    level.Claimed = true;
                    host.ShowRewards(rewards, () =>
                    {
                        host.PromptRating();
                        // Runs only after the reward display is dismissed, then reloads anchored
                        // on the next claim.
                        LoadLevels(SeasonScroll.NextClaim);
                        host.RefreshHomeIcons();
                    });
                });
                return;
            }

            host.GetReward(level, (rewards, desc)
                => host.ShowLockedInfo(level.ID,
                    string.Join("\n", desc.Where(s => !string.IsNullOrEmpty(s)))));
        }

        /// <summary>Content dump for the runner. Not a public API.</summary>
        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("season=").Append(Season != null ? Season.Title : "-")
              .Append(";levels=");
            if (Levels == null)
            {
                sb.Append('-');
            }
            else
            {
                foreach (var l in Levels)
                    sb.Append(l.ID).Append(l.Claimed ? "c" : l.Available ? "a" : "l").Append(',');
            }
            sb.Append(";scroll=").Append(Scroll).Append(':').Append(ScrollTarget);
            return sb.ToString();
        }

        void Raise(SeasonLevelChange c) => Changed?.Invoke(c);

        /// <inheritdoc cref="SeasonLevelChange"/>
        public event Action<SeasonLevelChange> Changed;

        public void Dispose() => Changed = null;
    }
}
