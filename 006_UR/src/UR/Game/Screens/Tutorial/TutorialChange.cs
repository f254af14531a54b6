/*
 * Combinable flag bits for tutorial changes: started, cleared, each typed line and ended.
 */
namespace UR.Game.Screens.Tutorial {
    [System.Flags]
    public enum TutorialChange {
        None = 0,
        Started = 1 << 0,
        Cleared = 1 << 1,
        Line = 1 << 2,     // one typed line
        Ended = 1 << 3
    }
}
