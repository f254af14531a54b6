/*
 * Holds the HUD state for the battle screen and reports each change through Changed, with a flags
 * value naming the parts to repaint. The result card follows an order: OpenGameOver resets the
 * claim state to pending; SetRewards or ClaimTimeout then enables the button; Claim marks the card
 * claimed and hands the rewards to the rewards service. Rewards that arrive after a claim open at
 * once. Run stats and the ranking climb come from the optional run source, and the side panels
 * simply store the last snapshot given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UR.Game.Screens.RiftHud
{
    // The HUD painted over the battle scene, platform-free: the player's and
    // the opponent's info panels, the GAME OVER result card with its claim
    // button's reward states, and the ranking climb estimate.
    public sealed class RiftHudPresenter : IDisposable
    {
        readonly IRiftHudRewards rewardsService;
        readonly IRiftHudRun run;

        /// <summary>
        /// run may be null; then RefreshRunStats does nothing and LoadRanking leaves the card
        /// loading for good.
        /// </summary>
        public RiftHudPresenter(IRiftHudRewards rewards, IRiftHudRun run = null)
        {
            rewardsService = rewards;
            this.run = run;
        }

        public event Action<RiftHudChange> Changed;

        public bool HasPlayerInfos { get; private set; }
        public UITKSideInfosSnap PlayerInfos { get; private set; }

        public bool HasOpponentInfos { get; private set; }
        public UITKSideInfosSnap OpponentInfos { get; private set; }

        public bool GameOverShown { get; private set; }
        public bool RewardsReady { get; private set; }
        public bool Claimed { get; private set; }
        public List<Reward> Rewards { get; private set; }
        public RiftClaimLabel ClaimLabel { get; private set; }
        public bool ClaimEnabled { get; private set; }
        // hidden once claimed when there are no rewards to show
        public bool ClaimVisible { get; private set; } = true;
        public bool StatsShown { get; private set; }

        public bool HasRunStats { get; private set; }
        public RiftRunStats RunStats { get; private set; }

        // ranking card data
        public bool RankingLoading { get; private set; }
        public RiftRankClimb RankClimb { get; private set; }

        public void RefreshRunStats()
        {
            RiftRunStats next;
            // With no source, or no stats reported, the previous stats stay and no change is
            // raised.
            if (run == null || !run.TryGetRunStats(out next)) return;
            RunStats = next;
            HasRunStats = true;
            Raise(RiftHudChange.RunStats);
        }

        public void LoadRanking()
        {
            RankClimb = null;
            RankingLoading = true;
            Raise(RiftHudChange.Ranking);
            if (run == null) return;
            run.FetchRanking(rk =>
            {
                // a card closed mid-fetch discards the answer
                if (!GameOverShown) return;
                // Only reached while the card is open; after CloseGameOver, RankingLoading stays
                // true and RankClimb stays null.
                RankingLoading = false;
                RankClimb = BuildClimb(rk, run.PlayerName);
                Raise(RiftHudChange.Ranking);
            });
        }

        // the climb card from a returned global board: the player's own line
        // plus the (last four) lines above it, and the estimate of up to four
        // rungs, each worth rank/20 positions
        public static RiftRankClimb BuildClimb(Ranking rk, string playerName)
        {
            var c = new RiftRankClimb();
            var me = rk?.PlayerRankingLine;
            // With no board, no own line or a rank of zero or less, the result has Ranked false,
            // Climb 0 and an empty Above.
            if (rk == null || me == null || me.Rank <= 0) return c;
            c.Ranked = true;
            var above = (rk.RankingLines ?? new List<RankingLine>())
                .Where(l => l.Rank < me.Rank).OrderBy(l => l.Rank).ToList();
            // the last 4 only
            if (above.Count > 4) above = above.Skip(above.Count - 4).ToList();
            c.Above = above;
            // Example: the last line above is rank 7 and the player is rank 10, so ranks 8 and 9
            // are missing and Gap is true.
            c.Gap = above.Count > 0 && me.Rank - above[above.Count - 1].Rank > 1;
            c.MyRank = me.Rank;
            c.MyScore = me.Score;
            c.MyName = playerName ?? "";
            // Example: rank 100 with four lines above gives Climb min(4, 5) = 4, a step of max(1,
            // 100/20) = 5, and StartRank 100 + 4*5 = 120. Rank 15 with none above gives Climb 1, a
            // step of 1 and StartRank 16.
            c.Climb = Math.Min(4, 1 + above.Count);
            c.StartRank = me.Rank + c.Climb * Math.Max(1, me.Rank / 20);
            return c;
        }

        // ---- side info panels ----
        public void SetPlayerInfos(UITKSideInfosSnap snap)
        {
            PlayerInfos = snap;
            HasPlayerInfos = true;
            Raise(RiftHudChange.SideInfos);
        }

        public void SetOpponentInfos(UITKSideInfosSnap snap)
        {
            OpponentInfos = snap;
            HasOpponentInfos = true;
            Raise(RiftHudChange.SideInfos);
        }

        // ---- GAME OVER result card ----
        public void OpenGameOver()
        {
            // Resets every claim field, so a reopened card starts pending even after an earlier
            // claim.
            RewardsReady = false;
            Claimed = false;
            Rewards = null;
            ClaimEnabled = false;
            ClaimLabel = RiftClaimLabel.Pending;
            ClaimVisible = true;
            StatsShown = false;
            GameOverShown = true;
            Raise(RiftHudChange.GameOver | RiftHudChange.ClaimButton | RiftHudChange.Stats);
        }

        // the reward wait gave up: the button lets the player continue
        public void ClaimTimeout()
        {
            // Ignored once rewards are ready, and ignored when the card is closed.
            if (!GameOverShown || RewardsReady) return;
            RewardsReady = true;
            ClaimEnabled = true;
            ClaimLabel = RiftClaimLabel.Continue;
            Raise(RiftHudChange.ClaimButton);
        }

        public void SetRewards(IEnumerable<Reward> rewards)
        {
            // A null list leaves the button pending. An empty list still enables it with the Claim
            // label, even after a timeout.
            if (rewards == null) return;
            Rewards = rewards.Where(r => r != null).ToList();
            RewardsReady = true;
            ClaimEnabled = true;
            ClaimLabel = RiftClaimLabel.Claim;
            Raise(RiftHudChange.ClaimButton);
            // Claimed can already be true here only after a timeout let the player press the
            // button, so late rewards open at once.
            if (Claimed) OpenRewards();
        }

        public bool Claim()
        {
            if (!RewardsReady) return false;
            // A repeat press only reopens the rewards and returns false; true marks the first real
            // claim.
            if (Claimed) { OpenRewards(); return false; }
            Claimed = true;
            StatsShown = true;
            Raise(RiftHudChange.Stats);
            OpenRewards();
            return true;
        }

        public void OpenRewards()
        {
            bool any = Rewards != null && Rewards.Count > 0;
            if (Claimed)
            {
                // Once claimed, the button hides when there is nothing to show and otherwise
                // becomes MyRewards.
                ClaimVisible = any;
                if (any) ClaimLabel = RiftClaimLabel.MyRewards;
                Raise(RiftHudChange.ClaimButton);
            }
            if (!any) return;
            // Skipped when no rewards service was given.
            rewardsService?.Open(Rewards);
        }

        public void CloseGameOver()
        {
            // Rewards and claim flags survive the close; only the next OpenGameOver clears them.
            GameOverShown = false;
            Raise(RiftHudChange.GameOver);
        }

        public string Snapshot()
        {
            var b = new StringBuilder();
            b.Append("infos=").Append(HasPlayerInfos ? "P" : "-").Append(HasOpponentInfos ? "O" : "-");
            b.Append(" go=").Append(GameOverShown ? 1 : 0);
            b.Append(" ready=").Append(RewardsReady ? 1 : 0);
            b.Append(" claimed=").Append(Claimed ? 1 : 0);
            b.Append(" rewards=").Append(Rewards == null ? "null" : Rewards.Count.ToString());
            b.Append(" btn=").Append(ClaimLabel).Append(ClaimEnabled ? "+" : "-")
             .Append(ClaimVisible ? "" : "(hidden)");
            b.Append(" stats=").Append(StatsShown ? 1 : 0);
            return b.ToString();
        }

        void Raise(RiftHudChange c) => Changed?.Invoke(c);

        public void Dispose()
        {
            // Drops all subscribers; later calls still change state but notify no one.
            Changed = null;
        }
    }
}
