using UnityEngine;

/// <summary>
/// Layout helpers for UI transforms.
/// </summary>
public static class SyvoVia
{
    /// <summary>
    /// Moves the pivot and shifts the rect so it stays where it is on screen.
    /// </summary>
    public static void SetPivot(RectTransform rect, Vector2 pivot)
    {
        if (rect == null) return;
        Vector2 size = rect.rect.size;
        Vector2 delta = pivot - rect.pivot;
        Vector3 shift = new Vector3(delta.x * size.x * rect.localScale.x, delta.y * size.y * rect.localScale.y, 0f);
        rect.pivot = pivot;
        rect.localPosition += shift;
    }
}
