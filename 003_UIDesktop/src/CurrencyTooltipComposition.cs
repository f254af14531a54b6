using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the currency tooltip. Pure delegation onto
    /// the thin composition contract (zero game logic): mounts the sheet.
    /// </summary>
    public sealed class CurrencyTooltipComposition : ICurrencyTooltipUITKViewComposition
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Stores only the factory; the tooltip composition is created when a host asks for it.
            UiCompositions.Register<ICurrencyTooltipUITKViewCompositionHost, ICurrencyTooltipUITKViewComposition>(
                UiPlatform.DesktopClient, h => new CurrencyTooltipComposition(h));
        }
        private readonly ICurrencyTooltipUITKViewCompositionHost v;

        /// <summary>
        /// Fixed to the desktop client, matching the registration key.
        /// </summary>
        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        public CurrencyTooltipComposition(ICurrencyTooltipUITKViewCompositionHost host) { v = host; }

        /// <summary>
        /// A single step: the tooltip's desktop sheet is built by the host.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
