using System;

namespace UR.Game.Screens.ProgressedTask
{
    public interface IProgressedTaskServices
    {
        /// <summary>
        /// Shows the next task in the queue.
        /// </summary>
        void ShowNextProgressedTask();   // the ProgressedMissionsSystem OnTargetStateShow notification
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum ProgressedTaskChange
    {
        /// <summary>
        /// Dismissing is a separate bit, so the host can animate out before the state clears.
        /// </summary>
        None       = 0,
        Shown      = 1 << 0,
        Dismissing = 1 << 1,
    }
}
