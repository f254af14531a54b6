/*
 * Holds the card stage's state (card, level, state, rift mode, rendering and zoom) and raises
 * Changed flags for the view. Prepare and UpdateLevel only record values and announce Card.
 * Grayscale and banner calls go to the injected card object and are skipped in rift mode.
 * Field-of-view values come from InfoCardStageCaps, with defaults when none is given.
 */
using System;

namespace UR.Game.Screens.InfoCardStage
{
    public sealed class InfoCardStageCaps
    {
        /// <summary>
        /// FovFor returns ZoomFov when zoomed in and Fov otherwise; these defaults apply when the
        /// constructor is given no caps.
        /// </summary>
        public float Fov = 54f;
        public float ZoomFov = 70f;
    }

    /// <summary>
    /// Where the card stands, what it looks like, how close the camera is.
    /// </summary>
    public sealed class InfoCardStagePresenter : IDisposable
    {
        readonly IInfoCardStageCard card;
        readonly InfoCardStageCaps caps;

        public Card Card { get; private set; }
        public int Level { get; private set; }
        public string State { get; private set; }
        public bool RiftMode { get; private set; }
        public bool Rendering { get; private set; }
        public bool ZoomedIn { get; private set; }

        public event Action<InfoCardStageChange> Changed;

        public InfoCardStagePresenter(IInfoCardStageCard card, InfoCardStageCaps caps)
        {
            this.card = card ?? throw new ArgumentNullException(nameof(card));
            this.caps = caps ?? new InfoCardStageCaps();
        }

        public float Fov => caps.Fov;

        public float FovFor(bool zoomedIn) => zoomedIn ? caps.ZoomFov : caps.Fov;

        /// <summary>
        /// BeginRender raises Render even when already rendering, while StopRender raises only on a
        /// real change, so repeated stops stay quiet.
        /// </summary>
        public void BeginRender()
        {
            Rendering = true;
            Raise(InfoCardStageChange.Render);
        }

        public void EndRender() => StopRender();

        public void StopRender()
        {
            if (!Rendering)
                return;

            Rendering = false;
            Raise(InfoCardStageChange.Render);
        }

        public void Prepare(Card c, int level, string state, bool riftMode)
        {
            Card = c;
            Level = level;
            State = state;
            RiftMode = riftMode;

            Raise(InfoCardStageChange.Card);
        }

        public void UpdateLevel(int level, string state)
        {
            Level = level;
            State = state;
            Raise(InfoCardStageChange.Card);
        }

        /// <summary>Greys the card out when none is owned at this level and state.</summary>
        public void RefreshMissingEffect()
        {
            if (RiftMode)
                return;

            // Greys the card when the owned count at the current level and state is zero or less.
            // This calls the card directly, without the Present and same-value checks that
            // SetGrayscale applies.
            card.SetGrayscale(card.OwnedForLevel(Level, State) <= 0);
        }

        public void SetGrayscale(bool on)
        {
            if (RiftMode || !card.Present)
                return;

            // Skips the call when the card is already in the requested state.
            if (card.IsGrayscale == on)
                return;

            card.SetGrayscale(on);
        }

        /// <summary>The banners hide while zoomed in.</summary>
        public void SetZoom(bool zoomedIn)
        {
            // ZoomedIn is recorded and Zoom is raised even in rift mode or with no card present;
            // only the banner toggle is skipped there.
            ZoomedIn = zoomedIn;

            if (!RiftMode && card.Present)
                card.SetBansVisible(!zoomedIn);

            Raise(InfoCardStageChange.Zoom);
        }

        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("card=").Append(Card == null ? "-" : Card.ID.ToString());
            sb.Append(";level=").Append(Level).Append(";state=").Append(State ?? "");
            sb.Append(";rift=").Append(RiftMode).Append(";render=").Append(Rendering).Append(";zoom=").Append(ZoomedIn);
            sb.Append(";fov=").Append(caps.Fov).Append('/').Append(caps.ZoomFov);
            return sb.ToString();
        }

        void Raise(InfoCardStageChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
