/*
 * Registers the desktop format-infos composition, which keeps its host and leaves mounting wholly
 * to that host.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>Format infos — desktop: the standard sheet.</summary>
    public sealed class FormatInfosComposition : IFormatInfosUITKViewComposition
    {
        readonly IFormatInfosUITKViewCompositionHost v;
        public FormatInfosComposition(IFormatInfosUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<IFormatInfosUITKViewCompositionHost, IFormatInfosUITKViewComposition>(
                UiPlatform.Desktop, h => new FormatInfosComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// Has no desktop-specific steps: the host's MountSheet builds and attaches the whole
        /// sheet.
        /// </summary>
        public void Mount() { v.MountSheet(); }
    }
}
