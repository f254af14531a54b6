using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// The rift screens' backdrop effects, drawn into small textures once and stretched: the body
    /// gradient, the vortex glow, the CRT scanlines and the map's fog wall.
    /// </summary>
    public static class RiftFX
    {
        static Texture2D body, vortex, scanlines, fogWall;

        static Texture2D Make(int w, int h, System.Func<float, float, Color> paint)
        {
            var t = new Texture2D(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, paint(w > 1 ? x / (w - 1f) : 0f, h > 1 ? y / (h - 1f) : 0f));
            t.Apply();
            return t;
        }

        /// <summary>Deep violet at the top to near black at the bottom.</summary>
        public static Texture2D BodyBackground()
        {
            return body != null ? body : body = Make(1, 64, (x, y) => Color.Lerp(new Color(0.03f, 0.02f, 0.06f), new Color(0.16f, 0.07f, 0.28f), y));
        }

        /// <summary>A fog that hides the unexplored map: opaque at the bottom, clear at the top.</summary>
        public static Texture2D FogWall()
        {
            return fogWall != null ? fogWall : fogWall = Make(1, 64, (x, y) => new Color(1f, 1f, 1f, 1f - y));
        }

        /// <summary>A radial violet glow behind the content.</summary>
        public static void AddVortex(VisualElement root)
        {
            if (vortex == null)
                vortex = Make(64, 64, (x, y) => { float d = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) * 2f); return new Color(0.55f, 0.3f, 1f, 0.35f * (1f - d) * (1f - d)); });
            root.Add(Layer("rift-vortex", vortex));
        }

        /// <summary>Thin dark scanlines over the whole screen.</summary>
        public static void AddCRT(VisualElement root)
        {
            if (scanlines == null)
                scanlines = Make(1, 4, (x, y) => new Color(0f, 0f, 0f, y < 0.3f ? 0.18f : 0f));
            root.Add(Layer("rift-crt", scanlines));
        }

        static VisualElement Layer(string className, Texture2D texture)
        {
            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.AddToClassList(className);
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
            layer.style.backgroundImage = new StyleBackground(texture);
            return layer;
        }
    }
}
