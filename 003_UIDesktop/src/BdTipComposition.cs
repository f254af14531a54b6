using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UI;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// The desktop face of the tip overlay: mounts the root from the given document,
    /// builds the bubble into it and keeps the overlay hidden after mounting.
    /// Register() fires via [RuntimeInitializeOnLoadMethod(SubsystemRegistration)]
    /// before any instance exists.
    /// </summary>
    public sealed class BdTipComposition : IBdTipComposition
    {
        /// <summary>
        /// The host owns Root and Bubble; this class only reads them after the host has built them.
        /// </summary>
        private readonly IBdTipCompositionHost v;

        public BdTipComposition(IBdTipCompositionHost host)
        {
            v = host;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Registered before any scene loads, so the first view that asks for a tip composition
            // finds the desktop one.
            UiCompositions.Register<IBdTipCompositionHost, IBdTipComposition>(
                UiPlatform.DesktopClient, h => new BdTipComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// BuildBubble must run before v.Bubble is read, and MountRoot before v.Root is used.
        /// Display is set to None last, so the overlay ends up hidden even though it is mounted.
        /// </summary>
        public void Mount(UIDocument source) { v.MountRoot(source); v.BuildBubble(); v.Root.Add(v.Bubble); v.Root.style.display = DisplayStyle.None; }
    }
}
