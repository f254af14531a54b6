using UR.Game.Screens;
using UnityEngine.UIElements;
using UR.Game.Screens.ClubBrowser;

namespace UI.Desktop
{
    /// <summary>
    /// Pure delegation onto the thin composition contract (zero game logic). Rows
    /// are built through the host. Register() is a
    /// [RuntimeInitializeOnLoad] — before any Context instantiates a View, no
    /// scene-Awake timing.
    /// </summary>
    public sealed class ClubBrowserComposition : IClubBrowserUITKViewComposition
    {
        /// <summary>
        /// Both the sheets and the rows come from this host.
        /// </summary>
        private readonly IClubBrowserUITKViewCompositionHost v;

        public ClubBrowserComposition(IClubBrowserUITKViewCompositionHost host) { v = host; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before any scene loads, keyed by the host and composition pair.
            UiCompositions.Register<IClubBrowserUITKViewCompositionHost, IClubBrowserUITKViewComposition>(
                UiPlatform.DesktopClient, h => new ClubBrowserComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// The root is mounted before the four sheets are added to it; the sheets are added in this
        /// fixed order.
        /// </summary>
        public void Mount() { v.MountRoot(); v.AddMainSheet(); v.AddCreateSheet(); v.AddWarSheet(); v.AddFaceOffsSheet(); }
        /// <summary>
        /// The player's own ranking row is built by the host from the ranking data it is given.
        /// </summary>
        public VisualElement MeRankRow(PlayerRankingData d) { return v.SiteMeRankRow(d); }
        /// <summary>
        /// The me flag is passed through unchanged, so the host alone decides how the player's own
        /// row is styled.
        /// </summary>
        public VisualElement RankRow(RankedPlayer rp, bool me) { return v.SiteRankRow(rp, me); }
    }
}
