using UnityEngine;
using UR.Game.Screens;

namespace UI.Desktop
{
    /// <summary>Events — desktop: the standard sheet, no mobile decoration or behavioural reaction.</summary>
    public sealed class EventsViewComposition : IEventsViewComposition
    {
        readonly IEventsViewCompositionHost v;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the desktop factory is
        /// registered before any screen asks for its composition.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // The factory receives the host per screen instance, so each view gets its own
            // composition bound to that host.
            UiCompositions.Register<IEventsViewCompositionHost, IEventsViewComposition>(UiPlatform.Desktop, h => new EventsViewComposition(h));
        }

        public EventsViewComposition(IEventsViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.Desktop;
    }
}
