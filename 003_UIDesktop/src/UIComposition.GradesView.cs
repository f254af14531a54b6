/*
 * Registers the desktop grades composition under the NewUI modal interfaces. It wraps the host it
 * is given and delegates its single Mount step to that host.
 */
using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>Grades — desktop: plain sheet surface, no corner cuts, no full-screen cascade.</summary>
    public sealed class GradesComposition : NewUI.IGradesModalComposition
    {
        readonly NewUI.IGradesModalCompositionHost v;
        public GradesComposition(NewUI.IGradesModalCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UiCompositions.Register<NewUI.IGradesModalCompositionHost, NewUI.IGradesModalComposition>(
                UiPlatform.Desktop, h => new GradesComposition(h));
        }

        public UiPlatform Kind => UiPlatform.Desktop;

        /// <summary>
        /// All layout comes from the host's MountBox, and nothing here adds classes or animation.
        /// </summary>
        public void Mount() { v.MountBox(); }
    }
}
