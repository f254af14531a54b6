using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Clubz;

namespace UI.Desktop
{
    /// <summary>
    /// Delegation onto the thin composition contract (zero game logic): mounts the
    /// club root, adds the club sheet and slides it in.
    /// </summary>
    public sealed class ClubzViewComposition : IClubzViewComposition
    {
        /// <summary>
        /// Set once in the constructor from the view that is passed in.
        /// </summary>
        private readonly IClubzViewCompositionHost v;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The factory passes the host through to the constructor below.
            UiCompositions.Register<IClubzViewCompositionHost, IClubzViewComposition>(
                UiPlatform.DesktopClient, h => new ClubzViewComposition(h));
        }

        public ClubzViewComposition(IClubzViewCompositionHost view) { v = view; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// The sheet has to be added under the club root before it can slide in, so these three
        /// calls must stay in this order.
        /// </summary>
        public void Mount() { v.MountClubRoot(); v.AddClubSheet(); v.SlideClubSheetIn(); }
    }
}
