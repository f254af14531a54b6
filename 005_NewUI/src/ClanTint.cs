/*
 * Derives a two-colour tint for a clan from its low-resolution sprite. For returns a cached result
 * per codename; otherwise Read copies the sprite's rect through the GPU into a 48×48 texture and
 * sorts saturated, bright pixels into hue buckets. It then picks the heaviest bucket and the
 * heaviest clearly different one. Mean turns a bucket's weighted RGB sum into an average colour,
 * and Vivid lifts its saturation and brightness. Every outcome, including null after an exception
 * or when no colour is strong enough, is stored in the shared static cache.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The sigil's two principal hues, read from its pixels: the dominant hue and a distinct
/// runner-up, or a lightened dominant hue where the sigil has no second colour. Cached per codename.</summary>
public static class ClanTint {
    private const int Size = 48;
    /// <summary>
    /// Twelve hue buckets of 30 degrees each; a hue of 0.5 lands in bucket 6.
    /// </summary>
    private const int Buckets = 12;
    private static readonly Dictionary<string, Color[]> cache = new Dictionary<string, Color[]>();

    public static Color[] For(Clan clan) {
        if (clan == null || ClansMng.Instance == null) return null;
        string codename = clan.GetCodename();
        if (string.IsNullOrEmpty(codename)) return null;
        if (cache.TryGetValue(codename, out Color[] cached)) return cached;
        Color[] tints = null;
        try { tints = Read(ClansMng.Instance.GetClanSpriteLow(clan, false)); }
        catch (System.Exception ex) { Debug.LogWarning("[ClanTint] " + codename + ": " + ex.Message); }
        // A null result is cached as well, so a failed or colourless sprite is not read again for
        // that codename.
        cache[codename] = tints;
        return tints;
    }

    /// <summary>Dominant hue + runner-up of the shield's crop, GPU-downsampled so the source may be
    /// unreadable.</summary>
    private static Color[] Read(Sprite sprite) {
        if (sprite == null || sprite.texture == null) return null;
        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        // Scale and offset map the sprite's rect inside its atlas onto the whole target: a 64×64
        // rect at (128, 0) in a 512×512 texture gives scale 0.125 and offset (0.25, 0).
        Graphics.Blit(tex, rt, new Vector2(r.width / tex.width, r.height / tex.height),
                               new Vector2(r.x / tex.width, r.y / tex.height));
        // ReadPixels copies from the active render target, so rt is made active only for the read
        // and the previous target is restored afterwards.
        RenderTexture.active = rt;
        Texture2D small = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        small.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        small.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color32[] px = small.GetPixels32();
        if (Application.isPlaying) Object.Destroy(small); else Object.DestroyImmediate(small);

        float[] weight = new float[Buckets];
        Vector3[] sum = new Vector3[Buckets];
        foreach (Color32 p in px) {
            if (p.a < 128) continue;
            Color c = p;
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s < 0.3f || v < 0.25f) continue;   // dull or dark pixels
            // Min keeps a hue of exactly 1.0 in the last bucket, since 1.0 × 12 would index 12.
            int b = Mathf.Min(Buckets - 1, (int)(h * Buckets));
            // Weight favours saturated, bright pixels: s 1 and v 0.25 give 0.5, while s 1 and v 1
            // give 1.
            float w = s * Mathf.Sqrt(v);
            weight[b] += w;
            sum[b] += new Vector3(c.r, c.g, c.b) * w;
        }
        int i1 = -1;
        for (int b = 0; b < Buckets; b++)
            if (weight[b] > 0f && (i1 < 0 || weight[b] > weight[i1])) i1 = b;
        // A total weight under 3 is roughly fewer than three fully saturated, fully bright pixels.
        if (i1 < 0 || weight[i1] < 3f) return null;   // no strong colour at all

        Color.RGBToHSV(Mean(sum[i1], weight[i1]), out float h1, out _, out _);
        int i2 = -1;
        for (int b = 0; b < Buckets; b++) {
            // A runner-up needs at least 12% of the dominant weight; with a dominant weight of 20,
            // buckets under 2.4 are skipped.
            if (b == i1 || weight[b] < weight[i1] * 0.12f) continue;
            Color.RGBToHSV(Mean(sum[b], weight[b]), out float hb, out _, out _);
            // Hue distance wraps around the circle: hues 0.95 and 0.01 are 0.06 apart, about 22
            // degrees, so that bucket is skipped.
            float d = Mathf.Abs(hb - h1);
            if (Mathf.Min(d, 1f - d) < 25f / 360f) continue;   // a shade of the same hue
            if (i2 < 0 || weight[b] > weight[i2]) i2 = b;
        }
        Color primary = Vivid(Mean(sum[i1], weight[i1]));
        Color secondary = i2 >= 0 ? Vivid(Mean(sum[i2], weight[i2])) : Color.Lerp(primary, Color.white, 0.45f);
        return new Color[] { primary, secondary };
    }

    private static Color Mean(Vector3 s, float w) { return new Color(s.x / w, s.y / w, s.z / w, 1f); }
    private static Color Vivid(Color c) {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        // Keeps the hue and raises saturation to at least 0.6 and value to at least 0.92; higher
        // values are kept.
        return Color.HSVToRGB(h, Mathf.Max(s, 0.6f), Mathf.Max(v, 0.92f));
    }
}
