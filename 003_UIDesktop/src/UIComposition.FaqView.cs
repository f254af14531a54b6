/*
 * Builds the desktop FAQ composition. A factory is registered at SubsystemRegistration and wraps
 * the host passed in, and Mount drives the host's own build steps in a fixed order.
 */
using UR.Game.Screens;
using UnityEngine;
using UR.UI.Foundation;
using UnityEngine.UIElements;

namespace UI.Desktop
{
    /// <summary>
    /// FAQ — desktop: the standard sheet from UITKFaqScreen.
    /// </summary>
    public sealed class FaqComposition : IFaqUITKViewComposition
    {
        readonly IFaqUITKViewCompositionHost v;
        public FaqComposition(IFaqUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IFaqUITKViewCompositionHost, IFaqUITKViewComposition>(
                UiPlatform.Desktop, h => new FaqComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// Root is mounted first, and the sheet is built and added to Root last, so it comes after
        /// whatever the scrim step places and draws above it.
        /// </summary>
        public void Mount()
        {
            v.MountRoot();
            v.AddScrim();
            v.BuildSheet();
            v.Root.Add(v.Sheet);
        }
    }
}
