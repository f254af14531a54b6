using System;
using UnityEngine;

namespace UR.Game.Screens.BdTip
{
    /// <summary>
    /// What the long-press inspector says and where it sits.
    /// </summary>
    public sealed class BdTipPresenter
    {
        /// <summary>
        /// The room between the tip and the thing it explains.
        /// </summary>
        public const float Gap = 10f;
        /// <summary>
        /// The margin the tip keeps from the screen's edges.
        /// </summary>
        public const float Margin = 12f;

        public bool Open { get; private set; }
        public bool Sticky { get; private set; }
        public string Title { get; private set; } = "";
        public string Text { get; private set; } = "";
        public string ActionLabel { get; private set; }
        public bool HasAction { get { return !string.IsNullOrEmpty(ActionLabel) && action != null; } }

        public event Action<BdTipChange> Changed;

        System.Action action;

        public void Show(string title, string text, string actionLabel, System.Action action, bool stay)
        {
            Open = true;
            Sticky = stay;
            Title = title ?? "";
            Text = text ?? "";
            ActionLabel = actionLabel;
            this.action = action;
            Raise(BdTipChange.Shown | BdTipChange.Content);
        }

        /// <summary>
        /// An open sticky tip does not give way to hovering.
        /// </summary>
        public bool AcceptsHover(bool isOpen)
        {
            // A hover may replace the tip unless a sticky tip is already open.
            return !(Sticky && isOpen);
        }

        public bool HoverMayHide { get { return !Sticky; } }
        public bool BackdropDismisses { get { return Sticky; } }

        public void Update(string title, string text)
        {
            Title = title ?? "";
            Text = text ?? "";
            Raise(BdTipChange.Content);
        }

        public void Hide()
        {
            Open = false;
            Sticky = false;
            Raise(BdTipChange.Hidden);
        }

        /// <summary>
        /// Hands back the action without running it or clearing it.
        /// </summary>
        public System.Action TakeAction() { return action; }

        /// <summary>
        /// Where the tip goes: below the anchor when it fits (or above it does not), above
        /// otherwise, centred on the screen when there is no anchor, and always clamped inside
        /// the margins. Invalid while the tip or the screen has no size yet.
        /// </summary>
        public static BdTipPlacement Place(Rect screen, Vector2 size, Rect anchor, bool anchored)
        {
            var p = new BdTipPlacement();
            // Returns the default, invalid placement until layout has given the tip a width and
            // the screen a size; a NaN width counts as no size.
            if (float.IsNaN(size.x) || size.x < 1f || screen.width < 1f) return p;

            float left, top; bool below = true;
            if (anchored)
            {
                // Prefers below; falls back to below also when above would overflow the top, so a
                // tip that fits neither way stays below and is clamped.
                below = anchor.yMax + Gap + size.y <= screen.yMax - Margin
                     || anchor.yMin - Gap - size.y < screen.yMin + Margin;
                top = below ? anchor.yMax + Gap : anchor.yMin - Gap - size.y;
                left = anchor.center.x - size.x * 0.5f;
            }
            else
            {
                left = screen.center.x - size.x * 0.5f;
                top = screen.center.y - size.y * 0.5f;
            }
            // The upper bound is raised to the lower one, so a tip wider than the margins allow is
            // pinned to the left margin instead of an inverted clamp.
            left = Mathf.Clamp(left, screen.xMin + Margin, Mathf.Max(screen.xMin + Margin, screen.xMax - Margin - size.x));
            top = Mathf.Clamp(top, screen.yMin + Margin, Mathf.Max(screen.yMin + Margin, screen.yMax - Margin - size.y));
            p.Valid = true;
            // Returned relative to the screen rect, not in its coordinates.
            p.Left = left - screen.xMin;
            p.Top = top - screen.yMin;
            p.ShowTail = anchored;
            p.Below = below;
            // The tail under the anchor's centre, kept inside the tip's width.
            if (anchored)
                p.TailLeft = Mathf.Clamp(anchor.center.x - left, 22f, size.x - 22f);
            return p;
        }

        /// <summary>
        /// Whether the tip is open, whether it is sticky, what it says and its action, for tests.
        /// </summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("open=").Append(Open)
              .Append(";sticky=").Append(Sticky);
            sb.Append(";title=").Append(Title)
              .Append(";text=").Append(Text);
            sb.Append(";action=").Append(HasAction ? ActionLabel : "-");
            return sb.ToString();
        }

        void Raise(BdTipChange c)
        {
            if (Changed != null) Changed(c);
        }
    }
}
