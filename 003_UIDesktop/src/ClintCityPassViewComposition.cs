/*
 * Gives the desktop client its city pass capability switches, with NewcomersOnHome turned off; no
 * host is involved, so registration stores a parameterless factory.
 */
using UR.Game.Screens;
using UR.Game.Screens.ClintCityPass;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop variation of the city pass capability switches — zero game logic.
    /// </summary>
    public sealed class ClintCityPassViewComposition : IClintCityPassViewComposition
    {
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Set once per instance and getter-only, so the property cannot be reassigned after
        /// construction.
        /// </summary>
        public ClintCityPassCaps Caps { get; } = new ClintCityPassCaps
        {
            NewcomersOnHome = false,
        };

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UiCompositions.Register<IClintCityPassViewComposition>(UiPlatform.DesktopClient, () => new ClintCityPassViewComposition());
        }
    }
}
