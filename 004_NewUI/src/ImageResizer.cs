using System;
using UnityEngine;

/// <summary>Resizes picked pictures before they are sent: square avatar thumbnails and social
/// posts, as base64 JPEG.</summary>
public static class ImageResizer
{
    public const int SocialMaxSide = 1080;
    public const int JpegQuality = 82;

    /// <summary>The centred square of the picture, scaled to size x size.</summary>
    public static Texture2D SquareThumb(Texture2D src, int size)
    {
        if (src == null) return null;
        int side = Mathf.Min(src.width, src.height);
        return Resample(src, (src.width - side) / 2, (src.height - side) / 2, side, side, size, size);
    }

    /// <summary>The picture scaled down so its longer side is at most SocialMaxSide; smaller ones are kept.</summary>
    public static Texture2D FitSocial(Texture2D src)
    {
        if (src == null) return null;
        int longest = Mathf.Max(src.width, src.height);
        if (longest <= SocialMaxSide) return src;
        float k = SocialMaxSide / (float)longest;
        return Resample(src, 0, 0, src.width, src.height, Mathf.Max(1, Mathf.RoundToInt(src.width * k)), Mathf.Max(1, Mathf.RoundToInt(src.height * k)));
    }

    /// <summary>Null when there is no picture or it cannot be encoded.</summary>
    public static string ToJpegBase64(Texture2D tex)
    {
        if (tex == null) return null;
        try
        {
            byte[] jpg = tex.EncodeToJPG(JpegQuality);
            return jpg == null || jpg.Length == 0 ? null : Convert.ToBase64String(jpg);
        }
        catch (Exception e)
        {
            Debug.LogWarning("ImageResizer: " + e.Message);
            return null;
        }
    }

    // Bilinear sampling of the source area into a new w x h texture.
    static Texture2D Resample(Texture2D src, int x0, int y0, int sw, int sh, int w, int h)
    {
        var px = src.GetPixels(x0, y0, sw, sh);
        var outPx = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            float fy = (y + 0.5f) * sh / h - 0.5f;
            int iy = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1), iy1 = Mathf.Min(iy + 1, sh - 1);
            float ty = Mathf.Clamp01(fy - iy);
            for (int x = 0; x < w; x++)
            {
                float fx = (x + 0.5f) * sw / w - 0.5f;
                int ix = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1), ix1 = Mathf.Min(ix + 1, sw - 1);
                float tx = Mathf.Clamp01(fx - ix);
                Color a = Color.Lerp(px[iy * sw + ix], px[iy * sw + ix1], tx);
                Color b = Color.Lerp(px[iy1 * sw + ix], px[iy1 * sw + ix1], tx);
                outPx[y * w + x] = Color.Lerp(a, b, ty);
            }
        }
        var dst = new Texture2D(w, h, TextureFormat.RGBA32, false);
        dst.SetPixels(outPx);
        dst.Apply();
        return dst;
    }
}
