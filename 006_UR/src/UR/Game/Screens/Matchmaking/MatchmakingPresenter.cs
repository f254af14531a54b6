using System;

namespace UR.Game.Screens.Matchmaking
{
    // The capabilities one panel view decides its display by.
    public sealed class MatchmakingCapabilities
    {
        // Whether the view shows the remaining-seconds estimate.
        public bool ShowsEstimate;
    }

    // The whole Matchmaking screen's model and decisions between views: the
    // searching mode line, the give-up clock off the server stamp, the stop
    // flow, the decoded display state. No Unity API, no part or layout state,
    // nothing about WHERE a view lives. Text crosses as T._TAG keys the
    // consuming side resolves.
    public sealed class MatchmakingPresenter : IDisposable
    {
        public static readonly string StoppingKey = T._TAG("Stopping...");
        public static readonly string SearchingInKey = T._TAG("Searching in {0}");
        public static readonly string EstimatedKey = T._TAG("estimated");
        // The screen gives up on its own — no challenger in ten minutes.
        public const int GiveUpSeconds = 600;

        readonly IMatchmakingHost host;
        readonly MatchmakingCapabilities caps;
        int startingTimestamp;

        public int GamemodeID { get; private set; }
        public int EstimatedTimeRemaining { get; private set; }
        public string ModeText { get; private set; } = "";
        public bool ModeIsKey { get; private set; }
        public string TimerText { get; private set; } = "00:00";
        public string EstimateText { get; private set; } = "";
        public bool TimerRunning { get; private set; }
        public bool Shown { get; private set; }
        // Off for Team Draft modes.
        public bool DeckEnabled { get; private set; } = true;
        public event Action<MatchmakingChange> Changed;

        public MatchmakingPresenter(IMatchmakingHost host, MatchmakingCapabilities caps)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.caps = caps ?? new MatchmakingCapabilities();
        }

        // "<mode>_<startingTimestamp>_<estimated>".
        public void SetMatchmaking(string rawInfos)
        {
            // Expects three '_'-separated integers; a missing or non-numeric part throws before
            // the clock starts.
            host.SetInQueue(true);
            var infos = rawInfos.Split('_');
            GamemodeID = int.Parse(infos[0]);
            // The clock counts from two seconds before the server's stamp.
            startingTimestamp = int.Parse(infos[1]) - 2;
            EstimatedTimeRemaining = int.Parse(infos[2]);
            SetMode(host.ModeName(GamemodeID), false);
            DeckEnabled = !host.IsTeamDraft(GamemodeID);
            Raise(MatchmakingChange.DeckChip);
            // Without the estimate capability EstimateText stays as it was; zero or less shows
            // blank.
            if (caps.ShowsEstimate)
                EstimateText = EstimatedTimeRemaining > 0 ? Clock(EstimatedTimeRemaining) : "";
            SetTicking(true);
            // The first tick runs at once so the timer is not left at its previous text.
            Tick();
        }

        public void ShowView()
        {
            Raise(MatchmakingChange.Open);
        }

        public void HideView()
        {
            SetTicking(false);
            // Out of a battle, a shown view re-asks the main status on leaving.
            if (Shown && host.OutOfBattle)
                host.RefreshStatus();
            Raise(MatchmakingChange.Close);
        }

        // The view opens already stopping.
        public void ShowAsCanceling()
        {
            Raise(MatchmakingChange.Open);
            SetTicking(false);
            Stopping();
        }

        // Stop the ticking, present Stopping... and send the leave.
        public void Cancel()
        {
            SetTicking(false);
            Stopping();
            host.StopMatchmaking();
        }

        void Stopping()
        {
            SetMode(StoppingKey, true);
            TimerText = "--:--";
            Raise(MatchmakingChange.Timer);
        }

        // The elapsed clock, negative pinned at 00:00 — past GiveUpSeconds
        // it ends the queue itself.
        public void Tick()
        {
            if (!host.InQueue)
            {
                SetTicking(false);
                return;
            }
            // Elapsed since the shifted stamp; e.g. stamp 1000 is stored as 998, so at 1010 the
            // clock reads 00:12.
            var remaining = host.Now - startingTimestamp;
            // Clock skew can put the stamp ahead of Now.
            if (remaining < 0)
                remaining = 0;
            // Past 600 seconds the queue stops itself and the ticking ends.
            if (remaining > GiveUpSeconds)
            {
                host.ShowNoChallenger();
                host.StopMatchmaking();
                SetTicking(false);
                return;
            }
            TimerText = Clock(remaining);
            Raise(MatchmakingChange.Timer);
        }

        public void SetShown(bool shown)
        {
            Shown = shown;
        }

        void SetMode(string text, bool isKey)
        {
            ModeText = text ?? "";
            ModeIsKey = isKey;
            Raise(MatchmakingChange.Mode);
        }

        void SetTicking(bool on)
        {
            TimerRunning = on;
            Raise(MatchmakingChange.Ticking);
        }

        // "mm:ss", minutes first.
        public static string Clock(long seconds)
        {
            // Only minutes and seconds show, so an hour or more wraps, e.g. 3725 reads 02:05.
            var span = TimeSpan.FromSeconds(seconds);
            return Two(span.Minutes) + ":" + Two(span.Seconds);
        }

        static string Two(int n)
        {
            return n < 10 ? "0" + n : n.ToString();
        }

        // The headless arm's read.
        public string Snapshot()
        {
            return "mode=" + GamemodeID + ";modeText=" + ModeText + ";timer=" + TimerText
                + ";estimate=" + EstimateText + ";running=" + TimerRunning
                + ";shown=" + Shown + ";deck=" + DeckEnabled;
        }

        void Raise(MatchmakingChange c) { Changed?.Invoke(c); }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
