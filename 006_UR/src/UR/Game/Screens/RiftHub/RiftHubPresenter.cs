using System;
using System.Text;

namespace UR.Game.Screens.RiftHub
{
    // The rift menu panel, platform-free: play (start or continue a run),
    // reset skills, the objectives, the ranking and the more-infos link.
    public sealed class RiftHubPresenter : IDisposable
    {
        // shown when too few playable characters exist to start a run
        public static readonly string ShortfallKey =
            T._TAG("You need {0} playable characters to start a run ({1} now).");

        readonly IRiftHubData data;
        readonly IRiftHubNavigation nav;

        public RiftHubPresenter(IRiftHubData data, IRiftHubNavigation nav)
        {
            this.data = data;
            this.nav = nav;
        }

        public event Action<RiftHubChange> Changed;

        // true while a fresh run is being created (the label flips to wait)
        public bool StartingRun { get; private set; }

        public RiftPlayLabel PlayLabel => StartingRun ? RiftPlayLabel.Wait
            : (data.HasRun ? RiftPlayLabel.Continue : RiftPlayLabel.Play);

        // {need, have} for ShortfallKey while a fresh run is refused, else null
        public object[] PlayHintArgs => data.HasRun ? null : ShortfallArgs();

        object[] ShortfallArgs()
            => data.LacksPlayableCharacters(out var need, out var have) ? new object[] { need, have } : null;

        // an existing run opens directly; a fresh one is refused on a
        // shortfall, else created first and opened on success - a failure
        // just unfreezes the button
        public void Play()
        {
            // A second tap while a run is being created is ignored.
            if (StartingRun) return;
            // An existing run skips the shortfall check, because the hint is only for fresh runs.
            if (data.HasRun) { nav.ShowRift(); return; }
            var short1 = ShortfallArgs();
            if (short1 != null) { nav.Alert(T._TAG("Wait a minute"), ShortfallKey, short1); return; }
            StartingRun = true;
            Raise(RiftHubChange.Play);
            data.CreateNewRift(
                () => { StartingRun = false; nav.ShowRift(); },
                () =>
                {
                    // Raising Play after clearing the flag puts the Play label back, so the button
                    // can be tapped again.
                    StartingRun = false;
                    Raise(RiftHubChange.Play);
                });
        }

        // blocked during a run, otherwise confirmed at its cost
        public void ResetSkills()
        {
            if (data.ResetBlockedByRun)
            {
                nav.Alert(T._TAG("Wait a minute"), T._TAG("You can't reset your skills while you have an ongoing rift run"));
                return;
            }
            nav.Confirm(T._TAG("Reset your skills?"), T._TAG("Reset your skills for {0} clintz?"), new object[] { data.ResetCost },
                ConfirmReset);
        }

        /// <summary>
        /// The host calls this after the confirm, and it also runs without the run check when
        /// called directly.
        /// </summary>
        public void ConfirmReset() =>
            data.ResetSkills(() => Raise(RiftHubChange.Skills));

        // locked until the explorers league
        public void OpenObjectives()
        {
            if (!data.ExplorerUnlocked)
            {
                nav.Alert(T._TAG("Explorers league"), T._TAG("Unlocks exploration objectives and legendary paths"));
                return;
            }
            nav.HideObjectivesBadge();
            nav.ShowObjectives();
        }

        public bool RankingLoaded { get; private set; }

        public Ranking Ranking { get; private set; }
        // the player's profile
        public Player Me => data.Me;

        public void LoadRanking()
        {
            RankingLoaded = false; Ranking = null;
            // The callback sets loaded even for a null ranking, so null means the board is empty,
            // not that it is still loading.
            data.FetchRanking(r => { Ranking = r; RankingLoaded = true; Raise(RiftHubChange.Ranking); });
        }

        public void Back() => nav.Back();

        public void MoreInfos() => nav.OpenSite(MoreInfosPath);
        public const string MoreInfosPath = "/game/gamemodes/?gamemode=therift";

        // diagnostic snapshot
        public string Snapshot()
        {
            var b = new StringBuilder();
            b.Append("starting=").Append(StartingRun ? 1 : 0)
             .Append(" label=").Append(PlayLabel);
            var args = PlayHintArgs;
            b.Append(" hint=").Append(args == null ? "-" : string.Join("/", args));
            return b.ToString();
        }

        void Raise(RiftHubChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
