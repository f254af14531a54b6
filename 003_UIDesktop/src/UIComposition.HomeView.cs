/*
 * Adapts the home screen to desktop. It offsets the scroll by the rail width, sets a fixed reorder
 * gap, and builds the events hint from flags kept on the host. It also moves the pass card's badge
 * and dot into a tag row on the banner, and pushes the top block below that row each time the
 * layout changes.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UR.UI.Foundation;

namespace UI.Desktop
{
    public sealed class HomeComposition : NewUI.IHomeUITKViewComposition
    {
        readonly NewUI.IHomeUITKViewCompositionHost v;
        public HomeComposition(NewUI.IHomeUITKViewCompositionHost host) { v = host; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            UR.Game.Screens.UiCompositions.Register<NewUI.IHomeUITKViewCompositionHost, NewUI.IHomeUITKViewComposition>(
                UR.Game.Screens.UiPlatform.Desktop, h => new HomeComposition(h));
        }

        public UR.Game.Screens.UiPlatform Kind => UR.Game.Screens.UiPlatform.Desktop;

        // The home rail and feed are separate surfaces now.
        public void DecorateScroll(ScrollView scroll) { }

        /// <summary>
        /// Left margin equals the current rail width, so content starts beside the rail; the bottom
        /// margin is cleared because desktop reserves no bottom band.
        /// </summary>
        public void ApplyChrome(ScrollView scroll)
        {
            scroll.style.marginLeft = NewUI.UiKit.CurrentRailWidth;
            scroll.style.marginBottom = 0f;
        }

        public float ReorderBottom() { return 12f; }

        /// <summary>
        /// The hint reads and sets EventsHintUsed on the host, so its used state lives in the host
        /// rather than in this composition.
        /// </summary>
        public SlideHint EventsHint(ScrollView sv)
        {
            return new SlideHint(sv,
                () => v.EventsHintUsed,
                () => { v.EventsHintUsed = true; },
                60f, 3f, null);
        }

        public void LoadBackground() { v.LoadWebBackground(); }

        // The pass's badge and dot move into a tag row on the banner; the top block is
        // pushed down so it clears that row.
        public void ArrangePass(NewUI.HomePassCard card)
        {
            // Looks up the first descendant with class ev-badge; if there is none, the card is
            // left untouched and no tag row is made.
            var source = card.Banner.Q(null, "ev-badge");
            if (source == null) return;
            var tags = NewUI.UiKit.E("cc-tags");
            // Ignore lets pointer events fall through the tag row to the banner beneath it.
            tags.pickingMode = PickingMode.Ignore;
            var dot = card.Top.Q(null, "cc-dot");
            // A missing dot is skipped, leaving the badge alone in the row; Add moves each element
            // out of its former parent.
            if (dot != null) tags.Add(dot);
            tags.Add(source);
            card.Banner.Add(tags);

            tags.RegisterCallback<GeometryChangedEvent>(ev =>
            {
                // Subtracts the current margin so that top is the block's position without the
                // push. For example, y 50 with margin 10 gives 40.
                float top = card.Top.layout.y - card.Top.resolvedStyle.marginTop;
                // Adds a 4-pixel gap below the tags and clamps at zero. For example, yMax 52 and
                // top 40 give 52+4-40 = 16.
                float m = Mathf.Max(0f, tags.layout.yMax + 4f - top);
                // Skips NaN, which appears before layout resolves, and any change under half a
                // pixel, so repeated layout passes don't keep rewriting the margin.
                if (float.IsNaN(m) || Mathf.Abs(card.Top.resolvedStyle.marginTop - m) < 0.5f) return;
                card.Top.style.marginTop = m;
            });
        }
    }
}
