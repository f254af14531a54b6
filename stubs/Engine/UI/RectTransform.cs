// Stand-in for the engine's uGUI types of namespace UnityEngine: RectTransform (plain rect maths, no layout),
// Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility. Rendering is inert.
using System;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        /// <summary>AddComponent hook: a RectTransform (or a UI component, which requires one) replaces the
        /// plain Transform, keeping parent, children and local values; a TextMeshPro also gets its MeshRenderer. Returns the RectTransform when it was the type asked.</summary>
        internal RectTransform AddRectTransformHook(Type type)
        {
            bool wantsRect = type == typeof(RectTransform);
            if (!wantsRect && !typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) && type != typeof(Canvas)) return null;
            if (!(transform is RectTransform rt))
            {
                var old = transform;
                rt = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
                rt.Attach(this);
                rt.parentValue = old.parentValue;
                if (old.parentValue != null) { var sib = old.parentValue.children; sib[sib.IndexOf(old)] = rt; }
                foreach (var c in old.children) { c.parentValue = rt; rt.children.Add(c); }
                old.children.Clear();
                old.parentValue = null;
                components[components.IndexOf(old)] = rt;
                transform = rt;
            }
            if (type == typeof(TMPro.TextMeshPro) && GetComponent<MeshRenderer>() == null) AddComponent(typeof(MeshRenderer));
            return wantsRect ? rt : null;
        }

        /// <summary>Clone hook, for EngineLoop.Copy to call right after it makes the copy's GameObject (before it
        /// maps src.transform): a copy of a RectTransform object gets a RectTransform with the same rect values.</summary>
        internal void CopyRectTransformFrom(GameObject src)
        {
            if (!(src.transform is RectTransform s)) return;
            var rt = AddRectTransformHook(typeof(RectTransform));
            rt.anchorMin = s.anchorMin; rt.anchorMax = s.anchorMax; rt.pivot = s.pivot; rt.sizeDelta = s.sizeDelta;
        }
    }

    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>Plain model: the anchor reference point is the parent's origin, so this is localPosition's x, y.</summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public sealed partial class Canvas : Behaviour
    {
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public Camera worldCamera { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed partial class CanvasRenderer : Component { }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
