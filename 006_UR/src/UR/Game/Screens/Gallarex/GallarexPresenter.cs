using System;

namespace UR.Game.Screens.Gallarex
{
    // UI state of the community card: two links, nothing else. The presenter only speaks URLs;
    // the view owns the button markup and the event wiring.

    /// <summary>
    /// Presenter for the community card: tracks whether it is open and hands the two fixed links to
    /// the services to open.
    /// </summary>
    public sealed class GallarexPresenter : IDisposable
    {
        public bool Open { get; private set; }

        public event Action<GallarexChange> Changed;

        private readonly IGallarexServices services;

        public GallarexPresenter(IGallarexServices services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            this.services = services;
        }

        /// <summary>The card appeared.</summary>
        public void Show()
        {
            Open = true;
            Changed?.Invoke(GallarexChange.Opened);
        }

        /// <summary>The card closed itself without the presenter asking.</summary>
        public void Hidden()
        {
            Open = false;
        }

        /// <summary>
        /// Both links are fixed at compile time; the view never builds or edits them.
        /// </summary>
        public const string DiscordUrl = "https://discord.gg/rG5WgVx3T9";
        public const string SiteUrl = "https://www.community-site.example/";

        public void JoinDiscord()
        {
            services.OpenUrl(DiscordUrl);
        }

        public void OpenSite()
        {
            services.OpenUrl(SiteUrl);
        }

        /// <summary>Test oracle: the whole UI state as one comparable line.</summary>
        public string Snapshot()
        {
            return "open=" + (Open ? 1 : 0);
        }

        /// <summary>
        /// Dropping all handlers means a view that outlives the presenter gets no more events.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
        }
    }
}
