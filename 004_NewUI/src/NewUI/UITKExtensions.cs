/*
 * Element-first forms of UITK's scheduling, click, long-press and navigation helpers. Each one
 * passes its arguments unchanged to the UITK static method of the same name, so that calls can
 * read as ve.OnClick(cb).
 */
using System;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>The UITK helpers in element-first form (ve.OnClick(...)).</summary>
    public static class UITKExtensions
    {
        public static IVisualElementScheduledItem Once(this VisualElement ve, Action action, long delayMs = 0) => UITK.Once(ve, action, delayMs);
        public static void OnClick(this VisualElement ve, Action cb) => UITK.OnClick(ve, cb);
        public static void OnLongPress(this VisualElement ve, Action cb, long delayMs = 500) => UITK.OnLongPress(ve, cb, delayMs);
        public static void MakeNavigable(this VisualElement ve) => UITK.MakeNavigable(ve);
        public static void SetNavKey(this VisualElement ve, string key) => UITK.SetNavKey(ve, key);
    }
}
