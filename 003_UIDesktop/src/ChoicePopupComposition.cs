using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the choice popup: scrim + sheet only.
    /// Delegation onto the composition host contract, zero game logic.
    /// </summary>
    public sealed class ChoicePopupComposition : IChoicePopupViewComposition
    {
        /// <summary>
        /// Holds the host that owns the scrim and the sheet.
        /// </summary>
        private readonly IChoicePopupViewCompositionHost v;

        public ChoicePopupComposition(IChoicePopupViewCompositionHost host) { v = host; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered for the desktop client only, keyed by the host and composition interfaces
            // together.
            UiCompositions.Register<IChoicePopupViewCompositionHost, IChoicePopupViewComposition>(
                UiPlatform.DesktopClient, h => new ChoicePopupComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// The scrim is added first so the sheet, added after it, sits above it in the child order.
        /// </summary>
        public void Mount() { v.AddScrim(); v.AddSheet(); }
    }
}
