using System;

namespace UR.Game.Screens.TrainingLoading
{
    /// <summary>
    /// The training-loading overlay: a state view over the live screen, shown in
    /// training or dojo mode. The hide is softened: the overlay is deactivated
    /// HideDelay seconds after it is marked hidden.
    /// </summary>
    public sealed class TrainingLoadingPresenter : IDisposable
    {
        /// <summary>Delay before the overlay is deactivated on hide, in seconds.</summary>
        public const float HideDelay = 0.1f;

        readonly ITrainingLoadingHost host;

        public bool Visible { get; private set; }
        public bool Training { get; private set; }

        public event Action<TrainingLoadingChange> Changed;

        public TrainingLoadingPresenter(ITrainingLoadingHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Reports the screen view (training or dojo), records the mode and activates
        /// the overlay.
        /// </summary>
        public void Show(bool training)
        {
            host.ScreenView(training ? "training" : "dojo");
            Training = training;
            Visible = true;
            host.SetActive(true);
            Changed?.Invoke(TrainingLoadingChange.Shown);
        }

        /// <summary>Hides, deactivating the overlay after HideDelay.</summary>
        public void Hide()
        {
            Visible = false;
            Changed?.Invoke(TrainingLoadingChange.Hidden);
            // Deactivation waits HideDelay so the hide is not abrupt. Visible turns false right
            // away.
            host.After(HideDelay, () => { if (!Visible) host.SetActive(false); });
        }

        /// <summary>
        /// The state line used for snapshots.
        /// </summary>
        public string Snapshot()
        {
            return (Visible ? "shown " : "hidden ") + (Training ? "training" : "dojo");
        }

        public void Dispose() => Changed = null;
    }
}
