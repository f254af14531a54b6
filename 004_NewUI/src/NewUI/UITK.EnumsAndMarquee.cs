/*
 * Declares two small enums and the lifecycle and event half of MarqueeHost, which animates a
 * label's text sideways. Enable pins the label's size, overlays a clipped single-line copy of its
 * text (run) and registers a runner with MarqueeConductor, whose 16 ms tick drives SetPlaying and
 * SetProgress. While the copy shows, the host's own text is made transparent. Disable reverses
 * every change and restores the inline styles saved in Enable. Attach, text and parent-geometry
 * events tear the marquee down or schedule Refresh, and run is non-null only between Enable and
 * Disable.
 */
#nullable enable
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public static partial class UITK
    {
        /// <summary>
        /// Members carry explicit integer values, so reordering them keeps each one's numeric
        /// meaning.
        /// </summary>
        public enum Currency
        {
            Clintz = 0,
            Credits = 1
        }

        public enum SafeEdge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        #region Marquee scrolling

        private sealed partial class MarqueeHost
        {
            public void Enable()
            {
                // ink is the resolved color used to paint the run; ownInk and ownShade are the
                // inline values, possibly unset, that Disable and SetPlaying write back.
                ink = t.resolvedStyle.color;
                ownInk = t.style.color;
                ownShade = t.style.textShadow;
                shade = ComputedShadow(t); // snapshot while text-shadow is still on the element
                t.AddToClassList(MarqueeOnClass);

                var rs = t.resolvedStyle;
                // With ellipsis overflow the idle label draws itself truncated; otherwise the run
                // stays visible even when idle (see SetPlaying).
                idleShowsLabel = rs.textOverflow == TextOverflow.Ellipsis;
                ownW = t.style.width;
                ownH = t.style.height;
                var textH = t.MeasureTextSize(t.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y
                    + rs.paddingTop + rs.paddingBottom; // horizontal padding lives on clip, vertical here
                // Freezes the current layout size as inline values so the overlay can't resize the
                // label; height is at least textH.
                t.style.width = t.layout.width;
                t.style.height = Mathf.Max(t.layout.height, textH);
                // Kept so OnParentGeometry can tell a real width change from noise; 0 when there
                // is no parent.
                parentW = t.parent != null ? t.parent.layout.width : 0f;

                // The clip is inset by the label's padding and hides overflow, so the run moves
                // inside the content box; picking is ignored so pointer input still reaches the
                // label.
                clip = new VisualElement { pickingMode = PickingMode.Ignore };
                clip.style.position = Position.Absolute;
                clip.style.left = rs.paddingLeft;
                clip.style.right = rs.paddingRight;
                clip.style.top = rs.paddingTop;
                clip.style.bottom = rs.paddingBottom;
                clip.style.overflow = Overflow.Hidden;
                // run copies the text and font settings but drops padding, margins, wrapping and
                // outline, so it lays out as one line starting at the clip's left edge.
                run = new Label(t.text) { pickingMode = PickingMode.Ignore };
                run.style.position = Position.Absolute;
                run.style.left = 0;
                run.style.top = 0;
                run.style.bottom = 0;
                run.style.marginLeft = 0;
                run.style.marginRight = 0;
                run.style.paddingLeft = 0;
                run.style.paddingRight = 0;
                run.style.paddingTop = 0;
                run.style.paddingBottom = 0;
                run.style.whiteSpace = WhiteSpace.NoWrap;
                run.style.unityTextAlign = TextAnchor.MiddleLeft;
                run.style.color = ink;
                run.style.textShadow = shade;
                run.style.unityTextOutlineWidth = 0f;
                run.style.fontSize = rs.fontSize;
                run.style.unityFontDefinition = rs.unityFontDefinition;
                run.style.unityFontStyleAndWeight = rs.unityFontStyleAndWeight;
                run.style.letterSpacing = rs.letterSpacing;
                run.style.wordSpacing = rs.wordSpacing;
                clip.Add(run);
                t.Add(clip);

                runner = new MarqueeConductor.Runner { Host = t, SetPlaying = SetPlaying, SetProgress = SetProgress };
                // Starts idle before registering, so the resting state is in place before the
                // conductor's first tick.
                SetPlaying(false);
                MarqueeConductor.Add(runner);
                // The handle is kept so Disable can pause the repeating tick.
                tick = t.schedule.Execute(MarqueeConductor.Tick).Every(16);
            }

            public void Disable()
            {
                // Order mirrors Enable: unregister, stop ticking, drop the overlay, then restore
                // the saved inline styles; the null checks make a second call only repeat the
                // style writes.
                if (runner != null)
                {
                    MarqueeConductor.Remove(runner);
                    runner = null;
                }
                tick?.Pause();
                tick = null;
                clip?.RemoveFromHierarchy();
                clip = null;
                run = null;
                t.RemoveFromClassList(MarqueeOnClass);
                t.style.color = ownInk;
                t.style.textShadow = ownShade;
                t.style.width = ownW;
                t.style.height = ownH;
            }

            public void SetPlaying(bool on)
            {
                if (run == null) return;
                // Example: idleShowsLabel true and on false gives show false, hiding the clip and
                // restoring the label's own ellipsized text; with idleShowsLabel false the clip
                // always shows.
                var show = on || !idleShowsLabel;
                clip!.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (show)
                {
                    t.style.color = new Color(ink.r, ink.g, ink.b, 0f); // inherits, draws nothing
                    // The shadow is cleared as well, since a transparent text color alone would
                    // still leave the shadow drawn.
                    t.style.textShadow = new StyleTextShadow(new TextShadow { offset = Vector2.zero, blurRadius = 0f, color = new Color(0f, 0f, 0f, 0f) });
                }
                else
                {
                    t.style.color = ownInk;
                    t.style.textShadow = ownShade;
                }
            }

            public void SetProgress(float u)
            {
                if (run == null) return;
                // Picks up text edits on each progress update without a rebuild.
                if (run.text != t.text) run.text = t.text;
                float ease;
                // Timeline over u from 0 to 1: hold until 0.2, ease to full shift by 0.6, hold
                // until 0.8, ease back by 1. Example: u = 0.4 gives SmoothStep(0, 1, 0.5) = 0.5,
                // so the run sits at half of -shift.
                if (u < 0.2f) ease = 0f;
                else if (u < 0.6f) ease = Mathf.SmoothStep(0f, 1f, (u - 0.2f) / 0.4f);
                else if (u < 0.8f) ease = 1f;
                else ease = Mathf.SmoothStep(1f, 0f, (u - 0.8f) / 0.2f);
                run.style.translate = new Translate(-shift * ease, 0);
            }

            public void OnParentGeometry(GeometryChangedEvent e)
            {
                // Changes under half a pixel are ignored; a real change rebuilds, because Enable
                // pinned the width at the old size.
                if (run == null || Mathf.Abs(e.newRect.width - parentW) < 0.5f) return;
                Disable();
                t.schedule.Execute(Refresh);
            }

            public void UpdateWatch()
            {
                // Moves the GeometryChanged subscription to the current parent; either side may be
                // null.
                if (watched == t.parent) return;
                watched?.UnregisterCallback<GeometryChangedEvent>(OnParentGeometry);
                watched = t.parent;
                watched?.RegisterCallback<GeometryChangedEvent>(OnParentGeometry);
            }

            public void OnGeometry(GeometryChangedEvent _)
            {
                Refresh();
            }

            public void OnTextChanged(ChangeEvent<string> e)
            {
                // ChangeEvent bubbles, so changes raised by descendant elements are ignored here.
                if (e.target == t)
                    t.schedule.Execute(Refresh);
            }

            public void OnAttach(AttachToPanelEvent _)
            {
                UpdateWatch();
                t.schedule.Execute(Refresh);
            }

            public void OnDetach(DetachFromPanelEvent _)
            {
                // Detaching ends the marquee and drops the parent subscription, so the old parent
                // keeps no callback into this host.
                if (run != null) Disable();
                watched?.UnregisterCallback<GeometryChangedEvent>(OnParentGeometry);
                watched = null;
            }
        }

        #endregion
    }
}
