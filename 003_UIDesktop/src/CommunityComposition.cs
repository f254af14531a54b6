using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop composition for the community section: mounts the screen and its
    /// landscape extras and adds the sheet under Root. The light web treatment
    /// and the network modal are both off on desktop.
    /// </summary>
    public sealed class CommunityComposition : ICommunityUITKViewComposition
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before scenes load, so the community view finds this desktop variant on
            // first use.
            UiCompositions.Register<ICommunityUITKViewCompositionHost, ICommunityUITKViewComposition>(
                UiPlatform.DesktopClient, h => new CommunityComposition(h));
        }
        private readonly ICommunityUITKViewCompositionHost v;

        /// <summary>
        /// Both switches below are fixed to false for every desktop instance.
        /// </summary>
        public bool WebLight { get { return false; } }
        public bool NetworkInModal { get { return false; } }
        public CommunityComposition(ICommunityUITKViewCompositionHost host) { v = host; }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }

        public void Mount()
        {
            // The screen must be mounted before the extras and before v.Root is used.
            v.MountScreen();
            v.MountLandscapeExtras();
            // The sheet goes in last, so it is the last child of Root and draws above the extras.
            v.Root.Add(v.Sheet);
        }
    }
}
