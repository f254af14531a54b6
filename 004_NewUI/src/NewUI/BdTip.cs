/*
 * Shows one speech-bubble tip at a time on a UI Toolkit panel: BdTipPresenter holds the tip's
 * state and rules, and this class only builds, fills and positions the elements. Open picks the
 * anchor's panel or the front-most document, attaches the shared layer there, then asks the
 * presenter to show. The presenter's Changed event drives Render, which resets content on Shown,
 * detaches on Hidden and refreshes the texts on any change. Place runs after each render and on
 * every bubble geometry change. The layer, bubble and labels are created once and moved between
 * panels as needed.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens.BdTip;

namespace NewUI
{
    /// <summary>
    /// The speech-bubble tip: a title, a text or custom content and an optional action, placed
    /// below (or above) the element it explains, on that element's panel. One tip at a time; a tap
    /// tip stays until the backdrop is tapped, a hover tip leaves with the pointer.
    /// </summary>
    public static class BdTip
    {
        static readonly BdTipPresenter presenter = new BdTipPresenter();
        static VisualElement layer, bubble, tail, body, actions;
        static Label titleL, textL;
        static VisualElement anchor, custom;

        /// <summary>The element clicked last (UITK click handlers note it), for tips opened from code.</summary>
        public static VisualElement RecentClick { get; private set; }
        public static bool IsOpen => presenter.Open;

        /// <summary>
        /// Render is subscribed once here, so every element change goes through the presenter's
        /// events and never straight from Show or Hide.
        /// </summary>
        static BdTip() { presenter.Changed += Render; }

        public static void NoteClick(VisualElement ve) => RecentClick = ve;

        public static void Show(VisualElement at, string title, string text, string actionLabel = null, Action action = null)
            => Open(at, title, text, null, actionLabel, action, true);

        public static void ShowCustom(VisualElement at, string title, VisualElement content)
            => Open(at, title, null, content, null, null, true);

        public static void ShowHover(VisualElement at, string title, string text)
        {
            // The presenter decides from the current open state whether a hover tip may open; when
            // it refuses, the shown tip is left alone.
            if (presenter.AcceptsHover(presenter.Open)) Open(at, title, text, null, null, null, false);
        }

        public static void HideHover()
        {
            if (presenter.Open && presenter.HoverMayHide) Hide();
        }

        /// <summary>A second tap on the same element closes its tip.</summary>
        public static void ToggleMobile(VisualElement at, string title, string text)
        {
            // The anchor is compared by reference, so a tap on another element replaces the tip
            // instead of closing it.
            if (presenter.Open && anchor == at) Hide();
            else Show(at, title, text);
        }

        public static void Update(string title, string text) => presenter.Update(title, text);

        public static void Hide()
        {
            if (presenter.Open) presenter.Hide();
        }

        static void Open(VisualElement at, string title, string text, VisualElement content, string actionLabel, Action action, bool stay)
        {
            // An anchor not attached to a panel falls back to the top document; with neither,
            // nothing opens and the presenter is untouched.
            var root = at?.panel?.visualTree ?? TopRoot();
            if (root == null) return;
            // Anchor and custom content are set before presenter.Show because its Changed event
            // runs Render and Place, which read them.
            anchor = at;
            custom = content;
            Build(root);
            presenter.Show(title, text, actionLabel, action, stay);
        }

        // With no anchor, the tip goes on the front-most shown document.
        static VisualElement TopRoot()
        {
            UIDocument top = null;
            foreach (var d in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (d != null && d.isActiveAndEnabled && d.rootVisualElement != null && (top == null || d.sortingOrder > top.sortingOrder)) top = d;
            return top?.rootVisualElement?.panel?.visualTree ?? top?.rootVisualElement;
        }

        static void Build(VisualElement root)
        {
            if (layer == null)
            {
                layer = UITK.E("bdtip-layer");
                layer.style.position = Position.Absolute;
                layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
                // Only presses on the layer itself, not on the bubble, dismiss, and only when the
                // presenter allows it.
                layer.RegisterCallback<PointerDownEvent>(e => { if (e.target == layer && presenter.BackdropDismisses) Hide(); });
                bubble = UITK.E("bdtip");
                bubble.style.position = Position.Absolute;
                tail = UITK.E("bdtip-tail");
                tail.style.position = Position.Absolute;
                titleL = UITK.L("bdtip-title", "");
                textL = UITK.L("bdtip-text", "");
                textL.enableRichText = true;
                body = UITK.E("bdtip-body");
                actions = UITK.E("bdtip-actions");
                bubble.Add(tail); bubble.Add(titleL); bubble.Add(textL); bubble.Add(body); bubble.Add(actions);
                layer.Add(bubble);
                // The bubble's size is known only after layout, so placement is redone whenever
                // its geometry changes.
                bubble.RegisterCallback<GeometryChangedEvent>(_ => Place());
            }
            // Add moves the layer to a new panel; on the same panel it is raised above elements
            // added since.
            if (layer.parent != root) root.Add(layer);
            else layer.BringToFront();
        }

        static void Render(BdTipChange change)
        {
            if (layer == null) return;
            // A change carrying Hidden returns at once, without refreshing texts.
            if ((change & BdTipChange.Hidden) != 0)
            {
                layer.RemoveFromHierarchy();
                body.Clear();
                anchor = null; custom = null;
                return;
            }
            if ((change & BdTipChange.Shown) != 0)
            {
                // Sticky tips let the layer catch presses for the backdrop; hover tips let pointer
                // input pass through.
                layer.pickingMode = presenter.Sticky ? PickingMode.Position : PickingMode.Ignore;
                body.Clear();
                if (custom != null) body.Add(custom);
                actions.Clear();
                if (presenter.HasAction)
                    actions.Add(UITK.Btn("bdtip-action", presenter.ActionLabel, () => { var a = presenter.TakeAction(); Hide(); a?.Invoke(); }));
                // The bubble stays hidden until Place finds a position, so it never shows at its
                // previous spot.
                bubble.style.visibility = Visibility.Hidden;
            }
            titleL.text = presenter.Title;
            titleL.style.display = presenter.Title.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            textL.text = presenter.Text;
            textL.style.display = presenter.Text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            body.style.display = custom != null ? DisplayStyle.Flex : DisplayStyle.None;
            actions.style.display = presenter.HasAction ? DisplayStyle.Flex : DisplayStyle.None;
            Place();
        }

        // Waits for the layout to size the bubble; an anchor gone from its panel centres the tip.
        static void Place()
        {
            if (layer?.panel == null) return;
            // An anchor on another panel, or none, passes an empty rect and anchored false, which
            // centres the tip.
            bool anchored = anchor != null && anchor.panel == layer.panel;
            Rect a = anchored ? layer.WorldToLocal(anchor.worldBound) : default;
            var p = BdTipPresenter.Place(new Rect(0f, 0f, layer.layout.width, layer.layout.height), bubble.layout.size, a, anchored);
            // Without a valid position the bubble keeps its state, hidden after a show, until the
            // next geometry change retries.
            if (!p.Valid) return;
            bubble.style.left = p.Left;
            bubble.style.top = p.Top;
            bubble.EnableInClassList("bdtip--above", p.ShowTail && !p.Below);
            tail.style.display = p.ShowTail ? DisplayStyle.Flex : DisplayStyle.None;
            tail.style.left = p.TailLeft;
            bubble.style.visibility = Visibility.Visible;
        }
    }
}
