/*
 * Keeps a frames-per-second line and a memory line for an overlay. Each frame is counted, and once
 * the service clock passes the deadline both texts are rebuilt and the next deadline is set one
 * second ahead.
 */
using System;

namespace UR.Game.Screens.DebugOverlay {
    /// <summary>
    /// Frames-per-second count and memory line, refreshed every second.
    /// </summary>
    public sealed class DebugOverlayPresenter {
        private readonly IDebugOverlayServices services;

        public event Action Changed;

        /// <summary>Frames counted since the last refresh (e.g. "60 fps").</summary>
        public string FpsText { get; private set; } = "";

        public string MemText { get; private set; } = "";

        private int frames;
        private float updateTime;

        public DebugOverlayPresenter(IDebugOverlayServices services) {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>One rendered frame.</summary>
        public void Frame() {
            this.frames++;
            // The deadline starts at zero, so the first frame with a positive clock refreshes and
            // may report a count over less than one second.
            if (this.services.Now <= this.updateTime) {
                return;
            }
            this.updateTime = this.services.Now + 1.0f;
            // The count includes the current frame, since the increment runs before the check; for
            // example, 60 frames gives "60 fps".
            this.FpsText = this.frames + " fps";
            this.MemText = this.services.MemoryText();
            this.frames = 0;
            this.Changed?.Invoke();
        }

        public string Snapshot() {
            return this.FpsText + " | " + this.MemText;
        }
    }
}
