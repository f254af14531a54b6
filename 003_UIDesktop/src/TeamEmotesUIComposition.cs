/*
 * Registers a team emotes composition for UiPlatform.MobilePatched. It takes no host, and its
 * factory builds a new instance with nothing but Kind.
 */
using UR.Game.Screens;

namespace UI.Desktop {
    public sealed class TeamEmotesUIComposition : ITeamEmotesUIComposition {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITeamEmotesUIComposition>(
            UiPlatform.MobilePatched, () => new TeamEmotesUIComposition());

        public UiPlatform Kind => UiPlatform.MobilePatched;
    }
}
