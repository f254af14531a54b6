/*
 * Drives a spotlight overlay. ShowAt either frames an on-screen target that it finds through the
 * host, ends the step at once when a keyed target is missing, or shows full-screen text when no
 * key is given. In target mode it publishes a hole, four dim rects around the hole, and the side
 * and offset for the bubble, then raises Changed so a view can repaint. Dismiss and
 * CancelIfShowing both end in HideAll, but only Dismiss runs the stored callback.
 */
using System;
using System.Text;
using UnityEngine;

namespace UR.Game.Screens.Spotlight
{
    /// <summary>Spotlight overlay: a target-framed tip, or a full-screen text
    /// (tips without a target key).</summary>
    public sealed class SpotlightPresenter : IDisposable
    {
        public string Text { get; private set; } = "";

        /// <summary>
        /// Pad moves the hole's corner out from the target, and BubbleGap widens the hole; since 12
        /// = 2 × 6, the hole grows by Pad on every side.
        /// </summary>
        public const float Pad = 6f;
        public const float BubbleGap = 12f;

        readonly ISpotlightHost host;
        Action onDismiss;

        public SpotlightMode Mode { get; private set; }
        public string ShownKey { get; private set; }
        public bool Top { get; private set; }

        // Geometry published for a view when Mode == Target (presenter coords).
        public Rect Hole { get; private set; }
        public Rect DimTop { get; private set; }
        public Rect DimBottom { get; private set; }
        public Rect DimLeft { get; private set; }
        public Rect DimRight { get; private set; }
        public bool BubbleBelow { get; private set; }
        public float BubbleOffset { get; private set; }

        public event Action<SpotlightChange> Changed;

        public SpotlightPresenter(ISpotlightHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public void ShowAt(string key, string text, bool top, Action onDismiss,
                           float screenW, float screenH)
        {
            ShownKey = key;
            this.onDismiss = onDismiss;
            Text = text ?? "";

            // A target counts only when it has a positive size on a screen of positive size;
            // otherwise a keyed tip falls through to the missing-target branch below.
            if (host.TryGetTarget(key, out Rect r) && r.width > 0f && r.height > 0f
                && screenW > 0f && screenH > 0f)
            {
                // Example: target (100,200,50,30) on an 800×600 screen gives hole (94,194,62,42).
                // The clamp at 0 moves the corner but does not shrink the width.
                float hx = Mathf.Max(0f, r.x - Pad);
                float hy = Mathf.Max(0f, r.y - Pad);
                float hw = r.width + BubbleGap;
                float hh = r.height + BubbleGap;

                // For the example the dims tile the screen as top (0,0,800,194), bottom
                // (0,236,800,364), left (0,194,94,42) and right (156,194,644,42); Max(0, …) stops
                // bottom and right going negative at the screen edge.
                DimTop = new Rect(0f, 0f, screenW, hy);
                DimBottom = new Rect(0f, hy + hh, screenW, Mathf.Max(0f, screenH - (hy + hh)));
                DimLeft = new Rect(0f, hy, hx, hh);
                DimRight = new Rect(hx + hw, hy, Mathf.Max(0f, screenW - (hx + hw)), hh);
                Hole = new Rect(hx, hy, hw, hh);

                // 236 < 300, so the bubble goes below at 236 + 12 = 248; otherwise the offset is
                // screenH - hy + BubbleGap, e.g. 600 - 194 + 12 = 418.
                BubbleBelow = hy + hh < screenH * 0.5f;
                BubbleOffset = BubbleBelow ? (hy + hh + BubbleGap) : (screenH - hy + BubbleGap);
                Mode = SpotlightMode.Target;
                Raise(SpotlightChange.Target);
                host.ScreenViewShown(key);
                return;
            }

            if (!string.IsNullOrEmpty(key))
            {
                // No target on screen: end here so the flow is not stranded.
                // onDismiss fires too.
                host.Warn("[Spotlight] no target on screen for " + key);
                // The callback is taken and cleared before HideAll runs, so a callback that shows
                // the next tip keeps its own onDismiss.
                var cb = this.onDismiss;
                this.onDismiss = null;
                HideAll();
                cb?.Invoke();
                return;
            }

            // Top is set only for full-screen text; a target tip keeps the previous value.
            Top = top;
            Mode = SpotlightMode.Full;
            Raise(SpotlightChange.Full);
            host.ScreenViewShown(null);
        }

        public void CancelIfShowing(string key)
        {
            if (ShownKey != key) return;
            onDismiss = null;
            HideAll();
        }

        public void Dismiss()
        {
            // The tap is reported before hiding; the callback runs last, in the same capture,
            // clear, invoke order as the missing-target path.
            host.TapFollowed();
            var cb = onDismiss;
            onDismiss = null;
            HideAll();
            cb?.Invoke();
        }

        /// <summary>
        /// HideAll leaves onDismiss, Text and the geometry untouched, so callers that must not run
        /// the callback clear it first.
        /// </summary>
        public void HideAll()
        {
            ShownKey = null;
            Mode = SpotlightMode.Hidden;
            Raise(SpotlightChange.Hidden);
        }

        public string Snapshot()
        {
            var sb = new StringBuilder();
            sb.Append("mode=").Append(Mode).Append(";key=").Append(ShownKey ?? "-")
              .Append(";text=").Append(Text);
            if (Mode == SpotlightMode.Target)
                sb.Append(";hole=").Append(Hole).Append(";below=").Append(BubbleBelow)
                  .Append(";offset=").Append(BubbleOffset);
            if (Mode == SpotlightMode.Full)
                sb.Append(";top=").Append(Top);
            return sb.ToString();
        }

        void Raise(SpotlightChange c) => Changed?.Invoke(c);

        /// <summary>
        /// Dropping all subscribers means no Hidden change is raised here.
        /// </summary>
        public void Dispose()
        {
            onDismiss = null;
            Changed = null;
        }
    }
}
