using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UI;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the clan popup: mounts the root and adds the sheet.
    /// Delegation onto the composition host contract.
    /// </summary>
    public sealed class ClanPopupComposition : IClanPopupUITKViewComposition
    {
        /// <summary>
        /// Both steps in Mount go through this host.
        /// </summary>
        private readonly IClanPopupUITKViewCompositionHost v;

        public ClanPopupComposition(IClanPopupUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registration stores only the factory; no composition exists until a host is
            // supplied.
            UiCompositions.Register<IClanPopupUITKViewCompositionHost, IClanPopupUITKViewComposition>(
                UiPlatform.DesktopClient, h => new ClanPopupComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// MountRoot must come first so the sheet has a root to be added to.
        /// </summary>
        public void Mount() { v.MountRoot(); v.AddSheet(); }
    }
}
