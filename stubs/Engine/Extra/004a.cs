// Engine members the 004a views call that the stand-in lacked (the lead reconciles).
namespace UnityEngine
{
    public static partial class ImageConversion
    {
        /// <summary>The stand-in has no JPEG encoder: the picture's PNG bytes stand in.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => tex.EncodeToPNG();
    }
}

namespace UnityEngine.UIElements
{
    public partial interface IResolvedStyle
    {
        // inherited like the other text styles
        FontDefinition unityFontDefinition => S.TryGet<StyleFontDefinition>("unityFontDefinition", out var f) ? f.value : E.hierarchy.parent?.resolvedStyle.unityFontDefinition ?? default;
        float letterSpacing => S.TryGet<StyleLength>("letterSpacing", out var l) ? l.value.Resolve(0) : E.hierarchy.parent?.resolvedStyle.letterSpacing ?? 0f;
        float wordSpacing => S.TryGet<StyleLength>("wordSpacing", out var l) ? l.value.Resolve(0) : E.hierarchy.parent?.resolvedStyle.wordSpacing ?? 0f;
    }
}

namespace UnityEngine
{
    public partial struct Vector2Int
    {
        public static Vector2Int left => new Vector2Int(-1, 0);
        public static Vector2Int right => new Vector2Int(1, 0);
        public static Vector2Int up => new Vector2Int(0, 1);
        public static Vector2Int down => new Vector2Int(0, -1);
    }
}

namespace UnityEngine
{
    // GameObject and Component hand these to the transform, which had none of its own: the calls
    // went round between GameObject and Component until the stack overflowed.
    public partial class Transform
    {
        System.Collections.Generic.IEnumerable<Transform> Down(bool includeInactive)
        {
            if (gameObject == null || (!includeInactive && !gameObject.activeInHierarchy)) yield break;
            yield return this;
            foreach (var c in children.ToArray())
                foreach (var t in c.Down(includeInactive)) yield return t;
        }

        System.Collections.Generic.IEnumerable<Transform> Up(bool includeInactive)
        {
            for (var t = this; t != null; t = t.parentValue)
                if (t.gameObject != null && (includeInactive || t.gameObject.activeInHierarchy)) yield return t;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(Down(includeInactive), t => t.gameObject.GetComponents<T>()));
        public new T GetComponentInChildren<T>(bool includeInactive = false)
            => System.Linq.Enumerable.FirstOrDefault(GetComponentsInChildren<T>(includeInactive));
        public new Component GetComponentInChildren(System.Type type, bool includeInactive = false)
        {
            foreach (var t in Down(includeInactive)) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public new T[] GetComponentsInParent<T>(bool includeInactive = false)
            => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(Up(includeInactive), t => t.gameObject.GetComponents<T>()));
        public new T GetComponentInParent<T>(bool includeInactive = false)
            => System.Linq.Enumerable.FirstOrDefault(GetComponentsInParent<T>(includeInactive));
    }
}
