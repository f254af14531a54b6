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
