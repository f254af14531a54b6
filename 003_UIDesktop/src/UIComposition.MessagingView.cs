/*
 * Adapts the messaging sheet to desktop. Nearly every hook forwards to a site-specific method on
 * the host, and the notification page size is set to 100. Together the hooks place the inline bar,
 * refit the split on viewport changes, render notification rows and filters, and send chat on
 * Enter.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Desktop
{
    public sealed class MessagingComposition : IMessagingViewComposition
    {
        /// <summary>
        /// Caps is built once per instance and read by the sheet through the composition.
        /// </summary>
        public UR.Game.Screens.MessagingSheet.MessagingCaps Caps { get; } = new UR.Game.Screens.MessagingSheet.MessagingCaps
        {
            NotifPageSize = 100,   // desktop shows the longer window; the on-demand tail stays
        };

        readonly IMessagingViewCompositionHost v;
        public MessagingComposition(IMessagingViewCompositionHost view) { v = view; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<IMessagingViewCompositionHost, IMessagingViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new MessagingComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        /// <summary>
        /// Desktop needs nothing before the sheet shows.
        /// </summary>
        public void BeforeShow() { }
        public Label Title() { return v.MessagingTitle(); }

        // Desktop's bar is inline in the head row, beside the title.
        public void MountBar(VisualElement head, VisualElement tw) { v.MountSiteBar(head, tw); }

        public void WatchViewport(ScrollView sv)
        {
            // Every geometry change of the viewport calls FitDmSplit, so the split is refit on
            // each resize rather than once.
            sv.contentViewport.RegisterCallback<GeometryChangedEvent>(ev => v.FitDmSplit());
        }

        /// <summary>
        /// Focuses the tab matching the key given to AfterShow.
        /// </summary>
        public void AfterShow(string key) { v.FocusTab(key); }
        /// <summary>
        /// Refreshes the inbox pills once the sheet has opened.
        /// </summary>
        public void AfterOpen() { v.RefreshInboxPills(); }

        public VisualElement NotifHeader() { return v.NotifFilters(); }
        public VisualElement NotifRow(Notification n) { return v.SiteNotifRow(n); }
        public void MountMessages() { v.MountMessagesSplit(); }
        public bool ChipBadge(string key, VisualElement chip) { return v.SiteChipBadge(key, chip); }
        /// <summary>
        /// Sending is tied to the Enter key through the host's SendOnEnter.
        /// </summary>
        public void WireChatInput(TextField input, Action send) { v.SendOnEnter(input, send); }
    }
}
