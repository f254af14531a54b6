/*
 * Exposes a single Ready flag for the AdvancedNotifications host.
 */
namespace UR.Game.Screens.AdvancedNotifications
{
    public interface IAdvancedNotificationsHost
    {
        bool Ready { get; }
    }
}
