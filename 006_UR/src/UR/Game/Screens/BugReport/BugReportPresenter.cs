using System;
using System.Text;

namespace UR.Game.Screens.BugReport
{
    /// <summary>
    /// The bug-report sheet's pure behavior: the log preview and
    /// the empty-log text, the validated send.
    /// </summary>
    public sealed class BugReportPresenter : IDisposable
    {
        public event Action<BugReportChange> Changed;

        /// <summary>The log preview: the joined log list, or the "no errors"
        /// key.</summary>
        public string LogPreview { get; private set; } = "";

        /// <summary>Whether <see cref="LogPreview"/> is the locale key.</summary>
        public bool LogPreviewIsKey { get; private set; }

        private readonly IBugReportServices services;

        public BugReportPresenter(IBugReportServices services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// The collected log list into the preview (or the
        /// no-errors text), then show.
        /// </summary>
        public void Show()
        {
            if (!services.HasLogs)
            {
                // With no logs the preview holds the locale key, and LogPreviewIsKey tells the
                // sheet to translate it.
                LogPreview = T._TAG("No errors to send");
                LogPreviewIsKey = true;
            }
            else
            {
                var sb = new StringBuilder();
                foreach (var log in services.Logs)
                    sb.Append(log).Append('\n');
                LogPreview = sb.ToString();
                LogPreviewIsKey = false;
            }

            Changed?.Invoke(BugReportChange.Opened);
        }

        /// <summary>
        /// Send the report; the sheet only hides on success.
        /// </summary>
        public void Send(string description)
        {
            // On failure the sheet stays open with the description still in it, for another try.
            if (services.SendReport(description))
                Changed?.Invoke(BugReportChange.Hidden);
        }

        /// <summary>
        /// Newlines become "|" so the snapshot stays on one line.
        /// </summary>
        public string Snapshot() => (LogPreviewIsKey ? "key:" : "logs:") + LogPreview.Replace("\n", "|");

        public void Dispose() => Changed = null;
    }
}
