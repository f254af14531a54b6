/*
 * Shows one system dialog at a time: a welcome-back note, a new-season notice, or an
 * account-deletion confirm. Each Show call sets Kind and the button list, then raises Changed with
 * flags telling the view what to repaint. For the deletion dialog it keeps the caller's validate
 * and cancel callbacks and recomputes whether the confirm button is enabled after each input. Hide
 * only raises Closing; Kind, the buttons and the callbacks keep their values.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.SystemDialogs
{
    public sealed class SystemDialogsPresenter : IDisposable
    {
        public const string DiscordUrl = "https://discord.example/invite";

        readonly ISystemDialogsHost host;
        readonly List<SysAction> buttons = new List<SysAction>();

        System.Action<string, bool> delYes;
        System.Action delNo;

        public SysDialogKind Kind { get; private set; }
        public string SeasonEndDate { get; private set; } = "";
        public string PlayerName => host.PlayerName;
        public IReadOnlyList<SysAction> Buttons => buttons;
        public string Password { get; private set; } = "";
        public bool HasPasswordField { get; private set; }
        public bool Consent { get; private set; }
        public bool DeleteYesEnabled { get; private set; }

        public event Action<SysDialogChange> Changed;

        public SystemDialogsPresenter(ISystemDialogsHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public void ShowWelcomeBack()
        {
            Kind = SysDialogKind.WelcomeBack;

            buttons.Clear();
            buttons.Add(SysAction.Ok);

            Raise(SysDialogChange.Opened | SysDialogChange.Buttons);
        }

        public void ShowNewSeason(bool missions)
        {
            Kind = missions ? SysDialogKind.NewMissionsSeason : SysDialogKind.NewEfcSeason;
            // The date and the button set both come from the season kind picked by missions.
            SeasonEndDate = host.FormatDate(missions ? host.MissionSeasonEndTime : host.EfcSeasonEndTime);
            RebuildSeasonButtons(missions);

            Raise(SysDialogChange.Opened | SysDialogChange.Buttons);

            // An old player refresh is reloaded so the EFC vote button can appear, but only when
            // the last refresh is older than Now - 600.
            if (!missions && host.LastPlayerRefresh < host.Now - 600)
            {
                host.ReloadPlayer(() =>
                {
                    // If a deletion dialog opened while the reload was in flight, the season
                    // buttons are not put back over it.
                    if (Kind == SysDialogKind.DeleteAccount) return;
                    RebuildSeasonButtons(false);
                    Raise(SysDialogChange.Buttons);
                });
            }
        }

        void RebuildSeasonButtons(bool missions)
        {
            // The missions set is [Discord, Ok]; the EFC set is [EfcVote if votes exist, EfcInfos,
            // Ok], so Ok always comes last.
            buttons.Clear();

            if (missions)
            {
                buttons.Add(SysAction.Discord);
            }
            else
            {
                if (host.HasEfcVotes) buttons.Add(SysAction.EfcVote);
                buttons.Add(SysAction.EfcInfos);
            }

            buttons.Add(SysAction.Ok);
        }

        public void ShowDeleteAccount(Action<string, bool> onValidate, Action onCancel)
        {
            delYes = onValidate;
            delNo = onCancel;
            Kind = SysDialogKind.DeleteAccount;

            Consent = false;
            Password = "";
            // Whether the field is shown is fixed when the dialog opens, while RefreshDeleteYes
            // reads host.HasPassword live.
            HasPasswordField = host.HasPassword;
            // The deletion dialog has no generic buttons; its yes and no go through ConfirmDelete
            // and CancelDelete.
            buttons.Clear();
            RefreshDeleteYes();

            Raise(SysDialogChange.Opened | SysDialogChange.DeleteYes);
        }

        public void SetPassword(string value)
        {
            Password = value ?? "";
            RefreshDeleteYes();
            Raise(SysDialogChange.DeleteYes);
        }

        public void ToggleConsent()
        {
            Consent = !Consent;
            RefreshDeleteYes();
            Raise(SysDialogChange.DeleteYes);
        }

        public void SubmitPassword()
        {
            // Enter in the password field only confirms when the yes button would be enabled.
            if (DeleteYesEnabled) ConfirmDelete();
        }

        void RefreshDeleteYes()
        {
            bool needsPassword = host.HasPassword;
            // Example: with consent and a password on the account, an empty field keeps yes
            // disabled, and typing one character enables it; without a password, consent alone is
            // enough.
            DeleteYesEnabled = Consent
                               && (!needsPassword || (HasPasswordField && Password.Length > 0));
        }

        public void ConfirmDelete()
        {
            // The callback is taken before Hide, and the password is passed only when the field
            // was shown, otherwise an empty string.
            var yes = delYes;
            string pw = HasPasswordField ? Password : "";
            Hide();
            yes?.Invoke(pw, Consent);
        }

        public void CancelDelete()
        {
            var no = delNo;
            Hide();
            no?.Invoke();
        }

        public void Dismiss()
        {
            // Closing a deletion dialog counts as a cancel, so the caller's cancel callback still
            // runs.
            if (Kind == SysDialogKind.DeleteAccount) CancelDelete();
            else if (Kind != SysDialogKind.None) Hide();
        }

        public void Act(SysAction a)
        {
            switch (a)
            {
                case SysAction.Ok:
                    Hide();
                    break;
                case SysAction.Timeline:
                    host.OpenSitePage("/game/timeline/");
                    break;
                case SysAction.Decks:
                    host.OpenSitePage("/presets/list.php");
                    break;
                case SysAction.Discord:
                    host.OpenUrl(DiscordUrl);
                    break;
                case SysAction.Rules:
                    host.OpenSitePage("/game/rules/");
                    break;
                case SysAction.EfcVote:
                    // The dialog is hidden first, and then the vote screen opens.
                    Hide();
                    host.ShowEfcVote();
                    break;
                case SysAction.EfcInfos:
                    // Link actions open a page and leave the dialog open; only Ok and EfcVote hide
                    // it.
                    host.OpenSitePage("/game/gamemodes/?gamemode=efc");
                    break;
            }
        }

        public void Hide() => Raise(SysDialogChange.Closing);

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("kind=").Append(Kind).Append(";date=").Append(SeasonEndDate).Append(";buttons=");
            foreach (var b in buttons) sb.Append(b).Append('|');
            // Only the password's length goes into the snapshot, never its text.
            if (Kind == SysDialogKind.DeleteAccount)
                sb.Append(";pass=").Append(HasPasswordField ? Password.Length.ToString() : "-")
                  .Append(";consent=").Append(Consent)
                  .Append(";yes=").Append(DeleteYesEnabled);
            return sb.ToString();
        }

        void Raise(SysDialogChange c) => Changed?.Invoke(c);

        public void Dispose()
        {
            Changed = null;
            delYes = null;
            delNo = null;
        }
    }
}
