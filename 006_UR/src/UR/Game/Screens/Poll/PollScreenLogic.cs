using System;

namespace UR.Game.Screens.Poll
{
    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum PollChange
    {
        /// <summary>
        /// Opened is defined but never raised, so the host must not wait for it.
        /// </summary>
        None     = 0,
        Opened   = 1 << 0,  // the per-request loading frame (unused — GetPoll is instant)
        Loading  = 1 << 1,
        Error    = 1 << 2,
        Body     = 1 << 3,
    }

    // The vote branch (goToMainPollScreen) and the timing sentence.
    public enum PollWhen { LevelTooLow, Closed, EndsIn }

    // PollManager + ChatApi surface (TcpClient.cs:362-363, the game:62718 / :65867).
    public interface IPollHost
    {
        /// <summary>
        /// On each call exactly one of done or error fires; the error carries the text for
        /// ShowRefusal.
        /// </summary>
        void Get(Action<global::Poll> done, Action<string> error);
        /// <summary>
        /// The vote returns the updated poll, so the screen redraws from the reply instead of from
        /// local state.
        /// </summary>
        void Vote(int answerId, Action<global::Poll> done, Action<string> error);
        void ShowRefusal(string titleKey, string message);   // runErrorPopup(title, serverError)
        /// <summary>
        /// The clock used for the EndsIn countdown.
        /// </summary>
        long Now { get; }
    }
}
