/*
 * SysAction names the buttons a system dialog can offer, SysDialogKind which dialog is up, with
 * None for no dialog, and SysDialogChange the combinable bits of what changed.
 */
namespace UR.Game.Screens.SystemDialogs {
    public enum SysAction { Ok, Timeline, Decks, Discord, Rules, EfcVote, EfcInfos }

    public enum SysDialogKind {
        None,
        WelcomeBack,
        NewMissionsSeason,
        NewEfcSeason,
        DeleteAccount,
    }

    [System.Flags]
    public enum SysDialogChange {
        None = 0,
        Opened = 1 << 0,
        Buttons = 1 << 1,
        DeleteYes = 1 << 2,
        Closing = 1 << 3
    }
}
