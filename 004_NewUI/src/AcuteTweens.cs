using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>Small tweens shared by the uGUI views and the fight scene.</summary>
public static class AcuteTweens
{
    /// <summary>Slides the element in from one of its widths away (left or right) to where it stands.</summary>
    public static Tweener MoveAnchorXByWidth(RectTransform rt, float duration, bool fromLeft, Ease ease)
    {
        float x = rt.anchoredPosition.x;
        SetX(rt, x + (fromLeft ? -rt.rect.width : rt.rect.width));
        return DOTween.To(() => rt.anchoredPosition.x, v => SetX(rt, v), x, duration).SetEase(ease);
    }

    public static Tweener Scale(Transform t, Vector3 from, Vector3 to, float duration, Ease ease)
    {
        t.localScale = from;
        return t.DOScale(to, duration).SetEase(ease);
    }

    public static LTDescr MoveAnchoredX(RectTransform rt, float x, float duration)
        => LeanTween.value(rt.gameObject, rt.anchoredPosition.x, x, duration).setOnUpdate((float v) => SetX(rt, v));

    /// <summary>Counts a whole number from one value to another (the last update gives the end value exactly).</summary>
    public static LTDescr TweenLong(long from, long to, float duration, Action<long> onUpdate, Action onComplete = null)
        => LeanTween.value(null, 0f, 1f, duration)
            .setOnUpdate((float k) => onUpdate?.Invoke(from + (long)Math.Round((to - from) * (double)k)))
            .setOnComplete(() => { onUpdate?.Invoke(to); onComplete?.Invoke(); });

    public static LTDescr LerpSpriteRendererColor(SpriteRenderer sr, Color to, float duration)
        => LeanTween.value(sr.gameObject, sr.color, to, duration).setOnUpdate((Color c) => { if (sr != null) sr.color = c; });

    public static LTDescr AlphaSpriteRenderer(SpriteRenderer sr, float alpha, float duration)
        => LerpSpriteRendererColor(sr, new Color(sr.color.r, sr.color.g, sr.color.b, alpha), duration);

    public static LTDescr LerpTextColor(TMP_Text text, Color to, float duration)
        => LeanTween.value(text.gameObject, text.color, to, duration).setOnUpdate((Color c) => { if (text != null) text.color = c; });

    public static LTDescr AlphaText(TMP_Text text, float alpha, float duration)
        => LerpTextColor(text, new Color(text.color.r, text.color.g, text.color.b, alpha), duration);

    static void SetX(RectTransform rt, float x)
    {
        var p = rt.anchoredPosition;
        p.x = x;
        rt.anchoredPosition = p;
    }
}
