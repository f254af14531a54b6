using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.AIBot
{
    /// <summary>
    /// One extra on the prizes window: a chest's note and its reward lines.
    /// </summary>
    public sealed class AIBotPrizeExtra
    {
        public string NoteKey;
        public int NoteArg;
        public List<string> Lines;
        public bool Jackpot;
    }

    /// <summary>
    /// The breaking point event window: its body, the ranking, the rewards and the Fight action.
    /// </summary>
    public sealed class AIBotPresenter : IDisposable
    {
        public static readonly string WaitKey = T._TAG("Wait!");
        public static readonly string MatchmakingDownKey = T._TAG("Matchmaking is not available, please try again later");
        public static readonly string BonusNoteKey = T._TAG("Bonus chest: one winner in {0}");
        public static readonly string JackpotNoteKey = T._TAG("Jackpot: one winner in {0}");

        private readonly IAIBotData data;
        private readonly IAIBotNav nav;
        private bool attached;

        public bool ShowingRanking { get; private set; }
        /// <summary>The last ranking received.</summary>
        public BreakingPointRanking Ranking { get; private set; }

        public event Action<AIBotChange> Changed;

        public AIBotPresenter(IAIBotData data, IAIBotNav nav)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        }

        public BreakingPoint Current { get { return data.Current; } }
        public bool AutomationBanned { get { return data.AutomationBanned; } }
        public int MyPlayerId { get { return data.MyPlayerId; } }

        /// <summary>Fight is offered only while the state is invasion and the player is not banned from automation.</summary>
        public bool FightOffered { get { return Current != null && Current.State == "invasion" && !data.AutomationBanned; } }

        /// <summary>
        /// The ban is shown where the Fight action otherwise is.
        /// </summary>
        public bool BannedNotice { get { return Current != null && Current.State == "invasion" && data.AutomationBanned; } }

        /// <summary>
        /// Subscribes to the state's changes. While the event window is open, a state that is no
        /// longer visible or is visa-locked closes it; every other change repaints.
        /// </summary>
        public void Attach()
        {
            if (attached) return;
            data.Changed += OnStateChanged;
            attached = true;
        }

        public void Detach()
        {
            if (!attached) return;
            data.Changed -= OnStateChanged;
            attached = false;
        }

        void OnStateChanged()
        {
            // Ignored while the sheet is closed or the ranking is up, so a state change never
            // pulls the player off the ranking.
            if (!nav.SheetOpen || ShowingRanking) return;
            var bp = data.Current;
            // A vanished or visa-locked event closes the sheet rather than repainting it.
            if (bp == null || !bp.Visible || data.VisaLocked) { nav.Hide(); return; }
            ShowEvent();
        }

        /// <summary>
        /// Opens the event window. False while there is no visible event, or when the place is
        /// visa-locked, in which case the visa is asked for.
        /// </summary>
        public bool Show()
        {
            var bp = data.Current;
            if (bp == null || !bp.Visible) return false;
            if (data.VisaLocked) { nav.RequireVisa(); return false; }
            ShowEvent();
            return true;
        }

        public void ShowEvent()
        {
            if (data.Current == null) return;
            ShowingRanking = false;
            if (Changed != null) Changed(AIBotChange.Body);
        }

        /// <summary>
        /// Opens the ranking and loads it; the rows repaint when the request lands.
        /// </summary>
        public void OpenRanking()
        {
            ShowingRanking = true;
            // Cleared first so rows from an earlier load are never shown while the new one is
            // pending.
            Ranking = null;
            if (Changed != null) Changed(AIBotChange.RankingOpened);
            data.LoadRanking(r =>
            {
                // A late answer after returning to the body is dropped.
                if (!ShowingRanking) return; // the player moved on before the answer came
                Ranking = r;
                if (Changed != null) Changed(AIBotChange.RankingLoaded);
            });
        }

        /// <summary>
        /// The prizes window for the invasion's rewards; a chest is listed only when it has rewards.
        /// </summary>
        public void ShowRewards()
        {
            var inv = data.Current != null ? data.Current.Invasion : null;
            if (inv == null) return;
            var extras = new List<AIBotPrizeExtra>();
            // A chest with an empty rewards list is left out of the extras.
            if (inv.Bonus != null && inv.Bonus.RewardsDescription.Count > 0)
                extras.Add(new AIBotPrizeExtra { NoteKey = BonusNoteKey, NoteArg = inv.Bonus.OneIn, Lines = inv.Bonus.RewardsDescription });
            if (inv.Jackpot != null && inv.Jackpot.RewardsDescription.Count > 0)
                extras.Add(new AIBotPrizeExtra { NoteKey = JackpotNoteKey, NoteArg = inv.Jackpot.OneIn, Lines = inv.Jackpot.RewardsDescription, Jackpot = true });
            nav.ShowPrizes(inv.RewardsDescription, extras.ToArray());
        }

        /// <summary>The ranking's own reward window, with no chest note.</summary>
        public void ShowRankingRewards(BPRankingSummary rk)
        {
            nav.ShowPrizes(rk.RewardsDescription, new AIBotPrizeExtra[0]);
        }

        /// <summary>
        /// Fight: closes the window, then joins a room of the free fight rule and starts
        /// matchmaking. Without the rule or a joinable room the Play page opens instead; a room
        /// that is upcoming, has a deck format or does not allow the player's level opens the room.
        /// </summary>
        public void Fight()
        {
            var rule = data.FreeFightRule();
            // The rule is looked up before the ban is checked; a banned player gets no navigation
            // at all.
            if (data.AutomationBanned) return;
            // The window closes before any of the routes below, including the ones that just open
            // Play or a room.
            nav.Hide();
            if (rule == null) { nav.OpenPlay(); return; }
            // Stops when the mode is locked; the host is expected to handle the prompt.
            if (!nav.RequireModeUnlocked(rule.ID)) return;

            var room = data.JoinableRoom(rule);
            if (room == null) { nav.OpenPlay(); return; }
            // Any deck restriction, by format id or by criteria, or a level the room refuses,
            // sends the player to the room instead of straight to matchmaking.
            if (room.IsUpcoming || (room.IDDeckFormat > 0 || room.DeckFormat != null && room.DeckFormat.Criterias != null && room.DeckFormat.Criterias.Count > 0) || !room.IsLevelAllowed(data.MyLevel))
            {
                nav.OpenRoom(room);
                return;
            }
            data.JoinRoom(room,
                () => nav.StartMatchmaking(room.IDBattleRule),
                (refused, refusal) =>
                {
                    // A refusal shows the server's reason; any other failure shows the
                    // matchmaking-down message, with the final flag set only then.
                    if (refused) nav.Alert(WaitKey, refusal, false);
                    else nav.Alert(WaitKey, MatchmakingDownKey, true);
                });
        }

        /// <summary>
        /// The key for a reward rarity; null for an unknown one.
        /// </summary>
        public static string RarityKey(string r)
        {
            switch (r)
            {
                case "frequent": return T._TAG("Frequent");
                // The "uncommon" value maps to the "Infrequent" key.
                case "uncommon": return T._TAG("Infrequent");
                case "rare": return T._TAG("Rare");
                default: return null;
            }
        }

        /// <summary>The key for a difficulty; null for an unknown one.</summary>
        public static string DifficultyKey(string d)
        {
            switch (d)
            {
                case "normal": return T._TAG("Normal");
                case "hard": return T._TAG("Hard");
                case "veryHard": return T._TAG("Very hard");
                default: return null;
            }
        }

        /// <summary>
        /// The state, whether the ranking is up and how many rows it holds.
        /// </summary>
        public string Snapshot()
        {
            var bp = data.Current;
            var sb = new StringBuilder();
            sb.Append("state=").Append(bp == null ? "-" : bp.State);
            sb.Append(";ranking=").Append(ShowingRanking);
            sb.Append(";rows=").Append(Ranking == null || Ranking.Rows == null ? "-" : Ranking.Rows.Count.ToString());
            return sb.ToString();
        }

        public void Dispose()
        {
            // Unsubscribes from the data before clearing listeners, so no state change reaches a
            // disposed presenter.
            Detach();
            Changed = null;
        }
    }
}
