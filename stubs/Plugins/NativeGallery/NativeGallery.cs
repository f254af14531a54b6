// Stand-in for the NativeGallery plug-in: no device gallery here; images load from a path as blank textures of their size.
using System.IO;
using UnityEngine;

public static partial class NativeGallery
{
    /// <summary>A blank texture the size of the PNG/JPEG at the path (bounded by maxSize), or null when it can't be read.</summary>
    public static Texture2D LoadImageAtPath(string imagePath, int maxSize = -1, bool markTextureNonReadable = true, bool generateMipmaps = true, bool linearColorSpace = false)
    {
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;
        var size = NativeGalleryNamespace.ImageSize.Read(imagePath);
        if (size.x <= 0 || size.y <= 0) return null;
        if (maxSize > 0 && Mathf.Max(size.x, size.y) > maxSize)
        {
            float k = (float)maxSize / Mathf.Max(size.x, size.y);
            size = new Vector2Int(Mathf.Max(1, (int)(size.x * k)), Mathf.Max(1, (int)(size.y * k)));
        }
        return new Texture2D(size.x, size.y);
    }
}

namespace NativeGalleryNamespace
{
    /// <summary>Reads an image file's pixel size from its PNG or JPEG header.</summary>
    public static partial class ImageSize
    {
        public static Vector2Int Read(string path)
        {
            try
            {
                var b = File.ReadAllBytes(path);
                if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                    return new Vector2Int(BE(b, 16, 4), BE(b, 20, 4));
                for (int i = 2; b.Length > 1 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) break;
                    int marker = b[i + 1], len = BE(b, i + 2, 2);
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return new Vector2Int(BE(b, i + 7, 2), BE(b, i + 5, 2));
                    i += 2 + len;
                }
            }
            catch (IOException) { }
            return default;
        }

        static int BE(byte[] b, int at, int n) { int v = 0; for (int k = 0; k < n; k++) v = (v << 8) | b[at + k]; return v; }
    }
}
