using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    /// <summary>Project a camera world position into a UI Toolkit panel's
    /// coordinate system. Unity does NOT auto-sync a 3D-scene camera with a panel:
    /// RuntimePanelUtils is the utility for that. Returns false when the world point
    /// is behind the camera or the element has no panel.</summary>
    public static class WorldAnchor
    {
        public static bool WorldToPanel(Camera cam, Vector3 worldPos, VisualElement anyElementOfPanel, out Vector2 panelPos)
        {
            panelPos = default;
            if (cam == null || anyElementOfPanel?.panel == null)
                return false;
            // A viewport z of zero or less means the point is at or behind the camera.
            if (cam.WorldToViewportPoint(worldPos).z <= 0f)
                return false;
            // Y-up → Y-down and viewport → panel size flipped per backend by Unity.
            panelPos = RuntimePanelUtils.CameraTransformWorldToPanel(anyElementOfPanel.panel, worldPos, cam);
            return true;
        }

        private static readonly StyleTranslate CenterTranslate = new StyleTranslate(
            new Translate(Length.Percent(-50), Length.Percent(-50)));

        /// <summary>Re-anchors a position:absolute element to a world point on every
        /// frame. The element is centered on the projected point (CenterTranslate).
        /// Hidden while the point is behind the camera or the element has no panel.
        /// The returned item is paused when the element leaves its panel.</summary>
        public static IVisualElementScheduledItem AnchorToWorld(VisualElement el, Camera cam,
            Func<Vector3> worldPosGetter, bool clampInSafeArea = false)
        {
            if (el == null || worldPosGetter == null)
                return null;
            // Left/top are then panel coordinates only if the element's parent sits at the panel
            // origin.
            el.style.position = Position.Absolute;   // absolute : nothing else in the flow
            el.style.translate = CenterTranslate;
            var item = el.schedule.Execute(() =>
            {
                if (WorldToPanel(cam, worldPosGetter(), el, out Vector2 p))
                {
                    // Opt-in : garde la box dans la SAFE AREA du panel.
                    if (clampInSafeArea)
                        p = ClampCentered(el, p);
                    el.style.display = DisplayStyle.Flex;
                    el.style.left = p.x;
                    el.style.top = p.y;
                }
                else
                {
                    el.style.display = DisplayStyle.None;
                }
            }).Every(0);
            // Pausing stops updates after detachment; it does not resume on reattach.
            el.RegisterCallback<DetachFromPanelEvent>(_ => item.Pause());
            return item;
        }

        /// <summary>Garde le centre de `el` dans la SafeArea du panel (clamp du projeté
        /// aux bornes [marge, panel-marge]). No-op quand le layout n'est pas résolu.</summary>
        private static Vector2 ClampCentered(VisualElement el, Vector2 p)
        {
            var panelRoot = el.panel?.visualTree;
            if (panelRoot == null) return p;
            float w = el.resolvedStyle.width, h = el.resolvedStyle.height;
            if (float.IsNaN(w) || float.IsNaN(h) || w <= 0 || h <= 0) return p;
            float pw = panelRoot.layout.width, ph = panelRoot.layout.height;
            if (pw <= 0 || ph <= 0) return p;
            UITK.GetSafeArea(el, out float top, out float bottom);
            float hw = w * 0.5f, hh = h * 0.5f;
            // Max keeps the range valid when the element is wider or taller than the panel,
            // pinning it to the low bound.
            p.x = Mathf.Clamp(p.x, hw, Mathf.Max(hw, pw - hw));
            p.y = Mathf.Clamp(p.y, hh + top, Mathf.Max(hh + top, ph - hh - bottom));
            return p;
        }

        /// <summary>Fly a panel-space element from a world anchor to a UI target.
        /// The endpoint is the target's worldBound read per frame, so a relayout
        /// during the flight still lands the element on the target; if the world
        /// anchor can't be projected mid-flight the start keeps its last position.
        /// The element is removed on arrival; no-op + onArrive when either side is
        /// absent.</summary>
        public static ValueAnimation<float> FlyTo(VisualElement flying, Vector3 fromWorld,
            VisualElement toTarget, Camera cam, float duration, Action onArrive = null)
        {
            if (flying == null || toTarget == null)
            {
                onArrive?.Invoke();
                return null;
            }
            flying.style.position = Position.Absolute;
            flying.style.translate = CenterTranslate;   // centre l'élément sur le point projeté (sinon il démarre de l'angle)
            // If the start can't be projected, the flight starts at the target itself.
            Vector2 lastFrom = WorldToPanel(cam, fromWorld, flying, out Vector2 seed) ? seed : toTarget.worldBound.center;
            // At least 1ms so a zero or negative duration still completes and fires onArrive.
            int ms = Mathf.Max(1, Mathf.RoundToInt(duration * 1000f));
            var anim = flying.experimental.animation.Start(0f, 1f, ms, (e, t) =>
            {
                if (WorldToPanel(cam, fromWorld, e, out Vector2 f))
                    lastFrom = f;   // the start point can slide with the layout; the end is read fresh below
                Vector2 to = toTarget.worldBound.center;
                Vector2 p = Vector2.Lerp(lastFrom, to, t);
                e.style.left = p.x;
                e.style.top = p.y;
            }).Ease(Easing.InOutQuad);
            anim.OnCompleted(() =>
            {
                flying.RemoveFromHierarchy();
                onArrive?.Invoke();
            });
            return anim;
        }
    }
}
