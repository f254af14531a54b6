/*
 * Registers the desktop hub composition, which wraps its host and mounts the hub's root and sheet
 * through host calls.
 */
using UnityEngine;
using UR.Game.Screens;
using UR.UI.Foundation;

namespace UI.Desktop
{
    /// <summary>
    /// Hub — desktop: mounts the root, then the sheet.
    /// </summary>
    public sealed class HubComposition : IHubUITKViewComposition
    {
        readonly IHubUITKViewCompositionHost v;
        public HubComposition(IHubUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IHubUITKViewCompositionHost, IHubUITKViewComposition>(
                UiPlatform.Desktop, h => new HubComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// The root is mounted before the sheet, so the sheet has a root to go into.
        /// </summary>
        public void Mount() { v.MountRoot(); v.MountSheet(); }
    }
}
