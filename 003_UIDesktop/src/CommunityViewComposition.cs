using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.Community;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the community view: tab button sprites come from the
    /// host for the given state.
    /// </summary>
    public sealed class CommunityViewComposition : ICommunityViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The factory wraps the view's host; there is one composition per host.
            UiCompositions.Register<ICommunityViewCompositionHost, ICommunityViewComposition>(
                UiPlatform.DesktopClient, h => new CommunityViewComposition(h));
        }
        private readonly ICommunityViewCompositionHost v;

        public CommunityViewComposition(ICommunityViewCompositionHost view) { v = view; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Each call asks the host for the sprite of the given state; nothing is cached here.
        /// </summary>
        public Sprite ButtonSprite(TabButtonState state) { return v.StateSprite(state); }
    }
}
