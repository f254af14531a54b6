using UnityEngine;

/// <summary>
/// Textures of the rift map effects.
/// </summary>
public static class RiftFX
{
    static Texture2D fogWall;

    /// <summary>
    /// The fog that hides the unexplored map: white, opaque at the bottom and clear at the top.
    /// </summary>
    public static Texture2D FogWall()
    {
        if (fogWall != null) return fogWall;
        fogWall = new Texture2D(1, 64);
        for (int y = 0; y < 64; y++) fogWall.SetPixel(0, y, new Color(1f, 1f, 1f, 1f - y / 63f));
        fogWall.Apply();
        return fogWall;
    }
}
