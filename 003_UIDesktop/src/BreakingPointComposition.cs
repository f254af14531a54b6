using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>
    /// Desktop side of the breaking point screen. Pure delegation onto the
    /// composition host contract (IBreakingPointUITKViewCompositionHost): no
    /// game logic here.
    ///
    /// Register() fires at runtime-init subsystem registration — before any Context
    /// ever instantiates a View, independent of scene-access order.
    /// </summary>
    public sealed class BreakingPointComposition : IBreakingPointUITKViewComposition
    {
        /// <summary>
        /// Both builders below forward to this host; nothing is cached between calls.
        /// </summary>
        private readonly IBreakingPointUITKViewCompositionHost v;

        public BreakingPointComposition(IBreakingPointUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The lambda defers construction until a host exists; registering it only stores the
            // factory.
            UiCompositions.Register<IBreakingPointUITKViewCompositionHost, IBreakingPointUITKViewComposition>(
                UiPlatform.DesktopClient, h => new BreakingPointComposition(h));
        }

        public UiPlatform Kind { get { return UiPlatform.DesktopClient; } }
        /// <summary>
        /// Returns whatever element the host builds for this breaking point; the caller decides
        /// where to attach it.
        /// </summary>
        public VisualElement Encart(BreakingPoint bp) { return v.BuildEncart(bp); }
        /// <summary>
        /// Same pattern as Encart: a fresh element per call, built by the host.
        /// </summary>
        public VisualElement EvCard(BreakingPoint bp) { return v.BuildEvCard(bp); }
    }
}
