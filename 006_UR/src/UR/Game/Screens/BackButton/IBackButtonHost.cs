/*
 * Lets callers register and unregister escape priorities and read HighestEscapePriority.
 */
namespace UR.Game.Screens.BackButton
{
    public interface IBackButtonHost
    {
        int HighestEscapePriority { get; }
        void RegisterEscape(int priority);
        void UnregisterEscape(int priority);
    }
}
