using System;

namespace UR.Game.Screens.ProgressedTask
{
    /// <summary>
    /// One progress toast at a time; the fade's end asks the services for the next queued task.
    /// </summary>
    public sealed class ProgressedTaskPresenter : IDisposable
    {
        public string Title { get; private set; } = "";
        public bool Showing { get; private set; }
        public bool Done { get; private set; }
        public float Progress { get; private set; }
        public string ProgressText { get; private set; } = "";

        public event Action<ProgressedTaskChange> Changed;

        public const int AutoHideMs = 5000;
        public const int FadeOutMs = 240;

        private readonly IProgressedTaskServices services;

        public ProgressedTaskPresenter(IProgressedTaskServices services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            this.services = services;
        }

        /// <summary>Show a task's progress (its title, value, and either the progress bar or the
        /// done state); ignored when the server had nothing.</summary>
        public void Show(PassTask task)
        {
            if (task == null)
            {
                return;
            }

            Showing = true;
            Title = task.Title;
            Done = task.IsDone;
            // Done tasks keep the Progress and ProgressText of the previous toast; Snapshot shows
            // "done" instead.
            if (!Done)
            {
                Progress = task.MaxQuantity > 0 ? (float) task.Quantity / task.MaxQuantity : 0f;
                // "(+n)" is added only when the task gained something this time.
                var gained = task.AddedQuantity > 0 ? "  (+" + task.AddedQuantity + ")" : "";
                ProgressText = task.Quantity + " / " + task.MaxQuantity + gained;
            }

            Changed?.Invoke(ProgressedTaskChange.Shown);
        }

        /// <summary>The tap, or the 5 s timer without one: starts the fade; nothing when already fading.</summary>
        public void Dismiss()
        {
            if (!Showing)
            {
                return;
            }

            // Showing drops before the fade, so a second tap or the timer firing during the fade
            // does nothing.
            Showing = false;
            Changed?.Invoke(ProgressedTaskChange.Dismissing);
        }

        /// <summary>The fade ended: ask for the next queued task.</summary>
        public void Dismissed()
        {
            services.ShowNextProgressedTask();
        }

        /// <summary>Test oracle: visibility, title, progress text, at one comparable line.</summary>
        public string Snapshot()
        {
            return (Showing ? "showing" : "idle") + $" '{Title}' " + (Done ? "done" : ProgressText);
        }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
