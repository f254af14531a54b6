using System.Collections.Generic;

namespace UR.Game.Screens.PlayScreen
{
    // The native actions of the legacy page handlers.
    public interface IPlayNavigation
    {
        // PassFeature.RedirectIfLocked + scrollTo the highlighted element (false = locked,
        // the per-unlocked call sites ignore the result).
        bool RequireUnlocked(PassFeature f);
        void Alert(string title, string text);            // UIManager.ShowAlert
        void Slot();                                      // the browse modes
        void Events();                                    // events mode
        /// <summary>
        /// One entry point serves every room mode, because the room itself carries the mode.
        /// </summary>
        void Room(Room room);                             // any of the 6 room modes
        void Home();                                      // the empty-timer alert's bouton_ok
        void Rift();                                      // RiftHub mode + sleep(100).click()
        void Rankings();
        void OpenSitePage(string path);                   // localized news_articles report
    }

    // The data bridge (Pz() list, card-backgrounds CSV, the pinned-mode store).
    public interface IPlayData
    {
        /// <summary>
        /// This sequence contains the filtered rules plus six room entries.
        /// </summary>
        IEnumerable<BattleRule> BattleRules { get; }      // the Pz() filter, +6 rooms
        /// <summary>
        /// Looks up a single rule by id, separately from the enumerated list.
        /// </summary>
        BattleRule GetBattleRule(int id);
        bool HasBackground(int id);                       // card-backgrounds CSV row check
        bool Unlocked(PassFeature f);                     // PassFeature.IsUnlocked
        string LockReason(PassFeature f);                 // the comingSoon localized text
        int PlayerLevel { get; }                          // Me.GetLevel
        // Read at mode-open time: a null player makes the js `t - 0` comparisons false
        // (the modes then stay locked, per-unlocked included) — report it as 0.
        int PlayerLevelOrZero { get; }
        /// <summary>
        /// The pinned ids are long, matching IsPinned and TogglePin.
        /// </summary>
        IEnumerable<long> PinnedModes { get; }            // the store's ids
        bool IsPinned(long id);
        void TogglePin(long id);
        /// <summary>
        /// Clears the stored last rule, so no mode gets re-selected on return.
        /// </summary>
        void ClearLastBattleRule();                       // Me.LastBattleRule = null
        // The localized text lines of this screen.
        string Text(string key, object arg = null);
        /// <summary>
        /// The argument is in seconds, and the host does the formatting.
        /// </summary>
        string Timer(long seconds);                       // the empty-timer countdown
    }
}
