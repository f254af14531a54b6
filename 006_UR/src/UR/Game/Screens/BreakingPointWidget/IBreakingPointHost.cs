/*
 * Gives the BreakingPoint widget unlock checks and enforcement, the encounter lock text, clan name
 * lookup by Try pattern, the free fight name and OpenBot.
 */
namespace UR.Game.Screens.BreakingPointWidget
{
    public interface IBreakingPointHost
    {
        bool Unlocked(bool visa);
        string EncounterLock { get; }
        bool TryClanName(int id, out string name);
        string FreeFightName { get; }
        void RequireUnlocked(bool visa);
        void OpenBot();
    }
}
