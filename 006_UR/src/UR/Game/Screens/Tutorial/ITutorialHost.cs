/*
 * Lets the tutorial check Discord eligibility and open Discord.
 */
namespace UR.Game.Screens.Tutorial {
    public interface ITutorialHost {
        bool DiscordEligible { get; }
        void OpenDiscord();
    }
}
