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

        /// <summary>
        /// Scrim, then the sheet: the host's title in the head beside a close button, and the host's
        /// content in its scroll (FillContent adds the sheet to the root). Scrim, close button and
        /// swipe all close through the host.
        /// </summary>
        public void Mount()
        {
            v.evScrim = NewUI.UiKit.E("scrim");
            NewUI.UiKit.OnClick(v.evScrim, v.CloseEventsSheet);
            v.evRoot.Add(v.evScrim);
            v.evSheet = NewUI.UiKit.E("sheet gp-sheet msg-sheet");
            v.evSheet.Add(NewUI.UiKit.E("grab"));
            var head = NewUI.UiKit.E("sh-head");
            v.AddTitle(head);
            head.Add(NewUI.UiKit.CloseBtn(v.CloseEventsSheet));
            v.evSheet.Add(head);
            var scroll = v.NewScroll();
            NewUI.UiKit.EnableSheetSwipe(scroll, v.evSheet, v.CloseEventsSheet);
            v.FillContent(scroll);
            v.evScrim.AddToClassList("on");
            v.evSheet.AddToClassList("on");
            NewUI.UiKit.SheetIn(v.evSheet);
        }

        /// <summary>The sheet slides out, then the host's back hides the popup.</summary>
        public void Close() => NewUI.UiKit.CloseSheet(v.evScrim, v.evSheet, v.OnBack);
    }
}
